/*
 * Builds and drives a HUD hotbar: eight slots for bound items, a strip of quick (food) slots or a
 * collapsed pill in its place, an action or tool strip, and a quiver strip. The constructor
 * creates every widget, reference rect and frame once. Tick runs each frame with the player: it
 * reads the inventory and preferences, fills or clears slots, toggles visibility only when a count
 * or mode changes, and then calls Layout. Layout eases slots toward targets through per-index
 * caches (0-7 bar, 8-13 quick, 14-21 actions), writes the frames, and sets the values behind Under
 * and RightEdge.
 */
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Pad = LanlaNia.Core.Pad;
using InvSlots = LanlaNia.Inv.Slots;

namespace LanlaNia.Hud;

/// <summary>Hotbar, its quick slots, action-item slots and quiver above it.</summary>
public sealed class HotbarView
{
    /// <summary>
    /// The bar's full length is Slots * (Size + Gap) - Gap = 8 * 62 - 6 = 490, which is the width
    /// given to RefSlots and FrameSlots.
    /// </summary>
    public const int   Slots = 8, Size = 56, Gap = 6;
    public const float Left = 32f, Top = 28f;
    /// <summary>
    /// Starting positions for the divider, quick strip and pill; Layout eases them away from these
    /// values once it runs.
    /// </summary>
    private const float DividerX = 534f, QuickLeft = 547f, PillX = 543f;
    /// <summary>
    /// BottomEdge equals Top plus one slot: 28 + 56 = 84.
    /// </summary>
    public const float BottomEdge = 84f;
    private const int   ActSize = 44;
    private const float ActGap = 8f, ActTop = 92f;
    /// <summary>
    /// FadeN sizes the fade and move caches (8 bar + 6 quick + 8 action = 22), and the same value
    /// is used as the hide toggle's thickness.
    /// </summary>
    private const int   AmmoMax = 12, ActMax = 8, FadeN = 22;
    /// <summary>
    /// Static switch that lets PovTools show the tool strip without Alt held.
    /// </summary>
    public static bool PovToolsForced;

    /// <summary>
    /// _ammoBa records whether ammo last came from the inventory's bottom row; when that source
    /// changes, the quiver key labels are rebuilt.
    /// </summary>
    private bool  _pov, _ammoBa, _actShown;
    /// <summary>
    /// _keyRoom is 18 when any quick or action slot draws its key below, else 0, and it widens the
    /// pitch of vertical strips. _moveK is this frame's easing fraction.
    /// </summary>
    private float _keyRoom, _hideX, _moveK;
    /// <summary>
    /// Alpha change per frame, dt * 5, so a full fade lasts about a fifth of a second.
    /// </summary>
    private float _fadeStep;
    /// <summary>
    /// Hide-empty flags for the bar, food and action strips, copied at the start of each Tick for
    /// Fade and Layout to read.
    /// </summary>
    private bool  _heS, _heF, _heA;

    private readonly RectTransform _divider, _hide, _pill;
    private readonly Image _hideBg, _pillBg;
    private readonly TextMeshProUGUI _pillText;
    private readonly Keycap _pillKey;
    private readonly Sprite _hideN, _hideH;
    /// <summary>
    /// Not readonly because the pill sprites are rebuilt whenever the pill's width changes.
    /// </summary>
    private Sprite _pillN, _pillH;
    private string _lang;
    private float  _pillW;
    /// <summary>
    /// Gamepad selection in 0-7; it starts at slot 0.
    /// </summary>
    private int    _sel;

    /// <summary>
    /// Ref rects keep the nominal full-size area, while the Frame rects follow what is actually
    /// visible.
    /// </summary>
    public RectTransform RefSlots, RefFood, RefActions, RefQuiver;
    public RectTransform FrameSlots, FrameFood, FrameActions, FrameQuiver;

    /// <summary>
    /// Each flag is true when at least one slot of that strip holds an item; Tick recomputes them
    /// every frame.
    /// </summary>
    public bool FoodBusy, ActionBusy, QuiverBusy;

    /// <summary>
    /// Initial toggle position: with the starting three quick slots, 547 + 3 * 62 + 2 = 735.
    /// </summary>
    private float HideX => QuickLeft + _count * (Size + Gap) + 2f;

    /// <summary>
    /// _ammoN is -1 before the first Tick, and that is reported as 0.
    /// </summary>
    public int  AmmoCount => _ammoN < 0 ? 0 : _ammoN;
    /// <summary>
    /// The unsigned cast turns negative indices into large ones, so -1 and 12 both return null.
    /// </summary>
    public Slot AmmoSlot(int i) => (uint)i < AmmoMax ? _ammo[i] : null;

