// Example host: does the game's part only. It points BepInEx's folders at a config folder (first
// argument, or a temp folder), creates the game's managers and the plug-in on a GameObject as the
// loader would, puts the local player at the stern of a ship under way with the chip log and the
// patent log in the inventory, and steps frames of 1/30 s. Later arguments are "frame:action":
// a button name (KnotLog_Heave, KnotLog_Count, KnotLog_Glass) pressed at that frame, a hotbar key
// (1 uses the chip log, 2 the patent log), speed=N (ship speed in m/s), save, logout, die, drop
// (the items leave the inventory) or hud (prints the HUD's text). Options: --frames=N (default
// 1500), --speed=N (default 4), --lang=German, --second (a second player, owned by another peer,
// stands beside the first; the network stand-in delivers him the state the first player's ZDO
// holds). With KNOTLOG_SELFTEST set the game's menu starts instead, and the self test runs as it
// does in the game.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

public static class Program
{
    public const float Frame = 1f / 30f;

    private static int Main(string[] args)
    {
        string dir = args.Length > 0 && !args[0].Contains(":") && !args[0].StartsWith("--") ? args[0] : Path.Combine(Path.GetTempPath(), "knotlog-example");
        string Option(string name, string fallback) => args.Where(a => a.StartsWith("--" + name + "=")).Select(a => a.Substring(name.Length + 3)).DefaultIfEmpty(fallback).Last();
        int frames = int.Parse(Option("frames", "1500"));
        float speed = float.Parse(Option("speed", "4"), System.Globalization.CultureInfo.InvariantCulture);
        var actions = args.Where(a => a.Contains(":") && char.IsDigit(a[0]))
            .Select(a => (frame: int.Parse(a.Substring(0, a.IndexOf(':'))), what: a.Substring(a.IndexOf(':') + 1))).ToList();

        BepInEx.Logging.Logger.Logged += (level, source, text) => Console.WriteLine("[" + level + ":" + source + "] " + text);
        MessageHud.Shown += (type, text) => Console.WriteLine("[" + type + "] " + text);
        Chat.Said += (talker, text) => Console.WriteLine("[say " + talker.name + "] " + text);
        var heard = new System.Collections.Generic.HashSet<string>(); // each sound is printed the first time it plays
        AudioSource.Played += (source, clip) => { if (clip != null && heard.Add(clip.name)) Console.WriteLine("[sound] " + clip.name); };
        Console.WriteLine("Loading [" + KnotLog.KnotLogPlugin.PluginName + " " + KnotLog.KnotLogPlugin.PluginVersion + "]");
        if (Load(dir, Option("lang", "English")))
        {
            // The self test drives menu and world itself; the host only runs frames until it quits.
            for (int i = 0; i < 60 * 30 * 10 && !Application.isQuitting; i++) Step();
            return 0;
        }

        Player player = SetSail(speed, out Rigidbody body);
        var items = new[] { KnotLog.Items.ChipLogPrefab, KnotLog.Items.PatentLogPrefab }
            .Select(name => player.GetInventory().AddItem(name, 1, 1, 0, 0L, "")).Where(i => i != null).ToList();
        foreach (var item in items) Console.WriteLine("[inventory] " + Localization.instance.Localize(item.m_shared.m_name));
        Player mate = args.Contains("--second") ? Board("Mate", 2L, new Vector3(1f, 0.5f, -4.2f)) : null;
        bool mateShown = false;

        for (int frame = 1; frame <= frames; frame++)
        {
            foreach (var (_, what) in actions.Where(a => a.frame == frame))
            {
                if (what.StartsWith("speed=")) body.velocity = body.transform.forward * float.Parse(what.Substring(6), System.Globalization.CultureInfo.InvariantCulture);
                else if (what == "save") Game.instance.SavePlayerProfile(false);
                else if (what == "logout") Game.instance.Logout();
                else if (what == "die") player.OnDeath();
                else if (what == "hud") // the HUD's text as it stands on screen
                    Console.WriteLine("[HUD] " + string.Join(" | ", EngineLoop.AllGameObjects().Where(g => g.activeInHierarchy)
                        .SelectMany(g => g.GetComponents<TMPro.TMP_Text>()).Where(t => t.enabled && !string.IsNullOrWhiteSpace(t.text)).Select(t => t.text.Trim())));
                else if (what == "drop") items.ForEach(i => player.GetInventory().RemoveItem(i));
                else if (what.Length == 1 && char.IsDigit(what[0])) player.UseItem(null, items[what[0] - '1'], false); // hotbar key
                else ZInput.PressButton(what);
                Console.WriteLine("-- frame " + frame + " (" + (frame * Frame).ToString("0.0") + " s): " + what);
            }
            Step();
            if (mate == null) continue;
            mate.m_nview.GetZDO().Receive(player.m_nview.GetZDO());
            if (mateShown != (mate.GetComponent<KnotLog.Net.RemoteLogView>() != null))
                Console.WriteLine("[remote] " + ((mateShown = !mateShown) ? "Mate's log is drawn" : "Mate's log view removed") + " at frame " + frame);
        }

        Console.WriteLine("Logbook:");
        foreach (var entry in KnotLog.Gameplay.ChipLogController.Logbook.Entries)
            Console.WriteLine("  " + entry.Stamp + " " + entry.Knots.ToString("0.00") + " kn (" + entry.Kind + ", " + entry.Source + ")");
        foreach (var item in items)
            Console.WriteLine("Tooltip " + Localization.instance.Localize(item.m_shared.m_name) + ":\n" + Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, 1, false, 0f, -1, true)));
        return 0;
    }

    /// <summary>
    /// Points BepInEx's folders at <paramref name="dir"/>, installs the mod's assets, creates the game's
    /// managers, the plug-in as the loader does, then the game's scene. True when the self test runs.
    /// </summary>
    public static bool Load(string dir, string language)
    {
        Paths.ConfigPath = Path.Combine(dir, "config");
        Paths.PluginPath = Path.Combine(dir, "plugins");
        Directory.CreateDirectory(Paths.ConfigPath);
        // The mod as installed: its Assets folder beside the DLL in plugins/KnotLog.
        string installed = Path.Combine(Paths.PluginPath, KnotLog.KnotLogPlugin.PluginName, "Assets");
        Directory.CreateDirectory(installed);
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Assets")))
            File.Copy(file, Path.Combine(installed, Path.GetFileName(file)), true);
        Localization.instance.SetLanguage(language);

        // The game's managers and the vanilla prefab the mod's items are cloned from.
        var game = new GameObject("_GameMain");
        foreach (Type t in new[] { typeof(ZNet), typeof(ZNetScene), typeof(MessageHud), typeof(Hud), typeof(Chat), typeof(AudioMan),
                                   typeof(EnvMan), typeof(ZoneSystem), typeof(MonoUpdaters), typeof(Game) })
            game.AddComponent(t);
        new GameObject("Main Camera").AddComponent<Camera>();
        // Prefabs wait under an inactive root, so that only their instances wake.
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var nails = new GameObject("BronzeNails");
        nails.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_bronzenails";
        foreach (GameObject prefab in new[] { nails, BuildPlayer("Player").gameObject, BuildShip() })
        {
            prefab.transform.SetParent(prefabs.transform, false);
            prefab.SetActive(true);
            ZNetScene.instance.Register(prefab);
        }
        // Entering a world from the menu spawns the local player on the island.
        FejdStartup.LoadMainScene = () => Player.m_localPlayer = Spawn<Player>("Player", new Vector3(0f, 40f, 0f));

        new GameObject("BepInEx_Manager").AddComponent<KnotLog.KnotLogPlugin>();
        // Then the game's scene wakes: the menu, and the object database with the vanilla items.
        bool selfTest = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KNOTLOG_SELFTEST"));
        if (selfTest) new GameObject("FejdStartup").AddComponent<FejdStartup>();
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        return selfTest;
    }

    private static Ship _ship;

    /// <summary>A ship at sea, far from the island, under way at <paramref name="speed"/> m/s; the local player at its stern.</summary>
    public static Player SetSail(float speed, out Rigidbody body)
    {
        _ship = Spawn<Ship>("Karve", new Vector3(600f, 30f, 0f));
        body = _ship.GetComponent<Rigidbody>();
        body.velocity = _ship.transform.forward * speed;
        Player player = Board("Captain", ZNet.LocalId, new Vector3(0f, 0.5f, -4.2f));
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>A player owned by peer <paramref name="owner"/>, standing on the ship's deck at <paramref name="deck"/>.</summary>
    public static Player Board(string name, long owner, Vector3 deck)
    {
        Player player = Spawn<Player>("Player", _ship.transform.TransformPoint(deck));
        player.m_nview.SetOwner(owner);
        player.SetPlayerName(player.name = name);
        return player;
    }

    private static T Spawn<T>(string prefab, Vector3 at) where T : Component =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<T>();

    /// <summary>A karve as the game's prefab has it, as far as the mod looks: a net view, a body and the hull's float collider.</summary>
    private static GameObject BuildShip()
    {
        var shipGo = new GameObject("Karve");
        shipGo.SetActive(false);
        shipGo.AddComponent<ZNetView>();
        shipGo.AddComponent<Rigidbody>();
        var hull = new GameObject("FloatCollider").AddComponent<BoxCollider>();
        hull.transform.SetParent(shipGo.transform, false);
        hull.size = new Vector3(3f, 1f, 10f);
        shipGo.AddComponent<Ship>();
        return shipGo;
    }

    public static void Step()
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
