/*
 * Checks that runtime components install from a loopback HTTP server and that a chosen folder is
 * refused when a tool is missing. ServeAsync zips this machine's ffmpeg and ffprobe, stores the
 * zip and a checksum line that each test supplies in the files map, and starts a background loop
 * that serves that map. RuntimeComponentService then downloads, verifies and installs from that
 * URL. Dispose closes the listener and deletes the test folder and the ffmpeg folder under the
 * app's base directory.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using CyriZa.Mac.Runtime;

namespace CyriZa.Mac.Tests;

public sealed class RuntimeTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder.
    /// </summary>
    readonly string folder = TestMedia.NewFolder();
    readonly HttpListener server = new();
    /// <summary>
    /// Keys are request paths as URL AbsolutePath values, such as "/runtime.zip".
    /// </summary>
    readonly Dictionary<string, byte[]> files = [];

    public void Dispose()
    {
        server.Close();
        Directory.Delete(folder, true);
        // Deleting this folder keeps one test's install from being visible to the next test.
        var components = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
        if (Directory.Exists(components)) Directory.Delete(components, true);
    }

    /// <summary>
    /// Serves the archive packed from this machine's tools, and its checksum file, on loopback.
    /// </summary>
    async Task<Uri> ServeAsync(Func<byte[], string> checksum)
    {
        var tools = await TestMedia.ToolsAsync();
        var packed = Path.Combine(folder, "pack", "bin");
        Directory.CreateDirectory(packed);
        File.Copy(tools.FfmpegPath, Path.Combine(packed, "ffmpeg"));
        File.Copy(tools.FfprobePath, Path.Combine(packed, "ffprobe"));
        var archive = Path.Combine(folder, "runtime.zip");
        // The archive is made from the "pack" folder, so its entries sit under "bin/", for example
        // "bin/ffmpeg".
        ZipFile.CreateFromDirectory(Path.GetDirectoryName(packed)!, archive);
        files["/runtime.zip"] = File.ReadAllBytes(archive);
        // The checksum file is a hex digest, two spaces and the file name, the layout used by
        // sha256sum.
        files["/runtime.zip.sha256"] = System.Text.Encoding.ASCII.GetBytes(checksum(files["/runtime.zip"]) + "  runtime.zip\n");

        // Binding to port 0 lets the OS pick a free port, which is then released so HttpListener
        // can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var root = $"http://127.0.0.1:{port}/";
        server.Prefixes.Add(root);
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var body = files[context.Request.Url!.AbsolutePath];
                // Setting ContentLength64 gives the client a total size, which the progress
                // reports need for TotalBytes.
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return new Uri(root + "runtime.zip");
    }

    [Fact]
    public async Task DownloadInstallsBothToolsAndReportsProgress()
    {
        var source = await ServeAsync(bytes => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
        var reports = new List<RuntimeProgress>();

        var pair = await new RuntimeComponentService(new RuntimeResolver(), source)
            .InstallAsync(new SynchronousProgress(reports.Add), default);

        Assert.NotNull(pair);
        Assert.Equal(Path.Combine(RuntimeResolver.ComponentsDirectory, "ffprobe"), pair.FfprobePath);
        Assert.Contains(reports, r => r.TotalBytes == files["/runtime.zip"].Length && r.BytesReceived == r.TotalBytes);
        Assert.Equal(pair, await new RuntimeResolver().ResolveAsync());
    }

    [Fact]
    public async Task AChecksumMismatchInstallsNothing()
    {
        // Sixty-four zeros has the length of a SHA-256 hex digest but does not match the archive.
        var source = await ServeAsync(_ => new string('0', 64));

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new RuntimeComponentService(new RuntimeResolver(), source).InstallAsync(new SynchronousProgress(_ => { }), default));

        Assert.False(File.Exists(Path.Combine(RuntimeResolver.ComponentsDirectory, "ffmpeg")));
    }

    [Fact]
    public async Task ChoosingAFolderWithoutTheToolsSaysWhatIsMissing()
    {
        File.WriteAllText(Path.Combine(folder, "ffmpeg"), "not a program");

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new RuntimeResolver().SelectDirectoryAsync(folder, default));

        Assert.Contains("ffprobe", refused.Message);
        Assert.DoesNotContain("ffmpeg ", refused.Message);
    }

    /// <summary>
    /// Progress&lt;T&gt; would post reports to a captured context, while this class records each
    /// report at once, before the assertions run.
    /// </summary>
    sealed class SynchronousProgress(Action<RuntimeProgress> report) : IProgress<RuntimeProgress>
    {
        public void Report(RuntimeProgress value) => report(value);
    }
}
