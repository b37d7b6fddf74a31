using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace QuavaRix
{
    // Manifest fetch + Ed25519 verify + drift check against the local mods folder.
    // Installs through InstallService only when the config's install policy allows it.
    public class ManifestSync
    {
        readonly PackRelayConfig _config;
        readonly string _modsRoot;
        readonly InstallService _installer;
        Timer _timer;
        int _consecutiveFailures = 0;
        bool _loggedNothingToSync = false;
        // Set of unmanaged mod-folder names from the last tick; used to suppress
        // log spam when the answer hasn't changed.
        string _unmanagedSignature;

        public ManifestSync(PackRelayConfig config, string modsRoot)
        {
            _config = config;
            _modsRoot = modsRoot;
            _installer = new InstallService(config, modsRoot);
        }

        // Run once right now, off the timer thread — for the `packrelay sync` command.
        public void TriggerOnce() { SafeRunOnce(); }

        public void Start()
        {
            // Clamped again here because the properties are settable, so a config built without
            // Load could carry a shorter interval. For example, 30 becomes 60.
            int intervalSec = Math.Max(60, _config.SyncIntervalSeconds);
            // Delay first tick by 30s so it doesn't collide with the heartbeat's first fire.
            _timer = new Timer(
                _ => SafeRunOnce(),
                null,
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(intervalSec)
            );
        }

        /// <summary>
        /// Dispose errors are ignored, so Stop can run more than once or before Start.
        /// </summary>
        public void Stop() { try { _timer?.Dispose(); } catch { } _timer = null; }

        void SafeRunOnce()
        {
            // Every exception from a tick is caught here, because an unhandled exception on a
            // timer thread ends the process. The failure count resets only after a tick completes
            // without throwing.
            try { RunOnce(); if (_consecutiveFailures > 0) { Log.Out("[PackRelay] Manifest sync recovered after " + _consecutiveFailures + " failure(s)."); _consecutiveFailures = 0; } }
            catch (Exception e)
            {
                _consecutiveFailures++;
                // Throttle: log the first three failures, then every 10th. Avoids
                // spamming logs when the cloud is briefly unavailable.
                if (_consecutiveFailures <= 3 || _consecutiveFailures % 10 == 0)
                    Log.Warning("[PackRelay] Manifest sync failed (" + _consecutiveFailures + "x): " + e.Message);
            }
        }

        // HTTP 404 is an EXPECTED answer, not a failure: the API returns it both for
        // "no pack attached to this server" and for "pack attached but no published
        // version yet" (the `reason` lives in the JSON body). Log one clean
        // informational line. Non-404 errors (5xx, 401, network) still throw into
        // SafeRunOnce's [Warning] path.
        void NoteNothingToSync(HttpStatusException hx)
        {
            // One line until something syncs, not one per sync tick.
            if (_loggedNothingToSync) return;
            _loggedNothingToSync = true;
            // Nothing is attached or published: the heartbeat stops reporting a pack.
            InstallState.ReportDetached();
            string reason = ExplainNotFound(hx.Body);
            Log.Out("[PackRelay] Nothing to sync for server '" + _config.Slug + "' — " + reason + " Running vanilla is fine; heartbeats keep working, and syncing starts by itself if a pack is attached later.");
        }

        static string ExplainNotFound(string body)
        {
            string reason = null;
            // A body that is not JSON, or has a missing or non-string reason, falls through to the
            // generic message.
            try { if (!string.IsNullOrEmpty(body)) reason = JsonTree.Parse(body)["reason"].AsString(); }
            catch { /* not JSON / no reason field — keep generic */ }
            if (reason == "no_pack_attached") return "no pack is attached to it on modcloud.example.";
            if (reason == "no_published_version") return "its attached pack has no published version yet.";
            return "modcloud.example has no manifest for it (no pack attached, or the slug in packrelay-config.json doesn't match the server).";
        }

        void RunOnce()
        {
            // The cloud resolver returns whatever version is currently active on the
            // server's pack. The pinned policy fetches a specific version instead.
            string apiBase = _config.ApiUrl.TrimEnd('/');
            string manifestUrl;
            // The pinned URL is used only when install is on. With install=false the active
            // version is fetched even if a pin is configured.
            if (_config.Install && _config.InstallPolicy == "pinned" && !string.IsNullOrEmpty(_config.PinnedVersion))
            {
                manifestUrl = apiBase + "/api/v1/servers/" + _config.Slug + "/manifest/" + Uri.EscapeDataString(_config.PinnedVersion)
                              + GameQuery();
            }
            else
            {
                manifestUrl = apiBase + "/api/v1/servers/" + _config.Slug + "/manifest"
                              + GameQuery();
            }
            string body;
            // Only a 404 is handled here. Other statuses and network errors propagate to
            // SafeRunOnce and count as failures.
            try { body = HttpGet(manifestUrl); }
            catch (HttpStatusException hx) when (hx.Status == 404)
            {
                NoteNothingToSync(hx);
                return;
            }
            // Reset on any successful fetch, before the signature is checked.
            _loggedNothingToSync = false; // something's synced now, so a later detach should be logged again
            JsonTree manifest = JsonTree.Parse(body);

            string packName = manifest["name"].AsString();
            string version = manifest["version"].AsString();
            // A manifest without a signature object throws here and counts as a sync failure.
            string pkId = manifest["signature"]["publicKeyId"].AsString();
            string sigValue = manifest["signature"]["value"].AsString();

            // Fetch the public key by id.
            string keyUrl = apiBase + "/api/v1/keys/" + Uri.EscapeDataString(pkId);
            string keyBody = HttpGet(keyUrl);
            JsonTree keyResp = JsonTree.Parse(keyBody);
            string pubKeyB64 = keyResp["publicKey"].AsString();
            // A missing revokedAt and a null one both mean the key is not revoked.
            string revokedAt = keyResp["revokedAt"].AsStringOrNull();
            // Revocation is checked before verification, so a revoked key is refused even when its
            // signature is valid.
            if (revokedAt != null)
            {
                Log.Warning("[PackRelay] Manifest sync: key '" + pkId + "' was revoked at " + revokedAt + ". Refusing to trust manifest until publisher rotates.");
                return;
            }

            // Verify the signature over canonicalJson(manifest minus signature).
            bool verified;
            // The game and files used below come from this manifest, so they are trusted only
            // because this check runs first.
            try { verified = VerifyManifestSignature(manifest, pubKeyB64, sigValue); }
            catch (Exception e)
            {
                Log.Error("[PackRelay] Manifest sync: verify threw — " + e.Message + ". Refusing to trust manifest.");
                return;
            }
            if (!verified)
            {
                // [ERROR] level — this is a security event. The signature didn't
                // verify, which means either the publishing pipeline and the cloud
                // disagree about the canonicalization, OR the manifest was tampered
                // with in transit.
                Log.Error("[PackRelay] Manifest sync: signature did NOT verify for " + packName + " v" + version + " (key " + pkId + "). "
                          + "Either the manifest was tampered with or the cloud's key/signing path drifted. Refusing to trust.");
                return;
            }

            // Refuse a pack built for a different game — otherwise the tell-tale
            // "No ModInfo data ... didn't find the correct Mods folder" crash.
            if (!IsForThisGame(manifest, "Manifest sync")) return;

            // A missing "files" field throws here. A vanilla pack must send an empty array.
            List<JsonTree> filesArr = manifest["files"].AsArray();
            int fileCount = filesArr.Count;
            int missing = 0;
            long missingBytes = 0;
            long totalBytes = 0;
            for (int i = 0; i < filesArr.Count; i++)
            {
                JsonTree f = filesArr[i];
                string path = f["path"].AsString();
                // Sizes only feed the log. A file counts as missing when it is absent or its sha256
                // differs from the manifest's, so a version that only changes bytes is drift too.
                long size = (long)f["size"].AsNumber();
                totalBytes += size;
                // Manifest paths use '/' and are relative to the mods root.
                string abs = Path.Combine(_modsRoot, path.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(abs) || !string.Equals(InstallService.ComputeSha256(abs), f["sha256"].AsString(), StringComparison.OrdinalIgnoreCase)) { missing++; missingBytes += size; }
            }

            // With 10 files and 3 missing the state is "drift"; with all 10 missing it is "not
            // installed". An empty file list is always "in sync".
            string state = missing == 0 ? "in sync" : (missing == fileCount ? "not installed" : "drift");
            // With install off the state is reported as manual, whatever installPolicy says.
            string policyForState = _config.Install
                ? (string.IsNullOrEmpty(_config.InstallPolicy) ? "auto" : _config.InstallPolicy)
                : "manual";
            InstallState.ReportSync(packName, version, fileCount, missing, policyForState);
            Log.Out("[PackRelay] Manifest sync: " + packName + " v" + version + " - " + fileCount + " files (" + FormatBytes(totalBytes) + "), "
                      + missing + " missing locally (" + FormatBytes(missingBytes) + "), state=" + state + ", key=" + pkId + ", sig=VERIFIED");

            // Log any modlets/mods that are NOT part of the attached pack.
            // Install is additive — attaching a vanilla pack does not clear anything
            // — so "pack is vanilla but my mods are still there" is expected and
            // worth SAYING, rather than leaving admins to assume we removed them.
            NoteUnmanaged(filesArr, packName, version);

            // install=false: observe only, never call the installer.
            if (!_config.Install)
            {
                if (state != "in sync")
                    Log.Out("[PackRelay] Manifest sync: install disabled in config (install=false). Set install=true in packrelay-config.json to enable auto-install of missing/changed files.");
                return;
            }
            if (_config.InstallPolicy == "manual")
            {
                // Manual = "I'll install when ready" — log drift when detected,
                // but do not download, replace, or delete anything.
                if (state != "in sync")
                    Log.Out("[PackRelay] Manifest sync: installPolicy=manual — logging drift only, not installing. Change to 'auto' or 'pinned' to enable installs.");
                return;
            }

            // installer policies (auto, pinned): pull updates from cloud + install.
            if (state != "in sync")
            {
                // Reached only for auto or pinned, and only when some file is missing or changed. A
                // restart is considered only when Apply reports an install.
                bool changed = _installer.Apply(manifest, packName, version, _config.DryRun) == InstallService.Outcome.Installed;
                if (changed && _config.RestartAfterInstallSec > 0)
                {
                    // Mods are loaded at startup, so an install only takes effect after
                    // the game restarts. ScheduleRestart is set by the host only when it
                    // can restart the server; otherwise log the reload the operator
                    // still has to do.
                    var schedule = ServerHost.ScheduleRestart;
                    if (schedule != null)
                        schedule(_config.RestartAfterInstallSec, packName + " v" + version + " install");
                    else
                        Log.Out("[PackRelay] Restart " + ServerHost.GameDisplayName + " to load " + packName + " v" + version + ".");
                }
            }
        }

        /// <summary>
        /// Every error status becomes an HttpStatusException carrying the body, so RunOnce can
        /// single out a 404. A failure with no response, such as a timeout, rethrows the
        /// WebException.
        /// </summary>
        static string HttpGet(string url)
        {
            // Adds TLS 1.1 and 1.2, which .NET Framework 4.5 does not enable by default. This sets
            // the process-wide value on every call.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
            catch { }
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            // The value is in milliseconds, so each request gets 15 seconds.
            req.Timeout = 15000;
            req.UserAgent = ServerHost.AgentName + "/" + ServerHost.Version + " (ManifestSync)";
            req.Accept = "application/json, text/plain";
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    int status = (int)resp.StatusCode;
                    if (status >= 400) throw new HttpStatusException(status, ReadBody(resp), url);
                    return ReadBody(resp);
                }
            }
            catch (WebException we)
            {
                var errResp = we.Response as HttpWebResponse;
                if (errResp == null) throw;
                using (errResp)
                {
                    throw new HttpStatusException((int)errResp.StatusCode, ReadBody(errResp), url);
                }
            }
        }

        /// <summary>
        /// Returns "" instead of throwing, so an unreadable error body cannot hide the status code.
        /// </summary>
        static string ReadBody(HttpWebResponse resp)
        {
            try
            {
                using (Stream stream = resp.GetResponseStream())
                {
                    if (stream == null) return "";
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
            }
            catch { return ""; }
        }

        // Appends ?game=<game> to manifest requests so the cloud can reject a pack
        // built for the wrong game. Not part of the signature.
        public static string GameQuery()
        {
            return "?game=" + Uri.EscapeDataString(ServerHost.Game);
        }

        // The signed manifest names the game its files target. Check it before
        // installing — otherwise a pack built for another game still installs and
        // the game dies with the vague ModInfo/Mods-folder crash. Returns true if
        // it's for this game; otherwise logs an actionable ERROR and returns false.
        public static bool IsForThisGame(JsonTree manifest, string context)
        {
            // A missing or non-string game gives null, which is refused and logged as "(none)".
            string game = manifest["game"].Kind == JsonKind.String ? manifest["game"].AsString() : null;
            if (game == ServerHost.Game) return true;
            Log.Error("[PackRelay] " + context + ": the attached pack is for game '" + (game ?? "(none)")
                + "', not " + ServerHost.GameDisplayName + " ('" + ServerHost.Game + "'). Refusing to install it. "
                + "Attach a " + ServerHost.GameDisplayName + " pack to this server on modcloud.example.");
            return false;
        }

        /// <summary>
        /// Any decode or verify failure returns false, so bad input takes the "did NOT verify" path
        /// rather than the "verify threw" one.
        /// </summary>
        static bool VerifyManifestSignature(JsonTree manifest, string publicKeyB64, string sigValueHex)
        {
            // 1. Build canonical JSON over manifest minus `signature`. Only TOP-LEVEL
            // strip; nested signature keys (none in our shape) shouldn't be touched.
            var copy = new Dictionary<string, JsonTree>();
            foreach (KeyValuePair<string, JsonTree> kv in manifest.AsObject())
                if (kv.Key != "signature") copy[kv.Key] = kv.Value;
            // The signed bytes are the canonical form of every other top-level field. Any added
            // field changes what must be signed.
            byte[] signedBytes = CanonicalJson.Encode(JsonTree.Object(copy));

            // 2. Decode public key (32 raw bytes, base64) and signature (64 bytes, hex).
            byte[] pubKey, sig;
            try { pubKey = Convert.FromBase64String(publicKeyB64); sig = HexDecode(sigValueHex); }
            catch { return false; }
            // Ed25519 keys are 32 bytes and signatures 64. Other lengths are rejected before the
            // library is called.
            if (pubKey.Length != 32 || sig.Length != 64) return false;

            // 3. Verify Ed25519.
            try { return Chaos.NaCl.Ed25519.Verify(sig, signedBytes, pubKey); }
            catch { return false; }
        }

        /// <summary>
        /// For example, "0aFF" gives { 0x0A, 0xFF }. Both letter cases are accepted.
        /// </summary>
        static byte[] HexDecode(string hex)
        {
            if (hex == null || hex.Length % 2 != 0) throw new FormatException("hex string must have even length");
            byte[] outBytes = new byte[hex.Length / 2];
            for (int i = 0; i < outBytes.Length; i++)
            {
                int hi = HexNibble(hex[2 * i]), lo = HexNibble(hex[2 * i + 1]);
                if (hi < 0 || lo < 0) throw new FormatException("hex string has non-hex char");
                outBytes[i] = (byte)((hi << 4) | lo);
            }
            return outBytes;
        }
        static int HexNibble(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        // Finds top-level folders under Mods that the attached pack doesn't ship
        // and logs them. Logs only when that set CHANGES, so it doesn't repeat
        // every interval.
        void NoteUnmanaged(List<JsonTree> files, string packName, string version)
        {
            var paths = new List<string>(files.Count);
            for (int i = 0; i < files.Count; i++) paths.Add(files[i]["path"].AsString());
            List<string> unmanaged = UnmanagedMods.Detect(_modsRoot, paths, ServerHost.OwnModFolder);

            // The signature starts as null, so an empty first result is stored without a log line.
            // If folders clear and later reappear, they are logged again.
            string sig = string.Join("|", unmanaged.ToArray());
            if (sig == _unmanagedSignature) return;
            _unmanagedSignature = sig;
            if (unmanaged.Count == 0) return;

            string what = UnmanagedMods.Summarize(unmanaged, 5);
            if (files.Count == 0)
            {
                // Vanilla pack: a blank Mods dir. The misleading case — the server still
                // loads everything that's sitting under Mods/.
                Log.Warning("[PackRelay] " + packName + " v" + version + " is a vanilla pack (ships no files), but " + unmanaged.Count
                    + " mod folder(s) are still installed under " + ServerHost.UnmanagedScanLabel + ": " + what + ". "
                    + "Attaching a vanilla pack does NOT uninstall anything — install is additive. "
                    + "Run `packrelay unmanaged` to review, or `packrelay unmanaged remove` to move them aside.");
            }
            else
            {
                Log.Out("[PackRelay] " + unmanaged.Count + " mod folder(s) under " + ServerHost.UnmanagedScanLabel
                    + " aren't part of " + packName + " v" + version + ": " + what
                    + ". Left in place (install is additive). `packrelay unmanaged` for detail.");
            }
        }

        /// <summary>
        /// For example, 1536 gives "1.5 KB" and 1073741824 gives "1.00 GB". The decimal mark
        /// follows the current culture.
        /// </summary>
        static string FormatBytes(long n)
        {
            if (n < 1024L) return n + " B";
            if (n < 1024L * 1024L) return (n / 1024.0).ToString("F1") + " KB";
            if (n < 1024L * 1024L * 1024L) return (n / (1024.0 * 1024.0)).ToString("F1") + " MB";
            return (n / (1024.0 * 1024.0 * 1024.0)).ToString("F2") + " GB";
        }

        sealed class HttpStatusException : Exception
        {
            public readonly int Status;
            public readonly string Body;

            public HttpStatusException(int status, string body, string url)
                : base("HTTP " + status + " from " + url)
            {
                Status = status;
                Body = body ?? "";
            }
        }
    }
}
