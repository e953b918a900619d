/*
 * Builds, inspects and unpacks update ZIP packages, and compares version strings. Create zips a
 * publish folder with every file at its relative path, then appends a JSON manifest entry holding
 * the version and payload file count. ReadManifest reads that entry back, ContainsApp checks for
 * the executable at the archive root, Sha256 hashes the whole ZIP and ExtractTo unpacks it.
 * IsNewer compares two version strings, such as a candidate and AppVersion.Current.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;

namespace QuaviTec.Core.Update;

/// <summary>앱 버전(어셈블리 버전)</summary>
public static class AppVersion {
    private static string? _cached;
    public static string Current => _cached ??= Read();

    private static string Read() {
        try {
            var v = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        } catch { return "0.0.0"; }
    }
}

/// <summary>업데이트 ZIP 안에 들어 있는 매니페스트(버전·파일 수)</summary>
public sealed class UpdateManifest {
    public required string Version { get; init; }
    public long CreatedUnixMs { get; init; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// Counts payload files only; the manifest entry itself is not included.
    /// </summary>
    public int FileCount { get; init; }
}

/// <summary>
/// publish 폴더를 배포용 ZIP으로 묶고, 받아서 풀고 검증하는 도구.
/// 구조: ZIP 루트에 QuaviTec.exe/.dll 등이 그대로 들어 있고,
/// 매니페스트(quavitec-update.json)에 버전과 파일 수를 담는다.
/// </summary>
public static class UpdatePackage {
    public const string ManifestEntry = "quavitec-update.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>폴더(출판 결과)를 ZIP로 묶는다</summary>
    public static UpdateManifest Create(string sourceDir, string outPath, string version) {
        var root = Path.GetFullPath(sourceDir);
        var outFull = Path.GetFullPath(outPath);
        // The output ZIP is skipped when it lies inside the source folder, so a package never
        // contains itself.
        var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(p => !string.Equals(Path.GetFullPath(p), outFull, StringComparison.OrdinalIgnoreCase))
            .Where(p => !IsExcluded(Path.GetRelativePath(root, p)))
            .ToList();
        if (files.Count == 0) throw new InvalidOperationException("패키지로 묶을 파일이 없습니다: " + root);

        var dir = Path.GetDirectoryName(outFull);
        if (dir is not null) Directory.CreateDirectory(dir);
        // ZipFile.Open in Create mode opens the file as new, so an existing package has to be
        // deleted first.
        if (File.Exists(outFull)) File.Delete(outFull);

        var manifest = new UpdateManifest { Version = version, FileCount = files.Count };
        using (var zip = ZipFile.Open(outFull, ZipArchiveMode.Create)) {
            foreach (var file in files) {
                // Backslashes become forward slashes, e.g. bin\x.dll is stored as bin/x.dll, so
                // entry names look the same on any platform.
                var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
                zip.CreateEntryFromFile(file, rel, CompressionLevel.Optimal);
            }
            // The manifest is written last; IsExcluded drops any source file with the same name,
            // so no payload entry collides with it.
            using var stream = zip.CreateEntry(ManifestEntry).Open();
            stream.Write(JsonSerializer.SerializeToUtf8Bytes(manifest, Json));
        }
        return manifest;
    }

    /// <summary>
    /// Skips a stray manifest, anything under an update/ subfolder and .log files, comparing
    /// case-insensitively on forward-slash paths.
    /// </summary>
    private static bool IsExcluded(string relativePath) {
        var r = relativePath.Replace('\\', '/');
        return r.Equals(ManifestEntry, StringComparison.OrdinalIgnoreCase)
            || r.StartsWith("update/", StringComparison.OrdinalIgnoreCase)
            || r.EndsWith(".log", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>패키지의 매니페스트를 읽는다(없으면 null)</summary>
    public static UpdateManifest? ReadManifest(string zipPath) {
        try {
            using var zip = ZipFile.OpenRead(zipPath);
            var entry = zip.GetEntry(ManifestEntry);
            if (entry is null) return null;
            using var stream = entry.Open();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            // Default options use case-sensitive PascalCase names, which match what Create writes;
            // a missing entry, an unreadable ZIP or bad JSON all give null.
            return JsonSerializer.Deserialize<UpdateManifest>(ms.ToArray());
        } catch {
            return null;
        }
    }

    /// <summary>패키지에 진짜 앱(QuaviTec.exe)이 들어 있는지</summary>
    public static bool ContainsApp(string zipPath) {
        try {
            using var zip = ZipFile.OpenRead(zipPath);
            // Only a root-level entry counts; bin/QuaviTec.exe would not.
            return zip.Entries.Any(e => e.FullName.Equals("QuaviTec.exe", StringComparison.OrdinalIgnoreCase));
        } catch {
            return false;
        }
    }

    /// <summary>파일의 SHA-256(소문자 16진, 무결성 검증용)</summary>
    public static string Sha256(string path) {
        using var stream = File.OpenRead(path);
        // Hashes the whole ZIP file into 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>패키지를 폴더에 푼다(엔트리 경로가 대상 폴더 밖으로 나가지 않게 검증)</summary>
    public static void ExtractTo(string zipPath, string targetDir) {
        var full = Path.GetFullPath(targetDir);
        Directory.CreateDirectory(full);
        var basePrefix = full.EndsWith(Path.DirectorySeparatorChar) ? full : full + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries) {
            if (string.IsNullOrEmpty(entry.Name)) continue; // 폴더 자체
            // Each resolved destination must start with the target folder plus a separator. An
            // entry such as ../x.dll resolves outside and stops extraction with an exception, and
            // the trailing separator keeps C:\app2 from passing for C:\app.
            var dest = Path.GetFullPath(Path.Combine(full, entry.FullName));
            if (!dest.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("패키지에 대상 폴더를 벗어나는 항목이 있습니다: " + entry.FullName);
            var dir = Path.GetDirectoryName(dest);
            if (dir is not null) Directory.CreateDirectory(dir);
            entry.ExtractToFile(dest, overwrite: true);
        }
    }

    /// <summary>후보 버전이 현재보다 새로운지 — 같거나 낮으면(다운그레이드) 적용하지 않는다</summary>
    public static bool IsNewer(string candidate, string current) {
        // Parseable versions compare numerically, so 1.10.0 beats 1.9.0 and equal versions give
        // false; if either string fails to parse, any difference at all counts as newer.
        if (Version.TryParse(candidate, out var a) && Version.TryParse(current, out var b)) return a > b;
        return !string.Equals(candidate, current, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>자동 업데이트 결과</summary>
public sealed class UpdateResult {
    public bool Ok { get; init; }
    public string? Version { get; init; }
    public string? Message { get; init; }
    public long UnixMs { get; init; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
