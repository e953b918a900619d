using System.IO.Compression;
using System.Security.Cryptography;
using QuaviTec.Core.Update;

namespace QuaviTec.Tests;

public class UpdatePackageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("qt-upd-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>publish 폴더(앱, 하위 폴더, 빼야 할 .log·update/)를 만들고 그 안에 패키지를 묶는다.</summary>
    internal static string MakePackage(string dir, string version)
    {
        var src = Path.Combine(dir, "publish");
        Directory.CreateDirectory(Path.Combine(src, "bin"));
        Directory.CreateDirectory(Path.Combine(src, "update"));
        File.WriteAllText(Path.Combine(src, "QuaviTec.exe"), "app");
        File.WriteAllText(Path.Combine(src, "bin", "x.dll"), "lib");
        File.WriteAllText(Path.Combine(src, "run.log"), "log");
        File.WriteAllText(Path.Combine(src, "update", "old.zip"), "old");
        var zip = Path.Combine(src, "pkg.zip");
        UpdatePackage.Create(src, zip, version);
        return zip;
    }

    [Fact]
    public void CreatedPackageHoldsTheAppAndItsManifestAndExtracts()
    {
        MakePackage(_dir, "1.0.0");
        var zip = MakePackage(_dir, "1.9.0"); // 두 번째는 폴더 안의 이전 패키지를 담지 않는다
        var m = UpdatePackage.ReadManifest(zip)!;
        Assert.Equal(("1.9.0", 2), (m.Version, m.FileCount));
        Assert.True(UpdatePackage.ContainsApp(zip));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))).ToLowerInvariant(), UpdatePackage.Sha256(zip));
        var target = Path.Combine(_dir, "out");
        UpdatePackage.ExtractTo(zip, target);
        Assert.Equal(["QuaviTec.exe", "bin/x.dll", UpdatePackage.ManifestEntry],
            Directory.GetFiles(target, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(target, f).Replace('\\', '/')).Order(StringComparer.Ordinal));
        Assert.Equal("lib", File.ReadAllText(Path.Combine(target, "bin", "x.dll")));
    }

    [Fact]
    public void ForeignZipHasNoAppNoManifestAndCannotEscapeTheTarget()
    {
        var zip = Path.Combine(_dir, "evil.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            z.CreateEntry("bin/QuaviTec.exe");
            using var s = z.CreateEntry("../evil.txt").Open();
            s.WriteByte(1);
        }
        Assert.False(UpdatePackage.ContainsApp(zip));
        Assert.Null(UpdatePackage.ReadManifest(zip));
        Assert.Throws<InvalidDataException>(() => UpdatePackage.ExtractTo(zip, Path.Combine(_dir, "out")));
        Assert.False(File.Exists(Path.Combine(_dir, "evil.txt")));
    }

    [Theory]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData("1.8.0", "1.8.0", false)]
    [InlineData("1.7.9", "1.8.0", false)]
    [InlineData("beta", "1.8.0", true)]
    [InlineData("beta", "BETA", false)]
    public void IsNewerComparesVersionsNumerically(string candidate, string current, bool newer)
    {
        Assert.Equal(newer, UpdatePackage.IsNewer(candidate, current));
    }
}
