using System;
using System.Collections.Generic;

namespace QuavaRix
{
    // The shared engine core behind the PackRelay server DLL mods.
    //
    // The host DLL configures this engine through the static fields below:
    // game identity (Game / GameDisplayName / AgentName / Version), the mods
    // folder labels, the restart hook and the player-count callbacks.

    public static class ServerHost
    {
        // The agent's own mod folder, skipped when detecting unmanaged mods.
        public static string OwnModFolder = null;
        // Label of the folder scanned for unmanaged mods — always ends in '/'.
        public static string UnmanagedScanLabel
        {
            get
            {
                // With PackRootLabel "Mods/" and UnmanagedScanDir "\\Extra\\", the label is
                // "Mods/Extra/". An empty dir gives "Mods/".
                string d = (UnmanagedScanDir ?? "").Replace('\\', '/').Trim('/');
                return d.Length == 0 ? PackRootLabel : PackRootLabel + d + "/";
            }
        }

        // ── wrapper-configurable surface (7D2D defaults set below) ───────────
        public static string AgentName = "QuavaRix";
        public static string Version = "0.0.0";
        public static string Game = "7d2d"; // API game id
        public static string GameDisplayName = "7 Days to Die";
        // "Mods/" etc. The prefix for top-level mod folders in pack manifests.
        public static string PackRootLabel = "Mods/";
        // Subfolder under PackRootLabel that is scanned for unmanaged mods; "" = the root itself.
        public static string UnmanagedScanDir = "";
        // Set by the host when it can restart the server after an install; null otherwise.
        public static Action<int, string> ScheduleRestart = null;
        // Player counts supplied by the host. Default 0 so a new game compiles.
        public static Func<int> CurrentPlayers = delegate { return 0; };
        public static Func<int> MaxPlayers = delegate { return 0; };
        // Where InstallService keeps staging, backups and the blob cache; null = the pack root.
        public static string WorkDir = null;
        // True when this server owns the pack root, so InstallService removes files the pack doesn't list.
        public static bool OwnsPackRoot = false;
        // Ends InstallService's "installed" log line (restartAfterInstallSec 0 restarts nothing).
        public static string AfterInstallNote = "Restart the server to load the new files.";
        // Optional heartbeat fields supplied by the host; null leaves them out.
        public static Func<string> GameVersion = null;
        public static Func<string> Ue4ssVersion = null;
        public static string Platform = null;
        // Mods the host lists in each heartbeat. Default null, so no "mods" field is sent.
        public static Func<List<InstalledMod>> InstalledMods = delegate { return null; };
    }

    // One mod folder as the host lists it in the heartbeat.
    public class InstalledMod
    {
        public string Folder;
        public string Name;
        public string DisplayName;
        public string Version;
    }

    /// <summary>
    /// Writes to Sink when one is set, otherwise to the console, with errors going to standard
    /// error.
    /// </summary>
    public static class Log
    {
        public static ILogSink Sink;
        /// <summary>
        /// Sink is read once into a local, so a concurrent change cannot null it between the check
        /// and the call.
        /// </summary>
        public static void Out(string message) { var sink = Sink; if (sink != null) sink.Out(message); else Console.WriteLine(message); }
        public static void Warning(string message) { var sink = Sink; if (sink != null) sink.Warning(message); else Console.WriteLine(message); }
        public static void Error(string message) { var sink = Sink; if (sink != null) sink.Error(message); else Console.Error.WriteLine(message); }
    }
}
