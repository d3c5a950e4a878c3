namespace CyriZa.Mac.Compression;

/// <summary>
/// Records one local image reference found in a Markdown document.
/// </summary>
/// <param name="ReferencePath">Normalized reference path used to look up the compressed asset.</param>
/// <param name="RelativePath">Path relative to the Markdown document when resolvable.</param>
/// <param name="InputPath">Absolute source image path when the asset exists.</param>
public sealed record MarkdownImageAsset(string ReferencePath, string RelativePath, string? InputPath);

/// <summary>
/// Result returned while writing one encoded Markdown image reference.
/// </summary>
/// <param name="Encoded">Whether the source reference was replaced by an encoded archive reference.</param>
/// <param name="Message">Status text for summaries and diagnostics.</param>
public sealed record MarkdownAssetWriteResult(bool Encoded, string Message);

/// <summary>
/// Describes the output file produced for one local Markdown image asset.
/// </summary>
/// <param name="InputPath">Source image path.</param>
/// <param name="RelativePath">Path relative to the Markdown document.</param>
/// <param name="OutputPath">Encoded output image path, or an empty value when the image was missing.</param>
/// <param name="InputBytes">Original source image size in bytes.</param>
/// <param name="OutputBytes">Encoded output image size in bytes.</param>
/// <param name="Compressed">Whether the output archive is smaller than the source image.</param>
/// <param name="Missing">Whether the referenced source image could not be found.</param>
/// <param name="Message">Human-readable status or diagnostic text.</param>
public sealed record MarkdownAssetResult(
    string InputPath,
    string RelativePath,
    string OutputPath,
    long InputBytes,
    long OutputBytes,
    bool Compressed,
    bool Missing,
    string Message);
