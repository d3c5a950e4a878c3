using CyriZa.Mac.Compression;

namespace CyriZa.Mac.Runtime;

public sealed record RuntimePair(string FfmpegPath, string FfprobePath);

/// <summary>
/// TotalBytes is null while the size is unknown.
/// </summary>
public sealed record RuntimeProgress(string Message, long BytesReceived, long? TotalBytes);

/// <summary>
/// Finds a folder holding working ffmpeg and ffprobe. A tool counts only when it answers
/// -version.
/// </summary>
public sealed class RuntimeResolver
{
    internal static readonly string[] Tools = ["ffmpeg", "ffprobe"];

    /// <summary>
    /// The app directory's ffmpeg/bin, where FfmpegRunner's message sends the user and where the
    /// download installs the tools.
    /// </summary>
    public static string ComponentsDirectory => Path.Combine(AppContext.BaseDirectory, "ffmpeg", "bin");

    public Task<RuntimePair?> ResolveAsync()
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        return FindAsync([ComponentsDirectory, .. path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)],
            CancellationToken.None);
    }

    /// <summary>
    /// Checks the chosen folder, then its bin subfolder, and throws with what is missing.
    /// </summary>
    public async Task<RuntimePair?> SelectDirectoryAsync(string folder, CancellationToken cancellationToken)
    {
        string[] folders = [folder, Path.Combine(folder, "bin")];
        if (await FindAsync(folders, cancellationToken).ConfigureAwait(false) is { } pair) return pair;
        var missing = Tools.Where(tool => !folders.Any(f => File.Exists(Path.Combine(f, Executable(tool))))).ToArray();
        throw new InvalidOperationException(missing.Length > 0
            ? "所选目录缺少 " + string.Join(" 和 ", missing) + "。"
            : "所选目录中的 ffmpeg 或 ffprobe 无法运行。");
    }

    static async Task<RuntimePair?> FindAsync(IEnumerable<string> folders, CancellationToken cancellationToken)
    {
        foreach (var folder in folders)
        {
            var ffmpeg = Path.Combine(folder, Executable("ffmpeg"));
            var ffprobe = Path.Combine(folder, Executable("ffprobe"));
            if (await AnswersAsync(ffmpeg, cancellationToken).ConfigureAwait(false) &&
                await AnswersAsync(ffprobe, cancellationToken).ConfigureAwait(false))
                return new RuntimePair(ffmpeg, ffprobe);
        }
        return null;
    }

    static async Task<bool> AnswersAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return false;
        try
        {
            await ToolProcess.RunAsync(path, ["-version"], TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    internal static string Executable(string tool) => OperatingSystem.IsWindows() ? tool + ".exe" : tool;
}
