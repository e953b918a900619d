namespace QuaviTec.Core.Media;

/// <summary>ffmpeg 실행 파일 찾기 — 프로그램 폴더를 먼저, 없으면 PATH 에서.</summary>
public static class FfmpegLocator
{
    private static readonly string ExeName = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    /// <summary>찾은 ffmpeg 경로(없으면 null). 매번 다시 찾는다 — 실행 중에 설치해도 반영.</summary>
    public static string? ExePath
    {
        get
        {
            var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Prepend(AppContext.BaseDirectory);
            foreach (var dir in dirs)
            {
                var path = Path.Combine(dir.Trim('"'), ExeName);
                if (File.Exists(path)) return path;
            }
            return null;
        }
    }

    public static bool Available => ExePath != null;
}
