namespace QuaviTec.Server;

using System.IO;
using QuaviTec.Core.Protocol;

/// <summary>
/// 폴더 전송 — 로컬 디렉터리 트리 ↔ 원격.
/// 전송은 평탄화한 다건(파일 목록 + 빈 폴더)으로 집행한다.
/// 원격 목록은 await로 수집한다.
/// </summary>
public static class FolderTransfer
{
    public sealed record UploadFile(string LocalPath, string RemoteDir, long Size);

    public sealed record UploadPlan(
        List<UploadFile> Files,
        List<string> EmptyDirs,
        long TotalBytes);

    public static UploadPlan PlanUpload(string localFolder, string remoteBase)
    {
        var files = new List<UploadFile>();
        var empty = new List<string>();
        long total = 0;

        void Walk(string local, string remote)
        {
            var dir = new DirectoryInfo(local);
            bool anything = false;
            foreach (var f in dir.EnumerateFiles().OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                files.Add(new UploadFile(f.FullName, remote, f.Length));
                total += f.Length;
                anything = true;
            }
            foreach (var d in dir.EnumerateDirectories().OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                Walk(d.FullName, Path.Combine(remote, d.Name));
                anything = true;
            }
            if (!anything) empty.Add(remote);   // 이름만 있는(비어 있는) 폴더도 원격에 만든다
        }

        Walk(localFolder, remoteBase);
        return new UploadPlan(files, empty, total);
    }

    public sealed record DownloadFile(string RemotePath, string LocalPath, long Size);

    public sealed record DownloadPlan(
        List<DownloadFile> Files,
        List<string> LocalDirs,      // 만들 로컬 폴더(비어 있어도 만든다)
        long TotalBytes);

    public static async Task<DownloadPlan> PlanDownloadAsync(
        string remoteFolder, string localBase,
        Func<string, Task<FileListResponseMessage>> list)
    {
        var files = new List<DownloadFile>();
        var dirs = new List<string>();
        long total = 0;

        string baseFull = Path.GetFullPath(string.IsNullOrEmpty(localBase) ? "." : localBase);
        string basePrefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;

        // 원격 항목 이름으로 만든 로컬 경로는 localBase 아래에 있어야 한다
        string LocalChild(string local, string name)
        {
            var path = Path.Combine(local, name);
            var full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            if (!full.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                throw new IOException("원격 항목 이름이 올바르지 않습니다: " + name);
            return path;
        }

        async Task Walk(string remote, string local)
        {
            var resp = await list(remote);
            if (!resp.Ok) throw new IOException(resp.Error ?? ("원격 폴더를 읽지 못했습니다: " + remote));
            dirs.Add(local);
            foreach (var e in resp.Entries)
            {
                if (e.IsDir)
                    await Walk(Path.Combine(remote, e.Name), LocalChild(local, e.Name));
                else
                {
                    files.Add(new DownloadFile(Path.Combine(remote, e.Name), LocalChild(local, e.Name), e.Size));
                    total += e.Size;
                }
            }
        }

        await Walk(remoteFolder, localBase);
        return new DownloadPlan(files, dirs, total);
    }
}
