/*
 * Runs the queued jobs when the execute button is pressed, or cancels the running operation when
 * it is pressed again. It picks one of three paths from the state set when files were added. These
 * are a single PPTX document, a Markdown document whose local images are written through a
 * callback, or a list of standalone images encoded one by one. All paths share one
 * CancellationTokenSource from BeginOperation, and the finally block calls EndOperation so the UI
 * is reset after success, cancellation or failure.
 */
using Avalonia.Interactivity;
using CyriZa.Mac.Compression;
using CyriZa.Mac.Models;
using CyriZa.Mac.Runtime;

namespace CyriZa.Mac;

public sealed partial class MainWindow
{
    async void ExecuteButton_Click(object? sender, RoutedEventArgs e)
    {
        // While running, the button acts as Cancel; the running call sees the token and unwinds
        // through its own catch.
        if (isRunning) { operation?.Cancel(); return; }
        if (Jobs.Count == 0) return;
        // Awaiting the startup check keeps the setup dialog below from opening while runtime
        // detection is still in progress.
        if (startup is not null) await startup;
        if (mode == ProcessingMode.Smart && runtime is null)
        {
            runtime = await new RuntimeSetupWindow(runtimeResolver).ShowDialog<RuntimePair?>(this);
            if (runtime is null) { StatusText.Text = "组件未准备，可重试或选择严格无损副本。"; return; }
            RuntimeText.Text = "组件已就绪";
        }
        BeginOperation("处理中");
        var token = operation!.Token;
        try
        {
            if (presentation is not null)
            {
                // AddFilesAsync adds exactly one job for a presentation, so Jobs[0] is that job.
                var job = Jobs[0];
                job.Status = "处理中";
                var presentationResult = await PresentationDocumentService.ExecuteAsync(
                    presentation, outputDirectory, runtime?.FfmpegPath ?? "", runtime?.FfprobePath ?? "", mode, quality, alpha,
                    null, token);
                job.Status = "已完成";
                job.Result = presentationResult.Summary + (presentationResult.Warnings.Count > 0 ? "\n" + string.Join("\n", presentationResult.Warnings) : "");
                StatusText.Text = "输出：" + presentationResult.OutputPath;
                return;
            }

            if (markdown is not null)
            {
                // Analysis fills job.Info, which the asset callback uses to choose between
                // encoding and copying.
                if (mode == ProcessingMode.Smart) await AnalyzeAsync(token);
                foreach (var job in Jobs) job.Status = File.Exists(job.InputPath) ? "处理中" : "缺失";
                var result = await MarkdownDocumentService.ExecuteAsync(
                    markdown, outputDirectory,
                    async (asset, path, ct) =>
                    {
                        // Looks up the job created for this asset so its probe result can be
                        // reused.
                        var info = Jobs.First(j => j.InputPath == asset.InputPath).Info;
                        if (mode == ProcessingMode.StrictLossless || info is null || !info.IsSupported)
                        {
                            await using var source = File.OpenRead(asset.InputPath);
                            // CreateNew throws if the target already exists instead of overwriting
                            // it.
                            await using var dest = new FileStream(path, FileMode.CreateNew);
                            await source.CopyToAsync(dest, ct);
                            return new MarkdownAssetWriteResult(false, "已保留原图片");
                        }
                        // Unlike standalone images below, assets keep their format; the .md names them.
                        var r = await encoder.ExecuteAsync(
                            runtime!.FfmpegPath, asset.InputPath, path, info, mode, quality, alpha,
                            preserveInputFormat: true, ct);
                        // Copied means the encoder kept the original bytes, so the asset counts as
                        // compressed only when it is false.
                        return new MarkdownAssetWriteResult(!r.Copied, r.Message);
                    }, token);
                foreach (var item in result.Assets)
                {
                    var job = Jobs.First(j => j.InputPath == item.InputPath);
                    job.Status = item.Missing ? "缺失" : item.Compressed ? "已完成" : "已保留";
                    job.Result = item.Message;
                }
                // A Markdown file with no local images has a single placeholder job for the
                // document itself, and that job gets its status here.
                if (markdown.Assets.Count == 0)
                {
                    Jobs[0].Status = "已完成";
                    Jobs[0].Result = "已生成 Markdown 原文副本";
                }
                StatusText.Text = $"Markdown 原文不变；压缩 {result.CompressedCount}，保留 {result.PreservedCount}，缺失 {result.MissingCount}；{result.OutputDirectory}";
                return;
            }

            if (mode == ProcessingMode.Smart) await AnalyzeAsync(token);
            int failed = 0, completed = 0, skipped = 0;
            foreach (var job in Jobs)
            {
                // Checked per job so cancellation stops between files; per-file errors are caught
                // below, but cancellation is rethrown to the outer handler.
                token.ThrowIfCancellationRequested();
                try
                {
                    ImageFormatInfo info;
                    if (mode == ProcessingMode.StrictLossless)
                    {
                        if (!ImagePolicy.IsSupportedStill(job.InputPath))
                        {
                            job.Status = "不支持";
                            skipped++;
                            continue;
                        }
                        // Strict mode does not need a probe result, so the info is built from the
                        // file extension.
                        info = new ImageFormatInfo(
                            job.InputPath,
                            ImagePolicy.ClassifyExtension(job.InputPath),
                            true,
                            false,
                            false,
                            "");
                    }
                    else if (job.Info is { IsSupported: true })
                        info = job.Info;
                    else
                    {
                        job.Status = "跳过";
                        skipped++;
                        continue;
                    }
                    job.Status = "处理中";
                    var output = ImagePolicy.BuildOutputPath(job.InputPath, outputDirectory,
                        ImagePolicy.GetOutputExtension(info, mode));
                    var result = await encoder.ExecuteAsync(runtime?.FfmpegPath ?? "", job.InputPath, output,
                        info, mode, quality, alpha, preserveInputFormat: false, token);
                    job.Status = "已完成";
                    // For example, 153600 output bytes are shown as 150.0 KB.
                    job.Result = $"{result.OutputBytes / 1024.0:0.0} KB · {result.Message}";
                    completed++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    failed++;
                    job.Status = "失败";
                    job.Result = ex.Message;
                }
            }
            // The summary says no output was produced when nothing completed, even if files were
            // skipped or failed.
            StatusText.Text = $"{(completed == 0 ? "未生成输出" : "处理完成")}：完成 {completed}，跳过 {skipped}，失败 {failed}；{outputDirectory ?? "源文件旁"}";
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "已取消，未完成输出已清理。";
            // Only jobs caught mid-detection or mid-processing are marked cancelled; finished jobs
            // keep their status.
            foreach (var job in Jobs.Where(j => j.Status is "处理中" or "检测中")) job.Status = "已取消";
        }
        catch (Exception ex)
        {
            StatusText.Text = "处理失败：" + ex.Message;
            foreach (var job in Jobs.Where(j => j.Status is "处理中" or "检测中"))
            {
                job.Status = "失败"; job.Result = ex.Message;
            }
        }
        finally
        {
            EndOperation();
        }
    }
}
