// Stand-in for Jotunn, the modding library (host stand-in, not Jotunn itself): items, buttons,
// translations and prefabs are registered with the game stand-in; the icon "renderer" only
// splats mesh vertices, since there is no real renderer here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { EnforceModOnClients = level; EnforceSameVersion = strictness; }
    }

    public static class AssetUtils
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => tex.LoadPng(data);
        public static Texture2D LoadTexture(string path)
        {
            if (!File.Exists(path)) return null;
            var t = new Texture2D(2, 2);
            return t.LoadPng(File.ReadAllBytes(path)) ? t : null;
        }
        public static Sprite LoadSpriteFromFile(string path, Vector2 pivot)
        {
            Texture2D t = LoadTexture(path);
            return t == null ? null : Sprite.Create(t, new Rect(0, 0, t.width, t.height), pivot);
        }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public float Weight { get; set; } = -1f;
        public int StackSize { get; set; } = -1;
        public Sprite Icon { get; set; }
        public List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();
        public void AddRequirement(RequirementConfig r) => Requirements.Add(r);
    }

    public class ButtonConfig
    {
        public string Name { get; set; }
        public ConfigEntry<KeyCode> Config { get; set; }
        public KeyCode Key { get; set; }
        public string HintToken { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
        public Recipe Recipe { get; }

        /// <summary>Clones the vanilla base prefab and applies the config to its item data.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            ItemConfig = config;
            GameObject basePrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if (basePrefab == null) return;
            ItemPrefab = Object.Instantiate(basePrefab);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData = ItemDrop.m_itemData.Clone();
            var shared = ItemDrop.m_itemData.m_shared = ItemDrop.m_itemData.m_shared.Clone();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (config.Name != null) shared.m_name = config.Name;
            if (config.Description != null) shared.m_description = config.Description;
            if (config.Weight >= 0f) shared.m_weight = config.Weight;
            if (config.StackSize > 0) shared.m_maxStackSize = config.StackSize;
            if (config.Icon != null) shared.m_icons = new[] { config.Icon };
            Recipe = new Recipe
            {
                name = "Recipe_" + name, m_item = ItemDrop, m_amount = config.Amount,
                m_craftingStationName = config.CraftingStation, m_minStationLevel = config.MinStationLevel,
                m_resources = config.Requirements.Select(r => new Piece.Requirement { m_itemName = r.Item, m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover }).ToArray()
            };
        }
    }

    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>();
        public void AddTranslation(ref string language, Dictionary<string, string> map)
        {
            if (!Translations.TryGetValue(language, out var d)) Translations[language] = d = new Dictionary<string, string>();
            foreach (var kv in map) d[kv.Key] = kv.Value;
            Localization.instance?.AddWords(language, map);
        }
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public List<CustomItem> Items { get; } = new List<CustomItem>();
        /// <summary>Registers the item and its recipe with the game's object database.</summary>
        public bool AddItem(CustomItem item)
        {
            // Always returns true, adds an item again if it was already added, and registers it at
            // once with whatever ObjectDB exists; Jotunn refuses an item it already holds and adds
            // items to the game's database when that loads.
            Items.Add(item);
            ObjectDB.instance?.Register(item.ItemPrefab, item.Recipe);
            ZNetScene.instance?.Register(item.ItemPrefab);
            return true;
        }
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        /// <summary>Raised once the game's own prefabs exist (the game stand-in raises it when its ObjectDB wakes).</summary>
        public static event Action OnVanillaPrefabsAvailable;
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        public GameObject GetPrefab(string name) => ZNetScene.instance?.GetPrefab(name) ?? ObjectDB.instance?.GetItemPrefab(name);

        public static class Cache
        {
            private static readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();
            /// <summary>Lets the game stand-in add its own assets (fonts, materials) by name.</summary>
            public static void Add(Object asset) => _assets[asset.name] = asset;
            public static T GetPrefab<T>(string name) where T : Object
            {
                if (_assets.TryGetValue(name, out Object o) && o is T t) return t;
                if (typeof(T) == typeof(GameObject)) return Instance.GetPrefab(name) as T;
                return null;
            }
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        /// <summary>Set by the host: a dedicated server has no GUI.</summary>
        public static bool Headless { get; set; }
        public static bool IsHeadless() => Headless;
        public TMP_FontAsset TMP_Norse => PrefabManager.Cache.GetPrefab<TMP_FontAsset>("Valheim-Norse");
    }

    public class InputManager
    {
        public static InputManager Instance { get; } = new InputManager();
        /// <summary>
        /// The mod GUID and hint token are ignored; each query reads the key anew, from the config
        /// entry when one is set, else the fixed key.
        /// </summary>
        public void AddButton(string modGuid, ButtonConfig button) => ZInput.AddButton(button.Name, () => button.Config != null ? button.Config.Value : button.Key);
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization _loc = new CustomLocalization();
        public CustomLocalization GetLocalization() => _loc;
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public class RenderRequest
        {
            public GameObject Target { get; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public float DistanceMultiplier { get; set; } = 1f;
            public float ParticleSimulationTime { get; set; }
            public bool UseCache { get; set; } = true;
            public RenderRequest(GameObject target) { Target = target; }
        }

        /// <summary>No renderer here: each mesh vertex is splatted as a dot in its material's colour, front view after the rotation, fitted to the image.</summary>
        public Sprite Render(RenderRequest req)
        {
            // UseCache and ParticleSimulationTime are ignored, so every call draws the image anew.
            var points = new List<(Vector3 p, Color c)>();
            foreach (MeshFilter f in req.Target.GetComponentsInChildren<MeshFilter>())
            {
                if (f.sharedMesh == null) continue;
                Material m = f.GetComponent<Renderer>()?.sharedMaterial;
                Color c = m != null ? m.color : Color.white;
                c.a = 1f;
                foreach (Vector3 v in f.sharedMesh.vertices) points.Add((req.Rotation * (f.transform.TransformPoint(v) - req.Target.transform.position), c));
            }
            var tex = new Texture2D(req.Width, req.Height);
            if (points.Count > 0)
            {
                float minX = points.Min(p => p.p.x), maxX = points.Max(p => p.p.x), minY = points.Min(p => p.p.y), maxY = points.Max(p => p.p.y);
                float scale = Mathf.Min(req.Width, req.Height) * 0.9f / Mathf.Max(1e-4f, Mathf.Max(maxX - minX, maxY - minY) * req.DistanceMultiplier);
                foreach (var (p, c) in points.OrderByDescending(p => p.p.z))
                {
                    int x = Mathf.RoundToInt(req.Width / 2f + (p.x - (minX + maxX) / 2f) * scale);
                    int y = Mathf.RoundToInt(req.Height / 2f + (p.y - (minY + maxY) / 2f) * scale);
                    for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) tex.SetPixel(x + dx, y + dy, c);
                }
            }
            return Sprite.Create(tex, new Rect(0, 0, req.Width, req.Height), new Vector2(0.5f, 0.5f));
        }
    }
}

/// <summary>Tags a setting for the configuration manager; the stand-in only keeps the flags.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? Browsable;
    public bool IsAdminOnly;
}
