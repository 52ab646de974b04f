using System.Windows;
using LanLink.Core;

namespace LanLink.Desktop;

public partial class App : Application
{
    private MainWindow? _main;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Init();
        Log.Info("LanLink 启动");
        _main = new MainWindow(AppConfig.Load());
        MainWindow = _main;
        _main.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _main?.DisposeSession();
        Log.Info("LanLink 退出");
        base.OnExit(e);
    }
}