    /// <summary>
    /// Zero unless an action or quiver strip hangs below the bar or the bar is vertical and taller
    /// than a slot; otherwise it is the eased floor from Layout.
    /// </summary>
    public float Under => _actShown || _vertExt ? _under : 0f;
    public float Bottom => BottomEdge + Under;
    /// <summary>
    /// In native quick mode the right end is the toggle's far side, or the slot column's right side
    /// when vertical; in pill mode it is the pill's end. Both are divided by _kF to bring them back
    /// to hotbar scale. If the food strip is placed, or in mode 0, the eased bar end is used.
    /// </summary>
    public float RightEdge => _shown == 1 && !Prefs.HotFood.Placed ? (Prefs.HotFood.Vertical ? _qLeft + Size : _hideX + 22f) / _kF
                            : _shown == 2 && !Prefs.HotFood.Placed ? (_pillX + _pillW) / _kF : _hotRight;

    private static RectTransform Node(Transform parent, string name, float x, float y, float w, float h)
        => Ui.TL(parent, name, x, y, w, h);

    /// <summary>
    /// The last applied quick-slot count; it starts at 3 to match the initial HideX.
    /// </summary>
    private int _count = 3;
    private readonly Slot[]  _act   = new Slot[ActMax];
    private readonly Slot[]  _ammo  = new Slot[AmmoMax];
    private readonly float[] _ammoX = new float[AmmoMax];
    /// <summary>
    /// The -1 sentinels make the first Tick apply ammo visibility and key labels; _ammoLeft below 0
    /// makes Layout snap instead of ease.
    /// </summary>
    private int   _ammoN = -1, _ammoKeys = -1;
    private float _ammoLeft = -1f;
    private int   _actN = -1;
    /// <summary>
    /// The initial values match a full horizontal bar: _hotRight 522 = Left 32 + 490.
    /// </summary>
    private float _under = 52f, _hotRight = 522f, _divX = DividerX, _pillX = PillX;
    private bool  _divOn = true;
    private readonly float[] _cx = new float[FadeN], _fx = new float[FadeN];
    private readonly bool[]  _vv = new bool[FadeN];
    private readonly bool[]  _quickEmpty = new bool[6];
    private readonly bool[]  _actEmpty = new bool[ActMax];
    private readonly Slot[]  _slots = new Slot[Slots];
    private readonly float[] _alpha = new float[FadeN];
    private readonly bool[]  _used = new bool[Slots];
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>(Slots);
    private readonly Slot[]  _quick = new Slot[6];
    private bool  _nums = true;
    /// <summary>
    /// These -1 sentinels never equal a real mode, version, selection or shape key, so the first
    /// Tick rebuilds each of them.
    /// </summary>
    private int   _shown = -1, _keyVersion = -1, _selShown = -1, _shapeKey = -1;
    /// <summary>
    /// The food strip's scale ratio from the last Layout; RightEdge divides by it.
    /// </summary>
    private float _kF = 1f;

