/*
 * Finds the game's serif font, preferring the on-screen message text together with its material,
 * otherwise falling back to Jotunn's prefab cache. The Norse font comes from Jotunn's GUI manager
 * and falls back to the serif font. Until Resolve succeeds, the font fields stay null and Apply
 * leaves text on its default font. Styled material copies are kept in Owned and destroyed whenever
 * Resolve rebuilds them or Release runs. The plain role uses the serif font's own material without
 * copying it.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using TMPro;
using UnityEngine;

namespace KnotLog.UI
{
    /// <summary>Resolves the game's TMP fonts for the HUD (serif, plain and Norse roles) and keeps
    /// styled copies of their materials.</summary>
    internal static class HudFonts
    {
        // ---------------- state ----------------
        private static TMP_FontAsset _serif;
        /// <summary>
        /// Holds the same asset as _serif when no separate Norse font was found.
        /// </summary>
        private static TMP_FontAsset _norse;
        private static Material _serifMat;
        private static Material _plainMat;
        private static Material _norseMat;
        /// <summary>
        /// Only the styled copies are added here; the game's own font assets and materials are
        /// never destroyed.
        /// </summary>
        private static readonly List<Material> Owned = new List<Material>();

        // ---------------- fonts ----------------
        /// <summary>Looks up the fonts and builds the styled materials. The source materials are
        /// copied, never modified.</summary>
        public static void Resolve()
        {
            // Nothing to do once both fonts and their styled materials are in place; otherwise
            // everything is looked up again and the styled materials are rebuilt.
            if (_serif != null && _serifMat != null && _norse != null && _norseMat != null) return;

            Material valheimMat = null;
            try
            {
                MessageHud msg = MessageHud.instance;
                if (msg != null && msg.m_messageText != null)
                {
                    // The font and its shared material are taken from the same text component, so
                    // they normally belong together.
                    _serif = msg.m_messageText.font;
                    valheimMat = msg.m_messageText.fontSharedMaterial;
                }
            }
            catch (Exception e)
            {
                if (KnotLogPlugin.Log != null) KnotLogPlugin.Log.LogWarning("[HUD] MessageHud font lookup failed: " + e.Message);
            }

            // This fallback runs when the message HUD does not exist yet or has no text component.
            if (_serif == null)
            {
                try { _serif = PrefabManager.Cache.GetPrefab<TMP_FontAsset>("Valheim-AveriaSerifLibre"); }
                catch (Exception e)
                {
                    if (KnotLogPlugin.Log != null) KnotLogPlugin.Log.LogWarning("[HUD] Averia font lookup failed: " + e.Message);
                }
            }

            if (_serif == null)
            {
                if (KnotLogPlugin.Log != null) KnotLogPlugin.Log.LogWarning("[HUD] Valheim TMP font not found, TMP default font is used.");
                // Returning here leaves the styled materials null, so the next Resolve call
                // retries the whole lookup.
                return;
            }

            // The message-line material is used when it belongs to the same atlas, otherwise the
            // font's own material
            if (valheimMat == null || valheimMat.mainTexture != _serif.material.mainTexture)
                valheimMat = _serif.material;

            try
            {
                TMP_FontAsset norseCandidate = GUIManager.Instance.TMP_Norse;
                // Unity's overloaded comparison also sends a destroyed Norse font to the serif
                // fallback.
                _norse = norseCandidate != null ? norseCandidate : _serif;
            }
            catch (Exception) { _norse = _serif; }

            // Outline width for the Norse font's styled material
            const float KeepOutline = 0.16f;

            // Old copies are destroyed before new ones are built, so repeated rebuilds do not pile
            // up materials; any text still using the old copies needs Apply again.
            DestroyOwned();
            _plainMat = _serif.material;
            _serifMat = Styled(valheimMat, 0f);
            // When both roles use the same font, they share one material, so the Norse role then
            // gets no outline.
            _norseMat = _norse == _serif ? _serifMat : Styled(_norse.material, KeepOutline);
        }

        /// <summary>Applies a role's shared font asset and the matching shared styled material.</summary>
        public static void Apply(TMP_Text t, HudFont f)
        {
            // Plain and Serif share the serif font and differ only in their material, while Norse
            // has its own font and material.
            TMP_FontAsset asset = f == HudFont.Norse ? _norse : _serif;
            Material mat = f == HudFont.Norse ? _norseMat : f == HudFont.Plain ? _plainMat : _serifMat;
            // Before Resolve has found a font, the asset is null and the text keeps whatever it
            // already had.
            if (asset == null) return;
            t.font = asset;
            // A shared material is assigned, so all text of a role draws with one material instead
            // of each text getting its own instance.
            if (mat != null) t.fontSharedMaterial = mat;
        }

        public static void Release()
        {
            // The fields are nulled after destroying the copies, so the next Resolve rebuilds
            // everything instead of returning early.
            DestroyOwned();
            _norse = null;
            _serif = null;
            _norseMat = null;
            _plainMat = null;
            _serifMat = null;
        }

        private static void DestroyOwned()
        {
            foreach (var m in Owned)
            {
                if (m != null) UnityEngine.Object.Destroy(m);
            }
            Owned.Clear();
        }

        /// <summary>Styled copy of a font material: an optional dark outline and a soft underlay
        /// shadow.</summary>
        private static Material Styled(Material src, float outline)
        {
            if (src == null) return null;
            // The copy takes the shader and property values, leaving the font's own material
            // unchanged.
            Material m = new Material(src);
            m.name = src.name + " (KnotLog HUD)";
            m.hideFlags = HideFlags.HideAndDontSave;

            // Each property is checked first because the font's shader may not expose it;
            // properties it lacks are skipped.
            if (outline > 0f && m.HasProperty("_OutlineWidth"))
            {
                m.SetFloat("_OutlineWidth", outline);
                if (m.HasProperty("_OutlineColor"))
                    m.SetColor("_OutlineColor", new Color(0.05f, 0.03f, 0.01f, 1f));
                if (m.HasProperty("_FaceDilate"))
                    m.SetFloat("_FaceDilate", Mathf.Max(m.GetFloat("_FaceDilate"), outline * 0.6f));
            }

            if (m.HasProperty("_UnderlayColor"))
            {
                // The underlay only draws when this shader keyword is enabled, so setting its
                // colour alone would show nothing.
                m.EnableKeyword("UNDERLAY_ON");
                m.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.55f));
                if (m.HasProperty("_UnderlayOffsetX")) m.SetFloat("_UnderlayOffsetX", 0.45f);
                if (m.HasProperty("_UnderlayOffsetY")) m.SetFloat("_UnderlayOffsetY", -0.45f);
                if (m.HasProperty("_UnderlaySoftness")) m.SetFloat("_UnderlaySoftness", 0.35f);
                if (m.HasProperty("_UnderlayDilate")) m.SetFloat("_UnderlayDilate", 0.10f);
            }

            Owned.Add(m);
            return m;
        }
    }
}
