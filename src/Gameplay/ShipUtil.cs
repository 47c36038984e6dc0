/*
 * Static ship geometry helpers built on the float collider and downward raycasts: the stern point,
 * sizes, lengthwise position, which ship a player is on, water height and depth. AftHullEndLocal
 * probes down from the stern point to find where the hull really ends aft, and
 * AftHullEndLocalCached stores that result per ship instance in ship-local space. FindSternMount
 * then walks forward from that end to find a flat hull surface. Every raycast goes through
 * RaycastShip, which uses one static hit buffer, so each call overwrites the previous call's hits.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KnotLog.Gameplay
{
    public static class ShipUtil
    {
        /// <summary>
        /// Each cast keeps at most 32 hits; RaycastNonAlloc drops the rest.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
        /// <summary>
        /// The cache is keyed by Unity instance id. Its values are ship-local, so they stay valid
        /// as the ship moves.
        /// </summary>
        private static readonly Dictionary<int, Vector3> HullEndCache = new Dictionary<int, Vector3>();

        public static Vector3 AftHullEndLocalCached(Ship ship)
        {
            int id = ship.GetInstanceID();
            if (HullEndCache.TryGetValue(id, out var v)) return v;
            // Past 64 entries the whole cache is emptied at once, which bounds its size.
            if (HullEndCache.Count > 64) HullEndCache.Clear();
            v = AftHullEndLocal(ship);
            HullEndCache[id] = v;
            return v;
        }

        /// <summary>
        /// The ship the player is in/on: the controlled ship, the ship of the
        /// attach point, the ship stood on, and for the local player the
        /// local ship.
        /// </summary>
        public static Ship GetPlayerShip(Player p)
        {
            // The checks run in order: controlled ship, the ship holding the attach point, the
            // ship stood on. The local-ship fallback applies only to the local player, and not
            // while swimming without ground.
            if (p == null || p.IsDead() || p.IsTeleporting()) return null;
            var direct = p.GetControlledShip();
            if (direct != null) return direct;
            if (p.IsAttachedToShip())
            {
                var attach = p.GetAttachPoint();
                if (attach != null)
                {
                    var s = attach.GetComponentInParent<Ship>();
                    if (s != null) return s;
                }
            }
            var onShip = p.GetStandingOnShip();
            if (onShip != null) return onShip;
            if (p == Player.m_localPlayer)
            {
                var local = Ship.GetLocalShip();
                if (local != null && local.IsPlayerInBoat(p) && (!p.IsSwimming() || p.IsOnGround()))
                    return local;
            }
            return null;
        }

        /// <summary>World point at the stern end of the float collider.
        /// heightFraction 0 = collider centre height, 1 = its top.</summary>
        public static Vector3 SternPoint(Ship ship, float heightFraction = 0f)
        {
            var col = ship.m_floatCollider;
            // Without a float collider, the point falls back to 3 units behind the ship's origin.
            if (col == null) return ship.transform.position - ship.transform.forward * 3f;
            // + Z is bow for Valheim vikings; -Z is stern.
            var local = col.center + new Vector3(0f, col.size.y * 0.5f * heightFraction, -col.size.z * 0.5f);
            return col.transform.TransformPoint(local);
        }

        public static float HalfLength(Ship ship)
        {
            var col = ship.m_floatCollider;
            // The collider size is multiplied by the lossy scale, so the result is in world units.
            // The fallbacks are 4 and 1.5.
            return col != null ? col.size.z * 0.5f * col.transform.lossyScale.z : 4f;
        }

        public static float HalfBeam(Ship ship)
        {
            var col = ship.m_floatCollider;
            return col != null ? col.size.x * 0.5f * col.transform.lossyScale.x : 1.5f;
        }

        /// <summary>
        /// Signed position of a world point along the keel: -1 at the stern,
        /// +1 at the bow, clamped to -1.5..1.5.
        /// </summary>
        public static float LengthwisePosition(Ship ship, Vector3 world)
        {
            var col = ship.m_floatCollider;
            if (col == null) return 0f;
            var local = col.transform.InverseTransformPoint(world) - col.center;
            // For example, a 10-long collider and a point 7.5 forward of its centre give 1.5, the
            // clamp limit.
            return Mathf.Clamp(local.z / (col.size.z * 0.5f), -1.5f, 1.5f);
        }

        /// <summary>
        /// Casts straight down and returns the nearest hit on any collider
        /// belonging to this ship.
        /// </summary>
        public static bool RaycastShip(Ship ship, Vector3 from, float maxDistance, out RaycastHit best)
        {
            best = default;
            // The cast covers all layers and ignores triggers. RaycastNonAlloc returns hits in no
            // set order, so the nearest is picked by distance.
            int n = Physics.RaycastNonAlloc(from, Vector3.down, Hits, maxDistance, ~0,
                     QueryTriggerInteraction.Ignore);
            float bestDist = float.MaxValue;
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                var h = Hits[i];
                if (h.collider == null) continue;
                // Only colliders with this very ship in their parent chain count; other ships,
                // terrain and players are skipped.
                if (h.collider.GetComponentInParent<Ship>() != ship) continue;
                if (h.distance < bestDist) { bestDist = h.distance; best = h; found = true; }
            }
            return found;
        }

        /// <summary>
        /// Where the hull actually ends at the stern, found by probing down
        /// for the ship's colliders along the keel line.
        /// </summary>
        public static Vector3 AftHullEndLocal(Ship ship)
        {
            var tf = ship.transform;
            var stern = SternPoint(ship, 0f);
            var aft = -tf.forward;
            float reach = HalfLength(ship);
            float aftOffset = 0f;

            // If there is hull over the stern point, walk aft to the last
            // spot that still hits it; otherwise walk forward to the first.
            bool blockedAtStern = RaycastShip(ship, stern + Vector3.up * 8f, 16f, out _);
            if (blockedAtStern)
            {
                // The search steps aft in 0.25 increments up to 8, and aftOffset ends on the last
                // hit. For example, hits from 0.25 to 1.5 and a miss at 1.75 give 1.5.
                for (float probe = 0.25f; probe <= 8f; probe += 0.25f)
                {
                    if (!RaycastShip(ship, stern + aft * probe + Vector3.up * 8f, 16f, out _))
                        break;
                    aftOffset = probe;
                }
            }
            else
            {
                // Here aftOffset is negative, walking forward up to half the ship length. If
                // nothing hits, it ends at the last probe.
                for (float probe = 0.25f; probe <= reach; probe += 0.25f)
                {
                    aftOffset = -probe;
                    if (RaycastShip(ship, stern + aft * -probe + Vector3.up * 8f, 16f, out _)) break;
                }
            }
            // The result is returned in ship-local space so it can be cached and turned back into
            // world space as the ship moves.
            return tf.InverseTransformPoint(stern + aft * aftOffset);
        }

        /// <summary>
        /// Walks forward from the hull end and returns the first upward-facing
        /// hull surface below maxHeight; falls back to the top of the stern.
        /// </summary>
        public static bool FindSternMount(Ship ship, Vector3 hullEndLocal, float maxHeight, out Vector3 position)
        {
            var tf = ship.transform;
            var hullEnd = tf.TransformPoint(hullEndLocal);
            float reach = HalfLength(ship);
            // The search starts 0.3 forward of the hull end and casts 4 down from maxHeight. The
            // first hit whose normal is within 60 degrees of up becomes the mount.
            for (float i = 0.3f; i < reach; i += 0.25f)
            {
                var probeFrom = hullEnd + tf.forward * i;
                probeFrom.y = maxHeight;
                if (RaycastShip(ship, probeFrom, 4f, out var hull) && Vector3.Dot(hull.normal, Vector3.up) > 0.5f)
                {
                    position = hull.point;
                    return true;
                }
            }
            position = SternPoint(ship, 1f);
            return false;
        }

        /// <summary>
        /// World-space water height; false when there's nothing to stand in.
        /// </summary>
        public static bool WaterHeight(Vector3 p, out float height)
        {
            // The sample height is replaced by sea level before the liquid level is queried. A
            // result of -9999 or less reads as no water.
            if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.m_waterLevel;
            height = Floating.GetLiquidLevel(p, 1f, LiquidType.Water);
            return height > -9999f;
        }

        /// <summary>Whether the water column is at least minDepth deep there.</summary>
        public static bool DeepEnough(Vector3 p, float minDepth)
        {
            if (!WaterHeight(p, out float surface)) return false;
            // Without ZoneSystem, or without a ground height, the point counts as deep enough.
            if (ZoneSystem.instance == null) return true;
            var bottomProbe = new Vector3(p.x, surface, p.z);
            if (!ZoneSystem.instance.GetGroundHeight(bottomProbe, out float ground)) return true;
            // For example, a surface at 30 and ground at 29.5 give a depth of 0.5, which fails a
            // 0.8 minimum.
            return surface - ground >= minDepth;
        }
    }
}
