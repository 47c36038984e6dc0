// Example host: does the game's part only. It points BepInEx's folders at a config folder (first
// argument, or a temp folder), creates the game's managers and the plug-in on a GameObject as the
// loader would, puts the local player at the stern of a ship under way with the chip log and the
// patent log in the inventory, and steps frames of 1/30 s. Later arguments are "frame:action":
// a button name (KnotLog_Heave, KnotLog_Count, KnotLog_Glass) pressed at that frame, or speed=N
// (ship speed in m/s), save, logout, die, drop (the items leave the inventory). Options: --frames=N
// (default 1500), --speed=N (default 4), --lang=German. With KNOTLOG_SELFTEST set the game's menu
// starts instead, and the self test runs as it does in the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

internal static class Program
{
    private const float Frame = 1f / 30f;

    private static int Main(string[] args)
    {
        string dir = args.Length > 0 && !args[0].Contains(":") && !args[0].StartsWith("--") ? args[0] : Path.Combine(Path.GetTempPath(), "knotlog-example");
        string Option(string name, string fallback) => args.Where(a => a.StartsWith("--" + name + "=")).Select(a => a.Substring(name.Length + 3)).DefaultIfEmpty(fallback).Last();
        int frames = int.Parse(Option("frames", "1500"));
        float speed = float.Parse(Option("speed", "4"), System.Globalization.CultureInfo.InvariantCulture);
        var actions = args.Where(a => a.Contains(":") && char.IsDigit(a[0]))
            .Select(a => (frame: int.Parse(a.Substring(0, a.IndexOf(':'))), what: a.Substring(a.IndexOf(':') + 1))).ToList();

        Paths.ConfigPath = Path.Combine(dir, "config");
        Paths.PluginPath = Path.Combine(dir, "plugins");
        Directory.CreateDirectory(Paths.ConfigPath);
        // The mod as installed: its Assets folder beside the DLL in plugins/KnotLog.
        string installed = Path.Combine(Paths.PluginPath, KnotLog.KnotLogPlugin.PluginName, "Assets");
        Directory.CreateDirectory(installed);
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Assets")))
            File.Copy(file, Path.Combine(installed, Path.GetFileName(file)), true);
        BepInEx.Logging.Logger.Logged += (level, source, text) => Console.WriteLine("[" + level + ":" + source + "] " + text);
        MessageHud.Shown += (type, text) => Console.WriteLine("[" + type + "] " + text);
        Chat.Said += (talker, text) => Console.WriteLine("[say " + talker.name + "] " + text);
        Localization.instance.SetLanguage(Option("lang", "English"));

        // The game's managers and the vanilla prefab the mod's items are cloned from.
        var game = new GameObject("_GameMain");
        foreach (Type t in new[] { typeof(ZNet), typeof(ZNetScene), typeof(MessageHud), typeof(Hud), typeof(Chat), typeof(AudioMan),
                                   typeof(EnvMan), typeof(ZoneSystem), typeof(MonoUpdaters), typeof(Game) })
            game.AddComponent(t);
        var nails = new GameObject("BronzeNails");
        nails.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_bronzenails";
        ZNetScene.instance.Register(nails);
        ZNetScene.instance.Register(BuildPlayer("Player").gameObject);

        var host = new GameObject("BepInEx_Manager");
        // The loader announces each plug-in by its BepInPlugin attribute before creating it.
        Console.WriteLine("Loading [" + KnotLog.KnotLogPlugin.PluginName + " " + KnotLog.KnotLogPlugin.PluginVersion + "]");
        host.AddComponent<KnotLog.KnotLogPlugin>();
        // Then the game's scene wakes: the menu, and the object database with the vanilla items.
        bool selfTest = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KNOTLOG_SELFTEST"));
        if (selfTest) new GameObject("FejdStartup").AddComponent<FejdStartup>();
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        if (selfTest)
        {
            // The self test drives menu and world itself; the host only runs frames until it quits.
            for (int i = 0; i < 60 * 30 * 10 && !Application.isQuitting; i++) Step();
            return 0;
        }

        // A ship at sea, far from the island, its deck 0.5 m above the water; the player at its stern.
        var shipGo = new GameObject("Karve");
        shipGo.SetActive(false);
        shipGo.transform.position = new Vector3(600f, 30f, 0f);
        shipGo.AddComponent<ZNetView>();
        var body = shipGo.AddComponent<Rigidbody>();
        var hull = new GameObject("FloatCollider").AddComponent<BoxCollider>();
        hull.transform.SetParent(shipGo.transform, false);
        hull.size = new Vector3(3f, 1f, 10f);
        shipGo.AddComponent<Ship>();
        shipGo.SetActive(true);
        body.velocity = shipGo.transform.forward * speed;

        Player player = BuildPlayer("Captain");
        player.transform.position = shipGo.transform.TransformPoint(new Vector3(0f, 0.5f, -4.2f));
        player.gameObject.SetActive(true);
        Player.m_localPlayer = player;
        player.SetPlayerName("Captain");
        var items = new[] { "KnotLog_ChipLog", "KnotLog_PatentLog" }
            .Select(name => player.GetInventory().AddItem(name, 1, 1, 0, 0L, "")).Where(i => i != null).ToList();
        foreach (var item in items) Console.WriteLine("[inventory] " + Localization.instance.Localize(item.m_shared.m_name));

        for (int frame = 1; frame <= frames; frame++)
        {
            foreach (var (_, what) in actions.Where(a => a.frame == frame))
            {
                if (what.StartsWith("speed=")) body.velocity = shipGo.transform.forward * float.Parse(what.Substring(6), System.Globalization.CultureInfo.InvariantCulture);
                else if (what == "save") Game.instance.SavePlayerProfile(false);
                else if (what == "logout") Game.instance.Logout();
                else if (what == "die") player.OnDeath();
                else if (what == "drop") items.ForEach(i => player.GetInventory().RemoveItem(i));
                else ZInput.PressButton(what);
                Console.WriteLine("-- frame " + frame + " (" + (frame * Frame).ToString("0.0") + " s): " + what);
            }
            Step();
        }

        Console.WriteLine("Logbook:");
        foreach (var entry in KnotLog.Gameplay.ChipLogController.Logbook.Entries)
            Console.WriteLine("  " + entry.Stamp + " " + entry.Knots.ToString("0.00") + " kn (" + entry.Kind + ", " + entry.Source + ")");
        foreach (var item in items)
            Console.WriteLine("Tooltip " + Localization.instance.Localize(item.m_shared.m_name) + ":\n" + Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, 1, false, 0f, -1, true)));
        return 0;
    }

    private static void Step()
    {
        EngineLoop.Step(Frame);
        ZInput.EndFrame();
    }

    /// <summary>A player as the game's prefab has it: an animated body with arm and spine bones, and hands that hold items.</summary>
    private static Player BuildPlayer(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncAnimation>();
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>();
        Transform Bone(string bone, Transform parent, Vector3 at)
        {
            var t = new GameObject(bone).transform;
            t.SetParent(parent, false);
            t.localPosition = at;
            return t;
        }
        Transform spine2 = Bone("Spine2", Bone("Spine1", visual.transform, new Vector3(0f, 1.1f, 0f)), new Vector3(0f, 0.2f, 0f));
        var vis = go.AddComponent<VisEquipment>();
        foreach (var (side, x) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            Transform hand = Bone(side + "Hand", Bone(side + "ForeArm", Bone(side + "Arm", spine2, new Vector3(0.2f * x, 0.15f, 0f)), new Vector3(0.28f * x, 0f, 0f)), new Vector3(0.25f * x, 0f, 0f));
            if (x < 0f) vis.m_leftHand = hand; else vis.m_rightHand = hand;
        }
        return go.AddComponent<Player>();
    }
}
