/*
 * Builds the settings menu for HUD pieces, and handles resetting them and gluing one piece to
 * another. Each target wraps one Prefs.Elem, and every option row holds closures that read and
 * write that element's config entries when the menu runs them, not at build time. Options() adds
 * rows in a fixed order: subclass rows, text, caption, colors, the Late hook, rotation and
 * opacity. It then returns early for plain pieces, or adds behavior, placement and attach rows.
 * The attach rows share one static Candidates list, which Gather rebuilds from HudEditor.Targets
 * before AttachNames, AttachIndex and AttachPick index into it. MinimapTarget keeps its
 * visibility, animation and shape in plugin-wide settings instead of its element.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Loc = LanlaNia.Core.Loc;
using Prefs = LanlaNia.Core.Prefs;

namespace LanlaNia.Hud
{
	/// <summary>What the editor moves, sizes and styles.</summary>
	public abstract class EditTarget
	{
		/// <summary>
		/// Every option closure and Reset go through this element, so a menu change writes straight
		/// into its config entries.
		/// </summary>
		public readonly LanlaNia.Core.Prefs.Elem E;
		/// <summary>
		/// When true, Options adds an accent color row to the colors tab.
		/// </summary>
		public bool HasAccent;

		protected EditTarget(LanlaNia.Core.Prefs.Elem e)
		{
			E = e;
		}

		/// <summary>The piece's name.</summary>
		public abstract string Name { get; }
		/// <summary>Whether the piece is present.</summary>
		public abstract bool Present { get; }

		/// <summary>Whether we can place the piece.</summary>
		public abstract bool Editable { get; }
		/// <summary>Whether the piece is enabled.</summary>
		public abstract bool Shown { get; set; }
		/// <summary>Names of the piece's show/hide animations.</summary>
		public abstract string[] AnimNames();
		/// <summary>The piece's animation index.</summary>
		public abstract int Anim { get; set; }
		/// <summary>
		/// Label of the idle auto-hide toggle on the behavior tab.
		/// </summary>
		public abstract string IdleLabel { get; }
		/// <summary>The piece's coordinates.</summary>
		public abstract Rect Frame();
		public abstract Vector2 Center();

		/// <summary>
		/// Runs first in Options, so subclass rows come before the shared rows in the list.
		/// </summary>
		protected abstract void Specific(List<EditOption> list);

		/// <summary>Whether the piece is available.</summary>
		public virtual bool Available { get { return E.Available; } }
		/// <summary>The name of the mod the piece requires, if any.</summary>
		public string NeedMod { get { return E.NeedMod; } }
		/// <summary>Whether the piece is simple.</summary>
		protected virtual bool Plain { get { return false; } }
		/// <summary>Whether the piece is movable.</summary>
		protected virtual bool HasPlace { get { return !Plain; } }
		/// <summary>
		/// Gates the caption rows; like HasPlace, it is off for plain pieces unless overridden.
		/// </summary>
		protected virtual bool HasCaption { get { return !Plain; } }
		/// <summary>Whether the piece can change colors.</summary>
		protected virtual bool HasColors { get { return true; } }
		/// <summary>Whether the piece has idle/animation settings.</summary>
		protected virtual bool HasBehavior { get { return true; } }
		/// <summary>Whether a piece has an opacity setting.</summary>
		protected virtual bool HasOpacity { get { return true; } }
		/// <summary>
		/// Off by default; an override turns on the preset rotation segment and the free angle
		/// slider.
		/// </summary>
		protected virtual bool HasRotation { get { return false; } }
		/// <summary>Whether the piece can attach to other pieces.</summary>
		public virtual bool CanAttach { get { return true; } }
		/// <summary>Whether the piece can be resized.</summary>
		public virtual bool Sizable { get { return true; } }
		/// <summary>Whether the piece is a tab.</summary>
		public virtual bool IsTab { get { return false; } }

		/// <summary>Options for the setting menu.</summary>
		public List<EditOption> Options()
		{
			List<EditOption> list = new List<EditOption>(24);

			Specific(list);

			if (E.HasTextSize)
			{
				// ExtTarget pieces get the text size slider only when E.Wants(16) holds; other
				// pieces get it whenever E.HasTextSize is set.
				if (!(this is ExtTarget) || E.Wants(16))
				{
					list.Add(Sec(EditOption.TabLook, () => Loc.HudSecText, null, null));
					list.Add(Sl(EditOption.TabLook, () => Loc.HudEditText, 0.6f, 2f, 0.05f, () => E.TextK.Value,
						(float v) => E.TextK.Value = v, (float v) => Mathf.RoundToInt(v * 100) + "%"));
				}
			}
			if (HasCaption)
			{
				list.Add(Txt(EditOption.TabCaption, null, () => E.CapS.Value, (string v) => E.CapS.Value = v));
				// The side, style and size rows are disabled while the caption text is empty; the
				// enabled check runs each time it is evaluated, so typing text turns them on.
				list.Add(Sg(EditOption.TabCaption, null, () => new[] { Loc.HudCapAbove, Loc.HudCapBelow, Loc.HudCapLeft, Loc.HudCapRight },
					() => E.CapSide.Value, (int i) => E.CapSide.Value = i, () => E.CapS.Value.Length > 0));
				list.Add(Sg(EditOption.TabCaption, null, () => new[] { Loc.HudCapStyleText, Loc.HudCapStyleTitle, Loc.HudCapStyleBold,
					Loc.HudCapStyleTag }, () => E.CapStyle.Value, (int i) => E.CapStyle.Value = i,
						() => E.CapS.Value.Length > 0));
				list.Add(Col(EditOption.TabCaption, () => Loc.HudCapColor, () => E.CapColor.Value, (string v) => E.CapColor.Value = v));
				list.Add(Sl(EditOption.TabCaption, () => Loc.HudCapSize, 0.6f, 2.5f, 0.1f, () => E.CapSize.Value, (float v)
					=> E.CapSize.Value = v, (float v) => Mathf.RoundToInt(v * 100) + "%", () =>
						E.CapS.Value.Length > 0));
			}
			if (HasColors)
			{
				if (E.Wants(1)) list.Add(Col(EditOption.TabColors, () => Loc.HudEditTint, () => E.TintS.Value,
										 (string v) => E.TintS.Value = v));
				if (HasAccent) list.Add(Col(EditOption.TabColors, () => Loc.HudEditAccent, () => E.AccentS.Value,
											(string v) => E.AccentS.Value = v));
				if (E.Wants(4)) list.Add(Sl(EditOption.TabColors, () => Loc.HudEditBackground, 0f, 1f, 0.05f, () => E.BackK.Value,
											(float v) => E.BackK.Value = v, (float v) => Mathf.RoundToInt(v * 100) + "%"));
				// A negative Transp means the piece follows the global setting. The slider goes
				// one step below zero, and a move there stores -1. The getter shows any negative
				// value at -0.05 and the formatter shows the global label, so 0.3 shows as 30%
				// while -1 sits at the left end. The label adds the own-value note only while a
				// value of 0 or more is stored.
				if (E.Wants(8)) list.Add(Sl(EditOption.TabColors, () => Loc.HudEditTransp + (E.Transp.Value >= 0
											 ? " · " + Loc.HudOwnNote : ""), -0.05f, 0.6f, 0.05f, () => E.Transp.Value < 0 ? -0.05f : E.Transp.Value, (float v) =>
										 E.Transp.Value = v < 0 ? -1f : v, (float v) => v < 0 ? Loc.HudGlobal : Mathf.RoundToInt(v * 100) + "%"));
			}
			// Subclass rows added here come after the color rows and before the rotation and
			// opacity rows.
			Late(list);

			if (HasRotation)
			{
				list.Add(Sec(EditOption.TabLook, () => Loc.HudSecRotation, null, null));
				// Picking a preset writes its angle. The current angle maps back through RotIndex,
				// so an angle like 45 highlights the 0° preset.
				list.Add(Sg(EditOption.TabLook, null, () => new[] { "0°", "90°", "180°", "-90°" },
						 () => RotIndex(), (int i) => E.Angle.Value = i == 3 ? -90 : i == 2 ? 180 : i == 1 ? 90 : 0, null));
				list.Add(Sl(EditOption.TabLook, () => Loc.HudRotAngle, -180f, 180f, 1f, () => E.Angle.Value,
					(float v) => E.Angle.Value = v, (float v) => Mathf.RoundToInt(v) + "°"));
			}

			if (HasOpacity)
			{
				list.Add(Sec(EditOption.TabLook, () => Loc.HudSecLook, null, null));
				list.Add(Sl(EditOption.TabLook, () => Loc.HudEditOpacity, 0.1f, 1f, 0.05f, () => E.AlphaK.Value,
					(float v) => E.AlphaK.Value = v, (float v) => Mathf.RoundToInt(v * 100) + "%"));
			}

			// Plain pieces get only the show toggle; the early return leaves out animation,
			// auto-hide, placement and attach rows.
			if (Plain)
			{
				list.Add(Sec(EditOption.TabBehavior, () => Loc.HudSecShow, null, null));
				list.Add(Tgs(EditOption.TabBehavior, Tg(() => Loc.HudEditShow, () => Shown, (bool v) => Shown = v)));
				return list;
			}

			if (HasBehavior)
			{
				list.Add(Sec(EditOption.TabBehavior, () => Loc.HudSecShow, null, null));
				list.Add(Tgs(EditOption.TabBehavior, Tg(() => Loc.HudEditShow, () => Shown, (bool v) => Shown = v)));
				list.Add(Sg(EditOption.TabBehavior, () => Loc.HudEditAnim, AnimNames, () => Anim, (int i) => Anim = i));
				list.Add(Sec(EditOption.TabBehavior, () => Loc.HudSecAuto, null, null));
				list.Add(Tgs(EditOption.TabBehavior, Tg(() => IdleLabel, () => E.IdleHide.Value, (bool v) => E.IdleHide.Value = v)));
				// The seconds slider is disabled until the idle-hide toggle is on; the AFK slider
				// below works the same way with its own toggle.
				list.Add(Sl(EditOption.TabBehavior, () => Loc.HudEditAfter, 2f, 60f, 1f, () => E.IdleSecs.Value,
					(float v) => E.IdleSecs.Value = v, Secs, () => E.IdleHide.Value));
				list.Add(Tgs(EditOption.TabBehavior, Tg(() => Loc.HudEditAfk, () => E.AfkHide.Value, (bool v) => E.AfkHide.Value = v)));
				list.Add(Sl(EditOption.TabBehavior, () => Loc.HudEditAfter, 5f, 300f, 5f, () => E.AfkSecs.Value,
					(float v) => E.AfkSecs.Value = v, Secs, () => E.AfkHide.Value));
			}

			if (HasPlace)
			{
				list.Add(Sec(EditOption.TabAttach, () => Loc.HudSecPlace, null, null));
				// Grow stores the index of the chosen segment, in the order the names are listed
				// here.
				list.Add(Sg(EditOption.TabAttach, null, () => new[] { Loc.HudGrowAnchor, Loc.HudGrowCenter, Loc.HudGrowRight,
					Loc.HudGrowLeft, Loc.HudGrowUp, Loc.HudGrowDown }, () => E.Grow.Value, (int i) => E.Grow.Value = i));
			}

			list.Add(Sec(EditOption.TabAttach, () => Loc.HudEditAttach, null, null));
			// The names, index and pick handlers are methods, so the candidate list is gathered
			// again each time the menu asks for them.
			list.Add(new EditOption { Tab = EditOption.TabAttach, Kind = EditKind.Select, Names = AttachNames, GetI = AttachIndex, SetI = AttachPick });
			list.Add(Sec(EditOption.TabAttach, () => Loc.HudAttachSide, null, null));
			// The segment index is cast straight to Prefs.Side, so the order of these names must
			// follow the enum's values. The row is disabled unless the piece is glued.
			list.Add(Sg(EditOption.TabAttach, null, () => new[] { Loc.HudSideFree, Loc.HudSideRight, Loc.HudSideLeft, Loc.HudSideBelow,
					Loc.HudSideAbove }, () => (int)E.GlueSide.Value, (int i) => E.GlueSide.Value = (Prefs.Side)i, () => E.Glued));
			// Alignment and gap only matter for a glued piece with a side other than Free.
			list.Add(Sg(EditOption.TabAttach, () => Loc.HudAttachAlign, () => new[] { Loc.HudAlignStart,
				Loc.HudAlignCenter, Loc.HudAlignEnd }, () => (int)E.GlueAlign.Value, (int i) => E.GlueAlign.Value = (Prefs.Pin)i,
							() => E.Glued && E.GlueSide.Value != Prefs.Side.Free));
			list.Add(Sl(EditOption.TabAttach, () => Loc.HudAttachGap, 0f, 64f, 1f, () => E.GlueGap.Value,
					(float v) => E.GlueGap.Value = v, (float v) => Mathf.RoundToInt(v) + " px", () => E.Glued && E.GlueSide.Value != Prefs.Side.Free));

			return list;
		}

		/// <summary>
		/// Section header row; get and set are optional.
		/// </summary>
		protected static EditOption Sec(int tab, Func<string> label,
			Func<bool> get = null, Action<bool> set = null)
		{
			return new EditOption { Tab = tab, Kind = EditKind.Section, Label = label, GetB = get, SetB = set };
		}
		protected static EditToggle Tg(Func<string> label,
			Func<bool> get, Action<bool> set, Func<bool> enabled = null)
		{
			return new EditToggle { Label = label, Get = get, Set = set, Enabled = enabled };
		}
		protected static EditOption Tgs(int tab, params EditToggle[] items)
		{
			return new EditOption { Tab = tab, Kind = EditKind.Toggles, Items = items };
		}
		protected static EditOption Sg(int tab, Func<string> label, Func<string[]> names,
			Func<int> get, Action<int> set, Func<bool> enabled = null)
		{
			return new EditOption
			{
				Tab = tab,
				Kind = EditKind.Seg,
				Label = label,
				Names = names,
				GetI = get,
				SetI = set,
				Enabled = enabled
			};
		}
		protected static EditOption Txt(int tab, Func<string> label, Func<string> get, Action<string> set)
		{
			return new EditOption { Tab = tab, Kind = EditKind.Text, Label = label, GetS = get, SetS = set };
		}
		protected static EditOption Col(int tab, Func<string> label, Func<string> get, Action<string> set)
		{
			return new EditOption { Tab = tab, Kind = EditKind.Color, Label = label, GetS = get, SetS = set };
		}
		protected static EditOption Sl(int tab, Func<string> label, float min, float max, float step,
			Func<float> get, Action<float> set, Func<float, string> fmt, Func<bool> enabled = null)
		{
			return new EditOption
			{
				Tab = tab,
				Kind = EditKind.Slider,
				Label = label,
				Min = min,
				Max = max,
				Step = step,
				GetF = get,
				SetF = set,
				Fmt = fmt,
				Enabled = enabled
			};
		}
		/// <summary>
		/// Formats a slider value as whole seconds through the localized format string.
		/// </summary>
		private static string Secs(float v) { return string.Format(Loc.NoticeSec, Mathf.RoundToInt(v)); }

		/// <summary>
		/// Maps the stored angle to a preset index by exact comparison: 90 gives 1, 180 or -180
		/// give 2, -90 gives 3, and anything else gives 0.
		/// </summary>
		private int RotIndex()
		{
			float a = E.Angle.Value;
			if (a == 90) return 1;
			if (a == 180 || a == -180) return 2;
			if (a == -90) return 3;
			return 0;
		}

		// Reset changes
		public void Reset()
		{
			// Detach clears the glue target and side; the position it writes is overwritten with
			// -1 below.
			Detach();
			if (E.CenterKid)
			{
				// Pieces that sit on the crosshair are glued back to it at their default offsets.
				E.GlueTo.Value = "Crosshair";
				E.GlueSide.Value = Prefs.Side.Free;
				E.GlueX.Value = (float)E.GlueX.DefaultValue;
				E.GlueY.Value = (float)E.GlueY.DefaultValue;
			}
			E.PosX.Value = -1f; E.PosY.Value = -1f;
			// Size and Angle are checked for null before use; the other entries are written
			// unguarded.
			if (E.Size != null) E.Size.Value = 1f;
			if (E.Angle != null)
			{
				E.Angle.Value = 0f;
				E.VerticalE.Value = false;
				E.ReverseE.Value = false;
			}
			E.IdleHide.Value = (bool)E.IdleHide.DefaultValue;
			E.IdleSecs.Value = (float)E.IdleSecs.DefaultValue;
			E.AfkHide.Value = false;
			E.AfkSecs.Value = 30f;
			E.Anim.Value = Prefs.Fx.Fade;
			E.TextK.Value = 1f;
			E.Readout.Value = 0;
			E.ShowMax.Value = true;
			E.Ticks.Value = true; E.Fixed.Value = 0f; E.Thick.Value = 0f;
			E.LenLo.Value = 0f; E.LenHi.Value = 0f; E.LenAt.Value = 0f; E.Lack.Value = 0;
			E.TimeShow.Value = true; E.TimeGap.Value = 6f;
			E.Grow.Value = 0;
			E.CapS.Value = ""; E.CapSide.Value = 0; E.CapSize.Value = 1f; E.CapColor.Value = "";
			E.CapStyle.Value = 0;
			// Runs last, so a subclass can override the shared defaults set above.
			ResetExtra();
		}

		/// <summary>Other placeable pieces this one could attach to.</summary>
		private void Gather()
		{
			// Candidates is static and shared by every target, so its contents are only valid
			// right after Gather. That is why each attach method calls Gather itself.
			Candidates.Clear();
			EditTarget[] all = HudEditor.Targets;
			if (all == null) return;
			for (int i = 0; i < all.Length; i++)
			{
				EditTarget o = all[i];
				// Skips the piece itself, pieces that can't be attached to, pieces that aren't
				// available, pieces whose tab status differs, and pieces for which o.E.Under(E)
				// holds.
				if (o == this || !o.CanAttach || !o.Available || o.IsTab != IsTab || o.E.Under(E)) continue;
				Candidates.Add(o);
			}
		}

		private string[] AttachNames()
		{
			Gather();
			// The names are laid out as [None, optional fixed slot, candidates...]. The fixed slot
			// exists only for the ship element (helm) or a center piece (crosshair). For example,
			// a ship with 3 candidates gets 5 names, with candidate j at index j+2.
			int extra = E != Prefs.Ship && !E.CenterKid ? 0 : 1;
			string[] n = new string[Candidates.Count + 1 + extra];
			n[0] = Loc.HudAttachNone;
			if (extra > 0) n[1] = E.CenterKid ? Loc.HudAttachCross : Loc.HudAttachHelm;
			for (int i = 0; i < Candidates.Count; i++)
				n[i + 1 + extra] = Candidates[i].NeedMod == null ? Candidates[i].Name
					: Candidates[i].Name + " · " + Loc.HudModTag;
			return n;
		}

		private int AttachIndex()
		{
			int extra = E != Prefs.Ship && !E.CenterKid ? 0 : 1;
			// The fixed slot is reported whenever the piece sits on the helm or crosshair, before
			// the glue target is checked.
			if (extra > 0 && (E.OnHelm || E.OnCross)) return 1;
			if (!E.Glued) return 0;
			Gather();
			// A glue target that isn't among the current candidates shows as None.
			for (int i = 0; i < Candidates.Count; i++) if (Candidates[i].E.Key == E.GlueTo.Value) return i + 1 + extra;
			return 0;
		}

		/// <summary>
		/// The index i follows the layout of AttachNames. For a center piece, 1 re-glues it to the
		/// crosshair, and higher indices shift down one so candidates run from 1 to Count.
		/// </summary>
		private void AttachPick(int i)
		{
			Gather();
			if (E.CenterKid)
			{
				if (i == 1)
				{
					E.GlueTo.Value = "Crosshair";
					E.GlueSide.Value = Prefs.Side.Free;
					E.GlueX.Value = (float)E.GlueX.DefaultValue;
					E.GlueY.Value = (float)E.GlueY.DefaultValue;
					E.PosX.Value = -1f; E.PosY.Value = -1f;
					return;
				}
				if (i > 1) i--;
			}
			if (E == Prefs.Ship)
			{
				// For the ship, 1 glues it to the helm with zero offsets and clears the free
				// position.
				if (i == 1)
				{
					E.GlueTo.Value = "@helm"; E.GlueSide.Value = Prefs.Side.Free; E.GlueX.Value = 0f; E.GlueY.Value = 0f;
					E.PosX.Value = -1f; E.PosY.Value = -1f;
					return;
				}
				if (i > 1) i--;
				else if (E.OnHelm)
				{
					// Choosing None while on the helm stores the helm frame's center as screen
					// fractions, but only if the frame has width; then it clears the glue.
					Rect r = Frame();
					if (r.width > 0f)
					{
						E.PosX.Value = Mathf.Clamp01(r.center.x / Screen.width);
						E.PosY.Value = Mathf.Clamp01(r.center.y / Screen.height);
					}
					E.GlueTo.Value = "";
					return;
				}
			}
			// 0 or an out-of-range index leaves the piece free at its current position.
			if (i <= 0 || i > Candidates.Count) { Detach(); return; }

			EditTarget o = Candidates[i - 1];
			Rect ro = o.Frame(), rs = Frame();
			E.GlueTo.Value = o.E.Key;
			// If either frame has no width, the side can't be inferred, so the piece is glued free
			// with zero offsets.
			if (ro.width <= 0f || rs.width <= 0f) { E.GlueSide.Value = Prefs.Side.Free; E.GlueX.Value = 0f; E.GlueY.Value = 0f; return; }

			// Placing above/below or left/right? Also calculate relative values from the pieces' centers and edges
			float dx = rs.center.x - ro.center.x, dy = rs.center.y - ro.center.y;
			// Compares the offsets between centers, each divided by the combined half-sizes on its
			// axis. For example, frames 100x50 whose centers are 120 apart in x and 30 in y give
			// 1.2 against 0.6, so the side is horizontal. Positive dy maps to Above, so larger y
			// counts as higher.
			bool horiz = Mathf.Abs(dx / (ro.width * 0.5f + rs.width * 0.5f))
					>= Mathf.Abs(dy / (ro.height * 0.5f + rs.height * 0.5f));
			Prefs.Side side = horiz ? (dx >= 0 ? Prefs.Side.Right : Prefs.Side.Left) : (dy >= 0 ? Prefs.Side.Above : Prefs.Side.Below);
			// The gap is the space between facing edges. In the example, the piece's xMin is 70
			// and the target's xMax is 50, so the gap is 20.
			float gap = side == Prefs.Side.Above ? rs.yMin - ro.yMax : side == Prefs.Side.Below ? ro.yMin - rs.yMax
				: side == Prefs.Side.Right ? rs.xMin - ro.xMax : ro.xMin - rs.xMax;
			// Distances between the start edges, the centers and the end edges along the other
			// axis. The smallest picks the alignment, and ties favor Start, then Center.
			float e1 = horiz ? Mathf.Abs(rs.yMax - ro.yMax) : Mathf.Abs(rs.xMin - ro.xMin);
			float e2 = horiz ? Mathf.Abs(rs.center.y - ro.center.y) : Mathf.Abs(rs.center.x - ro.center.x);
			float e3 = horiz ? Mathf.Abs(rs.yMin - ro.yMin) : Mathf.Abs(rs.xMax - ro.xMax);
			E.GlueSide.Value = side;
			// The gap is scaled to a 1080-pixel-high screen, rounded, and clamped to the slider's
			// 0 to 64 range. A gap of 20 on a 2160-high screen stores 10, and overlapping frames
			// store 0.
			E.GlueGap.Value = Mathf.Clamp(Mathf.Round(gap * 1080f / Screen.height), 0f, 64f);
			E.GlueAlign.Value = e1 <= e2 && e1 <= e3 ? Prefs.Pin.Start : (e2 <= e3 ? Prefs.Pin.Center : Prefs.Pin.End);
		}

		/// <summary>Converts a glued piece's placement into fully free placement.</summary>
		private void Detach()
		{
			// A piece that isn't glued already has a free position, so nothing changes.
			if (!E.Glued) return;
			// If Resolve fails, the old free position is kept, but the glue is still cleared.
			if (E.Resolve(out Vector2 p)) { E.PosX.Value = Mathf.Clamp01(p.x / Screen.width); E.PosY.Value = Mathf.Clamp01(p.y / Screen.height); }
			E.GlueTo.Value = "";
			E.GlueSide.Value = Prefs.Side.Free;
		}

		/// <summary>Per-piece reset hook.</summary>
		protected virtual void ResetExtra() { }

		/// <summary>
		/// Shared by all targets and refilled by Gather.
		/// </summary>
		private static readonly List<EditTarget> Candidates = new List<EditTarget>(8);

		/// <summary>Hook for extra options after the color options.</summary>
		protected virtual void Late(List<EditOption> list) { }
	}

	/// <summary>Stock minimap.</summary>
	public sealed class MinimapTarget : EditTarget
	{
		/// <summary>
		/// Binds to the minimap element and turns on the accent color row.
		/// </summary>
		public MinimapTarget() : base(Prefs.Minimap)
		{
			HasAccent = true;
		}

		private static MinimapView View
		{
			get { return MinimapView.Instance; }
		}

		public override string Name
		{
			get
			{
				return Loc.Elem("Minimap");
			}
		}

		public override bool Present
		{
			get
			{
				// True when the element is on, the view exists, and either the plugin hides the
				// minimap or the view is editable.
				return E.On.Value && View != null && (Plugin.HideMinimap.Value || View.Editable);
			}
		}

		public override bool Editable
		{
			get
			{
				return E.On.Value && View != null && View.Editable;
			}
		}

		public override string IdleLabel
		{
			get
			{
				return Loc.HudIdleMove;
			}
		}

		public override Rect Frame()
		{
			return View.Frame();
		}

		public override Vector2 Center()
		{
			return View.Center();
		}

		public override string[] AnimNames()
		{
			return new[]
			{
				Loc.HudAnimIris,
				Loc.HudAnimFade,
				Loc.HudAnimSlide
			};
		}

		public override bool Shown
		{
			get
			{
				// Inverts the plugin-wide hide flag, so the show toggle writes that setting rather
				// than the element.
				return !Plugin.HideMinimap.Value;
			}

			set
			{
				Plugin.HideMinimap.Value = !value;
			}
		}

		public override int Anim
		{
			get
			{
				// The animation index is cast to Plugin.MinimapMotion, so AnimNames must list
				// names in the enum's order.
				return (int)Plugin.MinimapAnim.Value;
			}

			set
			{
				Plugin.MinimapAnim.Value = (Plugin.MinimapMotion)value;
			}
		}

		/// <summary>
		/// Adds shape, text size and coordinate rows that use plugin-wide settings and the
		/// element's text scale.
		/// </summary>
		protected override void Specific(List<EditOption> list)
		{
			list.Add(Sec(EditOption.TabLook, () => Loc.HudEditShape, null, null));
			list.Add(Sg(EditOption.TabLook, null, () => new[]
				{
					Loc.ShapeRound,
					Loc.ShapeSquare,
					Loc.ShapeSoft,
					Loc.ShapeSharp
				}, () => (int)Plugin.MinimapShape.Value, (int i) => Plugin.MinimapShape.Value = (Plugin.MinimapLook)i));
			list.Add(Sec(EditOption.TabLook, () => Loc.HudSecText, null, null));
			list.Add(Sl(EditOption.TabLook, () => Loc.HudEditText, 0.6f, 2f, 0.05f, () => E.TextK.Value, (float v) => E.TextK.Value = v, (float v) => Mathf.RoundToInt(v * 100) + "%"));
			list.Add(Sec(EditOption.TabContent, () => Loc.HudSecInfo, null, null));
			list.Add(Tgs(EditOption.TabContent, Tg(() => Loc.HudEditCoords, () => Plugin.MinimapCoords.Value, (bool v) => Plugin.MinimapCoords.Value = v)));
		}

		/// <summary>Per-piece reset hook.</summary>
		protected override void ResetExtra()
		{
			// Restores the plugin-wide minimap settings, which live outside the element and are
			// untouched by the base Reset.
			Plugin.MinimapShape.Value = Plugin.MinimapLook.Round;
			Plugin.MinimapAnim.Value = Plugin.MinimapMotion.Iris;
			Plugin.HideMinimap.Value = false;
		}
	}
}
