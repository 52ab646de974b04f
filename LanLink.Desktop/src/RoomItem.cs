/*
 * Read-only wrapper for a lobby room summary. Every display property is computed from Source on
 * each read, so the class raises no change notifications and a changed room needs a new RoomItem.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using LanLink.Core;

namespace LanLink.Desktop;

/// <summary>大厅房间列表行的 UI 视图模型。</summary>
public sealed class RoomItem
{
    public RoomSummary Source { get; }
    public string Name => Source.Name;
    public string Host => Source.Host;
    public string Id => Source.Id;
    public string Initial => string.IsNullOrWhiteSpace(Source.Name) ? "?" : Source.Name.Trim()[..1];
    public string Meta => $"{Source.Host} · {Source.Players}/{Source.Max} 人";
    public string LockText => Source.Locked ? "密码" : "公开";
    /// <summary>
    /// A room can be joined only while Players is below Max. Equal counts show "已满".
    /// </summary>
    public bool CanJoin => Source.Players < Source.Max;
    public string ActionText => CanJoin ? "加入" : "已满";
    /// <summary>
    /// B allocates a new brush on every read of these colour properties.
    /// </summary>
    public Brush LockBackground => Source.Locked ? B("#FCF4E3") : B("#F1F5FA");
    public Brush LockForeground => Source.Locked ? B("#8A5A12") : B("#6B7788");

    public RoomItem(RoomSummary source)
    {
        Source = source;
    }

    private static Brush B(string hex)
        => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
}
