using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using LanLink.Core;
using Microsoft.Win32;

namespace LanLink.Desktop;

/// <summary>主窗口：一个房间会话 + 文件传输，大厅 / 房间 / 文件 / 诊断四页。</summary>
public partial class MainWindow : Window
{
    private readonly AppConfig _config;
    private readonly RoomSession _session;
    private readonly FileTransferService _files;
    private readonly ObservableCollection<RoomItem> _rooms = new();
    private readonly ObservableCollection<PeerRow> _members = new();
    private readonly ObservableCollection<TransferPeerRow> _transferPeers = new();
    private readonly ObservableCollection<TransferRow> _transfers = new();
    private readonly ObservableCollection<StunRow> _stun = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public MainWindow(AppConfig config)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowTheme.Apply(this);
        _config = config;
        _session = new RoomSession(config.ToSessionOptions());
        _files = new FileTransferService(_session,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "LanLink"));

        RoomList.ItemsSource = _rooms;
        MemberList.ItemsSource = _members;
        TransferPeerBox.ItemsSource = _transferPeers;
        TransferList.ItemsSource = _transfers;
        StunList.ItemsSource = _stun;
        NickBox.Text = config.Nickname;
        CreateNameBox.Text = config.Nickname + " 的房间";
        CreateMaxBox.Text = config.DefaultMaxPlayers.ToString();
        CreatePortBox.Text = config.DefaultGamePort.ToString();
        ReceiveDirText.Text = "接收目录：" + _files.ReceiveDirectory;

        // 会话事件来自网络线程，统一切回界面线程。
        _session.StateChanged += () => Ui(RefreshState);
        _session.MembersChanged += () => Ui(RefreshMembers);
        _session.PeerChanged += _ => Ui(RefreshMembers);
        _session.NatChanged += () => Ui(RefreshNat);
        _session.Notice += message => Ui(() => NoticeText.Text = message);
        _session.RoomsChanged += rooms => Ui(() =>
        {
            _rooms.Clear();
            foreach (var room in rooms) _rooms.Add(new RoomItem(room));
        });
        _files.Updated += update => Ui(() => ApplyTransfer(update));
        // 流量、延迟、丢包没有事件，在房间里每秒刷新一次。
        _timer.Tick += (_, _) =>
        {
            if (_session.State != SessionState.InRoom) return;
            RefreshMembers();
            RefreshState();
        };
        _timer.Start();
        RefreshState();
        RefreshNat();
    }

    public void DisposeSession()
    {
        _timer.Stop();
        _files.Dispose();
        _session.Dispose();
    }

    private void Ui(Action action) => Dispatcher.BeginInvoke(action);

    private async Task RunAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex)
        {
            Log.Exception("操作失败", ex);
            MessageBox.Show(this, ex.Message, "LanLink", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SaveNick()
    {
        _config.Nickname = NickBox.Text.Trim();
        _config.Save();
        _session.Options.Nickname = _config.ToSessionOptions().Nickname;
    }

    private void Nick_LostFocus(object sender, RoutedEventArgs e) => SaveNick();

    private static string StateName(SessionState state) => state switch
    {
        SessionState.Connecting => "正在连接服务器",
        SessionState.Connected => "已连接",
        SessionState.Joining => "正在进入房间",
        SessionState.InRoom => "房间中",
        SessionState.Closing => "正在离开",
        SessionState.Error => "出错",
        _ => "未连接"
    };

    private void RefreshState()
    {
        StateText.Text = StateName(_session.State);
        var inRoom = _session.State == SessionState.InRoom;
        RoomTitleText.Text = inRoom ? _session.RoomName : "未在房间中";
        RoomInfoText.Text = inRoom
            ? $"房号 {_session.RoomId} · 本机虚拟 IP {_session.MyVirtualIp} · 游戏端口 {_session.GamePort}"
            : "";
        LocalNetText.Text = $"本地 UDP 端口 {_session.LocalUdpPort} · 局域网发现桥 {(_session.DiscoveryAvailable ? "正在监听 UDP 4445" : "未监听")}";
        if (!inRoom) RefreshMembers();
    }

    private static void Resize<T>(ObservableCollection<T> rows, int count) where T : new()
    {
        while (rows.Count > count) rows.RemoveAt(rows.Count - 1);
        while (rows.Count < count) rows.Add(new T());
    }

    private void RefreshMembers()
    {
        var members = _session.Members;
        var peers = _session.Peers;
        Resize(_members, members.Count);
        for (int i = 0; i < members.Count; i++)
            _members[i].Update(members[i], members[i].PeerId == _session.MyPeerId,
                peers.FirstOrDefault(p => p.Member.PeerId == members[i].PeerId));
        // 文件只走 P2P 直连，下拉框里只列出已直连的成员。
        var direct = peers.Where(p => p.Path == PathKind.P2P).ToList();
        Resize(_transferPeers, direct.Count);
        for (int i = 0; i < direct.Count; i++) _transferPeers[i].Update(direct[i]);
    }

    private void RefreshNat()
    {
        var nat = _session.NatReport;
        NatSummaryText.Text = "NAT：" + (nat?.Summary ?? "未检测");
        NatEndpointText.Text = nat is { PublicAddress.Length: > 0 } ? $"公网端点 {nat.PublicAddress}:{nat.PublicPort}" : "公网端点 —";
        _stun.Clear();
        foreach (var o in nat?.Observations ?? Array.Empty<StunObservation>())
            _stun.Add(new StunRow { Server = o.Server, Endpoint = $"{o.Address}:{o.Port}", Latency = $"{o.RttMs} ms" });
        RefreshState();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        SaveNick();
        await RunAsync(async () =>
        {
            await _session.ConnectAsync();
            await _session.RequestRoomListAsync();
        });
    }

    private async Task JoinAsync(RoomSummary room)
    {
        var password = "";
        if (room.Locked)
        {
            var dialog = new PasswordDialog(room.Name) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            password = dialog.Password;
        }
        SaveNick();
        await RunAsync(() => _session.JoinRoomAsync(room, password));
    }

    private async void JoinRoom_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is RoomItem item) await JoinAsync(item.Source);
    }

    private async void JoinById_Click(object sender, RoutedEventArgs e)
    {
        if (!RoomIdRules.TryNormalize(JoinIdBox.Text, out var roomId, out var error) || roomId.Length == 0)
        {
            MessageBox.Show(this, roomId.Length == 0 ? "请输入房号" : error, "LanLink");
            return;
        }
        RoomSummary? room = null;
        await RunAsync(async () => room = await _session.FindRoomByIdAsync(roomId));
        if (room is null)
            MessageBox.Show(this, "没有找到这个房间，请确认房号没有输错", "LanLink");
        else
            await JoinAsync(room);
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(CreateMaxBox.Text, out var max) || max < 2 || !int.TryParse(CreatePortBox.Text, out var port) || port is <= 0 or > 65535)
        {
            MessageBox.Show(this, "人数至少 2 人，游戏端口需要是 1-65535 的数字", "LanLink");
            return;
        }
        _config.DefaultMaxPlayers = max;
        _config.DefaultGamePort = port;
        SaveNick();
        await RunAsync(() => _session.CreateRoomAsync(CreateNameBox.Text.Trim(), CreatePwdBox.Password, max, port, CreateIdBox.Text));
    }

    private async void Leave_Click(object sender, RoutedEventArgs e) => await RunAsync(_session.LeaveAsync);

    private async void SendFile_Click(object sender, RoutedEventArgs e)
    {
        if (TransferPeerBox.SelectedItem is not TransferPeerRow peer)
        {
            MessageBox.Show(this, "请先选择一个已直连的成员", "LanLink");
            return;
        }
        var dialog = new OpenFileDialog { Title = "选择要发送给 " + peer.Nick + " 的文件" };
        if (dialog.ShowDialog(this) != true) return;
        await RunAsync(() =>
        {
            _files.SendFile(peer.PeerId, dialog.FileName);
            return Task.CompletedTask;
        });
    }

    private void ApplyTransfer(TransferUpdate update)
    {
        var row = _transfers.FirstOrDefault(t => t.Id == update.Id);
        if (row is null) _transfers.Insert(0, row = new TransferRow());
        row.Apply(update);
    }

    private void CancelTransfer_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is ulong id) _files.Cancel(id);
    }

    private async void Redetect_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(_session.RefreshNatNowAsync);
        RefreshNat();
    }
}
