/*
 * View-model for one transfer-center entry. Apply copies a TransferUpdate snapshot into display
 * text, progress and colours, replacing the whole row state each time. It then raises one
 * notification with an empty property name so every binding refreshes. Direction chooses the arrow
 * and the mint or blue colours, and status chooses the label, speed text and status colour.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using LanLink.Core;

namespace LanLink.Desktop;

/// <summary>传输中心列表中的一行（UI 视图模型）。</summary>
public sealed class TransferRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public ulong Id { get; private set; }
    public bool IsSend { get; private set; }
    public string FileName { get; private set; } = "";
    public string Subtitle { get; private set; } = "";
    public string StatusText { get; private set; } = "";
    public string SpeedText { get; private set; } = "";
    public double Percent { get; private set; }
    public bool CanCancel { get; private set; }
    public string DirectionIcon { get; private set; } = "↑";
    public Brush DirectionBackground { get; private set; } = MintBg;
    public Brush DirectionForeground { get; private set; } = MintFg;
    public Brush StatusForeground { get; private set; } = NormalFg;

    public void Apply(TransferUpdate update)
    {
        Id = update.Id;
        IsSend = update.Direction == TransferDirection.Send;
        FileName = update.FileName;
        // Subtitle is rebuilt from scratch on each Apply, so the failure message appended below
        // never accumulates across updates.
        Subtitle = $"{(IsSend ? "发送给 " : "来自 ")}{update.PeerNick} · {FormatBytes(update.Bytes)} / {FormatBytes(update.TotalBytes)}";
        // Progress is capped at 100 and is 0 when the total is zero or negative, which avoids
        // dividing by zero. For example, 512 of 2048 bytes gives 25.
        Percent = update.TotalBytes > 0 ? Math.Min(100, update.Bytes * 100.0 / update.TotalBytes) : 0;
        CanCancel = update.CanCancel;
        DirectionIcon = IsSend ? "↑" : "↓";
        DirectionBackground = IsSend ? MintBg : BlueBg;
        DirectionForeground = IsSend ? MintFg : BlueFg;

        // Any status not listed maps to an empty label.
        StatusText = update.Status switch
        {
            TransferStatus.Preparing => "准备中",
            TransferStatus.Waiting => "等待对方",
            TransferStatus.Active => "传输中",
            TransferStatus.Completed => "已完成",
            TransferStatus.Failed => "失败",
            TransferStatus.Canceled => "已取消",
            _ => ""
        };
        // Speed shows only while transferring with a positive rate; Completed shows the word "完成" and
        // every other status is blank.
        SpeedText = update.Status == TransferStatus.Active && update.BytesPerSecond > 0
            ? FormatSpeed(update.BytesPerSecond)
            : update.Status == TransferStatus.Completed ? "完成" : "";
        // Red only for Failed, green only for Completed, and neutral grey for every other status.
        StatusForeground = update.Status == TransferStatus.Failed ? FailFg : update.Status == TransferStatus.Completed ? DoneFg : NormalFg;
        // The message is appended only on failed rows and only when it has visible text.
        if (!string.IsNullOrWhiteSpace(update.Message) && update.Status == TransferStatus.Failed) Subtitle += " · " + update.Message;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>
    /// Unlike PeerRow's formatter, this one reaches GB and shows two decimals there. For example,
    /// 1610612736 bytes gives "1.5 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.#") + " KB";
        if (bytes < 1024L * 1024L * 1024L) return (bytes / (1024.0 * 1024.0)).ToString("0.#") + " MB";
        return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.##") + " GB";
    }

    /// <summary>
    /// Rates below 1 KB/s are rounded to whole bytes. There is no GB/s step, so very high rates
    /// stay in MB/s.
    /// </summary>
    private static string FormatSpeed(double bytesPerSecond)
    {
        if (bytesPerSecond < 1024) return bytesPerSecond.ToString("0") + " B/s";
        if (bytesPerSecond < 1024 * 1024) return (bytesPerSecond / 1024.0).ToString("0.#") + " KB/s";
        return (bytesPerSecond / (1024.0 * 1024.0)).ToString("0.#") + " MB/s";
    }

    private static Brush B(string hex)
        => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Shared static brushes; sends use the mint pair and receives the blue pair.
    /// </summary>
    private static readonly Brush MintBg = B("#E8F8F0");
    private static readonly Brush BlueBg = B("#EAF1FC");
    private static readonly Brush MintFg = B("#087A57");
    private static readonly Brush BlueFg = B("#2F5FAF");
    private static readonly Brush NormalFg = B("#5E6B7A");
    private static readonly Brush FailFg = B("#B33A3A");
    private static readonly Brush DoneFg = B("#0A7A55");
}
