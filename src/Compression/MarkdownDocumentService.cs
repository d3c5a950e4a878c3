using System.Text.RegularExpressions;

namespace CyriZa.Mac.Compression;

/// <summary>
/// Lists a Markdown document's local images and writes a new folder holding the document unchanged
/// and each image at its relative path.
/// </summary>
public static partial class MarkdownDocumentService
{
    /// <summary>
    /// Inline images: ![alt](target "title"), the target also in &lt;…&gt; or holding balanced
    /// parentheses, as in "shot(1).png".
    /// </summary>
    [GeneratedRegex(@"!\[[^\]]*\]\(\s*(?:<([^>]*)>|((?:[^\s()]|\([^\s()]*\))+))(?:\s+(?:""[^""]*""|'[^']*'|\([^)]*\)))?\s*\)")]
    private static partial Regex InlineImage();

    /// <summary>
    /// Reference images: ![alt][label], ![label][] or ![label], with "[label]: target" elsewhere.
    /// </summary>
    [GeneratedRegex(@"!\[([^\]]*)\](?:\[([^\]]*)\])?(?!\()")]
    private static partial Regex ReferenceImage();

    [GeneratedRegex(@"^ {0,3}\[(?<label>[^\]]+)\]:[ \t]*(?:<([^>]*)>|(\S+))", RegexOptions.Multiline)]
    private static partial Regex ReferenceDefinition();

    [GeneratedRegex(@"<img\b[^>]*?\bsrc\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase)]
    private static partial Regex HtmlImage();

    /// <summary>
    /// Any "scheme:" prefix marks a remote or data reference, for example "https:" or "data:".
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9+.-]*:")]
    private static partial Regex Scheme();

    public static MarkdownDocumentPlan Scan(string markdownPath)
    {
        var input = Path.GetFullPath(markdownPath);
        var plan = new MarkdownDocumentPlan { InputPath = input, RootDirectory = Path.GetDirectoryName(input)! };
        var text = File.ReadAllText(input);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Labels match case-insensitively with inner whitespace collapsed; only definitions that an
        // image uses are listed, so a plain link's target is not taken for an image.
        static string Label(string label) => string.Join(' ', label.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        var labels = ReferenceImage().Matches(text).Select(m => Label(m.Groups[2].Length > 0 ? m.Groups[2].Value : m.Groups[1].Value)).ToHashSet();
        var definitions = ReferenceDefinition().Matches(text).Where(m => labels.Contains(Label(m.Groups["label"].Value)));
        foreach (var match in InlineImage().Matches(text).Concat(HtmlImage().Matches(text)).Concat(definitions).OrderBy(m => m.Index))
        {
            var target = match.Groups.Values.Skip(1).First(g => g.Success).Value;
            if (Scheme().IsMatch(target))
            {
                plan.SkippedReferenceCount++;
                continue;
            }
            // A missing file is still listed with its full path, so its row can show "缺失".
            var full = Path.GetFullPath(Path.Combine(plan.RootDirectory, Uri.UnescapeDataString(target).Replace('\\', '/')));
            var relative = Path.GetRelativePath(plan.RootDirectory, full);
            if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
            {
                plan.SkippedReferenceCount++;
                plan.Warnings.Add("跳过文档目录之外的图片：" + target);
                continue;
            }
            if (seen.Add(full))
                plan.Assets.Add(new MarkdownImageAsset(relative.Replace('\\', '/'), relative, full));
        }
        return plan;
    }

    /// <summary>
    /// On cancellation or an error the new folder is removed and the exception goes on.
    /// </summary>
    public static async Task<MarkdownDocumentResult> ExecuteAsync(
        MarkdownDocumentPlan plan,
        string? outputDirectory,
        Func<MarkdownImageAsset, string, CancellationToken, Task<MarkdownAssetWriteResult>> writeAsset,
        CancellationToken cancellationToken)
    {
        var parent = string.IsNullOrWhiteSpace(outputDirectory) ? plan.RootDirectory : outputDirectory;
        // Named as ImagePolicy.BuildOutputPath names files: "a_compressed", then "a_compressed (2)".
        var name = Path.GetFileNameWithoutExtension(plan.InputPath) + "_compressed";
        var folder = Path.Combine(parent, name);
        for (var suffix = 2; Path.Exists(folder); suffix++)
            folder = Path.Combine(parent, $"{name} ({suffix})");
        Directory.CreateDirectory(folder);
        var result = new MarkdownDocumentResult
        {
            OutputDirectory = folder,
            OutputDocumentPath = Path.Combine(folder, Path.GetFileName(plan.InputPath)),
        };
        try
        {
            File.Copy(plan.InputPath, result.OutputDocumentPath);
            foreach (var asset in plan.Assets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (asset.InputPath is null || !File.Exists(asset.InputPath))
                {
                    result.Assets.Add(new MarkdownAssetResult(asset.InputPath ?? "", asset.RelativePath, "", 0, 0, false, true, "图片缺失"));
                    continue;
                }
                var output = Path.Combine(folder, asset.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                var written = await writeAsset(asset, output, cancellationToken).ConfigureAwait(false);
                long inputBytes = new FileInfo(asset.InputPath).Length, outputBytes = new FileInfo(output).Length;
                var compressed = written.Encoded && outputBytes < inputBytes;
                var message = written.Message;
                // An encoding that does not shrink is replaced by the original, as
                // PresentationDocumentService keeps such images.
                if (written.Encoded && !compressed)
                {
                    File.Copy(asset.InputPath, output, true);
                    outputBytes = inputBytes;
                    message = "重新编码未变小，已保留原图片";
                }
                result.Assets.Add(new MarkdownAssetResult(asset.InputPath, asset.RelativePath, output,
                    inputBytes, outputBytes, compressed, false, message));
            }
            return result;
        }
        catch
        {
            Directory.Delete(folder, true);
            throw;
        }
    }
}
