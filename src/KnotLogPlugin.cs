/*
 * Plugin entry point: binds settings, registers texts, items and three key bindings, adds the
 * chip-log and patent-log controllers, and applies every Harmony patch in the assembly. On a first
 * start without its own config file, it first adopts an older "*.knotlog.cfg" whose keys mostly
 * match. Each frame it runs remote log scanning and key hints, then turns the heave, count and
 * glass keys into calls on the two controllers. Key handling depends on the local player accepting
 * input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace KnotLog
{
    /// <summary>
    /// KnotLog — heave the knotted log-line astern and count the knots that run out in 28 seconds;
    /// or clamp the Patent Log on a stern rail and let its rotor register every fathom sailed.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class KnotLogPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id used to patch and to unpatch, and the owner id of the three buttons.
        /// </summary>
        public const string PluginGuid = "zap.knotlog";
        public const string PluginName = "KnotLog";
        public const string PluginVersion = "1.0.1";

        public static KnotLogPlugin Instance { get; private set; }
        /// <summary>
        /// Directory of the plugin DLL; AssetPath treats it as empty while it is unset.
        /// </summary>
        public static string PluginDir { get; private set; }
        public static ManualLogSource Log { get; private set; }

        /// <summary>Absolute path of a bundled asset.</summary>
        public static string AssetPath(string fileName)
        {
            // Example: with the DLL in "plugins/KnotLog", AssetPath("x.wav") gives
            // "plugins/KnotLog/Assets/x.wav".
            return Path.Combine(PluginDir ?? "", "Assets", fileName);
        }

        private Harmony _harmony;

        // Key bindings:
        private ButtonConfig _heaveButton;
        /// <summary>
        /// The button names are read back each frame in ZInput.GetButtonDown, so they must match
        /// the names registered in AddButtons.
        /// </summary>
        private ButtonConfig _countButton;
        private ButtonConfig _glassButton;

        // ------------------------------------------------------------------ lifecycle
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);

            // Checked before Cfg.Bind, so it reflects whether a file existed before this start
            // bound its settings.
            bool fresh = !File.Exists(Config.ConfigFilePath);
            Cfg.Bind(Config);
            if (fresh)
            {
                // Runs after binding, because the take-over compares the old file's keys against
                // the keys just bound.
                TakeOverOldConfig();
            }

            Lang.Register();
            Items.Init();
            AddButtons();

            gameObject.AddComponent<Gameplay.ChipLogController>();
            gameObject.AddComponent<Gameplay.PatentLogController>();

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(KnotLogPlugin).Assembly);

            Dev.SelfTest.TryStart(gameObject);

            // A configured size of zero or less still gives a capacity of 1; the handler reapplies
            // the same clamp when the setting changes at run time.
            Gameplay.ChipLogController.Logbook.Capacity = Mathf.Max(1, Cfg.LogbookSize.Value);
            Cfg.LogbookSize.SettingChanged += (_, __) =>
            {
                Gameplay.ChipLogController.Logbook.Capacity = Mathf.Max(1, Cfg.LogbookSize.Value);
            };
        }

        // --------------------------------------------- settings take-over on an update
        // On the first start without an own config file, an older settings file of this plugin
        // (another "*.knotlog.cfg" whose keys mostly match ours) is taken over in its place.
        private void TakeOverOldConfig()
        {
            // Any I/O or parse error only logs a warning; the plugin then keeps its freshly bound
            // defaults.
            try
            {
                string own = Config.ConfigFilePath;
                HashSet<string> ownKeys = new HashSet<string>();
                foreach (ConfigDefinition key in Config.Keys)
                {
                    ownKeys.Add(key.Key);
                }

                // Matches every file ending in ".knotlog.cfg" in the BepInEx config folder,
                // including this plugin's own file, which is skipped below.
                foreach (string candidate in Directory.GetFiles(Paths.ConfigPath, "*." +
                                                                PluginName.ToLowerInvariant() + ".cfg"))
                {
                    // Compares full paths case-insensitively, so a differently spelled path to the
                    // own file is still recognised and skipped.
                    if (string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(own),
                                      StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Only well-formed "Key = Value" binds count — section headers and comments
                    // must not pad the ratio in either direction. The key is everything left of
                    // the FIRST '='.
                    int found = 0;
                    int binds = 0;
                    foreach (string line in File.ReadAllLines(candidate))
                    {
                        int eq = line.IndexOf('=');
                        // Lines are not trimmed, so an indented comment or header still counts as
                        // a bind if it holds a "=". An '=' in the first column also gives eq = 0
                        // and is skipped.
                        if (line.StartsWith("#") || line.StartsWith("[") || eq <= 0)
                        {
                            continue;
                        }

                        binds++;
                        if (ownKeys.Contains(line.Substring(0, eq).Trim()))
                        {
                            found++;
                        }
                    }

                    // At least 8 of 10 keys must be our own.
                    if (binds == 0 || found * 10 < binds * 8)
                    {
                        continue;
                    }

                    // The old file overwrites our own file, is reloaded into the bound entries and
                    // saved back in our layout, and only then deleted. Only the first matching
                    // file is used.
                    File.Copy(candidate, own, true);
                    Config.Reload();
                    Config.Save();
                    File.Delete(candidate);
                    Log.LogInfo("Settings taken over from " + Path.GetFileName(candidate));
                    return;
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not take over the older settings file: " + e.Message);
            }
        }

        // Sound effects are only loaded where there is a GUI.
        private void Start()
        {
            if (!GUIManager.IsHeadless())
            {
                KnotLog.Audio.Sfx.Init();
            }
        }

        private void AddButtons()
        {
            _heaveButton = new ButtonConfig
            {
                Name = "KnotLog_Heave",
                Config = Cfg.LogKey,
                HintToken = "$knotlog_key_heave"
            };
            _countButton = new ButtonConfig
            {
                Name = "KnotLog_Count",
                Config = Cfg.CountKey,
                HintToken = "$knotlog_key_count"
            };
            _glassButton = new ButtonConfig
            {
                Name = "KnotLog_Glass",
                Config = Cfg.GlassKey,
                HintToken = "$knotlog_key_glass"
            };
            InputManager.Instance.AddButton(PluginGuid, _heaveButton);
            InputManager.Instance.AddButton(PluginGuid, _countButton);
            InputManager.Instance.AddButton(PluginGuid, _glassButton);
        }

        // ------------------------------------------------------------------ per-frame
        private void Update()
        {
            // Remote logs are scanned only while a local player exists; key hints are ticked even
            // without one.
            if (Player.m_localPlayer != null)
            {
                Net.RemoteLogView.Scan(Time.deltaTime);
            }

            Gameplay.LogKeyHints.Tick(Player.m_localPlayer);

            Player player = Player.m_localPlayer;
            // Keys are ignored while the player does not take input.
            if (player == null || ZInput.instance == null || !player.TakeInput())
            {
                return;
            }

            Gameplay.ChipLogController chip = Gameplay.ChipLogController.Instance;
            Gameplay.PatentLogController patent = Gameplay.PatentLogController.Instance;

            // Heave priority: a running chip measurement, then a streamed patent log, then a
            // carried chip log, then a carried patent log; with none of these, the "no item"
            // message is shown.
            if (ZInput.GetButtonDown(_heaveButton.Name))
            {
                // Prefer the rig already streamed; otherwise heave whichever the player carries.
                bool haveChip = Items.Find(player, Items.ChipLogToken) != null;
                if (chip != null && chip.IsActive)
                {
                    chip.OnUse();
                }
                else if (patent != null && patent.IsDeployed)
                {
                    patent.OnUse(null);
                }
                else if (chip != null && haveChip)
                {
                    chip.OnUse();
                }
                else if (patent != null && Items.Find(player, Items.PatentLogToken) != null)
                {
                    patent.OnUse(null);
                }
                else
                {
                    Gameplay.ChipLogController.Message("knotlog_msg_noitem");
                }
            }

            if (ZInput.GetButtonDown(_countButton.Name))
            {
                OnCountPressed(chip);
            }

            // The glass can only be switched between measurements and while a chip log is carried.
            if (chip != null && ZInput.GetButtonDown(_glassButton.Name) && !chip.IsActive &&
                Items.Find(player, Items.ChipLogToken) != null)
            {
                chip.OnGlassKey();
            }
        }

        /// <summary>
        /// Counting keypress: counts a knot while a manual measurement runs, otherwise recalls
        /// the last reading.
        /// </summary>
        internal static void OnCountPressed(Gameplay.ChipLogController chip)
        {
            // Only a manual-mode measurement in the Stray or Timing phase takes the key as a
            // counted knot; every other case, including a null controller, shows the last reading
            // again.
            if (chip != null && chip.IsActive && chip.Mode == Core.CountingMode.Manual &&
                (chip.Phase == Core.LogPhase.Stray || chip.Phase == Core.LogPhase.Timing))
            {
                chip.OnCountKey();
                return;
            }

            UI.LogHud.RecallResult();
        }

        private void OnDestroy()
        {
            // Null when Awake failed before creating Harmony.
            _harmony?.UnpatchAll(PluginGuid);
        }
    }
}
