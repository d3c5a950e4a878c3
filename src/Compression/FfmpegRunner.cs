/*
 * Produces one output image by writing a hidden temporary file beside the destination and then
 * renaming it into place. ExecuteAsync asks ImagePolicy for a plan, then either byte-copies the
 * input or runs FFmpeg with the plan's arguments redirected to the temporary path. Output is
 * accepted only if that file exists and is non-empty, and the finally block removes any leftover
 * temporary file after a failure or cancellation.
 */
using CyriZa.Mac.Models;

namespace CyriZa.Mac.Compression;

public sealed class FfmpegRunner
{
    public async Task<ImageCompressionResult> ExecuteAsync(
        string ffmpegPath,
        string inputPath,
        string outputPath,
        ImageFormatInfo info,
        ProcessingMode mode,
        QualityChoice quality,
        AlphaOutputPolicy alphaPolicy,
        bool preserveInputFormat = false,
        CancellationToken cancellationToken = default,
        bool disableAutoRotate = false)
    {
        // Input size is read before any work so the result can compare original and output bytes;
        // a missing input throws here.
        var inputBytes = new FileInfo(inputPath).Length;
        var plan = ImagePolicy.BuildPlan(info, inputPath, outputPath,
            mode, quality, alphaPolicy, preserveInputFormat);
        // Keeping the temporary file in the output directory makes the final File.Move a rename on
        // the same volume, and the GUID keeps concurrent jobs from colliding.
        var temporary = Path.Combine(Path.GetDirectoryName(outputPath)!,
            ".imagezip-" + Guid.NewGuid().ToString("N") +
            Path.GetExtension(outputPath));
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (plan.CopyOnly)
            {
                await using var source = File.OpenRead(inputPath);
                await using var destination = new FileStream(temporary, FileMode.CreateNew);
                await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                if (!File.Exists(ffmpegPath))
                    throw new FileNotFoundException(
                        "未找到 FFmpeg。请将 ffmpeg 放入应用目录的 ffmpeg/bin，或加入 PATH。",
                        ffmpegPath);
                var arguments = plan.Arguments.ToList();
                // The plan's last argument is overwritten so that FFmpeg writes to the temporary
                // file instead.
                arguments[^1] = temporary;
                if (disableAutoRotate)
                    arguments.Insert(arguments.IndexOf("-i"), "-noautorotate");
                await RunAsync(ffmpegPath, arguments, TimeSpan.FromMinutes(5),
                    cancellationToken).ConfigureAwait(false);
            }
            // This check also covers the copy branch, so an empty input file fails here.
            if (!File.Exists(temporary) || new FileInfo(temporary).Length == 0)
                throw new InvalidDataException("FFmpeg 未生成输出文件。");
            cancellationToken.ThrowIfCancellationRequested();
            // With overwrite false, an existing file at outputPath makes this throw, and finally
            // then deletes the temporary file.
            File.Move(temporary, outputPath, false);
            return new ImageCompressionResult(outputPath, inputBytes,
                new FileInfo(outputPath).Length, plan.CopyOnly, plan.Description);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    private static async Task RunAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        await ToolProcess.RunAsync(fileName, arguments, timeout,
            cancellationToken).ConfigureAwait(false);
    }
}
