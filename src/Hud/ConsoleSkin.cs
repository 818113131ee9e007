/*
 * Restyles the game's console window into a full-screen overlay. Attach snapshots the console's
 * original settings through Save, then Build hides the console's own images and moves its output,
 * input and search text into a new hierarchy next to the chat window. Detach plays that snapshot
 * back and destroys the overlay. Tick runs once per frame and follows whether the chat window is
 * active: it fades the overlay in or out, lays it out again when the canvas size or scale changes,
 * relabels it when the language stamp changes, and updates the cheat row, the dimming and the
 * scroll note. All state is static and shared, and Tick does nothing until a Build has finished.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    public static class ConsoleSkin
    {
        /// <summary>
        /// Sizes are in body units. MarkGap does double duty: it is a vertical gap in Layout and
        /// the font size of the scroll note.
        /// </summary>
        const float MaxW = 1000f, InputH = 40f, PromptW = 26f, RowH = 34f, CheatGap = 40f, MarkW = 6f, MarkGap = 12f;
        /// <summary>
        /// Must agree with the length of CheatCommands, the six bits set in CheatMask and the six
        /// labels assigned in Relocalize.
        /// </summary>
        const int CheatCount = 6;
        const float BandSpread = 700f;

        /// <summary>
        /// Entry i is the command run by cheat button i, and it pairs with bit i of CheatMask.
        /// </summary>
        static readonly string[] CheatCommands = { "devcommands", "debugmode", "nocost", "fly", "ghost", "god" };
        /// <summary>
        /// These Harmony accessors reach Terminal's private scroll offset, chat buffer and
        /// UpdateChat method. They are resolved once, when the class is first used.
        /// </summary>
        static readonly AccessTools.FieldRef<Terminal, int> ScrollRef = AccessTools.FieldRefAccess<Terminal, int>("m_scrollHeight");
        static readonly AccessTools.FieldRef<Terminal, List<string>> BufferRef = AccessTools.FieldRefAccess<Terminal, List<string>>("m_chatBuffer");
        static readonly Action<Terminal> UpdateChat = AccessTools.MethodDelegate<Action<Terminal>>(AccessTools.Method(typeof(Terminal), "UpdateChat"));

        /// <summary>
        /// _failed is set only when a build throws, and nothing here clears it, so later Attach
        /// calls return early.
        /// </summary>
        static bool _built, _failed;
        static Console _console;
        static RectTransform _win, _canvas, _body, _col, _log, _rule, _under, _row, _band;
        static CanvasGroup _group;
        static TextMeshProUGUI _eyebrow, _title, _prompt, _hint, _below, _output;
        static TMP_Text _search;
        static TMP_InputField _input;
        static Cheat[] _cheats;
        /// <summary>
        /// The value -1 means nothing has been seen yet, so the next TickCheats or TickScroll
        /// treats the state as changed.
        /// </summary>
        static int _mask = -1, _scroll = -1;
        static string _lang, _searchSeen;
        static Vector2 _size;
        /// <summary>
        /// _open counts seconds into the opening animation. _dim is -1 until TickDim first sets it.
        /// _colY is the column's resting height. _lineH is the measured height of one log line.
        /// </summary>
        static float _scale, _open, _dim = -1f, _colY, _lineH;
        static bool _shown, _closing;
        static Snap _snap;
        static Image _shade;

        /// <summary>
        /// Stays false during the fade-out, even though the overlay is still drawn then.
        /// </summary>
        public static bool Visible { get { return _built && _shown && !_closing; } }

        /// <summary>
        /// Turning the feature off tears down an existing skin. Calling again for the same console
        /// while its objects are still alive does nothing. Any other call rebuilds from scratch.
        /// </summary>
        public static void Attach(Console console)
        {
            if (!Prefs.Console.Active)
            {
                if (_built) Detach();
                return;
            }
            if (_failed || !console || !((Terminal)console).m_chatWindow) return;
            if (_built && console == _console && _win && _body) return;
            if (_built) Detach();
            _built = _closing = _shown = false;
            // A zero size and a null language stamp force the first Tick to lay out and relabel
            // the overlay.
            _size = Vector2.zero;
            _lang = _searchSeen = null;
            _mask = _scroll = -1;
            // _built becomes true only when Build finishes. If it throws, Detach plays back
            // whatever Save had recorded up to that point.
            try { Build(console); _built = true; }
            catch (Exception error)
            {
                _failed = true;
                Plugin.Log.LogError("Console skin build failed: " + error);
                Detach();
            }
        }

        /// <summary>
        /// The flags are cleared first so that Tick stops at once.
        /// </summary>
        public static void Detach()
        {
            _built = _closing = _shown = false;
            if (_input && _input.isFocused) _input.DeactivateInputField(false);
            // The snapshot is played back before the overlay is destroyed. Build moved the
            // console's output, input and search objects beneath that overlay.
            if (_snap != null) { _snap.Restore(); _snap = null; }
            if (_body) UnityEngine.Object.Destroy(_body.gameObject);
            _body = null;
        }

        /// <summary>
        /// Records each setting Build will change, as calls on Snap. Most playback closures check
        /// the target object first, because the console may be gone by then.
        /// </summary>
        static void Save(Console console)
        {
            Snap s = _snap = new Snap();
            Image[] images = ((Terminal)console).m_chatWindow.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++) s.Img(images[i]);
            // Layout overwrites this buffer depth. The closure puts the original back and redraws
            // the chat.
            int depth = ((Terminal)console).m_maxVisibleBufferLength;
            s.Add(() => { if (console) { ((Terminal)console).m_maxVisibleBufferLength = depth; UpdateChat(console); } });

            if (((Terminal)console).m_output)
            {
                s.Rect(((Terminal)console).m_output.rectTransform);
                s.Text(((Terminal)console).m_output);
            }
            if (((Terminal)console).m_search)
            {
                s.Rect(((Terminal)console).m_search.rectTransform);
                s.Text(((Terminal)console).m_search);
            }
            GUIFramework.GuiInputField inp = ((Terminal)console).m_input;
            if (!inp) return;
            s.Rect((RectTransform)inp.transform);
            s.Rect(inp.textViewport);
            if (inp.textComponent) { s.Rect(inp.textComponent.rectTransform); s.Text(inp.textComponent); }
            if (inp.placeholder)
            {
                s.Rect(inp.placeholder.rectTransform);
                // The placeholder text is saved on its own because Relocalize overwrites it.
                if (inp.placeholder is TMP_Text pt) { s.Text(pt); string ptx = pt.text; s.Add(() => { if (pt) pt.text = ptx; }); }
            }
            Graphic tg = inp.targetGraphic;
            Selectable.Transition tr = inp.transition;
            bool fsa = inp.onFocusSelectAll, ccc = inp.customCaretColor;
            Color cc = inp.caretColor, sc = inp.selectionColor;
            int cw = inp.caretWidth;
            // Checked before Build can add an Image through Get. On playback, only an Image that
            // Build added is destroyed.
            Image had = inp.GetComponent<Image>();
            s.Add(() =>
            {
                if (!inp) return;
                inp.targetGraphic = tg;
                inp.transition = tr;
                inp.onFocusSelectAll = fsa;
                inp.customCaretColor = ccc;
                inp.caretColor = cc;
                inp.caretWidth = cw;
                inp.selectionColor = sc;
                if (!had) { Image made = inp.GetComponent<Image>(); if (made) UnityEngine.Object.Destroy(made); }
            });
        }

        /// <summary>
        /// Returns the existing component, or adds one if it is missing.
        /// </summary>
        static T Get<T>(GameObject go) where T : Component
        {
            T c = go.GetComponent<T>();
            return c ? c : go.AddComponent<T>();
        }

        /// <summary>
        /// The font must not be null, because its material is read. Raycasts are turned off so the
        /// text does not take clicks meant for the shade or the input.
        /// </summary>
        static void Tx(TMP_Text t, TMP_FontAsset f, float size, Color c)
        {
            if (!t) return;
            t.font = f;
            t.fontSharedMaterial = f.material;
            t.fontSize = size;
            t.color = c;
            t.characterSpacing = 0f;
            t.fontStyle = FontStyles.Normal;
            t.raycastTarget = false;
        }

        /// <summary>
        /// Stretches the rect to fill its parent with no margins.
        /// </summary>
        static void Fill(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Draws a hairline from two gradient halves: edge to middle, then middle to edge, so it
        /// fades out at both ends. Callers set its length.
        /// </summary>
        static RectTransform Halves(RectTransform parent, string name, Color edge, Color mid)
        {
            RectTransform node = Ui.Place(Ui.Node(parent, name), 0.5f, 1f, 0f, 0f, 100f, 1f);
            RectTransform l = Ui.Node(node, "l");
            l.anchorMin = Vector2.zero;
            l.anchorMax = new Vector2(0.5f, 1f);
            l.offsetMin = l.offsetMax = Vector2.zero;
            RectTransform r = Ui.Node(node, "r");
            r.anchorMin = new Vector2(0.5f, 0f);
            r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
            Ui.Img(l, Skin.HGradient(128, edge, mid), Color.white);
            Ui.Img(r, Skin.HGradient(128, mid, edge), Color.white);
            return node;
        }

        /// <summary>
        /// Order matters: Save must run before anything is changed.
        /// </summary>
        static void Build(Console console)
        {
            _console = console;
            Save(console);

            RectTransform win = _win = ((Terminal)console).m_chatWindow;
            Image[] images = win.GetComponentsInChildren<Image>(true);
            // Hides every image under the window, including inactive ones, after Save has recorded
            // them.
            for (int i = 0; i < images.Length; i++) images[i].enabled = false;

            Canvas rootCanvas = win.GetComponentInParent<Canvas>();
            // Tick compares this root canvas rect against the last one to decide when to lay out
            // again. It is null when the window has no canvas.
            _canvas = rootCanvas ? (RectTransform)rootCanvas.rootCanvas.transform : null;

            Transform parent = win.parent ? win.parent : win;
            RectTransform root = _body = Ui.Node(parent, "LanlaNia_console");
            // Placed right after the window in sibling order, so it draws on top of it.
            if (parent != (Transform)win) root.SetSiblingIndex(win.GetSiblingIndex() + 1);
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
            _group = root.gameObject.AddComponent<CanvasGroup>();

            // A shade at 0.4 alpha that catches raycasts. A click anywhere on it gives focus back
            // to the input.
            _shade = Ui.Img(root, null, Palette.Veil(0.4f));
            _shade.raycastTarget = true;
            // Setting -1 makes TickDim jump straight to its target on the first frame.
            _dim = -1f;
            root.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = h => Focus();

            RectTransform band = _band = Ui.Place(Ui.Node(root, "band"), 0.5f, 1f, 0f, 0f, 100f, 1f);
            Sprite wisp = Skin.Fade(256, 0.72f, 0.45f);
            RectTransform bl = Ui.Node(band, "l");
            bl.anchorMin = Vector2.zero;
            bl.anchorMax = new Vector2(0.5f, 1f);
            bl.offsetMin = bl.offsetMax = Vector2.zero;
            // Both halves use the same fade sprite. The left one is mirrored by a negative x
            // scale, so the wisp is symmetric.
            bl.localScale = new Vector3(-1f, 1f, 1f);
            RectTransform br = Ui.Node(band, "r");
            br.anchorMin = new Vector2(0.5f, 0f);
            br.anchorMax = Vector2.one;
            br.offsetMin = br.offsetMax = Vector2.zero;
            Ui.Img(bl, wisp, Color.white);
            Ui.Img(br, wisp, Color.white);
            // After the halves are built, the band is set to stretch vertically. Layout sets its
            // horizontal extent.
            band.anchorMin = new Vector2(0.5f, 0f);
            band.anchorMax = new Vector2(0.5f, 1f);
            band.pivot = new Vector2(0.5f, 0.5f);

            RectTransform col = _col = Ui.Place(Ui.Node(root, "col"), 0.5f, 1f, 0f, 0f, 600f, 400f);

            _eyebrow = Ui.Label(col, "eyebrow", TextStyle.SemiBold(13f, Palette.Brass, 3f),
                0.5f, 0f, 0f, MaxW, TextAlignmentOptions.Top);
            _title = Ui.Label(col, "title", TextStyle.Display(46f, Palette.Gold, 10f),
                0.5f, 0f, 0f, MaxW, TextAlignmentOptions.Top);
            _rule = Halves(col, "rule", Palette.Clear, Palette.Brass75);
            _rule.sizeDelta = new Vector2(360f, 1f);
            RectTransform dia = Ui.Place(Ui.Node(_rule, "dia"), 0.5f, 0.5f, 0f, 0f, 6f, 6f);
            dia.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Ui.Img(dia, null, Palette.Gold);

            _row = Ui.Place(Ui.Node(col, "cheats"), 0.5f, 1f, 0f, 0f, 600f, RowH);
            _cheats = new Cheat[CheatCount];
            TextStyle cheatStyle = TextStyle.Display(15f, Palette.Ash, 3f);
            // Centres one line of text in the row. For example, (34 − 15 × 1.2) × 0.5 = 8, plus
            // the style's baseline at line height 1.2. The diamond mark is then centred 0.34 em
            // above that baseline.
            float baseline = (RowH - cheatStyle.Size * 1.2f) * 0.5f + cheatStyle.Baseline(1.2f);
            for (int i = 0; i < CheatCount; i++)
            {
                Cheat ch = _cheats[i] = new Cheat();
                // The loop variable is copied because the click closure would otherwise capture
                // the shared i.
                int index = i;
                ch.Root = Ui.TL(_row, "c" + i, 0f, 0f, 100f, RowH);
                ch.Mark = Ui.Place(Ui.Node(ch.Root, "mark"), 0f, 1f, MarkW * 0.5f, -(baseline - cheatStyle.Size * 0.34f), MarkW, MarkW);
                ch.Mark.pivot = new Vector2(0.5f, 0.5f);
                ch.Mark.localRotation = Quaternion.Euler(0f, 0f, 45f);
                ch.MarkImg = Ui.Img(ch.Mark, null, Palette.Clear);
                ch.Label = Ui.Label(ch.Root, "t", cheatStyle, 0f, MarkW * 3f, baseline, 300f, TextAlignmentOptions.TopLeft);
                // A clear image makes the whole cheat cell respond to hover and clicks.
                Ui.Img(ch.Root, null, Palette.Clear).raycastTarget = true;
                UIInputHandler uih = ch.Root.gameObject.AddComponent<UIInputHandler>();
                uih.m_onPointerEnter = h => ch.Hover = true;
                uih.m_onPointerExit = h => ch.Hover = false;
                uih.m_onLeftClick = h =>
                {
                    // The command is skipped while the overlay is fading out. Focus follows so the
                    // player can keep typing.
                    if (_console && !_closing) _console.TryRunCommand(CheatCommands[index], false, false);
                    Focus();
                };
            }

            _log = Ui.Place(Ui.Node(col, "log"), 0.5f, 1f, 0f, 0f, 600f, 200f);
            // Clips the log, softening its top and bottom edges over 56 units.
            _log.gameObject.AddComponent<RectMask2D>().softness = new Vector2Int(0, 56);

            _output = ((Terminal)console).m_output;
            if (_output)
            {
                RectTransform rt = _output.rectTransform;
                rt.SetParent(_log, false);
                rt.localScale = Vector3.one;
                // A bottom-left pivot with bottom alignment keeps the newest line at the bottom.
                // Older lines overflow upward, where the mask clips them.
                rt.pivot = new Vector2(0f, 0f);
                Fill(rt);
                Tx(_output, Fonts.Regular, 16f, Palette.Linen);
                _output.richText = true;
                _output.alignment = TextAlignmentOptions.BottomLeft;
                _output.textWrappingMode = TextWrappingModes.Normal; // long names wrap instead of overflowing
                _output.overflowMode = TextOverflowModes.Overflow;
                _output.lineSpacing = 4f;
                FaceInfo face = Fonts.Regular.faceInfo;
                // Used by Layout to work out the buffer depth. For example, if the font's line
                // height were 1.2 em, the result would be 16 × 1.2 + 0.64 = 19.84.
                _lineH = 16f * face.lineHeight / face.pointSize + 0.64f; // font line plus the spacing pads, scaled to em
            }

            _below = Ui.Label(col, "below", TextStyle.SemiBold(MarkGap, Palette.Brass, 2f),
                0.5f, 0f, 0f, 600f, TextAlignmentOptions.TopRight);
            // Hidden until TickScroll finds the log scrolled up.
            _below.gameObject.SetActive(false);

            _prompt = Ui.Label(col, "prompt", TextStyle.Body(PromptW, Palette.Gold),
                0f, 0f, 0f, PromptW, TextAlignmentOptions.TopLeft);
            _prompt.rectTransform.anchorMin = _prompt.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            _prompt.text = "›";

            _input = ((Terminal)console).m_input;
            if (_input)
            {
                RectTransform irt = (RectTransform)_input.transform;
                irt.SetParent(col, false);
                irt.localScale = Vector3.one;
                irt.anchorMin = irt.anchorMax = new Vector2(0.5f, 1f);
                irt.pivot = new Vector2(0f, 1f);
                // A clear Image becomes the target graphic so the field still takes clicks.
                // Transition is set to none so it never tints.
                Image img = Get<Image>(_input.gameObject);
                img.sprite = null;
                img.color = Palette.Clear;
                img.enabled = true;
                img.raycastTarget = true;
                _input.targetGraphic = img;
                _input.transition = Selectable.Transition.None;
                _input.onFocusSelectAll = false;
                _input.customCaretColor = true;
                _input.caretColor = Palette.Gold;
                _input.caretWidth = 2;
                _input.selectionColor = Palette.Brass30;
                Tx(_input.textComponent, Fonts.Regular, 20f, Palette.Parchment);
                if (_input.placeholder is TMP_Text ph)
                {
                    Tx(ph, Fonts.Italic, 20f, Palette.Rgba(169, 156, 134, 0.55f));
                    ph.textWrappingMode = TextWrappingModes.NoWrap;
                    ph.alignment = TextAlignmentOptions.Left;
                    Fill(ph.rectTransform);
                }
                if (_input.textViewport) Fill(_input.textViewport);
                TMP_Text txt = _input.textComponent;
                if (txt)
                {
                    txt.alignment = TextAlignmentOptions.Left;
                    // Skipped when the text component is itself the viewport, which has just been
                    // filled.
                    if (txt.rectTransform != _input.textViewport) Fill(txt.rectTransform);
                }
            }

            _under = Halves(col, "underline", Palette.Clear, Palette.Brass75);

            _search = ((Terminal)console).m_search;
            if (_search)
            {
                RectTransform st = _search.rectTransform;
                st.SetParent(col, false);
                st.localScale = Vector3.one;
                st.anchorMin = st.anchorMax = new Vector2(0.5f, 1f);
                st.pivot = new Vector2(0f, 1f);
                Tx(_search, Fonts.Regular, 14f, Palette.Ash);
                _search.richText = true;
                _search.alignment = TextAlignmentOptions.TopLeft;
                _search.textWrappingMode = TextWrappingModes.Normal; // candidate lines wrap and stack downward
                _search.overflowMode = TextOverflowModes.Ellipsis;
            }

            _hint = Ui.Label(col, "hint", TextStyles.Legend, 0.5f, 0f, 0f, MaxW, TextAlignmentOptions.Top);
            _hint.color = Palette.Rgba(169, 156, 134, 0.6f);

            // Starts hidden. Tick shows it once the chat window becomes active.
            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Does nothing while closing or while the input is hidden.
        /// </summary>
        static void Focus()
        {
            if (_input && !_closing && _input.gameObject.activeInHierarchy) _input.ActivateInputField();
        }

        /// <summary>
        /// Resetting _scroll re-renders the scroll note in the new language. Resetting _size forces
        /// Layout, since new label texts change the cheat widths.
        /// </summary>
        static void Relocalize()
        {
            _lang = Loc.Stamp;
            _title.text = Loc.ConsoleTitle;
            _hint.text = Loc.ConsoleHint;
            if (_input && _input.placeholder is TMP_Text ph) ph.text = Loc.ConsolePlaceholder;
            _cheats[0].Label.text = Loc.CheatDev;
            _cheats[1].Label.text = Loc.CheatDebug;
            _cheats[2].Label.text = Loc.CheatNoCost;
            _cheats[3].Label.text = Loc.CheatFly;
            _cheats[4].Label.text = Loc.CheatGhost;
            _cheats[5].Label.text = Loc.CheatGod;
            _scroll = -1;
            _size = Vector2.zero; // the rack changed shape; lay it out again
        }

        /// <summary>
        /// The world name and day are appended only when available, and the day only when positive.
        /// This runs on each open.
        /// </summary>
        static void Eyebrow()
        {
            string text = "Valheim " + Version.GetVersionString(false);
            string world = ZNet.instance ? ZNet.instance.GetWorldName() : null;
            if (!string.IsNullOrEmpty(world)) text += "  ·  " + world;
            int day = EnvMan.instance ? EnvMan.instance.GetDay() : 0;
            if (day > 0) text += "  ·  " + Loc.Day + " " + day;
            _eyebrow.text = text;
        }

        // First baseline from the window top, then the extent: the next block's offset, body units.
        static float Top(RectTransform rt, TextStyle s, float lh, float y)
        {
            // Moves the rect so its first baseline sits y below the top. It returns y plus one
            // line. For example, the eyebrow at size 13 and line height 1.3 advances y by 16.9.
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -(y + s.Baseline(lh) - s.Asc * s.Size));
            return y + s.Size * lh;
        }

        /// <summary>
        /// Ui.Cover sizes the body to the canvas first, because Layout reads _body.sizeDelta.
        /// </summary>
        static void Fit(float sc)
        {
            Ui.Cover(_body, _canvas, sc);
            Layout();
        }

        /// <summary>
        /// Lays out the top block downward from the column's top, and the floor block upward from
        /// floorY. The log gets the space left between them. For example, a 1920×1080 body gives w
        /// = min(1000, 1824) = 1000, inset = max(48, 97.2) = 97.2 and floorY = 1080 − 97.2 − 75.6 =
        /// 907.2.
        /// </summary>
        static void Layout()
        {
            Vector2 size = _body.sizeDelta;
            float w = Mathf.Min(MaxW, size.x - 96f);
            float h = size.y;

            float inset = Mathf.Max(48f, h * 0.09f);
            float floorY = h - inset - Mathf.Max(40f, h * 0.07f);

            _colY = -inset;
            _col.anchoredPosition = new Vector2(0f, _colY);
            _col.sizeDelta = new Vector2(w, floorY);
            // The band reaches 700 units past each side of the column.
            _band.offsetMin = new Vector2(-(w * 0.5f + BandSpread), 0f);
            _band.offsetMax = new Vector2(w * 0.5f + BandSpread, 0f);

            // Continuing the example: the eyebrow gives 16.9 + 6 = 22.9, the title adds 50.6 + 12
            // = 85.5 where the rule goes, and the cheat row starts at 100.5.
            float y = Top(_eyebrow.rectTransform, TextStyle.SemiBold(13f, Palette.Brass, 3f), 1.3f, 0f) + 6f;
            y = Top(_title.rectTransform, TextStyle.Display(46f, Palette.Gold, 10f), 1.1f, y) + MarkGap;
            _rule.anchoredPosition = new Vector2(0f, -y);
            y += 15f;

            // Equal gaps, variable widths: centered, the widths are Valheim text, measured.
            float total = -CheatGap;
            for (int i = 0; i < CheatCount; i++)
            {
                Cheat ch = _cheats[i];
                // Each width is the measured label plus three mark widths, which matches the
                // label's x offset from Build.
                ch.W = MarkW * 3f + Ui.Measure(ch.Label, ch.Label.text).x;
                total += ch.W + CheatGap;
            }
            float cheatX = 0f;
            for (int i = 0; i < CheatCount; i++)
            {
                Cheat ch = _cheats[i];
                ch.Root.anchoredPosition = new Vector2(cheatX, 0f);
                ch.Root.sizeDelta = new Vector2(ch.W, RowH);
                cheatX += ch.W + CheatGap;
            }
            _row.sizeDelta = new Vector2(total, RowH);
            _row.anchoredPosition = new Vector2(0f, -y);
            y += RowH + 22f;

            // The floor, from the bottom up: the legend, the candidate lines, the hairline,
            // the composer with its prompt, the scroll note; the log takes what is left between.
            TextStyle hintStyle = TextStyles.Legend;
            // The legend sits one line above floorY.
            float hintY = floorY - hintStyle.Size * 1.3f;
            Top(_hint.rectTransform, hintStyle, 1.3f, hintY);

            float lineH = 36.4f;
            float searchY = hintY - MarkGap - lineH;
            float left = -w * 0.5f;
            if (_search)
            {
                _search.rectTransform.anchoredPosition = new Vector2(left + PromptW, -searchY);
                _search.rectTransform.sizeDelta = new Vector2(w - PromptW, lineH);
            }
            // Going upward: the underline sits 10 above the candidate area, and the composer's top
            // sits 4 + 40 above the underline.
            float underY = searchY - 10f;
            _under.anchoredPosition = new Vector2(0f, -underY);
            _under.sizeDelta = new Vector2(w, 1f);

            float composerY = underY - 4f - InputH;
            if (_input)
            {
                RectTransform irt = (RectTransform)_input.transform;
                irt.anchoredPosition = new Vector2(left + PromptW, -composerY);
                irt.sizeDelta = new Vector2(w - PromptW, InputH);
            }
            TextStyle pr = TextStyle.Body(PromptW, Palette.Gold);
            // Centres the prompt glyph in the composer height, the same way the cheat baseline is
            // centred, then lifts it 2 units.
            _prompt.rectTransform.anchoredPosition = new Vector2(left, -(composerY + (InputH - pr.Size * 1.2f) * 0.5f
                + pr.Baseline(1.2f) - pr.Asc * pr.Size - 2f));

            TextStyle below = TextStyle.SemiBold(MarkGap, Palette.Brass, 2f);
            // The scroll note sits 18 units above the composer's top.
            float belowY = composerY - 18f;
            _below.rectTransform.sizeDelta = new Vector2(w, below.Size * 2f);
            Top(_below.rectTransform, below, 1.3f, belowY + 2f);

            // The log fills the space from the cheat row down to the scroll note, with a minimum
            // of 60 units.
            float logH = Mathf.Max(60f, belowY - y);
            _log.anchoredPosition = new Vector2(0f, -y);
            _log.sizeDelta = new Vector2(w, logH);

            if (_lineH > 0f)
            {
                // Asks for two lines more than fit, clamped to 6–150. For example, logH 500 and
                // _lineH 19.84 give 25 + 2 = 27. The chat is redrawn only when the value changes.
                int depth = Mathf.Clamp((int)(logH / _lineH) + 2, 6, 150);
                if (_console.m_maxVisibleBufferLength != depth)
                {
                    _console.m_maxVisibleBufferLength = depth;
                    UpdateChat(_console);
                }
            }
        }

        /// <summary>
        /// Bit i is set when cheat i is on. The four per-player bits are read only when a local
        /// player exists.
        /// </summary>
        static int CheatMask()
        {
            Player p = Player.m_localPlayer;
            int mask = 0;
            if (Terminal.m_cheat) mask |= 1 << 0;
            if (Player.m_debugMode) mask |= 1 << 1;
            if (!p) return mask;
            if (p.PlacementCostDisabled) mask |= 1 << 2;
            if (p.IsDebugFlying()) mask |= 1 << 3;
            if (p.InGhostMode()) mask |= 1 << 4;
            if (p.InGodMode()) mask |= 1 << 5;
            return mask;
        }

        /// <summary>
        /// While the mask is unchanged, cheats already at their target glow are skipped.
        /// </summary>
        static void TickCheats(float dt)
        {
            int mask = CheatMask();
            bool changed = mask != _mask;
            _mask = mask;
            Color gold = Palette.Gold;
            for (int i = 0; i < CheatCount; i++)
            {
                Cheat ch = _cheats[i];
                float target = ch.Hover && !_closing ? 1f : 0f;
                if (!changed && ch.Glow == target) continue;
                bool on = (mask & (1 << i)) != 0;
                // Max clamps the −1 glow used as a marker, so the first step starts from 0. Glow
                // moves at 9 per second, about 0.11 s for a full change.
                ch.Glow = Mathf.MoveTowards(Mathf.Max(0f, ch.Glow), target, dt * 9f);
                float t = ch.Glow * ch.Glow * (3f - 2f * ch.Glow); // eased, so the glow settles rather than snaps
                // Hover raises an off cheat from ash to gold and an on cheat from gold to
                // parchment. An off mark goes from 0.22 to 0.82 alpha and from 0.75 to full scale.
                ch.Label.color = Color.Lerp(on ? gold : Palette.Ash, on ? Palette.Parchment : gold, t);
                ch.MarkImg.color = on ? gold : new Color(gold.r, gold.g, gold.b, (0.22f + 0.6f * t));
                float s = on ? 1f : 0.75f + 0.25f * t;
                ch.Mark.localScale = new Vector3(s, s, 1f);
            }
        }

        /// <summary>
        /// Uses 0.82 while the inventory, map, store or menu is open, and 0.4 otherwise. It moves
        /// at 4 per second, so 0.4 to 0.82 takes about 0.1 s.
        /// </summary>
        static void TickDim(float dt)
        {
            float target = HudRoot.InventoryOpen || Minimap.IsOpen() || StoreGui.IsVisible() || Menu.IsVisible() ? 0.82f : 0.4f;
            if (_dim == target) return;
            _dim = _dim < 0f ? target : Mathf.MoveTowards(_dim, target, dt * 4f);
            _shade.color = Palette.Veil(_dim);
        }

        /// <summary>
        /// Each wheel notch moves three lines, kept between 0 and the buffer count minus 5. The
        /// note is updated only when the offset differs from the last one seen.
        /// </summary>
        static void TickScroll()
        {
            Console c = _console;
            float delta = ZInput.GetMouseScrollWheel();
            List<string> buffer = BufferRef(c);
            bool below;
            if (delta != 0f && buffer != null)
            {
                int v = ScrollRef(c);
                int max = Mathf.Max(0, buffer.Count - 5);
                int to = Mathf.Clamp(v + (delta > 0f ? 3 : -3), 0, max);
                if (to != v)
                {
                    ScrollRef(c) = to;
                    UpdateChat(c);
                }
            }
            int scroll = ScrollRef(c);
            if (scroll == _scroll) return;
            _scroll = scroll;
            below = scroll > 0;
            if (_below.gameObject.activeSelf != below) _below.gameObject.SetActive(below);
            if (below) _below.text = string.Format(Loc.ConsoleBelow, scroll);
        }

        /// <summary>
        /// Must be called every frame. It uses unscaled time, so the animations also run while the
        /// game is paused.
        /// </summary>
        public static void Tick()
        {
            if (!_built) return;
            float dt = Time.unscaledDeltaTime;

            // The overlay closes when the chat window goes inactive. It fades from full alpha over
            // 0.14 s, rising up to 8 units, then deactivates.
            if (!_win.gameObject.activeInHierarchy)
            {
                if (!_shown) return;
                if (!_closing)
                {
                    _closing = true;
                    _group.blocksRaycasts = false;
                    if (_input) _input.DeactivateInputField();
                }
                float left = _group.alpha - dt / 0.14f;
                if (left > 0f)
                {
                    _group.alpha = left;
                    _col.anchoredPosition = new Vector2(0f, _colY + (1f - left) * 8f);
                    return;
                }
                _group.alpha = 0f;
                _shown = _closing = false;
                _body.gameObject.SetActive(false);
                return;
            }

            // Covers a fresh open and a reopen during a fade-out. A reopen keeps the current alpha
            // and resumes from there: alpha 0.5 gives _open = 0.08.
            if (!_shown || _closing)
            {
                bool refresh = !_shown;
                _shown = true;
                _closing = false;
                _body.gameObject.SetActive(true);
                _group.blocksRaycasts = true;
                if (refresh) _group.alpha = 0f;
                _open = _group.alpha * 0.16f;
                // These sentinels force the cheat visuals to redraw.
                _mask = -1;
                for (int i = 0; i < CheatCount; i++)
                {
                    _cheats[i].Hover = false;
                    _cheats[i].Glow = -1f;
                }
                Eyebrow();
                Focus();
            }

            if (_lang != Loc.Stamp) Relocalize();

            float sc = HudRoot.Scale * Prefs.Console.Scale;
            Vector2 size = _canvas ? _canvas.rect.size : Vector2.zero;
            if (size != _size || sc != _scale)
            {
                _size = size;
                _scale = sc;
                Fit(sc);
            }

            // Alpha reaches full at 0.16 s. Over 0.26 s the column rises 12 units into place, on
            // an ease-out curve.
            if (_open < 0.26f)
            {
                _open += dt;
                _group.alpha = Mathf.Clamp01(_open / 0.16f);
                float t = Mathf.Clamp01(_open / 0.26f);
                t = 1f - (1f - t) * (1f - t);
                _col.anchoredPosition = new Vector2(0f, _colY - (1f - t) * MarkGap);
            }

            TickDim(dt);
            TickCheats(dt);
            TickScroll();

            // Takes focus back whenever the game window is focused.
            if (_input && !_input.isFocused && Application.isFocused) _input.ActivateInputField();
            if (_search)
            {
                // Valheim highlights the exact-match candidate in white; it is recolored to the palette's gold.
                string s = _search.text;
                // Only runs when the text changes. The recoloured text is stored so this edit is
                // not processed again.
                if (s != _searchSeen)
                {
                    if (s != null && s.IndexOf("<color=white>", StringComparison.Ordinal) >= 0)
                        _search.text = s.Replace("<color=white>", "<color=#E6C77C>");
                    _searchSeen = _search.text;
                }
            }
        }

        /// <summary>
        /// Holds the state of one cheat button. W is the measured width from Layout. A glow of −1
        /// marks the button as not yet drawn.
        /// </summary>
        sealed class Cheat
        {
            public RectTransform Root;
            public TextMeshProUGUI Label;
            public RectTransform Mark;
            public Image MarkImg;
            public bool Hover;
            public float W, Glow = -1f;
        }
    }
}
