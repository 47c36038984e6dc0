/*
 * Harmony patches connect the game to the log controllers, which each patch reaches through a
 * static Instance and skips when that Instance is null. Item use and input handling are redirected
 * while a log is in use, the idle local player is turned after the game's own rotation step, and
 * tooltips gain extra text. Death, logout and profile save stop the logs or flush the patent log.
 * Every patch that acts on a player first checks that it is the local one.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace KnotLog
{
    internal static class Patches
    {
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class UseItem
        {
            /// <summary>
            /// Returning false skips the game's own UseItem for both log items, even when the
            /// controller Instance is null. Any other item, and any use by another character, falls
            /// through to the normal code.
            /// </summary>
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                if (__instance != Player.m_localPlayer || item == null)
                    return true;
                // A null inventory counts as the player's own. Uses from any other inventory, such
                // as a container, run normally.
                if (inventory != null && inventory != __instance.GetInventory())
                    return true;

                if (Items.IsChipLog(item))
                {
                    if (Gameplay.ChipLogController.Instance != null)
                        Gameplay.ChipLogController.Instance.OnUse();
                    return false;
                }
                if (Items.IsPatentLog(item))
                {
                    if (Gameplay.PatentLogController.Instance != null)
                        Gameplay.PatentLogController.Instance.OnUse(item);
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class SetControls
        {
            /// <summary>
            /// This runs before SetControls reads the ref arguments. While the chip log is active
            /// it clears attack, block, jump and dodge, and leaves movement input untouched.
            /// </summary>
            private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
                ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
                ref bool jump, ref bool dodge)
            {
                if (__instance != Player.m_localPlayer)
                    return;
                var chipLog = Gameplay.ChipLogController.Instance;
                if (chipLog == null || !chipLog.IsActive)
                    return;
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                block = blockHold = jump = dodge = false;
            }
        }

        [HarmonyPatch(typeof(MonoUpdaters), "LateUpdate")]
        private static class LateProps
        {
            /// <summary>
            /// Priority.Last puts this postfix after other LateUpdate postfixes, so the chip log
            /// props and remote views update late in the frame.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                var chipLog = Gameplay.ChipLogController.Instance;
                if (chipLog != null)
                    chipLog.LateUpdateProps();
                Net.RemoteLogView.LateAll();
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateRotation")]
        private static class FaceTheLine
        {
            private static void Postfix(Character __instance, float dt)
            {
                // This acts only when the player is almost still. A sqrMagnitude above 0.01 means
                // a move direction longer than 0.1, and in that case the normal rotation is kept.
                if (__instance != Player.m_localPlayer || __instance.m_moveDir.sqrMagnitude > 0.01f)
                    return;
                var chipLog = Gameplay.ChipLogController.Instance;
                if (chipLog == null || !chipLog.WantsFacing(out Vector3 facing))
                    return;
                Transform transform = __instance.transform;
                Quaternion target = Quaternion.LookRotation(facing, Vector3.up);
                // 420 degrees per second times dt caps the turn per frame. At 60 fps, dt is about
                // 0.0167, which gives 7 degrees a frame, so a half turn takes about 26 frames.
                transform.rotation = Quaternion.RotateTowards(transform.rotation, target, 420f * dt);
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class OnDeath
        {
            /// <summary>
            /// The flush runs in the prefix, before the game's death handling. Both ForceStop calls
            /// wait for the postfix, after that handling.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                    return;
                if (Gameplay.PatentLogController.Instance != null)
                    Gameplay.PatentLogController.Instance.Flush();
            }

            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                    return;
                if (Gameplay.ChipLogController.Instance != null)
                    Gameplay.ChipLogController.Instance.ForceStop();
                if (Gameplay.PatentLogController.Instance != null)
                    Gameplay.PatentLogController.Instance.ForceStop();
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
            new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class Tooltip
        {
            // The patch targets the six-argument overload. If building the hint throws, the
            // warning is logged and __result stays as the game built it.
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                if (item == null || (!Items.IsChipLog(item) && !Items.IsPatentLog(item)))
                    return;
                try
                {
                    __result = __result + Gameplay.LogKeyHints.Tooltip(item);
                }
                catch (Exception ex)
                {
                    KnotLogPlugin.Log.LogWarning("Tooltip: " + ex.Message);
                }
            }
        }

        [HarmonyPatch(typeof(Game), "Logout")]
        private static class Logout
        {
            /// <summary>
            /// Both logs are stopped before the HUD is destroyed and the logbook is cleared.
            /// </summary>
            private static void Prefix()
            {
                if (Gameplay.ChipLogController.Instance != null)
                    Gameplay.ChipLogController.Instance.ForceStop();
                if (Gameplay.PatentLogController.Instance != null)
                    Gameplay.PatentLogController.Instance.ForceStop();
                UI.LogHud.Destroy();
                Gameplay.ChipLogController.Logbook.Clear();
            }
        }

        [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
        private static class SaveProfile
        {
            /// <summary>
            /// This flushes the patent log's state before the profile is written.
            /// </summary>
            private static void Prefix()
            {
                if (Gameplay.PatentLogController.Instance != null)
                    Gameplay.PatentLogController.Instance.Flush();
            }
        }
    }
}