    public HotbarView(Transform root, Transform foodRoot, Transform actRoot, Transform quiverRoot)
    {
        RefSlots     = Node(root,       "ref",   Left,      Top,    490f,    Size);
        RefFood      = Node(foodRoot,   "ref",   QuickLeft, Top,    Size,    Size);
        RefActions   = Node(actRoot,    "ref",   Left,      ActTop, ActSize, ActSize);
        RefQuiver    = Node(quiverRoot, "ref",   Left,      ActTop, ActSize, ActSize);
        FrameSlots   = Node(root,       "frame", Left,      Top,    490f,    Size);
        FrameFood    = Node(foodRoot,   "frame", QuickLeft, Top,    Size,    Size);
        FrameActions = Node(actRoot,    "frame", Left,      ActTop, ActSize, ActSize);
        FrameQuiver  = Node(quiverRoot, "frame", Left,      ActTop, ActSize, ActSize);

        // Every slot starts fully visible, so Fade only has work once a slot should hide.
        for (int i = 0; i < FadeN; i++) _alpha[i] = 1f;
        // The position caches are seeded with the positions created below, so the first Move eases
        // from where a slot really sits. For example, bar slot index 2 is at 32 + 2 * 62 = 156.
        for (int i = 0; i < Slots; i++)  _cx[i] = Left + i * (Size + Gap);
        for (int i = 0; i < 6; i++)      _cx[Slots + i] = QuickLeft + i * (Size + Gap);
        for (int i = 0; i < ActMax; i++) _cx[Slots + 6 + i] = Left + i * (ActSize + Gap);
        _hideX = HideX;

        // Slot labels run from 1 to 8, matching the 1-based index that UseHotbarItem takes.
        for (int i = 0; i < Slots; i++)
            _slots[i] = new Slot(root, "slot" + (i + 1), Left + i * (Size + Gap), Top, Size, 40, (i + 1).ToString(), true);

        _divider = Ui.TL(root, "qdiv", DividerX, 36f, 1f, 40f);
        Ui.Img(_divider, null, Palette.Brass30);

        for (int i = 0; i < _quick.Length; i++)
        {
            var s = new Slot(Ui.TL(foodRoot, "quick" + (i + 1), QuickLeft + i * (Size + Gap), Top, Size, Size),
                             Size, 40, null, true, true, false);
            s.EnableFood();
            _quick[i] = s;
        }
        // Action and ammo slots start inactive; Tick activates only the first N that it needs.
        for (int i = 0; i < _act.Length; i++)
        {
            var s = new Slot(Ui.TL(actRoot, "act" + (i + 1), Left + i * (ActSize + Gap), ActTop, ActSize, ActSize),
                             ActSize, 30, null, true, true, false);
            s.SetGhost(Icons.Get("grab"), 20f, Palette.Brass30);
            s.Root.gameObject.SetActive(false);
            _act[i] = s;
        }
        for (int i = 0; i < _ammo.Length; i++)
        {
            var s = new Slot(Ui.TL(quiverRoot, "ammo" + (i + 1), Left + i * (ActSize + Gap), ActTop, ActSize, ActSize),
                             ActSize, 30, null, true, true, false);
            s.SetGhost(Icons.Get("arrow"), 20f, Palette.Brass30);
            s.Root.gameObject.SetActive(false);
            _ammo[i] = s;
        }

        // The toggle's sprites are built once at a fixed size, unlike the pill's, which follow its
        // width.
        _hideN  = Skin.Box(FadeN, Size, Styles.HudToggle, -1);
        _hideH  = Skin.Box(FadeN, Size, Styles.HudToggleHover, -1);
        _hide   = Ui.TL(foodRoot, "qhide", HideX, Top, 22f, Size);
        _hideBg = Ui.Img(_hide, _hideN, Color.white);
        _hideBg.raycastTarget = true;
        Ui.Icon(_hide, "i", Icons.Get("chev"), Palette.Brass, 0.5f, 0.5f, 0f, 0f, 14f).preserveAspect = true;
        Hook(_hide, _hideBg, _hideN, _hideH, false);

        _pill   = Ui.TL(foodRoot, "qpill", PillX, Top, 80f, Size);
        _pillBg = Ui.Img(_pill, null, Color.white);
        _pillBg.raycastTarget = true;
        Ui.Icon(_pill, "i", Icons.Get("chevr"), Palette.Brass, 0f, 0.5f, 8f, 0f, 14f).preserveAspect = true;
        TextStyle style = TextStyles.HudPill;
        // The vertical offset centers a 1.3-line text box in the 56 px slot and then shifts it by
        // the style's baseline.
        _pillText = Ui.Label(_pill, "t", style, 0f, Top, (Size - style.Size * 1.3f) * 0.5f + style.Baseline(1.3f), 120f,
                             TextAlignmentOptions.TopLeft);
        _pillKey = new Keycap(_pill, "k", 18, 20f, 5f, Styles.KeySmall, TextStyles.KeyTiny);
        Ui.Place(_pillKey.Root, 0f, 0.5f, 0f, 0f, 20f, 18f);
        // The pill passes null sprites; its handlers read _pillN and _pillH, which the first key
        // rebuild in Tick assigns.
        Hook(_pill, _pillBg, null, null, true);
    }

    /// <summary>hover swaps the toggle's sprite, a click flips the quick slots.</summary>
    private void Hook(RectTransform rt, Image bg, Sprite normal, Sprite hover, bool pill)
    {
        // The handlers capture bg and the pill flag. For the pill they read the sprite fields when
        // the event fires, so rebuilt sprites are used.
        var input = rt.gameObject.AddComponent<UIInputHandler>();
        input.m_onPointerEnter = _ => bg.sprite = pill ? _pillH : hover;
        input.m_onPointerExit  = _ => bg.sprite = pill ? _pillN : normal;
        // Both the toggle and the pill flip the same setting. Tick reads it on the next frame and
        // switches between mode 1 (slots) and mode 2 (pill).
        input.m_onLeftClick    = _ => Plugin.HudQuickSlots.Value = !Plugin.HudQuickSlots.Value;
    }

    private void Shape(int s, int f, int a, int q)
    {
        // Each variant takes two bits, so the packing holds variants 0-3. For example, s=1, f=2,
        // a=0, q=3 gives 1 | 8 | 0 | 192 = 201. Reapplying shapes only when the key changes avoids
        // touching 34 slots every frame.
        int key = s | f << 2 | a << 4 | q << 6;
        if (key == _shapeKey) return;
        _shapeKey = key;
        for (int i = 0; i < _slots.Length; i++) _slots[i].SetShape(s);
        for (int i = 0; i < _quick.Length; i++) _quick[i].SetShape(f);
        for (int i = 0; i < _act.Length; i++)   _act[i].SetShape(a);
        for (int i = 0; i < _ammo.Length; i++)  _ammo[i].SetShape(q);
    }

