/*
 * A setup dialog that obtains the FFmpeg/ffprobe pair, either by downloading it through
 * RuntimeComponentService or by having the resolver check a folder the user picks, and closes with
 * the resulting RuntimePair or null. Both paths go through RunAsync, which runs one operation at a
 * time, disables the two action buttons and turns the cancel button into a cancel for that
 * operation. A close requested mid-operation is held back, the operation is cancelled, and
 * RunAsync closes the window with null once it unwinds.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyriZa.Mac.Runtime;

namespace CyriZa.Mac;

public sealed class RuntimeSetupWindow : Window
{
    private readonly RuntimeResolver resolver;
    private readonly TextBlock message = new() { Text = "首次智能处理需要 FFmpeg + ffprobe（约 54 MiB）。\n同意后从固定 OSS 地址下载并校验；准备完成后可离线使用。\n也可以选择已有组件文件夹，或稍后使用严格无损副本。" , TextWrapping = Avalonia.Media.TextWrapping.Wrap};
    private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100, Height = 8 };
    private readonly Button download = new() { Content = "同意并下载" };
    private readonly Button manual = new() { Content = "选择已有组件" };
    private readonly Button cancel = new() { Content = "稍后" };
    /// <summary>
    /// Non-null exactly while an operation runs; the cancel button and the Closing handler both
    /// branch on it.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Records a close attempted during an operation so RunAsync can finish it after cleanup.
    /// </summary>
    private bool closing;

    public RuntimeSetupWindow(RuntimeResolver resolver)
    {
        this.resolver = resolver;
        Title = "准备图片处理组件";
        Width = 560;
        Height = 270;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };
        buttons.Children.Add(manual);
        buttons.Children.Add(download);
        buttons.Children.Add(cancel);
        Content = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 20, Children = { message, progress, buttons } };
        // Progress<T> is created here on the UI thread, so its callback can update the controls
        // directly.
        download.Click += async (_, _) => await RunAsync(token => new RuntimeComponentService(resolver, null).InstallAsync(new Progress<RuntimeProgress>(p => {
            message.Text = p.Message;
            // One-shot startup may discover the total while the OSS download is
            // already running. Re-evaluate every update so the indeterminate
            // bar switches to a correct percentage instead of remaining idle.
            progress.IsIndeterminate = p.TotalBytes is null;
            // A zero or null total leaves the value unchanged and avoids dividing by zero; 27 MiB
            // of 54 MiB gives 50.
            if (p.TotalBytes is > 0)
                progress.Value = p.BytesReceived * 100.0 / p.TotalBytes.Value;
        }), token));
        manual.Click += async (_, _) =>
        {
            var q = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions { Title = "选择包含 ffmpeg/ffprobe 的目录", AllowMultiple = false });
            var folder = q.FirstOrDefault();
            // An empty picker result, as when the picker is dismissed, starts nothing.
            if (folder is not null)
                await RunAsync(token => resolver.SelectDirectoryAsync(folder.Path.LocalPath, token));
        };
        cancel.Click += (_, _) => { if (operation is not null) operation.Cancel(); else Close(null); };
        // Keeps the window open until the running action sees the cancellation.
        Closing += (_, e) => { if (operation is not null) { e.Cancel = true; closing = true; operation.Cancel(); } };
    }

    private async Task RunAsync(Func<CancellationToken, Task<RuntimePair?>> action)
    {
        // A second click while an operation runs is ignored.
        if (operation is not null) return;
        operation = new(); download.IsEnabled = manual.IsEnabled = false; cancel.Content = "取消";
        RuntimePair? result = null;
        try { result = await action(operation.Token); }
        catch (OperationCanceledException) { message.Text = "已取消。可重试、选择已有组件，或稍后使用严格无损副本。"; }
        catch (Exception e) { message.Text = "准备失败：" + e.Message; }
        finally { operation.Dispose(); operation = null; download.IsEnabled = manual.IsEnabled = true; download.Content = "重试下载"; cancel.Content = "稍后"; progress.IsIndeterminate = false; }
        // On failure or cancellation without a pending close, the window stays open for a retry.
        if (result is not null) Close(result); else if (closing) Close(null);
    }
}
