using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;

namespace LanlaNia.Mods.EnchantTable
{
    /// <summary>
    /// THE HELD EFFECT. A disc with a brass rim and a revolving dashed ring
    /// around it. The centre shows the bare knot when nothing is selected,
    /// and otherwise up to three of the selected icons. Below it sits the
    /// first item's name, or a count when more than one is held.
    ///
    /// The ring spins faster and brightens while the table is busy, and the
    /// whole medallion breathes with it.
    /// </summary>
    internal sealed class Medallion
    {
        /// <summary>
        /// Diameter of the disc; the root is D wide and D + 56 tall so the name line fits under it.
        /// </summary>
        public const float D = 118;

        public readonly RectTransform Root;
        readonly RectTransform _orbit;
        readonly Image _ring;
        readonly Image _empty;
        readonly Image[] _icons = new Image[3];
        readonly TextMeshProUGUI _count, _name;

        float _spin, _glow, _pulse;
        // Change detection: sprites and text are only assigned on a frame
        // that changed them.
        readonly List<RowView> _sel = new List<RowView>(4);
        /// <summary>
        /// Starts at -1 so the first tick always counts as a change, even with nothing selected.
        /// </summary>
        int _lastCount = -1;
        string _lastName, _lastBase;
        int _lastNameCount;
        float _bump;

        public Medallion(Transform parent, float cx, float y)
        {
            // Left edge is cx minus half the disc, so the disc is centred on cx.
            Root = Ui.TL(parent, "med", cx - D * 0.5f, y, D, D + 56);

            var disc = Ui.TL(Root, "disc", 0, 0, D, D);
            // The disc itself.
            _ring = Ui.Img(disc, Skin.Circle(118, Kit.Medallion), Color.white);
            _ring.raycastTarget = false;

            // The revolving rim: a dashed ring just outside it.
            _orbit = Ui.Center(disc, "orbit", 0, 0, D + 20, D + 20);
            var rim = Ui.Img(_orbit, Skin.DashedCircle(138, 1.5f,
                Palette.Rgba(230, 199, 124, 0.5f), 5f, 7f), Color.white);
            rim.raycastTarget = false;

            // Empty: the bare knot, dimmed.
            _empty = Ui.Img(Ui.TL(disc, "empty", 37, 37, 44, 44),
                Icons.Get("knot"), Palette.Rgba(214, 178, 110, 0.3f));
            _empty.preserveAspect = true;
            _empty.raycastTarget = false;

            for (int i = 0; i < _icons.Length; i++)
            {
                // Positioned and sized on the first count change; until then each icon is hidden.
                _icons[i] = Ui.Img(Ui.TL(disc, "i" + i, 0, 0, 56, 56), null, Color.white);
                _icons[i].preserveAspect = true;
                _icons[i].raycastTarget = false;
                _icons[i].enabled = false;
            }

            // The counter badge; it is left empty.
            _count = Kit.Label(disc, "n", TextStyle.SemiBold(15, Palette.Gold),
                78, 88, 40, 24, TextAlignmentOptions.Midline);

            // The name is wider than the disc (D + 134 = 252) and starts at -67, so it overhangs
            // by 67 on each side and stays centred under it.
            _name = Kit.Label(Root, "name", TextStyle.Medium(15, Palette.Parchment),
                -67, D + 14, D + 134, 22, TextAlignmentOptions.Midline);
            _name.richText = true;
        }

