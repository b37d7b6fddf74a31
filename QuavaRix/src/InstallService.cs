using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace QuavaRix
{
    /// <summary>
    /// Mod installer. Brings the owned pack root in line with a pack manifest. Only one install runs
    /// at a time, and each (pack, version) gets an exponential backoff after a failure so a flaky host
    /// isn't hit every tick.
    /// The apply transaction: stage (from the on-disk cache, else download and hash-verify) → move
    /// stray and overwritten files into a timestamped backup → materialize the new files in place.
    /// On any failure while moving files into place we roll back from the backup dir.
    /// </summary>
    public class InstallService
    {
        public enum Outcome
        {
            NothingToDo,   // already in sync, no install happened
            Installed,     // committed, status file updated
            DryRun,        // changes found but dryRun=true, no commit
            Skipped,       // another install in flight, OR in backoff from a recent failure
            Failed         // install attempted and failed (mismatch / I/O / etc.); backoff armed
        }

        // On-disk cache of completed file downloads, keyed by content (sha256). Populated and GC'd
        // by BlobCache via hardlinks (or a copy fallback).
        private readonly BlobCache _cache;

        private readonly PackRelayConfig _config;
        private readonly string _modsRoot;
        private readonly string _workRoot;          // ServerHost.WorkDir, or _modsRoot when none is set (holds staging and backup dirs)
        private int _running;                        // 0/1, Interlocked-CAS guarded

        // Per-(pack@version) exponential backoff after a failed install.
        private static readonly int[] BACKOFF_SCHEDULE_SEC = { 60, 120, 240, 480, 960, 1920, 3600 };
        /// <summary>
        /// Value type: RecordFailure changes a copy and must store it back into _backoff, or the
        /// count would never grow. An absent key reads as FailureCount 0 and NextEligibleAtMs 0.
        /// </summary>
        private struct BackoffState
        {
            public int FailureCount;
            public long NextEligibleAtMs;
        }
        /// <summary>
        /// A plain Dictionary. Only Apply touches it, while _running is held, and that keeps access
        /// single-threaded.
        /// </summary>
        private readonly Dictionary<string, BackoffState> _backoff = new Dictionary<string, BackoffState>();

        /// <summary>
        /// FullPath is always Path.Combine(_modsRoot, RelPath). Size is informational; the hash is
        /// the only integrity check.
        /// </summary>
        private struct InstallStep
        {
            public string RelPath;
            public string ExpectedHash;
            public long Size;
            public string FullPath;
        }

        public InstallService(PackRelayConfig config, string modsRoot)
        {
            _config = config;
            _modsRoot = modsRoot;
            // Staging, backup and cache dirs live under _workRoot. When it falls back to modsRoot
            // they sit inside the pack root (beside the quarantine folder), which is why StrayFiles
            // and RemoveEmptyDirs skip ".packrelay-" entries.
            _workRoot = string.IsNullOrEmpty(ServerHost.WorkDir) ? modsRoot : ServerHost.WorkDir;
            BlobCache.Mode mode;
            // Case-insensitive. Null, empty or any unrecognised value selects Auto.
            string strategy = (config.CacheStrategy ?? "auto").ToLowerInvariant();
            if (strategy == "hardlink") mode = BlobCache.Mode.ForceHardLink;
            else if (strategy == "copy") mode = BlobCache.Mode.ForceCopy;
            else mode = BlobCache.Mode.Auto;
            _cache = new BlobCache(_workRoot, modsRoot, mode);
        }

        /// <summary>
        /// Run a full install attempt for the given owned pack/version: for every file missing from
        /// the owned pack root (or with a hash that doesn't match manifest.files), take the bytes from
        /// the cache or download them via /api/v1/files/{sha256} while hashing, then move old files
        /// into a timestamped backup dir and put the new files in place.
        ///
        /// <paramref name="dryRun"/> computes the full would-do list (with sizes) and skips both
        /// the download bytes and the commit.
        /// </summary>
        public Outcome Apply(JsonTree manifest, string packName, string version, bool dryRun)
        {
            // CAS returns the previous value, so anything but 0 means another caller already holds
            // the flag.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                Log.Out("[DordaRio] Install: another install already in flight, skipping this tick.");
                return Outcome.Skipped;
            }
            try
            {
                // Backoff is kept per pack and version, so a newly published version starts with
                // no failure count.
                string key = packName + "@" + version;
                int retryInSec;
                if (IsInBackoff(key, out retryInSec))
                {
                    Log.Out("[DordaRio] Install: " + key + " is in backoff after a recent failure, retrying in ~" + retryInSec + "s.");
                    return Outcome.Skipped;
                }

                Outcome outcome = RunInner(manifest, packName, version, dryRun);
                // Only a real install clears the backoff. NothingToDo and DryRun leave an earlier
                // failure count in place.
                if (outcome == Outcome.Installed)
                {
                    _backoff.Remove(key);
                }
                return outcome;
            }
            catch (Exception e)
            {
                // Manifest validation in RunInner (bad path, bad hash) throws InvalidDataException
                // and lands here, so a broken manifest also arms backoff.
                Log.Error("[DordaRio] Install: unexpected failure: " + e);
                RecordFailure(packName + "@" + version);
                return Outcome.Failed;
            }
            finally
            {
                // Released in finally so every return and throw frees the next tick.
                Interlocked.Exchange(ref _running, 0);
            }
        }

        private bool IsInBackoff(string key, out int retryInSec)
        {
            BackoffState st;
            if (_backoff.TryGetValue(key, out st))
            {
                // Wall-clock milliseconds from DateTime ticks (10,000 ticks per ms), so a system
                // clock change shifts the wait.
                long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                if (now < st.NextEligibleAtMs)
                {
                    // Rounded up so a wait still in force never shows as 0s: 1,500 ms left logs
                    // "~2s".
                    retryInSec = (int)Math.Ceiling((st.NextEligibleAtMs - now) / 1000.0);
                    return true;
                }
            }
            retryInSec = 0;
            return false;
        }

        private void RecordFailure(string key)
        {
            BackoffState st;
            // On a missing key st stays default, so the first failure gives FailureCount 1.
            _backoff.TryGetValue(key, out st);
            st.FailureCount++;
            // The nth failure uses entry n-1, clamped to the last one: 1st → 60s, 3rd → 240s, 7th
            // and every later one → 3600s.
            int idx = Math.Min(st.FailureCount - 1, BACKOFF_SCHEDULE_SEC.Length - 1);
            int waitSec = BACKOFF_SCHEDULE_SEC[idx];
            long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            st.NextEligibleAtMs = now + waitSec * 1000L;
            _backoff[key] = st;
            Log.Warning("[DordaRio] Install: " + key + " failed (" + st.FailureCount + "x). Backing off " + waitSec + "s before retry.");
        }

        private Outcome RunInner(JsonTree manifest, string packName, string version, bool dryRun)
        {
            List<JsonTree> files = manifest["files"].AsArray();
            List<InstallStep> steps = new List<InstallStep>();
            long needBytes = 0;
            for (int i = 0; i < files.Count; i++)
            {
                JsonTree f = files[i];
                string relPath = NormalizePath(f["path"].AsString());
                string wantHash = f["sha256"].AsString();
                // JSON numbers arrive as double and are truncated here. The value only feeds
                // needBytes and log lines.
                long size = (long)f["size"].AsNumber();
                // Every entry is validated before anything on disk changes, so one bad path or
                // hash aborts the whole attempt with nothing installed.
                EnsureUnderModsRoot(relPath);
                if (!IsSha256Hex(wantHash))
                {
                    throw new InvalidDataException("Manifest entry " + relPath + " has a malformed sha256: " + wantHash);
                }
                string fullDest = Path.Combine(_modsRoot, relPath);
                bool mismatch;
                if (!File.Exists(fullDest))
                {
                    mismatch = true;
                }
                else
                {
                    // Every existing file is read and hashed in full on each run, so the cost
                    // grows with the pack's total size, not with how much changed.
                    string onDiskHash = ComputeSha256(fullDest);
                    // ComputeSha256 yields lowercase while IsSha256Hex accepts either case, hence
                    // the case-insensitive compare.
                    mismatch = !string.Equals(onDiskHash, wantHash, StringComparison.OrdinalIgnoreCase);
                }
                if (mismatch)
                {
                    steps.Add(new InstallStep
                    {
                        RelPath = relPath,
                        ExpectedHash = wantHash,
                        Size = size,
                        FullPath = fullDest
                    });
                    needBytes += size;
                }
            }

            // Stray-file cleanup: anything on disk in the OWNED pack root that the manifest no longer
            // lists. Backed up then removed — only when this server owns the pack root.
            List<string> strays = ServerHost.OwnsPackRoot ? StrayFiles(files) : new List<string>();

            // Returns before ReportInstalling, so an already-synced pack leaves the status file
            // untouched.
            if (steps.Count == 0 && strays.Count == 0)
            {
                return Outcome.NothingToDo;
            }
            // Dry run stops before any directory is created. Nothing is downloaded, and neither
            // status nor backoff changes.
            if (dryRun)
            {
                Log.Out("[DordaRio] Install (DRY-RUN): " + packName + " v" + version + " — would install " + steps.Count + " file(s) (" + FormatBytes(needBytes) + "). Set dryRun=false to commit.");
                int show = Math.Min(steps.Count, 5);
                for (int i = 0; i < show; i++)
                {
                    Log.Out("[DordaRio] Install (DRY-RUN):   " + steps[i].RelPath + " (" + FormatBytes(steps[i].Size) + ")");
                }
                if (steps.Count > show)
                {
                    Log.Out("[DordaRio] Install (DRY-RUN):   ... and " + (steps.Count - show) + " more.");
                }
                if (strays.Count > 0)
                {
                    Log.Out("[DordaRio] Install (DRY-RUN): would remove " + strays.Count + " file(s) the pack doesn't list, e.g. " + strays[0] + ".");
                }
                return Outcome.DryRun;
            }

            Log.Out("[DordaRio] Install: " + packName + " v" + version + " — " + steps.Count + " file(s) to install (" + FormatBytes(needBytes) + ")" + (strays.Count > 0 ? (", " + strays.Count + " to remove") : "") + ".");
            InstallState.ReportInstalling(packName, version);
            // The staging path has no timestamp, so a retry of the same version reuses the same
            // folder after wiping it.
            string stagingDir = Path.Combine(_workRoot, ".packrelay-staging", packName + "-" + version);
            // Second-resolution UTC stamp: two attempts within the same second share one backup
            // folder.
            string backupRoot = Path.Combine(_workRoot, ".packrelay-backup", packName + "-" + version + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            try
            {
                // Stage fresh: wipe any half-written staging from a prior failed attempt so a resumed
                // download can never mix bytes from two different versions.
                if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true);
                Directory.CreateDirectory(stagingDir);
            }
            catch (Exception e)
            {
                Log.Error("[DordaRio] Install: failed to prepare staging dir: " + e.Message);
                RecordFailure(packName + "@" + version);
                return Outcome.Failed;
            }

            // Stage phase: make sure every step's bytes are in the cache. Cache hits need no network;
            // misses are downloaded into staging, hash-verified and inserted into the cache.
            int fromCache = 0;
            int downloaded = 0;
            try
            {
                int staged = 0;
                foreach (InstallStep step in steps)
                {
                    // A cache hit writes nothing to staging and needs no network.
                    if (_cache.Has(step.ExpectedHash))
                    {
                        fromCache++;
                    }
                    else
                    {
                        string stagedPath = Path.Combine(stagingDir, step.ExpectedHash + ".bin");
                        // Staging was wiped above, so a file here can only come from an earlier
                        // step of this run with the same hash. That step is then counted neither
                        // as cached nor as downloaded.
                        if (!File.Exists(stagedPath))
                        {
                            string onDiskHash = DownloadFileAndHash(step.ExpectedHash, stagedPath);
                            // Returning before InsertFromStaging keeps unverified bytes out of the
                            // cache.
                            if (!string.Equals(onDiskHash, step.ExpectedHash, StringComparison.OrdinalIgnoreCase))
                            {
                                Log.Error("[DordaRio] Install: sha256 MISMATCH for " + step.RelPath + " — expected " + step.ExpectedHash + ", got " + onDiskHash + ". Aborting.");
                                CleanupDir(stagingDir);
                                RecordFailure(packName + "@" + version);
                                return Outcome.Failed;
                            }
                            _cache.InsertFromStaging(step.ExpectedHash, stagedPath);
                            downloaded++;
                        }
                    }
                    staged++;
                    // Progress line every 25 steps: at 25, 50, 75 and so on.
                    if (staged % 25 == 0) Log.Out("[DordaRio] Install: " + staged + "/" + steps.Count + " files staged (" + fromCache + " from cache, " + downloaded + " downloaded).");
                }
                Log.Out("[DordaRio] Install: staging complete — " + fromCache + " from cache, " + downloaded + " downloaded.");
            }
            catch (Exception e)
            {
                Log.Error("[DordaRio] Install: stage phase failed: " + e.Message);
                CleanupDir(stagingDir);
                RecordFailure(packName + "@" + version);
                return Outcome.Failed;
            }

            // Commit phase: back up strays and overwritten files, then materialize each step from the cache.
            // Files placed where none stood have no backup, so the rollback deletes them by this list.
            List<string> added = new List<string>();
            try
            {
                // Created only after staging has fully succeeded, so a download or hash failure
                // never touches the pack root.
                Directory.CreateDirectory(backupRoot);

                // Move stale files too (not only overwritten ones) so any rollback restores the
                // complete prior state, strays included.
                foreach (string stray in strays)
                {
                    // Backups keep their relative layout under backupRoot, and TryRollback maps
                    // them back by that relative path.
                    string backupTarget = Path.Combine(backupRoot, stray);
                    string backupDir = Path.GetDirectoryName(backupTarget);
                    if (!string.IsNullOrEmpty(backupDir)) Directory.CreateDirectory(backupDir);
                    File.Move(Path.Combine(_modsRoot, stray), backupTarget);
                }

                foreach (InstallStep step in steps)
                {
                    string dest = step.FullPath;
                    string destDir = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);

                    // A file that did not exist before has nothing to back up.
                    if (File.Exists(dest))
                    {
                        string backupTarget = Path.Combine(backupRoot, step.RelPath);
                        string backupDir = Path.GetDirectoryName(backupTarget);
                        if (!string.IsNullOrEmpty(backupDir)) Directory.CreateDirectory(backupDir);
                        File.Move(dest, backupTarget);
                    }
                    else
                    {
                        added.Add(dest);
                    }

                    // dest was moved aside above, so a false here leaves a gap that only the
                    // rollback fills.
                    if (!_cache.Materialize(step.ExpectedHash, dest))
                    {
                        // The cache entry vanished mid-install; the rollback below restores the prior state.
                        throw new Exception("BlobCache.Materialize returned false for " + step.RelPath + " (cache entry missing for " + step.ExpectedHash + ")");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("[DordaRio] Install: move-into-place failed: " + e.Message + ". Attempting rollback from " + backupRoot);
                TryRollback(backupRoot, _modsRoot, added);
                CleanupDir(stagingDir);
                RecordFailure(packName + "@" + version);
                return Outcome.Failed;
            }

            // Sweep any folders left empty once the strays were moved out.
            if (strays.Count > 0) RemoveEmptyDirs(_modsRoot);
            CleanupDir(stagingDir);

            // Counts every manifest entry, not just the files rewritten this time.
            InstallState.ReportInstallSuccess(packName, version, files.Count);

            // Only drop what this manifest no longer references.
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keys go into a case-insensitive set because manifest hashes may be either case.
            for (int i = 0; i < files.Count; i++)
            {
                keep.Add(files[i]["sha256"].AsString());
            }
            int gcFreed;
            long gcBytes;
            // GC runs only after a successful commit and keeps only this manifest's hashes, so
            // cached blobs for any other version are dropped.
            _cache.GcAgainst(keep, out gcFreed, out gcBytes);
            if (gcFreed > 0) Log.Out("[DordaRio] Install: cache GC freed " + gcFreed + " entries (" + FormatBytes(gcBytes) + ").");

            Log.Out("[DordaRio] Install: " + packName + " v" + version + " — installed " + steps.Count + " file(s), " + FormatBytes(needBytes) + " (" + fromCache + " from cache, " + downloaded + " downloaded)" + (strays.Count > 0 ? (", removed " + strays.Count) : "") + ". Backup at " + backupRoot + ". " + ServerHost.AfterInstallNote);
            return Outcome.Installed;
        }

        /// <summary>
        /// Relative paths, with platform separators, of files under _modsRoot that no manifest
        /// entry names.
        /// </summary>
        private List<string> StrayFiles(List<JsonTree> files)
        {
            // Case-insensitive where the separator is '\\', ordinal elsewhere. Manifest paths go
            // through NormalizePath as in RunInner so both sides compare alike.
            HashSet<string> expected = new HashSet<string>(
                Path.DirectorySeparatorChar == '\\' ? (IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            for (int i = 0; i < files.Count; i++)
                expected.Add(NormalizePath(files[i]["path"].AsString()));

            List<string> strays = new List<string>();
            if (!Directory.Exists(_modsRoot)) return strays;

            // Example: "/srv/mods/" becomes "/srv/mods", and "/srv/mods/a/b.dll" then yields
            // "a/b.dll" once the one separator is skipped below.
            string rootWithSep = _modsRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            foreach (string top in Directory.GetFileSystemEntries(rootWithSep))
            {
                // Leave our own staging/backup/cache/quarantine dirs alone.
                if (Path.GetFileName(top).StartsWith(".packrelay-", StringComparison.Ordinal)) continue;
                // A top-level file stands for itself. Directories contribute only their files, so
                // an empty directory is never a stray.
                string[] found = Directory.Exists(top)
                    ? Directory.GetFiles(top, "*", SearchOption.AllDirectories)
                    : new[] { top };
                foreach (string abs in found)
                {
                    string rel = abs.Substring(rootWithSep.Length + 1);
                    if (!expected.Contains(rel)) strays.Add(rel);
                }
            }
            // Ordinal sort gives a stable order, so the dry-run example is repeatable.
            strays.Sort(StringComparer.Ordinal);
            return strays;
        }

        /// <summary>
        /// Depth-first, so a parent emptied by clearing its children is removed too. root itself is
        /// never deleted, and a failed delete is logged and skipped.
        /// </summary>
        private static void RemoveEmptyDirs(string root)
        {
            foreach (string dir in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(dir);
                // Never touch our own staging/backup/cache/quarantine dirs, even when they are empty.
                if (name.StartsWith(".packrelay-", StringComparison.Ordinal)) continue;
                RemoveEmptyDirs(dir);
                try
                {
                    if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
                }
                catch (Exception e)
                {
                    Log.Warning("[DordaRio] Install: couldn't remove empty folder " + dir + ": " + e.Message);
                }
            }
        }

        // --- downloads ---

        /// <summary>
        /// Stream a file from the DordaRio API into <paramref name="destPath"/> while computing its
        /// sha256 inline. Returns the hex sha256, lowercase. The caller compares it against the
        /// manifest's expected hash.
        /// </summary>
        private string DownloadFileAndHash(string sha256, string destPath)
        {
            string url = _config.ApiUrl.TrimEnd('/') + "/api/v1/files/" + sha256;
            try
            {
                // Process-wide: every later request in the process may use TLS 1.1/1.2, which .NET
                // Framework 4.5 doesn't enable by default. A failure to set it is ignored.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            // Timeout bounds getting the response; ReadWriteTimeout bounds each read of the body.
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.UserAgent = ServerHost.AgentName + "/" + ServerHost.Version + " (Install)";
            req.AllowAutoRedirect = true;

            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
            {
                int status = (int)res.StatusCode;
                if (status >= 400)
                {
                    throw new Exception("HTTP " + status + " " + res.StatusDescription + " fetching " + sha256);
                }
                using (Stream stream = res.GetResponseStream())
                using (SHA256 hasher = SHA256.Create())
                using (FileStream fs = File.Create(destPath))
                {
                    byte[] buf = new byte[64 * 1024];
                    int n;
                    // Hashing the same buffer that is written avoids a second pass over the file.
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        hasher.TransformBlock(buf, 0, n, null, 0);
                        fs.Write(buf, 0, n);
                    }
                    // Hash is only available after TransformFinalBlock. The empty final block adds
                    // no bytes.
                    hasher.TransformFinalBlock(new byte[0], 0, 0);
                    return ToHex(hasher.Hash);
                }
            }
        }

        /// <summary>Compute a file's lowercase hex sha256.</summary>
        internal static string ComputeSha256(string path)
        {
            using (SHA256 hasher = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                return ToHex(hasher.ComputeHash(fs));
            }
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte sha256 becomes 64 characters.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Manifest paths use '/'. Where the separator is '\\' they are converted, elsewhere they
        /// are unchanged.
        /// </summary>
        private static string NormalizePath(string relPath)
        {
            return relPath.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Throws unless relPath resolves to a path strictly inside the pack root.
        /// </summary>
        private void EnsureUnderModsRoot(string relPath)
        {
            if (string.IsNullOrEmpty(relPath) || Path.IsPathRooted(relPath))
            {
                throw new InvalidDataException("Manifest path is not relative to the pack root: " + relPath);
            }
            StringComparison cmp = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // The trailing separator stops a sibling like "/srv/mods2" passing a prefix check
            // against "/srv/mods". An empty _modsRoot means the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(_modsRoot) ? "." : _modsRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, relPath));
            // With root "/srv/mods/": "../x" resolves to "/srv/x" and fails the prefix test. "."
            // or "a/.." resolves to the root itself and fails the length test.
            if (!full.StartsWith(root, cmp) || full.Length == root.Length)
            {
                throw new InvalidDataException("Manifest path resolves outside the pack root: " + relPath);
            }
        }

        private static bool IsSha256Hex(string hash)
        {
            // Exactly 64 hex digits, either case.
            if (hash == null || hash.Length != 64) return false;
            for (int i = 0; i < hash.Length; i++)
            {
                if (!Uri.IsHexDigit(hash[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Best-effort: a failure is only logged.
        /// </summary>
        private static void CleanupDir(string path)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
            }
            catch (Exception e)
            {
                Log.Warning("[DordaRio] Install: failed to clean " + path + ": " + e.Message);
            }
        }

        private static void TryRollback(string backupRoot, string modsRoot, List<string> added)
        {
            // Delete the files this install added, then move every backed-up file back over
            // modsRoot. Best-effort — if even this fails the install is left half-applied and
            // needs repair by hand, so it is logged loudly.
            try
            {
                foreach (string path in added) if (File.Exists(path)) File.Delete(path);
                if (!Directory.Exists(backupRoot)) return;
                string[] files = Directory.GetFiles(backupRoot, "*", SearchOption.AllDirectories);
                // Any exception stops the loop, and files not yet restored stay under backupRoot.
                for (int i = 0; i < files.Length; i++)
                {
                    // Strips backupRoot and the leading separator: "<backupRoot>/a/b.dll" →
                    // "a/b.dll".
                    string relPath = files[i].Substring(backupRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    string original = Path.Combine(modsRoot, relPath);
                    string destDir = Path.GetDirectoryName(original);
                    if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);
                    // File.Move won't overwrite on .NET Framework, so the newly placed copy is
                    // deleted first.
                    if (File.Exists(original)) File.Delete(original);
                    File.Move(files[i], original);
                }
                Log.Out("[DordaRio] Install: rollback completed from " + backupRoot);
            }
            catch (Exception e)
            {
                Log.Error("[DordaRio] Install: rollback FAILED, server may be in an inconsistent state: " + e.Message);
            }
        }

        private static string FormatBytes(long n)
        {
            // Binary units: 1536 → "1.5 KB". The decimal separator follows the current culture.
            if (n < 1024) return n + " B";
            if (n < 1024 * 1024) return (n / 1024.0).ToString("F1") + " KB";
            if (n < 1024L * 1024 * 1024) return (n / (1024.0 * 1024)).ToString("F1") + " MB";
            return (n / (1024.0 * 1024 * 1024)).ToString("F2") + " GB";
        }
    }
}
