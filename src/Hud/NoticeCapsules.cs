/*
 * Turns queued notices into on-screen capsules, grouped by the group that Notices.Group gives each
 * notice kind. Tick drains Notices.Pending through Take, which merges a notice into a matching
 * line of the newest open capsule of its group, appends a new line, or opens a new capsule. Tick
 * then eases each capsule's height, vertical slot, fade and slide-out, and advances the caller's
 * running y offset. Capsules and lines go back to free stacks instead of being destroyed, so
 * NewCap and NewLine must reset every per-use field. _caps stays ordered by group, so capsules of
 * one group sit together on screen.
 */
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Ui = LanlaNia.Components.Ui;

namespace LanlaNia.Hud;

// Kind-grouped capsules for the notices.
public sealed class NoticeCapsules
{
    /// <summary>
    /// LineH is one line's height, Pad the inset above and below the lines, MinW the width a
    /// capsule or line is built at, MaxW the widest a capsule may grow, and Gap the vertical space
    /// between capsules.
    /// </summary>
    const float LineH = 30, Pad = 7f, MinW = 230, MaxW = 460, Gap = 10f;
    /// <summary>
    /// Open capsules beyond this count make Take mark the earliest non-leaving one in list order as
    /// leaving.
    /// </summary>
    const int MaxCaps = 4;
    const float FitW = 96f; // the narrowest a capsule gets
    /// <summary>
    /// Notice kinds compared against Notice.Kind: Drop lines show "+amount" and sum repeats, while
    /// Dropped lines sum only for one key prefix.
    /// </summary>
    const int Drop = 0, Dropped = 3;

    readonly RectTransform _root;
    readonly float _left;
    /// <summary>
    /// Ordered by Cap.Set ascending, and within one group newer capsules come later.
    /// </summary>
    readonly List<Cap> _caps = new(MaxCaps + 1);
    // Capsules and lines that leave are pooled here for reuse.
    readonly Stack<Cap> _freeCaps = new(MaxCaps);
    readonly Stack<Line> _freeLines = new(16);

    public NoticeCapsules(RectTransform root, float left) { _root = root; _left = left; }

    // Each capsule has a fixed sort key, so inserting keeps the list sorted for free.
    Cap NewCap(int group)
    {
        var c = _freeCaps.Count > 0 ? _freeCaps.Pop() : null;
        if (c == null)
        {
            c = new Cap();
            c.Root = Ui.TL(_root, "notice", _left, 0, MinW, 44);
            c.Group = Ui.Group(c.Root);
            Ui.Panel(c.Root, Skin.Sliced(44, Styles.Card), Styles.Card);
        }
        // H and Y at -1 mean "not placed yet", so the first Tick snaps to the target instead of
        // easing from a pooled capsule's stale position.
        c.Idle = 0; c.Out = 0; c.H = c.Y = -1; c.W = 0; c.Leaving = false; c.Set = group;
        c.Group.alpha = 0;
        c.Root.gameObject.SetActive(true);

        // Walks back past capsules of a greater group. With groups [0,1,1,2], a new group-1
        // capsule goes in at index 3, after the existing group-1 capsules.
        int i = _caps.Count;
        while (i > 0 && _caps[i - 1].Set > group) i--;
        _caps.Insert(i, c);
        return c;
    }

    void FreeCap(Cap c)
    {
        // Lines go back to the shared line pool but stay parented here until NewLine reparents
        // them to whichever capsule reuses them.
        for (int i = 0; i < c.Lines.Count; i++)
        {
            c.Lines[i].Root.gameObject.SetActive(false);
            _freeLines.Push(c.Lines[i]);
        }
        c.Lines.Clear();
        c.Root.gameObject.SetActive(false);
        _freeCaps.Push(c);
    }

