/*
 * Decides how each input image is handled: it classifies files by extension, picks the output
 * extension and a non-colliding output path, and turns a supported image into a conversion plan.
 * BuildPlan reads the ImageFormatInfo produced elsewhere, so IsSupported, HasAlpha, Kind and
 * Extension must already be filled in. The plan either keeps the input format with no arguments,
 * or carries an ffmpeg argument list that ends in a PNG or a JPEG encoder with the output path
 * last.
 */
using System.Globalization;
using CyriZa.Mac.Models;

namespace CyriZa.Mac.Compression;

public static class ImagePolicy
{
    /// <summary>
    /// Only these still formats are supported; GIF, WebP, AVIF and WebM are recognised by
    /// ClassifyExtension but not accepted here.
    /// </summary>
    private static readonly HashSet<string> SupportedStillExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff"
    };

    /// <summary>
    /// A null path is treated as empty, so it yields Unknown rather than throwing.
    /// </summary>
    public static ImageKind ClassifyExtension(string path)
    {
        return Path.GetExtension(path ?? string.Empty).ToLowerInvariant() switch
        {
            ".png" => ImageKind.Png,
            ".jpg" or ".jpeg" => ImageKind.Jpeg,
            ".bmp" => ImageKind.Bmp,
            ".tif" or ".tiff" => ImageKind.Tiff,
            ".gif" => ImageKind.Gif,
            ".webp" => ImageKind.Webp,
            ".avif" => ImageKind.Avif,
            ".webm" => ImageKind.Webm,
            _ => ImageKind.Unknown,
        };
    }

    public static ImageFormatInfo CreateUnsupported(string path, string message)
    {
        return new ImageFormatInfo(path, ClassifyExtension(path), false, false, false, message);
    }

    /// <summary>
    /// Any kind without its own message, including Unknown, falls back to the general list of
    /// supported formats.
    /// </summary>
    public static string UnsupportedMessage(ImageKind kind)
    {
        return kind switch
        {
            ImageKind.Webm => "WebM 是视频容器，第一版不转换动画或视频。",
            ImageKind.Gif => "GIF 可能包含动画，第一版不做静态化转换。",
            ImageKind.Webp => "WebP 暂不纳入第一版，避免无提示改变动画或 alpha 语义。",
            ImageKind.Avif => "AVIF 暂不纳入第一版。",
            _ => "当前版本仅支持 PNG、JPG、BMP、TIFF 静态图片。",
        };
    }

    public static bool IsSupportedStill(string path) => SupportedStillExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Mirrors the extension choice in BuildPlan. Alpha images go to PNG so that transparency
    /// survives, and all others go to JPEG.
    /// </summary>
    public static string GetOutputExtension(ImageFormatInfo info, ProcessingMode mode, bool preserveInputFormat = false)
    {
        if (mode == ProcessingMode.StrictLossless || preserveInputFormat)
        {
            return info.Extension;
        }

        return info.HasAlpha ? ".png" : ".jpg";
    }

    /// <summary>
    /// Example: "photo.PNG" with extension "png" gives "photo_compressed.png"; if that exists it
    /// tries "photo_compressed (2).png", then "(3)", and so on. The exists callback can replace the
    /// file-system check.
    /// </summary>
    public static string BuildOutputPath(
        string inputPath,
        string? customDirectory,
        string outputExtension,
        Func<string, bool>? exists = null)
    {
        var outputDirectory = string.IsNullOrWhiteSpace(customDirectory) ? Path.GetDirectoryName(inputPath) : customDirectory;
        // An input path with no directory part falls back to the process working directory.
        outputDirectory = string.IsNullOrWhiteSpace(outputDirectory) ? Environment.CurrentDirectory : outputDirectory;
        var baseName = Path.GetFileNameWithoutExtension(inputPath);
        var extension = outputExtension.StartsWith('.') ? outputExtension.ToLowerInvariant() : "." + outputExtension.ToLowerInvariant();
        exists ??= File.Exists;

        var candidate = Path.Combine(outputDirectory, baseName + "_compressed" + extension);
        var suffix = 2;
        while (exists(candidate))
        {
            candidate = Path.Combine(outputDirectory, $"{baseName}_compressed ({suffix.ToString(CultureInfo.InvariantCulture)}){extension}");
            suffix++;
        }

        return candidate;
    }

    public static ImageConversionPlan BuildPlan(
        ImageFormatInfo info,
        string inputPath,
        string outputPath,
        ProcessingMode mode,
        QualityChoice quality,
        AlphaOutputPolicy alphaPolicy,
        bool preserveInputFormat = false)
    {
        if (!info.IsSupported)
        {
            throw new InvalidOperationException("无法为不支持的图片构建处理计划。" + info.ErrorMessage);
        }

        // Strict lossless, or preserving a format other than PNG or JPEG, gets a plan with the
        // input extension, a true flag and no encoder arguments.
        if (mode == ProcessingMode.StrictLossless || (preserveInputFormat && info.Kind != ImageKind.Png && info.Kind != ImageKind.Jpeg))
        {
            return new ImageConversionPlan(
                info.Extension,
                true,
                Array.Empty<string>(),
                mode == ProcessingMode.StrictLossless ? "严格无损副本" : "Markdown 模式保留原格式");
        }

        // Overwrites the output, decodes a single frame, drops audio and copies metadata from the
        // input.
        var args = new List<string>
        {
            "-hide_banner", "-loglevel", "error", "-y",
            "-i", inputPath,
            "-frames:v", "1",
            "-an",
            "-map_metadata", "0",
        };

        // A preserved PNG without alpha also takes this branch, so it is re-encoded as lossless
        // PNG.
        if (info.HasAlpha || (preserveInputFormat && info.Kind == ImageKind.Png))
        {
            var slightPng = info.HasAlpha && alphaPolicy == AlphaOutputPolicy.PngSlightLoss;
            if (slightPng)
            {
                args.Add("-vf");
                // Rounds colour channels down to multiples of 8 and alpha to multiples of 4; for
                // example, 203 becomes 200 in both.
                args.Add("format=rgba,lut=r='trunc(val/8)*8':g='trunc(val/8)*8':b='trunc(val/8)*8':a='trunc(val/4)*4'");
            }

            args.AddRange(["-c:v", "png", "-compression_level", "9", "-pred", "mixed", outputPath]);
            return new ImageConversionPlan(
                preserveInputFormat ? info.Extension : ".png",
                false,
                args,
                slightPng ? "PNG 轻度有损，保留 alpha" : "PNG 无损优化，保留 alpha");
        }

        // Reached only for images without alpha that are either not preserved or preserved JPEGs,
        // so info.Extension here is the JPEG extension.
        args.AddRange(["-c:v", "mjpeg", "-q:v", QualityValue(quality).ToString(CultureInfo.InvariantCulture), outputPath]);
        return new ImageConversionPlan(
            preserveInputFormat ? info.Extension : ".jpg",
            false,
            args,
            "JPG 高质量重新编码");
    }

    /// <summary>
    /// Lower mjpeg -q:v values mean higher quality, so High maps to 2 and Small maps to 7; any
    /// other choice maps to 4.
    /// </summary>
    public static int QualityValue(QualityChoice quality) =>
        quality switch
        {
            QualityChoice.High => 2,
            QualityChoice.Small => 7,
            _ => 4,
        };
}
