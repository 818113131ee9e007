/*
 * Shows item pickups as a short stack of rows at the bottom right of the HUD. Tick drains
 * Notices.Pending each frame. It merges each notice into a live row with the same Key and Kind, or
 * takes a row from Free, which reuses a hidden row, builds a new one up to Pool, or recycles the
 * oldest live row once Notices.Max rows are live. Live rows are then sorted by age and laid out
 * bottom-up, sliding in, holding for Notices.Hold seconds, then sliding out and fading. Fit
 * resizes a row whenever its text changes.
 */
using System;
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    // Pickup popup: a row that slides in from the right and slides off after the hold.
    // The icon sits in the item's own slot tile, the name on the left and the amount on the far right.
    // A row whose item already has one on screen counts up instead of stacking.
    public sealed class PickupFeed
    {
        /// <summary>
        /// Sizes are in pixels before the root's scale; Bottom is the y of the lowest row, and H
        /// plus Gap is the step between rows.
        /// </summary>
        const float Right = 32f, Bottom = 250f, H = 46f, Gap = 8f, MinW = 220f, MaxW = 380f;
        const int Pool = 10;

        static readonly ByAge AgeOrder = new ByAge();
        // Youngest first, so the newest row sits on the bottom.
        sealed class ByAge : IComparer<Entry>
        {
            public int Compare(Entry a, Entry b)
            {
                return a.Age.CompareTo(b.Age);
            }
        }

        readonly RectTransform _root;
        readonly List<Entry> _entries = new List<Entry>(Pool);
        readonly List<Entry> _order = new List<Entry>(Pool);
        /// <summary>
        /// -1 never matches a real size, so the first Tick always applies the scale.
        /// </summary>
        float _size = -1f;

        public static bool On { get { return Notices.Feed; } }

        public PickupFeed(Transform parent)
        {
            _root = Ui.Stretch(parent, "pickupfeed", 0f);
            _root.pivot = new Vector2(1f, 0f);
        }

        Entry Make()
        {
            Entry e = new Entry();
            // Anchored at the bottom-right corner; Tick rewrites the position every frame, so only
            // the size set here lasts.
            e.Root = Ui.Place(Ui.Node(_root, "p" + _entries.Count), 1f, 0f, -Right, Bottom, MinW, H);
            e.Group = Ui.Group(e.Root);
            Ui.Panel(e.Root, Skin.Sliced((int)H, Styles.Glass), Styles.Glass);

            RectTransform bar = Ui.Place(Ui.Node(e.Root, "bar"), 0f, 0.5f, 4f, 0f, 3f, 30f);
            e.Bar = Ui.Img(bar, null, Palette.Moss);

            RectTransform slot = Ui.Place(Ui.Node(e.Root, "slot"), 0f, 0.5f, 14f, 0f, 34f, 34f);
            Ui.Skinned(slot, Skin.Box(34, 34, Styles.SlotHas), Styles.SlotHas.Pad);
            e.Icon = Ui.Icon(slot, "i", null, Color.white, 0.5f, 0.5f, 0f, 0f, 26f);
            e.Icon.preserveAspect = true;
            e.Slot = slot;

            TextStyle name = TextStyles.PickupName;
            // Centers a text box 1.3 line-heights tall in the row, offset by the style's Baseline
            // value.
            e.Name = Ui.Label(e.Root, "n", name, 0f, 58f, (H - name.Size * 1.3f) * 0.5f + name.Baseline(1.3f), 240f, TextAlignmentOptions.TopLeft);
            e.Name.overflowMode = TextOverflowModes.Ellipsis;

            TextStyle amt = TextStyle.Bold(18f, Palette.Moss);
            e.Amount = Ui.Label(e.Root, "a", amt, 1f, -14f, (H - amt.Size * 1.3f) * 0.5f + amt.Baseline(1.3f), 80f, TextAlignmentOptions.TopRight);
            // Rows start hidden with Live false, so Free can hand them out.
            e.Root.gameObject.SetActive(false);
            _entries.Add(e);
            return e;
        }

        /// <summary>
        /// With fewer than Notices.Max rows live it prefers any hidden row; past the cap it steals
        /// the live row with the greatest Age, even when hidden rows exist.
        /// </summary>
        Entry Free()
        {
            int live = 0;
            for (int i = 0; i < _entries.Count; i++) if (_entries[i].Live) live++;
            if (live < Notices.Max)
                for (int i = 0; i < _entries.Count; i++)
                    if (!_entries[i].Live) return _entries[i];
            // Below the noticeCount cap a new row is welcome, and below Pool a new one is what it makes.
            int visible = 0;
            for (int i = 0; i < _entries.Count; i++) if (_entries[i].Live) visible++;
            if (visible < Notices.Max && _entries.Count < Pool) return Make();
            // Every screen slot is taken. Recycle the oldest so the newest still lands.
            Entry oldest = null;
            for (int i = 0; i < _entries.Count; i++)
                if (_entries[i].Live && (oldest == null || _entries[i].Age > oldest.Age)) oldest = _entries[i];
            return oldest;
        }

        void Fit(Entry e)
        {
            float nameW = Ui.Measure(e.Name, e.Name.text).x;
            float numW = Ui.Measure(e.Amount, e.Amount.text).x;
            float icon = e.Slot.gameObject.activeSelf ? 58f : 18f;
            // Width is the icon column, name, number and their paddings, rounded up and clamped:
            // icon 58, name 100 and number 30 give 218, which is raised to 220.
            float w = Mathf.Clamp(Mathf.Ceil(icon + nameW + 16f + numW + 14f), MinW, MaxW);
            e.Root.sizeDelta = new Vector2(w, H);
            e.Name.rectTransform.anchoredPosition = new Vector2(icon, e.Name.rectTransform.anchoredPosition.y);
            // The name gets whatever the icon and number leave, so at the 380 cap a long name is
            // cut with the ellipsis set in Make.
            e.Name.rectTransform.sizeDelta = new Vector2(w - icon - numW - 30f, e.Name.rectTransform.sizeDelta.y);
        }

        public void Tick(float dt, float size)
        {
            // Turning the feed off hides the rows but leaves Pending queued.
            if (!On)
            {
                for (int i = 0; i < _entries.Count; i++)
                    if (_entries[i].Live) { _entries[i].Live = false; _entries[i].Root.gameObject.SetActive(false); }
                return;
            }
            if (size != _size)
            {
                _size = size;
                _root.localScale = new Vector3(size, size, 1f);
            }
            float hold = Notices.Hold;

            while (Notices.Pending.Count > 0)
            {
                Notice n = Notices.Pending.Dequeue();
                Entry hit = null;
                for (int i = 0; i < _entries.Count; i++)
                    if (_entries[i].Live && !_entries[i].Leaving && _entries[i].Key == n.Key && _entries[i].Kind == n.Kind)
                    { hit = _entries[i]; break; }

                if (hit != null)
                {
                    hit.Count += n.Amount;
                    // Capping Age at 0.3, just past the 0.22 s slide-in, restarts the hold without
                    // replaying the entrance; setting Pop to 0 replays the number bump.
                    hit.Age = Mathf.Min(hit.Age, 0.3f);
                    hit.Pop = 0f;
                    // Kind 0 shows the running total, so +3 then +2 reads "+5"; other kinds show
                    // the notice's Value text instead.
                    hit.Amount.text = n.Kind != 0 ? (n.Value ?? "") : "+" + hit.Count;
                    Fit(hit);
                    continue;
                }

                Entry e = Free();
                e.Key = n.Key;
                e.Kind = n.Kind;
                e.Count = n.Amount;
                Color c = Notices.Accent(n.Kind);
                e.Bar.color = c;
                e.Amount.color = c;
                e.Age = 0f;
                e.Pop = 1f;
                // A Y below zero makes the first layout snap to its slot instead of gliding from
                // wherever the reused row was.
                e.Y = -1f;
                e.Live = true;
                e.Leaving = false;
                e.Icon.sprite = n.Icon;
                e.Icon.enabled = n.Icon != null;
                // The slot is toggled only when it changes, and Fit reads that state to pick the
                // icon column width.
                if (e.Slot.gameObject.activeSelf != (n.Icon != null))
                    e.Slot.gameObject.SetActive(n.Icon != null);
                e.Name.text = n.Name;
                e.Amount.text = n.Kind != 0 ? (n.Value ?? "") : "+" + n.Amount;
                Fit(e);

                e.Root.gameObject.SetActive(true);
                // Drawn last so a new row sits above any leaving row it overlaps.
                e.Root.SetAsLastSibling();
            }

            // Stack by arrival: a new row lands on the bottom and everything shifts up.
            _order.Clear();
            for (int i = 0; i < _entries.Count; i++)
                if (_entries[i].Live) _order.Add(_entries[i]);
            if (_order.Count == 0) return;
            // Sorting youngest first puts the newest row at Bottom; a merged row, with its Age cut
            // to 0.3, can move down the stack.
            _order.Sort(AgeOrder);

            float y = Bottom;
            // Frame-rate independent smoothing: at a dt of 1/60, each frame closes about 21% of
            // the gap to the target y.
            float glide = 1f - Mathf.Exp(-dt * 14f);
            for (int k = 0; k < _order.Count; k++)
            {
                Entry e = _order[k];
                e.Age += dt;
                if (e.Age >= hold) e.Leaving = true;

                float t = Mathf.Clamp01(e.Age / 0.22f);
                // Quadratic ease-out over the first 0.22 s; the row starts 40 px to the right and
                // transparent.
                float ease = 1f - (1f - t) * (1f - t);
                // After the hold the row slides 30 px right and fades over 0.45 s, then it is
                // hidden and freed.
                float gone = e.Leaving ? Mathf.Clamp01((e.Age - hold) / 0.45f) : 0f;
                if (gone >= 1f) { e.Live = false; e.Root.gameObject.SetActive(false); continue; }

                e.Y = e.Y < 0f ? y : Mathf.Lerp(e.Y, y, glide);
                e.Root.anchoredPosition = new Vector2(-Right + (1f - ease) * 40f + gone * 30f, e.Y);
                e.Group.alpha = ease * (1f - gone);

                if (e.Pop < 1f)
                {
                    e.Pop = Mathf.Min(1f, e.Pop + dt / 0.22f);
                    // The bump peaks at 1.28x halfway through its 0.22 s and ends at 1; new rows
                    // start with Pop at 1, so only merges bump.
                    float s = 1f + 0.28f * Mathf.Sin(e.Pop * Mathf.PI);
                    e.Amount.rectTransform.localScale = new Vector3(s, s, 1f);
                }

                // Leaving rows take no slot, so the rows above glide down over them while they
                // fade.
                if (!e.Leaving) y += H + Gap;
            }
        }

        sealed class Entry
        {
            public RectTransform Root, Slot;
            public CanvasGroup Group;
            public Image Icon, Bar;
            public TextMeshProUGUI Name, Amount;
            public string Key;
            public int Count, Kind;
            /// <summary>
            /// A Y of -1 marks a row that has not been placed yet.
            /// </summary>
            public float Age, Pop, Y = -1f;
            public bool Live, Leaving;
        }
    }
}
