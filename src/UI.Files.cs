/*
 * Collects input files, analyses them, and manages the running-operation state and control refresh
 * shared by the whole window. AddFilesAsync sorts files into one of three modes: a single Markdown
 * document whose local images become jobs, a single PPTX presentation with one job, or any number
 * of still images. After adding, it probes jobs with AnalyzeAsync when a runtime is available.
 * SetOutput turns each job's probe result and the current mode into the format label shown.
 * BeginOperation and EndOperation bracket each long task, and Refresh re-derives the control
 * states from isRunning, mode and the job list.
 */
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CyriZa.Mac.Compression;
using CyriZa.Mac.Models;

namespace CyriZa.Mac;

public sealed partial class MainWindow
{
    async void AddButton_Click(object? sender, RoutedEventArgs e)
    {
        if (isRunning) return;
        var selected = await StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = "选择图片、Markdown 或 PPTX",
                AllowMultiple = true,
                FileTypeFilter =
                [
                    new FilePickerFileType("图片 / MD / PPTX") { Patterns = SupportedPatterns }
                ]
            });
        await AddFilesAsync(selected.Select(x => x.Path.LocalPath));
    }

    internal async Task AddFilesAsync(IEnumerable<string> paths)
    {
        if (isRunning) return;
        // Missing paths are dropped and the rest are normalised to full paths, so the same file
        // given twice appears once; the comparison is ordinal, so paths that differ only in case
        // stay separate.
        var candidates = paths.Where(File.Exists)
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (candidates.Length == 0) return;
        // A .ppt is not in the picker filter but can arrive by drag-and-drop, and one here rejects
        // the whole batch.
        if (candidates.Any(p => Path.GetExtension(p).Equals(".ppt", StringComparison.OrdinalIgnoreCase)))
        {
            StatusText.Text = "不支持旧 PPT，请先另存为 PPTX。";
            return;
        }
        var documents = candidates
            .Where(p => Path.GetExtension(p).Equals(".md", StringComparison.OrdinalIgnoreCase) ||
                        Path.GetExtension(p).Equals(".pptx", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // A document must be the only candidate and the job list must be empty, and once a
        // document is loaded nothing more can be added until Clear. For example, dropping a.md and
        // b.png together is refused.
        if ((documents.Length > 0 && (candidates.Length != 1 || Jobs.Count > 0)) || markdown is not null || presentation is not null)
        {
            StatusText.Text = "文档需单独处理，请先清空任务。";
            return;
        }
        BeginOperation("读取中");
        try
        {
            if (startup is not null) await startup;
            if (documents.Length > 0 && Path.GetExtension(documents[0]).Equals(".md", StringComparison.OrdinalIgnoreCase))
            {
                markdown = MarkdownDocumentService.Scan(documents[0]);
                foreach (var asset in markdown.Assets)
                    Jobs.Add(new ImageJob { InputPath = asset.InputPath, DocumentRelativePath = asset.RelativePath });
                // A document without local images still gets one job for itself, so there is
                // something to execute.
                if (Jobs.Count == 0)
                    Jobs.Add(new ImageJob { InputPath = markdown.InputPath, Status = "文档副本", OutputFormat = "MD" });
            }
            else if (documents.Length > 0)
            {
                presentation = documents[0];
                Jobs.Add(new ImageJob { InputPath = presentation, OutputFormat = "PPTX", Alpha = "自动" });
            }
            else
            {
                // Images already in the list are not added again.
                foreach (var path in candidates.Where(p => Jobs.All(j => j.InputPath != p)))
                    Jobs.Add(new ImageJob { InputPath = path });
            }
            // Presentations are not probed here; PresentationDocumentService receives the ffprobe
            // path instead.
            if (runtime is not null && presentation is null)
                await AnalyzeAsync(operation!.Token);
            StatusText.Text = presentation is not null
                ? "PPTX：仅处理内嵌图片，保留文稿结构。"
                : markdown is not null
                    ? $"Markdown：{markdown.Assets.Count} 张本地图片，跳过 {markdown.SkippedReferenceCount} 条引用。"
                    : $"已添加 {Jobs.Count} 个文件";
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "已取消读取";
            foreach (var job in Jobs.Where(j => j.Status == "检测中"))
                job.Status = "已取消";
        }
        catch (Exception ex)
        {
            StatusText.Text = "读取失败：" + ex.Message;
        }
        finally
        {
            EndOperation();
        }
    }

    async Task AnalyzeAsync(CancellationToken token)
    {
        if (runtime is null) return;
        // Only jobs without a probe result are analysed, so repeated calls skip work already done.
        foreach (var job in Jobs.Where(x => x.Info is null))
        {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(job.InputPath))
            {
                job.Status = "缺失";
                continue;
            }
            // The placeholder Markdown job is not an image and is left unprobed.
            if (Path.GetExtension(job.InputPath).Equals(".md", StringComparison.OrdinalIgnoreCase))
                continue;
            job.Status = "检测中";
            job.SetAnalysis(await probe.AnalyzeAsync(runtime.FfprobePath, runtime.FfmpegPath, job.InputPath, token));
            // In a Markdown run unsupported images are copied unchanged, so their status says they
            // will be kept.
            if (markdown is not null && job.Info?.IsSupported == false)
                job.Status = "将保留";
            SetOutput(job);
        }
    }

    void BeginOperation(string text)
    {
        operation = new CancellationTokenSource();
        isRunning = true;
        ExecuteTitleText.Text = "取消";
        StatusText.Text = text;
        Refresh();
    }

    void EndOperation()
    {
        operation?.Dispose();
        operation = null;
        isRunning = false;
        ExecuteTitleText.Text = "开始处理";
        Refresh();
        // Completes a close that the Closing handler postponed until the operation ended.
        if (closeAfterCancel) Close();
    }

    void Refresh()
    {
        JobScroll.IsVisible = Jobs.Count > 0;
        HintText.IsVisible = Jobs.Count == 0;
        AddButton.IsEnabled = !isRunning;
        ClearButton.IsEnabled = !isRunning;
        OutputDirButton.IsEnabled = !isRunning;
        SmartButton.IsEnabled = StrictButton.IsEnabled = QualityCombo.IsEnabled = AlphaCombo.IsEnabled = !isRunning;
        // Stays enabled while running so the button can cancel.
        ExecuteButton.IsEnabled = isRunning || Jobs.Count > 0;
        var smart = mode == ProcessingMode.Smart;
        SmartButton.Background = smart ? Avalonia.Media.Brushes.DimGray : Avalonia.Media.Brushes.WhiteSmoke;
        SmartButton.Foreground = smart ? Avalonia.Media.Brushes.White : Avalonia.Media.Brushes.DimGray;
        StrictButton.Background = smart ? Avalonia.Media.Brushes.WhiteSmoke : Avalonia.Media.Brushes.DimGray;
        StrictButton.Foreground = smart ? Avalonia.Media.Brushes.DimGray : Avalonia.Media.Brushes.White;
        foreach (var job in Jobs) SetOutput(job);
    }

    void SetOutput(ImageJob job)
    {
        if (presentation is not null)
        {
            job.OutputFormat = "PPTX";
            return;
        }
        if (mode == ProcessingMode.StrictLossless)
        {
            job.OutputFormat = Path.GetExtension(job.InputPath).TrimStart('.').ToUpperInvariant();
            return;
        }
        var info = job.Info;
        // Without a usable probe result, the previous label is left unchanged.
        if (info is not null && info.IsSupported)
        {
            job.OutputFormat = ImagePolicy.GetOutputExtension(info, mode, markdown is not null)
                .TrimStart('.').ToUpperInvariant();
        }
    }
}
