/*
 * Adds a TextMeshPro underlay to every text under a root transform by swapping each text's shared
 * material for a per-font copy with UNDERLAY_ON enabled. Mode 2 gives a centred, dilated halo and
 * any other non-zero mode gives a soft shadow offset downward. Tick is meant to be called
 * repeatedly: it rescans at most once per second, except when the settings key changes, which
 * destroys the cached copies so For rebuilds them. Each text's material from before its first swap
 * is kept in _orig, so a mode-0 pass can put it back.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace LanlaNia.Hud
{
    public sealed class TextEdge
    {
        private static readonly int UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        private static readonly int UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
        private static readonly int UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        private static readonly int UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        private static readonly int UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");

        /// <summary>
        /// Copies keyed by font instance id, so every text sharing a font shares one underlay
        /// material.
        /// </summary>
        private readonly Dictionary<int, Material> _mats = new Dictionary<int, Material>(16);
        private readonly List<TMP_Text> _list = new List<TMP_Text>(256);
        /// <summary>
        /// Holds only the material a text had before its first swap, so later ticks never record
        /// one of our copies as the original.
        /// </summary>
        private readonly Dictionary<TMP_Text, Material> _orig = new Dictionary<TMP_Text, Material>(256);
        private readonly List<TMP_Text> _gone = new List<TMP_Text>(16);
        /// <summary>
        /// -1 matches no computed key, so the first Tick always counts as a settings change and
        /// runs at once.
        /// </summary>
        private int _key = -1;
        private float _next;

        public void Tick(Transform root) => Tick(root, Plugin.TextEdge.Value);

        public void Tick(Transform root, int mode)
        {
            float size = Plugin.TextEdgeSize.Value;
            float alpha = Plugin.TextEdgeAlpha.Value;
            // Packs the settings into one int for change detection: mode 1, size 1.5, alpha 0.8
            // gives 1000000 + 150000 + 80 = 1150080.
            int key = mode * 1000000 + Mathf.RoundToInt(size * 100) * 1000 + Mathf.RoundToInt(alpha * 100);
            float now = Time.unscaledTime;
            if (mode == 0 && _key == 0) return;
            bool settingsChanged = key != _key;
            if (!settingsChanged && now < _next) return;
            _key = key;
            _next = now + 1f;

            if (settingsChanged)
            {
                // Copies made with new Material belong to nothing else, so they are destroyed
                // here.
                foreach (Material m in _mats.Values) if (m) Object.Destroy(m);
                _mats.Clear();
            }

            if (mode == 0)
            {
                // restore originals once
                foreach (KeyValuePair<TMP_Text, Material> kv in _orig)
                    if (kv.Key && kv.Value && kv.Key.fontSharedMaterial != kv.Value)
                        kv.Key.fontSharedMaterial = kv.Value;
                // Once restored, the entries are dropped, so later mode-0 passes have nothing to
                // walk.
                _orig.Clear();
                return;
            }

            // prune destroyed texts so _orig doesn't grow forever
            _gone.Clear();
            // Destroyed Unity objects test false; they are collected first because the dictionary
            // cannot be changed while it is being enumerated.
            foreach (KeyValuePair<TMP_Text, Material> kv in _orig) if (!kv.Key) _gone.Add(kv.Key);
            for (int i = 0; i < _gone.Count; i++) _orig.Remove(_gone[i]);
            // Includes inactive children and overwrites the reused list, which is cleared after
            // the loop.
            root.GetComponentsInChildren(true, _list);
            for (int i = 0; i < _list.Count; i++)
            {
                TMP_Text t = _list[i];
                if (!t || !t.font) continue;
                Material m = For(t.font, mode, size, alpha);
                if (!m || t.fontSharedMaterial == m) continue;
                if (!_orig.ContainsKey(t)) _orig[t] = t.fontSharedMaterial;
                t.fontSharedMaterial = m;
            }
            _list.Clear();
        }

        /// <summary>
        /// Returns the cached copy for this font, or clones font.material and sets the underlay.
        /// Example for mode 1 with size 2: offset Y is -min(1.2, 1) = -1, dilate 0.3, softness 1.0.
        /// </summary>
        private Material For(TMP_FontAsset font, int mode, float size, float alpha)
        {
            int id = font.GetInstanceID();
            // A cached copy that has since been destroyed tests false and is rebuilt.
            if (_mats.TryGetValue(id, out Material m) && m) return m;
            m = new Material(font.material);
            m.EnableKeyword("UNDERLAY_ON");
            m.SetColor(UnderlayColor, new Color(0f, 0f, 0f, alpha));
            if (mode == 2)
            {
                m.SetFloat(UnderlayOffsetX, 0f);
                m.SetFloat(UnderlayOffsetY, 0f);
                m.SetFloat(UnderlayDilate, Mathf.Clamp(0.35f * size, 0f, 1f));
                m.SetFloat(UnderlaySoftness, 0.1f);
            }
            else
            {
                m.SetFloat(UnderlayOffsetX, 0f);
                m.SetFloat(UnderlayOffsetY, -Mathf.Clamp(0.6f * size, 0f, 1f));
                m.SetFloat(UnderlayDilate, Mathf.Clamp(0.15f * size, 0f, 1f));
                m.SetFloat(UnderlaySoftness, Mathf.Clamp(0.5f * size, 0f, 1f));
            }
            _mats[id] = m;
            return m;
        }
    }
}
