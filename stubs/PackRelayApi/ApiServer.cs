// Stand-in for the PackRelay cloud API, which can't be had here. It serves only what the QuavaRix
// core calls, on 127.0.0.1: the server's manifests (one per version folder of the pack, signed at
// start with an Ed25519 key pair made at start), that key, file bytes by sha256 (read from disk at
// each request) and heartbeats. Used by `dotnet run` (Program.cs) and in-process by the tests.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using QuavaRix;

namespace PackRelayApi;

public sealed class ApiServer : IDisposable
{
    public readonly string Url;
    // Served manifest bodies by version; Publish fills it.
    public readonly Dictionary<string, string> Manifests = new();
    // Bodies of the accepted heartbeats, and one line per request.
    public readonly List<string> Heartbeats = new();
    public readonly List<string> Requests = new();

    readonly string _slug, _token, _game, _keyId;
    readonly string? _active, _noManifestReason;
    readonly bool _revoked;
    readonly Ed25519PrivateKeyParameters _key = new(new SecureRandom());
    readonly Dictionary<string, string> _files = new(); // sha256 -> path on disk
    readonly HttpListener _listener = new();

    public ApiServer(int port, string slug, string token, string game, string? packDir = null, string? active = null, bool revoked = false)
    {
        _slug = slug;
        _token = token;
        _game = game;
        _revoked = revoked;
        _keyId = "key-" + Convert.ToHexString(_key.GeneratePublicKey().GetEncoded(), 0, 4).ToLowerInvariant();
        if (packDir == null)
        {
            _noManifestReason = "no_pack_attached";
        }
        else
        {
            string[] versions = Directory.GetDirectories(packDir).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray()!;
            string packName = Path.GetFileName(Path.GetFullPath(packDir).TrimEnd('/'));
            foreach (string version in versions)
                Publish(version, PackManifest(packName, version, Path.Combine(packDir, version)));
            if (versions.Length == 0) _noManifestReason = "no_published_version";
            _active = active ?? versions.LastOrDefault();
        }
        Url = "http://127.0.0.1:" + port + "/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(Serve);
    }

    // The manifest of one version folder, without its signature.
    JsonTree PackManifest(string packName, string version, string dir)
    {
        var files = new List<JsonTree>();
        foreach (string path in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            string sha;
            using (FileStream fs = File.OpenRead(path)) sha = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            _files[sha] = path;
            files.Add(JsonTree.Object(new Dictionary<string, JsonTree> {
                ["path"] = JsonTree.String(Path.GetRelativePath(dir, path).Replace('\\', '/')),
                ["sha256"] = JsonTree.String(sha),
                ["size"] = JsonTree.Number(new FileInfo(path).Length),
            }));
        }
        return JsonTree.Object(new Dictionary<string, JsonTree> {
            ["name"] = JsonTree.String(packName),
            ["version"] = JsonTree.String(version),
            ["game"] = JsonTree.String(_game),
            ["files"] = JsonTree.Array(files),
        });
    }

    // Signs CanonicalJson.Encode(manifest) and serves the manifest with its signature as that version.
    public string Publish(string version, JsonTree manifest)
    {
        byte[] message = CanonicalJson.Encode(manifest);
        var signer = new Ed25519Signer();
        signer.Init(true, _key);
        signer.BlockUpdate(message, 0, message.Length);
        var fields = new Dictionary<string, JsonTree>(manifest.AsObject()) {
            ["signature"] = JsonTree.Object(new Dictionary<string, JsonTree> {
                ["publicKeyId"] = JsonTree.String(_keyId),
                ["value"] = JsonTree.String(Convert.ToHexString(signer.GenerateSignature()).ToLowerInvariant()),
            }),
        };
        string body = Encoding.UTF8.GetString(CanonicalJson.Encode(JsonTree.Object(fields)));
        lock (Manifests) Manifests[version] = body;
        return body;
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Handle(ctx); }
            catch (Exception e) { Reply(ctx, 500, e.Message); }
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        string[] seg = ctx.Request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        string route = string.Join("/", seg.Take(3));
        bool get = ctx.Request.HttpMethod == "GET";
        if (get && route == "api/v1/servers" && seg.Length >= 5 && seg[4] == "manifest" && seg.Length <= 6)
        {
            string? version = seg.Length == 6 ? seg[5] : _active;
            string? body = null;
            if (seg[3] == _slug && _noManifestReason != null)
                Reply(ctx, 404, "{\"reason\":\"" + _noManifestReason + "\"}");
            else if (seg[3] == _slug && version != null && Manifests.TryGetValue(version, out body))
                Reply(ctx, 200, body);
            else
                Reply(ctx, 404, "");
        }
        else if (get && route == "api/v1/keys" && seg.Length == 4 && seg[3] == _keyId)
        {
            string revokedAt = _revoked ? "\"" + DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "\"" : "null";
            Reply(ctx, 200, "{\"publicKey\":\"" + Convert.ToBase64String(_key.GeneratePublicKey().GetEncoded()) + "\",\"revokedAt\":" + revokedAt + "}");
        }
        else if (get && route == "api/v1/files" && seg.Length == 4 && _files.TryGetValue(seg[3], out string? path))
        {
            Reply(ctx, 200, File.ReadAllBytes(path));
        }
        else if (ctx.Request.HttpMethod == "POST" && route == "api/v1/servers" && seg.Length == 5 && seg[3] == _slug && seg[4] == "heartbeat")
        {
            if (ctx.Request.Headers["Authorization"] != "Bearer " + _token) { Reply(ctx, 401, ""); return; }
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            Console.WriteLine("heartbeat " + body.Replace("\n", " ").Replace("\r", " "));
            lock (Heartbeats) Heartbeats.Add(body);
            Reply(ctx, 204, Array.Empty<byte>());
        }
        else
        {
            Reply(ctx, 404, "");
        }
    }

    void Reply(HttpListenerContext ctx, int status, string json)
    {
        ctx.Response.ContentType = "application/json";
        Reply(ctx, status, Encoding.UTF8.GetBytes(json));
    }

    void Reply(HttpListenerContext ctx, int status, byte[] body)
    {
        string line = ctx.Request.HttpMethod + " " + ctx.Request.Url!.PathAndQuery + " -> " + status;
        Console.WriteLine(line);
        lock (Requests) Requests.Add(line);
        ctx.Response.StatusCode = status;
        if (status != 204)
        {
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }
        ctx.Response.Close();
    }

    public void Dispose() { _listener.Close(); }
}
