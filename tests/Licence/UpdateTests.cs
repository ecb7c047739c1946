using Xunit;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Core;
using Microsoft.Extensions.Logging.Abstractions;

namespace Tests.Licence;

[Collection("Static")]
public sealed class UpdateTests(VendorStandIn vendor) : IClassFixture<VendorStandIn>
{
    [Fact]
    public async Task CheckAndInstall_RefusedWithoutLicence()
    {
        using var box = new Sandbox(vendor.Url);
        box.StoreKey();
        using var license = new LicenseService(NullLogger<LicenseService>.Instance);
        using var updates = new UpdateService(NullLogger<UpdateService>.Instance, new DataConfig(box.Dir));

        // The server refuses the key, so no update is offered.
        await updates.CheckAsync();
        Assert.Equal("Сервер не принял ключ - обновите ключ на вкладке «Лицензия».", updates.Message);
        Assert.Null(updates.Available);
        Assert.False(await updates.InstallAsync());
        // A refused install never creates the update folder.
        Assert.False(Directory.Exists(Path.Combine(AppContext.BaseDirectory, UpdateService.UPDATE_DIR)));
    }

    private static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Shipped: a (unchanged by the user), b (edited by the user), c (on disk but not in the
    /// manifest), sub/d (new), e (already equal).
    /// </summary>
    private static (string staging, string root) Tree(string dir)
    {
        string staging = Path.Combine(dir, "staging"), root = Path.Combine(dir, "data");
        Directory.CreateDirectory(Path.Combine(staging, "sub"));
        Directory.CreateDirectory(root);
        foreach (var (f, t) in new[] { ("a.json", "new-a"), ("b.json", "new-b"), ("c.json", "new-c"), ("sub/d.json", "new-d"), ("e.json", "same") })
            File.WriteAllText(Path.Combine(staging, f), t);
        foreach (var (f, t) in new[] { ("a.json", "old-a"), ("b.json", "user-b"), ("c.json", "mine-c"), ("e.json", "same") })
            File.WriteAllText(Path.Combine(root, f), t);
        // The manifest holds the hashes shipped last time. a matches its disk copy, b's disk copy
        // was edited, c was never shipped, and sub/d is new.
        File.WriteAllText(Path.Combine(root, DataUpdate.SHIPPED_FILE), JsonSerializer.Serialize(
            new Dictionary<string, string> { ["a.json"] = Hash("old-a"), ["b.json"] = Hash("old-b"), ["e.json"] = Hash("same") }));
        return (staging, root);
    }

    private static string Read(string root, string rel) => File.ReadAllText(Path.Combine(root, rel));

    [Fact]
    public void DataUpdate_KeepsUserEdits_BacksUpUnknown_OverwritesTheRest()
    {
        var dir = Directory.CreateTempSubdirectory("tilt-data-").FullName;
        var (staging, root) = Tree(dir);

        // Updated 3 counts a, c and sub/d, e is already equal and not counted, b is kept, and c is
        // also backed up.
        var r = DataUpdate.Apply(staging, root, "1.2.3");

        Assert.Equal(new DataUpdate.Result(Updated: 3, Kept: 1, BackedUp: 1), r);
        Assert.Equal("new-a", Read(root, "a.json"));
        Assert.Equal("user-b", Read(root, "b.json"));
        // The new shipped b is placed under _updates/<version> instead of over the user's copy.
        Assert.Equal("new-b", Read(root, "_updates/1.2.3/b.json"));
        Assert.Equal("new-c", Read(root, "c.json"));
        Assert.Equal("mine-c", Read(root, "_backup/1.2.3/c.json"));
        Assert.Equal("new-d", Read(root, "sub/d.json"));
        var manifest = JsonSerializer.Deserialize<Dictionary<string, string>>(Read(root, DataUpdate.SHIPPED_FILE))!;
        Assert.Equal(Hash("new-a"), manifest["a.json"]);
        Assert.Equal(Hash("old-b"), manifest["b.json"]);   // the user's copy stays theirs next time too
        Assert.Equal(Hash("new-d"), manifest["sub/d.json"]);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void StagedUpdate_RollsBackEveryChange()
    {
        var dir = Directory.CreateTempSubdirectory("tilt-data-").FullName;
        var (staging, root) = Tree(dir);
        var manifestBefore = Read(root, DataUpdate.SHIPPED_FILE);
        var app = Path.Combine(dir, "app");
        Directory.CreateDirectory(app);
        File.WriteAllText(Path.Combine(app, "Core.dll"), "old-core");
        File.WriteAllText(Path.Combine(app, "DataToColor_1.toc"), "toc");

        // Every change made through this object is recorded with a backup so that Rollback can
        // undo it.
        var changes = new UpdateFileChanges(Path.Combine(dir, "backup"));
        DataUpdate.Apply(staging, root, "1.2.3", changes);
        changes.Copy(Path.Combine(staging, "a.json"), Path.Combine(app, "Core.dll"));
        changes.Copy(Path.Combine(staging, "a.json"), Path.Combine(app, "New.dll"));
        changes.Delete(Path.Combine(app, "DataToColor_1.toc"));

        // An empty result is the expected outcome when every change is undone.
        Assert.Empty(changes.Rollback());

        Assert.Equal("old-a", Read(root, "a.json"));
        Assert.Equal("mine-c", Read(root, "c.json"));
        Assert.False(File.Exists(Path.Combine(root, "sub/d.json")));
        Assert.False(File.Exists(Path.Combine(root, "_updates/1.2.3/b.json")));
        // The manifest rewrite is undone as well.
        Assert.Equal(manifestBefore, Read(root, DataUpdate.SHIPPED_FILE));
        Assert.Equal("old-core", Read(app, "Core.dll"));
        Assert.False(File.Exists(Path.Combine(app, "New.dll")));
        Assert.Equal("toc", Read(app, "DataToColor_1.toc"));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void FolderHash_MarkerTellsWhetherInstalledCopyIsCurrent()
    {
        var dir = Directory.CreateTempSubdirectory("tilt-hash-").FullName;
        string src = Path.Combine(dir, "src"), installed = Path.Combine(dir, "installed");
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        Directory.CreateDirectory(installed);
        File.WriteAllText(Path.Combine(src, "sub", "a.lua"), "x");
        var hash = FolderHash.Compute(src);

        Assert.True(FolderHash.Differs(src, installed));           // no marker yet
        // The marker in the installed copy records the source hash.
        FolderHash.WriteMarker(installed, FolderHash.Source(src));
        Assert.False(FolderHash.Differs(src, installed));

        // Marker and CLAUDE.md don't count; a renamed file does.
        File.WriteAllText(Path.Combine(src, FolderHash.MARKER), "y");
        File.WriteAllText(Path.Combine(src, "CLAUDE.md"), "notes");
        Assert.Equal(hash, FolderHash.Compute(src));
        File.Move(Path.Combine(src, "sub", "a.lua"), Path.Combine(src, "sub", "b.lua"));
        // File names count toward the hash, not only file contents.
        Assert.NotEqual(hash, FolderHash.Compute(src));
        // A missing folder gives null rather than an exception.
        Assert.Null(FolderHash.Compute(Path.Combine(dir, "missing")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void CrashGuard_CountsNoStartsOutsideTheExe_MarkHealthyClearsHistory()
    {
        var starts = Path.Combine(AppContext.BaseDirectory, CrashGuard.STARTS_FILE);
        File.Delete(starts);
        // The test host is not TILT.exe: nothing is recorded or rolled back.
        Assert.False(CrashGuard.TryRollback());
        Assert.False(File.Exists(starts));

        // Two start records are written, and MarkHealthy removes the file whatever it holds.
        File.WriteAllText(starts, JsonSerializer.Serialize(new[] { DateTime.UtcNow, DateTime.UtcNow }));
        CrashGuard.MarkHealthy();
        Assert.False(File.Exists(starts));
    }
}
