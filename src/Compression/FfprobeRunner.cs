/*
 * Decides whether a file is a usable still image, and whether it really has transparency, by
 * combining header checks, ffprobe and FFmpeg. AnalyzeAsync first rejects missing or unsupported
 * files and certain TIFF layouts. It then reads codec, pixel format and frame counts from ffprobe
 * JSON and rejects animations. Only pixel formats that can hold alpha trigger a second FFmpeg run
 * that measures the alpha plane. Any failure except cancellation becomes an unsupported result
 * instead of an exception.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;
using CyriZa.Mac.Models;

namespace CyriZa.Mac.Compression;

public sealed class FfprobeRunner
{
    public async Task<ImageFormatInfo> AnalyzeAsync(
        string ffprobePath,
        string ffmpegPath,
        string inputPath,
        CancellationToken cancellationToken = default)
    {
        var kind = ImagePolicy.ClassifyExtension(inputPath);
        if (!File.Exists(inputPath))
            return ImagePolicy.CreateUnsupported(inputPath, "文件不存在。");
        if (!ImagePolicy.IsSupportedStill(inputPath))
            return ImagePolicy.CreateUnsupported(inputPath,
                ImagePolicy.UnsupportedMessage(kind));
        try
        {
            // A truncated TIFF makes the header reader throw, and the catch below turns that into
            // an unsupported result.
            if (kind == ImageKind.Tiff && IsBlackDecodedTiff(inputPath))
                return ImagePolicy.CreateUnsupported(inputPath,
                    "JPEG 压缩或分块存储的 TIFF 暂不支持，FFmpeg 会解码成黑图。");
            // -count_frames makes ffprobe decode every frame so that nb_read_frames is filled;
            // only the first video stream is reported.
            var output = await RunCaptureAsync(ffprobePath, new[]
            {
                "-v", "error", "-count_frames",
                "-select_streams", "v:0",
                "-show_entries",
                "stream=codec_name,pix_fmt,nb_frames,nb_read_frames",
                "-of", "json", inputPath
            }, TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(output.stdout);
            // A missing "streams" key throws and is caught below; an empty array yields a default
            // element whose kind is Undefined.
            var stream = document.RootElement.GetProperty("streams")
                .EnumerateArray().FirstOrDefault();
            if (stream.ValueKind == JsonValueKind.Undefined)
                return ImagePolicy.CreateUnsupported(inputPath, "ffprobe 未找到图片流。");
            var codec = GetString(stream, "codec_name");
            var pixelFormat = GetString(stream, "pix_fmt");
            if (GetFrameCount(stream) > 1 ||
                string.Equals(codec, "apng", StringComparison.OrdinalIgnoreCase))
                return new ImageFormatInfo(inputPath, kind, false, true, false,
                    "检测到动画帧，第一版不会静默合成为单张图片。");
            var hasAlphaCapability = IsAlphaCapable(pixelFormat);
            // The alpha probe runs only for alpha-capable formats, and an inconclusive probe
            // (null) counts as having alpha.
            var hasActualAlpha = hasAlphaCapability &&
                (await ProbeActualAlphaAsync(ffmpegPath, inputPath,
                    cancellationToken).ConfigureAwait(false) ?? true);
            return new ImageFormatInfo(inputPath, kind, true, false,
                hasActualAlpha, "");
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the general catch below cannot turn cancellation into an unsupported
            // result.
            throw;
        }
        catch (Exception exception)
        {
            return ImagePolicy.CreateUnsupported(inputPath,
                "图片读取失败：" + exception.Message);
        }
    }
    /// <summary>
    /// FFmpeg's TIFF decoder gives an all-black picture, and no error, for JPEG compression
    /// (tag 259 = 6 or 7) and for tiles (tags 322, 323), so the first IFD is read for them.
    /// </summary>
    private static bool IsBlackDecodedTiff(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The first byte 'I' marks little-endian order; anything else is read as big-endian.
        var little = bytes[0] == 'I';
        int U16(int p) => little ? BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(p, 2)) : BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(p, 2));
        // Bytes 4 to 7 hold the first IFD offset, and the checked cast throws OverflowException
        // above int.MaxValue.
        var offset = checked((int)(little ? BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4, 4)) : BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(4, 4))));
        for (var i = 0; i < U16(offset); i++)
        {
            // Each entry is 12 bytes after a 2-byte count; for an IFD at offset 8, entry 1 starts
            // at 8 + 2 + 12 = 22.
            var entry = offset + 2 + i * 12;
            // The tag is at the entry start, and a one-value SHORT sits in the first two bytes of
            // the value field at entry + 8.
            if (U16(entry) is 322 or 323 || (U16(entry) == 259 && U16(entry + 8) is 6 or 7)) return true;
        }
        return false;
    }

    private static bool IsAlphaCapable(string pixelFormat)
    {
        // Null or blank formats count as having no alpha.
        if (string.IsNullOrWhiteSpace(pixelFormat)) return false;
        var value = pixelFormat.ToLowerInvariant();
        // pal8 counts because its palette entries carry alpha; the prefixes cover variants such as
        // "yuva420p" or "ya16be".
        return value is "pal8" or "rgba" or "bgra" or "argb" or "abgr" ||
            value.StartsWith("yuva") || value.StartsWith("gbrap") ||
            value.StartsWith("rgba64") || value.StartsWith("bgra64") ||
            value.StartsWith("ya") || value.StartsWith("ayuv");
    }

    private static async Task<bool?> ProbeActualAlphaAsync(
        string ffmpegPath, string inputPath, CancellationToken cancellationToken)
    {
        try
        {
            // One frame is decoded, its alpha plane is turned into gray, and signalstats metadata
            // for it is printed to stdout.
            var output = await RunCaptureAsync(ffmpegPath, new[]
            {
                "-hide_banner", "-loglevel", "error", "-i", inputPath,
                "-frames:v", "1", "-vf",
                "format=rgba,alphaextract,format=gray,signalstats,metadata=print:file=-",
                "-f", "null", "-"
            }, TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
            var values = (output.stdout + "\n" + output.stderr)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => line.Contains(
                    "lavfi.signalstats.YMIN=", StringComparison.OrdinalIgnoreCase))
                .Select(line => line[(line.IndexOf('=') + 1)..])
                .Select(value => double.TryParse(value,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed : double.NaN)
                .Where(value => !double.IsNaN(value)).ToArray();
            // A minimum below 254.5 means at least one pixel is not fully opaque, e.g. YMIN=255
            // gives false and YMIN=0 gives true; no readings give null.
            return values.Length == 0 ? null : values.Min() < 254.5;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // A failed run is treated as inconclusive, not as opaque.
            return null;
        }
    }

    private static int GetFrameCount(JsonElement stream)
    {
        // The decoded count from -count_frames takes precedence over the container's nb_frames.
        foreach (var name in new[] { "nb_read_frames", "nb_frames" })
        {
            if (!stream.TryGetProperty(name, out var value)) continue;
            if (value.ValueKind == JsonValueKind.Number &&
                value.TryGetInt32(out var parsed)) return parsed;
            // Counts may arrive as JSON strings; unparsable ones such as "N/A" fall through to the
            // next name.
            if (value.ValueKind == JsonValueKind.String &&
                int.TryParse(value.GetString(), out parsed)) return parsed;
        }
        // Without a usable count the file is treated as a single frame.
        return 1;
    }
    private static string GetString(JsonElement stream, string name)
        => stream.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
    private static async Task<(string stdout, string stderr)> RunCaptureAsync(
        string fileName,
        IEnumerable<string> arguments,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        return await ToolProcess.RunAsync(fileName, arguments, timeout,
            cancellationToken).ConfigureAwait(false);
    }
}
