using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace QuavaRix
{
    // Background pulse to PackRelay so the dashboard knows this server is alive AND exactly what it
    // is running (current players, max players, pack, version, loader). The timer callback is
    // wrapped in try/catch deliberately: if the callback threw, the timer would silently die and
    // the dashboard would say offline forever.
    // Heartbeats also carry diagnostics so an offline/unknown server can be debugged remotely;
    // failures are kept and sent with the next successful beat.
    public class HeartbeatService
    {
        private readonly PackRelayConfig _config;
        private Timer _timer;
        /// <summary>
        /// The failure state spans beats. A beat sent while failing carries the error, and it is
        /// cleared only after a beat succeeds.
        /// </summary>
        private int _consecutiveFailures;
        private string _lastError;
        private DateTime? _failingSince;
        private const int MaxErrorLength = 300;
        // One beat at a time: a TriggerOnce call and a timer tick share the failure state.
        private readonly object _beatLock = new object();

        public HeartbeatService(PackRelayConfig config)
        {
            _config = config;
            // Older .NET runtimes only negotiate the legacy TLS 1.0 default for HttpWebRequest;
            // without this a TLS 1.2-only host fails every beat with "The request was aborted:
            // Could not create SSL/TLS secure channel".
            try {
                // This is process-wide and affects every HttpWebRequest in the process. A runtime
                // that rejects a protocol value throws, and the existing default is then kept.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                    | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            } catch {}
        }

        public void Start()
        {
            // First beat after a short delay so server info is available.
            _timer = new Timer(_ => SafeHeartbeat(), null,
                System.TimeSpan.FromSeconds(10), System.TimeSpan.FromSeconds(_config.IntervalSeconds));
        }

        // Send one heartbeat right now, without waiting up to a full interval. Safe: it reuses
        // the same guarded pulse the timer runs.
        public void TriggerOnce()
        {
            SafeHeartbeat();
        }

        public void Stop()
        {
            // Dispose stops future callbacks, but a beat that is already running still finishes.
            try { _timer?.Dispose(); } catch {}
            _timer = null;
        }

        private void SafeHeartbeat()
        {
            lock (_beatLock)
            {
                try {
                    var currentPlayers = ReadCurrentPlayerCount();
                    var maxPlayers = ReadMaxPlayerCount();
                    PostHeartbeat(currentPlayers, maxPlayers);
                    // The reset comes after PostHeartbeat, so the beat that succeeded still reported
                    // the previous error details.
                    if (_consecutiveFailures > 0)
                    {
                        Log.Out("[PackRelay] Heartbeat recovered after " + _consecutiveFailures + " failure(s).");
                        _consecutiveFailures = 0;
                        _lastError = null;
                        _failingSince = null;
                    }
                } catch (Exception ex) {
                    // Set only on the first failure of a run, in UTC, and reported later with a
                    // literal Z suffix.
                    if (_consecutiveFailures == 0) _failingSince = DateTime.UtcNow;
                    _consecutiveFailures++;
                    _lastError = Describe(ex);
                    // Warn loudly on the first failures, then at a low rate so a down PackRelay does not flood logs.
                    if (_consecutiveFailures <= 3 || _consecutiveFailures % 10 == 0)
                        Log.Warning("[PackRelay] Heartbeat failed (" + _consecutiveFailures + "x): " + ex.Message);
                }
            }
        }

        private int ReadCurrentPlayerCount()
        {
            try {
                return ServerHost.CurrentPlayers();
            } catch (Exception ex) {
                Log.Warning("[PackRelay] Could not read current player count: " + ex.Message);
                // On error this reports 0, which the dashboard cannot tell apart from an empty
                // server.
                return 0;
            }
        }

        // Max slots configured on the server. 0 = unknown/unreadable, and the field is then left
        // out of the heartbeat.
        private int ReadMaxPlayerCount()
        {
            try {
                return ServerHost.MaxPlayers();
            } catch (Exception ex) {
                Log.Warning("[PackRelay] Could not read max player count: " + ex.Message);
                return 0;
            }
        }

        // One best-effort string diagnostic (game/UE4SS version): a reader that throws just
        // contributes nothing; the heartbeat itself must keep going.
        private static string ReadOptional(Func<string> read, string what)
        {
            try {
                var value = read == null ? null : read();
                if (value == null) return null;
                value = value.Trim();
                // Example: a 55-character version string is sent as its first 40 characters after
                // trimming.
                return value.Length > 40 ? value.Substring(0, 40) : value;
            } catch (Exception ex) {
                Log.Warning("[PackRelay] Could not read the " + what + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The JSON is built by hand and optional fields are left out when empty. Any exception
        /// here reaches SafeHeartbeat and is counted as a failure.
        /// </summary>
        private void PostHeartbeat(int currentPlayers, int maxPlayers)
        {
            var url = _config.ApiUrl.TrimEnd('/') + "/api/v1/servers/" + _config.Slug + "/heartbeat";
            var sb = new StringBuilder();
            sb.Append("{\"currentPlayers\":").Append(currentPlayers);
            // A value of 0 or less is treated as unknown and left out entirely.
            if (maxPlayers >= 1) sb.Append(",\"maxPlayers\":").Append(maxPlayers);
            var gameVersion = ReadOptional(ServerHost.GameVersion, "game version");
            if (!string.IsNullOrEmpty(gameVersion))
                sb.Append(",\"gameVersion\":\"").Append(JsonEscape(gameVersion)).Append('"');
            if (!string.IsNullOrEmpty(ServerHost.Platform))
                sb.Append(",\"platform\":\"").Append(JsonEscape(ServerHost.Platform)).Append('"');
            var ue4ss = ReadOptional(ServerHost.Ue4ssVersion, "UE4SS version");
            if (!string.IsNullOrEmpty(ue4ss))
                sb.Append(",\"loader\":{\"ue4ss\":\"").Append(JsonEscape(ue4ss)).Append("\"}");
            // What the agent believes is installed right now (so the site can show + alert a
            // drifted server): pack identity, entry count, and the updater's reconciled state.
            var snap = InstallState.Read();
            if (!string.IsNullOrEmpty(snap.InstalledPackSlug))
                sb.Append(",\"installedPackSlug\":\"").Append(JsonEscape(snap.InstalledPackSlug)).Append('"');
            if (!string.IsNullOrEmpty(snap.InstalledVersion))
                sb.Append(",\"installedVersion\":\"").Append(JsonEscape(snap.InstalledVersion)).Append('"');
            if (snap.InstalledFileCount.HasValue)
                sb.Append(",\"installedFileCount\":").Append(snap.InstalledFileCount.Value);
            if (!string.IsNullOrEmpty(snap.SyncState))
                sb.Append(",\"syncState\":\"").Append(JsonEscape(snap.SyncState)).Append('"');
            if (!string.IsNullOrEmpty(snap.InstallPolicy))
                sb.Append(",\"installPolicy\":\"").Append(JsonEscape(snap.InstallPolicy)).Append('"');
            // When detached: clear the pack identity so the dashboard no longer shows the
            // server as running an installed pack.
            if (snap.Detached)
                sb.Append(",\"installedPackSlug\":null,\"installedVersion\":null,\"installedFileCount\":null,\"syncState\":null");
            AppendMods(sb);
            if (_consecutiveFailures > 0 && !string.IsNullOrEmpty(_lastError))
            {
                sb.Append(",\"lastHeartbeatError\":\"").Append(JsonEscape(_lastError)).Append('"');
                sb.Append(",\"heartbeatFailureCount\":").Append(_consecutiveFailures);
                if (_failingSince != null)
                    sb.Append(",\"heartbeatFailingSince\":\"")
                      .Append(_failingSince.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
                      .Append('"');
            }
            sb.Append('}');
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Headers["Authorization"] = "Bearer " + _config.Token;
            // In milliseconds; it applies separately to GetRequestStream and to GetResponse.
            req.Timeout = 10000;
            req.UserAgent = ServerHost.AgentName + "/" + ServerHost.Version;

            var body = Encoding.UTF8.GetBytes(sb.ToString());
            req.ContentLength = body.Length;
            using (var reqStream = req.GetRequestStream())
                reqStream.Write(body, 0, body.Length);

            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                int code = (int)resp.StatusCode;
                // HttpWebRequest usually throws WebException for 4xx and 5xx before reaching this
                // line. Describe then reads the status from that exception's response.
                if (code >= 400) throw new Exception("HTTP " + code + " " + resp.StatusDescription);
            }
        }

        // Error descriptions sent to PackRelay must carry the HTTP status (a 401/403 means the
        // SERVER TOKEN is bad, which is different from the site being unreachable), stay bounded,
        // and free the pooled response connection of failed reads.
        private static string Describe(Exception ex)
        {
            string message;
            var we = ex as WebException;
            var resp = we != null ? we.Response as HttpWebResponse : null;
            if (resp != null) message = "HTTP " + (int)resp.StatusCode + " " + resp.StatusDescription;
            else if (we != null) message = we.Status + ": " + we.Message;
            else message = ex.Message;
            // Closing the error response returns its pooled connection; leaked responses can
            // exhaust the per-host connection limit and stall later beats.
            try { if (we != null && we.Response != null) we.Response.Close(); } catch {}
            message = (message ?? "unknown error").Trim();
            // Example: a 450-character message is cut to its first 300 characters.
            return message.Length <= MaxErrorLength ? message : message.Substring(0, MaxErrorLength);
        }

        private static void AppendMods(StringBuilder sb)
        {
            List<InstalledMod> mods;
            try {
                mods = ServerHost.InstalledMods();
            } catch (Exception ex) {
                Log.Warning("[PackRelay] Could not list the server's mods: " + ex.Message);
                return;
            }
            if (mods == null) return;
            sb.Append(",\"mods\":[");
            // Only the first 300 mods are sent, and nothing in the body marks that the list was
            // cut.
            int count = Math.Min(mods.Count, 300);
            for (int i = 0; i < count; i++)
            {
                var mod = mods[i];
                if (i > 0) sb.Append(',');
                // Folder is always written; a null folder becomes an empty string because
                // appending a null string adds nothing.
                sb.Append("{\"folder\":\"").Append(JsonEscape(Cut(mod.Folder, 120))).Append('"');
                AppendOptional(sb, "name", Cut(mod.Name, 120));
                AppendOptional(sb, "displayName", Cut(mod.DisplayName, 200));
                AppendOptional(sb, "version", Cut(mod.Version, 40));
                sb.Append('}');
            }
            sb.Append(']');
        }

        private static void AppendOptional(StringBuilder sb, string key, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            sb.Append(",\"").Append(key).Append("\":\"").Append(JsonEscape(value)).Append('"');
        }

        // Null-safe, trimmed, length-bounded string for heartbeat fields.
        private static string Cut(string s, int max)
        {
            if (s == null) return null;
            s = s.Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        internal static string JsonEscape(string s)
        {
            // Null or empty input is returned unchanged; appending a null result adds nothing.
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
