using System;
using System.Collections.Generic;
using System.Text;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
  /// <summary>The skills panel, and everything Skill Rebalance adds to it.
  ///
  /// Off, the stock dialog shows. On, the stock dialog stays hidden behind a transparent canvas group and
  /// this draws its own list. The list can take one of two other layouts: the grindstone book, which is the
  /// list plus a page for the chosen skill, and Skill Rebalance, which is attributes with allocations.</summary>
  public sealed class SkillsView
  {
    /// <summary>
    /// A row's pitch is RowH + RowGap = 74. Every list height below is rows × 74 − 8, so the last
    /// row carries no gap under it.
    /// </summary>
    private const float W = 560f, RowH = 66f, RowGap = 8f;

    private readonly InventoryGui _gui;
    private readonly Dialog _dlg;
    private readonly ScrollBox _list;
    private readonly TextMeshProUGUI _total;

    private bool _native;
    private CanvasGroup _vanilla;
    private bool _applied;
    private string _lang;
    private float _innerW;

    // The grindstone book. When the mod holds the book these are the layout and the other page's; otherwise
    // they stay asleep and never appear.
    private const float GsW = 1040f, GsGap = 26f, GsH = 660f, GsHead = 40f, PagePad = 18f;
    // Hex colours for rich text on the book page.
    private const string AboutHex = "#B5A88F", HeadHex = "#D9B76D", TermHex = "#E6C77C", OpenHex = "#8FC46A", ShutHex = "#9A9080";
    private static readonly Color Frozen = Palette.Hex(0x909090);
    private static readonly Dictionary<Skills.SkillType, string> GsNames = new Dictionary<Skills.SkillType, string>();
    private static readonly ByName NameOrder = new ByName();
    private static readonly ByLevel LevelOrder = new ByLevel();
    private static Skills.SkillType _gsRemember;
    private static string _gsNamesLang;

    private bool _gsBuilt, _book, _gsOpen, _gsReveal;
    private RectTransform _pane, _tipAt;
    private Image _pIcon;
    private TextMeshProUGUI _pName, _pLevel, _pBody;
    private ScrollBox _pScroll;
    private Seg _gsSeg;
    private Canvas _gsCanvas;
    private readonly Grindstone.Page _page = new Grindstone.Page();
    private readonly List<string> _linkTopic = new List<string>(16), _linkTip = new List<string>(16);
    private readonly List<Skills.Skill> _gsList = new List<Skills.Skill>(32);
    private readonly StringBuilder _gsText = new StringBuilder(2048);
    private readonly Tip _gsTip = new Tip();
    private float _paneW, _bodyW;
    /// <summary>
    /// int.MinValue never equals a computed page key, so setting _pageKey to it makes the next
    /// TickGs rewrite the page. _gsSortLang = -1 does the same for the sort labels.
    /// </summary>
    private int _gsSort, _gsSortLang = -1, _pageKey = int.MinValue, _hoverLink = -1;
    private Skills.SkillType _gsSel;

    private sealed class Row
    {
      public RectTransform Root;
      public Image Icon;
      public TextMeshProUGUI Name, Next, Level, Bonus;
      public RectTransform Fill;
      public Skills.Skill Skill;
      /// <summary>
      /// -1 matches no packed key, so a new or reset row always refills on its next refresh.
      /// </summary>
      public int Last = -1;

      // Skill Rebalance only.
      public Skills.SkillType Type;
      /// <summary>
      /// Sr.Kind values: 0 and 1 are never drawn as rows (1 feeds the header), 2 is an attribute
      /// with a stepper and arrow, and 3 is a child indented under its attribute.
      /// </summary>
      public int Kind = -1;           // what this row was set up as; the same row can serve either
      public RectTransform PlannedFill, Minus, Plus, Arrow;
      public CanvasGroup MinusGroup, PlusGroup;
      public TextMeshProUGUI Count;
      /// Where it is and where it is going. Eased each frame, so an allocation glides instead of jumping.
      public float Y = -1f, TY, A = 1f, TA = 1f;
      /// Shown width of the current-level band and of the planned band past it.
      public float FW, FT, F2W, F2T;
      /// The arrow turns once when the children fold away and once when they open.
      public float ArrowCur, ArrowTo;
      /// Faded as a group, so the mouse-over tooltip and the buttons all go with the row.
      public CanvasGroup G;
      /// Turns brass->gold on hover of the arrow; unused for skills.
      public Image ArrowIcon;
      /// The lit border on the book's selected row.
      public Image Sel;
      /// Reused for this row's hover description.
      public Tip Tip = new Tip();
    }

    /// Skills by their shown name.
    private sealed class ByName : IComparer<Skills.Skill>
    {
      public int Compare(Skills.Skill a, Skills.Skill b)
      {
        return string.Compare(GsName(a), GsName(b), StringComparison.CurrentCultureIgnoreCase);
      }
    }

    /// Highest level first; equal levels by name.
    private sealed class ByLevel : IComparer<Skills.Skill>
    {
      public int Compare(Skills.Skill a, Skills.Skill b)
      {
        int c = b.m_level.CompareTo(a.m_level);
        return c != 0 ? c : string.Compare(GsName(a), GsName(b), StringComparison.CurrentCultureIgnoreCase);
      }
    }

    private readonly List<Row> _rows = new List<Row>(24);
    /// <summary>
    /// -1 forces the first refresh to size the list and to ignore the tenth-frame gate.
    /// </summary>
    private int _count = -1, _totalKey = -1;

    public SkillsView(InventoryGui gui, Transform parent)
    {
      _gui  = gui;
      _dlg  = new Dialog(parent, "skills", W, 620f, () => _gui.m_skillsDialog.OnClose());
      _innerW = _dlg.InnerW;

      TextStyle leg = TextStyles.Legend;
      _total = Ui.Label(_dlg.Panel, "total", leg, 0.5f, 0f, _dlg.ContentTop - 4f + leg.Baseline(1.3f), 300f,
                        TextAlignmentOptions.Top);
      _list  = new ScrollBox(_dlg.Panel, "list", _innerW, 100f, 74f);
    }

    // --- Switching the stock dialog off and on -------------------------------------------------------

    public void Apply(bool on)
    {
      if (_applied == on) return;
      _applied = on;
      // The stock dialog may have no CanvasGroup, so one is added once and reused for every later
      // switch.
      if (_vanilla == null) _vanilla = _gui.m_skillsDialog.GetComponent<CanvasGroup>()
                                    ?? _gui.m_skillsDialog.gameObject.AddComponent<CanvasGroup>();
      _vanilla.alpha = on ? 0f : 1f;
      _vanilla.blocksRaycasts = _vanilla.interactable = !on;
      // Cleared so the next Tick compares Grindstone.NativeSkills against the hidden state just
      // written.
      _native = false;
      // Leaving the panel also takes the book layout down, so turning it back on starts from the
      // plain list.
      if (_book) { _book = false; GsMode(false); }
      if (!on) _dlg.Show(false);
    }

    // --- Per-frame refresh ---------------------------------------------------------------------------

    /// Runs every frame while the panel is applied.
    public void Tick(Player player)
    {
      if (!_applied || player == null) return;

      bool native = Grindstone.NativeSkills;
      if (native != _native)
      {
        _native = native;
        _vanilla.alpha = native ? 1f : 0f;
        _vanilla.blocksRaycasts = _vanilla.interactable = native;
        if (native) _dlg.Show(false);
      }
      // The stock dialog is showing, so ours only runs its Tick while hidden and reads no values.
      if (native) { _dlg.Tick(); return; }

      // Skill Rebalance takes over the whole panel and never reaches the book or the plain list
      // below.
      if (Sr.Own) { TickSr(player); return; }

      bool open = _gui.m_skillsDialog.gameObject.activeSelf;
      bool book = Grindstone.Book;
      if (book != _book) { _book = book; GsMode(book); }
      _dlg.Show(open);
      _dlg.Tick();
      if (book) GsOpened(open);
      // The book's open/closed edge is tracked even while closed, so the tip clears and the next
      // open re-selects.
      if (!open) return;

      string lang = Loc.Stamp;
      if (lang != _lang)
      {
        _lang = lang;
        _dlg.SetTitle(Loc.Skills, Loc.CloseBtn);
        _count = -1;
        _totalKey = -1;
        // Each row's key is dropped so every name is re-localised on the next read.
        for (int i = 0; i < _rows.Count; i++) _rows[i].Last = -1;
      }

      // Values are read every tenth frame; in between only scrolling and hover run.
      if (_count >= 0 && Time.frameCount % 10 != 0)
      {
        _list.Tick(_gui);
        TickGsHover();
        return;
      }

      Skills skills = player.GetSkills();
      List<Skills.Skill> list = book ? GsOrder(skills.GetSkillList()) : skills.GetSkillList();
      // The book has a fixed dialog size, so a count change only re-lays the list and the page.
      if (book && list.Count != _count)
      {
        _count = list.Count;
        GsLayout(list.Count);
        for (int i = list.Count; i < _rows.Count; i++) _rows[i].Root.gameObject.SetActive(false);
      }
      else if (list.Count != _count)
      {
        _count = list.Count;
        // Content top + 20 + rows × 74 − 8, plus the footer allowance (18 + 50 + 28), capped at
        // 620. For example, 15 skills give 1102 of rows, so the cap applies.
        float h = Mathf.Min(620f, _dlg.ContentTop + 20f + list.Count * (RowH + RowGap) - 8f + PagePad + 50f + 28f);
        // At least 320 high, so a short list still leaves room for the title and total.
        h = Mathf.Max(h, 320f);
        _dlg.SetSize(W, h);
        _list.Place(28f, _dlg.ContentTop + 20f, _innerW, _dlg.ContentH - 20f, 6f);
        // n × 74 − 8 equals n × 66 + (n − 1) × 8: rows plus the gaps between them, none after the
        // last.
        _list.SetContentHeight(list.Count * (RowH + RowGap) - 8f);
        _list.ScrollTop();
        // Spare rows from a longer list are hidden rather than destroyed, so Get can wake them
        // again.
        for (int i = list.Count; i < _rows.Count; i++) _rows[i].Root.gameObject.SetActive(false);
      }

      for (int i = 0; i < list.Count; i++)
      {
        Skills.Skill s = list[i];
        Row r = Get(i);
        int level = (int) s.m_level;
        float eff = skills.GetSkillLevel(s.m_info.m_skill);
        int pct = Mathf.RoundToInt(s.GetLevelPercentage() * 100);
        // Checked per row so the packed key changes when the frozen state flips, even if no number
        // moved.
        bool frozen = Pov.On && Pov.SkillsFrozen;
        // Packs level, percent, effective level and frozen into one int. Level 23 at 45% with
        // effective 25.0 gives 23045 + 250 × 100000 = 25023045. Bit 30 marks frozen.
        int key = level * 1000 + pct + (int) (eff * 10) * 100000 + (frozen ? 1 << 30 : 0);
        // The same skill with the same key needs no text or bar writes.
        if (r.Skill == s && r.Last == key) continue;

        r.Skill = s;
        r.Last = key;
        r.Icon.sprite = s.m_info.m_icon;
        r.Name.text   = Runeforging.IsSkill(s.m_info.m_skill) ? Runeforging.SkillName()
                      : Localization.instance.Localize("$skill_" + s.m_info.m_skill.ToString().ToLower());
        r.Level.text  = level.ToString();

        // The name width minus the 1-pixel inset on each side of the track.
        float barW = _innerW - 68f - 16 - 44 - 14 - 2;
        r.Level.color = frozen ? Frozen : TextStyles.SkillLevel.Color;
        if (frozen)
        {
          r.Next.text = Loc.PovNoEffect;
          // While frozen the bar shows the level out of 100 instead of progress to the next level.
          // For example, level 40 fills 40%.
          r.Fill.sizeDelta = new Vector2(barW * Mathf.Clamp01(s.m_level / 100f), 6f);
        }
        else
        {
          r.Next.SetText("{0}%", pct);
          r.Fill.sizeDelta = new Vector2(barW * s.GetLevelPercentage(), 6f);
        }

        // The part of the effective level above the whole base level. Base 25.3 with effective
        // 27.6 gives 2.6, shown as "+3" because "0" formatting rounds.
        float bonus = eff - Mathf.Floor(s.m_level);
        r.Bonus.gameObject.SetActive(bonus > 0.01f);
        if (bonus > 0.01f) r.Bonus.text = "+" + bonus.ToString("0");
      }

      float total = skills.GetTotalSkill();
      // Total and cap are rounded and mixed into one key, so the total line is only re-formatted
      // when either shown number changes.
      int totalKey = Mathf.RoundToInt(total) * 10007 + Mathf.RoundToInt(skills.GetTotalSkillCap());
      if (totalKey != _totalKey)
      {
        _totalKey = totalKey;
        _total.text = string.Format(Loc.SkillTotal, total.ToString("0"), skills.GetTotalSkillCap().ToString("0"));
      }

      // The page runs after the rows so it selects against rows that already hold this read's
      // skills.
      if (book) TickGs(player, skills, list);
      _list.Tick(_gui);
      TickGsHover();
    }

    /// One row of the list: built once, recycled as the list changes. Refilled when the language changes.
    private Row Get(int i)
    {
      if (i < _rows.Count)
      {
        Row old = _rows[i];
        if (!old.Root.gameObject.activeSelf) old.Root.gameObject.SetActive(true);
        return old;
      }
      Row r = new Row();

      // Rows are placed once by index at i × 74. The book and the plain list share that pitch, so
      // recycled rows never move.
      r.Root = Ui.TL(_list.Content, "s" + i, 0f, i * (RowH + RowGap), _innerW, RowH);
      Ui.Skinned(r.Root, Skin.Sliced(66, Styles.SkillRow), Styles.SkillRow.Pad);
      Ui.Img(r.Root, null, Palette.Clear).raycastTarget = true;
      UIInputHandler h = r.Root.gameObject.AddComponent<UIInputHandler>();
      // The tooltip is fetched when shown, so it reads whatever skill the recycled row holds at
      // that moment.
      Tooltip.Bind(h, r.Root, delegate { return RowTip(r); });
      h.m_onLeftClick = delegate { GsPick(r); };

      r.Sel = Ui.Skinned(r.Root, Skin.Sliced(66, Styles.RowOn), Styles.RowOn.Pad);
      // Lit only by the book selection. Raycasts stay off so the mark never takes the row's hover
      // or click.
      r.Sel.enabled = false;
      r.Sel.raycastTarget = false;

      RectTransform col = Ui.Place(Ui.Node(r.Root, "c"), 0f, 0.5f, BtnGap, 0f, 42f, 42f);
      Ui.Img(col, Skin.Circle(42, Styles.SkillIcon), Color.white).rectTransform.sizeDelta =
          new Vector2(42 + Styles.SkillIcon.Pad * 2, 42 + Styles.SkillIcon.Pad * 2);
      r.Icon = Ui.Icon(col, "i", null, Color.white, 0.5f, 0.5f, 0f, 0f, 26f);
      r.Icon.preserveAspect = true;

      TextStyle ns = TextStyles.SkillName;
      float nx = 68f, nw = _innerW - nx - 16 - 44 - 14;
      r.Name = Ui.Label(r.Root, "n", ns, 0f, nx, BtnGap + ns.Baseline(1.2f), nw, TextAlignmentOptions.TopLeft);
      r.Next = Ui.Label(r.Root, "x", TextStyles.SkillNext, 0f, nx, BtnGap + (ns.Size * 1.2f - TextStyles.SkillNext.Size * 1.3f) + TextStyles.SkillNext.Baseline(1.3f), nw,
                        TextAlignmentOptions.TopRight);

      RectTransform bar = Ui.TL(r.Root, "bar", nx, BtnGap + ns.Size * 1.2f + 7f, nw, 8f);
      Ui.Img(Ui.Stretch(bar, "t", 0f), Skin.Sliced(8, Styles.WeightTrack), Color.white).type = Image.Type.Sliced;
      r.Fill = Ui.TL(bar, "f", 1f, 1f, 0f, 6f);
      Ui.Fill(r.Fill, 3f, Palette.Hex(0xC99A2A), Palette.Gold);

      TextStyle lv = TextStyles.SkillLevel;
      r.Level = Ui.Label(r.Root, "l", lv, 1f, -16f, (RowH - lv.Size) * 0.5f + lv.Baseline(1f), 60f, TextAlignmentOptions.TopRight);
      r.Bonus = Ui.Label(r.Root, "b", TextStyles.PickupAmount, 1f, -16f, 52f, 60f, TextAlignmentOptions.TopRight);
      _rows.Add(r);
      return r;
    }

    /// The row's hover text. The book page explains the skill itself, so there is none while it shows.
    private Tip RowTip(Row r)
    {
      // No skill yet, or the book is showing: no tip.
      if (r.Skill == null || _book) return null;
      string desc = Runeforging.IsSkill(r.Skill.m_info.m_skill) ? Runeforging.SkillDesc()
                  : Localization.instance.Localize(r.Skill.m_info.m_description);
      // The frozen notice is appended to the description so it shows in the same tip.
      if (Pov.On && Pov.SkillsFrozen) desc = desc + "\n\n" + Loc.PovSkillsFrozen;
      return Tips.Text(r.Tip, r.Name.text, desc);
    }

    // --- Skill Rebalance -------------------------------------------------------------------------------

    private const float SrW = 640f, HeadH = 74f, BtnH = 40f, BtnGap = 12f;
    /// <summary>
    /// Children are narrower by this much and start this far right.
    /// </summary>
    private const float Indent = 26f;             // children sit in under their attribute
    private const float CtlW = 96f;               // room for the stepper
    private const float MaxH = 760f;

    // Every allocate button looks the same except where it points and how far it moves, so they share one
    // pair of sprites instead of one each.
    private static Sprite _btnOff, _btnOn;
    /// <summary>
    /// Used for planned allocations: the second band, the count, the +N and the points line.
    /// </summary>
    private static readonly Color Planned = new Color(0.561f, 0.773f, 0.941f);  // 8FC5F0

    private bool _srBuilt, _wasOpen, _dirty, _snap;
    private TextMeshProUGUI _lvl, _rank, _pts, _pct;
    private RectTransform _xpTrack, _xpFill;
    private GoldButton _apply, _reset, _prestige;
    private Dialog _ask;
    private TextMeshProUGUI _askText;
    private GoldButton _askOk;
    private Action _askDo;
    private float _xpCur, _xpTo;
    private int _srTick, _srLang;

    private readonly List<Row> _sr = new List<Row>(32);
    private readonly List<Skills.Skill> _vis = new List<Skills.Skill>(32);
    private readonly List<bool> _folded = new List<bool>(32);
    private int _layoutKey = -1, _headKey = -1, _btnKey = -1;
    private float _listTop, _listH, _btnY;

    private Row GetSr(int i)
    {
      if (i < _sr.Count) return _sr[i];
      // Y = -1 marks a row that has never been placed, so its first layout snaps instead of
      // gliding.
      Row r = new Row { Kind = -1, Y = -1f };

      // The y is left at 0 here; RefreshSr writes every row's place.
      r.Root  = Ui.TL(_list.Content, "s" + i, 0f, 0f, _innerW, RowH);
      r.G     = r.Root.gameObject.AddComponent<CanvasGroup>();
      Ui.Skinned(r.Root, Skin.Sliced(66, Styles.SkillRow), Styles.SkillRow.Pad);
      Ui.Img(r.Root, null, Palette.Clear).raycastTarget = true;
      UIInputHandler h = r.Root.gameObject.AddComponent<UIInputHandler>();
      Tooltip.Bind(h, r.Root, delegate { return RowTip(r); });

      RectTransform col = Ui.Place(Ui.Node(r.Root, "c"), 0f, 0.5f, BtnGap, 0f, 42f, 42f);
      Ui.Img(col, Skin.Circle(42, Styles.SkillIcon), Color.white).rectTransform.sizeDelta =
          new Vector2(42 + Styles.SkillIcon.Pad * 2, 42 + Styles.SkillIcon.Pad * 2);
      r.Icon = Ui.Icon(col, "i", null, Color.white, 0.5f, 0.5f, 0f, 0f, 26f);
      r.Icon.preserveAspect = true;

      TextStyle ns = TextStyles.SkillName;
      r.Name = Ui.Label(r.Root, "n", ns, 0f, 0f, BtnGap + ns.Baseline(1.2f), 300f, TextAlignmentOptions.TopLeft);
      r.Name.overflowMode = TextOverflowModes.Ellipsis;

      r.Next = Ui.Label(r.Root, "x", TextStyles.SkillNext, 0f, 0f, BtnGap + (ns.Size * 1.2f - TextStyles.SkillNext.Size * 1.3f) + TextStyles.SkillNext.Baseline(1.3f), 300f,
                        TextAlignmentOptions.TopRight);

      RectTransform bar = Ui.TL(r.Root, "bar", 0f, BtnGap + ns.Size * 1.2f + 7f, 300f, 8f);
      Ui.Img(Ui.Stretch(bar, "t", 0f), Skin.Sliced(8, Styles.WeightTrack), Color.white).type = Image.Type.Sliced;
      // PlannedFill is created before Fill so the gold band draws over the planned one where they meet.
      r.PlannedFill = Ui.TL(bar, "f2", 1f, 1f, 0f, 6f);
      Ui.Fill(r.PlannedFill, 3f, Palette.Hex(0x5A8FC4), Planned);
      r.Fill = Ui.TL(bar, "f", 1f, 1f, 0f, 6f);
      Ui.Fill(r.Fill, 3f, Palette.Hex(0xC99A2A), Palette.Gold);

      TextStyle lv = TextStyles.SkillLevel;
      // Raised 6 compared with the plain list, leaving room for the +N under it.
      r.Level = Ui.Label(r.Root, "l", lv, 1f, -16f, (RowH - lv.Size) * 0.5f + lv.Baseline(1f) - 6f, 60f, TextAlignmentOptions.TopRight);
      r.Bonus = Ui.Label(r.Root, "b", TextStyles.PickupAmount, 1f, -16f, 48f, 60f, TextAlignmentOptions.TopRight);

      r.Minus    = Btn(r.Root, "minus", "minus", -1, r, out r.MinusGroup);
      r.Plus     = Btn(r.Root, "plus", "plus", 1, r, out r.PlusGroup);
      r.Count    = Ui.Label(r.Root, "n2", TextStyle.SemiBold(17, Palette.Gold), 0.5f, 0f, 0f, 32f,
                            TextAlignmentOptions.Center);
      r.Arrow = Ui.Place(Ui.Node(r.Root, "arrow"), 0f, 0.5f, 4f, 0f, 24f, 40f);
      Image ai = Ui.Icon(r.Arrow, "i", Icons.Get("chevr"), Palette.Brass, 0.5f, 0.5f, 0f, 0f, 14f);
      ai.preserveAspect = true;
      r.ArrowIcon = ai;
      Ui.Img(r.Arrow, null, Palette.Clear).raycastTarget = true;
      UIInputHandler ah = r.Arrow.gameObject.AddComponent<UIInputHandler>();
      ah.m_onPointerEnter = delegate { ai.color = Palette.Gold; };
      ah.m_onPointerExit  = delegate { ai.color = Palette.Brass; };
      // The layout key is cleared because folding changes which rows count toward the height.
      ah.m_onLeftClick    = delegate { Click.Play(); Sr.Toggle(r.Type); _layoutKey = -1; _dirty = true; };
      _sr.Add(r);
      return r;
    }

    /// A small square with a chevron, pointing where -dir- walks the attribute. Dimmed through its
    /// CanvasGroup, which also decides whether a click counts.
    private RectTransform Btn(RectTransform parent, string name, string icon, int dir, Row row, out CanvasGroup group)
    {
      RectTransform b = Ui.Place(Ui.Node(parent, name), 0f, 0.5f, 0f, 0f, 28f, 28f);
      // Both shared sprites are made on first use and reused by every later button.
      if (_btnOff == null) { _btnOff = Skin.Sliced(28, Styles.ChipOff); _btnOn = Skin.Sliced(28, Styles.ChipHover); }
      Image bgi = Ui.Skinned(b, _btnOff, Styles.ChipOff.Pad);
      Image sym  = Ui.Icon(b, "i", Icons.Get(icon), Palette.Brass, 0.5f, 0.5f, 0f, 0f, 12f);
      sym.preserveAspect = true;
      CanvasGroup g = b.gameObject.AddComponent<CanvasGroup>();
      group = g;

      Ui.Img(b, null, Palette.Clear).raycastTarget = true;
      UIInputHandler h = b.gameObject.AddComponent<UIInputHandler>();
      // A dimmed button shows no hover highlight.
      h.m_onPointerEnter = delegate { if (g.alpha >= 1f) bgi.sprite = _btnOn; };
      h.m_onPointerExit  = delegate { bgi.sprite = _btnOff; };
      h.m_onLeftClick = delegate
      {
        // Alpha is the only enabled flag: below 1 the click is ignored.
        if (g.alpha < 1f) return;
        Click.Play();
        Skills.SkillType a = Sr.AttributeOf(row.Type);
        int cur = Sr.Allocated(a);
        // The step size comes from StepKeys.Mult, trimmed to what fits. With Mult 10, max 25 and
        // 20 already put, plus adds 5. Minus never goes below zero.
        int step = StepKeys.Mult;
        if (dir > 0) step = Mathf.Min(step, Sr.MaxAllocatable(a) - cur);
        else         step = -Mathf.Min(step, cur);

        // A zero step calls nothing, but the row is still refreshed.
        if (step != 0) Sr.Change(a, step);
        _dirty = true;
      };
      return b;
    }

    /// Sets a recycled row up as something else. Positions change between classes, so the anchored writes
    /// are skipped when nothing changed -- writing them every refresh shows up as layout work.
    private void StyleSr(Row r, int kind)
    {
      // Only children (kind 3) are indented.
      float indent = kind == 3 ? Indent : 0f;
      float w      = _innerW - indent;
      float textX  = kind == 2 ? 34f : BtnGap;
      float barX   = textX + 42 + 14;
      // Attribute rows give up 106 for the stepper, so the bar ends before the minus button.
      float barW   = w - barX - 16 - 44 - 14 - (kind == 2 ? 106f : 0f);

      r.Kind = kind;
      r.Root.anchoredPosition = new Vector2(indent, r.Root.anchoredPosition.y);
      r.Root.sizeDelta = new Vector2(w, RowH);

      // The icon holder is a column whose own offset is the second term, so an attribute's column and a
      // child's are one write each on the holder and nothing moves on the row.
      ((RectTransform) r.Icon.rectTransform.parent).anchoredPosition = new Vector2(textX, 0f);
      Pos(r.Name.rectTransform, barX, barW);
      Pos(r.Next.rectTransform, barX, barW);
      RectTransform bar = (RectTransform) r.Fill.transform.parent;
      bar.anchoredPosition = new Vector2(barX, bar.anchoredPosition.y);
      bar.sizeDelta = new Vector2(barW, 8f);

      bool child = kind == 2;
      // The stepper block sits just left of the level column: 16 margin + 44 level + 14 gap + the
      // 96 it needs.
      float bx = w - 16 - 44 - 14 - CtlW;
      r.Minus.gameObject.SetActive(child);
      r.Plus.gameObject.SetActive(child);
      r.Count.gameObject.SetActive(child);
      r.Arrow.gameObject.SetActive(child);
      if (child)
      {
        r.Minus.anchoredPosition = new Vector2(bx, 0f);
        // Anchored left-middle with a top pivot, so the count's x lines up with the button column
        // and its y is measured down from there.
        r.Count.rectTransform.anchorMin = r.Count.rectTransform.anchorMax = new Vector2(0f, 0.5f);
        r.Count.rectTransform.pivot = new Vector2(0.5f, 1f);
        // Centre of the 32-wide count: after the 28 minus and a 4 gap, plus half of 32.
        r.Count.rectTransform.anchoredPosition = new Vector2(bx + 28 + 4 + 16, 17f);
        // Plus follows minus 28, gap 4, count 32, gap 4.
        r.Plus.anchoredPosition = new Vector2(bx + 28 + 4 + 32 + 4, 0f);
      }
    }

    private static void Pos(RectTransform rt, float x, float w)
    {
      // Only x and width are written; each element keeps the y set when the row was built.
      rt.anchoredPosition = new Vector2(x, rt.anchoredPosition.y);
      rt.sizeDelta = new Vector2(w, rt.sizeDelta.y);
    }

    /// Collects the visible rows, sizes the panel and places the rows when the layout changes, then
    /// refreshes the header and the row values.
    private void RefreshSr(Player player)
    {
      Skills skills = player.GetSkills();
      List<Skills.Skill> list = skills.GetSkillList();

      _vis.Clear();
      _folded.Clear();
      Skills.Skill mag = null;
      // A running hash of the order, kinds and folds, seeded with 17. It wraps silently under C#'s
      // default unchecked arithmetic.
      int key = 17;

      for (int i = 0; i < list.Count; i++)
      {
        Skills.Skill s = list[i];
        Skills.SkillType t = s.m_info.m_skill;
        int kind = Sr.Kind(t);
        // The kind-1 skill is kept for the header and never becomes a row.
        if (kind == 1) { mag = s; continue; }
        if (kind == 0 || kind == 1) continue;

        bool folded = kind == 3 && Sr.Collapsed(Sr.AttributeOf(t));
        _vis.Add(s);
        _folded.Add(folded);
        // Folding is part of the key, so folding or opening an attribute re-lays the rows.
        key = key * 31 + (int) t * 7 + kind + (folded ? 5 : 0);
      }

      bool any   = Sr.AnyActive();
      bool showP = Sr.PrestigeShown(player);
      // Bits: 1 = allocation buttons shown, 2 = prestige shown, 4 = points planned. The last flips
      // Reset/Rebirth, so the footer is re-laid when it changes.
      int btnKey = (any ? 1 : 0) + (showP ? 2 : 0) + (Sr.TotalAllocated() > 0 ? 4 : 0);

      if (key != _layoutKey || btnKey != _btnKey)
      {
        // _snap is consumed by the first rebuild after opening, so later rebuilds glide.
        bool snap = _snap;
        _snap = false;
        _layoutKey = key;
        _btnKey = btnKey;

    int visible = 0;
    for (int i = 0; i < _folded.Count; i++) if (!_folded[i]) visible++;
    // Only unfolded rows take space: visible × 74 − 8, and 0 when none are visible.
    float listH = Mathf.Max(0f, visible * HeadH - 8f);
    bool foot = any || showP;
    // The header, list and footer allowance, clamped between 420 and 760. The footer adds 52 only
    // while a button shows.
    float h = Mathf.Clamp(_dlg.ContentTop + HeadH + 10 + (foot ? 52 : 0) +
        PagePad + 50 + 28 + listH, 420f, MaxH);
    _dlg.SetSize(SrW, h);
    // The inner width is re-read because SrW differs from the plain list's width.
    _innerW = _dlg.InnerW;

        _listTop = _dlg.ContentTop + HeadH + 10;
        // Whatever the clamped height leaves after the header, footer and bottom padding goes to
        // the list. Past the cap, the list scrolls.
        _listH   = h - _listTop - (foot ? 52 : 0) - PagePad - 50 - 28;
        _btnY    = _listTop + _listH + BtnGap;
        _list.Place(28f, _listTop, _innerW, _listH, 6f);
        _list.SetContentHeight(listH);
        if (snap) _list.ScrollTop();

        float cur = 0f, band = 0f;
        for (int i = 0; i < _vis.Count; i++)
        {
          Row r = GetSr(i);
          int kind = Sr.Kind(_vis[i].m_info.m_skill);
          r.Skill = _vis[i];
          r.Type  = _vis[i].m_info.m_skill;
          if (r.Kind != kind || snap) StyleSr(r, kind);

          // Each attribute records its own y, so its folded children slide up into it instead of
          // to the list top.
          if (kind != 3) band = cur;            // children open out of their attribute, not outside it

          // A folded row keeps its slot's target at the attribute's y and fades to 0, without
          // advancing the cursor.
          if (_folded[i]) { r.TY = band; r.TA = 0f; }
          else { r.TY = cur; r.TA = 1f; cur += RowH + RowGap; }

          // A row that has never been placed snaps; one that is going to be rearranged glides. Both are
          // written every rebuild because the target usually changes even when the count does not.
          if (r.Y < 0f || snap) { r.Y = r.TY; r.A = r.TA; r.Root.anchoredPosition = new Vector2(r.Root.anchoredPosition.x, -r.Y);
            r.G.alpha = r.A; r.Root.gameObject.SetActive(r.A > 0f); }
          // Every row refills after a layout change.
          r.Last = -1;
        }
        // Rows past the visible count are hidden but kept, so GetSr can reuse them.
        for (int i = _vis.Count; i < _sr.Count; i++) _sr[i].Root.gameObject.SetActive(false);

        LayoutButtons(any, showP);
        // The track spans the panel width less 26 on each side, after the width changed.
        _xpTrack.sizeDelta = new Vector2(_innerW - 52, 8);
      }

      // With no kind-1 skill the header and the row values are not refreshed.
      if (mag == null) return;

      int lv = Mathf.FloorToInt(mag.m_level);
      int pct = Mathf.RoundToInt(mag.GetLevelPercentage() * 100);
      int rank = Sr.Rank(player), unspent = Sr.Unspent(), alloc = Sr.TotalAllocated();
      // Packs level, percent, rank, unspent points and two flags, so the header only rewrites when
      // a shown value or colour changes.
      int hk = (((lv * 131 + pct) * 131 + rank) * 131) + unspent * 7 + (alloc > 0 ? 1 : 0) + (any ? 2 : 0);

      if (hk != _headKey)
      {
        _headKey = hk;
        _lvl.text = Tr("$m2_sr_skill_name") + " " + lv;
        // The name changes width, and the rank is what anchors it, so move that too.
        _pct.text = pct + "%";
        // The 2 pixels are the track's inset. AnimSr eases _xpCur toward this.
        _xpTo = (_xpTrack.sizeDelta.x - 2f) * mag.GetLevelPercentage();

        _rank.gameObject.SetActive(rank > 0);
        // Placed after the measured level text plus 18, so a longer or shorter name never overlaps
        // the rank.
        if (rank > 0) { _rank.text = string.Format(Tr("$m2_sr_prestige_rank"), rank); _rank.rectTransform.anchoredPosition = new Vector2(28 + Ui.Measure(_lvl, _lvl.text).x + PagePad, _rank.rectTransform.anchoredPosition.y); }
        _pts.gameObject.SetActive(any);
        _pts.text  = Loc.SrPoints + " " + unspent;
        // Tinted as planned while points are allocated but not yet applied.
        _pts.color = alloc > 0 ? Planned : TextStyles.SkillName.Color;
      }

      // Value texts and the bar targets. The bars only move their *targets* here; AnimSr walks them, so a
      // skill that just levelled up shows the old fill shrinking instead of snapping.
      for (int i = 0; i < _vis.Count; i++) RefreshRow(_sr[i], skills);
    }

    /// Eases toward a point, never past it; the small floor keeps it finishing instead of asymptoting.
    private static float Ease(float cur, float to, float rate, float dt)
    {
      // An early exit, so settled values cost one comparison per frame.
      if (cur == to) return cur;
      // Moves a fraction 1 − e^(−rate·dt) of the remaining distance, which is the same over one
      // second at any frame rate. At rate 10 and dt 0.016 that is about 0.15 of the gap.
      float n = cur + (to - cur) * (1f - Mathf.Exp(-rate * dt));
      // Within a quarter unit it lands exactly, so the != checks in AnimSr stop firing.
      return Mathf.Abs(n - to) < 0.25f ? to : n;
    }

    /// -dt- held to 0.05 so alt-tabbing and a hitch cannot finish an animation in one step.
    private void AnimSr(float dt)
    {
      dt = Mathf.Min(dt, 0.05f);

      // The header bar, each row's place and fade, its two bands and its arrow are all walked here so they
      // stay in step.
      if (_xpCur != _xpTo) { _xpCur = Ease(_xpCur, _xpTo, 10f, dt); _xpFill.sizeDelta = new Vector2(_xpCur, 6f); }

      // Bounded by both lists, so a row count that has not caught up never indexes past _sr.
      for (int i = 0; i < _vis.Count && i < _sr.Count; i++)
      {
        Row r = _sr[i];
        if (r.Y != r.TY) { r.Y = Ease(r.Y, r.TY, 14f, dt); r.Root.anchoredPosition = new Vector2(r.Root.anchoredPosition.x, -r.Y); }
        if (r.A != r.TA)
        {
          r.A = Ease(r.A, r.TA, 16f, dt);
          r.G.alpha = r.A;
          // A folding row stays laid out until it is empty, otherwise it would vanish before the end of its
          // own fade.
          bool on = r.A > 0.01f || r.TA > 0f;
          if (r.Root.gameObject.activeSelf != on) r.Root.gameObject.SetActive(on);
        }
        if (r.FW != r.FT)   { r.FW  = Ease(r.FW,  r.FT,  12f, dt); r.Fill.sizeDelta  = new Vector2(r.FW,  6f); }
        // Also runs when the gold band moved, because the planned band starts where gold ends.
        if (r.F2W != r.F2T || r.PlannedFill.anchoredPosition.x != 1f + r.FW)
        {
          r.F2W = Ease(r.F2W, r.F2T, 12f, dt);
          r.PlannedFill.sizeDelta = new Vector2(r.F2W, 6f);
          // The lighter band is measured from where the darker one ends, so when the mark moves the band
          // has to follow in the same frame; animating one and not the other draws a sliver.
          r.PlannedFill.anchoredPosition = new Vector2(1f + r.FW, r.PlannedFill.anchoredPosition.y);
          // Hidden under half a pixel, so a zero plan draws no stub.
          bool plan = r.F2W > 0.5f;
          if (r.PlannedFill.gameObject.activeSelf != plan) r.PlannedFill.gameObject.SetActive(plan);
        }
        // Only attribute rows have an arrow: 0 degrees folded, -90 open.
        if (r.Kind == 2 && r.ArrowCur != r.ArrowTo)
        {
          r.ArrowCur = Ease(r.ArrowCur, r.ArrowTo, 18f, dt);
          r.ArrowIcon.rectTransform.localRotation = Quaternion.Euler(0f, 0f, r.ArrowCur);
        }
      }
    }

    /// Shows the footer buttons that apply, sizes each to its label and centres the shown ones in a row.
    private void LayoutButtons(bool any, bool showPrestige)
    {
      // Apply and Reset show together, whenever any allocation is possible.
      _apply.Root.gameObject.SetActive(any);
      _reset.Root.gameObject.SetActive(any);
      _prestige.Root.gameObject.SetActive(showPrestige);

      // Reset turns into Rebirth when nothing is allocated (see OnReset).
      string reset = Sr.TotalAllocated() > 0 ? Tr("$m2_sr_btn_reset") : Tr("$m2_sr_btn_rebirth");
      string[] labels = { Tr("$m2_sr_btn_apply"), reset, Tr("$m2_sr_btn_prestige") };
      GoldButton[] buttons = { _apply, _reset, _prestige };
      bool[] shown = { any, any, showPrestige };

      float width = 0f;
      int count = 0;
      for (int i = 0; i < 3; i++)
      {
        if (!shown[i]) continue;
        // Each shown button is its measured label plus 64 of padding, never narrower than 120.
        buttons[i].SetWidth(Mathf.Max(120f, Mathf.Ceil(Ui.Measure(buttons[i].Text, labels[i]).x) + 64f));
        buttons[i].SetLabel(labels[i]);
        width += buttons[i].Root.sizeDelta.x;
        count++;
      }
      // The gaps are counted between shown buttons only.
      width += (count - 1) * BtnGap;

      // Centred on the whole panel width, not the inner width.
      float x = (_dlg.Panel.sizeDelta.x - width) * 0.5f;
      for (int i = 0; i < 3; i++)
      {
        if (!shown[i]) continue;
        buttons[i].Root.anchoredPosition = new Vector2(x, -_btnY);
        x += buttons[i].Root.sizeDelta.x + BtnGap;
      }
      // Apply stays visible but disabled until something is planned.
      _apply.SetEnabled(Sr.TotalAllocated() > 0);
    }

    private void RefreshRow(Row r, Skills skills)
    {
      Skills.Skill s = r.Skill;
      Skills.SkillType t = r.Type;
      int kind = r.Kind;
      bool alloc = kind == 2 || kind == 3;
      // Allocation rows read the points of their attribute, so a child shows what its parent has
      // planned.
      Skills.SkillType stat = alloc ? Sr.AttributeOf(t) : t;

      int put      = alloc ? Sr.Allocated(stat) : 0;
      int level    = (int) s.m_level;
      float eff    = skills.GetSkillLevel(t);
      int pct      = Mathf.RoundToInt(s.GetLevelPercentage() * 100);
      bool folded  = kind == 2 && Sr.Collapsed(t);
      // Plus can act only while the attribute is below MaxAllocatable.
      bool canPut  = kind == 2 && Sr.MaxAllocatable(t) > put;
      // Every input measured against what built the row, so an unchanged skill costs nothing.
      int rk = (((((level * 131 + pct) * 131 + (int) (eff * 10)) * 131 + put) * 131) + (folded ? 1 : 0)) * 131 + (canPut ? 1 : 0);
      if (r.Last == rk) return;
      r.Last = rk;

      r.Icon.sprite = s.m_info.m_icon;
      r.Name.text   = kind == 2 ? Sr.AttributeName(t)
                    : Runeforging.IsSkill(t) ? Runeforging.SkillName()
                    : Localization.instance.Localize("$skill_" + t.ToString().ToLower());
      r.Level.text  = level.ToString();

      // The track width minus its inset, read from the styled bar so it follows StyleSr.
      float barW = ((RectTransform) r.Fill.transform.parent).sizeDelta.x - 2f;

      if (alloc)
      {
        r.Next.gameObject.SetActive(false);
        // The second band is where the planned points would take the level, capped at 100.
        int past = Mathf.Min(level + put, 100);
        // Allocation rows show the absolute level out of 100, not progress within the level, so
        // the planned band can continue it.
        r.FT  = barW * Mathf.Clamp01(s.m_level / 100f);
        r.F2T = barW * Mathf.Clamp01((past - s.m_level) / 100f);
      }
      else
      {
        r.Next.gameObject.SetActive(true);
        r.Next.SetText("{0}%", pct);
        r.FT = barW * s.GetLevelPercentage();
        r.F2T = 0f;
      }

      float bonus = eff - Mathf.Floor(s.m_level);
      if (put > 0)
      {
        // Planned points replace the effective-level bonus in the same label.
        r.Bonus.gameObject.SetActive(true);
        r.Bonus.text  = "+" + put;
        r.Bonus.color = Planned;
      }
      else
      {
        r.Bonus.gameObject.SetActive(bonus > 0.01f);
        r.Bonus.color = TextStyles.PickupAmount.Color;
        if (bonus > 0.01f) r.Bonus.text = "+" + bonus.ToString("0");
      }

      if (kind == 2)
      {
        r.Count.text  = put.ToString();
        r.Count.color = put > 0 ? Planned : Palette.Gold;
        // Dimmed when there is nothing to act on, rather than hidden, so the row does not jump.
        r.MinusGroup.alpha = put > 0 ? 1f : 0.35f;
        r.PlusGroup.alpha  = canPut ? 1f : 0.35f;
        r.ArrowTo = folded ? 0f : -90f;
      }
    }

    /// Builds the Skill Rebalance header, the footer buttons and the confirm dialog, once.
    private void EnsureSr()
    {
      // Built on first use only. Panels that never enter Skill Rebalance never create these.
      if (_srBuilt) return;
      _srBuilt = true;

      TextStyle ts = TextStyles.PanelTitle;
      float y = _dlg.ContentTop;

      _lvl   = Ui.Label(_dlg.Panel, "lvl", ts, 0f, 28f,  y + 2 + ts.Baseline(1.2f),                 260f, TextAlignmentOptions.TopLeft);
      _rank  = Ui.Label(_dlg.Panel, "rank", TextStyles.SkillNext, 0f, 208f, y + 6 + TextStyles.SkillNext.Baseline(1.3f),       220f, TextAlignmentOptions.TopLeft);
      _pts   = Ui.Label(_dlg.Panel, "pts",  TextStyles.SkillName, 1f, -28f, y + 2 + TextStyles.SkillName.Baseline(1.2f), 260f,
                        TextAlignmentOptions.TopRight);

      _xpTrack = Ui.TL(_dlg.Panel, "xp", 28f, y + 44, 532f, 8f);
      Ui.Img(Ui.Stretch(_xpTrack, "t", 0f), Skin.Sliced(8, Styles.WeightTrack), Color.white).type = Image.Type.Sliced;
      _xpFill = Ui.TL(_xpTrack, "f", 1f, 1f, 0f, 6f);
      Ui.Fill(_xpFill, 3f, Palette.Hex(0xC99A2A), Palette.Gold);
      _pct   = Ui.Label(_dlg.Panel, "pct", TextStyles.SkillNext, 1f, -28f, y + 38 + TextStyles.SkillNext.Baseline(1.3f),  48f,
                        TextAlignmentOptions.TopRight);

      _apply    = new GoldButton(_dlg.Panel, "apply",    140f, OnApply);
      _reset    = new GoldButton(_dlg.Panel, "reset",    140f, OnReset, 40, true, TextStyles.BtnDarkText);
      _prestige = new GoldButton(_dlg.Panel, "prestige", 140f, OnPrestige);

      // Parented beside the panel rather than inside it, so the confirm is not clipped or sized by
      // the list.
      _ask = new Dialog(_dlg.Root.parent, "srask", 480f, 250f, () => _ask.Show(false));
      _askText = Ui.Label(_ask.Panel, "m", TextStyles.SkillName, 0f, 28f, _ask.ContentTop + TextStyles.SkillName.Baseline(1.3f), 424f,
                          TextAlignmentOptions.TopLeft);
      _askText.textWrappingMode = TextWrappingModes.Normal;
      _askOk = new GoldButton(_ask.Panel, "ok", 160f, Confirm, 50);
      _ask.LayoutFooter(_askOk, 14f);
    }

    private static string Tr(string token) { return Localization.instance.Localize(token); }

    /// Opens the confirm with its title, body and button label. The dialog is sized to the text, inside a
    /// floor: at least 480 wide or the title plus 200, and tall enough for the wrapped body.
    private void Ask(string title, string body, string ok, Action act)
    {
      _askDo = act;

      float tW = Ui.Measure(_ask.Title, title).x;
      // At least 480, or the title plus 200. A 330-wide title gives 530.
      float w = Mathf.Max(480f, Mathf.Ceil(tW) + 200f);
      // 28 of margin on each side.
      float textW0 = w - 56f;
      // Measured at the final width, so the height matches the wrapping that will be painted.
      float textH = Mathf.Ceil(Ui.Measure(_askText, body, textW0, 0f).y);
      float floor = _ask.ContentTop + textH + 24f + PagePad + 50 + 28;

      ((RectTransform) _askText.transform).sizeDelta = new Vector2(textW0, textH + 8f);
      // Never shorter than 230, even for a one-line body.
      _ask.SetSize(w, Mathf.Max(floor, 230f));
      _ask.SetTitle(title, Loc.Cancel);
      _askText.text = body;
      _askOk.SetWidth(Mathf.Max(150f, Mathf.Ceil(Ui.Measure(_askOk.Text, ok).x) + 64f));
      _askOk.SetLabel(ok);
      _ask.LayoutFooter(_askOk, 14f);
      _ask.Show(true);
    }

    /// Runs the pending action, closes the confirm and marks the panel for a refresh.
    private void Confirm() { Action a = _askDo; _askDo = null; _ask.Show(false); if (a != null) a(); _dirty = true; }

    private void OnApply()
    {
      Player player = Player.m_localPlayer;
      // No local player: nothing is asked.
      if (!player) return;
      int pts = Sr.TotalAllocated();

      // With nothing planned, a centre message is shown and no confirm opens.
      if (pts <= 0)
      {
        player.Message(MessageHud.MessageType.Center, Tr("$m2_sr_no_points_allocated"), 0, null);
        return;
      }

      Ask(Tr("$m2_sr_apply_dialog_title"), string.Format(Tr("$m2_sr_apply_dialog_text"), pts, Sr.BasePoints), Tr("$m2_sr_btn_apply"), Sr.ApplyConfirm);
    }

    private void OnReset()
    {
      // Reset the allocations when there are any; otherwise the same button offers Rebirth.
      if (Sr.TotalAllocated() > 0) { Sr.ResetAllocated(); _dirty = true; return; }
      Ask(Tr("$m2_sr_btn_rebirth"), Tr("$m2_sr_rebirth_confirm_text"), Tr("$m2_sr_btn_rebirth"), Sr.RebirthConfirm);
    }

    private void OnPrestige()
    {
      Player player = Player.m_localPlayer;
      if (!player) return;
      Ask(Tr("$m2_sr_btn_prestige"), Sr.PrestigeConfirmText(player), Tr("$m2_sr_btn_prestige"), Sr.PrestigeConfirm);
    }

    private void TickSr(Player player)
    {
      EnsureSr();

      bool open = _gui.m_skillsDialog.gameObject.activeSelf;
      _dlg.Show(open);
      _dlg.Tick();
      _ask.Tick();

      if (!open)
      {
        // Closing runs Sr.Reset once on the edge and shuts any open confirm.
        if (_wasOpen) { _wasOpen = false; Sr.Reset(); _ask.Show(false); }
        return;
      }

      if (!_wasOpen)
      {
        _wasOpen  = true;
        _layoutKey = -1;
        // Sr.Reset also runs on each opening, so every visit starts from a fresh state.
        _snap = true;                           // snap the layout and reset the scroll
        Sr.Reset();
      }

      // Compared by hash, so a language change forces a full relayout and a new header.
      int lang = Loc.Stamp.GetHashCode();
      if (lang != _srLang)
      {
        _srLang = lang;
        _layoutKey = -1;
        _headKey = _btnKey = -1;
        _dlg.SetTitle(Loc.Skills, Loc.CloseBtn);
      }

      // Refreshes every sixth frame, or at once after a click. Animation runs every frame in
      // between.
      if (_dirty || ++_srTick % 6 == 0) { _dirty = false; RefreshSr(player); }
      // Unscaled, so the easing keeps moving while game time is paused.
      AnimSr(Time.unscaledDeltaTime);
      _list.Tick(_gui);
    }

    // --- The grindstone book page --------------------------------------------------------------------

    /// The title the book files a skill under. Cached per language.
    private static string GsName(Skills.Skill s)
    {
      Skills.SkillType t = s.m_info.m_skill;
      string n;
      // The cache is filled on demand. GsOrder clears it when the language stamp changes.
      if (!GsNames.TryGetValue(t, out n))
      {
        n = Localization.instance.Localize("$skill_" + t.ToString().ToLower());
        GsNames[t] = n;
      }
      return n;
    }

    /// The opened page. Built once, beside the list, and only ever shown when the mod holds the book: with
    /// the book off, none of this exists in the panel and nothing else about it changes.
    private void EnsureGs()
    {
      if (_gsBuilt) return;
      _gsBuilt = true;

      // The page takes what remains of the 984 inner width (1040 less 28 on each side) after the
      // list and a 26 gap.
      _paneW = 984f - _innerW - GsGap;
      // Padding on both sides, less 10 for the scrollbar.
      _bodyW = _paneW - PagePad * 2 - 10f;

      _pane = Ui.TL(_dlg.Panel, "gspage", 28f + _innerW + GsGap, 0f, _paneW, 100f);
      Ui.Skinned(_pane, Skin.Sliced(64, Styles.SkillRow), Styles.SkillRow.Pad);

      RectTransform gi = Ui.TL(_pane, "c", PagePad, PagePad, 42f, 42f);
      Ui.Img(gi, Skin.Circle(42, Styles.SkillIcon), Color.white).rectTransform.sizeDelta =
          new Vector2(42 + Styles.SkillIcon.Pad * 2, 42 + Styles.SkillIcon.Pad * 2);
      _pIcon = Ui.Icon(gi, "i", null, Color.white, 0.5f, 0.5f, 0f, 0f, 26f);
      _pIcon.preserveAspect = true;

      float nx = 74f;
      TextStyle pt = TextStyles.PanelTitle;
      _pName = Ui.Label(_pane, "n", pt, 0f, nx, 16 + pt.Baseline(1.2f), _paneW - nx - PagePad,
                        TextAlignmentOptions.TopLeft);
      _pLevel = Ui.Label(_pane, "l", TextStyles.SkillNext, 0f, nx, PagePad + pt.Size * 1.2f + 2 + TextStyles.SkillNext.Baseline(1.3f), _paneW - nx - PagePad,
                         TextAlignmentOptions.TopLeft);
      _pLevel.richText = true;

      Ui.Img(Ui.TL(_pane, "sep", PagePad, 72f, _paneW - PagePad * 2, 1f), null, Palette.Rgba(217, 183, 109, 0.22f));

      _pScroll = new ScrollBox(_pane, "body", _bodyW, 100f, 60f);
      TextStyle bodyStyle = TextStyle.Body(15f, Palette.Linen);
      _pBody = Ui.Label(_pScroll.Content, "t", bodyStyle, 0f, 0f, bodyStyle.Asc * bodyStyle.Size, _bodyW, TextAlignmentOptions.TopLeft);
      _pBody.textWrappingMode = TextWrappingModes.Normal;
      _pBody.lineSpacing = 6f;
      _pBody.richText = true;

      // A word's rectangle comes from TMP once a pointer is over it, never before, so the tip rides one
      // invisible point that follows the hovered word and the same Tooltip that runs everywhere else.
      _tipAt = Ui.Node(_pBody.rectTransform, "tipat");
      _tipAt.anchorMin = _tipAt.anchorMax = new Vector2(0f, 1f);
      _tipAt.pivot = new Vector2(0.5f, 0.5f);

      _gsSeg = new Seg(_dlg.Panel, "gssort", new[] { "rows", "sortname", "star" },
                       OnGsSort, delegate { return Tips.Text(_gsTip, Grindstone.Word("gs_book_sort_by"), null); });
    }

    /// Shows or hides the book layout.
    private void GsMode(bool on)
    {
      if (on) EnsureGs();
      if (_gsBuilt)
      {
        _pane.gameObject.SetActive(on);
        // The sort control shows only when the book is on and Grindstone.CanSort allows it.
        _gsSeg.Root.gameObject.SetActive(on && Grindstone.CanSort);
      }

      // In the book layout the total is re-centred over the list column instead of the wider
      // dialog.
      _total.rectTransform.anchoredPosition = new Vector2(on ? 28f + _innerW * 0.5f - 520 : 0f, _total.rectTransform.anchoredPosition.y);

      // Stale selection marks stop showing on a page they no longer describe.
      for (int i = 0; i < _rows.Count; i++)
      {
        // Rows are emptied so the next read refills them all, and GsPick cannot act on a row from
        // the other layout.
        _rows[i].Skill = null;
        if (_rows[i].Sel != null) _rows[i].Sel.enabled = false;
      }

      _pageKey = int.MinValue;
      _gsSortLang = -1;
      _count = -1;
      // Turning the book off also drops a tip still showing for one of its words.
      if (!on && _tipAt != null) Tooltip.Exit(_tipAt);
    }

    /// Called from the row build, where the count is already in hand.
    private void GsLayout(int count)
    {
      float listTop = _dlg.ContentTop + GsHead;
      _dlg.SetSize(GsW, GsH);
      _list.Place(28f, listTop, _innerW, _dlg.ContentH - GsHead, 6f);
      // The same as count × 74 − 8, written out as rows plus gaps.
      _list.SetContentHeight(count * RowH + RowGap * (count - 1));
      _list.ScrollTop();

      float paneH = _dlg.ContentH - GsHead;
      float bodyY = 86f;
      _pane.anchoredPosition = new Vector2(28f + _innerW + GsGap, -listTop);
      _pane.sizeDelta = new Vector2(_paneW, paneH);
      _pScroll.Place(PagePad, bodyY, _bodyW, paneH - bodyY - PagePad, 6f);

      // The sort seg sits level with the header.
      if (_gsSeg.Root.gameObject.activeSelf)
        _gsSeg.Root.anchoredPosition = new Vector2(-28f, -(_dlg.ContentTop + GsHead - 10 - 32f));
    }

    /// The list as the book asks for it: stock order, name, or the highest levels first.
    private List<Skills.Skill> GsOrder(List<Skills.Skill> list)
    {
      // The names the comparers use are cached per language; drop the cache when it changes.
      string lg = Loc.Stamp;
      // The name cache is static and shared, so the stamp is checked before any sorting.
      if (lg != _gsNamesLang) { _gsNamesLang = lg; GsNames.Clear(); }

      _gsList.Clear();
      _gsList.AddRange(list);
      // Sort 0 keeps the stock order from the copy. List.Sort is not stable, so ties keep no fixed
      // order beyond what the comparers decide.
      if (_gsSort == 1)       _gsList.Sort(NameOrder);
      else if (_gsSort == 2)  _gsList.Sort(LevelOrder);
      return _gsList;
    }

    /// Reopening the book picks up the saved sort and returns to the skill that was last read.
    private void GsOpened(bool open)
    {
      if (open == _gsOpen) return;
      _gsOpen = open;
      // Closing hides the tip, and the reset hover means the next open shows it afresh.
      if (!open) { Tooltip.Exit(_tipAt); _hoverLink = -1; return; }

      int sort = Grindstone.Sort;
      // The saved sort is applied only when it differs; _count = -1 then forces a relayout.
      if (sort != _gsSort) { _gsSort = sort; _count = -1; }
      _pageKey = int.MinValue;
      // A static field, so the last skill read survives closing and rebuilding the view.
      _gsSel = _gsRemember;
      _gsReveal = true;
    }

    private void OnGsSort(int i)
    {
      if (i == _gsSort) return;
      _gsSort = i;
      Grindstone.Sort = i;
      _gsSeg.SetOn(i);
      _count = -1;
      // The sort changed, so its labels and highlight are re-applied.
      _gsSortLang = -1;
    }

    /// Selection by a click on a row.
    private void GsPick(Row r)
    {
      if (!_book || r.Skill == null) return;
      _gsSel = r.Skill.m_info.m_skill;
      _gsRemember = _gsSel;
      _pageKey = int.MinValue;
      for (int i = 0; i < _rows.Count; i++)
        if (_rows[i].Sel != null) _rows[i].Sel.enabled = _rows[i].Skill != null && _rows[i].Skill.m_info.m_skill == _gsSel;
    }

    private void TickGs(Player player, Skills skills, List<Skills.Skill> list)
    {
      int lang = Loc.Stamp.GetHashCode();
      if (_gsSortLang != lang && _gsSeg.Root.gameObject.activeSelf)
      {
        _gsSortLang = lang;
        _gsSeg.SetLabels(new[] { Grindstone.Word("gs_book_sort_default"), Grindstone.Word("gs_book_sort_name"), Grindstone.Word("gs_book_sort_level") });
        _gsSeg.SetOn(_gsSort);
        _gsSeg.Root.anchoredPosition = new Vector2(-28f, -(_dlg.ContentTop + GsHead - 10 - 32f));
      }

      Skills.Skill mark = null;
      for (int i = 0; i < list.Count; i++) if (list[i].m_info.m_skill == _gsSel) { mark = list[i]; break; }
      // If the remembered skill is absent, the first in list order is selected and kept.
      if (mark == null && list.Count > 0) { mark = list[0]; _gsSel = mark.m_info.m_skill; }

      for (int i = 0; i < list.Count && i < _rows.Count; i++)
      {
        bool on = list[i] == mark;
        if (_rows[i].Sel.enabled != on) _rows[i].Sel.enabled = on;
        if (on && _gsReveal)
        {
          _gsReveal = false;
          // Scrolls the selected row into view once per opening, with an 8 margin.
          _list.Reveal(i * (RowH + RowGap), i * (RowH + RowGap) + RowH, 8f);
        }
      }

      if (mark == null) return;

      float eff = skills.GetSkillLevel(mark.m_info.m_skill);
      // << binds tighter than ^, so the rounded effective level ×10 is shifted 16 bits before the
      // terms are xored with the language hash.
      int key = (int) mark.m_info.m_skill * 7919 ^ Mathf.RoundToInt(mark.m_level * 100) ^ Mathf.RoundToInt(eff * 10) << 16 ^ lang;
      if (key == _pageKey) return;
      _pageKey = key;
      WritePage(player, mark, eff);
    }

    /// Builds the page the book files a skill under: what the path is, what raises it, and each perk with
    /// where it turns on at the level being read. Terms that carry a tip are written as TMP links, so the
    /// hover can find them in the text that is painted.
    private void WritePage(Player player, Skills.Skill s, float eff)
    {
      Skills.SkillDef info = s.m_info;

      Grindstone.Fill(player, info, _page);

      _pIcon.sprite = info.m_icon;
      _pIcon.enabled = info.m_icon != null;
      _pName.text = GsName(s);
      // The level Grindstone reports wins when positive; otherwise the effective level is used.
      _pLevel.text = LevelLine(s, _page.Level > 0 ? _page.Level : eff);

      _linkTopic.Clear();
      _linkTip.Clear();
      _gsText.Clear();
      // With no page text, the game's description is used, and an empty string stands in for null.
      string about = _page.About.Length > 0 ? _page.About : info.m_description ?? "";
      if (about.Length > 0) _gsText.Append("<color=").Append(AboutHex).Append('>').Append(about).Append("</color>\n");

      List<Grindstone.Line> lines = _page.Lines;
      // A blank line separates the about text from a first bullet. A heading adds its own gap.
      if (lines.Count > 0 && !lines[0].Heading) Gap();
      for (int i = 0; i < lines.Count; i++)
      {
        Grindstone.Line l = lines[i];
        if (!l.Heading) Bullet(l.Term.Length > 0 ? WithTerm(l) : l.Text);
        else if (i + 1 < lines.Count && !lines[i + 1].Heading) Heading(l.Text);
      }

      if (_page.Perks.Count > 0)
      {
        Heading(Grindstone.Word("gs_book_perks"));
        float cur = _page.Level > 0 ? _page.Level : eff;
        for (int i = 0; i < _page.Perks.Count; i++)
        {
          Grindstone.Perk p = _page.Perks[i];
          string text = Link(p.Name, p.Name, p.Tip);
          // Perks with level 0 carry no unlock note.
          if (p.Level > 0)
            text += cur >= p.Level ? "  <color=#8FC46A>" + Grindstone.Word("gs_book_perk_unlocked") + "</color>"
                                   : "  <color=#9A9080>" + Grindstone.Word("gs_book_perk_at_level").Replace("$1", p.Level.ToString("0")) + "</color>";
          Bullet(text);
        }
      }

      // Localised after the whole page is built, so $ tokens inside any line are resolved too.
      string text_ = Localization.instance.Localize(_gsText.ToString().Trim());
      _pBody.text = text_;
      // Sized to what TMP wraps the text to at the body's width, +8.
      float h = Ui.Measure(_pBody, text_, _bodyW, 0f).y + 8f;
      _pBody.rectTransform.sizeDelta = new Vector2(_bodyW, h);
      _pScroll.SetContentHeight(h);
      _pScroll.ScrollTop();
      _hoverLink = -1;
      // The old link ids no longer describe the new text, so any tip showing is dropped.
      Tooltip.Exit(_tipAt);
    }

    private static string LevelLine(Skills.Skill s, float level)
    {
      int lv = Mathf.FloorToInt(s.m_level);
      string words = Grindstone.Word("gs_book_level").Replace("$1", lv.ToString());
      int gift = Mathf.FloorToInt(level) - lv;
      // Shows the gap between the effective and base level, signed, for example "+2" or "-1". Zero
      // shows nothing.
      if (gift != 0) words += " <color=#8FC46A>" + gift.ToString("+0;-0") + "</color>";
      // At 100 there is no next level, so the highest-level word replaces the progress line.
      return s.m_level < 100f
        ? words + "  ·  " + Grindstone.Word("gs_book_level_progress").Replace("$1", (s.GetLevelPercentage() * 100f).ToString("0")).Replace("$2", (lv + 1).ToString())
        : words + "  ·  " + Grindstone.Word("gs_book_level_highest");
    }

    private void Heading(string words)
    {
      Gap();
      _gsText.Append("<color=").Append(HeadHex).Append("><size=82%>")
             .Append(words.ToUpperInvariant()).Append("</size></color>\n");
    }

    private void Bullet(string line)
    {
      _gsText.Append("<color=").Append(HeadHex).Append(">•</color><indent=1.1em>").Append(line).Append("</indent>\n");
    }

    private void Gap()
    {
      int n = _gsText.Length;
      if (n == 0) return;
      // Never stacks more than one blank line, and adds none at the very start.
      if (n >= 2 && _gsText[n - 1] == '\n' && _gsText[n - 2] == '\n') return;
      _gsText.Append('\n');
    }

    /// Types the term inside the line that carries it once, so its text is the one TMP paints and finds the
    /// link in: a hit box laid over measured glyph positions is the thing the reader can only ever approximate.
    private string WithTerm(Grindstone.Line l)
    {
      int i = l.Text.IndexOf(l.Term, StringComparison.Ordinal);
      // A term that does not appear in its line makes the whole line the link.
      if (i < 0) return Link(l.Text, l.Term, l.Tip);
      return l.Text.Substring(0, i) + Link(l.Term, l.Term, l.Tip) + l.Text.Substring(i + l.Term.Length);
    }

    /// A run of words on the book that opens a tip when the pointer finds it. The link id is the index into
    /// _linkTopic and _linkTip, which are filled in the order the links are written.
    private string Link(string words, string topic, string tip)
    {
      // A term without a tip is coloured but not linked, and uses no id.
      if (tip.Length == 0) return "<color=" + TermHex + ">" + words + "</color>";
      // The id is the next free index, so _linkTopic and _linkTip stay aligned with the ids
      // written.
      int id = _linkTip.Count;
      _linkTopic.Add(topic);
      _linkTip.Add(tip);
      return "<link=\"" + id + "\"><color=" + TermHex + ">" + words + "</color></link>";
    }

    /// <summary>Run only while the book page is actually on screen. Nothing here is reachable otherwise,
    /// because the link can only have come from the page that is showing.</summary>
    private void TickGsHover()
    {
      if (!_book || !_gsBuilt || !_pBody.gameObject.activeInHierarchy) return;

      // The page's own scroll and the sort seg are ticked here.
      _pScroll.Tick(_gui);
      _gsSeg.Snap();

      if (_gsCanvas == null) _gsCanvas = _gui.GetComponentInParent<Canvas>();
      // Screen-space overlay canvases take a null camera in the TMP and RectTransformUtility hit
      // tests.
      Camera cam = _gsCanvas == null || _gsCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _gsCanvas.worldCamera;
      Vector3 at = ZInput.pointerPosition;
      // Links are searched only while the pointer is inside the scroll viewport, so words scrolled
      // out of view cannot open tips.
      int hover = _linkTip.Count > 0 && RectTransformUtility.RectangleContainsScreenPoint(_pScroll.Root, at, cam) ? TMP_TextUtilities.FindIntersectingLink(_pBody, at, cam) : -1;
      // The same link as last frame: the tip is left as it is.
      if (hover == _hoverLink) return;
      _hoverLink = hover;

      int n;
      // The hovered index must exist in the painted text, and its id must parse into the current
      // lists. Otherwise the tip closes.
      if (hover < 0 || hover >= _pBody.textInfo.linkCount || !int.TryParse(_pBody.textInfo.linkInfo[hover].GetLinkID(), out n) || n >= _linkTip.Count) { Tooltip.Exit(_tipAt); return; }

      // The first and last letters of the run bound its rectangle, measured in the body's own space.
      TMP_LinkInfo li = _pBody.textInfo.linkInfo[hover];
      TMP_CharacterInfo[] ch = _pBody.textInfo.characterInfo;
      // The last index is clamped to the character count, so a link ending the text stays in
      // range.
      TMP_CharacterInfo a = ch[li.linkTextfirstCharacterIndex], b = ch[Mathf.Min(li.linkTextfirstCharacterIndex + li.linkTextLength - 1, _pBody.textInfo.characterCount - 1)];
      // A link that wraps uses only its first character's box for width, so the anchor stays on
      // one line.
      float x0 = a.bottomLeft.x, x1 = a.lineNumber == b.lineNumber ? b.topRight.x : a.topRight.x;
      float yb = a.descender, yt = a.ascender;

      _tipAt.localPosition = new Vector3((x0 + x1) * 0.5f, (yb + yt) * 0.5f, 0f);
      // At least 4 by 4, so the tooltip always has an area to place against.
      _tipAt.sizeDelta = new Vector2(Mathf.Max(4f, x1 - x0), Mathf.Max(4f, yt - yb));

      string topic = Localization.instance.Localize(_linkTopic[n]);
      string tip = Localization.instance.Localize(_linkTip[n]);
      Tooltip.Show(_tipAt, delegate { return Tips.Text(_gsTip, topic, tip); });
    }
  }
}
