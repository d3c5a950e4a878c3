/*
 * Handles the option controls and small actions of the main window: the mode buttons, the alpha
 * and quality combos, clearing the job list, choosing an output folder and opening the runtime
 * setup dialog. Each handler writes the shared fields that execution reads. The handlers that
 * change the jobs or the runtime return early while an operation is running.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CyriZa.Mac.Models;
using CyriZa.Mac.Runtime;

namespace CyriZa.Mac;

public sealed partial class MainWindow
{
    void SmartButton_Click(object? sender, RoutedEventArgs e) { mode = ProcessingMode.Smart; Refresh(); }
    void StrictButton_Click(object? sender, RoutedEventArgs e) { mode = ProcessingMode.StrictLossless; Refresh(); }
    void AlphaCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The null check is needed because SelectedIndex is set in XAML, so this handler can fire
        // during loading, before the control field is assigned. Index 1 means PngSlightLoss, and
        // any other index means Auto.
        if (AlphaCombo is not null) alpha = AlphaCombo.SelectedIndex == 1 ? AlphaOutputPolicy.PngSlightLoss : AlphaOutputPolicy.Auto;
    }

    void QualityCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Uses the same load-time null guard as the alpha combo; index 0 is High, 2 is Small, and
        // any other value, including -1 for no selection, is Balanced.
        if (QualityCombo is not null)
            quality = QualityCombo.SelectedIndex switch { 0 => QualityChoice.High, 2 => QualityChoice.Small, _ => QualityChoice.Balanced };
    }
    void ProButton_Click(object? sender, RoutedEventArgs e)
    {
        StatusText.Text = "当前版本可直接使用基础压缩。";
    }
    void ClearButton_Click(object? sender, RoutedEventArgs e)
    {
        if (isRunning) return;
        // Clearing also drops the loaded Markdown plan and presentation, which would otherwise
        // make AddFilesAsync refuse any new files.
        Jobs.Clear(); markdown = null; presentation = null; StatusText.Text = "输出到：" + (outputDirectory ?? "源文件旁"); Refresh();
    }
    async void OutputDirButton_Click(object? sender, RoutedEventArgs e)
    {
        var selected = await StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "选择保存目录", AllowMultiple = false });
        // A cancelled picker returns no folders, which leaves the previous directory in place.
        if (selected.FirstOrDefault() is { } folder)
        {
            outputDirectory = folder.Path.LocalPath;
            StatusText.Text = "输出到：" + outputDirectory;
        }
    }
    async void RuntimeText_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (isRunning) return;
        var selected = await new RuntimeSetupWindow(runtimeResolver).ShowDialog<RuntimePair?>(this);
        if (selected is not null) { runtime = selected; RuntimeText.Text = "组件已就绪"; }
    }
}