    private void Fade(int i, Slot s, bool empty, bool he)
    {
        // A slot fades out only when hide-empty is on and the slot is empty; in every other case
        // it fades back in.
        float target = he && empty ? 0f : 1f;
        float alpha = _alpha[i];
        if (alpha == target) return;
        // At 60 fps the step is 1/12, so going from 1 to 0 takes 12 frames.
        alpha = Mathf.MoveTowards(alpha, target, _fadeStep);
        _alpha[i] = alpha;
        s.SetVisible(alpha);
    }

    private static float Ease(float c, float t, float k)
    {
        if (c == t) return c;
        c += (t - c) * k;
        // Each call covers the fraction k of the remaining gap and snaps once within half a unit,
        // so the value ends exactly on target. For example, from 0 toward 100 with k=0.2 it goes
        // 20, 36, 48.8, and so on.
        return Mathf.Abs(t - c) < 0.5f ? t : c;
    }

    private void Move(int i, RectTransform rt, float coord, float fixedC, bool vert)
    {
        float c = _cx[i];
        if (c == coord && _fx[i] == fixedC && _vv[i] == vert) return;
        // When the orientation flips, the slot jumps straight to its target instead of easing
        // across axes.
        c = _vv[i] != vert ? coord : Ease(c, coord, _moveK);
        _cx[i] = c; _fx[i] = fixedC; _vv[i] = vert;
        // The moving coordinate goes on y when vertical and on x when horizontal; y is negated
        // because layout distances grow downward.
        rt.anchoredPosition = vert ? new Vector2(fixedC, -c) : new Vector2(c, -fixedC);
    }

    /// <summary>draw order when reversed – the end nearest the anchor leads, so
    /// a run that grows toward the edge never slides over what is drawn.</summary>
    private static int Order(bool reverse, int k, int n) => reverse ? Mathf.Max(0, n - 1 - k) : k;

    /// <summary>the slot the gamepad has selected (0-7); -1 hidden.</summary>
    public int PadSelected => _sel;

    /// <summary>no open window, menu, map, chat or radial.</summary>
    private static bool PadFree()
        => !InventoryGui.IsVisible() && !Menu.IsVisible() && !GameCamera.InFreeFly()
        && !Minimap.IsOpen() && !global::Hud.IsPieceSelectionVisible() && !StoreGui.IsVisible()
        && !Console.IsVisible() && !(Chat.instance && Chat.instance.HasFocus())
        && !PlayerCustomizaton.IsBarberGuiVisible() && !global::Hud.InRadial();

    private void PadTick(Player player)
    {
        bool on = Pad.On && !player.IsDead();
        // While JoyAltKeys is held, the hotbar's pad controls are suspended, and they are also
        // ignored while any window or overlay is open.
        if (on && PadFree() && !ZInput.GetButton("JoyAltKeys"))
        {
            // Adding Slots - 1 keeps left-stepping non-negative and makes it wrap, so 0 goes to 7.
            if (ZInput.GetButtonDown("JoyHotbarLeft"))  _sel = (_sel + Slots - 1) % Slots;
            if (ZInput.GetButtonDown("JoyHotbarRight")) _sel = (_sel + 1) % Slots;
            // UseHotbarItem takes the 1-based slot number, hence _sel + 1.
            if (ZInput.GetButtonDown("JoyHotbarUse"))   player.UseHotbarItem(_sel + 1);
        }
        // The highlight is cleared when the pad is off or the player is dead. Since _selShown
        // caches it, only a change touches the two slots involved.
        int shown = on ? _sel : -1;
        if (shown == _selShown) return;
        if (_selShown >= 0) _slots[_selShown].SetHover(false);
        if (shown >= 0)     _slots[shown].SetHover(true);
        _selShown = shown;
    }

    /// <summary>the vertical extent is therefore kept separate from the right
    /// edge, so a vertical hotbar still reports a correct floor.</summary>
    private bool _vertExt;

    /// <summary>the food strip's orientation as last laid out.</summary>
    private bool _lastVF;

