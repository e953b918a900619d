using System.Windows;

namespace QuaviTec.Server;

/// <summary>
/// 시작 — 한 번만 뜨게 잡고(두 번째 실행은 떠 있는 창을 깨우고 끝난다), 자동 실행(--auto)이면 저장한
/// PC 역할로 바로 들어간다. 그 밖에는 역할 선택 창에서 고른 역할로 시작한다.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (!SingleInstance.TryClaim())
        {
            Shutdown();
            return;
        }
        SingleInstance.ListenForShow(() => Dispatcher.BeginInvoke(Wake));

        // 종료 마커는 매번 지운다 — 사용자가 직접 끈 다음 한 번만 자동 접속을 건너뛴다.
        var userQuit = ExitMarker.Consume();
        if (e.Args.Contains("--auto") && RoleStore.Load() == StartMode.Client && !userQuit)
        {
            StartClient(e.Args.Contains("--min"));
            return;
        }

        var cfg = ServerConfig.Load();
        var login = new RoleLoginWindow(cfg);
        login.ShowDialog();
        switch (login.Mode)
        {
            case StartMode.Server:
                Autostart.SetEnabled(false); // 콘솔로 쓰는 PC 는 Windows 로그인 때 자동 실행하지 않는다
                ShowMain(new MainWindow(cfg, login.Account, login.AccessToken));
                break;
            case StartMode.Client:
                StartClient(false);
                break;
            default:
                Shutdown();
                break;
        }
    }

    private void StartClient(bool minimized)
    {
        Autostart.SetEnabled(true);
        ShowMain(new ClientRoleWindow { WindowState = minimized ? WindowState.Minimized : WindowState.Normal });
    }

    private void ShowMain(Window window)
    {
        MainWindow = window;
        window.Closed += (_, _) => Shutdown();
        window.Show();
    }

    private void Wake()
    {
        if (MainWindow is not { } w) return;
        if (!w.IsVisible) w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SingleInstance.Release();
        base.OnExit(e);
    }
}
