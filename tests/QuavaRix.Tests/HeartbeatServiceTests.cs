/*
 * Drives HeartbeatService by hand through TriggerOnce against an in-process ApiServer. A wrong
 * token first earns a 401 and a counted failure. The right token then yields an accepted beat that
 * carries the player counts, the reported install state, the trimmed mod list and the earlier
 * failure. A third beat shows which fields drop out once they no longer apply.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace QuavaRix.Tests;

public class HeartbeatServiceTests
{
    [Fact]
    public void Heartbeat_CarriesStateAndModsAndReportsTheFailureStreak()
    {
        using var box = new Sandbox();
        var api = box.Api(pack: null);
        // The ServerHost hooks are static and set by the test; the heartbeat reads the player
        // counts and the mod list through them when it builds each beat.
        ServerHost.CurrentPlayers = () => 3;
        ServerHost.MaxPlayers = () => 10;
        ServerHost.InstalledMods = () => new List<InstalledMod> { new InstalledMod { Folder = "A", Name = "a", Version = " 1.2 " } };
        InstallState.ReportSync("mypack", "1.0", 2, 0, "auto");
        var cfg = box.Config();
        cfg.Token = "wrong";
        var heartbeat = new HeartbeatService(cfg);

        heartbeat.TriggerOnce();
        Assert.Empty(api.Heartbeats);
        Assert.True(box.Has("WARN [PackRelay] Heartbeat failed (1x)"));
        Assert.Contains(api.Requests, r => r == "POST /api/v1/servers/srv/heartbeat -> 401");

        // The server accepts a heartbeat only when the Authorization header equals "Bearer " plus
        // its token, so this beat is the first one stored; it still reports the earlier 401, a
        // failure count of 1 and the time that failure began.
        cfg.Token = "tok";
        heartbeat.TriggerOnce();
        var beat = JsonTree.Parse(api.Heartbeats.Single());
        Assert.Equal(3, beat["currentPlayers"].AsInt());
        Assert.Equal(10, beat["maxPlayers"].AsInt());
        Assert.Equal("mypack", beat["installedPackSlug"].AsString());
        Assert.Equal("1.0", beat["installedVersion"].AsString());
        Assert.Equal(2, beat["installedFileCount"].AsInt());
        Assert.Equal("in_sync", beat["syncState"].AsString());
        Assert.Equal("auto", beat["installPolicy"].AsString());
        // Cuts the mods array out of the raw body to show that the version " 1.2 " was trimmed and
        // that the keys come as folder, name, version.
        Assert.Equal("{\"folder\":\"A\",\"name\":\"a\",\"version\":\"1.2\"}", api.Heartbeats[0].Split("\"mods\":[")[1].Split(']')[0]);
        Assert.StartsWith("HTTP 401", beat["lastHeartbeatError"].AsString());
        Assert.Equal(1, beat["heartbeatFailureCount"].AsInt());
        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ$", beat["heartbeatFailingSince"].AsString());
        Assert.True(box.Has("Heartbeat recovered after 1 failure(s)."));

        // With MaxPlayers at 0 that field is left out of the next beat, and after the recovery the
        // error field is gone as well.
        ServerHost.MaxPlayers = () => 0;
        heartbeat.TriggerOnce();
        Assert.DoesNotContain("lastHeartbeatError", api.Heartbeats[1]);
        Assert.DoesNotContain("maxPlayers", api.Heartbeats[1]);
    }
}
