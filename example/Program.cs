// Example host: does the game's part only. It points BepInEx's folders at a config folder (first
// argument, or a temp folder), creates the plug-in on a GameObject as the loader would, and steps
// frames so that Awake, Start and Update run, printing what the mod logs.
using System;
using System.IO;
using BepInEx;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        string dir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "knotlog-example");
        Paths.ConfigPath = Path.Combine(dir, "config");
        Paths.PluginPath = Path.Combine(dir, "plugins");
        Directory.CreateDirectory(Paths.ConfigPath);
        BepInEx.Logging.Logger.Logged += (level, source, text) => Console.WriteLine("[" + level + ":" + source + "] " + text);

        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        var host = new GameObject("BepInEx_Manager");
        // The loader announces each plug-in by its BepInPlugin attribute before creating it.
        Console.WriteLine("Loading [" + KnotLog.KnotLogPlugin.PluginName + " " + KnotLog.KnotLogPlugin.PluginVersion + "]");
        host.AddComponent<KnotLog.KnotLogPlugin>();
        for (int i = 0; i < 10; i++) EngineLoop.Step(1f / 30f);
        return 0;
    }
}
