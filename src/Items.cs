/*
 * Registers the two ship's log items once Jotunn reports that vanilla prefabs are available: Init
 * subscribes AddItems, and AddItems removes itself in a finally block, so each subscription
 * registers at most once, even after an error. For each item, AddItem parses the configured
 * recipe, builds the visual bundle, and renders an icon from it or falls back to a painted file.
 * It then clones a base prefab, strips the clone's model and colliders in favour of the bundle,
 * makes it float, overrides its shared item data and hands it to ItemManager. The icons stay
 * available as properties, and IsChipLog, IsPatentLog and Find recognise the items by their name
 * token rather than by prefab.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace KnotLog
{
    /// <summary>
    /// Both icon properties stay null until AddItems runs, and they remain null for an item when
    /// both icon rendering and the file fallback fail.
    /// </summary>
    public static class Items
    {
        /// <summary>
        /// Prefab names are used for cloning and registration. The tokens become the shared m_name,
        /// which is what IsChipLog, IsPatentLog and Find compare.
        /// </summary>
        public const string ChipLogPrefab = "KnotLog_ChipLog";
        public const string PatentLogPrefab = "KnotLog_PatentLog";
        public const string ChipLogToken = "$item_knotlog_chiplog";
        public const string PatentLogToken = "$item_knotlog_patentlog";

        // Cloned for its flags and then reskinned into a log bundle.
        private const string BasePrefab = "BronzeNails";

        public static Sprite ChipLogIcon { get; private set; }
        public static Sprite PatentLogIcon { get; private set; }

        public static void Init()
        {
            // Init must be called before Jotunn raises this event, or neither item is ever added.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        private static void AddItems()
        {
            try
            {
                Visual.Mats.Init();
                // Each call returns its icon, so the property is set even when cloning fails and
                // the item is not registered.
                ChipLogIcon = AddItem(ChipLogPrefab, ChipLogToken, 2.5f, Visual.Props.CreateChipLogBundle,
                    "icon_chiplog.png", Cfg.ChipLogRecipe.Value, Cfg.ChipLogStation.Value, Cfg.ChipLogStationLevel.Value);
                PatentLogIcon = AddItem(PatentLogPrefab, PatentLogToken, 4f, Visual.Props.CreatePatentLogBundle,
                    "icon_patentlog.png", Cfg.PatentLogRecipe.Value, Cfg.PatentLogStation.Value, Cfg.PatentLogStationLevel.Value);
            }
            catch (Exception e)
            {
                // An exception while adding the chip log also skips the patent log. The error is
                // logged and not rethrown.
                KnotLogPlugin.Log.LogError("Could not register items: " + e);
            }
            finally
            {
                // Unsubscribing in finally means a failed registration is not retried on a later
                // event.
                PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            }
        }

        private static Sprite AddItem(string prefabName, string token, float weight,
            Func<GameObject> buildVisual, string fallbackIcon, string recipe, string station, int stationLevel)
        {
            // The description token is the name token with "_desc" appended, so the chip log uses
            // "$item_knotlog_chiplog_desc".
            var config = new ItemConfig
            {
                Name = token,
                Description = token + "_desc",
                CraftingStation = station,
                MinStationLevel = Math.Max(1, stationLevel),
                Amount = 1,
                Weight = weight,
                StackSize = 1
            };
            // Invalid entries are dropped, so an empty or all-invalid recipe string leaves the
            // item with no crafting cost.
            foreach (var r in ParseRecipe(recipe, prefabName)) config.AddRequirement(r);

            // AddItem owns the bundle built here: it is destroyed if cloning fails, and otherwise
            // it is reparented into the prefab by Reskin.
            var visual = buildVisual();
            // RenderIcon renders a copy, so the bundle itself stays unchanged for Reskin.
            var icon = RenderIcon(visual);
            // The fallback may also return null, and then config.Icon is null.
            if (icon == null) icon = LoadIcon(fallbackIcon);
            config.Icon = icon;

            CustomItem item = new CustomItem(prefabName, BasePrefab, config);
            if (item.ItemPrefab == null)
            {
                // Destroying the bundle here keeps the unused model from lingering in the scene.
                UnityEngine.Object.Destroy(visual);
                KnotLogPlugin.Log.LogError("Cloning " + BasePrefab + " for " + prefabName + " failed.");
                return icon;
            }
            // Reskin runs first so that AddFloating and the data changes apply to the finished
            // prefab.
            Reskin(item.ItemPrefab, visual);
            AddFloating(item.ItemPrefab);

            // m_shared is the item's shared data, so these changes apply to every copy dropped
            // from this prefab.
            var data = item.ItemDrop.m_itemData.m_shared;
            data.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            data.m_maxStackSize = 1;
            data.m_maxQuality = 1;
            data.m_useDurability = false;
            // Teleport must keep it; otherwise it drops on trips across the map and
            // the hotbar slot is gone.
            data.m_teleportable = true;
            data.m_value = 0;             // cannot be sold
            data.m_questItem = false;
            // The cloned icons would replace the new icon.
            if (icon != null)
            {
                // When no icon could be made, this is skipped and the clone keeps the base
                // prefab's icons.
                data.m_icons = new Sprite[] { icon };
            }
            ItemManager.Instance.AddItem(item);
            return icon;
        }

        /// <summary>Replace the clone's mesh with the log bundle and give it a
        /// matching collider.</summary>
        private static void Reskin(GameObject prefab, GameObject visual)
        {
            // The loop runs backwards because DestroyImmediate removes each child at once and
            // shifts the indices; a forward loop would skip every second child.
            Transform root = prefab.transform;
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(root.GetChild(i).gameObject);
            }
            // DestroyImmediate is used instead of Destroy so the old colliders and renderer are
            // gone before the new BoxCollider is added in this same call.
            foreach (Collider col in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(col);
            }
            MeshRenderer ownRenderer = prefab.GetComponent<MeshRenderer>();
            if (ownRenderer != null) UnityEngine.Object.DestroyImmediate(ownRenderer);
            MeshFilter ownFilter = prefab.GetComponent<MeshFilter>();
            if (ownFilter != null) UnityEngine.Object.DestroyImmediate(ownFilter);

            visual.name = "model";
            visual.transform.SetParent(root, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;

            // Fit the collider to the bundle's bounds, with a minimum size.
            Bounds bounds = LocalBounds(root, visual);
            BoxCollider box = prefab.AddComponent<BoxCollider>();
            box.center = bounds.center;
            // Vector3.Max works per axis, so bounds of (0.30, 0.05, 0.10) become a box of (0.30,
            // 0.08, 0.12).
            box.size = Vector3.Max(bounds.size, new Vector3(0.12f, 0.08f, 0.12f));

            // The whole bundle hierarchy takes the prefab's layer, so the model is on the same
            // layer as the rest of the item.
            SetLayer(visual, prefab.layer);
        }

        /// <summary>Makes the item float, adding the component if the clone
        /// lacks it.</summary>
        private static void AddFloating(GameObject prefab)
        {
            Floating f = prefab.GetComponent<Floating>();
            if (f == null)
            {
                f = prefab.AddComponent<Floating>();
            }
            // These values override whatever the cloned component had, or the defaults of a newly
            // added one.
            f.m_waterLevelOffset = 0.15f;
            f.m_forceDistance = 0.5f;
            f.m_force = 0.5f;
            f.m_balanceForceFraction = 0.02f;
            f.m_damping = 0.05f;
        }

        /// <summary>
        /// Returns the bundle's combined mesh bounds in the root's local space, which is what
        /// BoxCollider.center and size expect. Inactive children are included.
        /// </summary>
        private static Bounds LocalBounds(Transform root, GameObject visual)
        {
            MeshFilter[] filters = visual.GetComponentsInChildren<MeshFilter>(true);
            bool any = false;
            Bounds b = new Bounds(Vector3.zero, Vector3.zero);
            foreach (MeshFilter f in filters)
            {
                if (f.sharedMesh == null) continue;
                Bounds mb = f.sharedMesh.bounds;
                // The matrix maps mesh space to world space and then into the root's space, so
                // offsets, rotations and scales of nested parts are accounted for.
                Matrix4x4 m = root.worldToLocalMatrix * f.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign for x, y and z; i = 5 (binary 101)
                    // gives the corner (+x, −y, +z).
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    // The first corner seeds the bounds so the origin is not included; starting
                    // from a zero-size box at the origin would always stretch the bounds to reach
                    // it.
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            // With no usable mesh, a fixed small box centred on the root is returned.
            return any ? b : new Bounds(Vector3.zero, new Vector3(0.30f, 0.20f, 0.30f));
        }

        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
            {
                SetLayer(child.gameObject, layer);
            }
        }

        /// <summary>3D rendered icon; returns null in a headless server or when
        /// rendering fails (the painted icon files are then used).</summary>
        private static Sprite RenderIcon(GameObject visual)
        {
            // On a headless server no render is attempted, so AddItem falls straight back to the
            // icon file.
            if (GUIManager.IsHeadless()) return null;
            GameObject preview = null;
            try
            {
                // The copy is placed at the origin with no rotation, so the render does not depend
                // on the bundle's transform. The finally block destroys it after both success and
                // failure.
                preview = UnityEngine.Object.Instantiate(visual);
                preview.transform.position = Vector3.zero;
                preview.transform.rotation = Quaternion.identity;
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(preview)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 128,
                    Height = 128,
                    ParticleSimulationTime = -1f,
                    UseCache = false
                });
            }
            catch (Exception e)
            {
                KnotLogPlugin.Log.LogWarning("Icon rendering failed, using painted icon: " + e.Message);
                return null;
            }
            finally
            {
                if (preview != null) UnityEngine.Object.DestroyImmediate(preview);
            }
        }

        private static Sprite LoadIcon(string file)
        {
            string p = KnotLogPlugin.AssetPath(file);
            // A missing file returns null without any warning being logged.
            if (!File.Exists(p)) return null;
            try
            {
                return Jotunn.Utils.AssetUtils.LoadSpriteFromFile(p, new Vector2(0.5f, 0.5f));
            }
            catch (Exception e)
            {
                KnotLogPlugin.Log.LogWarning("Could not load " + file + ": " + e.Message);
                return null;
            }
        }

        /// <summary>"Wood:6,LeatherScraps:4" -> requirements; bad entries are logged.</summary>
        public static List<RequirementConfig> ParseRecipe(string recipe, string forItem)
        {
            var list = new List<RequirementConfig>();
            // A null or blank string gives an empty list, so the item has no requirements.
            if (string.IsNullOrWhiteSpace(recipe)) return list;
            // Commas and semicolons both separate entries, and empty pieces such as the middle of
            // "Wood:6,,Resin:4" are dropped.
            foreach (string entry in recipe.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = entry.Split(':');
                // " Resin : 4 " is trimmed to Resin × 4. "Wood", "Wood:0", "Wood:x" and "A:1:2"
                // are each rejected and logged.
                if (p.Length == 2 && int.TryParse(p[1].Trim(), out int amount) && amount > 0 && p[0].Trim().Length > 0)
                {
                    // The per-level amount is 0, which fits the max quality of 1 set on both
                    // items.
                    list.Add(new RequirementConfig(p[0].Trim(), amount, 0, true));
                }
                else
                {
                    KnotLogPlugin.Log.LogWarning("Ignoring invalid recipe entry '" + entry + "' for " + forItem + ".");
                }
            }
            return list;
        }

        /// <summary>
        /// Matching is by the shared name token, so any item whose m_name equals the token counts,
        /// whatever its prefab.
        /// </summary>
        public static bool IsChipLog(ItemDrop.ItemData item)
            => item != null && item.m_shared != null && item.m_shared.m_name == ChipLogToken;

        public static bool IsPatentLog(ItemDrop.ItemData item)
            => item != null && item.m_shared != null && item.m_shared.m_name == PatentLogToken;

        /// <summary>First item of the given token in the inventory, or null.</summary>
        public static ItemDrop.ItemData Find(Player p, string token)
        {
            // A null player or a player without an inventory gives null.
            Inventory inv = p != null ? p.GetInventory() : null;
            if (inv == null) return null;
            // When several items match, the first one in the inventory's item list is returned.
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item != null && item.m_shared != null && item.m_shared.m_name == token) return item;
            }
            return null;
        }
    }
}
