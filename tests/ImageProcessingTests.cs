using CyriZa.Mac.Compression;
using CyriZa.Mac.Models;

namespace CyriZa.Mac.Tests;

public sealed class ImageProcessingTests : IDisposable
{
    readonly string folder = TestMedia.NewFolder();

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Probes, plans and encodes one image as the window's smart mode does.
    /// </summary>
    static async Task<(ImageFormatInfo info, ImageCompressionResult result)> SmartAsync(string input)
    {
        var tools = await TestMedia.ToolsAsync();
        var info = await new FfprobeRunner().AnalyzeAsync(tools.FfprobePath, tools.FfmpegPath, input);
        var output = ImagePolicy.BuildOutputPath(input, null, ImagePolicy.GetOutputExtension(info, ProcessingMode.Smart));
        var result = await new FfmpegRunner().ExecuteAsync(tools.FfmpegPath, input, output, info,
            ProcessingMode.Smart, QualityChoice.Balanced, AlphaOutputPolicy.Auto, preserveInputFormat: false);
        return (info, result);
    }

    [Fact]
    public async Task SmartModeKeepsTransparentImagesAsPngAndTurnsOpaqueOnesIntoJpg()
    {
        var tools = await TestMedia.ToolsAsync();
        var transparent = await TestMedia.MakeAsync(Path.Combine(folder, "clear.png"), "color=c=red@0.5:s=64x64,format=rgba");
        var opaque = await TestMedia.MakeAsync(Path.Combine(folder, "solid.png"), "color=c=blue:s=64x64,format=rgba");

        var (clearInfo, clear) = await SmartAsync(transparent);
        Assert.True(clearInfo.HasAlpha);
        Assert.Equal(Path.Combine(folder, "clear_compressed.png"), clear.OutputPath);
        var clearOutput = await new FfprobeRunner().AnalyzeAsync(tools.FfprobePath, tools.FfmpegPath, clear.OutputPath);
        Assert.True(clearOutput.HasAlpha);

        var (solidInfo, solid) = await SmartAsync(opaque);
        Assert.False(solidInfo.HasAlpha);
        Assert.Equal(Path.Combine(folder, "solid_compressed.jpg"), solid.OutputPath);
        Assert.Equal([0xff, 0xd8], File.ReadAllBytes(solid.OutputPath)[..2]);
        Assert.False(solid.Copied);

        // A 16×16 grey TIFF in one uncompressed tile: FFmpeg would decode it black, so it is refused.
        var tiled = new MemoryStream();
        using (var writer = new BinaryWriter(tiled))
        {
            writer.Write("II*\0"u8); writer.Write(8); writer.Write((short)10);
            foreach (var (tag, type, value) in new (short, short, int)[] { (256, 3, 16), (257, 3, 16), (258, 3, 8), (259, 3, 1), (262, 3, 1), (277, 3, 1), (322, 3, 16), (323, 3, 16), (324, 4, 134), (325, 4, 256) })
            { writer.Write(tag); writer.Write(type); writer.Write(1); writer.Write(value); }
            writer.Write(0); writer.Write(Enumerable.Repeat((byte)200, 256).ToArray());
        }
        File.WriteAllBytes(Path.Combine(folder, "scan.tif"), tiled.ToArray());
        Assert.False((await new FfprobeRunner().AnalyzeAsync(tools.FfprobePath, tools.FfmpegPath, Path.Combine(folder, "scan.tif"))).IsSupported);
    }

