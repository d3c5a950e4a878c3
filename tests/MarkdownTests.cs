using System.Text;
using CyriZa.Mac.Compression;
using CyriZa.Mac.Models;

namespace CyriZa.Mac.Tests;

public sealed class MarkdownTests : IDisposable
{
    readonly string folder = TestMedia.NewFolder();

    public void Dispose() => Directory.Delete(folder, true);

    string WriteDocument(string text)
    {
        var path = Path.Combine(folder, "notes.md");
        File.WriteAllText(path, text, Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// The window's smart-mode writer: probe, then encode keeping the image's own format.
    /// </summary>
    static async Task<MarkdownAssetWriteResult> SmartWriterAsync(MarkdownImageAsset asset, string output, CancellationToken token)
    {
        var tools = await TestMedia.ToolsAsync();
        var info = await new FfprobeRunner().AnalyzeAsync(tools.FfprobePath, tools.FfmpegPath, asset.InputPath!, token);
        var result = await new FfmpegRunner().ExecuteAsync(tools.FfmpegPath, asset.InputPath!, output, info,
            ProcessingMode.Smart, QualityChoice.Balanced, AlphaOutputPolicy.Auto, preserveInputFormat: true, token);
        return new MarkdownAssetWriteResult(!result.Copied, result.Message);
    }

    [Fact]
    public async Task SmartModeWritesTheDocumentUnchangedWithEachImageInItsOwnFormat()
    {
        await TestMedia.MakeAsync(Path.Combine(folder, "img", "a b.png"), "testsrc2=s=160x120", "-compression_level", "0");
        await TestMedia.MakeAsync(Path.Combine(folder, "photo.jpg"), "testsrc2=s=160x120", "-q:v", "1");
        var document = WriteDocument("""
            # Notes
            ![a](<img/a b.png> "title") and again ![again](./img/a%20b.png)
            <img alt="photo" src="photo.jpg">
            ![gone](gone.png) ![remote](https://example.com/x.png) ![shot](shot(1).png)
            ![logo][Brand  Logo] and a [link][s]

            [brand logo]: logo.png "Logo"
            [s]: page.md
            """);

        var plan = MarkdownDocumentService.Scan(document);
        Assert.Equal(["img/a b.png", "photo.jpg", "gone.png", "shot(1).png", "logo.png"], plan.Assets.Select(a => a.ReferencePath));
        Assert.Equal(Path.Combine(folder, "gone.png"), plan.Assets[2].InputPath);
        Assert.Equal(1, plan.SkippedReferenceCount);

        var result = await MarkdownDocumentService.ExecuteAsync(plan, null, SmartWriterAsync, default);

        Assert.Equal(Path.Combine(folder, "notes_compressed"), result.OutputDirectory);
        Assert.Equal(File.ReadAllBytes(document), File.ReadAllBytes(result.OutputDocumentPath));
        Assert.Equal([137, 80], File.ReadAllBytes(Path.Combine(result.OutputDirectory, "img", "a b.png"))[..2]);
        Assert.Equal([0xff, 0xd8], File.ReadAllBytes(Path.Combine(result.OutputDirectory, "photo.jpg"))[..2]);
        Assert.Equal((2, 0, 3), (result.CompressedCount, result.PreservedCount, result.MissingCount));
    }

    [Fact]
    public async Task TargetsOutsideTheFolderAreSkippedAndASecondRunGetsANewFolder()
    {
        var image = await TestMedia.MakeAsync(Path.Combine(folder, "a.png"), "color=c=blue:s=16x16");
        var plan = MarkdownDocumentService.Scan(WriteDocument("![a](a.png) ![up](../secret.png)"));
        Assert.Single(plan.Assets);
        Assert.Equal(1, plan.SkippedReferenceCount);
        Assert.Single(plan.Warnings);

        // A writer whose encoding is larger than the source: the original is kept instead.
        static Task<MarkdownAssetWriteResult> Larger(MarkdownImageAsset asset, string output, CancellationToken _)
        {
            File.WriteAllBytes(output, new byte[new FileInfo(asset.InputPath!).Length + 10]);
            return Task.FromResult(new MarkdownAssetWriteResult(true, "encoded"));
        }
        await MarkdownDocumentService.ExecuteAsync(plan, null, Larger, default);
        var second = await MarkdownDocumentService.ExecuteAsync(plan, null, Larger, default);

        Assert.Equal(Path.Combine(folder, "notes_compressed (2)"), second.OutputDirectory);
        Assert.Equal((0, 1), (second.CompressedCount, second.PreservedCount));
        Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(second.Assets[0].OutputPath));
    }

    [Fact]
    public async Task AFailedOrCancelledRunLeavesNoFolder()
    {
        await TestMedia.MakeAsync(Path.Combine(folder, "a.png"), "color=c=blue:s=16x16");
        var plan = MarkdownDocumentService.Scan(WriteDocument("![a](a.png)"));

        await Assert.ThrowsAsync<OperationCanceledException>(() => MarkdownDocumentService.ExecuteAsync(plan, null,
            (_, _, token) => throw new OperationCanceledException(token), default));

        Assert.False(Directory.Exists(Path.Combine(folder, "notes_compressed")));
    }
}
