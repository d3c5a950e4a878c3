namespace CyriZa.Mac.Compression;

public sealed class PresentationDocumentResult
{
    public required string OutputPath { get; init; }

    public long InputBytes { get; init; }

    public long OutputBytes { get; set; }

    public List<string> Warnings { get; } = [];

    public int PreservedImages { get; set; }

    public int ReencodedImages { get; set; }

    /// <summary>
    /// For example "重新编码 2 张，保留 1 张；150.0 KB → 90.0 KB".
    /// </summary>
    public string Summary =>
        $"重新编码 {ReencodedImages} 张，保留 {PreservedImages} 张；{InputBytes / 1024.0:0.0} KB → {OutputBytes / 1024.0:0.0} KB";
}