    public void Tick(Player player)
    {
        // dt is unscaled so the animation runs regardless of time scale, and capped at 1/30 s so a
        // long frame cannot jump a whole transition.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 1f / 30f);
        PadTick(player);
        _fadeStep = dt * 5f;
        // At 60 fps this gives 0.2, so each frame closes a fifth of the remaining gap; it is
        // capped at 1.
        _moveK    = Mathf.Min(1f, dt * 12f);
        Shape(Prefs.Hotbar.Variant.Value, Prefs.HotFood.Variant.Value,
              Prefs.HotActions.Variant.Value, Prefs.HotQuiver.Variant.Value);
        _heS = Prefs.Hotbar.HideEmpty; _heF = Prefs.HotFood.HideEmpty; _heA = Prefs.HotActions.HideEmpty;
        bool dead = player.IsDead();
        Inventory inv = player.GetInventory();
        // When dead, the bound list is neither refreshed nor read, so every bar slot is cleared
        // below.
        if (!dead) inv.GetBoundItems(_items);
        for (int i = 0; i < Slots; i++) _used[i] = false;
        if (!dead)
            for (int s = 0; s < _items.Count; s++)
            {
                ItemDrop.ItemData it = _items[s];
                int x = it.m_gridPos.x;
                // Items bound to a column outside 0-7 are skipped.
                if (x is < 0 or >= Slots) continue;
                _used[x] = true;
                _slots[x].Set(it);
            }
        bool nums = Plugin.HudSlotNumbers.Value;
        // Slot numbers are shown or hidden only when the setting changes.
        if (nums != _nums)
        {
            _nums = nums;
            for (int i = 0; i < Slots; i++) _slots[i].ShowNumber(nums);
        }
        for (int i = 0; i < Slots; i++)
        {
            if (!_used[i]) _slots[i].Clear();
            Fade(i, _slots[i], !_used[i], _heS);
        }

        // Mode 0 has no quick strip, mode 1 shows the native slots, and mode 2 shows only the
        // pill. A quick count of 0 forces mode 0.
        bool gridQs = InvSlots.Draw(inv), nativeQs = gridQs && Plugin.HudQuickSlots.Value;
        int shown = gridQs ? (nativeQs ? 1 : 2) : 0, count = InvSlots.QuickCount;
        if (count == 0) shown = 0;
        if (shown != _shown || count != _count)
        {
            _shown = shown; _count = count;
            for (int i = 0; i < _quick.Length; i++) _quick[i].Root.gameObject.SetActive(shown == 1 && i < count);
            _hide.gameObject.SetActive(shown == 1);
            _pill.gameObject.SetActive(shown == 2);
        }
        // Tool mode swaps the action ghosts to tool icons and resets _keyVersion, so the key
        // labels switch to tool keys in this same Tick.
        bool pov = gridQs && PovGear.Owns;
        if (pov != _pov)
        {
            _pov = pov; _keyVersion = -1;
            for (int i = 0; i < _act.Length; i++)
                _act[i].SetGhost(pov ? Phosphor.Get(ToolIcons[i]) : Icons.Get("grab"), 20f, Palette.Brass30);
        }
        if (pov) _heA = true;                      // the gear says where the tools are
        // Tool mode shows all eight slots while PovTools holds, or none otherwise. Ordinary action
        // slots are capped at 6, which is as many as have key names.
        int actions = pov                        ? (PovTools(player, dead) ? Slots : 0)
                    : gridQs && Plugin.HudActionSlots.Value ? Mathf.Min(InvSlots.ActionCount, 6) : 0;
        if (actions != _actN)
        {
            _actN = actions;
            for (int i = 0; i < _act.Length; i++) _act[i].Root.gameObject.SetActive(i < actions);
        }
        bool actionBusy = false;
        if (actions > 0)
        {
            for (int i = 0; i < actions; i++)
            {
                // The item comes from PovGear's tool lookup in tool mode, from the inventory's
                // action slots otherwise, and is null when dead.
                ItemDrop.ItemData it = dead ? null : pov ? PovGear.ToolItem(inv, i) : InvSlots.ActionItem(inv, i);
                if (it != null) _act[i].Set(it); else _act[i].Clear();
                _actEmpty[i] = it == null;
                actionBusy |= it != null;
                Fade(Slots + 6 + i, _act[i], it == null, _heA);
            }
        }
        ActionBusy = actionBusy;
        // rebuilt only when the binding or the language changes
        string stamp = Loc.Stamp;
        // Plugin.KeyVersion and Loc.Stamp are compared with cached copies, so this block runs once
        // per binding or language change.
        if (_keyVersion != Plugin.KeyVersion || stamp != _lang)
        {
            _keyVersion = Plugin.KeyVersion; _lang = stamp;
            bool labels = Plugin.SlotKeys.Value;
            for (int i = 0; i < _quick.Length; i++) _quick[i].SetKey(labels ? Plugin.QuickKeyName(i) : "");
            for (int i = 0; i < _act.Length; i++) _act[i].SetKey(!labels ? "" : _pov ? PovGear.ToolKeyName(i)
                : i < 6 ? Plugin.ActionKeyName(i) : "");
            // _keyRoom is 18 if any quick or action slot draws its key below, else 0.
            _keyRoom = 0f;
            for (int i = 0; i < _act.Length; i++) if (_act[i].KeyBelow) _keyRoom = 18f;
            for (int i = 0; i < _quick.Length; i++) if (_quick[i].KeyBelow) _keyRoom = 18f;
            _pillText.text = Loc.Food;
            _pillKey.Set(Plugin.KeyName(Plugin.ToggleQuickSlots.Value));
            float ink = Ui.Measure(_pillText, _pillText.text).x;
            // For example, text ink 40 px and a 20 px keycap give kx = 28 + 40 + 8 = 76 and _pillW
            // = ceil(76 + 20 + 10) = 106.
            float kx  = Top + ink + 6f + 2f;
            _pillKey.Root.anchoredPosition = new Vector2(kx, 0f);
            _pillW = Mathf.Ceil(kx + _pillKey.Root.sizeDelta.x + 10f);
            _pill.sizeDelta = new Vector2(_pillW, Size);
            // Both pill sprites are rebuilt at the new width, and the normal one is shown until
            // the pointer enters.
            _pillN = Skin.Box((int)_pillW, Size, Styles.HudToggle, -1);
            _pillH = Skin.Box((int)_pillW, Size, Styles.HudToggleHover, -1);
            _pillBg.sprite = _pillN;
        }
        bool foodBusy = false;
        // Quick slots are filled only in mode 1; in the other modes FoodBusy stays false.
        if (shown == 1)
        {
            for (int i = 0; i < count; i++)
            {
                ItemDrop.ItemData it = dead ? null : InvSlots.QuickItem(inv, i);
                if (it != null) _quick[i].Set(it); else _quick[i].Clear();
                _quickEmpty[i] = it == null;
                foodBusy |= it != null;
                Fade(Slots + i, _quick[i], it == null, _heF);
            }
        }
        FoodBusy = foodBusy;
        // the mod's quiver inventory, else the bottom row of an equipped quiver
        Inventory ammoInv = Bbh.On && !dead && Plugin.HudBbhQuiver.Value ? Bbh.Inventory(player) : null;
        // The ammo count is that inventory's width, capped at the 12 ammo widgets.
        int ammoN = ammoInv != null ? Mathf.Min(AmmoMax, ammoInv.GetWidth()) : 0, ammoRow = 0;
        bool quiverBelt = false;
        if (Bbh.On) Bbh.HideBar(true);
        // The quiver fallback applies only when Bbh supplied nothing. It reads the first three
        // columns of the player inventory's bottom row.
        if (ammoInv == null && !dead && Plugin.HudQuiver.Value && Quiver.EquippedNow() && InvSlots.Ready(inv))
        {
            ammoInv = inv; ammoRow = inv.GetHeight() - 1; ammoN = 3; quiverBelt = true;
        }
        // A change of ammo source clears _ammoKeys, so labels come from the matching label
        // function.
        if (quiverBelt != _ammoBa) { _ammoBa = quiverBelt; _ammoKeys = -1; }
        if (ammoN != _ammoN)
        {
            _ammoN = ammoN; _ammoKeys = -1;
            for (int i = 0; i < _ammo.Length; i++) _ammo[i].Root.gameObject.SetActive(i < ammoN);
        }
        bool quiverBusy = false;
        if (ammoN > 0)
        {
            if (_ammoKeys != Plugin.KeyVersion)
            {
                _ammoKeys = Plugin.KeyVersion;
                for (int i = 0; i < ammoN; i++)
                    _ammo[i].SetKey((quiverBelt ? Quiver.Label(i) : Bbh.Label(i)) ?? "");
            }
            for (int i = 0; i < ammoN; i++)
            {
                // This reads columns 0 to ammoN-1 of ammoRow, which is 0 for the Bbh inventory and
                // the last row for the fallback.
                ItemDrop.ItemData it = ammoInv.GetItemAt(i, ammoRow);
                if (it != null) _ammo[i].Set(it); else _ammo[i].Clear();
                quiverBusy |= it != null;
            }
        }
        QuiverBusy = quiverBusy;
        // Layout runs last so that counts, hide flags and _keyRoom are already current.
        Layout(shown, actions);
    }

