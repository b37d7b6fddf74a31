/*
 * These call the helpers directly instead of through a sync pass, so each rule is seen with its
 * exact inputs: paths in either slash style and letter case, hashes made of one repeated hex
 * digit, and status files saved and restored by hand.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace QuavaRix.Tests;

// The rules under install and sync: unmanaged-folder detection, the blob cache, the status file.
public class PackFilesTests
{
    [Fact]
    public void UnmanagedMods_DetectsOnlyUnshippedScanDirFolders()
    {
        using var box = new Sandbox();
        // The scan dir is given with backslashes and outer separators, yet the folders are still
        // found under root/plugins.
        ServerHost.UnmanagedScanDir = "\\plugins\\";
        foreach (var dir in new[] { "plugins/Shipped", "plugins/zeta", "plugins/Alpha", "plugins/Own", "plugins/.packrelay-removed", "config/Other" })
            Directory.CreateDirectory(box.Path("root/" + dir));
        box.Write("root/plugins/loose.dll", "x");

        // Shipped counts as shipped through a differently cased, backslashed file path, and Own
        // matches the own-folder argument ignoring case; plugins/zeta names no file inside zeta,
        // so zeta is still reported, while config/Other lies outside the scan dir and loose.dll is
        // a file.
        var found = UnmanagedMods.Detect(box.Path("root"), new List<string> { "plugins\\shipped\\a.dll", "config/Other/x.cfg", "plugins/zeta" }, "own");

        Assert.Equal(new[] { "Alpha", "zeta" }, found);
        // A missing root gives an empty result even with null arguments.
        Assert.Empty(UnmanagedMods.Detect(box.Path("nowhere"), null!, null!));
        // Summarize joins up to the limit and adds ", +N more": three names with limit 2 give "a,
        // b, +1 more"; with limit 0 the result still starts with the separator, and an empty list
        // gives an empty string.
        Assert.Equal("a, b, +1 more", UnmanagedMods.Summarize(new[] { "a", "b", "c" }, 2));
        Assert.Equal(", +2 more", UnmanagedMods.Summarize(new[] { "a", "b" }, 0));
        Assert.Equal("", UnmanagedMods.Summarize(new string[0], 5));
    }

    [Fact]
    public void BlobCache_HardlinksOrCopiesAndCollectsUnkeptBlobs()
    {
        using var box = new Sandbox();
        string a = new string('a', 64), b = new string('b', 64);
        Directory.CreateDirectory(box.Path("mods"));
        var linked = new BlobCache(box.Path("work"), box.Path("mods"), BlobCache.Mode.Auto);
        Assert.True(linked.HardlinksWork);
        linked.InsertFromStaging(a, box.Write("staged-a", "A"));
        // Inserting a hash that is already cached still consumes the staged file, so staged-a2 is
        // gone.
        linked.InsertFromStaging(a, box.Write("staged-a2", "A"));
        linked.InsertFromStaging(b, box.Write("staged-b", "B"));
        Assert.False(File.Exists(box.Path("staged-a2")));
        // Materialize returns false for a hash the cache doesn't hold.
        Assert.False(linked.Materialize(new string('c', 64), box.Path("mods/c")));

        Assert.True(linked.Materialize(a, box.Path("mods/linked")));
        // Appending through the materialized file changes the cache entry too, so the two names
        // share one file.
        File.AppendAllText(box.Path("mods/linked"), "+");
        Assert.Equal("A+", File.ReadAllText(linked.PathFor(a)));

        var copying = new BlobCache(box.Path("work"), box.Path("mods"), BlobCache.Mode.ForceCopy);
        Assert.True(copying.Materialize(b, box.Path("mods/copied")));
        // With ForceCopy the materialized file is independent, and the entry keeps "B".
        File.AppendAllText(box.Path("mods/copied"), "+");
        Assert.Equal("B", File.ReadAllText(copying.PathFor(b)));

        // Collecting against a keep-set of {a} deletes the b entry, 1 blob of 1 byte, and removes
        // its folder bb, named from the hash's first two characters; a's entry stays although it
        // was grown to 2 bytes.
        copying.GcAgainst(new HashSet<string> { a }, out int deleted, out long bytes);
        Assert.Equal((1, 1L), (deleted, bytes));
        Assert.True(copying.Has(a));
        Assert.False(Directory.Exists(box.Path("work/.packrelay-cache/bb")));
    }

    [Fact]
    public void InstallState_StatusFileIsWrittenAndReadBack()
    {
        using var box = new Sandbox();
        // The slug contains quotes, which the written JSON must escape and the read-back must
        // restore.
        InstallState.ReportSync("pack \"q\"", "1.0", 3, 1, "auto");
        InstallState.ReportInstalling("pack \"q\"", "2.0");
        InstallState.ReportInstallSuccess("pack \"q\"", "2.0", 4);
        var written = InstallState.Read();
        // The file written after the success is saved, then overwritten by ReportDetached, then
        // put back, so LoadStatusFile has to rebuild the in-memory state from disk.
        File.Copy(InstallState.StatusFilePath, box.Path("saved.json"));
        InstallState.ReportDetached();
        Assert.Contains("\"detached\":true", File.ReadAllText(InstallState.StatusFilePath));

        File.Copy(box.Path("saved.json"), InstallState.StatusFilePath, true);
        Assert.True(InstallState.LoadStatusFile());
        var read = InstallState.Read();
        // Every field matches the saved snapshot and detached is false again, because the saved
        // file comes from before the detach.
        Assert.Equal((written.InstalledPackSlug, written.InstalledVersion, written.InstalledFileCount, written.SyncState, written.InstallPolicy, written.LastSyncAt, false),
            (read.InstalledPackSlug, read.InstalledVersion, read.InstalledFileCount, read.SyncState, read.InstallPolicy, read.LastSyncAt, read.Detached));
        Assert.Equal(("pack \"q\"", "2.0", 4, "in_sync"), (read.InstalledPackSlug, read.InstalledVersion, read.InstalledFileCount, read.SyncState));

        // A broken file fails the load with a logged warning and leaves the state from the last
        // good load in place.
        File.WriteAllText(InstallState.StatusFilePath, "{broken");
        Assert.False(InstallState.LoadStatusFile());
        Assert.True(box.Has("InstallState: couldn't read"));
        Assert.Equal("2.0", InstallState.Read().InstalledVersion);
    }
}
