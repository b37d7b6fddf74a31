using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace QuavaRix
{
    /// <summary>
    /// InstallState carries what the server knows about its installed pack — separate from
    /// DordaRioConfig (what it's configured to do). Every change is serialised into a small JSON
    /// status file at <see cref="StatusFilePath"/> so it can be read from outside the server.
    /// </summary>
    public static class InstallState
    {
        /// <summary>
        /// Path the snapshot is persisted to on every state change. If empty → persistence is disabled.
        /// </summary>
        public static string StatusFilePath { get; set; }

        /// <summary>
        /// Load the snapshot from <see cref="StatusFilePath"/> (if it exists and is readable)
        /// without writing it back. Returns false when there is nothing usable to load.
        /// </summary>
        public static bool LoadStatusFile()
        {
            // Reads only and never calls WriteStatusFile. An empty path, a missing file or a read
            // error returns false and leaves _current as it was.
            string path = StatusFilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                JsonTree tree = JsonTree.Parse(json);
                if (tree.Kind != JsonKind.Object) return false;
                JsonTree fileCountNode = tree["installedFileCount"];
                // A non-number installedFileCount becomes null rather than failing the load.
                int? fc = fileCountNode.Kind == JsonKind.Number ? (int?)fileCountNode.AsInt() : null;
                string lastSyncStr = tree["lastSyncAt"].AsStringOrNull();
                DateTime parsedSync;
                DateTime? lastSyncParsed = null;
                // RoundtripKind keeps the UTC kind that the "o" format writes in WriteStatusFile.
                if (lastSyncStr != null && DateTime.TryParse(lastSyncStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsedSync))
                {
                    lastSyncParsed = parsedSync;
                }
                lock (_lock)
                {
                    // Replaces the whole snapshot. detached is true only for a JSON true, and
                    // writtenAt is not read back.
                    _current = new Snapshot
                    {
                        InstalledPackSlug = tree["installedPackSlug"].AsStringOrNull(),
                        InstalledVersion = tree["installedVersion"].AsStringOrNull(),
                        InstalledFileCount = fc,
                        SyncState = tree["syncState"].AsStringOrNull(),
                        InstallPolicy = tree["installPolicy"].AsStringOrNull(),
                        LastSyncAt = lastSyncParsed,
                        Detached = tree["detached"].Kind == JsonKind.Bool && tree["detached"].AsBool()
                    };
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Warning("[DordaRio] InstallState: couldn't read " + path + ": " + e.Message);
                return false;
            }
        }

        public static Snapshot Read()
        {
            lock (_lock)
            {
                // Returns a copy so callers can't change shared state. Every field is a string or
                // value type, so the copy is fully independent.
                return _current.Clone();
            }
        }

        /// <summary>
        /// Reads _current without locking; every caller in this class already holds _lock.
        /// </summary>
        private static void WriteStatusFile()
        {
            string path = StatusFilePath;
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append('{');
                AppendJsonField(sb, "installedPackSlug", _current.InstalledPackSlug, first: true);
                AppendJsonField(sb, "installedVersion", _current.InstalledVersion);
                sb.Append(",\"installedFileCount\":");
                sb.Append(_current.InstalledFileCount.HasValue ? _current.InstalledFileCount.Value.ToString() : "null");
                AppendJsonField(sb, "syncState", _current.SyncState);
                AppendJsonField(sb, "installPolicy", _current.InstallPolicy);
                AppendJsonField(sb, "lastSyncAt", _current.LastSyncAt.HasValue ? _current.LastSyncAt.Value.ToString("o") : null);
                sb.Append(",\"detached\":").Append(_current.Detached ? "true" : "false");
                AppendJsonField(sb, "writtenAt", DateTime.UtcNow.ToString("o"));
                sb.Append('}');
                // Writing to a temp file first keeps the real file from being half-written.
                // File.Move on .NET Framework won't replace an existing file, hence the delete.
                string tmp = path + ".tmp";
                // UTF-8 without a byte-order mark.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception e)
            {
                // Best-effort — a failed status-file write must not break the caller.
                Log.Warning("[DordaRio] InstallState: status file write failed: " + e.Message);
            }
        }

        private static void AppendJsonField(StringBuilder sb, string key, string value, bool first = false)
        {
            if (!first) sb.Append(',');
            sb.Append('"').Append(key).Append("\":");
            if (value == null) { sb.Append("null"); return; }
            sb.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        private static readonly object _lock = new object();
        private static Snapshot _current = new Snapshot();

        public class Snapshot
        {
            public string InstalledPackSlug;
            public string InstalledVersion;
            public int? InstalledFileCount;
            public string SyncState;
            public string InstallPolicy;
            public DateTime? LastSyncAt;
            public bool Detached;

            public Snapshot Clone()
            {
                return new Snapshot
                {
                    InstalledPackSlug = InstalledPackSlug,
                    InstalledVersion = InstalledVersion,
                    InstalledFileCount = InstalledFileCount,
                    SyncState = SyncState,
                    InstallPolicy = InstallPolicy,
                    LastSyncAt = LastSyncAt,
                    Detached = Detached
                };
            }
        }

        // --- writers ---

        /// <summary>
        /// Record the result of a sync check: which pack, what version, the file inventory, and
        /// the install policy in effect.
        /// </summary>
        public static void ReportSync(string packSlug, string version, int totalFileCount, int missingFileCount, string installPolicy)
        {
            lock (_lock)
            {
                _current.InstalledPackSlug = packSlug;
                _current.Detached = false;
                // With 0 of 0 files missing the first branch wins, so an empty pack reports
                // in_sync, not not_installed. InstalledVersion and InstalledFileCount change only
                // on this branch; drift and not_installed keep the previous values.
                if (missingFileCount == 0)
                {
                    // Disk matches the pack.
                    _current.InstalledVersion = version;
                    _current.InstalledFileCount = totalFileCount;
                    _current.SyncState = "in_sync";
                }
                else if (missingFileCount == totalFileCount)
                {
                    // None of the pack's files are on disk.
                    _current.SyncState = "not_installed";
                }
                else
                {
                    _current.SyncState = "drift";
                }
                _current.InstallPolicy = installPolicy;
                _current.LastSyncAt = DateTime.UtcNow;
                WriteStatusFile();
            }
        }

        /// <summary>
        /// Record that disk no longer matches the pack.
        /// </summary>
        public static void ReportDrift(string packSlug, string installPolicy)
        {
            lock (_lock)
            {
                _current.InstalledPackSlug = packSlug;
                _current.Detached = false;
                _current.SyncState = "drift";
                _current.InstallPolicy = installPolicy;
                _current.LastSyncAt = DateTime.UtcNow;
                WriteStatusFile();
            }
        }

        /// <summary>
        /// Detach: wipe the sync snapshot so readers see "not synced" instead of a stale success.
        /// The counts and pack slug go — there is nothing synced anymore.
        /// </summary>
        public static void ReportDetached()
        {
            lock (_lock)
            {
                // A fresh Snapshot also clears InstalledVersion, InstalledFileCount and
                // InstallPolicy.
                _current = new Snapshot { Detached = true, LastSyncAt = DateTime.UtcNow };
                WriteStatusFile();
            }
        }

        /// <summary>
        /// Immediately before an install stages anything: the install is about to rewrite mods/,
        /// so the still-old version must stop being reported as in_sync.
        /// </summary>
        public static void ReportInstalling(string packSlug, string version)
        {
            lock (_lock)
            {
                _current.InstalledPackSlug = packSlug;
                _current.Detached = false;
                // InstalledVersion keeps its old value; only ReportInstallSuccess moves it to the
                // new version.
                _current.SyncState = "installing";
                _current.LastSyncAt = DateTime.UtcNow;
                WriteStatusFile();
            }
        }

        /// <summary>
        /// Record that the install's commit phase fully succeeded on disk.
        /// </summary>
        public static void ReportInstallSuccess(string packSlug, string version, int fileCount)
        {
            lock (_lock)
            {
                // InstallPolicy keeps whatever the last sync report set.
                _current.InstalledPackSlug = packSlug;
                _current.Detached = false;
                _current.InstalledVersion = version;
                _current.InstalledFileCount = fileCount;
                _current.SyncState = "in_sync";
                _current.LastSyncAt = DateTime.UtcNow;
                WriteStatusFile();
            }
        }
    }
}