        /// <summary>
        /// One tick. The source is the list whose selection is shown.
        /// </summary>
        public void Tick(float dt, ListView source, bool busy)
        {
            int n = 0;
            if (source != null)
            {
                // Fills _sel with at most three rows; the count is read apart, so n may exceed
                // _sel.Count.
                source.CollectSelected(_sel, 3);
                n = source.SelectedCount();
            }
            bool held = n > 0;

            if (n != _lastCount)
            {
                _lastCount = n;
                _empty.enabled = !held;

                // Only three icons exist, so a larger count shows three.
                int show = Mathf.Min(n, 3);
                // Fewer icons are drawn larger: 58 for one, 46 for two, 40 for three.
                float sz = show == 1 ? 58 : (show == 2 ? 46 : 40);
                float step = show == 2 ? 28f : 34f;
                for (int i = 0; i < _icons.Length; i++)
                {
                    // Also bounded by _sel.Count, in case the collected rows are fewer than the
                    // count.
                    bool on = i < show && i < _sel.Count;
                    _icons[i].enabled = on;
                    if (!on) continue;
                    // Offsets are symmetric about the centre: with three icons and step 34 they
                    // are -34, 0 and 34; with two and step 28, -14 and 14.
                    float ox = (i - (show - 1) * 0.5f) * step;
                    var rt = _icons[i].rectTransform;
                    rt.sizeDelta = new Vector2(sz, sz);
                    // 59 is half the disc (D / 2), so each icon is centred on the disc before the
                    // offset.
                    rt.anchoredPosition = new Vector2(59 - sz * 0.5f + ox, -(59 - sz * 0.5f));
                    _icons[i].sprite = _sel[i].IconSprite;
                }
                _count.text = "";
                // A short swell of the front icon whenever the count changes.
                _bump = 1f;
            }
            if (held)
            {
                // A reorder changes no count, so the sprites are tracked on
                // every frame.
                for (int i = 0; i < _sel.Count && i < _icons.Length; i++)
                {
                    Sprite want = _sel[i].IconSprite;
                    if (_icons[i].sprite != want) _icons[i].sprite = want;
                }
                string nm = _sel[0].NameText;
                // Compares by reference, so an equal but new string still triggers the update; the
                // count is checked too because the label changes from name to count.
                if ((object)nm != (object)_lastBase || n != _lastNameCount)
                {
                    _lastBase = nm;
                    _lastNameCount = n;
                    _lastName = nm;
                    _name.text = n > 1 ? string.Format(Loc.TableSelected, n) : nm;
                }
                // The colour is set on every frame so a rarity change with the same name and count
                // still shows.
                _name.color = n > 1 ? Palette.Gold : Kit.NameColor(_sel[0].Rarity);
            }
            else if (_lastName != "")
            {
                // Clearing _lastBase makes the next selection rewrite the name even when it is the
                // same string object.
                _lastName = ""; _lastBase = null;
                _name.text = "";
            }

            // The rim quickens and brightens while busy.
            float tg = busy ? 1.0f : (held ? 0.55f : 0.15f);
            _glow = Kit.Ease(_glow, tg, 8, dt);
            // Degrees per second: 90 while busy, 14 when held, 6 when empty.
            _spin += dt * (busy ? 90 : (held ? 14 : 6));
            _orbit.localRotation = Quaternion.Euler(0, 0, -_spin);

            _pulse += dt * (busy ? 9f : 2f);
            // The disc is brighter while something is held.
            _ring.color = held ? new Color(1, 1, 1, 0.75f + 0.25f * _glow)
                               : new Color(1, 1, 1, 0.7f);

            if (_bump > 0f)
            {
                // Falls from 1 to 0 over a quarter second; Sin(bump * PI) is 0 at both ends, so
                // the swell peaks at 1.12 mid-way and ends at scale 1.
                _bump = Mathf.MoveTowards(_bump, 0f, dt * 4f);
                float g = 1f + 0.12f * Mathf.Sin(_bump * Mathf.PI);
                _icons[0].rectTransform.localScale = Vector3.one * g;
            }
            // At rest the scale is exactly 1, so the breathing stops cleanly once the table is
            // idle.
            float breathe = 1.0f + (busy ? 0.035f * Mathf.Sin(_pulse) : 0f);
            Root.localScale = Vector3.one * breathe;
            _empty.rectTransform.localScale = Vector3.one * (1f + 0.06f * Mathf.Sin(_pulse * 0.5f));
        }
    }
}
