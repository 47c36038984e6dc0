// Stand-in for the game's own types (host stand-in, not the game): players standing on ships
// that move through a flat sea, inventories with item data, networked object data (ZDO) that
// really stores and returns values, input buttons the host presses, messages the host reads.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine.</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ s[i];
                if (i == s.Length - 1 || s[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ s[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>Networked object data: keyed values that every peer reads.</summary>
public class ZDO
{
    private static uint _next = 1;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    public ZDOID m_uid;
    public ZDO(long owner) { m_uid = new ZDOID(owner, _next++); Owner = owner; }
    public long Owner { get; set; }
    public bool IsValid() => true;
    public void Set(int key, int v) => _values[key] = v;
    public void Set(int key, float v) => _values[key] = v;
    public void Set(int key, Vector3 v) => _values[key] = v;
    public void Set(int key, long v) => _values[key] = v;
    public void Set(int key, string v) => _values[key] = v;
    public void Set(string key, ZDOID id)
    {
        _values[(key + "_u").GetStableHashCode()] = id.UserID;
        _values[(key + "_i").GetStableHashCode()] = (long)id.ID;
    }
    public int GetInt(int key, int d = 0) => _values.TryGetValue(key, out object v) && v is int i ? i : d;
    public float GetFloat(int key, float d = 0f) => _values.TryGetValue(key, out object v) && v is float f ? f : d;
    public Vector3 GetVec3(int key, Vector3 d) => _values.TryGetValue(key, out object v) && v is Vector3 x ? x : d;
    public long GetLong(int key, long d = 0L) => _values.TryGetValue(key, out object v) && v is long l ? l : d;
    public string GetString(int key, string d = "") => _values.TryGetValue(key, out object v) && v is string s ? s : d;
    /// <summary>What the network delivers for a remote peer's object: the values its sender's copy holds.</summary>
    public void Receive(ZDO sent) { _values.Clear(); foreach (var kv in sent._values) _values[kv.Key] = kv.Value; }
    public ZDOID GetZDOID(string key) => new ZDOID(GetLong((key + "_u").GetStableHashCode()), (uint)GetLong((key + "_i").GetStableHashCode()));
}

public class ZNetView : MonoBehaviour
{
    /// <summary>While set, new views make no ZDO (the game sets it around instantiating preview copies).</summary>
    public static bool m_forceDisableInit;
    private ZDO _zdo;
    private void Awake()
    {
        if (m_forceDisableInit) return;
        _zdo = new ZDO(ZNet.LocalId);
        ZNetScene.instance?.AddInstance(_zdo, this);
    }
    public bool IsValid() => _zdo != null;
    public bool IsOwner() => _zdo != null && _zdo.Owner == ZNet.LocalId;
    public ZDO GetZDO() => _zdo;
    /// <summary>Hands the object to another peer, as when a second player's object arrives over the net.</summary>
    public void SetOwner(long owner) { if (_zdo != null) _zdo.Owner = owner; }
    private void OnDestroy() { if (_zdo != null) ZNetScene.instance?.RemoveInstance(_zdo); }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    /// <summary>This peer's id; objects it owns carry it.</summary>
    public static long LocalId { get; set; } = 1L;
    private static bool _server;
    private void Awake() { instance = this; }
    /// <summary>
    /// Plain local Unity time here, while the game returns its network time, which the server
    /// shares with clients.
    /// </summary>
    public double GetTimeSeconds() => Time.time;
    public bool IsServer() => _server;
    /// <summary>
    /// Keeps only the server flag and drops the open and public flags, name, password and world,
    /// whereas the game stores them for hosting.
    /// </summary>
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world) { _server = server; }
    public static void ResetServerHost() { _server = false; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> _instances = new Dictionary<ZDOID, ZNetView>();
    private void Awake() { instance = this; }
    public void Register(GameObject prefab) { if (prefab != null) _prefabs[prefab.name] = prefab; }
    public GameObject GetPrefab(string name) => name != null && _prefabs.TryGetValue(name, out GameObject g) ? g : null;
    internal void AddInstance(ZDO zdo, ZNetView view) => _instances[zdo.m_uid] = view;
    internal void RemoveInstance(ZDO zdo) => _instances.Remove(zdo.m_uid);
    public GameObject FindInstance(ZDOID id) => _instances.TryGetValue(id, out ZNetView v) && v ? v.gameObject : null;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private void Awake()
    {
        instance = this;
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
    }
    public void Register(GameObject item, Recipe recipe)
    {
        if (item != null) m_items.Add(item);
        if (recipe != null) m_recipes.Add(recipe);
    }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(g => g && g.name == name);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount;
    public string m_craftingStationName;
    public int m_minStationLevel;
    public Piece.Requirement[] m_resources;
}

public class Piece : MonoBehaviour
{
    public class Requirement { public string m_itemName; public int m_amount; public int m_amountPerLevel; public bool m_recover; }
}

public class CraftingStation : MonoBehaviour { }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Misc = 16, Utility = 18, Tool = 19 }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public bool m_teleportable = true;
            public int m_value;
            public bool m_questItem;
            public Sprite[] m_icons = new Sprite[0];
            public SharedData Clone() => (SharedData)MemberwiseClone();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        /// <summary>The game's tooltip: description, weight and stack.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool fullDescription)
        {
            // Only the description and the stack's total weight come out; quality, crafting, world
            // level, stack override and the full-description flag are ignored, while the game's
            // tooltip shows far more.
            string text = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_description) : item.m_shared.m_description;
            return text + "\nWeight: " + (item.m_shared.m_weight * item.m_stack).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, 0f, stackOverride, true);
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    public int m_width = 8, m_height = 4;
    public List<ItemDrop.ItemData> GetAllItems() => _items;
    public ItemDrop.ItemData GetItemAt(int x, int y) => _items.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool AddItem(ItemDrop.ItemData item)
    {
        // Takes the first free cell, row by row, and never merges into an existing stack of the
        // same item, as the game's inventory does before it looks for a free cell.
        for (int n = 0; n < m_width * m_height; n++)
            if (GetItemAt(n % m_width, n / m_width) == null) { item.m_gridPos = new Vector2i(n % m_width, n / m_width); _items.Add(item); return true; }
        return false;
    }
    /// <summary>Adds one of the named item prefab.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        // Variant, crafter id and crafter name are dropped, since the item data here has no such
        // fields, while the game stores them on the item.
        GameObject prefab = ObjectDB.instance?.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack; item.m_quality = quality; item.m_dropPrefab = prefab;
        return AddItem(item) ? item : null;
    }
    public bool RemoveItem(ItemDrop.ItemData item) => _items.Remove(item);
    public bool ContainsItem(ItemDrop.ItemData item) => _items.Contains(item);
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool isDropped) =>
        AddItem(name, stack, quality, variant, crafterID, crafterName);
    /// <summary>Adds one of the named item prefab at the grid position, or anywhere when it is taken.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool isDropped, bool forceAdd)
    {
        ItemDrop.ItemData item = AddItem(name, stack, quality, variant, crafterID, crafterName);
        if (item != null && GetAllItems().Count(i => i.m_gridPos.x == position.x && i.m_gridPos.y == position.y) == 0) item.m_gridPos = position;
        return item;
    }
}
