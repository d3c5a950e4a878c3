/*
 * Defines the data shapes for an image-processing flow: a detected-format record, a conversion
 * plan, a compression result, and a bindable per-file job. ImageJob holds display text for one
 * input file. Each of its setters raises PropertyChanged only when the value actually changes.
 * SetAnalysis takes an ImageFormatInfo and derives the alpha, output format, status and result
 * text from it in one call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace CyriZa.Mac.Models;

public enum ImageKind
{
    Unknown,
    Png,
    Jpeg,
    Bmp,
    Tiff,
    Gif,
    Webp,
    Avif,
    Webm
}

public sealed record ImageFormatInfo(
    string InputPath,
    ImageKind Kind,
    bool IsSupported,
    bool IsAnimated,
    bool HasAlpha,
    string ErrorMessage)
{
    /// <summary>
    /// Lowercased and including the leading dot, so "Photo.PNG" gives ".png". It is empty when the
    /// path has no extension.
    /// </summary>
    public string Extension => Path.GetExtension(InputPath).ToLowerInvariant();

    /// <summary>
    /// Unknown, and any value not listed, falls through to the default label.
    /// </summary>
    public string DisplayKind => Kind switch
    {
        ImageKind.Png => "PNG",
        ImageKind.Jpeg => "JPG",
        ImageKind.Bmp => "BMP",
        ImageKind.Tiff => "TIFF",
        ImageKind.Gif => "GIF",
        ImageKind.Webp => "WebP",
        ImageKind.Avif => "AVIF",
        ImageKind.Webm => "WebM",
        _ => "未知"
    };
}

public sealed record ImageConversionPlan(
    string OutputExtension,
    bool CopyOnly,
    IReadOnlyList<string> Arguments,
    string Description);

public sealed record ImageCompressionResult(
    string OutputPath,
    long InputBytes,
    long OutputBytes,
    bool Copied,
    string Message);

public sealed class ImageJob : INotifyPropertyChanged
{
    private string status = "待处理";
    private string alpha = "待检测";
    private string outputFormat = "待判断";
    private string result = "";
    private double progress;

    public required string InputPath { get; init; }
    public string? DocumentRelativePath { get; init; }
    public string FileName => Path.GetFileName(InputPath);
    /// <summary>
    /// Reads the file size from disk on every get, so the value is never cached. Shows "-" when the
    /// file does not exist.
    /// </summary>
    public string InputSize => File.Exists(InputPath) ? FormatBytes(new FileInfo(InputPath).Length) : "-";

    public string Status
    {
        get => status;
        set => Set(ref status, value);
    }

    public string Alpha
    {
        get => alpha;
        set => Set(ref alpha, value);
    }

    public string OutputFormat
    {
        get => outputFormat;
        set => Set(ref outputFormat, value);
    }

    public string Result
    {
        get => result;
        set => Set(ref result, value);
    }

    public double Progress
    {
        get => progress;
        set => Set(ref progress, value);
    }

    public ImageFormatInfo? Info { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void SetAnalysis(ImageFormatInfo info)
    {
        Info = info;
        // An unsupported input shows "-" here and in OutputFormat. A supported input with alpha
        // maps to PNG output; one without alpha maps to JPG.
        Alpha = info.IsSupported ? info.HasAlpha ? "是" : "否" : "-";
        OutputFormat = info.IsSupported ? info.HasAlpha ? "PNG" : "JPG" : "-";
        Status = info.IsSupported ? "待处理" : "不支持";
        Result = info.ErrorMessage;
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter reports its own
    /// change. Equal values return early and raise no event.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Sizes of at least 1 MiB show in MB with one decimal, so 1572864 gives "1.5 MB". Smaller
    /// sizes show in KB with a floor of 1, so 300 bytes shows "1.0 KB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024 * 1024)
        {
            return $"{bytes / 1024d / 1024d:0.0} MB";
        }

        return $"{Math.Max(1, bytes / 1024d):0.0} KB";
    }
}
