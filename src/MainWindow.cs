/*
 * Sets up the main window: it wires file drag-and-drop onto the drop area, starts runtime
 * detection when the window opens, and postpones closing while an operation runs. The Closing
 * handler cancels the current operation and sets closeAfterCancel, so EndOperation closes the
 * window once the work has unwound. The startup task is stored so that adding files and executing
 * can await the runtime check before reading runtime.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CyriZa.Mac.Compression;
using CyriZa.Mac.Models;
using CyriZa.Mac.Runtime;

namespace CyriZa.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Glob patterns for the file picker filter; .md and .pptx are documents and the rest are still
    /// images.
    /// </summary>
    static readonly string[] SupportedPatterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.tif", "*.tiff", "*.md", "*.pptx"];

    readonly RuntimeResolver runtimeResolver = new();
    readonly FfprobeRunner probe = new();
    readonly FfmpegRunner encoder = new();
    /// <summary>
    /// Null until resolution or the setup dialog supplies a pair; Smart execution requires it, and
    /// other paths pass an empty string when it is null.
    /// </summary>
    RuntimePair? runtime;
    Task? startup;
    string? outputDirectory;
    MarkdownDocumentPlan? markdown;
    string? presentation;
    ProcessingMode mode = ProcessingMode.Smart;
    QualityChoice quality = QualityChoice.Balanced;
    AlphaOutputPolicy alpha = AlphaOutputPolicy.Auto;
    CancellationTokenSource? operation;
    bool isRunning;
    bool closeAfterCancel;

    public ObservableCollection<ImageJob> Jobs { get; } = [];

    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;
        DragDrop.SetAllowDrop(DropArea, true);
        DropArea.AddHandler(DragDrop.DragOverEvent, FilesDragOver);
        DropArea.AddHandler(DragDrop.DropEvent, FilesDrop);
        Closing += (_, e) =>
        {
            if (operation is null) return;
            e.Cancel = true;
            closeAfterCancel = true;
            operation.Cancel();
        };
        Opened += (_, _) => startup = CheckRuntimeAsync();
        Refresh();
    }

    async Task CheckRuntimeAsync()
    {
        try
        {
            runtime = await runtimeResolver.ResolveAsync();
            RuntimeText.Text = runtime is null ? "点击准备组件" : "组件已就绪";
        }
        catch (Exception ex)
        {
            RuntimeText.Text = "点击准备组件";
            StatusText.Text = ex.Message;
        }
    }

    void FilesDragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered only when idle and the drag carries files, so drops during an operation
        // are refused visually.
        e.DragEffects = !isRunning && e.DataTransfer.Formats.Contains(DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    async void FilesDrop(object? sender, DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles();
        if (files is not null)
            await AddFilesAsync(files.Select(x => x.Path.LocalPath));
        e.Handled = true;
    }
}
