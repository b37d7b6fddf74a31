using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace QuavaRix
{
    /// <summary>
    /// Periodically POSTs player counts, install state and the current failure streak to the
    /// server-agent API.
    /// </summary>
    public class HeartbeatService
    {
        private readonly PackRelayConfig _config;
        private Timer _timer;

        // Consecutive-failure streak and the failure detail, sent along with the next heartbeat so the
        // API can distinguish "connected" from "connected-but-failing" (it can't read our logs).
        // Reset to 0 by the next success.
        private int _consecutiveFailures;
        private string _lastError;
        // When the current failure streak began (first failure after a success). Surfaced to the API as
        // heartbeatFailingSince so the failure streak isn't a bare count with no "since when".
        // Null = not currently failing.
        private DateTime? _failingSince;
        /// <summary>
        /// Cap in chars for lastHeartbeatError, applied in Describe.
        /// </summary>
        private const int MaxErrorLength = 300;
        // One beat at a time: a TriggerOnce call and a timer tick share the failure state.
        private readonly object _beatLock = new object();

        public HeartbeatService(PackRelayConfig config)
        {
            _config = config;
            try
            {
                // This is a process-wide setting that enables TLS 1.1/1.2 for every request. The
                // failure is ignored where the runtime rejects these values.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }
        }

        public void Start()
        {
            // The first tick fires 10 s after Start, then every IntervalSeconds.
            _timer = new Timer(
                _ => SafeHeartbeat(),
                null,
                TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(_config.IntervalSeconds));
        }

        // Fires one heartbeat immediately instead of waiting for the next timer tick, so the API
        // sees a new install state within seconds instead of up to a full heartbeat interval.
        public void TriggerOnce()
        {
            // Runs on the caller's thread. All failures are absorbed by SafeHeartbeat.
            SafeHeartbeat();
        }

        public void Stop()
        {
            // Dispose does not wait for a callback already running, so one heartbeat may still
            // finish after Stop.
            try { if (_timer != null) _timer.Dispose(); } catch { }
            _timer = null;
        }

        private void SafeHeartbeat()
        {
            lock (_beatLock)
            {
                try
                {
                    int current = ReadCurrentPlayerCount();
                    int max = ReadMaxPlayerCount();
                    PostHeartbeat(current, max);

                    // Logged before the reset so the message can report the length of the ended
                    // streak.
                    if (_consecutiveFailures > 0)
                    {
                        Log.Out(string.Format("[PackRelay] Heartbeat recovered after {0} failure(s).", _consecutiveFailures));
                    }
                    _consecutiveFailures = 0;
                    _lastError = null;
                    _failingSince = null;
                }
                catch (Exception ex)
                {
                    // Only the first failure of a streak stamps the start time; later failures keep
                    // it.
                    if (_consecutiveFailures == 0) _failingSince = DateTime.UtcNow;
                    _consecutiveFailures++;
                    _lastError = Describe(ex);
                    // First few failures get logged so operators see them; later ones are quiet
                    // to avoid filling logs forever during a sustained outage. The concrete
                    // cause does reach the API via the heartbeat body (lastHeartbeatError).
                    if (_consecutiveFailures <= 3 || _consecutiveFailures % 10 == 0)
                    {
                        Log.Warning(string.Format(
                            "[PackRelay] Heartbeat failed ({0}x): {1}",
                            _consecutiveFailures, ex.Message));
                    }
                }
            }
        }

        private int ReadCurrentPlayerCount()
        {
            try
            {
                return ServerHost.CurrentPlayers();
            }
            catch (Exception ex)
            {
                Log.Warning("[PackRelay] Could not read current player count: " + ex.Message);
                // On error 0 is reported, but the heartbeat is still sent and is not counted as a
                // failure.
                return 0;
            }
        }

        private int ReadMaxPlayerCount()
        {
            try
            {
                return ServerHost.MaxPlayers();
            }
            catch (Exception ex)
            {
                Log.Warning("[PackRelay] Could not read max player count: " + ex.Message);
                return 0;
            }
        }

        private void PostHeartbeat(int current, int max)
        {
            // ApiUrl must point at the server-agent API. A misconfigured ApiUrl surfaces as a
            // failed request, which SafeHeartbeat logs ("[PackRelay] Heartbeat failed ...").
            string url = _config.ApiUrl.TrimEnd('/') + "/api/v1/servers/" + _config.Slug + "/heartbeat";

            // Small JSON body; avoids dragging in a JSON library just for this.
            StringBuilder body = new StringBuilder();
            body.Append("{\"currentPlayers\":").Append(current);
            body.Append(",\"maxPlayers\":").Append(max);

            InstallState.Snapshot local = InstallState.Read();
            if (!string.IsNullOrEmpty(local.InstalledPackSlug))
                body.Append(",\"installedPackSlug\":\"").Append(JsonEscape(local.InstalledPackSlug)).Append('"');
            if (!string.IsNullOrEmpty(local.InstalledVersion))
                body.Append(",\"installedVersion\":\"").Append(JsonEscape(local.InstalledVersion)).Append('"');
            if (local.InstalledFileCount.HasValue)
                body.Append(",\"installedFileCount\":").Append(local.InstalledFileCount.Value);
            // Surface the agent's view of the sync state to the API, piggy-backing on the
            // existing heartbeat round-trip.
            if (!string.IsNullOrEmpty(local.SyncState))
                body.Append(",\"syncState\":\"").Append(JsonEscape(local.SyncState)).Append('"');
            if (!string.IsNullOrEmpty(local.InstallPolicy))
                body.Append(",\"installPolicy\":\"").Append(JsonEscape(local.InstallPolicy)).Append('"');
            // Current heartbeat failure streak (omitted entirely when healthy). Lets the API
            // distinguish "connected" from "connected-but-failing" — it can't see our logs.
            if (_consecutiveFailures > 0 && !string.IsNullOrEmpty(_lastError))
            {
                body.Append(",\"lastHeartbeatError\":\"").Append(JsonEscape(_lastError)).Append('"');
                body.Append(",\"heartbeatFailureCount\":").Append(_consecutiveFailures);
                if (_failingSince.HasValue)
                    body.Append(",\"heartbeatFailingSince\":\"")
                        .Append(_failingSince.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
                        .Append('"');
            }
            body.Append('}');

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers["Authorization"] = "Bearer " + _config.Token;
            // 10000 ms, which bounds the request stream and response waits.
            request.Timeout = 10000;
            request.UserAgent = ServerHost.AgentName + "/" + ServerHost.Version;

            byte[] payload = Encoding.UTF8.GetBytes(body.ToString());
            // Byte count, not char count: non-ASCII characters take several UTF-8 bytes.
            request.ContentLength = payload.Length;
            using (Stream s = request.GetRequestStream())
            {
                s.Write(payload, 0, payload.Length);
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // Treat any 4xx/5xx as a failure (the SafeHeartbeat catch-block logs).
                int code = (int)response.StatusCode;
                // GetResponse normally throws WebException for error statuses already. This check
                // covers any status it returns.
                if (code >= 400)
                {
                    throw new Exception("HTTP " + code + " " + response.StatusDescription);
                }
            }
        }

        // Reduce an exception to its concrete cause for the API. For a WebException against a
        // responding host (e.g. the API returned 500), surface the HTTP status + reason so the
        // failure can be attributed (a server-side failure vs. the agent itself).
        private static string Describe(Exception ex)
        {
            string text;
            WebException web = ex as WebException;
            if (web != null)
            {
                // A response is present when the host answered with an error status.
                HttpWebResponse httpResponse = web.Response as HttpWebResponse;
                if (httpResponse != null)
                {
                    text = "HTTP " + ((int)httpResponse.StatusCode) + " " + httpResponse.StatusDescription;
                }
                else
                {
                    text = web.Status + ": " + web.Message;
                }
            }
            else
            {
                text = ex.Message;
            }

            // Release the response body if we have one we won't read, then bound the length so a verbose
            // message can't bloat the heartbeat.
            if (web != null && web.Response != null)
            {
                // Closing releases the connection held by an unread error response.
                try { web.Response.Close(); } catch { }
            }

            text = (text ?? "unknown error").Trim();
            // For example, a 450-char message is cut to its first 300 chars.
            return text.Length <= MaxErrorLength ? text : text.Substring(0, MaxErrorLength);
        }

        private static string JsonEscape(string s)
        {
            // null and empty are returned unchanged; callers here only pass non-empty values.
            if (string.IsNullOrEmpty(s)) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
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
