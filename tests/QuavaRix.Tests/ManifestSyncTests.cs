/*
 * Each test runs sync passes through a Sandbox, whose Sync call takes extra config JSON as a
 * string beginning with a comma and optionally a different pack root. Each then asserts on logged
 * lines, on files under the root, on the status file and on the request lines the ApiServer
 * recorded. The cases cover install switched off, automatic install with the shared blob cache and
 * its collection, pinned versions, manual and dry-run modes, refusals, a missing pack, restarts,
 * unmanaged folders and rollback in a root the host owns.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace QuavaRix.Tests;

// Manifest sync and install through the core as a host joins it, against the API stand-in.
public class ManifestSyncTests
{
    [Fact]
    public void InstallOff_ReportsStateAndInstallsNothing()
    {
        using var box = new Sandbox();
        box.WritePack();
        box.Api();

        // With only the base config the sync fetches and verifies the manifest and compares it
        // against the root: both files of 2 B each are absent, so nothing is installed and the
        // state is not installed.
        box.Sync("");
        Assert.True(box.Has("mypack v1.0 - 2 files (4 B), 2 missing locally (4 B), state=not installed"));
        Assert.True(box.Has("sig=VERIFIED"));
        Assert.True(box.Has("install disabled in config (install=false)"));
        Assert.False(File.Exists(box.Path("server/Mods/A/a.dll")));
        // Although the config default policy is auto, with install off the status file reports the
        // policy as manual.
        Assert.Contains("\"syncState\":\"not_installed\"", box.Read("status.json"));
        Assert.Contains("\"installPolicy\":\"manual\"", box.Read("status.json"));

        // One of the two files now exists with the bytes the manifest lists, so the pack is partly
        // present and the state is drift; install:false wins over policy auto.
        box.Write("server/Mods/A/a.dll", "a1");
        box.Sync(",\"install\":false,\"installPolicy\":\"auto\"");
        Assert.True(box.Has("state=drift"));
        Assert.Contains("\"syncState\":\"drift\"", box.Read("status.json"));
        Assert.False(File.Exists(box.Path("server/Mods/B/b.txt")));

        // Once both files match, the state is in_sync and no further install-disabled line is
        // logged, so the count stays at the 2 from the first two passes.
        box.Write("server/Mods/B/b.txt", "b1");
        box.Sync("");
        Assert.Equal(2, box.Count("install disabled"));
        Assert.Contains("\"syncState\":\"in_sync\"", box.Read("status.json"));
        Assert.Contains("\"installedFileCount\":2", box.Read("status.json"));
    }

    [Fact]
    public void Auto_DownloadsVerifiesBacksUpAndSharesTheCache()
    {
        using var box = new Sandbox();
        box.WritePack();
        var api = box.Api();
        // Setting WorkDir puts the cache and the backups under work/, outside the pack root, which
        // lets a second root share the same cache.
        ServerHost.WorkDir = box.Path("work");
        // A stale a.dll sits in the root before install, so its old bytes must reappear in the
        // backup folder.
        box.Write("server/Mods/A/a.dll", "stale");

        box.Sync(",\"install\":true");
        Assert.Equal("a1", box.Read("server/Mods/A/a.dll"));
        Assert.Equal("b1", box.Read("server/Mods/B/b.txt"));
        Assert.True(box.Has("installed 2 file(s), 4 B (0 from cache, 2 downloaded)"));
        var backup = Directory.GetFiles(box.Path("work/.packrelay-backup"), "a.dll", SearchOption.AllDirectories).Single();
        Assert.Equal("stale", File.ReadAllText(backup));
        var state = InstallState.Read();
        Assert.Equal(("mypack", "1.0", 2, "in_sync"), (state.InstalledPackSlug, state.InstalledVersion, state.InstalledFileCount, state.SyncState));
        Assert.Contains("\"syncState\":\"in_sync\"", box.Read("status.json"));

        // A second pack root with the same WorkDir takes every file from the cache.
        int downloads = api.Requests.Count(r => r.Contains("/files/"));
        box.Sync(",\"install\":true", "server2");
        Assert.Equal("b1", box.Read("server2/Mods/B/b.txt"));
        Assert.True(box.Has("(2 from cache, 0 downloaded)"));
        // The count of /files/ requests is unchanged, so the second root fetched no bytes.
        Assert.Equal(downloads, api.Requests.Count(r => r.Contains("/files/")));

        // 2.0 drops b1: its cache entry is collected.
        box.Api(active: "2.0");
        box.Sync(",\"install\":true");
        Assert.Equal("b2", box.Read("server/Mods/B/b.txt"));
        Assert.True(box.Has("installed 2 file(s), 4 B (1 from cache, 1 downloaded)"));
        Assert.True(box.Has("cache GC freed 1 entries"));
        // 1.0 left the a1 and b1 blobs in the cache; 2.0 takes a1 from it, downloads b2, and
        // collection frees b1, which 2.0 no longer lists, leaving 2 blobs.
        Assert.Equal(2, Directory.GetFiles(box.Path("work/.packrelay-cache"), "*.bin", SearchOption.AllDirectories).Length);

        // 2.1 keeps 2.0's paths and changes only the bytes of b.txt: it is drift and is installed.
        box.Write("pack/mypack/2.1/Mods/A/a.dll", "a1");
        box.Write("pack/mypack/2.1/Mods/B/b.txt", "b3");
        box.Api(active: "2.1");
        box.Sync(",\"install\":true");
        // Only b.txt differs (b3 against the installed b2), so 1 of 2 files, 2 B, is missing and
        // the state is drift rather than not installed.
        Assert.True(box.Has("mypack v2.1 - 2 files (4 B), 1 missing locally (2 B), state=drift"));
        Assert.Equal("b3", box.Read("server/Mods/B/b.txt"));
    }

    [Fact]
    public void Pinned_InstallsThePinnedVersion()
    {
        using var box = new Sandbox();
        box.WritePack();
        var api = box.Api();

        // The pinned version is requested by its own path segment, with the game as a query
        // parameter, instead of the server's active version.
        box.Sync(",\"install\":true,\"installPolicy\":\"pinned\",\"pinnedVersion\":\"2.0\"");
        Assert.Contains(api.Requests, r => r.StartsWith("GET /api/v1/servers/srv/manifest/2.0?game=7d2d -> 200"));
        Assert.Equal("a1", box.Read("server/Mods/C/c.txt"));
        Assert.Equal("2.0", InstallState.Read().InstalledVersion);
    }

    [Fact]
    public void ManualAndDryRun_ChangeNothing()
    {
        using var box = new Sandbox();
        box.WritePack();
        box.Api();

        box.Sync(",\"install\":true,\"installPolicy\":\"manual\"");
        Assert.True(box.Has("installPolicy=manual — logging drift only"));
        box.Sync(",\"install\":true,\"dryRun\":true");
        Assert.True(box.Has("Install (DRY-RUN): mypack v1.0 — would install 2 file(s) (4 B)"));
        Assert.True(box.Has("Install (DRY-RUN):   Mods/A/a.dll (2 B)"));
        // The only entry under the root is the cache folder, so neither the manual pass nor the
        // dry run wrote a mod file or a backup.
        Assert.Equal(new[] { ".packrelay-cache" }, Directory.GetFileSystemEntries(box.Path("server")).Select(System.IO.Path.GetFileName));
        Assert.Equal("not_installed", InstallState.Read().SyncState);
    }

    [Fact]
    public void Refusals_InstallNothing()
    {
        using var box = new Sandbox();
        box.WritePack();
        const string install = ",\"install\":true";

        // Each refusal below uses a fresh ApiServer over the same pack, and none of them may
        // create Mods in the root.
        box.Api(revoked: true);
        box.Sync(install);
        Assert.True(box.Has("was revoked at"));

        var api = box.Api();
        // Changing the version inside an already signed body makes the signature check fail; the
        // error names the version read from the altered body, 1.1.
        api.Manifests["1.0"] = api.Manifests["1.0"].Replace("\"version\":\"1.0\"", "\"version\":\"1.1\"");
        box.Sync(install);
        Assert.True(box.Has("ERROR [PackRelay] Manifest sync: signature did NOT verify for mypack v1.1"));

        // The manifest's game id is checked against the host's game before anything is written.
        box.Api(game: "valheim");
        box.Sync(install);
        Assert.True(box.Has("the attached pack is for game 'valheim', not 7 Days to Die"));

        api = box.Api();
        // Publish signs whatever manifest it is given, so this one verifies and only the path
        // check stops the ../ entry.
        api.Publish("6.6", JsonTree.Parse("{\"name\":\"mypack\",\"version\":\"6.6\",\"game\":\"7d2d\",\"files\":[{\"path\":\"../evil.txt\",\"sha256\":\""
            + new string('a', 64) + "\",\"size\":1}]}"));
        box.Sync(install + ",\"installPolicy\":\"pinned\",\"pinnedVersion\":\"6.6\"");
        Assert.True(box.Has("Manifest path resolves outside the pack root: ../evil.txt"));
        Assert.False(Directory.Exists(box.Path("server/Mods")));

        // A file whose bytes no longer match its hash: Failed, then Skipped while backing off.
        box.Write("pack/mypack/1.0/Mods/B/b.txt", "tampered");
        // The installer is driven directly with the manifest parsed from the served body. The
        // server took each hash at start but reads the file from disk on every request, so the
        // rewritten b.txt arrives with bytes that fail the sha256 check.
        var installer = new InstallService(box.Config(install), box.Path("server"));
        var manifest = JsonTree.Parse(api.Manifests["1.0"]);
        Assert.Equal(InstallService.Outcome.Failed, installer.Apply(manifest, "mypack", "1.0", false));
        Assert.True(box.Has("sha256 MISMATCH for Mods/B/b.txt"));
        // A second Apply of the same pack and version right after the failure returns Skipped,
        // because that pair is now in backoff.
        Assert.Equal(InstallService.Outcome.Skipped, installer.Apply(manifest, "mypack", "1.0", false));
        Assert.True(box.Has("mypack@1.0 is in backoff"));
        Assert.False(Directory.Exists(box.Path("server/Mods")));
    }

    [Fact]
    public void NotFound_LogsOnceAndDetaches()
    {
        using var box = new Sandbox();
        box.Api(pack: null);
        // A prior install state is recorded so the test can see it cleared once the server reports
        // that no pack is attached.
        InstallState.ReportSync("old", "1", 1, 0, "auto");
        var sync = new ManifestSync(box.Config(), box.Path("server"));

        // Two passes but only one log line: the no-pack message is not repeated, and the state is
        // marked detached.
        sync.TriggerOnce();
        sync.TriggerOnce();
        Assert.Equal(1, box.Count("Nothing to sync for server 'srv' — no pack is attached to it"));
        Assert.True(InstallState.Read().Detached);
        Assert.Contains("\"detached\":true", box.Read("status.json"));
        new HeartbeatService(box.Config()).TriggerOnce();
        // After detaching, the heartbeat reports a null pack slug even though a slug had been
        // recorded before.
        Assert.Contains("\"installedPackSlug\":null", box.Server!.Heartbeats.Single());

        // A pack folder with no version subfolders makes the server answer with the reason
        // no_published_version, which the sync logs differently from no_pack_attached.
        Directory.CreateDirectory(box.Path("pack/empty"));
        box.Api(pack: "pack/empty");
        box.Sync("");
        Assert.True(box.Has("its attached pack has no published version yet"));
    }

    [Fact]
    public void RestartAfterInstall_SchedulesOrLogs()
    {
        using var box = new Sandbox();
        box.WritePack();
        box.Api();
        (int, string)? scheduled = null;
        // When this host hook is set, a completed install passes it the configured delay and a
        // reason naming the pack and version.
        ServerHost.ScheduleRestart = (sec, why) => scheduled = (sec, why);

        box.Sync(",\"install\":true,\"restartAfterInstallSec\":120");
        Assert.Equal((120, "mypack v1.0 install"), scheduled);

        ServerHost.ScheduleRestart = null;
        // With no hook, a log line asks for a manual restart instead; each pass uses a fresh pack
        // root so that there is something to install.
        box.Sync(",\"install\":true,\"restartAfterInstallSec\":120", "server2");
        Assert.True(box.Has("[PackRelay] Restart 7 Days to Die to load mypack v1.0."));

        // Without restartAfterInstallSec the install line ends with the host's AfterInstallNote
        // and no restart line is added, so the count stays at 1.
        box.Sync(",\"install\":true", "server3");
        Assert.EndsWith(". " + ServerHost.AfterInstallNote, box.Lines.Last(l => l.Contains("installed 2 file(s)")));
        Assert.Equal(1, box.Count("[PackRelay] Restart "));
    }

    [Fact]
    public void UnmanagedFolders_LoggedOncePerChangeAndQuarantined()
    {
        using var box = new Sandbox();
        box.WritePack();
        box.Api();
        ServerHost.UnmanagedScanDir = "Mods";
        ServerHost.OwnModFolder = "Agent";
        // A is shipped by the pack, Agent is the host's own folder and .hidden begins with a dot,
        // so X is the only folder reported.
        foreach (var dir in new[] { "A", "X", "Agent", ".hidden" }) Directory.CreateDirectory(box.Path("server/Mods/" + dir));

        var sync = new ManifestSync(box.Config(), box.Path("server"));
        // The second pass finds the same set and logs nothing new; only a change in the set, Y
        // added, logs again.
        sync.TriggerOnce();
        sync.TriggerOnce();
        Assert.Equal(1, box.Count("1 mod folder(s) under Mods/Mods/ aren't part of mypack v1.0: X."));

        Directory.CreateDirectory(box.Path("server/Mods/Y"));
        sync.TriggerOnce();
        Assert.True(box.Has("2 mod folder(s) under Mods/Mods/ aren't part of mypack v1.0: X, Y."));

        // Quarantine moves the folder under .packrelay-removed/<label>/ in the root and returns
        // its new path.
        string moved = UnmanagedMods.Quarantine(box.Path("server"), "X", "20261216");
        Assert.Equal(box.Path("server/.packrelay-removed/20261216/X"), moved);
        Assert.True(Directory.Exists(moved));
        Assert.False(Directory.Exists(box.Path("server/Mods/X")));

        // A version folder with no files gives a vanilla pack; the warning lists what remains
        // under the scan dir, now A and Y, since X was moved away.
        Directory.CreateDirectory(box.Path("pack/vanilla/1.0"));
        box.Api(pack: "pack/vanilla");
        box.Sync("");
        Assert.True(box.Has("vanilla v1.0 is a vanilla pack (ships no files), but 2 mod folder(s) are still installed under Mods/Mods/: A, Y."));
    }

    [Fact]
    public void OwnedPackRoot_RemovesStraysKeepsTheCacheAndRollsBack()
    {
        using var box = new Sandbox();
        box.WritePack();
        box.Api();
        // With OwnsPackRoot set, files in the root that the manifest doesn't list are backed up
        // and removed, which is the "removed 1" for loose.txt.
        ServerHost.OwnsPackRoot = true;
        box.Write("server/loose.txt", "stray");
        const string pinned = ",\"install\":true,\"installPolicy\":\"pinned\",\"pinnedVersion\":";

        box.Sync(pinned + "\"1.0\"");
        Assert.True(box.Has("installed 2 file(s), 4 B (0 from cache, 2 downloaded), removed 1."));
        Assert.False(File.Exists(box.Path("server/loose.txt")));
        Assert.Single(Directory.GetFiles(box.Path("server/.packrelay-backup"), "loose.txt", SearchOption.AllDirectories));

        // The cache sits in the pack root (no WorkDir): c.txt comes from it, it is no stray.
        box.Sync(pinned + "\"2.0\"");
        Assert.True(box.Has("mypack v2.0 — installed 2 file(s), 4 B (1 from cache, 1 downloaded)"));
        Assert.Equal("a1", box.Read("server/Mods/C/c.txt"));

        // 3.0 puts a file where the folder Mods/A stands: the move fails and is rolled back,
        // Added.txt, placed before it, included.
        box.Sync(pinned + "\"3.0\"");
        Assert.True(box.Has("move-into-place failed"));
        Assert.True(box.Has("rollback completed"));
        Assert.False(File.Exists(box.Path("server/Added.txt")));
        Assert.Equal("a1", box.Read("server/Mods/A/a.dll"));
        // The rollback undoes every file placed before the failed move, so the recorded state and
        // a.dll stay as 2.0 left them.
        Assert.Equal("2.0", InstallState.Read().InstalledVersion);
    }
}
