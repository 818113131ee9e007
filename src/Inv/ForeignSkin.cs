/*
 * Captures the original look of UI under a root transform so it can be restyled and later put
 * back. Tick scans the root's Images, Selectables and TMP texts, records each component's original
 * properties the first time it is seen, swaps text fonts, and then hands the root to
 * VanillaSkin.Apply. Restore writes the saved values back onto components that still exist,
 * unmarks the root and clears all records. Tick must run before Restore does anything, since
 * Restore returns early until a root has been set.
 */
using System.Collections.Generic;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    public sealed class ForeignSkin
    {
        private readonly List<ImgRec> _imgs = new List<ImgRec>(64);
        private readonly List<SelRec> _sels = new List<SelRec>(16);
        private readonly List<TxtRec> _txts = new List<TxtRec>(64);
        /// <summary>
        /// Shared across all three component kinds, so each component is snapshotted only once and
        /// later scans never overwrite its original values with restyled ones.
        /// </summary>
        private readonly HashSet<Component> _seen = new HashSet<Component>();

        /// <summary>
        /// Reusable buffers filled by GetComponentsInChildren and cleared after each scan.
        /// </summary>
        private readonly List<Image> _imgBuf = new List<Image>(64);
        private readonly List<Selectable> _selBuf = new List<Selectable>(16);
        private readonly List<TMP_Text> _txtBuf = new List<TMP_Text>(64);

        private Transform _root;
        private float _next;

        public bool On => _root != null;

        public void Tick(Transform root)
        {
            if (!root) return;
            float now = Time.unscaledTime;
            // A different root rescans at once, but the same root is rescanned at most every half
            // second: a Tick at 10.0 sets _next to 10.5, so a Tick at 10.3 returns early.
            if (root == _root && now < _next) return;
            _next = now + 0.5f;
            _root = root;

            // Passing true includes inactive children, so hidden panels are recorded too.
            root.GetComponentsInChildren<Image>(true, _imgBuf);
            for (int i = 0; i < _imgBuf.Count; i++)
            {
                Image img = _imgBuf[i];
                if (!_seen.Add(img)) continue;
                // The record is taken before VanillaSkin.Apply runs, so it holds the pre-skin
                // values.
                _imgs.Add(new ImgRec
                {
                    I = img, S = img.sprite, T = img.type,
                    C = img.color, M = img.material,
                    P = img.pixelsPerUnitMultiplier
                });
            }

            root.GetComponentsInChildren<Selectable>(true, _selBuf);
            for (int i = 0; i < _selBuf.Count; i++)
            {
                Selectable s = _selBuf[i];
                if (!_seen.Add(s)) continue;
                _sels.Add(new ForeignSkin.SelRec { B = s, T = s.transition, S = s.spriteState, C = s.colors });
            }

            root.GetComponentsInChildren<TMP_Text>(true, _txtBuf);
            for (int i = 0; i < _txtBuf.Count; i++)
            {
                TMP_Text t = _txtBuf[i];
                if (!_seen.Add(t)) continue;
                _txts.Add(new ForeignSkin.TxtRec { T = t, C = t.color, F = t.font, M = t.fontSharedMaterial });
                // Same glyph-substitution as our own chrome: Valheim's
                // native fonts miss & ¶ § º etc.
                TMP_FontAsset f = t.fontSize >= 26 ? Fonts.Forum : Fonts.SemiBold;
                // Skips the swap if the chosen font asset is missing or already in use.
                if (f && t.font != f)
                {
                    Fonts.Adopt(t.font);
                    t.font = f;
                    // The material is replaced with the font so the text uses the new font's own
                    // atlas material.
                    t.fontSharedMaterial = f.material;
                }
            }

            _imgBuf.Clear();
            _selBuf.Clear();
            _txtBuf.Clear();
            VanillaSkin.Apply(root);
        }

        public void Restore()
        {
            if (_root == null) return;
            for (int i = 0; i < _imgs.Count; i++)
            {
                ImgRec r = _imgs[i];
                // The Unity bool check skips components that were destroyed after being recorded.
                if (r.I)
                {
                    r.I.sprite = r.S;
                    r.I.type = r.T;
                    r.I.color = r.C;
                    r.I.material = r.M;
                    r.I.pixelsPerUnitMultiplier = r.P;
                }
            }
            for (int i = 0; i < _sels.Count; i++)
            {
                ForeignSkin.SelRec r = _sels[i];
                if (r.B)
                {
                    r.B.transition = r.T;
                    r.B.spriteState = r.S;
                    r.B.colors = r.C;
                }
            }
            for (int i = 0; i < _txts.Count; i++)
            {
                ForeignSkin.TxtRec r = _txts[i];
                if (r.T)
                {
                    r.T.color = r.C;
                    // The font and its material are restored together, and only when the font was
                    // changed.
                    if (r.F && r.T.font != r.F) { r.T.font = r.F; r.T.fontSharedMaterial = r.M; }
                }
            }
            VanillaSkin.Unmark(_root);
            _imgs.Clear();
            _sels.Clear();
            _txts.Clear();
            // Clearing _seen lets the next Tick take fresh snapshots.
            _seen.Clear();
            _root = null;
        }

        private struct ImgRec
        {
            public Image I;
            public Sprite S;
            public Image.Type T;
            public Color C;
            public Material M;
            public float P;
        }

        private struct SelRec
        {
            public Selectable B;
            public Selectable.Transition T;
            public SpriteState S;
            public ColorBlock C;
        }

        private struct TxtRec
        {
            public TMP_Text T;
            public Color C;
            public TMP_FontAsset F;
            public Material M;
        }
    }
}
