/*
 * Builds a game folder by copying the server program's build output, found relative to the test
 * binaries, and then starts that program as a child process several times. Run through dotnet on
 * its dll it stays idle, the first start through the native launcher creates the config, and a
 * second start warns about placeholder values. With a config pointing at an in-process ApiServer
 * it installs the pack, sends heartbeats and reports a stray folder. A restart then checks that
 * the persisted install state reaches the first heartbeat.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace QuavaRix.Tests;

// The plugin as operators run it: the server stand-in started in a copy of its game folder.
public class ValheimServerTests
{
    [Fact]
    public void ServerStandIn_RunsThePluginLikeTheDedicatedServer()
    {
        using var box = new Sandbox();
        // tests/QuavaRix.Tests/bin/<Configuration>/net10.0/ -> stubs/valheim_server/bin/<Configuration>/net10.0/
        string testBin = AppContext.BaseDirectory.TrimEnd('/');
        // The configuration folder name is the parent of the target framework folder, so the
        // server build with the same configuration is copied.
        string configuration = Path.GetFileName(Path.GetDirectoryName(testBin))!;
        string build = Path.GetFullPath(Path.Combine(testBin, "../../../../../stubs/valheim_server/bin", configuration, "net10.0"));
        string game = box.Path("game");
        foreach (string file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(game, Path.GetRelativePath(build, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        string config = Path.Combine(game, "BepInEx/plugins/QuavaRixValheim/packrelay-config.json");
        // The copied config is deleted so that the first real start takes the new-install path and
        // writes it again.
        File.Delete(config);

        // Each server is disposed, which interrupts it and waits for exit, before the next one
        // starts in the same folder.
        using (var idle = new Server(game, "dotnet", "valheim_server.dll"))
            idle.WaitFor("[Info   :PackRelay Server Tools] [PackRelay] Not a dedicated server; staying idle.");
        using (var first = new Server(game, Path.Combine(game, "valheim_server")))
            first.WaitFor("[PackRelay] NEW INSTALL - created " + config);
        using (var again = new Server(game, Path.Combine(game, "valheim_server")))
            again.WaitFor("[PackRelay] ⚠ Config still contains PLACEHOLDER values");

        box.Write("pack/coolpack/1.0/plugins/Cool/cool.dll", "cool");
        Directory.CreateDirectory(Path.Combine(game, "BepInEx/plugins/Stray"));
        // With active left null the ApiServer serves its last version folder, here the only one,
        // 1.0, for the game id valheim.
        var api = box.Api(pack: "pack/coolpack", game: "valheim", active: null);
        // The config is rewritten with the ApiServer's URL, slug and token, so heartbeats are
        // accepted and install is enabled.
        File.WriteAllText(config, "{\"apiUrl\":\"" + api.Url + "\",\"slug\":\"srv\",\"token\":\"tok\",\"install\":true}");
        using (var server = new Server(game, Path.Combine(game, "valheim_server"), "-players 4"))
        {
            server.WaitFor("Install: coolpack v1.0 — installed 1 file(s)");
            // This first beat carries only the player counts, 4 from the -players argument and 10
            // as the maximum, because no install has happened yet.
            Assert.Equal("{\"currentPlayers\":4,\"maxPlayers\":10}", api.Heartbeats.Single());
            server.WaitFor("[PackRelay] 1 mod folder(s) under BepInEx/plugins/ aren't part of coolpack v1.0: Stray.");
            Assert.Equal("cool", File.ReadAllText(Path.Combine(game, "BepInEx/plugins/Cool/cool.dll")));
            Assert.Contains("\"syncState\":\"in_sync\"", File.ReadAllText(Path.Combine(game, "BepInEx/plugins/QuavaRixValheim/packrelay-status.json")));
            // Exit code 0 means the server stopped on its own after the signal instead of being
            // killed.
            Assert.Equal(0, server.Interrupt());
            server.WaitFor("Valheim server stand-in: stopped");
        }

        // After a restart the first heartbeat already reports the persisted install state.
        using (var restarted = new Server(game, Path.Combine(game, "valheim_server"), "-players 2"))
        {
            restarted.WaitFor("Reading player counts from ZNet.");
            // That line is printed while the beat is built, before it reaches the API stand-in.
            SpinWait.SpinUntil(() => { lock (api.Heartbeats) return api.Heartbeats.Count > 1; }, TimeSpan.FromSeconds(60));
            // The second beat now has the install fields right after the player counts, read back
            // from the status file written before the restart.
            Assert.StartsWith("{\"currentPlayers\":2,\"maxPlayers\":10,\"installedPackSlug\":\"coolpack\",\"installedVersion\":\"1.0\"", api.Heartbeats[1]);
        }
    }

    // A started server stand-in and the lines it prints; disposing it stops it with Ctrl+C.
    sealed class Server : IDisposable
    {
        readonly Process _process;
        readonly List<string> _lines = new();

        public Server(string game, string program, string arguments = "")
        {
            var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = game, RedirectStandardOutput = true };
            // The test's own PACKRELAY_PACK_ROOT, if set, is not passed on to the server process.
            start.Environment.Remove("PACKRELAY_PACK_ROOT");
            _process = Process.Start(start)!;
            // Lines are collected under a lock because OutputDataReceived fires on another thread
            // while WaitFor reads the list.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        // The first heartbeat comes 10 s after start, the first sync 30 s after.
        public void WaitFor(string part)
        {
            // Polls the collected lines every 100 ms for up to 60 s and, on timeout, fails with
            // every line seen so far.
            var until = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < until)
            {
                lock (_lines) if (_lines.Any(l => l.Contains(part))) return;
                Thread.Sleep(100);
            }
            lock (_lines) Assert.Fail("no line with '" + part + "' in:\n" + string.Join("\n", _lines));
        }

        public int Interrupt()
        {
            // kill -INT sends the signal Ctrl+C sends, so the server runs its shutdown path; if it
            // hasn't exited within 10 s it is killed, and the final untimed WaitForExit lets the
            // redirected output drain before ExitCode is read.
            if (!_process.HasExited) Process.Start("kill", "-INT " + _process.Id).WaitForExit();
            if (!_process.WaitForExit(10000)) _process.Kill();
            _process.WaitForExit();
            return _process.ExitCode;
        }

        /// <summary>
        /// Disposing interrupts as well, so a failing WaitFor still stops the process; on a process
        /// that has already exited, Interrupt only reads the exit code.
        /// </summary>
        public void Dispose() { Interrupt(); }
    }
}
