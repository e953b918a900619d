using System.IO;
using System.Net.Http;
using System.Windows;
using QuaviTec.Core;
using QuaviTec.Core.Licensing;
using QuaviTec.Core.Update;
using QuaviTec.Server.Agent;

namespace QuaviTec.Server;

/// <summary>
/// 시작할 때 패스 서버에 최신 버전을 묻고, 더 새 버전이면 설치할지 묻는다.
/// 받은 패키지는 SHA-256 을 확인한 뒤에만 설치하고 다시 시작한다. 실패는 모두 log 한 줄로 남긴다.
/// </summary>
public static class UpdateChecker
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>이번 실행에서 이미 물어본 버전 — 시작 창과 콘솔이 같은 버전을 두 번 묻지 않는다.</summary>
    private static readonly HashSet<string> Offered = new();

    /// <summary>quiet 이면 새 버전이 없을 때 아무것도 알리지 않는다.</summary>
    public static void CheckInBackground(Window owner, string passUrl, Action<string> log, bool quiet)
        => _ = CheckAsync(owner, passUrl, log, quiet);

    private static async Task CheckAsync(Window owner, string passUrl, Action<string> log, bool quiet)
    {
        try
        {
            var pass = new PassClient(passUrl, Http);
            var info = await pass.GetUpdateInfoAsync();
            if (info is null)
            {
                log("업데이트 정보를 받지 못했습니다.");
                return;
            }
            if (!UpdatePackage.IsNewer(info.Version, AppVersion.Current))
            {
                if (!quiet) log($"최신 버전입니다 (v{AppVersion.Current}).");
                return;
            }
            if (!Offered.Add(info.Version)) return;

            var answer = MessageBox.Show(owner,
                $"새 버전 v{info.Version} 이 있습니다 (지금 v{AppVersion.Current}).\n\n" +
                "지금 받아서 설치할까요? 설치가 끝나면 프로그램이 다시 시작됩니다.",
                "업데이트", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (answer != MessageBoxResult.Yes)
            {
                log($"v{info.Version} 업데이트를 건너뛰었습니다.");
                return;
            }

            var zip = Path.Combine(QuaviTecPaths.UpdateDir, $"QuaviTec-{info.Version}.zip");
            log($"v{info.Version} 받는 중...");
            await pass.DownloadUpdateAsync(zip);
            var sha = await Task.Run(() => UpdatePackage.Sha256(zip));
            if (!sha.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(zip);
                log("받은 업데이트의 SHA-256 이 맞지 않아 설치하지 않았습니다.");
                return;
            }

            log($"v{info.Version} 설치 중...");
            await Task.Run(() => UpdateApplier.Install(zip, AppContext.BaseDirectory));
            // 새로 뜨는 프로그램이 단일 실행 잠금에 막히지 않게 먼저 놓는다.
            SingleInstance.Release();
            UpdateApplier.Restart(AppContext.BaseDirectory); // 새로 띄우고 이 프로세스는 끝난다
        }
        catch (Exception ex)
        {
            log("업데이트 실패: " + ex.Message);
        }
    }
}
