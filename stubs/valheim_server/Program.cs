// Stand-in for the Valheim dedicated server, which can't be had here. It does the host's part and
// no more: run in a game folder (its working directory) as ./valheim_server [-players N], it sets
// Paths.BepInExRootPath to <game>/BepInEx, brings up ZNet with N players, loads each plugin DLL
// under BepInEx/plugins/, creates each [BepInPlugin] type in it and calls its Awake as Unity
// would, runs until Ctrl+C or SIGTERM, then calls OnDestroy.
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;

int at = Array.IndexOf(args, "-players");
new ZNet(at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 0);
Paths.BepInExRootPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
Console.WriteLine("Valheim server stand-in: " + Paths.BepInExRootPath + ", " + ZNet.instance.GetNrOfPlayers() + " player(s)");

var plugins = new List<BaseUnityPlugin>();
string pluginDir = Path.Combine(Paths.BepInExRootPath, "plugins");
string[] dlls = Directory.Exists(pluginDir) ? Directory.GetFiles(pluginDir, "*.dll", SearchOption.AllDirectories) : [];
foreach (string dll in dlls)
{
    Assembly assembly;
    // A mod's DLL that is no .NET assembly is skipped, as BepInEx does.
    try { assembly = Assembly.LoadFrom(dll); }
    catch (BadImageFormatException) { continue; }
    foreach (Type type in assembly.GetTypes())
    {
        if (!type.IsSubclassOf(typeof(BaseUnityPlugin)) || type.GetCustomAttribute<BepInPlugin>() == null) continue;
        var plugin = (BaseUnityPlugin)Activator.CreateInstance(type)!;
        plugins.Add(plugin);
        Call(plugin, "Awake");
    }
}

var stop = new ManualResetEventSlim();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
stop.Wait();
foreach (var plugin in plugins) Call(plugin, "OnDestroy");
Console.WriteLine("Valheim server stand-in: stopped");

// Unity calls a plugin's Awake and OnDestroy whatever their access.
static void Call(object plugin, string method)
{
    plugin.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
}
