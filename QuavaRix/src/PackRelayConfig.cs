using System;
using System.Collections.Generic;
using System.IO;

namespace QuavaRix
{
    // Reads packrelay-config.json from the game's data dir. Schema:
    //   apiUrl: string (default https://modcloud.example)
    //   slug: string (server slug)
    //   token: string (Bearer token — mint one at modcloud.example/account/tokens)
    //   intervalSeconds: number (default 300, minimum 60)
    //   syncIntervalSeconds: number (default 300, minimum 60)
    //   install: bool (default false — observe-only)
    //   installPolicy: string ("auto" | "pinned" | "manual" — default "auto")
    //   pinnedVersion: string (required when installPolicy="pinned")
    //   dryRun: bool (default false)
    //   restartAfterInstallSec: int (default 0 — restart the server this many
    //     seconds after a manifest sync actually installs files; capped at 1800.
    //     0 = log that a restart is required, don't restart.)
    //   cacheStrategy: string ("auto" | "hardlink" | "copy" — default "auto")
    // Load returns null on missing/unparseable file (caller logs + disables heartbeats).
    public class PackRelayConfig
    {
        public string ApiUrl { get; set; }
        public string Slug { get; set; }
        public string Token { get; set; }
        public int IntervalSeconds { get; set; }
        public int SyncIntervalSeconds { get; set; }
        public bool Install { get; set; }
        public string InstallPolicy { get; set; }
        public string PinnedVersion { get; set; }
        public bool DryRun { get; set; }
        public int RestartAfterInstallSec { get; set; }
        // auto | hardlink | copy (default auto).
        public string CacheStrategy { get; set; }

        /// <summary>
        /// Any exception, including a missing file or bad JSON, is logged and yields null. A
        /// missing or placeholder slug or token also yields null.
        /// </summary>
        public static PackRelayConfig Load(string path)
        {
            try
            {
                string json = File.ReadAllText(path);
                // The flat map holds every value as a string, so numbers and booleans are parsed
                // from text below.
                Dictionary<string, string> map = JsonParser.ParseObject(json);
                string url, slug, token;
                // apiUrl falls back to the default when it is absent or empty. slug and token
                // default to "", so the required checks below catch them.
                PackRelayConfig cfg = new PackRelayConfig {
                    ApiUrl = map.TryGetValue("apiUrl", out url) && !string.IsNullOrEmpty(url) ? url : "https://modcloud.example",
                    Slug = map.TryGetValue("slug", out slug) ? slug : "",
                    Token = map.TryGetValue("token", out token) ? token : "",
                    IntervalSeconds = 300,
                    SyncIntervalSeconds = 300,
                    Install = false,
                    InstallPolicy = "auto",
                    PinnedVersion = "",
                    DryRun = false,
                    RestartAfterInstallSec = 0,
                    CacheStrategy = "auto",
                };
                string intervalStr;
                int intervalVal;
                // Zero, negatives and non-numbers keep the 300 default. Positive values are raised
                // to at least 60, so 30 becomes 60.
                if (map.TryGetValue("intervalSeconds", out intervalStr) && int.TryParse(intervalStr, out intervalVal) && intervalVal > 0)
                    cfg.IntervalSeconds = Math.Max(60, intervalVal);
                string syncStr;
                int syncVal;
                if (map.TryGetValue("syncIntervalSeconds", out syncStr) && int.TryParse(syncStr, out syncVal) && syncVal > 0)
                    cfg.SyncIntervalSeconds = Math.Max(60, syncVal);
                string instStr;
                if (map.TryGetValue("install", out instStr))
                    cfg.Install = string.Equals(instStr, "true", StringComparison.OrdinalIgnoreCase);
                string policyStr, pinnedStr;
                if (map.TryGetValue("installPolicy", out policyStr) && !string.IsNullOrEmpty(policyStr))
                {
                    // Whitelist the three known policies. Normalize to lowercase + validate,
                    // and log a warning on an operator typo (e.g. "automatic") instead of
                    // silently keeping the default.
                    string normalized = policyStr.ToLowerInvariant();
                    if (normalized == "auto" || normalized == "pinned" || normalized == "manual")
                        cfg.InstallPolicy = normalized;
                    else
                        Log.Warning("[PackRelay] Unknown installPolicy '" + policyStr + "', falling back to 'auto'. Expected one of: auto, pinned, manual.");
                }
                if (map.TryGetValue("pinnedVersion", out pinnedStr) && !string.IsNullOrEmpty(pinnedStr))
                    cfg.PinnedVersion = pinnedStr;
                string dryStr;
                if (map.TryGetValue("dryRun", out dryStr))
                    cfg.DryRun = string.Equals(dryStr, "true", StringComparison.OrdinalIgnoreCase);
                string restartStr;
                int restartVal;
                // Negative or non-numeric values keep 0. Large values are capped, so 5000 becomes
                // 1800.
                if (map.TryGetValue("restartAfterInstallSec", out restartStr) && int.TryParse(restartStr, out restartVal) && restartVal >= 0)
                    cfg.RestartAfterInstallSec = Math.Min(1800, restartVal);
                string cacheStr;
                if (map.TryGetValue("cacheStrategy", out cacheStr) && !string.IsNullOrEmpty(cacheStr))
                {
                    string normalized = cacheStr.ToLowerInvariant();
                    if (normalized == "auto" || normalized == "hardlink" || normalized == "copy") cfg.CacheStrategy = normalized;
                    else Log.Warning("[PackRelay] Unknown cacheStrategy '" + cacheStr + "', falling back to 'auto'. Expected one of: auto, hardlink, copy.");
                }
                // pinned without a version is operator error; fall back to "manual" so
                // nothing gets installed until a version is set. Logged so the operator notices.
                if (cfg.InstallPolicy == "pinned" && string.IsNullOrEmpty(cfg.PinnedVersion))
                {
                    // This check runs after both installPolicy and pinnedVersion are read, so
                    // their order in the file does not matter.
                    Log.Warning("[PackRelay] installPolicy=pinned but pinnedVersion is empty. Treating as manual (no installs) until a version is set.");
                    cfg.InstallPolicy = "manual";
                }
                // The required fields are checked after all options, so warnings about bad options
                // can appear before the config is rejected.
                if (string.IsNullOrEmpty(cfg.Slug))
                {
                    Log.Error("[PackRelay] Config missing required 'slug'. Heartbeats disabled.");
                    return null;
                }
                if (string.IsNullOrEmpty(cfg.Token))
                {
                    Log.Error("[PackRelay] Config missing required 'token'. Heartbeats disabled.");
                    return null;
                }
                // Catch the .example template marker (`your-...` / `pr_replace-this-...`) — once
                // the operator copies the example to packrelay-config.json without populating it,
                // we'd happily POST to /servers/your-server-slug and log 401s every 5min forever.
                if (cfg.Slug == "your-server-slug" || cfg.Token == "pr_replace-this-with-your-api-token")
                {
                    Log.Error("[PackRelay] ⚠ Config still contains PLACEHOLDER values from the .example template. Edit " + path + " with your real slug + API token from https://modcloud.example/account/servers (the slug appears under 'My Servers'; mint a token at /account/tokens). Heartbeats disabled until edited.");
                    return null;
                }
                return cfg;
            }
            catch (Exception e)
            {
                Log.Error("[PackRelay] Failed to load config from " + path + ": " + e.Message);
                return null;
            }
        }
    }
}
