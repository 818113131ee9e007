/*
 * Draws the stamina, Eitr and Adrenaline meters plus a minor-action progress bar, each meter shown
 * as a bar with badge or text, as a ring, or as a thin bar. Each frame the outer Tick works out a
 * shared bottom baseline from the ship, mount and panel state. It restacks the rows only when a
 * packed layout key changes, then ticks each row. It stores the top stacked row's Y and height,
 * which TickAction reads to place the action bar above the stack, so Tick should run before
 * TickAction in a frame or the action bar uses the previous frame's values. The Flash and Upgrade
 * methods zero per-row timers that Row.Tick turns into colour and shake effects.
 */
using BepInEx.Configuration;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    // Stamina, Eitr and Adrenaline HUD bars, stacked on the frame.
    public sealed class StaminaView
    {
        const float Width = 320f, Bottom = 112f, RowGap = 8f;
        /// <summary>
        /// MountShift lifts the stack above a mount panel (112 + 72 = 184); with the ship HUD
        /// active it is scaled by 3.75, giving 112 + 270 = 382.
        /// </summary>
        const float BuildShift = 158f, MountShift = 72f;
        // Capacity-scaled width.
        const float LenBase = 70f, LenPerPoint = 2.5f, LenMin = 150f, LenMax = 560f;
        /// <summary>
        /// Height of the action row; the meter rows use 26.
        /// </summary>
        const float ActionH = 32f;
        /// <summary>
        /// Ring diameter, which is also the row height in ring look.
        /// </summary>
        const int RingD = 76;
        /// <summary>
        /// Default slim thickness, also reused as the gap beside the badge and as the text margin.
        /// </summary>
        const float SlimH = 10f;

        /// <summary>
        /// Created on the first Build and then shared by all three rings.
        /// </summary>
        static TextStyle _ringText;

        /// <summary>
        /// Per-meter state; most cache fields start at sentinels (-1, int.MinValue, "\0") so the
        /// first Tick never matches them and pushes the initial layout, text and colours.
        /// </summary>
        sealed class Row
        {
            public RectTransform Root;
            public CanvasGroup Group;
            public Meter Bar;
            public Badge Badge;
            public Color Top, Bottom, Top0, Bottom0;
            public float BaseY;
            public ConfigEntry<bool> Cap;
            public RingGauge Ring;
            public Prefs.Elem El;
            public TextMeshProUGUI Txt;
            public string AccKey = "\0";
            /// <summary>
            /// Starts large so a full meter is treated as long idle until something resets it.
            /// </summary>
            public float Timer = 99999f;
            public float BadgeW = -1f;
            public int Max = -1;
            /// <summary>
            /// Seconds since the last flash or upgrade event; starting at 99 keeps both effects off
            /// (hurt lasts 0.7 s, gain 1.2 s).
            /// </summary>
            public float Flash = 99f, Upgrade = 99f;
            /// <summary>
            /// Last painted colour state: 0 normal, 1 warn, 2 hurt, 3 gain; -1 forces the next
            /// normal repaint.
            /// </summary>
            public int Mode = -1;
            /// <summary>
            /// Turned off for adrenaline so only the other meters get the low-fill warning.
            /// </summary>
            public bool Warn = true;
            public float W = Width;
            /// <summary>
            /// Look is the cast style: 0 bar, 1 ring, 2 slim; Pin, Read and TickN cache the last
            /// applied alignment, readout and tick count.
            /// </summary>
            public int Look = -1, Pin = -1, Read = -1, TickN = -1;
            public int TextA = int.MinValue, TextB = int.MinValue, TextM = -1;
            public float BarW = -1f, Th = -1f;

            /// <summary>
            /// Height used when stacking rows: 76 for a ring, the thickness (or 10) for slim, H0
            /// for a bar.
            /// </summary>
            public float H
            {
                get { return Look == 1 ? RingD : Look == 2 ? (Th > 0 ? Th : SlimH) : H0; }
            }

            float H0
            {
                // Readout 3 collapses the bar row to its bar thickness; every other readout keeps
                // 26.
                get { return El.Readout.Value == 3 ? Th : 26f; }
            }

            public float Ox
            {
                // Half of any width beyond 320, e.g. W = 400 gives 40; rings always get 0.
                get { return Look == 1 ? 0f : (W - Width) * 0.5f; }
            }

            /// <summary>
            /// A ring takes the midpoint of the two gradient colours plus the tint on its disk; a
            /// bar gets the gradient and tints the badge background.
            /// </summary>
            void Paint(Color top, Color bottom, Color tint)
            {
                if (Look == 1)
                {
                    Ring.SetColor(Color.Lerp(top, bottom, 0.5f));
                    Ring.Disk.color = tint;
                    return;
                }
                Bar.SetColors(top, bottom);
                Badge.Bg.color = tint;
            }

            float Thickness(int look)
            {
                // A configured thickness is clamped to 4..24 (30 becomes 24); zero or less falls
                // back to 10 for slim and 12 otherwise.
                return El.Thick.Value > 0 ? Mathf.Clamp(El.Thick.Value, 4f, 24f) : (look == 2 ? SlimH : 12f);
            }

            void ApplyLook(int look)
            {
                Look = look;
                Bar.Root.gameObject.SetActive(look != 1);
                // The badge is hidden here and only shown again by the readout branch in Tick,
                // which runs next because Read is reset below.
                Badge.Root.gameObject.SetActive(false);
                Ring.Root.gameObject.SetActive(look == 1);
                Th = Thickness(look);
                Root.sizeDelta = look == 2 ? new Vector2(W, Th) : (look == 1 ? new Vector2(RingD, RingD) : new Vector2(W, 26f));
                if (look == 2)
                {
                    Bar.Root.anchoredPosition = Vector2.zero;
                    Bar.Resize(W, Th);
                }
                else if (look == 0)
                {
                    // Centres the bar vertically in the row, e.g. (26 - 12) / 2 = 7, matching the
                    // offset used in Build.
                    Root.sizeDelta = new Vector2(W, H0);
                    Bar.Root.anchoredPosition = new Vector2(0, (H0 - Th) * 0.5f);
                }
                // Clearing these caches makes the next Tick redo width, readout and colour for the
                // new look.
                BadgeW = -1f;
                BarW = -1f;
                Read = -1;
                Mode = -1;
            }

            public void Tick(float value, float max, float dt, bool force)
            {
                // The accent is re-read only when its string changes; top is the accent 25% toward
                // white, bottom is the accent at 72% brightness, and a failed parse restores the
                // build colours.
                if (El.AccentS.Value != AccKey)
                {
                    AccKey = El.AccentS.Value;
                    Color accent;
                    if (El.TryAccent(out accent))
                    {
                        Top = Color.Lerp(accent, Color.white, 0.25f);
                        Bottom = new Color(accent.r * 0.72f, accent.g * 0.72f, accent.b * 0.72f, 1f);
                    }
                    else
                    {
                        Top = Top0;
                        Bottom = Bottom0;
                    }
                    // Forces the normal colours to be repainted with the new pair.
                    Mode = -1;
                }

                // A Slim style is written back into config as Bar with readout 3, and with
                // thickness 10 if none is set, so this runs once per setting.
                if (El.Style.Value == Prefs.Look.Slim)
                {
                    if (El.Thick.Value <= 0)
                    {
                        El.Thick.Value = SlimH;
                    }
                    El.Readout.Value = 3;
                    El.Style.Value = Prefs.Look.Bar;
                }
                var look = (int)El.Style.Value;
                // Re-layout also happens when only the thickness setting changed.
                if (look != Look || Thickness(look) != Th)
                {
                    ApplyLook(look);
                }

                Flash += dt;
                Upgrade += dt;

                float fixedW = El.Fixed.Value;
                // A fixed width is clamped to 60..900; otherwise, with the capacity option on,
                // El.Length is given the length constants plus 50 for the stamina row and 0 for
                // the others; else the row is 320 wide.
                float width = fixedW > 0 ? Mathf.Clamp(fixedW, 60f, 900f) : (Cap.Value ? El.Length(max, ReferenceEquals(El, Prefs.Stamina) ? 50f : 0f, LenPerPoint, LenBase, LenMin, LenMax) : Width);
                // Width only applies to bar and slim looks; a ring keeps its diameter.
                if (Look == 0 && width != W)
                {
                    W = width;
                    BadgeW = -1f;
                    BarW = -1f;
                    Root.sizeDelta = new Vector2(width, H0);
                }
                else if (Look == 2 && width != W)
                {
                    W = width;
                    Root.sizeDelta = new Vector2(width, Th);
                    Bar.Resize(width, Th);
                }

                // The readout only matters in bar look: 0 shows the badge, 1 or 2 the text, 3
                // neither, leaving a bare bar at its own thickness.
                int read = Look == 0 ? El.Readout.Value : 0;
                if (read != Read)
                {
                    Read = read;
                    BarW = -1f;
                    TextM = -1;
                    Badge.Root.gameObject.SetActive(Look == 0 && read == 0);
                    Txt.gameObject.SetActive(Look == 0 && (read == 1 || read == 2));

                    if (Look == 0)
                    {
                        Root.sizeDelta = new Vector2(W, H0);
                        Bar.Root.anchoredPosition = new Vector2(0, (H0 - Th) * 0.5f);
                    }
                }

                // A zero max gives an empty meter instead of a division by zero.
                float fill = max > 0 ? value / max : 0f;
                // Warns below 20% fill unless Lack is 2; a null Lack does not suppress it.
                bool warn = Warn && max > 0 && fill < 0.2f && (El.Lack == null || El.Lack.Value != 2);
                bool hurt = Flash < 0.7f, gain = Upgrade < 1.2f;
                // The idle timer only runs while the meter is full and no effect is active.
                if (value < max || warn || hurt || gain)
                {
                    Timer = 0f;
                }
                else
                {
                    Timer += dt;
                }
                // Fully shown when forced, in the editor, with idle hiding off, or before IdleSecs
                // of idle; at 4 per second a full fade takes 0.25 s.
                float target = force || HudEditor.Open || El.IdleHide == null || !El.IdleHide.Value || Timer < El.IdleSecs.Value ? 1f : 0f;
                if (Group.alpha != target)
                {
                    Group.alpha = Mathf.MoveTowards(Group.alpha, target, dt * 4f);
                }

                // The shake offset applies only during a hurt flash with Lack at 0.
                float sx = hurt && El.Lack.Value == 0 ? Alerts.Shake(Flash) : 0f;
                float x = Ox + sx;
                if (Root.anchoredPosition.x != x)
                {
                    Root.anchoredPosition = new Vector2(x, BaseY);
                }
                Bar.SetShape(El.Variant.Value, El.Rot);

                // Position and alpha are already updated; colours and fill are skipped while
                // hidden.
                if (Group.alpha <= 0f)
                {
                    return;                             // Invisible, so skip the rebuild.
                }

                // Priority is hurt, then gain, then warn, then normal.
                if (hurt)
                {
                    float t = Alerts.Flash(Flash, 4f);
                    Paint(Color.Lerp(Top, Alerts.BloodBright, t), Color.Lerp(Bottom, Alerts.BloodDeep, t), Color.Lerp(Color.white, Alerts.RedTint, t));
                    Mode = 2;
                }
                else if (gain)
                {
                    // Scaling by 0.7 / 1.2 maps the 1.2 s gain window onto the same span as the
                    // hurt flash, e.g. Upgrade 0.6 gives 0.35.
                    float t = Alerts.Flash(Upgrade * 0.7f / 1.2f, 1.5f);
                    Paint(Color.Lerp(Top, Alerts.GoldTop, t), Color.Lerp(Bottom, Alerts.GoldBottom, t), Color.Lerp(Color.white, Alerts.GoldTint, t));
                    Mode = 3;
                }
                else if (warn)
                {
                    // The warning blend never drops below 0.35 of the red colours.
                    float t = 0.35f + 0.65f * Alerts.Pulse(1.4f);
                    Paint(Color.Lerp(Top, Alerts.BloodTop, t), Color.Lerp(Bottom, Alerts.BloodBottom, t), Color.Lerp(Color.white, Alerts.RedTint, t));
                    Mode = 1;
                }
                else if (Mode != 0)
                {
                    Mode = 0;
                    Paint(Top, Bottom, Color.white);
                }

                if (Look == 1)
                {
                    Ring.Set(fill);
                    var r = El.Readout.Value;
                    // Ring readout 2 shows a percentage and the others the value rounded up; max
                    // is passed only with ShowMax, else -1.
                    Ring.SetReadout(r, r == 2 ? Mathf.RoundToInt(fill * 100f) : Mathf.CeilToInt(value), El.ShowMax.Value ? Mathf.RoundToInt(max) : -1);
                    return;
                }

                Bar.Set(fill);
                if (Look == 0)
                {
                    if (read == 0)
                    {
                        Badge.Set(Mathf.CeilToInt(value));
                    }
                    // With the badge shown, the bar leaves room for the badge width plus 10;
                    // Badge.Width is read every frame so a wider number resizes the bar.
                    float bw = read == 0 ? W - SlimH - Badge.Width : W;
                    if (bw != BarW)
                    {
                        BarW = bw;
                        Bar.Resize(bw, Th);
                        Txt.rectTransform.sizeDelta = new Vector2(W, Txt.rectTransform.sizeDelta.y);
                    }
                    if (read == 1 || read == 2)
                    {
                        // Pin 0 aligns left, 2 right, anything else centred; centred text has no
                        // margin, the others get 10 on each side.
                        var pin = (int)El.ReadAt.Value;
                        if (pin != Pin)
                        {
                            Pin = pin;
                            Txt.alignment = pin == 2 ? TextAlignmentOptions.MidlineRight : (pin == 0 ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.Midline);
                            Txt.margin = pin == 1 ? Vector4.zero : new Vector4(SlimH, 0, SlimH, 0);
                        }
                        int shown = read == 1 ? Mathf.CeilToInt(value) : Mathf.RoundToInt(fill * 100f);
                        // -1 means value without max and 0 marks percent mode, so the cache check
                        // also catches a switch between modes; e.g. 47.2 of 100 with ShowMax reads
                        // "48 / 100".
                        int denom = read == 1 && El.ShowMax.Value ? Mathf.RoundToInt(max) : (read == 1 ? -1 : 0);
                        if (shown != TextA || denom != TextB || read != TextM)
                        {
                            TextA = shown;
                            TextB = denom;
                            TextM = read;
                            if (read == 1)
                            {
                                Txt.SetText(denom < 0 ? "{0}" : "{0} / {1}", shown, denom);
                            }
                            else
                            {
                                Txt.SetText("{0}%", shown);
                            }
                        }
                    }
                }

                // One tick per 25 points of max, e.g. max 150 gives 6 ticks.
                int ticks = El.Ticks.Value ? Mathf.RoundToInt(max / 25f) : 0;
                if (ticks != TickN)
                {
                    TickN = ticks;
                    Bar.SetTicks(ticks);
                }
            }
        }

        readonly Row _stamina, _eitr, _adrenaline;
        readonly global::Hud _hud;
        readonly RectTransform _action;
        readonly CanvasGroup _actionGroup;
        readonly Meter _actionBar;
        readonly TextMeshProUGUI _actionLabel;
        string _actionText;

        /// <summary>
        /// Also true while the action bar is still fading in or out.
        /// </summary>
        public bool ActionShown { get { return _actionGroup.alpha > 0f; } }
        public RectTransform RefStamina;
        public RectTransform RefEitr;
        public RectTransform RefAdrenaline;
        public RectTransform RefAction;
        /// <summary>
        /// _slots bit 1 means Eitr exists and bit 2 adrenaline; _key packs the layout inputs; both
        /// start at -1 so the first Tick lays out.
        /// </summary>
        int _slots = -1, _key = -1;
        /// <summary>
        /// _topY and _topH are written at the end of Tick and read by TickAction.
        /// </summary>
        float _bottom = -1f, _actionY = -1f, _topY, _topH;

        static readonly Vector3[] Corners = new Vector3[4];

        public RectTransform RowAction { get { return _action; } }
        public RectTransform RowStamina { get { return _stamina.Root; } }
        public RectTransform RowEitr { get { return _eitr.Root; } }
        public RectTransform RowAdrenaline { get { return _adrenaline.Root; } }

        // Top centre of the stacked rows, for the edit panel.
        public Vector3 TopWorld()
        {
            // Picks the highest stacked row: adrenaline if present and not placed on its own, else
            // Eitr, else stamina.
            var hovered = (_slots & 2) != 0 && !Prefs.Adrenaline.Placed ? _adrenaline : (_slots & 1) != 0 && !Prefs.Eitr.Placed ? _eitr : _stamina;
            hovered.Root.GetWorldCorners(Corners);
            // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so corners 1
            // and 2 give the top edge midpoint.
            return (Corners[1] + Corners[2]) * 0.5f;
        }

        public void FlashStamina()
        {
            // Only flashes when alert flashes are enabled and Lack is not 2.
            if (Plugin.AlertFlash.Value && Prefs.Stamina.Lack.Value != 2)
            {
                _stamina.Flash = 0f;
            }
        }

        public void FlashEitr()
        {
            if (Plugin.AlertFlash.Value && Prefs.Eitr.Lack.Value != 2)
            {
                _eitr.Flash = 0f;
            }
        }

        public void UpgradeStamina()
        {
            _stamina.Upgrade = 0f;
        }

        public void UpgradeEitr()
        {
            _eitr.Upgrade = 0f;
        }

        public void FlashAdrenaline()
        {
            // Uses the Upgrade timer, so adrenaline gets the gold gain effect rather than the hurt
            // flash.
            _adrenaline.Upgrade = 0f;
        }

        public StaminaView(Transform root, Transform eitrRoot, Transform adrenalineRoot, Transform actionRoot, global::Hud hud)
        {
            _hud = hud;
            RefStamina = Ui.BC(root, "ref", 0, Bottom, Width, 26);
            RefEitr = Ui.BC(eitrRoot, "ref", 0, Bottom, Width, 26);
            RefAdrenaline = Ui.BC(adrenalineRoot, "ref", 0, Bottom, Width, 26);
            // Stamina amber, Eitr cool blue, Adrenaline red.
            _stamina = Build(root, "stamina", Bottom, Palette.Hex(0xF2CF5C), Palette.Hex(0xC79A2A), Styles.BadgeAmber, TextStyles.BadgeDark, Plugin.StaminaCapacity, Prefs.Stamina);
            _eitr = Build(eitrRoot, "eitr", Bottom + RowGap + 26f, Palette.Hex(0xA6B4F0), Palette.Hex(0x5F6FCF), Styles.BadgeEitr, TextStyles.BadgeLight, Plugin.EitrCapacity, Prefs.Eitr);
            _adrenaline = Build(adrenalineRoot, "adrenaline", Bottom + (RowGap + 26f) * 2f, Palette.Hex(0xF29A6B), Palette.Hex(0xC24A2E), Styles.BadgeAdrenaline, TextStyles.BadgeLight, Plugin.StaminaCapacity, Prefs.Adrenaline);
            // Adrenaline never shows the low-fill warning.
            _adrenaline.Warn = false;

            RefAction = Ui.BC(actionRoot, "ref", 0, Bottom, Width, ActionH);
            _action = Ui.BC(actionRoot, "action", 0, Bottom, Width, ActionH);
            _actionGroup = Ui.Group(_action);
            // The action row starts invisible until TickAction finds an action.
            _actionGroup.alpha = 0f;
            _actionBar = new Meter(_action, "bar", 320, 12, Styles.Track, 2f, 3f, Alerts.GoldTop, Alerts.GoldBottom, new Color(1f, 1f, 1f, 0.25f), 4f, false);
            Ui.Place(_actionBar.Root, 0, 0, 0, 0, Width, 12);
            var label = TextStyles.CardLabel;
            _actionLabel = Ui.Label(_action, "label", label, 0, 0, label.Baseline(1.3f), Width, TextAlignmentOptions.Top);
        }

        static Row Build(Transform root, string name, float bottom, Color top, Color bottom2, BoxStyle badge, TextStyle badgeText, ConfigEntry<bool> cap, Prefs.Elem el)
        {
            // The original colours are kept in Top0 and Bottom0 so a cleared accent can restore
            // them.
            var r = new Row { Root = Ui.BC(root, name, 0, bottom, Width, 26), Top = top, Bottom = bottom2, Top0 = top, Bottom0 = bottom2, BaseY = bottom, Cap = cap, El = el };
            r.Group = Ui.Group(r.Root);
            r.Group.alpha = 0f;
            // The bar is 274 wide (320 - 46), leaving room for the 36-wide badge.
            r.Bar = new Meter(r.Root, "bar", (int)(Width - 46f), 12, Styles.Track, 2f, 3f, top, bottom2, new Color(1f, 1f, 1f, 0.25f), 4f, false);
            Ui.Place(r.Bar.Root, 0, 0, 0, 7, Width - 46f, 12);
            r.Badge = new Badge(r.Root, "badge", badge, badgeText);
            Ui.Place(r.Badge.Root, 1, 0, 0, 0, 36, 26);

            _ringText = _ringText ?? TextStyle.Bold(19f, Palette.Parchment).Shadow(new Color(0f, 0f, 0f, 0.9f), 1, 2);

            var label = TextStyle.SemiBold(13f, Palette.Parchment, 0f).Shadow(new Color(0f, 0f, 0f, 0.95f), 0, 3, 0.3f);
            r.Txt = Ui.Label(r.Root, "read", label, 0.5f, 0f, 0, Width, TextAlignmentOptions.Midline);
            r.Txt.raycastTarget = false;
            var tr = r.Txt.rectTransform;
            tr.pivot = tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 0.5f);
            tr.anchoredPosition = Vector2.zero;
            tr.sizeDelta = new Vector2(Width, 26f);
            r.Txt.gameObject.SetActive(false);
            // Text, badge, bar and ring are all built here; ApplyLook and the readout branch only
            // toggle which are active.
            r.Ring = new RingGauge(r.Root, "ring", RingD, 8f, _ringText);
            Ui.Place(r.Ring.Root, 0.5f, 0f, 0, 0, RingD, RingD);
            r.Ring.Root.gameObject.SetActive(false);
            return r;
        }

        // Progress bar for the player's minor action.
        public void TickAction(Player player, float dt)
        {
            float topY = _topY, topH = _topH;
            string text;
            float progress;
            Player.MinorActionData data;
            player.GetActionProgress(out text, out progress, out data);
            // Only actions with text, data and a duration over 0.5 s get a bar; in the editor a
            // 60% demo stands in.
            bool show = !string.IsNullOrEmpty(text) && data != null && data.m_duration > 0.5f;
            if (!show && HudEditor.Open)
            {
                show = true;
                text = Loc.HudActionDemo;
                progress = 0.6f;
            }

            // When not placed separately, the bar sits 8 above the top row, e.g. a stamina row at
            // 112 with height 26 puts it at 146.
            var y = Prefs.ActionBar.Placed ? Bottom : topY + topH + RowGap;
            if (y != _actionY)
            {
                _actionY = y;
                _action.anchoredPosition = new Vector2(0, y);
            }

            float target = show ? 1f : 0f;
            if (_actionGroup.alpha != target)
            {
                _actionGroup.alpha = Mathf.MoveTowards(_actionGroup.alpha, target, dt * 6f);
            }
            if (!show)
            {
                return;
            }

            // Keeps stamina from idling out while an action runs.
            _stamina.Timer = 0f;
            if (text != _actionText)
            {
                _actionText = text;
                // Localizes only when the action text changes.
                _actionLabel.text = Localization.instance.Localize(text);
            }
            _actionBar.Set(progress);
        }

        // Layout is skipped on the common path.
        public void Tick(Player player, float dt, float panelTop)
        {
            bool staminaSolo = Prefs.Stamina.Placed, eitrSolo = Prefs.Eitr.Placed, adrSolo = Prefs.Adrenaline.Placed;
            bool edit = HudEditor.Open;
            // Ship HUD active gives 382, a visible mount panel 184, a positive panelTop max(112,
            // panelTop + 24), otherwise 112.
            var bottom = _hud.m_shipHudRoot.activeSelf ? Bottom + MountShift * 3.75f : _hud.m_mountPanel != null && _hud.m_mountPanel.activeInHierarchy ? Bottom + MountShift : panelTop > 0 ? Mathf.Max(Bottom, panelTop + 24f) : Bottom;
            float eitrMax = player.GetMaxEitr(), eitr = player.GetEitr();
            float adrenalineMax = player.GetMaxAdrenaline(), adrenaline = player.GetAdrenaline();
            // In the editor, empty pools get placeholder values so every row can be positioned.
            if (edit)
            {
                if (eitrMax <= 0)
                {
                    eitrMax = 100f;
                    eitr = 60f;
                }
                if (adrenalineMax <= 0)
                {
                    adrenalineMax = 100f;
                }
                if (adrenaline <= 0)
                {
                    adrenaline = adrenalineMax * 0.6f;                 // A pool the player never filled
                }
            }
            int slots = (eitrMax > 0 ? 1 : 0) | (adrenalineMax > 0 ? 2 : 0);
            // Placement flags use bits 0-2, the three styles 2 bits each from bits 3, 5 and 7, and
            // the truncated stamina and Eitr heights from bits 9 and 16.
            int key = (staminaSolo ? 1 : 0) | (eitrSolo ? 2 : 0) | (adrSolo ? 4 : 0) | ((int)Prefs.Stamina.Style.Value << 3) | ((int)Prefs.Eitr.Style.Value << 5) | ((int)Prefs.Adrenaline.Style.Value << 7) | ((int)_stamina.H << 9) | ((int)_eitr.H << 16);
            if (bottom != _bottom || slots != _slots || key != _key)
            {
                _bottom = bottom;
                _slots = slots;
                _key = key;
                float sH = _stamina.H + RowGap, eH = _eitr.H + RowGap;
                _stamina.BaseY = staminaSolo ? Bottom : bottom;
                _eitr.BaseY = eitrSolo ? Bottom : (staminaSolo ? bottom : bottom + sH);
                // Rows placed on their own sit at Bottom on their own roots; the others stack,
                // e.g. bottom 112 with 26-high rows puts Eitr at 146 and adrenaline at 180.
                _adrenaline.BaseY = adrSolo ? Bottom : (bottom + ((staminaSolo ? 0f : sH) + ((slots & 1) != 0 && !eitrSolo ? eH : 0f)));
                _stamina.Root.anchoredPosition = new Vector2(_stamina.Ox, _stamina.BaseY);
                _eitr.Root.anchoredPosition = new Vector2(_eitr.Ox, _eitr.BaseY);
                _adrenaline.Root.anchoredPosition = new Vector2(_adrenaline.Ox, _adrenaline.BaseY);
            }
            if (Prefs.Stamina.On.Value)
            {
                _stamina.Tick(player.GetStamina(), player.GetMaxStamina(), dt, false);
            }
            if (eitrMax > 0)
            {
                if (Prefs.Eitr.On.Value)
                {
                    _eitr.Tick(eitr, eitrMax, dt, false);
                }
            }
            else if (_eitr.Group.alpha > 0f)
            {
                _eitr.Group.alpha = 0f;
            }
            if (adrenalineMax > 0 && adrenaline > 0)
            {
                if (Prefs.Adrenaline.On.Value)
                {
                    // Forced visible, so idle hiding never applies to adrenaline while it holds a
                    // value.
                    _adrenaline.Tick(adrenaline, adrenalineMax, dt, true);
                }
            }
            else if (_adrenaline.Group.alpha > 0f)
            {
                // With no adrenaline pool the row hides at once; an emptied pool fades out at 4
                // per second.
                _adrenaline.Group.alpha = adrenalineMax <= 0 ? 0f : Mathf.MoveTowards(_adrenaline.Group.alpha, 0f, dt * 4f);
            }

            // The top shown row still on its stacked slot.
            float topY = _stamina.BaseY;
            // When stamina is placed on its own, nothing stacks above it, so topY stays at its own
            // BaseY.
            if (!staminaSolo)
            {
                if ((slots & 1) != 0 && !eitrSolo)
                {
                    topY = Mathf.Max(topY, _eitr.BaseY);
                }
                if ((slots & 2) != 0 && !adrSolo)
                {
                    topY = Mathf.Max(topY, _adrenaline.BaseY);
                }
            }
            // Adrenaline is checked before Eitr because it stacks above it.
            float topH = _stamina.H;
            if (!staminaSolo)
            {
                if ((slots & 2) != 0 && !adrSolo)
                {
                    topH = _adrenaline.H;
                }
                else if ((slots & 1) != 0 && !eitrSolo)
                {
                    topH = _eitr.H;
                }
            }
            // Kept for the next TickAction call to place the action bar.
            _topY = topY;
            _topH = topH;
        }
    }
}