    /// <summary>the tool strip shows while Alt is held, or when forced, outside the inventory.</summary>
    private static bool PovTools(Player player, bool dead)
        => !dead && PovGear.ToolsOnHud
        && (ZInput.GetKey(KeyCode.RightAlt, true) || ZInput.GetKey(KeyCode.LeftAlt, true) || PovToolsForced)
        && !InventoryGui.IsVisible();

    /// <summary>
    /// Left edge of the food strip from the last Layout, read by RightEdge when the strip is
    /// vertical.
    /// </summary>
    private float _qLeft;

    /// <summary>a frame's clickable rect – its size and place are what the mover
    /// and the floor read, so only a change writes either.</summary>
    private static void Frame(RectTransform rt, float x, float y, float w, float h)
    {
        var pos = new Vector2(x, -y);
        // The width is kept at least 1 so an empty strip still has a size.
        var box = new Vector2(Mathf.Max(w, 1f), h);
        if (rt.anchoredPosition != pos) rt.anchoredPosition = pos;
        if (rt.sizeDelta != box)        rt.sizeDelta = box;
    }

    /// <summary>the hotbar's scale over the element's.</summary>
    private static float Ratio(Prefs.Elem e) => Prefs.Hotbar.Eff(1f) / Mathf.Max(0.05f, e.Eff(1f));

