/*
 * Loads config files through PackRelayConfig.Load and checks the defaults of a minimal file, the
 * clamping of intervals and the restart delay, the fallback of unknown option values with a
 * warning, and the cases where Load returns null.
 */
using Xunit;

namespace QuavaRix.Tests;

public class PackRelayConfigTests
{
    [Fact]
    public void Load_AppliesDefaultsClampsFallbacksAndRefusals()
    {
        using var log = new Sandbox();

        var cfg = PackRelayConfig.Load(log.Write("min.json", "{\"slug\":\"s1\",\"token\":\"t1\"}"))!;
        Assert.Equal("https://modcloud.example", cfg.ApiUrl);
        Assert.Equal(300, cfg.IntervalSeconds);
        Assert.Equal(300, cfg.SyncIntervalSeconds);
        Assert.False(cfg.Install);
        Assert.Equal("auto", cfg.InstallPolicy);
        Assert.Equal(0, cfg.RestartAfterInstallSec);
        Assert.Equal("auto", cfg.CacheStrategy);

        // Worked bounds: an interval of 30 is raised to 60, a negative sync interval falls back to
        // the default 300 rather than a minimum, and a restart delay of 5000 s is cut to 1800.
        cfg = PackRelayConfig.Load(log.Write("clamp.json",
            "{\"slug\":\"s1\",\"token\":\"t1\",\"intervalSeconds\":30,\"syncIntervalSeconds\":-5,\"restartAfterInstallSec\":5000,"
            + "\"installPolicy\":\"automatic\",\"cacheStrategy\":\"symlink\",\"install\":true}"))!;
        Assert.Equal(60, cfg.IntervalSeconds);
        Assert.Equal(300, cfg.SyncIntervalSeconds);
        Assert.Equal(1800, cfg.RestartAfterInstallSec);
        Assert.True(cfg.Install);
        Assert.Equal("auto", cfg.InstallPolicy);
        Assert.True(log.Has("WARN [PackRelay] Unknown installPolicy 'automatic'"));
        Assert.Equal("auto", cfg.CacheStrategy);
        Assert.True(log.Has("WARN [PackRelay] Unknown cacheStrategy 'symlink'"));

        // Policy names are matched ignoring case, but pinned without a pinnedVersion falls back to
        // manual; with one it stays pinned.
        cfg = PackRelayConfig.Load(log.Write("pinned.json", "{\"installPolicy\":\"PINNED\",\"slug\":\"s1\",\"token\":\"t1\"}"))!;
        Assert.Equal("manual", cfg.InstallPolicy);
        cfg = PackRelayConfig.Load(log.Write("pinned2.json", "{\"pinnedVersion\":\"1.2\",\"installPolicy\":\"pinned\",\"slug\":\"s1\",\"token\":\"t1\"}"))!;
        Assert.Equal("pinned", cfg.InstallPolicy);

        // A placeholder slug, a missing slug, an empty token and an absent file each make Load
        // return null after logging the reason.
        Assert.Null(PackRelayConfig.Load(log.Write("ph.json", "{\"slug\":\"your-server-slug\",\"token\":\"t1\"}")));
        Assert.True(log.Has("PLACEHOLDER"));
        Assert.Null(PackRelayConfig.Load(log.Write("noslug.json", "{\"token\":\"t1\"}")));
        Assert.True(log.Has("missing required 'slug'"));
        Assert.Null(PackRelayConfig.Load(log.Write("notoken.json", "{\"slug\":\"s1\",\"token\":\"\"}")));
        Assert.True(log.Has("missing required 'token'"));
        Assert.Null(PackRelayConfig.Load(log.Path("absent.json")));
        Assert.True(log.Has("Failed to load config"));
    }
}