    /// <summary>
    /// In = 0 starts the slide-in, and Pop = 1 means no value pop is running.
    /// </summary>
    Line NewLine(Cap c)
    {
        var l = _freeLines.Count > 0 ? _freeLines.Pop() : null;
        if (l == null)
        {
            l = new Line();
            l.Root = Ui.TL(c.Root, "l", 0, 0, MinW, LineH);
            l.Group = Ui.Group(l.Root);
            l.Slot = Ui.Place(Ui.Node(l.Root, "slot"), 0, 0.5f, 9, 0, 26, 26);
            Ui.Skinned(l.Slot, Skin.Circle(26, Styles.Circ40), Styles.Circ40.Pad);
            l.Icon = Ui.Icon(l.Slot, "i", null, Color.white, 0.5f, 0.5f, 0, 0, 16);
            l.Icon.preserveAspect = true;
            var name = TextStyles.PickupName;
            // The y offset centres a line box of size × 1.3 within LineH and then adds the font
            // baseline. The width of 300 is replaced by Width once the capsule's width is known.
            l.Name = Ui.Label(l.Root, "n", name, 0, 43, (LineH - name.Size * 1.3f) * 0.5f + name.Baseline(1.3f), 300, TextAlignmentOptions.TopLeft);
            l.Name.overflowMode = TextOverflowModes.Ellipsis;
            var val = TextStyle.Bold(18, Palette.Moss);
            l.Value = Ui.Label(l.Root, "v", val, 1, -14, (LineH - val.Size * 1.2f) * 0.5f + val.Baseline(1.2f), 140, TextAlignmentOptions.TopRight);
        }
        else l.Root.SetParent(c.Root, false);
        l.In = 0; l.Pop = 1; l.Group.alpha = 0;
        // Clears any scale left over from a pop that was cut short when the line was pooled.
        l.Value.rectTransform.localScale = Vector3.one;
        // Places the line in the next free slot. For example, with two lines already present the
        // new one sits at -(7 + 2 × 30) = -67.
        l.Root.anchoredPosition = new Vector2(0, -(Pad + c.Lines.Count * LineH));
        l.Root.gameObject.SetActive(true);
        c.Lines.Add(l);
        return l;
    }

    /// <summary>
    /// Key and Kind become the identity that Take matches repeats against. The icon slot shows only
    /// when the notice carries an icon.
    /// </summary>
    static void Fill(Line l, Notice n)
    {
        l.Key = n.Key;
        l.Kind = n.Kind;
        l.Amount = n.Amount;
        l.Icon.sprite = n.Icon;
        l.Slot.gameObject.SetActive(n.Icon != null);
        l.Name.text = n.Name;
        l.Value.color = Notices.Accent(n.Kind);
        SetValue(l, n);
    }

    static void SetValue(Line l, Notice n)
    {
        // Drop lines display the line's running amount, and other kinds show the notice's own
        // Value or nothing.
        l.Value.text = n.Kind == Drop ? "+" + l.Amount : (n.Value ?? "");

        // The name starts right of the icon, the value brackets the right side — whatever is left
        // between them is its budget, so growing value text shifts rather than resizes it.
        float x = l.Slot.gameObject.activeSelf ? 43 : 14;
        l.Name.rectTransform.anchoredPosition = new Vector2(x, l.Name.rectTransform.anchoredPosition.y);
        // W is the width this line wants. With x = 43, a 100-wide name and a 30-wide value, it is
        // ceil(43 + 100 + 16 + 30 + 16) = 205. Without a value, 18 is added after the name
        // instead.
        float vw = l.Value.text.Length > 0 ? Ui.Measure(l.Value, l.Value.text).x : 0;
        float nw = Ui.Measure(l.Name, l.Name.text).x;
        l.W = Mathf.Ceil(x + nw + (vw > 0 ? 16 + vw + 16 : 18));
    }

    // Newest capsule of this sort that is still taking lines.
    Cap OpenCap(int group)
    {
        // Searching from the end makes the newest capsule of the group win. A capsule stops
        // accepting once its Idle reaches Notices.Hold.
        for (int i = _caps.Count - 1; i >= 0; i--)
        {
            var c = _caps[i];
            if (c.Set == group && !c.Leaving && c.Idle < Notices.Hold) return c;
        }
        return null;
    }

    void DropOldest(Cap c)
    {
        var l = c.Lines[0];
        c.Lines.RemoveAt(0);
        l.Root.gameObject.SetActive(false);
        _freeLines.Push(l);
    }