    /// <summary>places every strip and its frame, easing toward the targets.</summary>
    private void Layout(int mode, int an)
    {
        // Placed strips use scale 1. Unplaced ones multiply hotbar coordinates by hotbar scale /
        // element scale, so they stay beside the bar; for example, 1.2 / 0.8 = 1.5. The 0.05 floor
        // keeps the divisor above zero.
        float k  = Prefs.HotFood.Placed ? 1f : Ratio(Prefs.HotFood),
              ka = Prefs.HotActions.Placed ? 1f : Ratio(Prefs.HotActions),
              kq = Ratio(Prefs.HotQuiver);
        _kF = k;                                                         // RightEdge reads it after this call
        bool fd = Prefs.HotFood.Placed, ad = Prefs.HotActions.Placed, qd = Prefs.HotQuiver.Placed;
        bool v  = Prefs.Hotbar.Vertical, fv = Prefs.HotFood.Vertical, av = Prefs.HotActions.Vertical, qv = Prefs.HotQuiver.Vertical;

        // the main bar – only its shape follows the orientation, its spine never moves
        int n = 0;
        // n counts the bar slots that stay in the run; with hide-empty off, that is all eight.
        for (int i = 0; i < Slots; i++) if (!_heS || _used[i]) n++;
        int io = 0;
        for (int i = 0; i < Slots; i++)
        {
            // A hidden slot takes the position of the next visible one without advancing io, so it
            // fades out where that slot lands. Order clamps reversed positions past the run to 0.
            int o = Order(Prefs.Hotbar.Reverse, io, n) * (Size + Gap);
            Move(i, _slots[i].Root, v ? Top + o : Left + o, v ? Left : Top, v);
            if (!_heS || _used[i]) io++;
        }
        // For example, with five visible slots the run is 5 * 62 - 6 = 304.
        float run = n > 0 ? n * (Size + Gap) - Gap : 0f;
        float hw = v ? Size : run, hh = v ? Mathf.Max(Size, run) : Size;
        const float fullW = Slots * (Size + Gap) - Gap;
        // The divider shows only when a quick strip or pill is present, the bar has slots, and the
        // food strip is unplaced. It starts active to match _divOn's initial true.
        bool noDiv = mode != 0 && n > 0 && !fd;
        if (noDiv != _divOn) { _divOn = noDiv; _divider.gameObject.SetActive(noDiv); }

        // horizontal the span is the group's length, vertical it is the bar's thickness
        _hotRight = Ease(_hotRight, Left + hw, _moveK);
        // The reference keeps the full eight-slot size whatever is hidden.
        Frame(RefSlots, Left, Top, v ? Size : fullW, v ? fullW : Size);
        // The frame follows the eased bar end but never shrinks below 24 px, so it stays
        // grabbable.
        Frame(FrameSlots, Left, Top, v ? Size : Mathf.Max(24f, _hotRight - Left),
                                     v ? Mathf.Max(24f, run) : Size);

        // the divider sits just right of the bar's end
        float qx = n > 0 ? Left + hw + 6f : 19f;
        // With an empty bar the divider eases toward 19.
        float dx = Ease(_divX, qx, _moveK);
        if (dx != _divX) { _divX = dx; _divider.anchoredPosition = new Vector2(dx, _divider.anchoredPosition.y); }

        // the food strip – at its placement, else right of the divider
        float qLeft = fd ? QuickLeft : (_divX + 13f) * k, qTop = fd ? Top : Top * k;
        // The vertical pitch adds key room so labels drawn below slots don't overlap the next
        // slot.
        float step = Size + Gap + (fv ? _keyRoom : 0f);
        _qLeft = qLeft;
        if (mode == 1)
        {
            int qn = 0;
            for (int i = 0; i < _count; i++) if (!_heF || !_quickEmpty[i]) qn++;
            int qo = 0;
            for (int i = 0; i < _count; i++)
            {
                float o = Order(Prefs.HotFood.Reverse, qo, qn) * step;
                Move(Slots + i, _quick[i].Root, fv ? qTop + o : qLeft + o, fv ? qLeft : qTop, fv);
                if (!_heF || !_quickEmpty[i]) qo++;
            }
            // On an orientation flip the toggle jumps to its new place, swaps width and height,
            // and turns its chevron by -90 degrees.
            if (fv != _lastVF)
            {
                _lastVF = fv;
                _hideX = fv ? qTop + qn * step + 2f : qLeft + qn * step + 2f;
                _hide.sizeDelta = fv ? new Vector2(Size, 22f) : new Vector2(22f, Size);
                _hide.GetChild(0).localRotation = Quaternion.Euler(0, 0, fv ? -90f : 0f);
            }
            // The toggle sits 2 px past the last visible slot; for example, qLeft 600, three slots
            // and step 62 give 788.
            float hideX = Ease(_hideX, (fv ? qTop : qLeft) + qn * step + 2f, _moveK);
            if (hideX != _hideX) _hideX = hideX;
            _hide.anchoredPosition = fv ? new Vector2(qLeft, -_hideX) : new Vector2(_hideX, -qTop);
            // the slots plus the toggle
            if (fv) Frame(FrameFood, qLeft, qTop, Size, _hideX + FadeN - qTop);
            else    Frame(FrameFood, qLeft, qTop, _hideX + FadeN - qLeft, Size);
        }
        else if (mode == 2)
        {
            // Unplaced, the pill sits 9 px right of the divider, scaled into the food strip's
            // units.
            float px = Ease(_pillX, fd ? PillX : (_divX + 9f) * k, _moveK);
            if (px != _pillX || _pill.anchoredPosition.y != -qTop)
            { _pillX = px; _pill.anchoredPosition = new Vector2(px, -qTop); }
            Frame(FrameFood, _pillX, qTop, _pillW, Size);
        }
        else Frame(FrameFood, qLeft, qTop, Size, Size);

        // the action strip sits below the bar
        float aTop = ad ? ActTop : (Top + hh + 8f) * ka, aLeft = ad ? Left : Left * ka;
        // Horizontal pitch is 56 - 6 + 6 = 56 per action slot.
        float aStep = Size - 6 + Gap + (av ? _keyRoom : 0f);        // the tight pitch
        int vn = 0;
        for (int i = 0; i < an; i++) if (!_heA || !_actEmpty[i]) vn++;
        int vo = 0;
        for (int i = 0; i < an; i++)
        {
            float o = Order(Prefs.HotActions.Reverse, vo, vn) * aStep;
            Move(Slots + 6 + i, _act[i].Root, av ? aTop + o : aLeft + o, av ? aLeft : aTop, av);
            if (!_heA || !_actEmpty[i]) vo++;
        }
        // For example, three visible actions give 2 * 56 + 50 = 162.
        float aRun = vn > 0 ? (vn - 1) * aStep + Size - 6 : Size - 6;
        Frame(FrameActions, aLeft, aTop, av ? Size - 6 : aRun, av ? aRun : Size - 6);

        // the quiver – right of the action strip, else below the bar
        int qCount = _ammoN < 0 ? 0 : _ammoN;
        float qsStep = Size - 6 + Gap + (qv ? _keyRoom : 0f);
        // The quiver follows the action strip only when the actions are unplaced; otherwise it
        // drops below the bar.
        int qActions = ad ? 0 : vn;
        // adk converts action-strip coordinates into quiver-scale coordinates.
        float adk = qd ? 1f : kq / ka;
        // For example, three horizontal actions at aLeft 32 give (32 + 3 * 56 + 14) * adk = 214 *
        // adk.
        float qX = qd ? Left : qActions > 0
            ? (aLeft + (av ? Size - 6 + Gap : qActions * (Size - 6 + Gap)) + 14f) * adk : Left * kq;
        float qY = qd ? ActTop : qActions > 0 ? aTop * adk : (Top + hh + 8f) * kq;
        // On the first layout the quiver snaps to its target.
        if (_ammoLeft < 0f) _ammoLeft = qX;
        _ammoLeft = Ease(_ammoLeft, qX, _moveK);
        for (int i = 0; i < qCount; i++)
        {
            float o = Order(Prefs.HotQuiver.Reverse, i, qCount) * qsStep;
            var p = qv ? new Vector2(_ammoLeft, -(qY + o)) : new Vector2(_ammoLeft + o, -qY);
            // Both coordinates are folded into one cached float, so a slot is written only when
            // its position changes.
            if (_ammoX[i] != p.x + p.y * 7919f) { _ammoX[i] = p.x + p.y * 7919f; _ammo[i].Root.anchoredPosition = p; }
        }
        float qRun = qCount > 0 ? (qCount - 1) * qsStep + Size - 6 : Size - 6;
        Frame(FrameQuiver, _ammoLeft, qY, qv ? Size - 6 : qRun, qv ? qRun : Size - 6);

        // how far each strip that hangs off the bar reaches below it
        bool actBusy = vn > 0 && !ad, ammoBusy = qCount > 0 && !qd;
        // A vertical strip hangs its whole run below; a horizontal one hangs one slot height plus
        // key room.
        float actPushV = actBusy && !ad ? av ? aRun : (Size - 6) + _keyRoom : 0f;
        float ammoPushV = ammoBusy && !qd ? qv ? qRun : (Size - 6) + _keyRoom : 0f;

        // a vertical bar taller than a slot extends the floor by its excess
        float under = Mathf.Max(0f, hh - Size);
        _vertExt = under > 0f;
        _actShown = actBusy || ammoBusy;
        // The floor is the vertical bar's excess plus, when a strip hangs below, 8 px and the
        // deeper strip, divided by its ratio to return to hotbar scale.
        _under = Ease(_under, under + (_actShown ? 8f + Mathf.Max(actPushV / ka, ammoPushV / kq) : 0f), _moveK);
    }

    /// <summary>
    /// One icon per tool index 0-7, used as the action ghosts in tool mode.
    /// </summary>
    private static readonly string[] ToolIcons =
        { "axe", "mountains", "knife", "plant", "shovel", "hammer", "fish-simple", "grains" };
}
