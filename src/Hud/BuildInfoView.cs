/*
 * Drives a custom build panel for the piece being placed, laid out in code every frame. The
 * constructor builds the fixed parts once and leaves the panel hidden. Apply switches between this
 * panel and the game's build window. Tick, called with the local player, picks the piece and
 * refreshes cached text only when the piece or language changes. It then sizes the text area, lays
 * out reusable requirement chips through Get and Place, and resizes the panel around them. Height
 * and Width report 0 while the panel is hidden, so callers can stack other elements against it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    /// <summary>
    /// The build panel: icon, name, description and comfort of the piece being placed, its resources and crafting station as chips, and the snapping icon while alternative placement is active. Hides the game's own build window while it is in use.
    /// </summary>

    public sealed class BuildInfoView
    {
        /// <summary>
        /// Bottom is the panel's offset above the screen's bottom edge. Tick clamps the width
        /// between MinW and MaxW, and ReqH and ReqGap are the height and spacing of a chip row.
        /// </summary>
        public const float Bottom = 40f;
        public const int BaseHeight = 124; private const float MinW = 440, MaxW = 640;
        private const float PadX = 19, PadY = 17; private const int ReqH = 36; private const float ReqGap = 6;
        private readonly global::Hud _hud;
        private readonly RectTransform _root;
        private readonly RectTransform _slot;
        private readonly Image _icon;
        private readonly TMPro.TextMeshProUGUI _title;
        private readonly TMPro.TextMeshProUGUI _desc;
        private readonly Image _snap;
        private CanvasGroup _vanilla;
        /// <summary>
        /// The piece whose text is currently shown; null forces the next Tick to refill the title,
        /// description and icon.
        /// </summary>
        private Piece _piece;
        /// <summary>
        /// The language stamp the cached texts were built for; _have holds the localized label that
        /// is passed to each chip.
        /// </summary>
        private string _lang;
        private string _have;
        private bool _shown;
        private bool _applied;
        /// <summary>
        /// Right edge of the widest chip row. Place rebuilds it during each Tick, and it is cleared
        /// at the end of Tick.
        /// </summary>
        private float _rowMax;
        private float _textW;
        private float _descW;
        private float _titleH;
        private float _descY0;
        private string _stationKey;
        private string _stationText;
        private readonly Image _panel;
        private readonly Image _inner;
        private readonly Sprite _panelSp;
        private readonly List<ReqChip> _reqs = new List<ReqChip>(6);
        private float _descH = -1f;
        public BuildInfoView(Transform root, global::Hud hud)
        {
            _hud = hud;
            _root = Ui.BC(root, "build", 0, Bottom, MinW, BaseHeight);
            _panel = Ui.Panel(_root, Skin.Sliced(64, Styles.Panel, -1), Styles.Panel, false);
            _panelSp = _panel.sprite;
            _inner = Ui.Img(Ui.Stretch(_root, "inner", -5), Skin.Sliced(48, Styles.PanelInner, -1), Color.white); _inner.type = Image.Type.Sliced;
            _slot = Ui.TL(_root, "slot", PadX, PadY, 44, 44);
            Ui.Skinned(_slot, Skin.Box(44, 44, Styles.SlotHas, -1), Styles.SlotHas.Pad, false);
            _icon = Ui.Icon(_slot, "icon", null, Color.white, .5f, .5f, 0, 0, 32); _icon.preserveAspect = true;
            var title = TextStyles.PanelTitle; var desc = TextStyles.PanelDesc;
            _title = Ui.Label(_root, "title", title, 0, 77, PadY + title.Baseline(1.3f), 800, TMPro.TextAlignmentOptions.TopLeft); _desc = Ui.Label(_root, "desc", desc, 0, 77, PadY + title.Size * 1.3f + desc.Baseline(1.3f), 800, TMPro.TextAlignmentOptions.TopLeft);
            _desc.textWrappingMode = TMPro.TextWrappingModes.Normal; _desc.richText = true; _title.textWrappingMode = TMPro.TextWrappingModes.Normal;
            // Description position for a one-line title; Tick shifts it down by any extra title
            // height.
            _descY0 = _desc.rectTransform.anchoredPosition.y;
            _snap = Ui.Icon(_root, "snap", null, Palette.Brass, 1, 1, -PadX, -PadY, 20); _snap.preserveAspect = true; _snap.enabled = false;
            _root.gameObject.SetActive(false);
        }

        public float Height => _shown ? _root.sizeDelta.y : 0;
        public float Width => _shown ? _root.sizeDelta.x : 0;
        /// <summary>
        /// Hides the game's build window through a CanvasGroup, adding one if the window lacks it,
        /// by setting alpha to 0 and turning off raycast blocking rather than disabling the window.
        /// Turning this off restores the window and hides this panel.
        /// </summary>
        public void Apply(bool on)
        {
            if (_applied == on)
            {
                return;
            }
            _applied = on;
            if (!_vanilla)
            {
                _vanilla = _hud.m_buildHud.GetComponent<CanvasGroup>() ?? _hud.m_buildHud.AddComponent<CanvasGroup>();
            }
            _vanilla.alpha = on ? 0 : 1;
            _vanilla.blocksRaycasts = !on;
            if (!on)
            {
                Show(false);
            }
        }
        /// <summary>
        /// Clearing the piece on hide makes the next Show(true) refill all text instead of keeping
        /// stale content.
        /// </summary>
        private void Show(bool on)
        {
            if (_shown == on)
            {
                return;
            }
            _shown = on;
            _root.gameObject.SetActive(on);
            if (!on)
            {
                _piece = null;
            }
        }

        public void Fail(Exception e)
        {
            Show(false);
            _piece = null;
            HudRoot.BuildFailed("build panel", e);
        }
        /// <summary>
        /// Direct accessors to private fields of the game's Hud, looked up by name when this class
        /// is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<global::Hud, Piece> Hovered = AccessTools.FieldRefAccess<global::Hud, Piece>("m_hoveredPiece");
        private static readonly AccessTools.FieldRef<global::Hud, Sprite> HoeSnap = AccessTools.FieldRefAccess<global::Hud, Sprite>("m_hoeSnappingIcon");
        private static readonly AccessTools.FieldRef<global::Hud, Sprite> ShipSnap = AccessTools.FieldRefAccess<global::Hud, Sprite>("m_shipSnappingIcon");
        private static readonly AccessTools.FieldRef<global::Hud, Sprite> BuildSnap = AccessTools.FieldRefAccess<global::Hud, Sprite>("m_buildSnappingIcon");

        private int _look = -1;
        private void Look()
        {
            var variant = Prefs.Build.Variant.Value;
            if (variant == _look)
            {
                return;
            }
            _look = variant;
            // Variant 1 uses the glass sprite, and any other value restores the original panel
            // sprite. The inner frame shows only for variant 0; _look starting at -1 makes the
            // first call apply a skin.
            _panel.sprite = variant == 1 ? Skin.Sliced(48, Styles.Glass78, -1) : _panelSp;
            _inner.enabled = variant == 0;
        }
        public void Tick(Player player)
        {
            Look();
            // Outside placement mode, the panel still shows when the HUD editor asks for a
            // preview, using the workbench prefab as sample content.
            bool demo = !player.InPlaceMode() && HudEditor.Demo(Prefs.Build);
            if (!player.InPlaceMode() && !demo)
            {
                Show(false);
                return;
            }
            Show(true);
            Piece piece = null;
            if (demo)
            {
                var sample = ZNetScene.instance ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
                piece = sample ? sample.GetComponent<Piece>() : null;
            }
            else
            {
                player.GetBuildSelection(out var selected, out _, out _, out _, out _);
                var hovered = Hovered(_hud);
                // The hovered piece replaces the selection only when IsPieceAvailable accepts it.
                piece = hovered && player.IsPieceAvailable(hovered) ? hovered : selected;
            }
            var stamp = Loc.Stamp;
            if (stamp != _lang)
            {
                // A language change clears every text cache, including each chip's, so everything
                // is rebuilt in the new language.
                _lang = stamp; _have = Loc.Have; _piece = null; _stationKey = null; foreach (var q in _reqs) q.Reset();
            }
            if (piece != _piece)
            {
                _piece = piece;
                if (!piece)
                {
                    _title.text = Localization.instance.Localize("$hud_nothingtobuild");
                    _desc.text = "";
                    _icon.enabled = false;
                }
                else
                {
                    _title.text = Loc.Piece(piece.m_name);
                    var desc = Localization.instance.Localize(piece.m_description);
                    var mine = Origin.Label(Origin.Of(piece.gameObject));
                    if (mine != null)
                    {
                        // The origin label and the comfort line are appended as coloured rich-text
                        // lines. Each gets a leading line break only when some text already
                        // exists.
                        desc += (desc.Length > 0 ? "\n" : "") + "<color=#A99C86B3>· " + mine + "</color>";
                    }
                    if (piece.m_comfort > 0)
                    {
                        desc += (desc.Length > 0 ? "\n" : "") + "<color=#E0B53F>" + string.Format(Loc.BuildComfort, piece.m_comfort) + "</color>" + (piece.m_comfortGroup != Piece.ComfortGroup.None ? " · " + BuildMenuView.ComfortName(piece.m_comfortGroup) : "");
                    }
                    _desc.text = desc;
                    _icon.enabled = true;
                    _icon.sprite = piece.m_icon;
                }
                // Natural single-line width of the wider of the two texts; the panel width is
                // derived from it below.
                _textW = Mathf.Max(Ui.Measure(_title, _title.text).x, Ui.Measure(_desc, _desc.text).x);
                _descH = -1; // re-pinned with the width below
            }
            bool hasWrench = false;
            if (piece)
            {
                var snap = Snap(piece, player);
                // The snapping icon appears only while alternative placement is active, and only
                // for workbench-category, ground or water pieces.
                hasWrench = snap && (piece.m_category == Piece.PieceCategory.BuildingWorkbench || piece.m_groundPiece || piece.m_waterPiece);
                if (_snap.enabled != hasWrench)
                {
                    _snap.enabled = hasWrench;
                }
                if (hasWrench && _snap.sprite != snap)
                {
                    _snap.sprite = snap;
                }
            }
            else if (_snap.enabled)
            {
                _snap.enabled = false;
            }
            // The content width is 96 units of icon and padding, plus 28 when the snap icon shows.
            // Example: text 300 wide without snap gives 396, which is clamped up to 440 and leaves
            // 344 for text. Text 600 wide with snap gives 724, which is clamped to 640 and leaves
            // 516, so the lines wrap.
            var content = 96f + (hasWrench ? 28f : 0);
            float width = Mathf.Clamp(Mathf.Ceil(content + _textW), MinW, MaxW);
            float textW = width - content;
            // Wrapped heights are re-measured only when they were invalidated or when the
            // available text width changes.
            if (_descH < 0 || textW != _descW)
            {
                _descW = textW;
                // The title height is at least one line (size times 1.3). Any extra height from
                // wrapping pushes the description down by the same amount.
                _titleH = Mathf.Max(TextStyles.PanelTitle.Size * 1.3f, Ui.Measure(_title, _title.text, textW, 0).y);
                _title.rectTransform.sizeDelta = new Vector2(textW, _titleH + 4);
                _desc.rectTransform.anchoredPosition = new Vector2(_desc.rectTransform.anchoredPosition.x, _descY0 - (_titleH - TextStyles.PanelTitle.Size * 1.3f));
                _desc.rectTransform.sizeDelta = new Vector2(textW, 200);
                _descH = _desc.text.Length == 0 ? 0 : Ui.Measure(_desc, _desc.text, textW, 0).y;
            }
            // The text block never reserves less than the 44-unit icon slot, and chips start 10
            // units below it.
            var reserve = Mathf.Max(44, _titleH + _descH + 2);
            float x = PadX, y = PadY + reserve + 10;
            int r = 0;
            if (piece)
            {
                ZoneSystem zone = ZoneSystem.instance;
                // When the piece's free-build key or the all-pieces-unlocked key is set, every
                // resource chip counts as met regardless of stock.
                bool key = zone && (zone.GetGlobalKey(piece.FreeBuildKey()) || zone.GetGlobalKey(GlobalKeys.AllPiecesUnlocked));
                // The sine changes sign about every 0.31 seconds, which gives the shared blink
                // phase passed to every chip.
                bool blink = Mathf.Sin(Time.time * 10) > 0;
                var reqs = piece.m_resources;
                int n = reqs == null ? 0 : reqs.Length;
                // Stock.Build is raised only around the resource counting below and is lowered
                // after the loop.
                Stock.Build = true;
                for (int k = 0; k < n; k++)
                {
                    Piece.Requirement q = reqs[k]; if (q == null || !q.m_resItem || q.m_resItem.m_itemData == null) continue;
                    // Amount for quality level 0, which Pov may adjust; requirements that come to
                    // zero or less get no chip.
                    int a = q.GetAmount(0);
                    if (Pov.On)
                    {
                        a = Pov.BuildCost(player, a);
                    }
                    if (a <= 0)
                    {
                        continue;
                    }
                    var shared = q.m_resItem.m_itemData.m_shared;
                    int have = Stock.Count(player, shared.m_name, -1);
                    var chip = Get(r++);
                    chip.Fill(q.m_resItem.m_itemData.GetIcon(), shared.m_name, a, have, have >= a || key, blink, _have, Stock.FromChests(player, shared.m_name));
                    Place(chip, ref x, ref y);
                }
                Stock.Build = false;
                var station = piece.m_craftingStation;
                if (station)
                {
                    // A station in range shows its area marker. The chip counts as met when a
                    // station is near or when the no-workbench global key is set.
                    var near = CraftingStation.HaveBuildStationInRange(station.m_name, player.transform.position);
                    if (near)
                    {
                        near.ShowAreaMarker();
                    }
                    var chip = Get(r++);
                    if (station.m_name != _stationKey)
                    {
                        _stationKey = station.m_name;
                        _stationText = Localization.instance.Localize(station.m_name);
                    }
                    chip.Station(station.m_icon, _stationText, near || zone && zone.GetGlobalKey(GlobalKeys.NoWorkbench), blink);
                    Place(chip, ref x, ref y);
                }
            }
            // Chips left over from a piece with more requirements are hidden, not destroyed, so
            // they can be reused.
            for (int k = r; k < _reqs.Count; k++) _reqs[k].Show(false);
            // When there are chips, the panel widens to the widest row plus right padding, never
            // beyond MaxW. Because y is the top of the last row, the height adds one row and the
            // bottom padding.
            float fullW = r == 0 ? width : Mathf.Min(MaxW, Mathf.Max(width, Mathf.Ceil(_rowMax + PadX)));
            float height = r == 0 ? PadY + reserve + PadY : y + ReqH + PadY;
            if (_root.sizeDelta.x != fullW || _root.sizeDelta.y != height)
            {
                _root.sizeDelta = new Vector2(fullW, height);
            }
            _rowMax = 0;
        }

        /// <summary>
        /// Starts a new row when the cursor is past the row start and the chip is a station or
        /// would cross MaxW minus the padding, so the first chip of a row is always placed. y grows
        /// downward, so it is negated for the anchored position.
        /// </summary>
        private void Place(ReqChip chip, ref float x, ref float y)
        {
            if (x > PadX && (chip.IsStation || x + chip.Width + PadX > MaxW))
            {
                x = PadX;
                y += ReqH + ReqGap;
            }
            chip.Root.anchoredPosition = new Vector2(x, -y);
            // Advances past the chip and its gap, while the recorded row edge excludes the
            // trailing gap. Example: a 100-wide chip at 19 moves x to 125 and records 119.
            x += chip.Width + ReqGap;
            if (x - ReqGap > _rowMax)
            {
                _rowMax = x - ReqGap;
            }
        }

        /// <summary>
        /// Returns null unless alternative placement is active. Ground pieces use the hoe icon,
        /// water pieces the ship icon, and all others the build icon.
        /// </summary>
        private Sprite Snap(Piece piece, Player player)
        {
            if (!player.AlternativePlacementActive)
            {
                return null;
            }
            if (piece.m_groundPiece)
            {
                return HoeSnap(_hud);
            }
            return piece.m_waterPiece ? ShipSnap(_hud) : BuildSnap(_hud);
        }

        /// <summary>
        /// Chips are indexed in layout order and created lazily; Place overwrites the starting
        /// position.
        /// </summary>
        private ReqChip Get(int i)
        {
            if (i < _reqs.Count)
            {
                return _reqs[i];
            }
            var chip = new ReqChip(_root, "req" + i, true, false);
            chip.Root.anchoredPosition = new Vector2(PadX, -71);
            _reqs.Add(chip);
            return chip;
        }
    }
}
