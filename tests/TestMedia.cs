using CyriZa.Mac.Compression;
using CyriZa.Mac.Runtime;

// The component tests install into and remove the shared components folder, so tests run one at
// a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyriZa.Mac.Tests;

/// <summary>
/// Finds the machine's ffmpeg and ffprobe as the window does and makes test images with them.
/// </summary>
static class TestMedia
{
    static RuntimePair? tools;

    public static async Task<RuntimePair> ToolsAsync() =>
        tools ??= await new RuntimeResolver().ResolveAsync() ?? throw new InvalidOperationException("ffmpeg/ffprobe not found");

    /// <summary>
    /// Writes the first frame of a lavfi source, for example "color=c=red@0.5:s=64x64,format=rgba",
    /// with any encoder options.
    /// </summary>
    public static async Task<string> MakeAsync(string path, string source, params string[] options)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await ToolProcess.RunAsync((await ToolsAsync()).FfmpegPath,
            ["-v", "error", "-f", "lavfi", "-i", source, "-frames:v", "1", .. options, path], TimeSpan.FromSeconds(30), default);
        return path;
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "cyriza-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
