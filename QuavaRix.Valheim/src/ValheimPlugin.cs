using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;

namespace QuavaRix.Valheim;

/// <summary>
/// BepInEx entry point. Heartbeats about itself using the generic ServerHost core and syncs its
/// own manifest, both driven by the downloaded config.
/// No-ops (logging why) unless this is the dedicated server process with a real config present.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class ValheimPlugin : BaseUnityPlugin
{
    public const string Guid = "cloud.packrelay.servertools";
    public const string Name = "PackRelay Server Tools";
    public const string Version = "0.1.0";

    // Player ceiling reported in every heartbeat.
    private const int ValheimMaxPlayers = 10;

    /// <summary>Where a containerized Valheim server's persistent volume mounts BepInEx.</summary>
    private const string ContainerBepInExRoot = "/config/bepinex";

    private HeartbeatService? _heartbeat;
    private ManifestSync? _sync;

    private void Awake()
    {
        // The sink is installed before anything else so that every later Log call, including the
        // init failure below, reaches the BepInEx log.
        Log.Sink = new BepInExLogSink(Logger);
        try
        {
            if (!IsDedicatedServer())
            {
                Log.Out("[PackRelay] Not a dedicated server; staying idle.");
                return;
            }
            StartServerTools();
        }
        catch (Exception ex)
        {
            Log.Error($"[PackRelay] Init failed: {ex}");
        }
    }

    private void StartServerTools()
    {
        var folder = Path.GetDirectoryName(Info.Location)!;
        // The plugin's own folder name is handed to the host as OwnModFolder, and must be set
        // before the host services start.
        ConfigureHost(Path.GetFileName(folder));

        Log.Out($"[PackRelay] Server tools {Version} loading...");

        var configPath = Path.Combine(folder, "packrelay-config.json");
        if (!EnsureConfigFile(configPath)) return;

        var cfg = PackRelayConfig.Load(configPath);
        if (cfg is null) return;

        // Where the host writes our install state (install time, last sync).
        InstallState.StatusFilePath = Path.Combine(folder, "packrelay-status.json");
        InstallState.LoadStatusFile();

        _heartbeat = new HeartbeatService(cfg);
        _heartbeat.Start();
        Log.Out($"[PackRelay] Heartbeats enabled - slug={cfg.Slug}, interval={cfg.IntervalSeconds}s, target={cfg.ApiUrl}");

        // The heartbeat is already running before the pack root is resolved, so a pack root
        // problem does not stop status reports.
        var packRoot = ResolvePackRoot();
        _sync = new ManifestSync(cfg, packRoot);
        _sync.Start();
        var install = cfg.Install ? (cfg.DryRun ? "DRY-RUN" : "on") : "off (detection only)";
        // The logged interval mirrors a 60-second floor on the sync interval; a configured value
        // of 30 is shown as 60.
        Log.Out($"[PackRelay] Manifest sync enabled - packRoot={packRoot}, interval={Math.Max(60, cfg.SyncIntervalSeconds)}s, install={install} (policy={cfg.InstallPolicy ?? "auto"})");
    }

    private void OnDestroy()
    {
        // Sync stops before heartbeats, the reverse of startup order; both fields stay null when
        // startup returned early.
        _sync?.Stop();
        _heartbeat?.Stop();
    }

    private static void ConfigureHost(string ownFolder)
    {
        ServerHost.AgentName = "QuavaRix.Valheim";
        ServerHost.Version = Version;
        ServerHost.Game = "valheim";
        ServerHost.GameDisplayName = "Valheim";
        ServerHost.PackRootLabel = "BepInEx/";
        ServerHost.UnmanagedScanDir = "plugins";
        ServerHost.OwnModFolder = ownFolder;
        ServerHost.CurrentPlayers = ReadPlayerCount;
        ServerHost.MaxPlayers = () => ValheimMaxPlayers;
        ServerHost.ScheduleRestart = null;
    }

    /// <summary>
    /// Detection relies only on the process name prefix, compared case-insensitively; a client
    /// process does not match, so the plugin stays idle there.
    /// </summary>
    internal static bool IsDedicatedServer() =>
        (Process.GetCurrentProcess().ProcessName ?? "")
            .StartsWith("valheim_server", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Picks the pack root: PACKRELAY_PACK_ROOT overrides; otherwise the well-known
    /// /config/bepinex mount if it exists, else whatever BepInEx resolved.
    /// </summary>
    internal static string ResolvePackRoot()
    {
        var env = Environment.GetEnvironmentVariable("PACKRELAY_PACK_ROOT");
        // An empty variable counts as unset and falls through to the mount check.
        if (!string.IsNullOrEmpty(env)) return env;
        if (Directory.Exists(ContainerBepInExRoot)) return ContainerBepInExRoot;
        return Paths.BepInExRootPath;
    }

    /// <summary>
    /// If packrelay-config.json is missing, seed it from the bundled .example template.
    /// Returns false to stop startup — either the seed failed or the file is the
    /// template with placeholder values.
    /// </summary>
    private static bool EnsureConfigFile(string configPath)
    {
        if (File.Exists(configPath)) return true;

        var examplePath = configPath + ".example";
        if (File.Exists(examplePath))
        {
            try
            {
                // overwrite is false so a config created between the existence check and the copy
                // is never replaced; that case throws and is logged below.
                File.Copy(examplePath, configPath, overwrite: false);
                Log.Warning($"[PackRelay] NEW INSTALL - created {configPath} from the .example " +
                    "template. It contains PLACEHOLDER values. Edit it with your server's slug and " +
                    "API token from https://modportal.example/account/servers, then restart Valheim. " +
                    "Heartbeats disabled until edited.");
            }
            catch (Exception ex)
            {
                Log.Error($"[PackRelay] Could not create {configPath} from the .example: {ex.Message}");
            }
        }
        else
        {
            Log.Warning($"[PackRelay] No config at {configPath}. Re-download the plugin from " +
                "https://modportal.example. Heartbeats disabled until then.");
        }
        // Every path that reaches here stops startup, including a successful copy, because the
        // freshly copied template still holds placeholder values.
        return false;
    }

    private static MethodInfo? _getNrOfPlayers;
    private static PropertyInfo? _instance;
    private static bool _znetWarned;

    /// <summary>
    /// Counts players on a dedicated server via ZNet.instance.GetNrOfPlayers(). Resolved by
    /// reflection because ZNet lives in the game's own assembly; a failed lookup is logged once
    /// rather than throwing into every heartbeat.
    /// </summary>
    internal static int ReadPlayerCount()
    {
        try
        {
            // The reflection lookup is cached and retried only while either member is missing, so
            // each heartbeat after a successful lookup costs just a property read and an invoke.
            if (_instance is null || _getNrOfPlayers is null)
            {
                var znet = Type.GetType("ZNet, assembly_valheim");
                _instance = znet?.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
                _getNrOfPlayers = znet?.GetMethod("GetNrOfPlayers",
                    BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (_instance is null || _getNrOfPlayers is null)
                {
                    // _znetWarned is shared with the catch block, so at most one warning is ever
                    // logged about player counts, whichever path fails first.
                    if (!_znetWarned)
                    {
                        _znetWarned = true;
                        Log.Warning("[PackRelay] Can't find ZNet.instance.GetNrOfPlayers() in this " +
                            "Valheim build; heartbeats will report 0 players.");
                    }
                    return 0;
                }
                Log.Out("[PackRelay] Reading player counts from ZNet.");
            }

            var znetInstance = _instance.GetValue(null, null);
            // A null ZNet.instance means the game's networking is not up yet, so 0 is reported
            // without warning; the cached lookups stay valid for later calls.
            return znetInstance is null ? 0 : (int)_getNrOfPlayers.Invoke(znetInstance, null)!;
        }
        catch (Exception ex)
        {
            if (!_znetWarned)
            {
                _znetWarned = true;
                Log.Warning($"[PackRelay] Could not read Valheim's player count: {ex.Message}");
            }
            return 0;
        }
    }
}

internal sealed class BepInExLogSink : ILogSink
{
    private readonly ManualLogSource _log;
    public BepInExLogSink(ManualLogSource log) => _log = log;
    public void Out(string message) => _log.LogInfo(message);
    public void Warning(string message) => _log.LogWarning(message);
    public void Error(string message) => _log.LogError(message);
}
