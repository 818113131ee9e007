using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace LanlaNia.Core
{
	/// <summary>
	///     Translation: pick one language into a dictionary; strings the game data holds (crafting
	///     stations, piece categories, creature names) go through Localization once, with the answer
	///     remembered per language.
	/// </summary>
	public static class Loc
	{
		/// <summary>
		///     Markup in game data - colour wrappers, weight lines, markers - the panel strips. Kept in
		///     one place so the names and the colour-seeker cannot drift apart.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex AnyTag =
			new("</?[A-Za-z#][^<>\\n]*>",
				System.Text.RegularExpressions.RegexOptions.Compiled);

		/// <summary>
		/// Matches "&lt;color=#hex&gt;", "&lt;#hex&gt;" or a named colour with optional quotes;
		/// group 1 is the colour passed to ColorUtility.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex ColorTag =
			new("<(?:color=)?\"?(#[0-9A-Fa-f]{3,8}|[A-Za-z]+)\"?>",
				System.Text.RegularExpressions.RegexOptions.Compiled);

		private static readonly Dictionary<string, Named> Names = new(256);
		private static string _namesStamp;

		/// <summary>
		///     A piece category name shows on rows every frame, and Localization.Localize allocates
		///     per call - so the answer is asked of the game once per language.
		///
		///     A token the game cannot resolve is retried under the sibling suffixes of its family
		///     (the same base name with another trailing number); if none resolves, a readable name
		///     is built from the token itself.
		/// </summary>
		private static readonly Dictionary<string, string> PieceNames = new(16);

		private static string _pieceStamp;

		public static string Piece(string token)
		{
			// A null token returns "" and an empty one returns itself, so callers never get null
			// back.
			if (string.IsNullOrEmpty(token))
				return token ?? "";
			var stamp = Stamp;
			// The stamp is a fresh string whenever the language changes, so comparing references
			// is enough and avoids a string compare on every call.
			if (!ReferenceEquals(stamp, _pieceStamp))
			{
				_pieceStamp = stamp;
				// Cached names belong to the old language; clearing keeps a switch from showing
				// stale text.
				PieceNames.Clear();
			}

			if (PieceNames.TryGetValue(token, out var hit)) return hit;
			var loc = Localization.instance;
			var text = loc.Localize(token);
			// A bracket-leading answer is how the game shows a token it could not resolve, so only
			// then, and only for "$piece_" tokens, is a sibling name tried; 7 is the length of
			// "$piece_".
			if (text.Length > 0 && text[0] == '[' && token.StartsWith("$piece_", System.StringComparison.Ordinal))
				text = Guess(loc, token.Substring(7), text);
			// Unresolved answers are cached too, so a token the game cannot name is asked only
			// once per language.
			return PieceNames[token] = text;
		}

		/// <summary>
		/// A trailing length such as " 2 m" or " 1,5м." that sibling names carry; Guess removes it
		/// so only the degree number remains.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex Length =
			new("\\s+\\d+(?:[.,]\\d+)?\\s*(?:м|m)\\.?$",
				System.Text.RegularExpressions.RegexOptions.Compiled);

		private static string Guess(Localization loc, string id, string fallback)
		{
			// Work out the family from the token itself: strip the trailing number, look the base
			// up under every suffix the game ships, report the hit with this one's number.
			var b = id.Length;
			while (b > 0 && char.IsDigit(id[b - 1])) b--;
			// A token with no trailing number (b == id.Length) has no family, and one that is all
			// digits (b == 0) has no base name, so both keep the game's bracketed answer.
			if (b == 0 || b == id.Length) return fallback;
			var baseId = id.Substring(0, b);
			var num = id.Substring(b);
			// The empty suffix comes last, so a bare base token is tried only after every numbered
			// sibling; the token's own suffix is skipped because it already failed.
			foreach (var suf in new[] { "26", "45", "67", "90", "" })
			{
				if (suf == num) continue;
				var s = loc.Localize("$piece_" + baseId + suf);
				if (s.Length == 0 || s[0] == '[') continue;
				// Strip the sibling's own number, degree sign and length before adding this one's.
				var k = s.Length;
				while (k > 0 && (char.IsDigit(s[k - 1]) || s[k - 1] == '°' || s[k - 1] == ' ')) k--;
				// Any length left at the end (a number with an optional decimal part, then "m" or
				// "м") is removed, so a result reads as base name, this number and a degree sign,
				// e.g. "Roof 26°".
				return Length.Replace(s.Substring(0, k).TrimEnd(), "") + " " + num + "°";
			}
			// Nothing usable under any suffix, so read the name itself - prettier than a bracket.
			return char.ToUpperInvariant(baseId[0]) + baseId.Substring(1) + " " + num + "°";
		}

		public static string Item(string key)
		{
			return Item(key, out _);
		}

		public static string Item(string key, out Color? color)
		{
			color = null;
			// A null key returns "" and leaves color null; empty keys are not cached.
			if (string.IsNullOrEmpty(key)) return key ?? "";
			var stamp = Stamp;
			// Same reference check as in Piece: a new stamp string means a new language, so
			// everything cached goes.
			if (!ReferenceEquals(stamp, _namesStamp))
			{
				_namesStamp = stamp;
				Names.Clear();
			}

			if (Names.TryGetValue(key, out var named))
			{
				color = named.Color;
				return named.Text;
			}

			// Before the game's Localization exists the key is shown as is; that answer is cached
			// under the current stamp and replaced only when the stamp changes.
			var text = Localization.instance != null ? Localization.instance.Localize(key) : key;
			if (text.IndexOf('<') >= 0)
			{
				// Only the first colour tag sets the colour; a value ColorUtility cannot parse
				// leaves color null while the markup is still removed.
				var m = ColorTag.Match(text);
				if (m.Success && ColorUtility.TryParseHtmlString(m.Groups[1].Value, out var c))
					color = c;
				// All tags are stripped after the colour is read, so the cached text is plain and
				// the colour travels beside it.
				text = AnyTag.Replace(text, "").Trim();
			}

			// A mod's vocabulary is enumerable; a misbehaving one that mints keys per frame is not -
			// keep its answers bounded too rather than hand it free memory.
			if (Names.Count > 2048) Names.Clear();
			Names[key] = new Named { Text = text, Color = color };
			return text;
		}

		private static string _game;
		private static string _choice;
		private static string _stamp;

		/// <summary>The language currently in effect.</summary>
		public static Lang Current { get; private set; }

		/// <summary>
		///     Changes exactly when what must be asked of the game again does - resolved on demand,
		///     not per frame, so it is safe to read anywhere.
		/// </summary>
		public static string Stamp
		{
			get
			{
				// Reading the stamp resolves first, so a language change is seen before any cache
				// compares against it.
				Resolve();
				return _stamp;
			}
		}

		// --- loading ---

		public static readonly List<Lang> Langs = new(8);

		public static void Load(string pluginDir)
		{
			Langs.Clear();
			// Bundled languages: named Languages/<code>.txt plus an optional <code>.png flag.
			// A folder beside the mod is read after them - that is how a player adds or fixes
			// languages without shipping a new release.
			var asm = typeof(Loc).Assembly;
			foreach (var res in asm.GetManifestResourceNames())
			{
				const string pre = "LanlaNia.Languages.";
				if (!res.StartsWith(pre) || !res.EndsWith(".txt")) continue;
				var code = res.Substring(pre.Length, res.Length - pre.Length - 4);
				// A manifest resource must be named "LanlaNia.Languages.<code>.txt"; the code is
				// whatever lies between prefix and the 4-character ".txt".
				Add(code, Encoding.UTF8.GetString(Res.Bytes(res)), Res.Bytes(pre + code + ".png"));
			}

			var dir = Path.Combine(pluginDir, "Languages");
			if (Directory.Exists(dir))
				foreach (var file in Directory.GetFiles(dir, "*.txt"))
				{
					// Player files are lower-cased to match Find; a file with an existing code
					// adds to or overrides that language.
					var code = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
					var flag = Path.Combine(dir, code + ".png");
					// A file that cannot be read is logged and skipped so one bad language does
					// not stop the rest.
					try
					{
						Add(code, File.ReadAllText(file, Encoding.UTF8), File.Exists(flag) ? File.ReadAllBytes(flag) : null);
					}
					catch (System.Exception e)
					{
						Plugin.Log.LogWarning($"Language {code}: {e.Message}");
					}
				}

			// English first then by code: the picker's order stays stable between runs.
			Langs.Sort((a, b) => a.Code == "en" ? -1 : b.Code == "en" ? 1 : string.CompareOrdinal(a.Code, b.Code));
			var base_ = Find("en");
			// Without an English file the first language becomes the base, and with none at all an
			// empty English one is made so T never hits null.
			if (base_ == null) base_ = Langs.Count > 0 ? Langs[0] : new Lang { Code = "en", Name = "English", Game = "English" };
			_en = base_;
			// Clearing the game language forces the next Resolve to pick again against the new
			// list.
			_game = null;
			// Completeness against the base language - what the settings screen shows per row.
			for (var i = 0; i < Langs.Count; i++)
			{
				var lang = Langs[i];
				// With an empty base every language counts as complete rather than dividing by
				// zero.
				if (lang == _en || _en.Map.Count == 0)
				{
					lang.Percent = 100;
					continue;
				}

				var done = 0;
				foreach (var key in _en.Map.Keys)
					if (lang.Map.ContainsKey(key))
						done++;
				// Share of base keys present, rounded; 150 of 200 keys gives 75.
				lang.Percent = Mathf.RoundToInt(100f * done / _en.Map.Count);
			}

			// Lines added through Extend before this load are applied again.
			for (var i = 0; i < Extra.Count; i++) Merge(Extra[i].Key, Extra[i].Value);
		}

		/// <summary>
		///     Adds lines to a loaded language - for content that arrives late and names itself by keys
		///     (mod iteration). Works before Load too: queued and applied after.
		/// </summary>
		public static void Extend(string code, string text)
		{
			// The text is also queued so a later Load, which clears every language, can apply it
			// again.
			Extra.Add(new KeyValuePair<string, string>(code, text));
			Merge(code, text);
			// Forces the next read to resolve again, even within the same frame.
			_resolved = -1;
		}

		private static readonly List<KeyValuePair<string, string>> Extra = new(8);

		private static void Merge(string code, string text)
		{
			// Lines for a language that is not loaded are dropped here; they stay queued for a
			// later Load.
			if (Find(code) != null) Add(code, text, null, true);
		}

		private static void Add(string code, string text, byte[] flag, bool extend = false)
		{
			var l = Find(code);
			if (l == null)
			{
				// A language first seen without a header defaults to its code as name, no game
				// language and the "en" plural rule.
				l = new Lang { Code = code, Name = code, Game = "", Plural = "en" };
				Langs.Add(l);
			}

			if (flag != null) l.FlagBytes = flag;
			foreach (var raw in text.Split('\n'))
			{
				var line = raw.Trim();
				if (line.Length == 0 || line[0] == '#') continue;
				var eq = line.IndexOf('=');
				// A line with no '=' or an empty key is skipped.
				if (eq <= 0) continue;
				var k = line.Substring(0, eq).Trim();
				// A literal backslash-n in a file becomes a real line break.
				var v = line.Substring(eq + 1).Trim().Replace("\\n", "\n");
				if (extend)
				{
					// Extensions only fill keys the language does not have yet.
					if (v.Length > 0 && !l.Map.ContainsKey(k)) l.Map[k] = v;
					continue;
				}

				// Header keys set language fields and never enter the map.
				switch (k)
				{
					case "name":
						l.Name = v;
						continue;
					case "game":
						l.Game = v;
						continue;
					case "plural":
						l.Plural = v;
						continue;
					case "author":
						l.Author = v;
						continue;
				}

				// An empty value is not stored, so the key falls back to English instead of
				// showing blank.
				if (v.Length > 0) l.Map[k] = v;
			}
		}

		public static Lang Find(string code)
		{
			for (var i = 0; i < Langs.Count; i++)
				if (Langs[i].Code == code)
					return Langs[i];
			return null;
		}

		private static Lang _en;

		/// <summary>Drops the per-frame cache so the language is resolved again on the next read.</summary>
		public static void Invalidate()
		{
			_resolved = -1;
		}

		/// <summary>The game's own language name.</summary>
		public static string Game
		{
			get
			{
				Resolve();
				return _game;
			}
		}

		/// <summary>
		///     Recomputed when the game language or the saved choice changes - the rest of the time
		///     this is two string reads, and never more than once per game frame.
		/// </summary>
		private static int _resolved = -1;

		/// <summary>
		/// Runs at most once per frame; between changes it costs two reads and a compare.
		/// </summary>
		private static void Resolve()
		{
			// Once per game frame - Time.frameCount is engine-wide.
			var fc = Time.frameCount;
			// The early return needs Current set: before the first resolve, or while Current is
			// null, the work runs even twice in one frame.
			if (fc == _resolved && Current != null)
				return;
			_resolved = fc;

			var game = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
			var choice = Setting != null ? Setting.Value : "";
			// A new frame with the same game language and choice keeps Current and the stamp, so
			// caches keyed on the stamp's reference stay valid.
			if (Current != null && game == _game && choice == _choice)
				return;
			_game = game;
			_choice = choice;

			Lang l = null;
			// A saved choice wins over the game language; codes are stored lower-case, so the
			// choice is lower-cased before lookup. An unknown code falls through to matching by
			// game language.
			if (!string.IsNullOrEmpty(choice)) l = Find(choice.ToLowerInvariant());
			if (l == null)
				for (var i = 0; i < Langs.Count; i++)
					if (Langs[i].Game == game)
					{
						l = Langs[i];
						break;
					}

			// With no match English is used; _en is set in Load, so Resolve relies on Load having
			// run.
			Current = l ?? _en;
			// Built again only when something changed, so the reference changes exactly when a new
			// language takes effect, e.g. "English|en".
			_stamp = game + "|" + Current.Code;
			// Fonts are warmed for the new language here, only when it changes.
			Theme.Fonts.Warm(Current);
		}

		// --- reading ---

		public static ConfigEntry<string> Setting;

		/// <summary>A key in the current language, falling back to English, then to the key itself
		///     so a missing entry is a visible bug instead of an empty hole.</summary>
		public static string T(string key)
		{
			Resolve();
			// Order: current language, then English, then the key, so a missing entry shows its
			// key.
			if (Current.Map.TryGetValue(key, out var s)) return s;
			if (_en.Map.TryGetValue(key, out var e)) return e;
			return key;
		}

		public static string Elem(string key)
		{
			return T("Elem." + key);
		}

		/// <summary>In-game card title for recipe/skill/stat/group keys (Card.*); falls back to English.</summary>
		public static string CardText(string key)
		{
			return T("Card." + key);
		}

		/// <summary>Hover hint for a config row (Hint.* keys); "" if none.</summary>
		public static string HintFor(string key)
		{
			var h = T("Hint." + key);
			// T returns the key itself when nothing matches, so a result still starting with
			// "Hint." means no hint.
			return h.StartsWith("Hint.", System.StringComparison.Ordinal) ? "" : h;
		}

		/// <summary>
		///     The hint for a row by its label: every Hint.* key of the base language maps the
		///     translated label to its hint. The table is built once per language.
		/// </summary>
		private static readonly Dictionary<string, string> HintByText = new(160);

		private static string _hintStamp;

		public static string Hint(string label)
		{
			if (string.IsNullOrEmpty(label)) return "";
			var stamp = Stamp;
			if (!ReferenceEquals(stamp, _hintStamp))
			{
				_hintStamp = stamp;
				HintByText.Clear();
				// The table is built from the base language's Hint.* keys, each label translated
				// into the current language, so labels match what rows show.
				foreach (var kv in _en.Map)
				{
					if (!kv.Key.StartsWith("Hint.", System.StringComparison.Ordinal)) continue;
					var key = kv.Key.Substring(5);
					var hint = HintFor(key);
					// Two keys whose labels translate the same keep the last one written.
					if (hint.Length > 0) HintByText[T(key)] = hint;
				}
			}
			return HintByText.TryGetValue(label, out var h) ? h : "";
		}

		/// <summary>
		///     An elaboration line for a config row (Desc.* keys, shown under the hint in plain
		///     text) - for rows whose states differ enough to name each. Absent means no second
		///     line.
		/// </summary>
		public static string Desc(string key)
		{
			var d = T("Desc." + key);
			// As in HintFor, an answer still starting with "Desc." is the key coming back, so no
			// line.
			return d.StartsWith("Desc.", System.StringComparison.Ordinal) ? "" : d;
		}

		/// <summary>"3 slots" in Russian / Czech / anything else - the plural rule picks the form.</summary>
		public static string SlotsCount(int n)
		{
			string form;
			if (Current.Plural == "slavic")
			{
				// Slavic rule: 1, 21, 31 take One but 11 does not; 2-4, 22-24 take Few but 12-14
				// do not; the rest, 5 and 0 included, take Many.
				var m10 = n % 10;
				var m100 = n % 100;
				form = m10 == 1 && m100 != 11 ? "Slots.One" :
					m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14) ? "Slots.Few" : "Slots.Many";
			}
			else if (Current.Plural == "czech")
			{
				// Czech rule counts the whole number: 1 One, 2-4 Few, everything else Many, so 22
				// is Many.
				form = n == 1 ? "Slots.One" : n >= 2 && n <= 4 ? "Slots.Few" : "Slots.Many";
			}
			else
			{
				form = n == 1 ? "Slots.One" : "Slots.Many";
			}

			// The chosen form is a format string with the count in {0}.
			return string.Format(T(form), n);
		}

		/// <summary>A distance in the current language's units - metres below a kilometre, then km.</summary>
		public static string Dist(float d)
		{
			// Written as !(d >= 1000) so NaN goes the metres way; 1500 gives "1.5" with the km
			// unit, 999.6 rounds to 1000 metres.
			return !(d >= 1000f) ? Mathf.RoundToInt(d) + " " + M : (d / 1000f).ToString("0.#") + " " + Km;
		}

		public static string Wind => T("Wind");
		public static string Have => T("Have");
		public static string Day => T("Day");

		public static string Inventory => T("Inventory");
		public static string Equipment => T("Equipment");
		public static string Head => T("Head");
		public static string Cape => T("Cape");
		public static string Chest => T("Chest");
		public static string Belt => T("Belt");
		public static string Legs => T("Legs");
		public static string Trinket => T("Trinket");
		public static string Quiver => T("Quiver");
		public static string Charm => T("Charm");
		public static string EmptyQuiverCell => T("EmptyQuiverCell");
		public static string EmptyCharm => T("EmptyCharm");
		public static string Ring => T("Ring");
		public static string EmptyRing => T("EmptyRing");
		public static string QuiverSlots => T("QuiverSlots");
		public static string ArrowsNow => T("ArrowsNow");
		public static string QuickSlots => T("QuickSlots");
		public static string ActionSlots => T("ActionSlots");
		public static string SortName => T("SortName");
		public static string SortWeight => T("SortWeight");
		public static string SortCategory => T("SortCategory");
		public static string Armor => T("Armor");
		public static string Weight => T("Weight");
		public static string Food => T("Food");
		public static string All => T("All");
		public static string Similar => T("Similar");
		public static string Put => T("Put");
		public static string Take => T("Take");
		public static string LockSlot => T("LockSlot");
		public static string Used => T("Used");
		public static string LockedCount => T("LockedCount");
		public static string Equipped => T("Equipped");
		public static string Of => T("Of");
		public static string CatWeapon => T("CatWeapon");
		public static string CatArmor => T("CatArmor");
		public static string CatTool => T("CatTool");
		public static string CatFood => T("CatFood");
		public static string CatMaterial => T("CatMaterial");
		public static string AllCats => T("AllCats");
		public static string CatTools => T("CatTools");
		public static string CatMaterials => T("CatMaterials");
		public static string TipMove => T("TipMove");
		public static string TipUse => T("TipUse");
		public static string TipEquip => T("TipEquip");
		public static string TipUnequip => T("TipUnequip");
		public static string TipTake => T("TipTake");
		public static string TipSplit => T("TipSplit");
		public static string TipLock => T("TipLock");
		public static string TipUnlock => T("TipUnlock");
		public static string TipEat => T("TipEat");
		public static string TipWield => T("TipWield");
		public static string PovPotions => T("PovPotions");
		public static string PovPotionEmpty => T("PovPotionEmpty");
		public static string PovKeys => T("PovKeys");
		public static string PovKeyEmpty => T("PovKeyEmpty");
		public static string TipDrink => T("TipDrink");
		public static string HudEdObjects => T("HudEdObjects");
		public static string HudEdObjectsTip => T("HudEdObjectsTip");
		public static string HudObjHidden => T("HudObjHidden");
		public static string HudObjOff => T("HudObjOff");
		public static string HudObjHide => T("HudObjHide");
		public static string HudObjShow => T("HudObjShow");
		public static string TipArrowCycle => T("TipArrowCycle");
		public static string TipLocked => T("TipLocked");
		public static string TipLockedC => T("TipLockedC");
		public static string EmptySlot => T("EmptySlot");
		public static string EmptyLocked => T("EmptyLocked");
		public static string EmptyHead => T("EmptyHead");
		public static string EmptyCape => T("EmptyCape");
		public static string EmptyChest => T("EmptyChest");
		public static string EmptyBelt => T("EmptyBelt");
		public static string EmptyLegs => T("EmptyLegs");
		public static string EmptyQuiver => T("EmptyQuiver");
		public static string EmptyTrinket => T("EmptyTrinket");
		public static string EmptyQuick => T("EmptyQuick");
		public static string ActionSlot => T("ActionSlot");
		public static string EmptyAction => T("EmptyAction");
		public static string KeySlot => T("KeySlot");
		public static string EmptyKey => T("EmptyKey");
		public static string WalletSlot => T("WalletSlot");
		public static string EmptyWallet => T("EmptyWallet");
		public static string SortNameT => T("SortNameT");
		public static string SortWeightT => T("SortWeightT");
		public static string SortCatT => T("SortCatT");
		public static string SortNameTip => T("SortNameTip");
		public static string SortWeightTip => T("SortWeightTip");
		public static string SortCatTip => T("SortCatTip");
		public static string PutAllT => T("PutAllT");
		public static string PutSimT => T("PutSimT");
		public static string TakeAllT => T("TakeAllT");
		public static string TakeSimT => T("TakeSimT");
		public static string PutAllTip => T("PutAllTip");
		public static string PutSimTip => T("PutSimTip");
		public static string TakeAllTip => T("TakeAllTip");
		public static string TakeSimTip => T("TakeSimTip");
		public static string Crafting => T("Crafting");
		public static string TabCraft => T("TabCraft");
		public static string TabUpgrade => T("TabUpgrade");
		public static string UpgradeLockedT => T("UpgradeLockedT");
		public static string UpgradeLockedTip => T("UpgradeLockedTip");
		public static string SearchRecipe => T("SearchRecipe");
		public static string SearchItem => T("SearchItem");
		public static string AllRecipes => T("AllRecipes");
		public static string Unlocked => T("Unlocked");
		public static string Available => T("Available");
		public static string AllRecipesT => T("AllRecipesT");
		public static string AllRecipesTip => T("AllRecipesTip");
		public static string UnlockedT => T("UnlockedT");
		public static string UnlockedTip => T("UnlockedTip");
		public static string AllItemsT => T("AllItemsT");
		public static string AllItemsTip => T("AllItemsTip");
		public static string AvailableT => T("AvailableT");
		public static string AvailableTip => T("AvailableTip");
		public static string StationLevel => T("StationLevel");
		public static string StationLevelT => T("StationLevelT");
		public static string StationLevelTip => T("StationLevelTip");
		public static string StationMaxTip => T("StationMaxTip");
		public static string Missing => T("Missing");
		public static string NeedStation => T("NeedStation");
		public static string NeedStationAny => T("NeedStationAny");
		public static string NotUnlocked => T("NotUnlocked");
		public static string FindMat => T("FindMat");
		public static string NotUpgradable => T("NotUpgradable");
		public static string MaxQuality => T("MaxQuality");
		public static string LevelTo => T("LevelTo");
		public static string LevelToOf => T("LevelToOf");
		public static string DamageDef => T("DamageDef");
		public static string Damage => T("Damage");
		public static string Defense => T("Defense");
		public static string Stats => T("Stats");
		public static string Requires => T("Requires");
		public static string RequiresUpgrade => T("RequiresUpgrade");
		public static string StatCol => T("StatCol");
		public static string NowCol => T("NowCol");
		public static string AfterCol => T("AfterCol");
		public static string UpgradeNote => T("UpgradeNote");
		public static string CraftingNow => T("CraftingNow");
		public static string UpgradingNow => T("UpgradingNow");
		public static string Repair => T("Repair");
		public static string RepairFree => T("RepairFree");
		public static string RepairCost => T("RepairCost");
		public static string HaveN => T("HaveN");
		public static string RepairNext => T("RepairNext");
		public static string RsQuickStack => T("RsQuickStack");
		public static string RsQuickStackTip => T("RsQuickStackTip");
		public static string RsQuickStackShort => T("RsQuickStackShort");
		public static string RsRestockShort => T("RsRestockShort");
		public static string RsRestock => T("RsRestock");
		public static string RsRestockTip => T("RsRestockTip");
		public static string RsConsolidate => T("RsConsolidate");
		public static string RsConsolidateTip => T("RsConsolidateTip");
		public static string RepairTip => T("RepairTip");
		public static string RepairNoneTip => T("RepairNoneTip");
		public static string Variant => T("Variant");
		public static string VariantTip => T("VariantTip");
		public static string NoRecipes => T("NoRecipes");
		public static string NoRecipesHint => T("NoRecipesHint");
		public static string NoUpgrades => T("NoUpgrades");
		public static string NoUpgradesHint => T("NoUpgradesHint");
		public static string Ingredient => T("Ingredient");
		public static string Multi => T("Multi");
		public static string TabTexts => T("TabTexts");
		public static string TabSkills => T("TabSkills");
		public static string TabAchievements => T("TabAchievements");
		public static string TabTrophies => T("TabTrophies");
		public static string HintMove => T("HintMove");
		public static string HintUse => T("HintUse");
		public static string HintSplit => T("HintSplit");
		public static string HintQuickMove => T("HintQuickMove");
		public static string HintLock => T("HintLock");
		public static string HintCraft => T("HintCraft");
		public static string HintSearch => T("HintSearch");
		public static string HintClose => T("HintClose");
		public static string WorldMap => T("WorldMap");
		public static string UnderCursor => T("UnderCursor");
		public static string ChipFires => T("ChipFires");
		public static string ChipHouses => T("ChipHouses");
		public static string ChipBenches => T("ChipBenches");
		public static string ChipDots => T("ChipDots");
		public static string ChipPortals => T("ChipPortals");
		public static string ChipBosses => T("ChipBosses");
		public static string ChipDeaths => T("ChipDeaths");
		public static string ChipShared => T("ChipShared");
		public static string ChipVehicles => T("ChipVehicles");
		public static string ChestShared => T("ChestShared");
		public static string NoStation => T("NoStation");
		public static string SecNotices => T("SecNotices");
		public static string OptNotices => T("OptNotices");
		public static string NoticeCapsule => T("NoticeCapsule");
		public static string NoticeFeed => T("NoticeFeed");
		public static string NoticeLine => T("NoticeLine");
		public static string OptNoticeMax => T("OptNoticeMax");
		public static string OptNoticeHold => T("OptNoticeHold");
		public static string OptNoticeSkills => T("OptNoticeSkills");
		public static string OptNoticeUnlocks => T("OptNoticeUnlocks");
		public static string NoticeLevel => T("NoticeLevel");
		public static string NoticeSec => T("NoticeSec");
		public static string OptStackMax => T("OptStackMax");
		public static string OptPickupOrder => T("OptPickupOrder");
		public static string PickupVanilla => T("PickupVanilla");
		public static string PickupTopDown => T("PickupTopDown");
		public static string PickupUnderHotbar => T("PickupUnderHotbar");
		public static string GroupCan => T("GroupCan");
		public static string GroupCanUp => T("GroupCanUp");
		public static string GroupMissing => T("GroupMissing");
		public static string GroupLocked => T("GroupLocked");
		public static string GroupLockedUp => T("GroupLockedUp");
		public static string ComfFire => T("ComfFire");
		public static string ComfBed => T("ComfBed");
		public static string ComfBanner => T("ComfBanner");
		public static string ComfChair => T("ComfChair");
		public static string ComfTable => T("ComfTable");
		public static string ComfCarpet => T("ComfCarpet");
		public static string ComfDisplay => T("ComfDisplay");
		public static string ComfDecor => T("ComfDecor");
		public static string ComfGarland => T("ComfGarland");
		public static string ComfLantern => T("ComfLantern");
		public static string ComfLeisure => T("ComfLeisure");
		public static string SubOther => T("SubOther");
		public static string SetTitle => T("SetTitle");
		public static string TipSetBonus => T("TipSetBonus");
		public static string TipExtra => T("TipExtra");
		public static string TipSynergy => T("TipSynergy");
		public static string TipEffects => T("TipEffects");
		public static string Unavailable => T("Unavailable");
		public static string WhyNoMod => T("WhyNoMod");
		public static string WhyServer => T("WhyServer");
		public static string WhyWaiting => T("WhyWaiting");
		public static string WhyEaqs => T("WhyEaqs");
		public static string WhyDepends => T("WhyDepends");
		public static string SrvNoModTitle => T("SrvNoModTitle");
		public static string SrvNoModBody => T("SrvNoModBody");
		public static string SrvFair => T("SrvFair");
		public static string SrvRulesTitle => T("SrvRulesTitle");
		public static string SrvRulesBody => T("SrvRulesBody");
		public static string SrvSlots => T("SrvSlots");
		public static string SrvCraft => T("SrvCraft");
		public static string SrvBuild => T("SrvBuild");
		public static string SrvStack => T("SrvStack");
		public static string SrvRecipes => T("SrvRecipes");
		public static string SrvUpTo => T("SrvUpTo");
		public static string SrvOff => T("SrvOff");
		public static string SrvShown => T("SrvShown");
		public static string SrvHidden => T("SrvHidden");
		public static string SrvFoot => T("SrvFoot");
		public static string EaqsNotice => T("EaqsNotice");
		public static string EaqsTitle => T("EaqsTitle");
		public static string EpiStrandedTitle => T("EpiStrandedTitle");
		public static string EpiStrandedBody => T("EpiStrandedBody");
		public static string PovStrandedBody => T("PovStrandedBody");
		public static string PovTools => T("PovTools");
		public static string PovArrows => T("PovArrows");
		public static string PovToolEmpty => T("PovToolEmpty");
		public static string PovArrowEmpty => T("PovArrowEmpty");
		public static string PovPurse => T("PovPurse");
		public static string PovPurseTip => T("PovPurseTip");
		public static string PovLooks => T("PovLooks");
		public static string PovLooksTip => T("PovLooksTip");

		/// <summary>Keys of the tool slot names, by slot index.</summary>
		private static readonly string[] ToolKeys =
		{
			"PovTool0", "PovTool1", "PovTool2", "PovTool3", "PovTool4", "PovTool5", "PovTool6", "PovTool7"
		};

		public static string PovToolName(int i)
		{
			// The index must be 0-7; anything else throws.
			return T(ToolKeys[i]);
		}

		public static string PovLooksHotbar => T("PovLooksHotbar");
		public static string PovLooksPick => T("PovLooksPick");
		public static string PovLooksNow => T("PovLooksNow");
		public static string PovLooksApply => T("PovLooksApply");
		public static string PovLooksPicked => T("PovLooksPicked");
		public static string PovLooksGear => T("PovLooksGear");
		public static string PovLooksWeapons => T("PovLooksWeapons");
		public static string PovLooksRotate => T("PovLooksRotate");
		public static string NoticeOk => T("NoticeOk");

		// --- time units and harvest states ---
		public static string UnitH => T("UnitH");
		public static string UnitM => T("UnitM");
		public static string UnitS => T("UnitS");
		public static string HvGrow => T("HvGrow");
		public static string HvRegrow => T("HvRegrow");
		public static string HvFerment => T("HvFerment");
		public static string HvCook => T("HvCook");
		public static string HvBurn => T("HvBurn");

		public static string StoreTrader => T("StoreTrader");
		public static string StoreGoods => T("StoreGoods");
		public static string StoreBuy => T("StoreBuy");
		public static string StoreMax => T("StoreMax");
		public static string OptConfirmQueueExit => T("OptConfirmQueueExit");
		public static string QueueExitTitle => T("QueueExitTitle");
		public static string QueueExitBody => T("QueueExitBody");
		public static string QueueExitAsk => T("QueueExitAsk");
		public static string QueueExitReset => T("QueueExitReset");
		public static string QueueChipTip => T("QueueChipTip");
		public static string QueuePauseTip => T("QueuePauseTip");
		public static string QueueResumeTip => T("QueueResumeTip");
		public static string QueueClearTip => T("QueueClearTip");
		public static string QueueNoMats => T("QueueNoMats");
		public static string QueueNoStation => T("QueueNoStation");
		public static string StoreSell => T("StoreSell");
		public static string StoreSellAll => T("StoreSellAll");
		public static string StoreNoValuables => T("StoreNoValuables");
		public static string StoreSellTip => T("StoreSellTip");
		public static string SetClear => T("SetClear");
		public static string SetFilter => T("SetFilter");
		public static string TagAddTitle => T("TagAddTitle");
		public static string TagAddBody => T("TagAddBody");
		public static string TagNamePh => T("TagNamePh");
		public static string TagCreate => T("TagCreate");
		public static string TagDeleteTitle => T("TagDeleteTitle");
		public static string TagDeleteBody => T("TagDeleteBody");
		public static string TagDelete => T("TagDelete");
		public static string FavBody => T("FavBody");
		public static string FavRemove => T("FavRemove");
		public static string Neck => T("Neck");
		public static string Finger => T("Finger");
		public static string EmptyNeck => T("EmptyNeck");
		public static string EmptyFinger => T("EmptyFinger");
		public static string TabHud => T("TabHud");
		public static string SecCraftBuild => T("SecCraftBuild");
		public static string SecMap => T("SecMap");
		public static string SecMapPart => T("SecMapPart");
		public static string SecCompass => T("SecCompass");
		public static string SecLook => T("SecLook");
		public static string SecLayout => T("SecLayout");
		public static string SecDebug => T("SecDebug");
		public static string SecHotbar => T("SecHotbar");
		public static string SecStacking => T("SecStacking");
		public static string SecBuilding => T("SecBuilding");
		public static string KeysQuick => T("KeysQuick");
		public static string KeysChests => T("KeysChests");
		public static string ChipOnTip => T("ChipOnTip");
		public static string ChipOffTip => T("ChipOffTip");
		public static string PublicPosition => T("PublicPosition");
		public static string ToPlayer => T("ToPlayer");
		public static string PinLabel => T("PinLabel");
		public static string ToolTip => T("ToolTip");
		public static string ToolCustomTip => T("ToolCustomTip");
		public static string Km => T("Km");
		public static string M => T("M");
		public static string PinSharedNote => T("PinSharedNote");
		public static string PinCheckedNote => T("PinCheckedNote");
		public static string PinCheck => T("PinCheck");
		public static string PinUncheck => T("PinUncheck");
		public static string PinRemove => T("PinRemove");
		public static string HintPin => T("HintPin");
		public static string HintCheck => T("HintCheck");
		public static string HintRemovePin => T("HintRemovePin");
		public static string HintPing => T("HintPing");
		public static string PinFire => T("PinFire");
		public static string PinHouse => T("PinHouse");
		public static string PinBench => T("PinBench");
		public static string PinOre => T("PinOre");
		public static string PinChest => T("PinChest");
		public static string PinDanger => T("PinDanger");
		public static string PinShip => T("PinShip");
		public static string PinDot => T("PinDot");
		public static string PinPortal => T("PinPortal");
		public static string PinDeath => T("PinDeath");
		public static string PinBed => T("PinBed");
		public static string PinBoss => T("PinBoss");
		public static string PinPlayer => T("PinPlayer");
		public static string PinPing => T("PinPing");
		public static string PinShout => T("PinShout");
		public static string PinMark => T("PinMark");
		public static string EditPin => T("EditPin");
		public static string PinEdit => T("PinEdit");
		public static string BuildMenu => T("BuildMenu");
		public static string SearchPiece => T("SearchPiece");
		public static string HintPlace => T("HintPlace");
		public static string HintFavorite => T("HintFavorite");
		public static string DbgCommands => T("DbgCommands");
		public static string DbgDebug => T("DbgDebug");
		public static string DbgNoCost => T("DbgNoCost");
		public static string DbgFly => T("DbgFly");
		public static string DbgGhost => T("DbgGhost");
		public static string DbgGod => T("DbgGod");
		public static string Settings => T("Settings");
		public static string SettingsTip => T("SettingsTip");
		public static string SecGeneral => T("SecGeneral");
		public static string SecHud => T("SecHud");
		public static string SecWindows => T("SecWindows");
		public static string SecInventory => T("SecInventory");
		public static string OptOpacity => T("OptOpacity");
		public static string OptScale => T("OptScale");
		public static string OptHoverPanel => T("OptHoverPanel");
		public static string OptBuilderLook => T("OptBuilderLook");
		public static string MapSharedAreas => T("MapSharedAreas");
		public static string NpcBogWitch => T("NpcBogWitch");
		public static string WhyBuilder => T("WhyBuilder");
		public static string BuilderGame => T("BuilderGame");
		public static string BuilderMod => T("BuilderMod");
		public static string BuilderOff => T("BuilderOff");
		public static string BuilderCaption => T("BuilderCaption");
		public static string OptProfile => T("OptProfile");
		public static string OptQuickSlots => T("OptQuickSlots");
		public static string OptActionSlots => T("OptActionSlots");
		public static string OptHudQuiver => T("OptHudQuiver");
		public static string OptSlotQuiver => T("OptSlotQuiver");
		public static string OptSlotBackpack => T("OptSlotBackpack");
		public static string OptBackpackCraft => T("OptBackpackCraft");
		public static string OptSlotRings => T("OptSlotRings");
		public static string OptSlotNeck => T("OptSlotNeck");
		public static string OptSlotFinger => T("OptSlotFinger");
		public static string OptSlotOn => T("OptSlotOn");
		public static string OptSlotOff => T("OptSlotOff");
		public static string OptSrXpBar => T("OptSrXpBar");
		public static string OptSrXpBarOn => T("OptSrXpBarOn");
		public static string OptSrXpBarOff => T("OptSrXpBarOff");
		public static string KeyBbhPick => T("KeyBbhPick");
		public static string KeysModNote => T("KeysModNote");
		public static string ModsApi => T("ModsApi");
		public static string ModsApiNote => T("ModsApiNote");
		public static string MenuModifiersHint => T("MenuModifiersHint");

		public static string SetSecScreen => T("SetSecScreen");

		public static string SetSecQuality => T("SetSecQuality");

		public static string SetSecEffects => T("SetSecEffects");

		public static string SetGroupGame => T("SetGroupGame");
		public static string KeyQuiverHold => T("KeyQuiverHold");
		public static string KeyQuiverSlot => T("KeyQuiverSlot");
		public static string OptHudQuiverOn => T("OptHudQuiverOn");
		public static string OptHudQuiverOff => T("OptHudQuiverOff");
		public static string OptSortHotbar => T("OptSortHotbar");
		public static string OptTransferHotbar => T("OptTransferHotbar");
		public static string OptTransferQuick => T("OptTransferQuick");
		public static string OptShowAll => T("OptShowAll");
		public static string OptRows => T("OptRows");
		public static string SecMods => T("SecMods");
		public static string ModOn => T("ModOn");
		public static string ModOff => T("ModOff");
		public static string ValueOff => T("ValueOff");
		public static string OptMapPlayerCoords => T("OptMapPlayerCoords");
		public static string OptTargetHealth => T("OptTargetHealth");
		public static string OptSmelters => T("OptSmelters");
		public static string OptSmelterAuto => T("OptSmelterAuto");
		public static string OptSmelterMenu => T("OptSmelterMenu");
		public static string SmelterTitle => T("SmelterTitle");
		public static string KeySmelterMenu => T("KeySmelterMenu");
		public static string OptSmelterHover => T("OptSmelterHover");
		public static string OptOttoFuel => T("OptOttoFuel");
		public static string OptOttoFuelOn => T("OptOttoFuelOn");
		public static string OptOttoFuelOff => T("OptOttoFuelOff");
		public static string ModDescOttoFuel => T("ModDescOttoFuel");
		public static string ModDescVnei => T("ModDescVnei");
		public static string VneiTitle => T("VneiTitle");
		public static string VneiSearch => T("VneiSearch");
		public static string VneiAll => T("VneiAll");
		public static string VneiObtain => T("VneiObtain");
		public static string VneiUse => T("VneiUse");
		public static string VneiAllStations => T("VneiAllStations");
		public static string VneiFavorite => T("VneiFavorite");
		public static string VneiFavorites => T("VneiFavorites");
		public static string VneiCreatures => T("VneiCreatures");
		public static string VneiPieces => T("VneiPieces");
		public static string VneiItems => T("VneiItems");
		public static string VneiFood => T("VneiFood");
		public static string VneiArmor => T("VneiArmor");
		public static string VneiWeapons => T("VneiWeapons");
		public static string VneiOther => T("VneiOther");
		public static string VneiEmpty => T("VneiEmpty");
		public static string VneiWait => T("VneiWait");
		public static string VneiNoRecipes => T("VneiNoRecipes");
		public static string VneiCount => T("VneiCount");
		public static string VneiHint => T("VneiHint");
		public static string TabVnei => T("TabVnei");
		public static string OptOverrideVnei => T("OptOverrideVnei");
		public static string OptOverrideVneiOn => T("OptOverrideVneiOn");
		public static string OptOverrideVneiOff => T("OptOverrideVneiOff");
		public static string SmelterHoverHint => T("SmelterHoverHint");
		public static string SmelterBag => T("SmelterBag");
		public static string SmelterSecMaterials => T("SmelterSecMaterials");
		public static string SmelterSecFuel => T("SmelterSecFuel");
		public static string OptMinimapCoords => T("OptMinimapCoords");
		public static string PlayerCoords => T("PlayerCoords");
		public static string CursorCoords => T("CursorCoords");
		public static string OptOverrideRunicCrafting => T("OptOverrideRunicCrafting");
		public static string OptOverridePlantTimers => T("OptOverridePlantTimers");
		public static string OptOverridePlantTimersOn => T("OptOverridePlantTimersOn");
		public static string OptOverridePlantTimersOff => T("OptOverridePlantTimersOff");
		public static string SecHarvest => T("SecHarvest");
		public static string OptAreaPickup => T("OptAreaPickup");
		public static string OptAreaRadius => T("OptAreaRadius");
		public static string OptAreaSame => T("OptAreaSame");
		public static string KeyAreaPickup => T("KeyAreaPickup");
		public static string HintArea => T("HintArea");
		public static string MsgQuickStack => T("MsgQuickStack");
		public static string MsgRestock => T("MsgRestock");
		public static string MsgConsolidate => T("MsgConsolidate");
		public static string MsgNothing => T("MsgNothing");
		public static string MsgStackOff => T("MsgStackOff");
		public static string SrvArea => T("SrvArea");
		public static string OptOverridePlantEasily => T("OptOverridePlantEasily");
		public static string OptOverridePlantEasilyOn => T("OptOverridePlantEasilyOn");
		public static string OptOverridePlantEasilyOff => T("OptOverridePlantEasilyOff");
		public static string KeyHotbar => T("KeyHotbar");
		public static string KeyClashTitle => T("KeyClashTitle");
		public static string KeyClash => T("KeyClash");
		public static string OptNoticeStates => T("OptNoticeStates");
		public static string OptQuickCount => T("OptQuickCount");
		public static string OptActionCount => T("OptActionCount");
		public static string OptKeySlots => T("OptKeySlots");
		public static string OptWallet => T("OptWallet");
		public static string OptSlotKeys => T("OptSlotKeys");
		public static string WhyQuickRoom => T("WhyQuickRoom");
		public static string WhyPovModel => T("WhyPovModel");
		public static string WhyAzuModel => T("WhyAzuModel");
		public static string WhyPovOwn => T("WhyPovOwn");
		public static string OptPovOwnSlots => T("OptPovOwnSlots");
		public static string OptPovOwnSlotsOn => T("OptPovOwnSlotsOn");
		public static string OptPovOwnSlotsOff => T("OptPovOwnSlotsOff");
		public static string WhyQuickCount => T("WhyQuickCount");
		public static string SrvQuick => T("SrvQuick");
		public static string OptOverrideRunicCraftingOn => T("OptOverrideRunicCraftingOn");
		public static string OptOverrideRunicCraftingOff => T("OptOverrideRunicCraftingOff");
		public static string OptOverrideRunicStorage => T("OptOverrideRunicStorage");
		public static string OptOverrideRunicStorageOn => T("OptOverrideRunicStorageOn");
		public static string OptOverrideRunicStorageOff => T("OptOverrideRunicStorageOff");
		public static string OptOverrideEpi => T("OptOverrideEpi");
		public static string OptOverrideEpiOn => T("OptOverrideEpiOn");
		public static string OptOverrideEpiOff => T("OptOverrideEpiOff");
		public static string OptOverrideEpiPending => T("OptOverrideEpiPending");
		public static string OptStackRange => T("OptStackRange");
		public static string TrashTitle => T("TrashTitle");
		public static string TrashTip => T("TrashTip");
		public static string TrashConfirm => T("TrashConfirm");
		public static string TrashDelete => T("TrashDelete");
		public static string TrashAsk => T("TrashAsk");
		public static string Trashed => T("Trashed");
		public static string KeyTrash => T("KeyTrash");
		public static string OptConfirmTrash => T("OptConfirmTrash");
		public static string OptTrash => T("OptTrash");
		public static string HintTrash => T("HintTrash");
		public static string ReqFromInv => T("ReqFromInv");
		public static string ReqFromChests => T("ReqFromChests");
		public static string OptModCursor => T("OptModCursor");
		public static string OptCursorSize => T("OptCursorSize");
		public static string CursorSystem => T("CursorSystem");
		public static string TextOk => T("TextOk");
		public static string TextHint => T("TextHint");
		public static string EventRaid => T("EventRaid");
		public static string ChatHint => T("ChatHint");
		public static string OptMenuClick => T("OptMenuClick");
		public static string OptOverrideCm => T("OptOverrideCm");
		public static string OptOverrideCmOn => T("OptOverrideCmOn");
		public static string OptOverrideCmOff => T("OptOverrideCmOff");
		public static string KeyMods => T("KeyMods");
		public static string ModsTitle => T("ModsTitle");
		public static string ModsMenu => T("ModsMenu");
		public static string ModsSearch => T("ModsSearch");
		public static string ModsEmpty => T("ModsEmpty");
		public static string ModsCount => T("ModsCount");
		public static string ModsDefault => T("ModsDefault");
		public static string ModsPress => T("ModsPress");
		public static string ModsNone => T("ModsNone");
		public static string ModsReadOnly => T("ModsReadOnly");
		public static string ModsHint => T("ModsHint");
		public static string SrvLockedTitle => T("SrvLockedTitle");
		public static string SrvLockedBody => T("SrvLockedBody");
		public static string SecCrafting => T("SecCrafting");
		public static string OptFromChests => T("OptFromChests");
		public static string OptChestRange => T("OptChestRange");
		public static string OptBuildFromChests => T("OptBuildFromChests");
		public static string OptBuildRange => T("OptBuildRange");
		public static string OptChestLinks => T("OptChestLinks");
		public static string ChestCraftOn => T("ChestCraftOn");
		public static string ChestCraftOnTip => T("ChestCraftOnTip");
		public static string ChestCraftOff => T("ChestCraftOff");
		public static string ChestCraftOffTip => T("ChestCraftOffTip");
		public static string SecKeys => T("SecKeys");
		public static string KeyQuick => T("KeyQuick");
		public static string KeysAction => T("KeysAction");
		public static string WhyActionOff => T("WhyActionOff");
		public static string WhyTrashOff => T("WhyTrashOff");
		public static string AlienNeedTwo => T("AlienNeedTwo");
		public static string AlienNeedDifferent => T("AlienNeedDifferent");
		public static string AlienNotGems => T("AlienNotGems");
		public static string AlienTier => T("AlienTier");
		public static string MerchGot => T("MerchGot");
		public static string MerchAgain => T("MerchAgain");
		public static string MerchStats => T("MerchStats");
		public static string KeyToggleQuick => T("KeyToggleQuick");
		public static string KeySettings => T("KeySettings");
		public static string KeyLock => T("KeyLock");
		public static string KeySearch => T("KeySearch");
		public static string PressKey => T("PressKey");
		public static string ResetBtn => T("ResetBtn");
		public static string Skills => T("Skills");
		public static string Texts => T("Texts");
		public static string TextsSearch => T("TextsSearch");
		public static string OptCompassRange => T("OptCompassRange");
		public static string OptPingTime => T("OptPingTime");
		public static string OptTipKeys => T("OptTipKeys");
		public static string OptTipCards => T("OptTipCards");
		public static string OptTipIcon => T("OptTipIcon");
		public static string OptTipExtra => T("OptTipExtra");
		public static string OptTipPlates => T("OptTipPlates");
		public static string OptSlotForeign => T("OptSlotForeign");
		public static string SecChat => T("SecChat");
		public static string OptChatLines => T("OptChatLines");
		public static string OptChatCursor => T("OptChatCursor");
		public static string OptTipCardTint => T("OptTipCardTint");
		public static string OptPadHighlight => T("OptPadHighlight");
		public static string OptPadGroupGlow => T("OptPadGroupGlow");
		public static string ElemMod => T("ElemMod");
		public static string ElemVanilla => T("ElemVanilla");
		public static string ElemHidden => T("ElemHidden");
		public static string OptModsScale => T("OptModsScale");
		public static string KeyPing => T("KeyPing");
		public static string Trophies => T("Trophies");
		public static string Achievements => T("Achievements");
		public static string CloseBtn => T("CloseBtn");
		public static string SkillTotal => T("SkillTotal");
		public static string NoTrophies => T("NoTrophies");
		public static string NewPin => T("NewPin");
		public static string SavePin => T("SavePin");
		public static string Cancel => T("Cancel");
		public static string SplitTitle => T("SplitTitle");
		public static string SplitOk => T("SplitOk");
		public static string PinNamePh => T("PinNamePh");
		public static string StationLvl => T("StationLvl");
		public static string TabPvp => T("TabPvp");
		public static string LMB => T("LMB");
		public static string RMB => T("RMB");
		public static string MMB => T("MMB");

		// --- language picker, server rules, status box captions ---
		public static string SecLanguage => T("SecLanguage");
		public static string LangAuto => T("LangAuto");
		public static string LangBy => T("LangBy");
		public static string LangDone => T("LangDone");
		public static string ServerRules => T("ServerRules");
		public static string HostRules => T("HostRules");
		public static string NoModRules => T("NoModRules");
		public static string ServerBlocked => T("ServerBlocked");
		public static string NoModBlocked => T("NoModBlocked");
		public static string OptStatusRight => T("OptStatusRight");
		public static string OptHideMinimap => T("OptHideMinimap");
		public static string OptCompassPins => T("OptCompassPins");
		public static string PinsAll => T("PinsAll");
		public static string PinsMarked => T("PinsMarked");
		public static string PinsNone => T("PinsNone");
		public static string PinCompass => T("PinCompass");
		public static string OptCompassNames => T("OptCompassNames");
		public static string OptCompassChecked => T("OptCompassChecked");
		public static string OptAlertFlash => T("OptAlertFlash");
		public static string OptCenterWindows => T("OptCenterWindows");
		public static string OptWindowGap => T("OptWindowGap");
		public static string OptMapZoom => T("OptMapZoom");
		public static string ZoomSmooth => T("ZoomSmooth");
		public static string ZoomFast => T("ZoomFast");
		public static string ZoomInstant => T("ZoomInstant");
		public static string HintHotkey => T("HintHotkey");
		public static string OptMapZoomIn => T("OptMapZoomIn");

		public static string OtherMod => T("OtherMod");
		public static string Backpack => T("Backpack");
		public static string EmptyBackpack => T("EmptyBackpack");
		public static string Enchanted => T("Enchanted");
		public static string AugmentTitle => T("AugmentTitle");
		public static string AugmentKeep => T("AugmentKeep");
		public static string CompassN => T("CompassN");
		public static string CompassE => T("CompassE");
		public static string CompassS => T("CompassS");
		public static string CompassW => T("CompassW");
		public static string MenuTitle => T("MenuTitle");
		public static string MenuContinue => T("MenuContinue");
		public static string MenuSkip => T("MenuSkip");
		public static string MenuSave => T("MenuSave");
		public static string MenuSettings => T("MenuSettings");

		public static string MenuPlayers => T("MenuPlayers");
		public static string MenuInvite => T("MenuInvite");
		public static string MenuLogout => T("MenuLogout");
		public static string MenuQuit => T("MenuQuit");
		public static string LogoutTitle => T("LogoutTitle");
		public static string LogoutBody => T("LogoutBody");
		public static string QuitTitle => T("QuitTitle");
		public static string QuitBody => T("QuitBody");
		public static string Yes => T("Yes");
		public static string No => T("No");
		public static string ConsoleTitle => T("ConsoleTitle");
		public static string ConsolePlaceholder => T("ConsolePlaceholder");
		public static string ConsoleHint => T("ConsoleHint");
		public static string ConsoleBelow => T("ConsoleBelow");
		public static string CheatDev => T("CheatDev");
		public static string CheatDebug => T("CheatDebug");
		public static string CheatNoCost => T("CheatNoCost");
		public static string CheatFly => T("CheatFly");
		public static string CheatGhost => T("CheatGhost");
		public static string CheatGod => T("CheatGod");
		public static string StatsTitle => T("StatsTitle");
		public static string StatsPerf => T("StatsPerf");
		public static string StatsFps => T("StatsFps");
		public static string StatsFrame => T("StatsFrame");
		public static string StatsNet => T("StatsNet");
		public static string StatsPing => T("StatsPing");
		public static string StatsQuality => T("StatsQuality");
		public static string StatsSent => T("StatsSent");
		public static string StatsRecv => T("StatsRecv");
		public static string StatsPeers => T("StatsPeers");
		public static string StatsConnections => T("StatsConnections");
		public static string StatsQueue => T("StatsQueue");
		public static string StatsObjects => T("StatsObjects");
		public static string StatsZdo => T("StatsZdo");
		public static string StatsPool => T("StatsPool");
		public static string StatsZdoSent => T("StatsZdoSent");
		public static string StatsZdoRecv => T("StatsZdoRecv");
		public static string StatsInstances => T("StatsInstances");
		public static string StatsModifiers => T("StatsModifiers");
		public static string StatsPlayers => T("StatsPlayers");
		public static string StatsPort => T("StatsPort");
		public static string StatsDefault => T("StatsDefault");
		public static string StatsHint => T("StatsHint");
		public static string JoinCode => T("JoinCode");
		public static string JoinCopy => T("JoinCopy");
		public static string JoinToastHint => T("JoinToastHint");
		public static string PlayerHost => T("PlayerHost");
		public static string PlayerYou => T("PlayerYou");
		public static string PlayerKick => T("PlayerKick");
		public static string PlayerMute => T("PlayerMute");
		public static string PlayerUnmute => T("PlayerUnmute");
		public static string PlayerReport => T("PlayerReport");
		public static string PlayerBlock => T("PlayerBlock");
		public static string PlayerUnblock => T("PlayerUnblock");
		public static string Back => T("Back");
		public static string UnsavedTitle => T("UnsavedTitle");
		public static string UnsavedBody => T("UnsavedBody");
		public static string UnsavedSave => T("UnsavedSave");
		public static string UnsavedDiscard => T("UnsavedDiscard");
		public static string UnsavedKeep => T("UnsavedKeep");
		public static string OptBuildHighlight => T("OptBuildHighlight");
		public static string KeysWallet => T("KeysWallet");
		public static string OptStatusSplit => T("OptStatusSplit");
		public static string OptStatusTimers => T("OptStatusTimers");
		public static string OptStatusIcons => T("OptStatusIcons");
		public static string OptStatusIconSize => T("OptStatusIconSize");
		public static string OptStatusIconDir => T("OptStatusIconDir");
		public static string DirColumn => T("DirColumn");
		public static string DirRow => T("DirRow");
		public static string TimersMixed => T("TimersMixed");
		public static string TimersTop => T("TimersTop");
		public static string TimersBottom => T("TimersBottom");
		public static string VesEnchant => T("VesEnchant");
		public static string VesEnchantTip => T("VesEnchantTip");
		public static string OptOverrideVesCells => T("OptOverrideVesCells");
		public static string OptOverrideVesCellsOn => T("OptOverrideVesCellsOn");
		public static string OptOverrideVesCellsOff => T("OptOverrideVesCellsOff");
		public static string VesNext => T("VesNext");
		public static string VesScroll => T("VesScroll");
		public static string VesBlessed => T("VesBlessed");
		public static string VesChance => T("VesChance");
		public static string VesCancel => T("VesCancel");
		public static string VesDone => T("VesDone");
		public static string VesMax => T("VesMax");
		public static string VesMaxShort => T("VesMaxShort");
		public static string VesInfo => T("VesInfo");
		public static string VesEmpty => T("VesEmpty");
		public static string VesPick => T("VesPick");
		public static string VesCannot => T("VesCannot");
		public static string VesStart => T("VesStart");
		public static string VesOnFail => T("VesOnFail");
		public static string VesGuide => T("VesGuide");
		public static string VesGuideSearch => T("VesGuideSearch");
		public static string VesGuideEmpty => T("VesGuideEmpty");
		public static string VesMore => T("VesMore");
		public static string VesLess => T("VesLess");
		public static string VesNoteLevel => T("VesNoteLevel");
		public static string VesNoteBroke => T("VesNoteBroke");
		public static string VesAnnUp => T("VesAnnUp");
		public static string VesAnnDown => T("VesAnnDown");
		public static string VesAnnBroke => T("VesAnnBroke");
		public static string OptOverrideVesGuide => T("OptOverrideVesGuide");
		public static string OptOverrideVesGuideOn => T("OptOverrideVesGuideOn");
		public static string OptOverrideVesGuideOff => T("OptOverrideVesGuideOff");
		public static string OptOverrideVesNotices => T("OptOverrideVesNotices");
		public static string OptOverrideVesNoticesOn => T("OptOverrideVesNoticesOn");
		public static string OptOverrideVesNoticesOff => T("OptOverrideVesNoticesOff");
		public static string OptVesFlash => T("OptVesFlash");
		public static string OptVesFlashOn => T("OptVesFlashOn");
		public static string OptVesFlashOff => T("OptVesFlashOff");
		public static string OptOverrideVesWindow => T("OptOverrideVesWindow");
		public static string OptOverrideVesWindowOn => T("OptOverrideVesWindowOn");
		public static string OptOverrideVesWindowOff => T("OptOverrideVesWindowOff");
		public static string HvHoney => T("HvHoney");
		public static string HvFull => T("HvFull");
		public static string VesCombine => T("VesCombine");
		public static string VesOpen => T("VesOpen");
		public static string OptSlotLabels => T("OptSlotLabels");
		public static string OptEquipment => T("OptEquipment");
		public static string EquipHide => T("EquipHide");
		public static string EquipShow => T("EquipShow");
		public static string EquipToggleTip => T("EquipToggleTip");
		public static string OptHideEmpty => T("OptHideEmpty");
		public static string TabUnlocks => T("TabUnlocks");
		public static string Unlocks => T("Unlocks");
		public static string UnlockCount => T("UnlockCount");
		public static string UnlockAll => T("UnlockAll");
		public static string UnlockRecipes => T("UnlockRecipes");
		public static string UnlockPieces => T("UnlockPieces");
		public static string UnlockMaterials => T("UnlockMaterials");
		public static string UnlockSearch => T("UnlockSearch");
		public static string UnlockColWhat => T("UnlockColWhat");
		public static string UnlockColFrom => T("UnlockColFrom");
		public static string UnlockColStation => T("UnlockColStation");
		public static string UnlockColTime => T("UnlockColTime");
		public static string UnlockDay => T("UnlockDay");
		public static string UnlockNew => T("UnlockNew");
		public static string UnlockKindRecipe => T("UnlockKindRecipe");
		public static string UnlockKindPiece => T("UnlockKindPiece");
		public static string UnlockKindMaterial => T("UnlockKindMaterial");
		public static string UnlockKindTrophy => T("UnlockKindTrophy");
		public static string UnlockKindItem => T("UnlockKindItem");
		public static string UnlockNear => T("UnlockNear");
		public static string UnlockNoStation => T("UnlockNoStation");
		public static string UnlockNeed => T("UnlockNeed");
		public static string UnlockShowCraft => T("UnlockShowCraft");
		public static string UnlockGroupRecipes => T("UnlockGroupRecipes");
		public static string UnlockGroupPieces => T("UnlockGroupPieces");
		public static string UnlockGroupMaterials => T("UnlockGroupMaterials");
		public static string UnlockLegend => T("UnlockLegend");
		public static string UnlockClear => T("UnlockClear");
		public static string UnlockClearSure => T("UnlockClearSure");
		public static string UnlockEmpty => T("UnlockEmpty");
		public static string UnlockEmptyHint => T("UnlockEmptyHint");
		public static string UnlockNoMatch => T("UnlockNoMatch");
		public static string OptOverridePovChests => T("OptOverridePovChests");
		public static string OptOverridePovChestsOn => T("OptOverridePovChestsOn");
		public static string OptOverridePovChestsOff => T("OptOverridePovChestsOff");

		public static string OptOverridePovRarity => T("OptOverridePovRarity");

		public static string OptOverrideEpicTable => T("OptOverrideEpicTable");
		public static string OptOverrideEpicTableOn => T("OptOverrideEpicTableOn");
		public static string OptOverrideEpicTableOff => T("OptOverrideEpicTableOff");
		public static string OptOverrideEpicMerchant => T("OptOverrideEpicMerchant");
		public static string OptOverrideEpicMerchantOn => T("OptOverrideEpicMerchantOn");
		public static string OptOverrideEpicMerchantOff => T("OptOverrideEpicMerchantOff");
		public static string OptOverridePovRarityOn => T("OptOverridePovRarityOn");
		public static string OptOverridePovRarityOff => T("OptOverridePovRarityOff");
		public static string PovRadius => T("PovRadius");
		public static string PovRadiusTip => T("PovRadiusTip");
		public static string PovNoEffect => T("PovNoEffect");
		public static string PovSkillsFrozen => T("PovSkillsFrozen");
		public static string TabAddons => T("TabAddons");
		public static string AddonsIntro => T("AddonsIntro");
		public static string AddonMissing => T("AddonMissing");
		public static string AddonRadarDesc => T("AddonRadarDesc");
		public static string AddonRecycleDesc => T("AddonRecycleDesc");
		public static string AddonOn => T("AddonOn");
		public static string AddonThirdParty => T("AddonThirdParty");
		public static string OptMapPinScale => T("OptMapPinScale");
		public static string MapPinsSize => T("MapPinsSize");
		public static string SrvAction => T("SrvAction");
		public static string SrvKeys => T("SrvKeys");
		public static string SrvWallet => T("SrvWallet");
		public static string SrvRadar => T("SrvRadar");
		public static string SrvAllowed => T("SrvAllowed");
		public static string SrvRadarMinimap => T("SrvRadarMinimap");
		public static string SrvRadarNoMonsters => T("SrvRadarNoMonsters");
		public static string ModsIntro => T("ModsIntro");
		public static string ModsInstalled => T("ModsInstalled");
		public static string ModsMissing => T("ModsMissing");
		public static string ModsMissingNote => T("ModsMissingNote");
		public static string ModDescCm => T("ModDescCm");
		public static string ModDescEpi => T("ModDescEpi");
		public static string ModDescEaqs => T("ModDescEaqs");
		public static string ModDescBackpacks => T("ModDescBackpacks");
		public static string ModDescArchery => T("ModDescArchery");
		public static string ModDescEpicLoot => T("ModDescEpicLoot");
		public static string ModDescJewels => T("ModDescJewels");
		public static string ModDescVes => T("ModDescVes");
		public static string ModDescPov => T("ModDescPov");
		public static string ModDescRuneforging => T("ModDescRuneforging");
		public static string GroupCanSocket => T("GroupCanSocket");
		public static string GroupNoSocket => T("GroupNoSocket");
		public static string SocketsLabel => T("SocketsLabel");
		public static string RequiresSocket => T("RequiresSocket");
		public static string SocketsFull => T("SocketsFull");

		// --- progress statistics ---
		public static string StatGroupEnemies => T("StatGroupEnemies");
		public static string StatGroupPickups => T("StatGroupPickups");
		public static string StatGroupCrafted => T("StatGroupCrafted");
		public static string StatGroupPickables => T("StatGroupPickables");
		public static string StatGroupWorlds => T("StatGroupWorlds");
		public static string StatUnitM => T("StatUnitM");
		public static string StatHint => T("StatHint");
		public static string StatProgress => T("StatProgress");
		public static string StatLast1h => T("StatLast1h");
		public static string StatLast24h => T("StatLast24h");
		public static string StatLast7d => T("StatLast7d");
		public static string StatSinceFirst => T("StatSinceFirst");
		public static string StatNoHistory => T("StatNoHistory");
		public static string StatNow => T("StatNow");
		public static string StatRecords => T("StatRecords");
		public static string StatUnitKm => T("StatUnitKm");
		public static string StatUnitH => T("StatUnitH");
		public static string StatUnitMin => T("StatUnitMin");

		/// <summary>A group or stat name by its key.</summary>
		public static string StatGroup(string key)
		{
			return T(key);
		}

		/// <summary>
		///     The game's stat names are CamelCase keys (PlayerAttackCount) - the readable name
		///     comes from the translation like every other string; the camel case is only the
		///     fallback for a key the language files do not name.
		/// </summary>
		public static string StatName(PlayerStatType stat)
		{
			var key = stat.ToString();
			var t = T("Stat." + key);
			// T returns the key itself on a miss; matching the length of "Stat." plus the name and
			// the prefix detects that, then the CamelCase name is spaced out instead.
			return t.Length == key.Length + 5 && t.StartsWith("Stat.", System.StringComparison.Ordinal)
				? Utils.CamelCaseToSpaces(key)
				: t;
		}

		public static string ModDescMagic => T("ModDescMagic");
		public static string ModDescPassivePowers => T("ModDescPassivePowers");
		public static string OptOverrideMagicInspiration => T("OptOverrideMagicInspiration");
		public static string OptOverrideMagicInspirationOn => T("OptOverrideMagicInspirationOn");
		public static string OptOverrideMagicInspirationOff => T("OptOverrideMagicInspirationOff");
		public static string TabImprove => T("TabImprove");
		public static string GroupCanImprove => T("GroupCanImprove");
		public static string GroupNoImprove => T("GroupNoImprove");
		public static string ImproveBtn => T("ImproveBtn");
		public static string ImprovingNow => T("ImprovingNow");
		public static string RequiresImprove => T("RequiresImprove");
		public static string ModDescArtisan => T("ModDescArtisan");
		public static string ModDescRunicCrafting => T("ModDescRunicCrafting");
		public static string ModDescRunicStorage => T("ModDescRunicStorage");
		public static string ModDescQss => T("ModDescQss");
		public static string ModDescAutoStore => T("ModDescAutoStore");
		public static string ModDescMuc => T("ModDescMuc");
		public static string ModDescInputTweaks => T("ModDescInputTweaks");
		public static string ModDescPlantEasily => T("ModDescPlantEasily");
		public static string ModDescPlantTimers => T("ModDescPlantTimers");
		public static string ModDescRepair => T("ModDescRepair");
		public static string ModDescMoreUpgrades => T("ModDescMoreUpgrades");
		public static string ModDescBiomeLords => T("ModDescBiomeLords");
		public static string ModDescElite => T("ModDescElite");
		public static string ModDescHorse => T("ModDescHorse");
		public static string ModDescLongship => T("ModDescLongship");
		public static string OptHealthCapacity => T("OptHealthCapacity");
		public static string TabRecycle => T("TabRecycle");
		public static string RecycleWhole => T("RecycleWhole");
		public static string RecycleBtn => T("RecycleBtn");
		public static string RecycleDown => T("RecycleDown");
		public static string RecyclingNow => T("RecyclingNow");
		public static string ModDescRecycle => T("ModDescRecycle");
		public static string RecycleConfirm => T("RecycleConfirm");
		public static string RecycleAsk => T("RecycleAsk");
		public static string GroupCanRecycle => T("GroupCanRecycle");
		public static string GroupNoRecycle => T("GroupNoRecycle");
		public static string RecycleGives => T("RecycleGives");
		public static string OptRecycleShare => T("OptRecycleShare");
		public static string OptRecycleWorn => T("OptRecycleWorn");
		public static string OptRecycleWornOn => T("OptRecycleWornOn");
		public static string OptRecycleWornOff => T("OptRecycleWornOff");
		public static string WhyPovChests => T("WhyPovChests");
		public static string WhyPovPickup => T("WhyPovPickup");
		public static string WhyPovStack => T("WhyPovStack");
		public static string WhyPovSort => T("WhyPovSort");
		public static string OptPovSortTalent => T("OptPovSortTalent");
		public static string OptPovSortTalentOn => T("OptPovSortTalentOn");
		public static string OptPovSortTalentOff => T("OptPovSortTalentOff");

		public static string OptPovProgression => T("OptPovProgression");
		public static string OptPovProgressionOn => T("OptPovProgressionOn");
		public static string OptPovProgressionOff => T("OptPovProgressionOff");
		public static string BuildGuardNotice => T("BuildGuardNotice");
		public static string WhyPovChestsOwner => T("WhyPovChestsOwner");
		public static string WhyRunicChestsOwner => T("WhyRunicChestsOwner");
		public static string WhyCraftyChestsOwner => T("WhyCraftyChestsOwner");
		public static string ModDescCraftyBoxes => T("ModDescCraftyBoxes");
		public static string OptCoinWeight => T("OptCoinWeight");
		public static string CoinVanilla => T("CoinVanilla");
		public static string OptBossHealth => T("OptBossHealth");
		public static string BossHpHidden => T("BossHpHidden");
		public static string BossHpValues => T("BossHpValues");
		public static string BossHpPercent => T("BossHpPercent");
		public static string TabServer => T("TabServer");
		public static string SrvTabIntro => T("SrvTabIntro");
		public static string SecSrvRules => T("SecSrvRules");
		public static string SecSrvRadar => T("SecSrvRadar");
		public static string SrvOptEnforce => T("SrvOptEnforce");
		public static string SrvOptSlots => T("SrvOptSlots");
		public static string SrvOptCraft => T("SrvOptCraft");
		public static string SrvOptCraftRange => T("SrvOptCraftRange");
		public static string SrvOptBuild => T("SrvOptBuild");
		public static string SrvOptBuildRange => T("SrvOptBuildRange");
		public static string SrvOptStack => T("SrvOptStack");
		public static string SrvOptStackRange => T("SrvOptStackRange");
		public static string SrvOptRecipes => T("SrvOptRecipes");
		public static string SrvOptArea => T("SrvOptArea");
		public static string SrvOptAreaRange => T("SrvOptAreaRange");
		public static string SrvOptQuick => T("SrvOptQuick");
		public static string SrvOptAction => T("SrvOptAction");
		public static string SrvOptKeys => T("SrvOptKeys");
		public static string SrvOptWallet => T("SrvOptWallet");
		public static string SrvOptCoinWeight => T("SrvOptCoinWeight");
		public static string SrvCoinWeight => T("SrvCoinWeight");
		public static string SrvOptRadar => T("SrvOptRadar");
		public static string SrvRadarOn => T("SrvRadarOn");
		public static string SrvRadarMap => T("SrvRadarMap");
		public static string SrvRadarOff => T("SrvRadarOff");
		public static string SrvOptRadarRange => T("SrvOptRadarRange");
		public static string SrvOptRadarMonsters => T("SrvOptRadarMonsters");
		public static string HvSmeltNow => T("HvSmeltNow");
		public static string HvSmeltAll => T("HvSmeltAll");
		public static string PadSorted => T("PadSorted");
		public static string HintPadDrop => T("HintPadDrop");
		public static string HintPadSort => T("HintPadSort");
		public static string HintPadPutAll => T("HintPadPutAll");
		public static string HintPadTakeAll => T("HintPadTakeAll");
		public static string HintPadRecipe => T("HintPadRecipe");
		public static string HintPadCategory => T("HintPadCategory");
		public static string HintPadTab => T("HintPadTab");
		public static string HintPadShowAll => T("HintPadShowAll");
		public static string HintPadPanels => T("HintPadPanels");
		public static string OptRadialSlots => T("OptRadialSlots");
		public static string OptBackpackClick => T("OptBackpackClick");
		public static string BackpackClickMove => T("BackpackClickMove");
		public static string BackpackClickDrop => T("BackpackClickDrop");
		public static string OptEnemyHealth => T("OptEnemyHealth");
		public static string MapNamesSize => T("MapNamesSize");
		public static string OptMapNameScale => T("OptMapNameScale");
		public static string OptMapPinStyle => T("OptMapPinStyle");
		public static string PinStyleIcon => T("PinStyleIcon");
		public static string PinStylePlate => T("PinStylePlate");
		public static string OptMapClusters => T("OptMapClusters");
		public static string ClusterTitle(int n)
		{
			// ClusterTitle's text holds the count in {0}.
			return string.Format(T("ClusterTitle"), n);
		}

		public static string ClusterOpen => T("ClusterOpen");

		public static string PinColorName(int i)
		{
			return T("PinColor" + i);
		}

		public static string ShipThrust => T("ShipThrust");
		public static string ShipWind => T("ShipWind");
		public static string HintZoom => T("HintZoom");
		public static string TipPickAmmo => T("TipPickAmmo");
		public static string ModDescBbh => T("ModDescBbh");
		public static string ClusterHint => T("ClusterHint");
		public static string Biome(int i)
		{
			// The index must be 0-8, the last being the catch-all "BiomeOther" key.
			return T(BiomeKeys[i]);
		}

		private static readonly string[] BiomeKeys =
			{ "BiomeMeadows", "BiomeBlackForest", "BiomeSwamp", "BiomeMountain", "BiomePlains", "BiomeMistlands", "BiomeAshlands", "BiomeDeepNorth", "BiomeOther" };

		public static string OptMapCoords => T("OptMapCoords");

		public static string OptShiftSelect => T("OptShiftSelect");
		public static string OptCellNumbers => T("OptCellNumbers");
		public static string OptDebugLog => T("OptDebugLog");
		public static string OptMapShips => T("OptMapShips");
		public static string OptMapCarts => T("OptMapCarts");
		public static string OptMapPortals => T("OptMapPortals");
		public static string PinCart => T("PinCart");
		public static string TrashConfirmMany => T("TrashConfirmMany");
		public static string TrashedMany => T("TrashedMany");
		public static string TrashMore => T("TrashMore");

		public static string OptEnemyNames => T("OptEnemyNames");
		public static string OptEnemyNameScale => T("OptEnemyNameScale");

		public static string OptEnemyNameBack => T("OptEnemyNameBack");
		public static string OptEnemyNameDecor => T("OptEnemyNameDecor");
		public static string PinHide => T("PinHide");
		public static string PinUnhide => T("PinUnhide");
		public static string ChipHiddenMarks => T("ChipHiddenMarks");
		public static string SmelterDrag => T("SmelterDrag");
		public static string TargetTree => T("TargetTree");
		public static string TargetLog => T("TargetLog");
		public static string TargetRock => T("TargetRock");
		public static string TargetHpLine => T("TargetHpLine");
		public static string SetGroupUi => T("SetGroupUi");
		public static string SetGroupMods => T("SetGroupMods");
		public static string SetSearch => T("SetSearch");
		public static string SetNoResults => T("SetNoResults");
		public static string SetNoResultsHint => T("SetNoResultsHint");
		public static string SecHudSlots => T("SecHudSlots");
		public static string SecHudStatus => T("SecHudStatus");
		public static string SecHudPanels => T("SecHudPanels");
		public static string SecHudEnemies => T("SecHudEnemies");
		public static string SecInvSlots => T("SecInvSlots");
		public static string SecInvTrash => T("SecInvTrash");
		public static string SecInvLook => T("SecInvLook");
		public static string SecInvPickup => T("SecInvPickup");
		public static string SecInvPad => T("SecInvPad");
		public static string SecMapPins => T("SecMapPins");
		public static string SecMapCoords => T("SecMapCoords");
		public static string OptMaxStars => T("OptMaxStars");
		public static string OptHealthInside => T("OptHealthInside");
		public static string OptEnemyCompact => T("OptEnemyCompact");
		public static string SmelterRules => T("SmelterRules");
		public static string SmelterRulesHint => T("SmelterRulesHint");
		public static string SmelterEject => T("SmelterEject");
		public static string SmelterEjectHint => T("SmelterEjectHint");
		public static string SmelterEjected => T("SmelterEjected");
		public static string SmelterRuleOff => T("SmelterRuleOff");
		public static string SmelterRuleKeep => T("SmelterRuleKeep");
		public static string SmelterRuleCap => T("SmelterRuleCap");
		public static string SmelterRuleStop => T("SmelterRuleStop");
		public static string SmelterRuleFuelKeep => T("SmelterRuleFuelKeep");
		public static string SmelterRuleFuelCap => T("SmelterRuleFuelCap");
		public static string SecHudBosses => T("SecHudBosses");
		public static string OptStarAlign => T("OptStarAlign");
		public static string AlignLeft => T("AlignLeft");
		public static string AlignCenter => T("AlignCenter");
		public static string AlignRight => T("AlignRight");
		public static string HiddenGone => T("HiddenGone");
		public static string HiddenHint => T("HiddenHint");
		public static string ChipListHint => T("ChipListHint");
		public static string TargetBush => T("TargetBush");
		public static string TargetStump => T("TargetStump");
		public static string SecMapOre => T("SecMapOre");
		public static string OptOreDetect => T("OptOreDetect");
		public static string OptOreRadius => T("OptOreRadius");
		public static string OptOrePin => T("OptOrePin");
		public static string OptOrePing => T("OptOrePing");
		public static string OptOreUpdate => T("OptOreUpdate");
		public static string OptOreThreshold => T("OptOreThreshold");
		public static string OreFound => T("OreFound");
		public static string FoodSortOff => T("FoodSortOff");
		public static string FoodSortDesc => T("FoodSortDesc");
		public static string FoodSortAsc => T("FoodSortAsc");
		public static string MenuOwnSettings => T("MenuOwnSettings");
		public static string AmmoMead => T("AmmoMead");
		public static string OreOther => T("OreOther");
		public static string ChipOre => T("ChipOre");
		public static string ChipChests => T("ChipChests");
		public static string PovMonolith => T("PovMonolith");
		public static string OptPlayerPvp => T("OptPlayerPvp");
		public static string OptPlayerBars => T("OptPlayerBars");
		public static string ChipDanger => T("ChipDanger");
		public static string OptTimerStyle => T("OptTimerStyle");
		public static string TimerBoth => T("TimerBoth");
		public static string TimerTime => T("TimerTime");
		public static string TimerPct => T("TimerPct");
		public static string TimerPctFirst => T("TimerPctFirst");
		public static string SecSrvInfo => T("SecSrvInfo");
		public static string SrvOptOre => T("SrvOptOre");
		public static string SrvOptOreRange => T("SrvOptOreRange");
		public static string SrvOptSmelterAuto => T("SrvOptSmelterAuto");
		public static string SrvOptLiveMarks => T("SrvOptLiveMarks");
		public static string SrvOptCoords => T("SrvOptCoords");
		public static string SrvOptHealthNumbers => T("SrvOptHealthNumbers");
		public static string SrvOre => T("SrvOre");
		public static string SrvSmelterAuto => T("SrvSmelterAuto");
		public static string SrvLiveMarks => T("SrvLiveMarks");
		public static string SrvCoords => T("SrvCoords");
		public static string SrvHealthNumbers => T("SrvHealthNumbers");
		public static string SrvChestPreview => T("SrvChestPreview");
		public static string SrvHoverTimers => T("SrvHoverTimers");
		public static string SrvOptChestPreview => T("SrvOptChestPreview");
		public static string SrvOptHoverTimers => T("SrvOptHoverTimers");
		public static string SrvOptCompass => T("SrvOptCompass");
		public static string SrvOptClock => T("SrvOptClock");
		public static string SecSrvRecycle => T("SecSrvRecycle");
		public static string SrvOptRecycle => T("SrvOptRecycle");
		public static string SrvOptRecycleRate => T("SrvOptRecycleRate");
		public static string SrvOptRecycleOwn => T("SrvOptRecycleOwn");
		public static string SrvOptRecycleUnknown => T("SrvOptRecycleUnknown");
		public static string NewBadge => T("NewBadge");
		public static string WhyCompact => T("WhyCompact");
		public static string QtyMax => T("QtyMax");
		public static string SortStatus => T("SortStatus");
		public static string SortBiome => T("SortBiome");
		public static string OptMinimapShape => T("OptMinimapShape");
		public static string ShapeRound => T("ShapeRound");
		public static string ShapeSquare => T("ShapeSquare");
		public static string OptMinimapAnim => T("OptMinimapAnim");
		public static string OptRarityLook => T("OptRarityLook");
		public static string RarityGradient => T("RarityGradient");
		public static string RarityOutline => T("RarityOutline");
		public static string OptHideRarityNames => T("OptHideRarityNames");
		public static string AnimIris => T("AnimIris");
		public static string AnimFade => T("AnimFade");

		public static string SecMinimap => T("SecMinimap");

		public static string OptStaminaCapacity => T("OptStaminaCapacity");

		public static string OptEitrCapacity => T("OptEitrCapacity");
		public static string CraftNoRoom => T("CraftNoRoom");

		public static string GroupPinned => T("GroupPinned");

		public static string Pin => T("Pin");
		public static string Unpin => T("Unpin");

		public static string PinTip => T("PinTip");

		public static string OptMapPortalLinks => T("OptMapPortalLinks");

		public static string OptMapPortalLinkTime => T("OptMapPortalLinkTime");

		// --- crafting table lookup ---
		public static string TableName => T("TableName");
		public static string TableItems => T("TableItems");
		public static string TableResult => T("TableResult");
		public static string TableEffects => T("TableEffects");
		public static string TableRunes => T("TableRunes");
		public static string TableFeatures => T("TableFeatures");
		public static string TableSort => T("TableSort");
		public static string TableEmpty => T("TableEmpty");
		public static string TableSelected => T("TableSelected");
		public static string KeysSortInv => T("KeysSortInv");
		public static string KeysSortChest => T("KeysSortChest");

		public static string OptPovTasks => T("OptPovTasks");

		public static string OptRealClock => T("OptRealClock");
		public static string OptWindRelative => T("OptWindRelative");
		public static string OptMinimapCone => T("OptMinimapCone");
		public static string OptMapCone => T("OptMapCone");
		public static string OptMarkerByView => T("OptMarkerByView");
		public static string ClockOff => T("ClockOff");
		public static string Clock24 => T("Clock24");
		public static string Clock12 => T("Clock12");

		public static string OptPovTasksSide => T("OptPovTasksSide");

		public static string PovTasksLeft => T("PovTasksLeft");

		public static string PovTasksRight => T("PovTasksRight");

		public static string OptPovTasksOn => T("OptPovTasksOn");

		public static string OptPovTasksOff => T("OptPovTasksOff");

		public static string ModDescSls => T("ModDescSls");

		public static string OptSlsStars => T("OptSlsStars");

		public static string OptSlsStarsMod => T("OptSlsStarsMod");

		public static string OptSlsStarsTheirs => T("OptSlsStarsTheirs");

		public static string ModDescSr => T("ModDescSr");

		public static string SrPoints => T("SrPoints");

		// --- debug options ---
		public static string TabDebug => T("TabDebug");

		public static string OptSelectGather => T("OptSelectGather");

		public static string OptNoCostStations => T("OptNoCostStations");

		public static string TableLockedHint => T("TableLockedHint");

		public static string TableLocked => T("TableLocked");

		public static string TableUnlocked => T("TableUnlocked");

		public static string OptSrWindow => T("OptSrWindow");

		public static string OptSrWindowOn => T("OptSrWindowOn");

		public static string OptSrWindowOff => T("OptSrWindowOff");

		// --- hud layout editor ---
		public static string SecHudLayout => T("SecHudLayout");

		public static string OptHudEdit => T("OptHudEdit");

		public static string HudEditBtn => T("HudEditBtn");

		public static string HudEditTitle => T("HudEditTitle");

		public static string HudEditHint => T("HudEditHint");

		public static string HudSecLack => T("HudSecLack");

		public static string HudLackShake => T("HudLackShake");

		public static string HudLackFlash => T("HudLackFlash");

		public static string HudLackNone => T("HudLackNone");

		public static string HudGrowRight => T("HudGrowRight");

		public static string HudGrowLeft => T("HudGrowLeft");

		public static string HudGrowUp => T("HudGrowUp");

		public static string HudGrowDown => T("HudGrowDown");

		public static string HudSecFill => T("HudSecFill");

		public static string HudDirRight => T("HudDirRight");

		public static string HudDirLeft => T("HudDirLeft");

		public static string HudDirUp => T("HudDirUp");

		public static string HudDirDown => T("HudDirDown");

		public static string HudEdDemo => T("HudEdDemo");

		public static string HudEdDemoMsg => T("HudEdDemoMsg");

		public static string OptHotbarNumbers => T("OptHotbarNumbers");

		public static string HudEdTypeValue => T("HudEdTypeValue");

		public static string HudThickness => T("HudThickness");

		public static string HudEdGrid => T("HudEdGrid");

		public static string HudEdGridTip => T("HudEdGridTip");

		public static string HudEdPreview => T("HudEdPreview");

		public static string HudEdPreviewTip => T("HudEdPreviewTip");

		public static string HudEdOthers => T("HudEdOthers");

		public static string HudEdOthersTip => T("HudEdOthersTip");

		public static string HudEdCloseTip => T("HudEdCloseTip");

		// --- hud editor in-game + per-group options ---
		public static string HudEditDone => T("HudEditDone");

		public static string HudEditShow => T("HudEditShow");

		public static string HudEditShape => T("HudEditShape");

		public static string HudEditAnim => T("HudEditAnim");

		public static string HudEditAfter => T("HudEditAfter");

		public static string HudAnimIris => T("HudAnimIris");

		public static string HudAnimFade => T("HudAnimFade");

		public static string HudAnimSlide => T("HudAnimSlide");

		public static string AnimSlide => T("AnimSlide");

		public static string HudEditAfk => T("HudEditAfk");


		public static string HudIdleMove => T("HudIdleMove");

		public static string HudIdleStable => T("HudIdleStable");

		public static string HudTabLook => T("HudTabLook");

		public static string HudTabContent => T("HudTabContent");

		public static string HudTabBehavior => T("HudTabBehavior");

		public static string HudTabAttach => T("HudTabAttach");

		public static string HudEditText => T("HudEditText");

		public static string HudEditAlign => T("HudEditAlign");

		public static string HudAlignSides => T("HudAlignSides");

		public static string HudAlignCenter => T("HudAlignCenter");

		public static string HudInfoWind => T("HudInfoWind");

		public static string HudInfoWindIcon => T("HudInfoWindIcon");

		public static string HudInfoCaption => T("HudInfoCaption");

		public static string HudInfoBars => T("HudInfoBars");

		public static string HudInfoDay => T("HudInfoDay");

		public static string HudInfoGameTime => T("HudInfoGameTime");

		public static string HudInfoDayIcon => T("HudInfoDayIcon");

		public static string HudInfoReal => T("HudInfoReal");

		public static string HudInfoDate => T("HudInfoDate");

		public static string HudInfoClock => T("HudInfoClock");

		public static string HudInfoRealIcon => T("HudInfoRealIcon");

		public static string HudEditCoords => T("HudEditCoords");

		public static string HudEditAttach => T("HudEditAttach");

		public static string HudAttachNone => T("HudAttachNone");

		public static string HudAttachHelm => T("HudAttachHelm");

		public static string OptCraftQueue => T("OptCraftQueue");

		public static string QueueEmpty => T("QueueEmpty");
		public static string OptCraftView => T("OptCraftView");
		public static string CraftViewList => T("CraftViewList");
		public static string CraftViewGrid => T("CraftViewGrid");
		public static string CraftViewListTip => T("CraftViewListTip");
		public static string CraftViewGridTip => T("CraftViewGridTip");
		public static string HudSecShow => T("HudSecShow");

		public static string HudSecAuto => T("HudSecAuto");

		public static string HudSecText => T("HudSecText");

		public static string HudSecInfo => T("HudSecInfo");

		public static string HudSecDay => T("HudSecDay");

		public static string HudCapacity => T("HudCapacity");

		public static string HudIdleFull => T("HudIdleFull");

		public static string HudIdleBar => T("HudIdleBar");

		public static string HudIdleEmpty => T("HudIdleEmpty");

		public static string HudEditStyle => T("HudEditStyle");

		public static string HudStyleBar => T("HudStyleBar");

		public static string HudStyleRing => T("HudStyleRing");

		public static string HudIdleFood => T("HudIdleFood");

		public static string HudIdleReady => T("HudIdleReady");

		public static string HudIdleNoEffects => T("HudIdleNoEffects");

		public static string HudNeedsMod => T("HudNeedsMod");

		public static string HudSecLook => T("HudSecLook");

		public static string HudEditOpacity => T("HudEditOpacity");

		public static string HudIdleNothing => T("HudIdleNothing");

		public static string HudAttachSide => T("HudAttachSide");

		public static string HudSideFree => T("HudSideFree");
		public static string HudSideRight => T("HudSideRight");
		public static string HudSideLeft => T("HudSideLeft");
		public static string HudSideBelow => T("HudSideBelow");
		public static string HudSideAbove => T("HudSideAbove");
		public static string HudAttachAlign => T("HudAttachAlign");
		public static string HudAlignStart => T("HudAlignStart");
		public static string HudAlignEnd => T("HudAlignEnd");
		public static string HudAttachGap => T("HudAttachGap");

		public static string HudEditBackground => T("HudEditBackground");

		public static string HudShapeRounded => T("HudShapeRounded");

		public static string HudShapeCircle => T("HudShapeCircle");

		public static string HudShapeSharp => T("HudShapeSharp");

		public static string HudXhDefault => T("HudXhDefault");
		public static string HudXhDot => T("HudXhDot");
		public static string HudXhCross => T("HudXhCross");
		public static string HudXhRing => T("HudXhRing");
		public static string HudXhBrackets => T("HudXhBrackets");

		public static string HudInfoCard => T("HudInfoCard");

		public static string HudInfoStrip => T("HudInfoStrip");

		public static string ShapeSoft => T("ShapeSoft");

		public static string ShapeSharp => T("ShapeSharp");

		public static string HudAnimScale => T("HudAnimScale");

		public static string HudAnimDrift => T("HudAnimDrift");

		public static string HudSecColors => T("HudSecColors");

		public static string HudEditTint => T("HudEditTint");

		public static string HudEditAccent => T("HudEditAccent");

		public static string HudCompassPill => T("HudCompassPill");

		public static string HudCompassFloat => T("HudCompassFloat");
		public static string HudCompassLine => T("HudCompassLine");
		public static string HudCompassLetters => T("HudCompassLetters");
		public static string HudBossOrnate => T("HudBossOrnate");

		public static string HudBossClean => T("HudBossClean");

		public static string HudBossSlim => T("HudBossSlim");

		public static string HudBuildClassic => T("HudBuildClassic");

		public static string HudBuildGlass => T("HudBuildGlass");

		public static string HudKeysCaps => T("HudKeysCaps");

		public static string HudKeysPlain => T("HudKeysPlain");

		public static string HudNotePill => T("HudNotePill");

		public static string HudNoteCard => T("HudNoteCard");

		public static string HudNoteClean => T("HudNoteClean");

		public static string HudStatusCard => T("HudStatusCard");

		public static string HudStatusCompact => T("HudStatusCompact");

		public static string HudDebugPill => T("HudDebugPill");

		public static string HudDebugCard => T("HudDebugCard");

		public static string HudSecSize => T("HudSecSize");

		public static string HudEditSize => T("HudEditSize");

		public static string HudSecPlate => T("HudSecPlate");

		public static string HudProfiles => T("HudProfiles");

		public static string HudProfName => T("HudProfName");

		public static string HudProfSave => T("HudProfSave");

		public static string HudProfExport => T("HudProfExport");

		public static string HudProfImport => T("HudProfImport");

		public static string HudProfRevert => T("HudProfRevert");

		public static string HudProfBuiltin => T("HudProfBuiltin");

		public static string HudProfSaved => T("HudProfSaved");

		public static string HudProfCopied => T("HudProfCopied");

		public static string HudProfImported => T("HudProfImported");

		public static string HudProfBad => T("HudProfBad");

		public static string HudProfNoCode => T("HudProfNoCode");
		public static string HudProfNewer => T("HudProfNewer");

		public static string OptSeasonPlace => T("OptSeasonPlace");

		public static string SeasonPlaceCard => T("SeasonPlaceCard");

		public static string SeasonPlaceEffects => T("SeasonPlaceEffects");

		public static string SeasonDays => T("SeasonDays");

		public static string ModDescSeasons => T("ModDescSeasons");
		public static string ModDescSeasonality => T("ModDescSeasonality");
		public static string HudEdLimits => T("HudEdLimits");

		public static string HudEdLimitsTip => T("HudEdLimitsTip");

		public static string HudEdLimitsOffTip => T("HudEdLimitsOffTip");

		public static string HudEdLimitsAsk => T("HudEdLimitsAsk");

		public static string HudEdLimitsWarn => T("HudEdLimitsWarn");

		public static string HudEdLimitsYes => T("HudEdLimitsYes");

		public static string HudEdLimitsOff => T("HudEdLimitsOff");

		public static string HudEdLimitsOn => T("HudEdLimitsOn");

		public static string HudProfLimitsAsk => T("HudProfLimitsAsk");

		public static string HudProfLimitsWarn => T("HudProfLimitsWarn");

		public static string HudProfLimitsNo => T("HudProfLimitsNo");

		public static string HudProfSavedMsg => T("HudProfSavedMsg");

		public static string HudProfApplied => T("HudProfApplied");

		public static string HudProfReverted => T("HudProfReverted");

		public static string ServerPasswordHint => T("ServerPasswordHint");
		public static string HudProfDefault => T("HudProfDefault");

		// --- preset hud profiles ---
		public static string HudPresetOriginal => T("HudPresetOriginal");

		public static string HudPresetSaga => T("HudPresetSaga");

		public static string HudPresetSouls => T("HudPresetSouls");

		public static string HudPresetRaid => T("HudPresetRaid");

		public static string HudPresetOrbs => T("HudPresetOrbs");

		public static string HudPresetBlocks => T("HudPresetBlocks");

		public static string HudPresetSurvivor => T("HudPresetSurvivor");

		public static string HudPresetWilds => T("HudPresetWilds");

		public static string HudPresetOriginalDesc => T("HudPresetOriginalDesc");

		public static string HudPresetSagaDesc => T("HudPresetSagaDesc");

		public static string HudPresetSoulsDesc => T("HudPresetSoulsDesc");

		public static string HudPresetRaidDesc => T("HudPresetRaidDesc");

		public static string HudPresetOrbsDesc => T("HudPresetOrbsDesc");

		public static string HudPresetBlocksDesc => T("HudPresetBlocksDesc");

		public static string HudPresetSurvivorDesc => T("HudPresetSurvivorDesc");

		public static string HudPresetWildsDesc => T("HudPresetWildsDesc");
		public static string HudProfBy => T("HudProfBy");
		public static string OptModSlotsPlace => T("OptModSlotsPlace");

		public static string ModPlaceMod => T("ModPlaceMod");

		public static string ModPlaceRow => T("ModPlaceRow");

		public static string ModPlaceDoll => T("ModPlaceDoll");

		public static string HudOverlaps => T("HudOverlaps");

		public static string HudSecReadout => T("HudSecReadout");

		public static string HudReadBadge => T("HudReadBadge");

		public static string HudReadValue => T("HudReadValue");

		public static string HudReadPercent => T("HudReadPercent");

		public static string HudReadNone => T("HudReadNone");

		public static string HudTicks => T("HudTicks");

		public static string HudSecLength => T("HudSecLength");

		public static string HudFixedLength => T("HudFixedLength");

		public static string HudFixedHeight => T("HudFixedHeight");

		public static string HudAuto => T("HudAuto");

		public static string HudSecPlace => T("HudSecPlace");

		public static string HudGrowAnchor => T("HudGrowAnchor");

		public static string HudGrowCenter => T("HudGrowCenter");

		public static string HudSecCaption => T("HudSecCaption");

		public static string HudCapHint => T("HudCapHint");

		public static string HudCapAbove => T("HudCapAbove");

		public static string HudCapBelow => T("HudCapBelow");

		public static string HudCapLeft => T("HudCapLeft");

		public static string HudCapRight => T("HudCapRight");

		public static string HudCapSize => T("HudCapSize");

		public static string HudCapStyleText => T("HudCapStyleText");

		public static string HudCapStyleTitle => T("HudCapStyleTitle");

		public static string HudCapStyleBold => T("HudCapStyleBold");

		public static string HudCapStyleTag => T("HudCapStyleTag");

		public static string HudSecModOptions => T("HudSecModOptions");

		public static string GaugeBar => T("GaugeBar");

		public static string GaugeColumn => T("GaugeColumn");

		public static string GaugeRing => T("GaugeRing");

		public static string GaugeArc => T("GaugeArc");

		public static string GaugeSquare => T("GaugeSquare");

		public static string GaugeReadNumber => T("GaugeReadNumber");

		public static string GaugePulse => T("GaugePulse");

		public static string GaugeLength => T("GaugeLength");

		public static string GaugeDiameter => T("GaugeDiameter");

		public static string GaugeBelow => T("GaugeBelow");

		public static string GaugeSecShape => T("GaugeSecShape");

		public static string OptQuickStack => T("OptQuickStack");

		public static string QuickStackOffTip => T("QuickStackOffTip");
		public static string HudCapColor => T("HudCapColor");

		// --- generic slots, dock origin, floating windows ---
		public static string CustomSlots => T("CustomSlots");

		public static string HudFromMod => T("HudFromMod");

		public static string HudModTag => T("HudModTag");

		public static string HudWinInventory => T("HudWinInventory");

		public static string HudWinSide => T("HudWinSide");

		public static string HudModeHud => T("HudModeHud");

		public static string HudModeTab => T("HudModeTab");

		public static string HudWinCraft => T("HudWinCraft");

		public static string HudWinChest => T("HudWinChest");

		public static string HudWinPosition => T("HudWinPosition");

		public static string HudSecRotation => T("HudSecRotation");

		public static string HudRotAngle => T("HudRotAngle");
		public static string HudSecLayout => T("HudSecLayout");

		public static string HudLayRow => T("HudLayRow");

		public static string HudLayColumn => T("HudLayColumn");

		public static string HudLayReverse => T("HudLayReverse");

		public static string CustomSlotEmpty => T("CustomSlotEmpty");

		public static string HudLenMin => T("HudLenMin");

		public static string HudLenMax => T("HudLenMax");

		public static string HudLenAt => T("HudLenAt");

		public static string OptTabHideHud => T("OptTabHideHud");

		public static string HudWinHints => T("HudWinHints");

		public static string TipDetails => T("TipDetails");

		public static string OptCenterSplit => T("OptCenterSplit");

		public static string OptShowAlways => T("OptShowAlways");
		public static string HudAttachCross => T("HudAttachCross");
		public static string OptSmelterShowAll => T("OptSmelterShowAll");
		public static string BuildComfort => T("BuildComfort");

		public static string SrvLimitNote => T("SrvLimitNote");

		public static string HudWeightCapsule => T("HudWeightCapsule");

		public static string HudWeightBar => T("HudWeightBar");

		public static string HudWeightRing => T("HudWeightRing");

		public static string HudWeightText => T("HudWeightText");

		public static string HudWeightReadBoth => T("HudWeightReadBoth");

		public static string HudWeightReadCur => T("HudWeightReadCur");

		public static string OptWeightIcon => T("OptWeightIcon");

		public static string OptWeightWarn => T("OptWeightWarn");

		public static string OptChestWithTab => T("OptChestWithTab");

		// --- world list ---
		public static string MenuModded => T("MenuModded");
		public static string MenuNoWorlds => T("MenuNoWorlds");
		public static string MenuSortName => T("MenuSortName");
		public static string MenuSortMods => T("MenuSortMods");
		public static string MenuSortVersion => T("MenuSortVersion");
		public static string MenuSortPlayers => T("MenuSortPlayers");

		public static string ConfigRebuiltTitle => T("ConfigRebuiltTitle");
		public static string ConfigRebuiltBody => T("ConfigRebuiltBody");
		public static string ConfigOldVersion => T("ConfigOldVersion");
		public static string ConfigSameBody => T("ConfigSameBody");
		public static string ConfigListRenamed => T("ConfigListRenamed");
		public static string ConfigListMerged => T("ConfigListMerged");
		public static string ConfigListRemoved => T("ConfigListRemoved");
		public static string ConfigListNew => T("ConfigListNew");
		public static string ConfigListMore => T("ConfigListMore");
		public static string OptChatStyle => T("OptChatStyle");
		public static string OptModTabSkin => T("OptModTabSkin");
		public static string OptMenuModExtras => T("OptMenuModExtras");
		public static string OptMainMenuLayout => T("OptMainMenuLayout");
		public static string MenuLayCenter => T("MenuLayCenter");
		public static string MenuLayLeft => T("MenuLayLeft");
		public static string MenuLayVanilla => T("MenuLayVanilla");
		public static string OptMenuLogo => T("OptMenuLogo");

		public static string RecDone => T("RecDone");

		public static string ModDescRnr => T("ModDescRnr");
		public static string WhyNeedOn => T("WhyNeedOn");
		public static string OptOverridePovBars => T("OptOverridePovBars");
		public static string OptOverridePovBarsOn => T("OptOverridePovBarsOn");
		public static string OptOverridePovBarsOff => T("OptOverridePovBarsOff");
		public static string WhyOnlyWith => T("WhyOnlyWith");
		public static string WhyMenuVanilla => T("WhyMenuVanilla");
		public static string WhyMenuLogo => T("WhyMenuLogo");
		public static string WhyNoSlots => T("WhyNoSlots");
		public static string MenuLook => T("MenuLook");
		public static string MenuLookBack => T("MenuLookBack");
		public static string OptMenuMiddle => T("OptMenuMiddle");
		public static string OptRarityHeight => T("OptRarityHeight");

		public static string PovStrip => T("PovStrip");

		public static string OptRarityStrength => T("OptRarityStrength");

		public static string PovBadges => T("PovBadges");

		public static string PovTasks => T("PovTasks");

		public static string TipPovAffixes => T("TipPovAffixes");
		public static string HudEditTransp => T("HudEditTransp");

		public static string HudOwnNote => T("HudOwnNote");

		public static string HudGlobal => T("HudGlobal");


		public static string OverviewHudTitle => T("OverviewHudTitle");

		public static string OverviewHudHint => T("OverviewHudHint");

		public static string OptTextEdge => T("OptTextEdge");

		public static string TextEdgeOff => T("TextEdgeOff");

		public static string TextEdgeShadow => T("TextEdgeShadow");

		public static string TextEdgeOutline => T("TextEdgeOutline");

		public static string OptTextEdgeSize => T("OptTextEdgeSize");
		public static string HudActionDemo => T("HudActionDemo");

		public static string HudSecBarShape => T("HudSecBarShape");

		public static string HudBarSoft => T("HudBarSoft");

		public static string HudBarPill => T("HudBarPill");

		public static string HudBarSharp => T("HudBarSharp");

		public static string HudBarMedium => T("HudBarMedium");
		public static string HudSecReadPos => T("HudSecReadPos");

		public static string HudReadStart => T("HudReadStart");

		public static string HudReadMiddle => T("HudReadMiddle");

		public static string HudReadEnd => T("HudReadEnd");

		public static string HudShowKey => T("HudShowKey");

		public static string HudFoodTime => T("HudFoodTime");

		public static string HudFoodTimeGap => T("HudFoodTimeGap");

		public static string HudKeepSpace => T("HudKeepSpace");

		public static string OptHealthKeepSpace => T("OptHealthKeepSpace");

		public static string TabOverview => T("TabOverview");

		public static string SecChests => T("SecChests");

		public static string SecAutomation => T("SecAutomation");

		public static string OverviewIntro => T("OverviewIntro");

		public static string OverviewConfigure => T("OverviewConfigure");

		public static string SecFeatChestCraft => T("SecFeatChestCraft");

		public static string SecFeatChestBuild => T("SecFeatChestBuild");

		public static string SecFeatQuickStack => T("SecFeatQuickStack");

		public static string SecFeatSmelters => T("SecFeatSmelters");

		public static string SecFeatArea => T("SecFeatArea");
		public static string SecInvTooltips => T("SecInvTooltips");
		public static string SecInvModSlots => T("SecInvModSlots");
		public static string OptWeightMax => T("OptWeightMax");
		public static string HudShowMax => T("HudShowMax");

		public static string OptMapNameOverlap => T("OptMapNameOverlap");

		public static string OreDungeon => T("OreDungeon");

		public static string ChipDungeon => T("ChipDungeon");
		public static string DungeonName => T("DungeonName");

		public static string NcBody => T("NcBody");

		public static string NcHair => T("NcHair");

		public static string NcSkin => T("NcSkin");

		public static string NcTone => T("NcTone");

		public static string NcLevel => T("NcLevel");

		public static string NcName => T("NcName");

		public static string NcHairstyle => T("NcHairstyle");

		public static string NcBeard => T("NcBeard");
		public static string HudProfAuthor => T("HudProfAuthor");
		public static string LinkDiscord => T("LinkDiscord");
		public static string LinkDiscordSub => T("LinkDiscordSub");
		public static string LinkDonate => T("LinkDonate");
		public static string LinkDonateSub => T("LinkDonateSub");

		// --- trinkets ---
		public static string PovTrinketSeat => T("PovTrinketSeat");

		public static string PovTrinketHand => T("PovTrinketHand");

		// --- rings ---
		public static string PovRings => T("PovRings");

		public static string PovRingEmpty => T("PovRingEmpty");

		public static string PovRingClosed => T("PovRingClosed");

		public static string PovCellClosed => T("PovCellClosed");

		public static string PovRingNoCell => T("PovRingNoCell");

		public static string PovRingN(int i)
		{
			// Ring indices are zero-based; the format shows them from 1.
			return string.Format(T("PovRing"), i + 1);
		}

		public static string PovTrinketCell(int k)
		{
			// Indices 0-2 are numbered seats shown from 1; any index of 3 or more is the hand.
			return k < 3 ? string.Format(PovTrinketSeat, k + 1) : PovTrinketHand;
		}

		public static string PovTrinketHint => T("PovTrinketHint");

		public static string PovTrinketHandHint => T("PovTrinketHandHint");
		public static string OptUseOnTarget => T("OptUseOnTarget");

		// --- use on target: modifier and key ---
		public static string KeyUseOnTarget => T("KeyUseOnTarget");

		public static string HintUseOn => T("HintUseOn");

		public static string HintUseTarget => T("HintUseTarget");

		public static string WhyZenUse => T("WhyZenUse");
		public static string HudAutoBackup => T("HudAutoBackup");

		public static string HudAutoBackupMsg => T("HudAutoBackupMsg");

		public static string OptGrindSkills => T("OptGrindSkills");

		public static string OptGrindSkillsOn => T("OptGrindSkillsOn");

		public static string OptGrindSkillsOff => T("OptGrindSkillsOff");
		public static string OptCompassPinSize => T("OptCompassPinSize");
		public static string OptCompassPinGrow => T("OptCompassPinGrow");
		public static string OptCenterToFeed => T("OptCenterToFeed");
		public static string OptTextEdgeAlpha => T("OptTextEdgeAlpha");
		public static string OptTextEdgeWindows => T("OptTextEdgeWindows");
		public static string OptStatusIconNames => T("OptStatusIconNames");

		/// <summary>
		/// One cached item name: text with tags removed and the colour of its first colour tag, if
		/// any.
		/// </summary>
		private struct Named
		{
			public string Text;
			public Color? Color;
		}
	}
}
