using System.Diagnostics;
using System.IO;
using QuaviTec.Core;
using QuaviTec.Core.Update;

namespace QuaviTec.Server.Agent;

/// <summary>업데이트 패키지를 프로그램 폴더에 설치하고 다시 시작한다(원격 업데이트와 콘솔의 자동 업데이트가 함께 쓴다).</summary>
public static class UpdateApplier
{
    /// <summary>
    /// 패키지를 업데이트 폴더에 풀고, 그 파일들로 appDir 의 프로그램을 바꾼다 — 윈도우는 실행 중인 파일을
    /// 덮어쓸 수 없지만 이름은 바꿀 수 있어서, 있던 파일은 .old 로 비켜 둔다.
    /// </summary>
    public static void Install(string zipPath, string appDir)
    {
        var staging = Path.Combine(QuaviTecPaths.UpdateDir, "staging-" + Guid.NewGuid().ToString("N"));
        try
        {
            UpdatePackage.ExtractTo(zipPath, staging);
            foreach (var file in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(staging, file);
                if (rel == UpdatePackage.ManifestEntry) continue;
                var dest = Path.Combine(appDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (File.Exists(dest))
                {
                    File.Delete(dest + ".old"); // 지난 업데이트가 남긴 것
                    File.Move(dest, dest + ".old");
                }
                File.Move(file, dest);
            }
        }
        finally { try { Directory.Delete(staging, true); } catch { } }
    }

    /// <summary>appDir 의 QuaviTec.exe 를 args 로(없으면 같은 인자로) 다시 띄우고 이 프로세스를 끝낸다.</summary>
    public static void Restart(string appDir, IEnumerable<string>? args = null)
    {
        Process.Start(Path.Combine(appDir, "QuaviTec.exe"), args ?? Environment.GetCommandLineArgs().Skip(1)).Dispose();
        Environment.Exit(0);
    }
}
