/*
 * Redraws the game's message HUD (MessageHud) with its own views: the top-left pickup line becomes
 * a pill, queued unlocks become fading cards followed by a summary line, and centre text and biome
 * reveals become an ornamented banner. Apply(true) grabs the current MessageHud, saves its text
 * and icon colours and makes them clear, and Apply(false) restores them and hides everything. Tick
 * must run every frame. It reapplies the style variant, re-grabs a replaced MessageHud, then
 * stacks the pill, the notice capsules and the cards down a column from columnTop, records
 * ColumnBottom and drives the banner. The alpha of the vanilla texts decides when the pill and
 * banner show, and the strings they hold are compared by reference so parsing and measuring happen
 * only when they change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;

namespace LanlaNia.Hud {
	// All in-world message text:
	//   pickup  the vanilla pickup line, redrawn as a pill.
	//   card    unlock notices, up to four at a time, then a summary line.
	//   biome   the centre banner and the biome reveal.
	//
	// The vanilla texts are kept but made transparent; their text and alpha drive these views.
	//
	// MessageHud.instance vanishes on every scene load; it is looked up again whenever
	// the cached one dies.
	public sealed class MessageView {
		private const float Left       = 32f;
		public  const float ColumnTop  = 96f;   // first row
		private const int   PillH      = 44;
		/// <summary>
		/// CardW and CardMaxW are the clamp bounds for a card that widens to fit its text.
		/// </summary>
		private const int   CardW      = 380;   // a minimum
		private const int   CardMaxW   = 640;
		private const int   CardH      = 74;
		private const float CardGap    = 10f;
		private const float BannerTop  = 300f;
		private const float PovShift   = 130f;  // clear of Pov's reveal plate
		/// <summary>
		/// Seconds a card stays live, fade-in and fade-out included.
		/// </summary>
		private const float CardLife   = 7f;

		private readonly RectTransform _root;
		private readonly RectTransform _pill;
		private readonly CanvasGroup   _pillGroup;
		private readonly Image         _pillIcon;
		private readonly RectTransform _pillIconHost;
		private readonly TextMeshProUGUI     _pillText, _pillName, _pillAmount;
		private readonly RectTransform _banner;
		private readonly CanvasGroup   _bannerGroup;
		private readonly TextMeshProUGUI     _bannerText;
		private readonly RectTransform _bannerL, _bannerR, _diamondL, _diamondR;
		private readonly NoticeCapsules _notices;

		private sealed class Card {
			public RectTransform Root;
			public CanvasGroup   Group;
			public Image         Icon;
			public TextMeshProUGUI     Label, Title;
			public float Age;
			public bool  Live;
		}
		/// <summary>
		/// Pooled cards that Free reuses. A new card is built only when every pooled card is live
		/// and fewer than four are live, so the list never holds more than four.
		/// </summary>
		private readonly List<Card> _cards = new List<Card>(4);
		private readonly Queue<Unlock> _unlocks = new Queue<Unlock>(8);
		/// <summary>
		/// Biome entries reuse this struct: Topic holds the banner text and Icon holds the stinger
		/// object to instantiate.
		/// </summary>
		private struct Unlock { public UnityEngine.Object Icon; public string Topic; public string Description; }
		private readonly Queue<Unlock> _biomes = new Queue<Unlock>(2);
		/// <summary>
		/// A negative value means no biome reveal is running.
		/// </summary>
		private float _biomeTimer = -1f;

		private MessageHud _mh;
		private Color _textColor, _iconColor, _centerColor;
		private bool   _applied;
		private string _lastMsg, _lastCenter;
		/// <summary>
		/// The localized "added" prefix, cached until Loc.Stamp changes.
		/// </summary>
		private string _added, _addedLabel, _addedLang;
		private float  _bannerW;
		private float  _shift;
		/// <summary>
		/// Unlocks queued since the last summary line.
		/// </summary>
		private int    _unlockCount;
		/// <summary>
		/// Starts at -1 so the first Look always applies a variant.
		/// </summary>
		private int    _look = -1;
		// MessageHud.AddLog is private.
		private static readonly Action<MessageHud, string> AddLog =
			HarmonyLib.AccessTools.MethodDelegate<Action<MessageHud, string>>(
				HarmonyLib.AccessTools.Method(typeof(MessageHud), "AddLog"));
		// Opening and closing <size> tags, each matched on its own.
		public static readonly System.Text.RegularExpressions.Regex SizeTags =
			new System.Text.RegularExpressions.Regex("</?size[^>]*>",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase |
				System.Text.RegularExpressions.RegexOptions.Compiled);
		// The lines are re-measured only when they change.
		public MessageView(Transform root, Transform bannerRoot) {
			_root = Ui.TL(root, "messages", 0, 0, 0, 0);
			Anchor = Ui.TL(root, "ref", Left, ColumnTop, 320, 44);

			_pill = Ui.TL(_root, "pickup", Left, ColumnTop, 200, PillH);
			_pillGroup = Ui.Group(_pill);
			_pillBg = Ui.Panel(_pill, Skin.Sliced(PillH, Styles.Pill), Styles.Pill, false);
			// The original pill sprite is kept so Look can switch back to it for variant 0.
			_pillSp = _pillBg.sprite;
			_pillIconHost = Ui.Place(Ui.Node(_pill, "slot"), 0f, .5f, 5, 0, Left, Left);
			Ui.Skinned(_pillIconHost, Skin.Circle(32, Styles.Circ40), Styles.Circ40.Pad);
			_pillIcon = Ui.Icon(_pillIconHost, "icon", null, Color.white, .5f, .5f, 0, 0, 18);
			_pillIcon.preserveAspect = true;
			TextStyle p = TextStyles.Pickup;
			// Centres a line Size*1.3 tall in the 44 px pill, then adds the baseline offset. For
			// Size 20 that is (44-26)/2 = 9 plus the baseline.
			float by = (PillH - p.Size * 1.3f) * .5f + p.Baseline(1.3f);
			_pillText = Ui.Label(_pill, "text", p, 0, 47, by, 400, TextAlignmentOptions.TopLeft);
			_pillText.richText = true;
			_pillName   = Ui.Label(_pill, "name",   TextStyles.PickupName,   0, 47, by, 400, TextAlignmentOptions.TopLeft);
			TextStyle an = TextStyles.PickupAmount;
			// The amount uses its own style's metrics so it stays vertically centred despite its
			// different size.
			_pillAmount = Ui.Label(_pill, "amount", an, 0, 47, (PillH - an.Size * 1.3f) * .5f + an.Baseline(1.3f), 60, TextAlignmentOptions.TopLeft);
			// Stays hidden until TickPickup copies in the vanilla alpha.
			_pillGroup.alpha = 0f;

			_notices = new NoticeCapsules(_root, Left);

			// The banner hangs under its own root, at top centre.
			_banner = Ui.TC(bannerRoot, "banner", 0f, BannerTop, 800f, 56f);
			_bannerGroup = Ui.Group(_banner);
			_bannerGroup.alpha = 0f;
			TextStyle bs = TextStyles.Banner;
			RectTransform line = Ui.Node(_banner, "text");
			line.anchorMin = new Vector2(0, 1); line.anchorMax = new Vector2(1, 1);
			line.pivot = new Vector2(.5f, 1);
			line.anchoredPosition = new Vector2(0, -(bs.Baseline(1f) - bs.Asc * bs.Size));
			// The rect is twice the font size high, so the line has room below its baseline.
			line.sizeDelta = new Vector2(0, bs.Size * 2f);
			_bannerText = Ui.Text(line, bs, TextAlignmentOptions.Top);
			_bannerText.richText = true;
			// Brass diamonds and fading rules either side of the text.
			_diamondL = Ui.Center(_banner, "dl", 0, 0, 6, 6);
			_diamondR = Ui.Center(_banner, "dr", 0, 0, 6, 6);
			Diamond(_diamondL);
			Diamond(_diamondR);
			_bannerL = Ui.Center(_banner, "ll", 0, 0, 140, 1);
			_bannerR = Ui.Center(_banner, "lr", 0, 0, 140, 1);
			// Each rule fades from clear at its outer end to brass next to the text.
			Ui.Img(_bannerL, Skin.HGradient(140, Palette.Clear, Palette.Brass75), Color.white);
			Ui.Img(_bannerR, Skin.HGradient(140, Palette.Brass75, Palette.Clear), Color.white);
		}
		private Image  _pillBg;
		private Sprite _pillSp;
		public float ColumnBottom	{ get; private set; }
		/// <summary>
		/// The half-pixel tolerance absorbs rounding when ColumnBottom is compared with the top
		/// recorded in Tick.
		/// </summary>
		public bool   Busy		=> _pillGroup.alpha > 0f || _cards.Count > 0
									|| ColumnBottom > _top + .5f;
		/// <summary>
		/// A y position the banner must stay below. TickBanner shifts it by Clear - BannerTop when
		/// that beats the Pov shift.
		/// </summary>
		public float Clear;
		public RectTransform Anchor;
		float _top;

		static void Diamond(RectTransform rt) {
			Image img = rt.gameObject.AddComponent<Image>();
			img.color = Palette.Brass;
			img.raycastTarget = false;
			rt.localRotation = Quaternion.Euler(0f, 0f, 45f);
		}

		/// <summary>
		/// Variant 0 keeps the pill sprite and other variants use the card sprite. Variant 2 hides
		/// the diamonds and rules. Nothing is done unless the preference changed.
		/// </summary>
		void Look() {
			int variant = Prefs.Messages.Variant.Value;
			if (variant == _look) return;
			_look = variant;
			_pillBg.sprite = variant == 0 ? _pillSp : Skin.Sliced(PillH, Styles.Card);
			bool ornaments = variant != 2;
			_bannerL.gameObject.SetActive(ornaments);
			_bannerR.gameObject.SetActive(ornaments);
			_diamondL.gameObject.SetActive(ornaments);
			_diamondR.gameObject.SetActive(ornaments);
		}

		/// <summary>
		/// Does nothing when the state is unchanged. If no MessageHud exists yet, Tick grabs one
		/// when it appears.
		/// </summary>
		public void Apply(bool on) {
			if (_applied == on) return;
			_applied = on;
			if (on) {
				if (MessageHud.instance) Grab(MessageHud.instance);
				_root.gameObject.SetActive(true);
				_banner.gameObject.SetActive(true);
			} else {
				Release();
				_notices.Clear();
				_root.gameObject.SetActive(false);
				_banner.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// The colours are saved before they are cleared. In the other order Release would restore
		/// clear colours.
		/// </summary>
		void Grab(MessageHud mh) {
			_mh = mh;
			_textColor   = mh.m_messageText.color;
			_iconColor   = mh.m_messageIcon.color;
			_centerColor = mh.m_messageCenterText.color;
			mh.m_messageText.color = Palette.Clear;
			mh.m_messageIcon.color = Palette.Clear;
			mh.m_messageCenterText.color = Palette.Clear;
		}
		void Release() {
			// A missing or destroyed instance has nothing to restore.
			if (!_mh) return;
			_mh.m_messageText.color = _textColor;
			_mh.m_messageIcon.color = _iconColor;
			_mh.m_messageCenterText.color = _centerColor;
			_mh = null;
		}

		public void QueueUnlock(Sprite icon, string topic, string description) {
			_unlocks.Enqueue(new Unlock { Icon = icon, Topic = topic, Description = description });
			_unlockCount++;
		}
		public void QueueBiome(string text, bool stinger) {
			// The stinger comes from the MessageHud currently held. If none is held, the reveal
			// plays without one.
			_biomes.Enqueue(new Unlock { Topic = text, Icon = stinger ? (_mh ? _mh.m_biomeFoundStinger : null) : null });
		}
		public static void Log(MessageHud mh, string text) {
			AddLog(mh, text);
		}

		// columnTop: first free pixel below whatever already stands.
		public void Tick(float dt, float columnTop) {
			// Order matters: the pill sits first, capsules below it, then cards. Each step
			// advances y.
			Look();
			MessageHud mh = MessageHud.instance;
			// Scene load destroyed the instance Grab caught.
			if (mh != _mh) { Release(); if (mh) Grab(mh); }
			float y = columnTop;
			_top = columnTop;
			ColumnBottom = columnTop;
			// With no instance the column stays empty at columnTop.
			if (!mh) return;
			TickPickup(mh, ref y);
			_notices.Tick(dt, ref y);
			if (y > ColumnBottom) ColumnBottom = y;
			TickCards(dt, ref y);
			TickBanner(mh, dt);
		}

		void TickPickup(MessageHud mh, ref float y) {
			// The pill mirrors the vanilla text's alpha, so the game's own fade timing drives it.
			float alpha = mh.m_messageText.canvasRenderer.GetAlpha();
			if (_pillGroup.alpha != alpha) _pillGroup.alpha = alpha;
			if (alpha <= 0f) return;
			string text = mh.m_messageText.text;
			Sprite icon = mh.m_messageIcon.sprite;
			bool hasIcon = mh.m_messageIcon.canvasRenderer.GetAlpha() > 0f && icon;
			// The "added" line as three pieces (label / noun / amount).
			if (!ReferenceEquals(text, _lastMsg)) {
				_lastMsg = text;
				// Size tags are stripped so the pill's own styles set the size.
				if (text.IndexOf("<size", System.StringComparison.OrdinalIgnoreCase) >= 0) text = SizeTags.Replace(text, "");
				string stamp = Loc.Stamp;
				if (_addedLang != stamp) { _addedLang = stamp;
					_added = Localization.instance.Localize("$msg_added").Trim();
					// Appends a colon to the label when the localized text lacks one.
					_addedLabel = _added.EndsWith(":") ? _added : _added + ":"; }
				int n = 1;
				string noun = text;
				// Splits off a trailing count: "Wood x3" gives n = 3 and noun "Wood". If the
				// suffix is not an integer, the noun stays whole and n = 1.
				int xi = noun.LastIndexOf(" x", StringComparison.Ordinal);
				if (xi > 0 && int.TryParse(noun.Substring(xi + 2), out int c)) { n = c; noun = noun.Substring(0, xi); }
				// An empty localization never matches, so every line falls back to the plain
				// layout.
				bool added = _added.Length > 0 && noun.StartsWith(_added, StringComparison.Ordinal);
				// Text starts beside the icon at 47 px, or at 14 px without one.
				float x = hasIcon ? 47f : 14f;
				// Example with a prefix "Added:": "Added: Wood x3" becomes label "Added:", name
				// "Wood" and amount "+3". There are 4 px after the label and CardGap before the
				// amount.
				if (added) {
					_pillText.text = _addedLabel;
					_pillName.text = noun.Substring(_added.Length).Trim();
					_pillAmount.text = "+" + n;
					_pillText.rectTransform.anchoredPosition = new Vector2(x, _pillText.rectTransform.anchoredPosition.y);
					x += Ui.Measure(_pillText, _pillText.text).x + 4;
					_pillName.rectTransform.anchoredPosition = new Vector2(x, _pillName.rectTransform.anchoredPosition.y);
					x += Ui.Measure(_pillName, _pillName.text).x + CardGap;
					_pillAmount.rectTransform.anchoredPosition = new Vector2(x, _pillAmount.rectTransform.anchoredPosition.y);
					x += Ui.Measure(_pillAmount, _pillAmount.text).x;
					_pillName.gameObject.SetActive(true); _pillAmount.gameObject.SetActive(true);
				} else {
					// The count suffix is rebuilt only above one, so "Wood x1" shows as "Wood".
					_pillText.text = n > 1 ? noun + " x" + n : noun;
					_pillText.rectTransform.anchoredPosition = new Vector2(x, _pillText.rectTransform.anchoredPosition.y);
					x += Ui.Measure(_pillText, _pillText.text).x;
					_pillName.gameObject.SetActive(false); _pillAmount.gameObject.SetActive(false);
				}
				_pillIconHost.gameObject.SetActive(hasIcon);
				// Adds a 14 px right pad that matches the left pad used without an icon.
				_pill.sizeDelta = new Vector2(x + 14f, PillH);
			}
			// Checked every frame, since the icon sprite can change while the text string stays
			// the same.
			if (hasIcon && _pillIcon.sprite != icon) _pillIcon.sprite = icon;
			_pill.anchoredPosition = new Vector2(Left, -y);
			y += PillH + 12f;
			ColumnBottom = y;
		}

		void TickCards(float dt, ref float y) {
			// Live cards keep their slot order — they only fade.
			int live = 0;
			for (int i = 0; i < _cards.Count; i++) {
				Card c = _cards[i];
				if (!c.Live) continue;
				c.Age += dt;
				if (c.Age >= CardLife) { c.Live = false; c.Root.gameObject.SetActive(false); continue; }
				live++;
			}

			// At most four cards are live; further unlocks wait in the queue.
			while (_unlocks.Count > 0 && live < 4) {
				Unlock u = _unlocks.Dequeue();
				live++;
				Card c = Free();
				c.Live = true; c.Age = 0;
				c.Icon.sprite = u.Icon as Sprite; c.Icon.enabled = u.Icon != null;
				c.Label.text = u.Topic;
				c.Title.text = u.Description;
				// The card widens to its text; a description still overflowing auto-sizes down to 13px.
				float descW = Ui.Measure(c.Title, u.Description).x;
				float topW  = Ui.Measure(c.Label, u.Topic).x;
				// Text starts at 76 with an 18 px right pad. A 500 px description gives w = 594,
				// 200 px is raised to 380, and 700 px is capped at 640.
				float wantW = 76 + Mathf.Max(descW, topW) + 18;
				float w = Mathf.Clamp(Mathf.Ceil(wantW), CardW, CardMaxW);
				c.Root.sizeDelta = new Vector2(w, CardH);
				// 52 + 24 is the 76 px text start, so inner = w - 94. At w = 640 inner is 546, and
				// a 700 px description turns auto-sizing on.
				float inner = w - 52 - 24 - 18;	// text column from 76, right pad 18
				c.Label.rectTransform.sizeDelta = new Vector2(inner, c.Label.rectTransform.sizeDelta.y);
				c.Title.rectTransform.sizeDelta = new Vector2(inner, c.Title.rectTransform.sizeDelta.y);
				c.Title.enableAutoSizing = descW > inner;
				// Turning auto-sizing off leaves the last auto size in place, so a reused card
				// gets the style size back.
				if (!c.Title.enableAutoSizing) c.Title.fontSize = TextStyles.CardTitle.Size;
				c.Root.gameObject.SetActive(true);
			}

			// Once the queue is empty and every card has faded, one summary goes to the top-left
			// message. Five unlocks give "5 $inventory_logs_new". Without a held MessageHud or a
			// local player, the count waits.
			if (_unlocks.Count == 0 && _unlockCount > 0 && live == 0 && _mh && Player.m_localPlayer) {
				int total = _unlockCount; _unlockCount = 0;
				Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, total + " $inventory_logs_new");
			}

			if (live == 0) return;
			y += CardGap;
			for (int i = 0; i < _cards.Count; i++) {
				Card c = _cards[i];
				if (!c.Live) continue;
				// .25s in, .6s out.
				float a = c.Age < .25f ? c.Age / .25f : c.Age > CardLife - .6f ? (CardLife - c.Age) / .6f : 1f;
				c.Group.alpha = a;
				c.Root.anchoredPosition = new Vector2(Left, -y);
				y += CardH + CardGap;
			}
			// Drops the trailing gap and adds the same 12 px the pill leaves below itself.
			ColumnBottom = y - CardGap + 12f;
		}

		Card Free() {
			for (int i = 0; i < _cards.Count; i++) if (!_cards[i].Live) return _cards[i];
			Card c = new Card();
			c.Root = Ui.TL(_root, "card" + _cards.Count, Left, ColumnTop, CardW, CardH);
			c.Group = Ui.Group(c.Root);
			Ui.Panel(c.Root, Skin.Sliced(CardH, Styles.Glass), Styles.Glass, false);
			RectTransform slot = Ui.Place(Ui.Node(c.Root, "slot"), 0f, .5f, CardGap, 0, 52, 52);
			Ui.Skinned(slot, Skin.Box(52, 52, Styles.SlotHas), Styles.SlotHas.Pad);
			c.Icon = Ui.Icon(slot, "icon", null, Color.white, .5f, .5f, 0, 0, 36);
			c.Icon.preserveAspect = true;
			TextStyle topS = TextStyles.CardLabel, title = TextStyles.CardTitle;
			// The label line, a 3 px gap and the title line form one stack, centred in the 74 px
			// card.
			float stack = topS.Size * 1.3f + 3 + title.Size * 1.3f;
			float y0 = (CardH - stack) * .5f;
			c.Label = Ui.Label(c.Root, "label", topS,  0, 76, y0 + topS.Baseline(1.3f),  290, TextAlignmentOptions.TopLeft);
			c.Title = Ui.Label(c.Root, "title", title, 0, 76, y0 + topS.Size * 1.3f + 3 + title.Baseline(1.3f), 290, TextAlignmentOptions.TopLeft);
			c.Title.fontSizeMin = 13;
			c.Title.fontSizeMax = title.Size;
			_cards.Add(c);
			return c;
		}

		void TickBanner(MessageHud mh, float dt) {
			TMP_Text vanilla = mh.m_messageCenterText;
			// The banner steps down clear of a live reveal plate.
			float want = Mathf.Max(Mods.Pov.RevealAlpha() > .01f ? PovShift : 0f,
				Clear - BannerTop);
			if (_shift != want) {
				// Moves at least 650 px/s, or six times the remaining distance, so a 130 px gap
				// starts at 780 px/s.
				_shift = Mathf.MoveTowards(_shift, want, dt * Mathf.Max(650f, Mathf.Abs(want - _shift) * 6f));
				_banner.anchoredPosition = new Vector2(0, -(BannerTop + _shift));
			}
			float a = vanilla.canvasRenderer.GetAlpha();
			// Vanilla centre text wins over biome reveals. A reveal in progress pauses, since its
			// timer does not advance here.
			if (a > 0f) {
				string str = vanilla.text;
				bool newText = !ReferenceEquals(str, _lastCenter);
				if (newText) { _lastCenter = str; SetBanner(str); }
				if (_bannerGroup.alpha != a) _bannerGroup.alpha = a;
				return;
			}
			// No vanilla centre text: play the queued biome reveals.
			if (_biomeTimer < 0f) {
				if (_biomes.Count == 0) {
					if (_bannerGroup.alpha != 0f) _bannerGroup.alpha = 0f;
					return;
				}
				Unlock u = _biomes.Dequeue();
				_biomeTimer = 0f;
				SetBanner(u.Topic);
				// Each reveal instantiates a fresh copy of the stinger object.
				if (u.Icon) UnityEngine.Object.Instantiate(u.Icon);
			}
			_biomeTimer += dt;
			// Half a second in, one second out, six seconds in all.
			float t = _biomeTimer;
			// t = 0.25 gives 0.5, and t = 5.5 gives 0.5.
			float fade = t < .5f ? t * 2f : t > 5f ? Mathf.Max(0f, 6f - t) : 1f;
			_bannerGroup.alpha = fade;
			if (t >= 6f) _biomeTimer = -1f;
		}

		void SetBanner(string text) {
			if (text.IndexOf("<size", System.StringComparison.OrdinalIgnoreCase) >= 0) text = SizeTags.Replace(text, "");
			TextStyle s = TextStyles.Banner;
			// The limit is the HUD root width less 320, or 1200 without a root.
			float maxW = HudRoot.Root ? HudRoot.Root.sizeDelta.x - 320f : 1200f;
			_bannerText.fontSize = s.Size;
			float w = Ui.Measure(_bannerText, text).x;
			if (w > maxW) {
				// Scales the font in proportion, but not below 22. Size 40 with maxW 1000 and w
				// 1250 gives 32.
				_bannerText.fontSize = Mathf.Max(22, s.Size * maxW / w);
				w = Ui.Measure(_bannerText, text).x;
				// If even 22 px overflows, the ornaments are placed as if the text were maxW wide.
				if (w > maxW) w = maxW;
			}
			_bannerText.text = text;
			// The ornaments move only when the width changes.
			if (w == _bannerW) return;
			_bannerW = w;
			// The ornaments derive from the text width.
			float half = w * .5f + 20;
			_diamondL.anchoredPosition = new Vector2(-half - 3, 0);
			_diamondR.anchoredPosition = new Vector2( half + 3, 0);
			_bannerL.anchoredPosition = new Vector2(-half - 26 - 70, 0);
			_bannerR.anchoredPosition = new Vector2( half + 26 + 70, 0);
		}
	}
}