    [Fact]
    public async Task StrictModeCopiesTheImageUnchangedWithoutComponents()
    {
        var input = await TestMedia.MakeAsync(Path.Combine(folder, "photo.bmp"), "testsrc=s=32x32");
        var info = new ImageFormatInfo(input, ImagePolicy.ClassifyExtension(input), true, false, false, "");
        var output = ImagePolicy.BuildOutputPath(input, null, ImagePolicy.GetOutputExtension(info, ProcessingMode.StrictLossless));

        var result = await new FfmpegRunner().ExecuteAsync("", input, output, info,
            ProcessingMode.StrictLossless, QualityChoice.Balanced, AlphaOutputPolicy.Auto, preserveInputFormat: false);

        Assert.Equal(Path.Combine(folder, "photo_compressed.bmp"), result.OutputPath);
        Assert.True(result.Copied);
        Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(output));
    }

    [Fact]
    public async Task AnExistingOutputIsNeverOverwritten()
    {
        var input = await TestMedia.MakeAsync(Path.Combine(folder, "a.png"), "color=c=blue:s=16x16");
        var taken = Path.Combine(folder, "taken.jpg");
        File.WriteAllText(taken, "keep");
        var info = new ImageFormatInfo(input, ImageKind.Png, true, false, false, "");

        await Assert.ThrowsAsync<IOException>(() => new FfmpegRunner().ExecuteAsync(
            "", input, taken, info, ProcessingMode.StrictLossless, QualityChoice.Balanced, AlphaOutputPolicy.Auto));

        Assert.Equal("keep", File.ReadAllText(taken));
        Assert.DoesNotContain(Directory.GetFiles(folder), f => Path.GetFileName(f).StartsWith(".imagezip-"));
    }

    [Fact]
    public void BuildOutputPathTakesTheFirstFreeSuffix()
    {
        var taken = new HashSet<string> { Path.Combine("/out", "a_compressed.png"), Path.Combine("/out", "a_compressed (2).png") };

        Assert.Equal(Path.Combine("/out", "a_compressed (3).png"),
            ImagePolicy.BuildOutputPath("/in/a.PNG", "/out", "PNG", taken.Contains));
        Assert.Equal(Path.Combine("/in", "a_compressed.jpg"), ImagePolicy.BuildOutputPath("/in/a.png", null, ".jpg", _ => false));
    }

    [Fact]
    public void BuildPlanFollowsModeAlphaAndFormat()
    {
        ImageFormatInfo Info(string path, bool alpha) => new(path, ImagePolicy.ClassifyExtension(path), true, false, alpha, "");
        ImageConversionPlan Plan(ImageFormatInfo info, AlphaOutputPolicy alpha = AlphaOutputPolicy.Auto, bool preserve = false,
            ProcessingMode mode = ProcessingMode.Smart) =>
            ImagePolicy.BuildPlan(info, info.InputPath, "out", mode, QualityChoice.Small, alpha, preserve);

        var strict = Plan(Info("a.png", true), mode: ProcessingMode.StrictLossless);
        Assert.True(strict.CopyOnly);
        Assert.Equal(".png", strict.OutputExtension);

        var keptBmp = Plan(Info("a.bmp", false), preserve: true);
        Assert.True(keptBmp.CopyOnly);
        Assert.Equal(".bmp", keptBmp.OutputExtension);

        var slight = Plan(Info("a.png", true), AlphaOutputPolicy.PngSlightLoss);
        Assert.Contains("-vf", slight.Arguments);
        Assert.Equal(".png", slight.OutputExtension);
        Assert.DoesNotContain("-vf", Plan(Info("a.png", true)).Arguments);

        var keptPng = Plan(Info("a.png", false), preserve: true);
        Assert.Contains("png", keptPng.Arguments);
        Assert.Equal(".png", keptPng.OutputExtension);

        var jpg = Plan(Info("a.tif", false));
        Assert.Equal(".jpg", jpg.OutputExtension);
        Assert.Equal(["-c:v", "mjpeg", "-q:v", "7", "out"], jpg.Arguments.TakeLast(5));

        Assert.Throws<InvalidOperationException>(() => Plan(ImagePolicy.CreateUnsupported("a.gif", "")));
    }

    [Fact]
    public async Task ToolProcessEndsSlowToolsAndReportsFailures()
    {
        var tools = await TestMedia.ToolsAsync();
        var missing = Path.Combine(folder, "missing.png");

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ToolProcess.RunAsync(tools.FfprobePath, ["-v", "error", missing], TimeSpan.FromSeconds(20), default));
        Assert.Contains("missing.png", failure.Message);

        // A lavfi source that never ends keeps ffmpeg running until the timeout ends it.
        string[] endless = ["-v", "error", "-re", "-f", "lavfi", "-i", "color=s=16x16", "-f", "null", "-"];
        await Assert.ThrowsAsync<TimeoutException>(() =>
            ToolProcess.RunAsync(tools.FfmpegPath, endless, TimeSpan.FromMilliseconds(300), default));
        using var cancel = new CancellationTokenSource(300);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            ToolProcess.RunAsync(tools.FfmpegPath, endless, TimeSpan.FromSeconds(20), cancel.Token));
    }
}