    void Take(Notice n)
    {
        int group = Notices.Group(n.Kind);
        var cap = OpenCap(group);
        if (cap != null)
        {
            // Collapse: the same thing twice is one line with the total, not two lines.
            for (int i = 0; i < cap.Lines.Count; i++)
            {
                var l = cap.Lines[i];
                // A repeat must match on both key and kind.
                if (l.Key != n.Key || l.Kind != n.Kind) continue;

                if (n.Kind == Drop) l.Amount += n.Amount;
                else if (n.Kind == Dropped && n.Amount > 0 && n.Key.StartsWith("s:$msg_dropped", System.StringComparison.Ordinal))
                {
                    // Dropped counts add up on the line too.
                    l.Amount += n.Amount;
                    n.Value = "×" + l.Amount;
                }
                // Back-fills the icon when the first notice for this line had none.
                if (n.Icon != null && l.Icon.sprite == null) { l.Icon.sprite = n.Icon; l.Slot.gameObject.SetActive(true); }
                SetValue(l, n);
                l.Pop = 0; // pops the value each time it changes, but never slides — same spot, new number
                // Resetting Idle keeps the capsule open and postpones its fade-out.
                cap.Idle = 0;
                Width(cap);
                return;
            }
        }

        // Drops the oldest lines until one slot is free. The remaining lines' target slots move
        // up, and Tick eases them there.
        if (cap != null)
            while (cap.Lines.Count >= Notices.Max) DropOldest(cap);

        if (cap == null)
        {
            // Past the cap of open capsules the oldest stops taking lines — it never truncates one already shown.
            int open = 0;
            // When open capsules already number MaxCaps, enough are marked leaving, in list order,
            // for the new capsule to bring the count back to MaxCaps.
            for (int i = 0; i < _caps.Count; i++) if (!_caps[i].Leaving) open++;
            for (int i = 0; i < _caps.Count && open >= MaxCaps; i++)
                if (!_caps[i].Leaving) { _caps[i].Leaving = true; open--; }
            cap = NewCap(group);
        }

        Fill(NewLine(cap), n);
        cap.Idle = 0;
        Width(cap);
    }

    static void Width(Cap c)
    {
        // Capsule width is the widest line's wanted width, never below FitW and never above MaxW.
        float w = FitW;
        for (int i = 0; i < c.Lines.Count; i++) w = Mathf.Max(w, c.Lines[i].W);
        c.W = Mathf.Min(w, MaxW);

        // Each line brackets its value from its own measure, so it is given the bracket explicitly.
        w = c.W;
        for (int i = 0; i < c.Lines.Count; i++)
        {
            var l = c.Lines[i];
            l.Root.sizeDelta = new Vector2(w, LineH);
            float vw = l.Value.text.Length > 0 ? Ui.Measure(l.Value, l.Value.text).x : 0;
            // The name gets what remains after its x, the value width and a LineH gap, or 12
            // without a value. For example, w = 205, x = 43 and vw = 30 give 205 − 43 − 60 = 102.
            l.Name.rectTransform.sizeDelta = new Vector2(w - l.Name.rectTransform.anchoredPosition.x - (vw > 0 ? vw + LineH : 12), l.Name.rectTransform.sizeDelta.y);
        }
    }

    /// <summary>
    /// Returns every capsule and its lines to the pools.
    /// </summary>
    public void Clear()
    {
        for (int i = 0; i < _caps.Count; i++) FreeCap(_caps[i]);
        _caps.Clear();
    }

