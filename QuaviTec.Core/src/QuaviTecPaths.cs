/*
 * Resolves the shared data folder under the machine-wide application data root and creates it on
 * every read. The first DataDir read in the process also copies files from a CalrirenDesk folder beside
 * it. DataFile and UpdateDir both go through DataDir, so either one can trigger that one-time
 * copy.
 */
namespace QuaviTec.Core;

/// <summary>원격제어 앱들이 공유하는 데이터 경로(예전 CalrirenDesk 폴더에서 자동 이전).</summary>
public static class QuaviTecPaths {
    /// <summary>
    /// Set before the copy runs, so a failed or partial copy is not retried while this process
    /// lives.
    /// </summary>
    private static bool _migrated;

    /// <summary>%ProgramData%\QuaviTec (예전 CalrirenDesk 폴더 → 내용 이전 1회)</summary>
    public static string DataDir {
        get {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var dir = Path.Combine(root, "QuaviTec");
            if (!_migrated) {
                _migrated = true;
                try { MigrateFromOldName(root, dir); } catch { /* best-effort */ }
            }
            try { Directory.CreateDirectory(dir); } catch { /* ignore */ }
            return dir;
        }
    }

    private static void MigrateFromOldName(string root, string newDir) {
        // Copying happens only when the new folder does not exist yet; once it does, later runs
        // leave the CalrirenDesk folder alone.
        if (Directory.Exists(newDir)) return;
        var oldDir = Path.Combine(root, "CalrirenDesk");
        if (!Directory.Exists(oldDir)) return;
        Directory.CreateDirectory(newDir);
        foreach (var file in Directory.EnumerateFiles(oldDir, "*", SearchOption.AllDirectories)) {
            // Certificate (.pfx) files are never carried over.
            if (file.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase)) continue;
            // Replace is ordinal and case-sensitive, so moadesk.json becomes quavitec.json but
            // CalrirenDesk.json keeps its name.
            var rel = Path.GetRelativePath(oldDir, file).Replace("moadesk", "quavitec");
            var dstPath = Path.Combine(newDir, rel);
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(dstPath)!);
                File.Copy(file, dstPath, overwrite: false);
            } catch { /* best-effort */ }
        }
    }

    public static string DataFile(string name) => Path.Combine(DataDir, name);

    /// <summary>자동 업데이트 패키지가 풀리는 폴더</summary>
    public static string UpdateDir {
        get {
            var dir = Path.Combine(DataDir, "update");
            try { Directory.CreateDirectory(dir); } catch { /* ignore */ }
            return dir;
        }
    }
}
