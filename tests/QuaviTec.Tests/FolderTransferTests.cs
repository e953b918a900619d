using QuaviTec.Core.Protocol;
using QuaviTec.Server;

namespace QuaviTec.Tests;

public class FolderTransferTests : IDisposable
{
    private readonly string _tmp = Directory.CreateTempSubdirectory("qv-ft-").FullName;

    public void Dispose() => Directory.Delete(_tmp, true);

    [Fact]
    public void UploadPlanFlattensNestedFilesAndKeepsEmptyFolders()
    {
        var src = Path.Combine(_tmp, "src");
        Directory.CreateDirectory(Path.Combine(src, "sub", "deep"));
        Directory.CreateDirectory(Path.Combine(src, "empty"));
        File.WriteAllText(Path.Combine(src, "a.txt"), "12345");
        File.WriteAllText(Path.Combine(src, "sub", "deep", "b.txt"), "123");

        var plan = FolderTransfer.PlanUpload(src, "R");

        Assert.Equal([("a.txt", "R"), ("b.txt", Path.Combine("R", "sub", "deep"))],
            plan.Files.Select(f => (Path.GetFileName(f.LocalPath), f.RemoteDir)));
        Assert.Equal([Path.Combine("R", "empty")], plan.EmptyDirs);
        Assert.Equal(8, plan.TotalBytes);
    }

    private static FileListResponseMessage Dir(params FileEntry[] entries) => new() { Ok = true, Entries = [.. entries] };

    [Fact]
    public async Task DownloadPlanWalksTheRemoteTreeAndRefusesEscapingNames()
    {
        var remote = new Dictionary<string, FileListResponseMessage>
        {
            ["r"] = Dir(new FileEntry { Name = "x.bin", Size = 10 }, new FileEntry { Name = "sub", IsDir = true }),
            [Path.Combine("r", "sub")] = Dir(new FileEntry { Name = "y.bin", Size = 5 }),
        };
        var local = Path.Combine(_tmp, "dl");

        var plan = await FolderTransfer.PlanDownloadAsync("r", local, p => Task.FromResult(remote[p]));

        Assert.Equal([local, Path.Combine(local, "sub")], plan.LocalDirs);
        Assert.Equal([Path.Combine(local, "x.bin"), Path.Combine(local, "sub", "y.bin")], plan.Files.Select(f => f.LocalPath));
        Assert.Equal(15, plan.TotalBytes);

        remote["r"] = Dir(new FileEntry { Name = "../evil.bin", Size = 1 });
        await Assert.ThrowsAsync<IOException>(() => FolderTransfer.PlanDownloadAsync("r", local, p => Task.FromResult(remote[p])));
        remote["r"] = new FileListResponseMessage { Ok = false, Error = "읽기 실패" };
        Assert.Equal("읽기 실패", (await Assert.ThrowsAsync<IOException>(() => FolderTransfer.PlanDownloadAsync("r", local, p => Task.FromResult(remote[p])))).Message);
    }
}