    // y is the running offset, updated so the log below follows the capsules' height.
    public void Tick(float dt, ref float y)
    {
        // When Notices.Capsule is off, pending notices are left in the queue.
        if (Notices.Capsule) while (Notices.Pending.Count > 0) Take(Notices.Pending.Dequeue());
        if (_caps.Count == 0) return;

        float hold = Notices.Hold;
        // Frame-rate-independent easing factor at a rate of 14 per second. At dt = 1/60 it is
        // about 0.21 of the remaining distance per frame.
        float k = 1f - Mathf.Exp(-dt * 14);
        for (int i = 0; i < _caps.Count; i++)
        {
            var c = _caps[i];
            c.Idle += dt;
            if (c.Idle >= hold) c.Leaving = true;
            if (c.Leaving)
            {
                // Out runs from 0 to 1 over 0.4 s. At 1 the capsule is pooled, and i-- keeps the
                // next capsule from being skipped.
                c.Out += dt / 0.40f;
                if (c.Out >= 1f) { FreeCap(c); _caps.RemoveAt(i--); continue; }
            }

            // Target height. For example, three lines give 7 × 2 + 3 × 30 = 104.
            float h = Pad * 2 + c.Lines.Count * LineH;
            c.H = c.H < 0 ? h : Mathf.Lerp(c.H, h, k);
            if (Mathf.Abs(c.H - h) < 0.5f) c.H = h;
            // Y eases toward the running offset, so capsules below slide up when one above shrinks
            // or leaves.
            c.Y = c.Y < 0 ? y : Mathf.Lerp(c.Y, y, k);

            float fade = Mathf.Clamp01(c.Idle / 0.18f);
            // Fade-in lasts 0.18 s of Idle. Taking the maximum with the current alpha stops an
            // Idle reset from dimming a capsule that is already visible, and once leaving, alpha
            // is 1 − Out.
            float alpha = c.Out > 0 ? 1 - c.Out : Mathf.Max(c.Group.alpha, fade);
            c.Group.alpha = alpha;
            c.Root.sizeDelta = new Vector2(c.W, c.H);
            // Leaving pulls left.
            c.Root.anchoredPosition = new Vector2(_left - c.Out * 24, -c.Y);

            for (int l = 0; l < c.Lines.Count; l++)
            {
                var line = c.Lines[l];
                float target = -(Pad + l * LineH);
                if (line.In < 1f)
                {
                    line.In = Mathf.Min(1, line.In + dt / 0.22f);
                    // Quadratic ease-out over 0.22 s, sliding the line in from 10 units to the
                    // left.
                    float e = 1 - (1 - line.In) * (1 - line.In);
                    line.Group.alpha = e;
                    line.Root.anchoredPosition = new Vector2(-10 * (1 - e), target);
                }
                else
                {
                    // Settled lines still converge on their slot at the capsule's own rate,
                    // snapping at <0.5px.
                    float cy = line.Root.anchoredPosition.y;
                    if (cy != target)
                        line.Root.anchoredPosition = new Vector2(0,
                            Mathf.Abs(cy - target) < 0.5f ? target : Mathf.Lerp(cy, target, k));
                }
                if (line.Pop < 1f)
                {
                    line.Pop = Mathf.Min(1, line.Pop + dt / 0.22f);
                    // The value scales 1 → 1.28 → 1 along a half sine over 0.22 s, and Take
                    // restarts it by setting Pop to 0.
                    float s = 1 + 0.28f * Mathf.Sin(line.Pop * Mathf.PI);
                    line.Value.rectTransform.localScale = new Vector3(s, s, 1);
                }
            }

            // The space this capsule takes shrinks with (1 − Out), so the capsules below close the
            // gap while it leaves.
            y += (c.H + Gap) * (1 - c.Out);
        }
    }

    /// <summary>
    /// In and Pop are slide-in and value-pop progress from 0 to 1. W is the width SetValue
    /// measured, and Key, Kind and Amount are the merge identity and running total.
    /// </summary>
    private sealed class Line
    {
        public RectTransform Root;
        public CanvasGroup Group;
        public Image Icon;
        public RectTransform Slot;
        public TextMeshProUGUI Name, Value;
        public string Key;
        public int Amount;
        public int Kind;
        public float In;
        public float W;
        public float Pop = 1;
    }

    /// <summary>
    /// Idle counts seconds since the last notice and Out is leave progress. W, H and Y are the
    /// current width, eased height and eased offset, with -1 meaning unset. Set is the group sort
    /// key.
    /// </summary>
    private sealed class Cap
    {
        public RectTransform Root;
        public CanvasGroup Group;
        public readonly List<Line> Lines = new(10);
        public float Idle, Out, W, H = -1, Y = -1;
        public bool Leaving;
        public int Set;
    }
}
