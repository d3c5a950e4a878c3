/*
 * Holds the per-document state of a Markdown batch: one plan collects the image assets, warnings
 * and skipped references found under a root directory, and one result records what happened to
 * each asset.
 */
using CyriZa.Mac.Models;

namespace CyriZa.Mac.Compression;

public sealed class MarkdownDocumentPlan
{
    public required string InputPath { get; init; }

    public required string RootDirectory { get; init; }

    public List<MarkdownImageAsset> Assets { get; } = [];

    public List<string> Warnings { get; } = [];

    public int SkippedReferenceCount { get; set; }
}

public sealed class MarkdownDocumentResult
{
    public required string OutputDirectory { get; init; }

    public required string OutputDocumentPath { get; init; }

    public List<MarkdownAssetResult> Assets { get; } = [];

    public int CompressedCount => Assets.Count(asset => asset.Compressed);

    /// <summary>
    /// Counts assets that were neither compressed nor missing. All three counts are recomputed from
    /// Assets on every read.
    /// </summary>
    public int PreservedCount => Assets.Count(asset => !asset.Compressed && !asset.Missing);

    public int MissingCount => Assets.Count(asset => asset.Missing);
}
