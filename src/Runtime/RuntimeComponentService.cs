using System.IO.Compression;
using System.Security.Cryptography;

namespace CyriZa.Mac.Runtime;

/// <summary>
/// Downloads the components archive, checks it against its published SHA-256 and installs ffmpeg
/// and ffprobe into RuntimeResolver.ComponentsDirectory.
/// </summary>
public sealed class RuntimeComponentService(RuntimeResolver resolver, Uri? source)
{
    /// <summary>
    /// A placeholder: the real download address is not known, so this sits under the reserved
    /// .invalid domain. CYRIZA_RUNTIME_URL points the program at a real server.
    /// </summary>
    const string DefaultSource = "https://components.invalid/ffmpeg-runtime.zip";

    readonly Uri address = source ?? new Uri(
        Environment.GetEnvironmentVariable("CYRIZA_RUNTIME_URL") is { Length: > 0 } url ? url : DefaultSource);

    /// <summary>
    /// Everything is staged in a temporary folder that is removed on every path, so a failure or a
    /// cancel installs nothing.
    /// </summary>
    public async Task<RuntimePair?> InstallAsync(IProgress<RuntimeProgress> progress, CancellationToken cancellationToken)
    {
        var staging = Path.Combine(Path.GetTempPath(), ".imagezip-runtime-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            using var http = new HttpClient();
            progress.Report(new RuntimeProgress("正在获取校验值…", 0, null));
            // The checksum file holds the hex digest as its first word, as sha256sum writes it.
            var expected = (await http.GetStringAsync(new Uri(address + ".sha256"), cancellationToken).ConfigureAwait(false))
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            var archive = Path.Combine(staging, "runtime.zip");
            using (var response = await http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var file = new FileStream(archive, FileMode.CreateNew);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    received += read;
                    progress.Report(new RuntimeProgress($"正在下载组件… {received / 1024d / 1024d:0.0} MiB", received, total));
                }
            }
            progress.Report(new RuntimeProgress("正在校验组件…", 0, null));
            string actual;
            await using (var file = File.OpenRead(archive))
                actual = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false));
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("组件校验失败：SHA-256 不一致，已丢弃下载内容。");
            // The tools may sit at any depth in the archive; each is found by its file name.
            var tools = new List<string>();
            using (var zip = ZipFile.OpenRead(archive))
                foreach (var tool in RuntimeResolver.Tools.Select(RuntimeResolver.Executable))
                {
                    var entry = zip.Entries.FirstOrDefault(e => e.Name == tool)
                        ?? throw new InvalidDataException("组件包缺少 " + tool + "。");
                    var extracted = Path.Combine(staging, tool);
                    entry.ExtractToFile(extracted);
                    if (!OperatingSystem.IsWindows())
                        File.SetUnixFileMode(extracted, File.GetUnixFileMode(extracted) |
                            UnixFileMode.UserRead | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                    tools.Add(extracted);
                }
            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new RuntimeProgress("正在安装组件…", 0, null));
            Directory.CreateDirectory(RuntimeResolver.ComponentsDirectory);
            foreach (var tool in tools)
                File.Move(tool, Path.Combine(RuntimeResolver.ComponentsDirectory, Path.GetFileName(tool)), true);
            return await resolver.SelectDirectoryAsync(RuntimeResolver.ComponentsDirectory, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Directory.Delete(staging, true);
        }
    }
}
