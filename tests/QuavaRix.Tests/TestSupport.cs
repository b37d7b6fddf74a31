using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using PackRelayApi;
using Xunit;

// The core keeps static state (ServerHost, InstallState, Log.Sink), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavaRix.Tests;

// Resets the core's static state, collects what it logs, and gives the test a temp folder and,
// on request, the PackRelay API stand-in serving a pack from that folder.
sealed class Sandbox : ILogSink, IDisposable
{
    public readonly List<string> Lines = new();
    public readonly string Dir = Directory.CreateTempSubdirectory("quavarix-").FullName;
    public ApiServer? Server;

    public Sandbox()
    {
        Log.Sink = this;
        ServerHost.Game = "7d2d";
        ServerHost.OwnModFolder = null;
        ServerHost.UnmanagedScanDir = "";
        ServerHost.WorkDir = null;
        ServerHost.OwnsPackRoot = false;
        ServerHost.ScheduleRestart = null;
        ServerHost.CurrentPlayers = () => 0;
        ServerHost.MaxPlayers = () => 0;
        ServerHost.InstalledMods = () => null!;
        InstallState.StatusFilePath = Write("status.json", "{}");
        InstallState.LoadStatusFile();
    }

    public void Out(string message) { lock (Lines) Lines.Add(message); }
    public void Warning(string message) { lock (Lines) Lines.Add("WARN " + message); }
    public void Error(string message) { lock (Lines) Lines.Add("ERROR " + message); }

    public int Count(string part) { lock (Lines) return Lines.FindAll(l => l.Contains(part)).Count; }
    public bool Has(string part) => Count(part) > 0;

    public string Path(string relPath) => System.IO.Path.Combine(Dir, relPath);

    public string Write(string relPath, string text)
    {
        string path = Path(relPath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public string Read(string relPath) => File.ReadAllText(Path(relPath));

    // The pack "mypack": 2.0 keeps a.dll, changes b.txt and adds c.txt with a.dll's bytes; 3.0
    // adds Added.txt and turns the folder Mods/A into a file.
    public void WritePack()
    {
        Write("pack/mypack/1.0/Mods/A/a.dll", "a1");
        Write("pack/mypack/1.0/Mods/B/b.txt", "b1");
        Write("pack/mypack/2.0/Mods/A/a.dll", "a1");
        Write("pack/mypack/2.0/Mods/B/b.txt", "b2");
        Write("pack/mypack/2.0/Mods/C/c.txt", "a1");
        Write("pack/mypack/3.0/Added.txt", "n3");
        Write("pack/mypack/3.0/Mods/A", "A3");
        Write("pack/mypack/3.0/Mods/B/b.txt", "b2");
        Write("pack/mypack/3.0/Mods/C/c.txt", "a1");
    }

    // Starts (or restarts) the API stand-in for slug "srv", token "tok".
    public ApiServer Api(string? pack = "pack/mypack", string game = "7d2d", string? active = "1.0", bool revoked = false)
    {
        Server?.Dispose();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new ApiServer(port, "srv", "tok", game, pack == null ? null : Path(pack), active, revoked);
        return Server;
    }

    // A config pointing at the running stand-in, with the given extra JSON members.
    public PackRelayConfig Config(string extra = "")
    {
        return PackRelayConfig.Load(Write("packrelay-config.json",
            "{\"apiUrl\":\"" + Server!.Url + "\",\"slug\":\"srv\",\"token\":\"tok\"" + extra + "}"))!;
    }

    // One manifest sync pass into the pack root "server" (or another).
    public void Sync(string extra, string root = "server")
    {
        new ManifestSync(Config(extra), Path(root)).TriggerOnce();
    }

    public void Dispose()
    {
        Server?.Dispose();
        Log.Sink = null;
        try { Directory.Delete(Dir, true); } catch { }
    }
}
