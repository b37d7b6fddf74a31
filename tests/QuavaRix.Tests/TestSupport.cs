using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// The core keeps static state (ServerHost, InstallState, Log.Sink), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavaRix.Tests;

// Collects what the core logs while a test runs, and gives it a fresh temp folder.
sealed class LogCapture : ILogSink, IDisposable
{
    public readonly List<string> Lines = new();
    public readonly string Dir = Directory.CreateTempSubdirectory("quavarix-").FullName;

    public LogCapture() { Log.Sink = this; }

    public void Out(string message) { lock (Lines) Lines.Add(message); }
    public void Warning(string message) { lock (Lines) Lines.Add("WARN " + message); }
    public void Error(string message) { lock (Lines) Lines.Add("ERROR " + message); }

    public int Count(string part) { lock (Lines) return Lines.FindAll(l => l.Contains(part)).Count; }
    public bool Has(string part) => Count(part) > 0;

    public string Write(string relPath, string text)
    {
        string path = Path.Combine(Dir, relPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        Log.Sink = null;
        try { Directory.Delete(Dir, true); } catch { }
    }
}
