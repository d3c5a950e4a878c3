namespace CyriZa.Mac.Models;

public enum ProcessingMode
{
    Smart,
    StrictLossless
}

public enum QualityChoice
{
    High,
    Balanced,
    Small
}

/// <summary>
/// Auto keeps transparent images as lossless PNG; PngSlightLoss rounds their channels first.
/// </summary>
public enum AlphaOutputPolicy
{
    Auto,
    PngSlightLoss
}
