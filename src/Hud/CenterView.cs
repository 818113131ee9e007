/*
 * Draws three meters near the screen centre that follow the game's own HUD: hovered piece health,
 * stealth and stagger. Apply hides the vanilla widgets by setting their CanvasGroup alpha to 0
 * rather than deactivating them, because Tick reads their active state every frame to decide what
 * to show. Tick takes the player and frame time. It shows the piece meter for a hovered WearNTear,
 * the stealth meter while the vanilla stealth bar is active, and the stagger meter while stagger
 * is above zero or just after FlashStagger. A pin setting or the open HUD editor can also keep
 * each meter on. Colours are changed only when a band or state changes.
 */
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;
using Shadow = LanlaNia.Theme.Shadow;

namespace LanlaNia.Hud
{
	/// <summary>Three meters around the crosshair: hovered piece health, stealth and
	/// stagger. Each can be pinned on; stagger fades out after a second of calm.</summary>
	public sealed class CenterView
	{
		/// <summary>
		/// One shared track style for all three meters.
		/// </summary>
		static readonly BoxStyle MiniTrack = new BoxStyle(4f, Palette.Black55, Palette.BrassLine32, 1f)
			.With(new[] { Shadow.In(0f, 1f, 3f, Palette.Black60) });
		// Three bands: moss, amber, blood.
		static readonly Color MossTop   = Palette.Hex(0xA8D284, 1f);
		static readonly Color MossBottom = Palette.Hex(0x6E9C4B, 1f);
		static readonly Color AmberTop   = Palette.Hex(0xF2CF5C, 1f);
		static readonly Color AmberBottom = Palette.Hex(0xC79A2A, 1f);
		static readonly Color BloodTop   = Palette.Hex(0xE2675C, 1f);
		static readonly Color BloodBottom = Palette.Hex(0xA32D27, 1f);
		// The stagger bar's own colours, and the eye and shield tints.
		static readonly Color StaggerTop = Palette.Hex(0xF0A33A, 1f);
		static readonly Color StaggerBottom = Palette.Hex(0xC4651A, 1f);
		static readonly Color Amber = Palette.Hex(0xE0B53F, 1f);
		static readonly Color Blood = Palette.Hex(0xC94A3D, 1f);

		readonly global::Hud _hud;
		readonly Meter _piece, _stealthBar, _staggerBar;
		readonly RectTransform _stealth, _stagger;
		readonly CanvasGroup _staggerGroup;
		readonly Image _eye, _shield;
		readonly Sprite _eyeOff, _eyeOn, _eyeAlert;

		/// <summary>
		/// Filled on the first Apply call and reused afterwards.
		/// </summary>
		CanvasGroup[] _vanilla;
		/// <summary>
		/// Cached so GetComponent runs only when the hovered piece changes.
		/// </summary>
		Piece _wntPiece;
		WearNTear _wnt;
		bool _applied;

		/// <summary>
		/// 99 means no recent flash. FlashStagger resets it to 0, and any value under 0.7 s counts
		/// as a hit.
		/// </summary>
		float _staggerFlash = 99f;
		/// <summary>
		/// The -1 sentinels here and below force colours to be set on the first Tick.
		/// </summary>
		int _staggerMode = -1;
		int _pieceTier = -1;
		int _eyeState = -1;
		/// <summary>
		/// Starts far past StaggerHide, so the stagger meter begins hidden.
		/// </summary>
		float _staggerTimer = 99999f;

		// How long the bar sits idle before it fades out.
		const float StaggerHide = 1f;

		public CenterView(Transform root, global::Hud hud)
		{
			_hud = hud;
			_piece = new Meter(root, "piecehp", 8, 44, MiniTrack, 1f, 3f,
				MossTop, MossBottom, new Color(1f, 1f, 1f, 0.18f), 3f, true);
			Ui.Place(_piece.Root, 0.5f, 0.5f, -34, 0, 8, 44);
			_piece.Root.gameObject.SetActive(false);

			_stealth = Ui.Center(root, "stealth", 0, -40f, 64f, 34f);
			_eyeOff = Icons.Get("eyeoff");
			_eyeOn = Icons.Get("eye");
			_eyeAlert = Icons.Get("eyealert");
			_eye = Ui.Icon(_stealth, "eye", _eyeOff, Palette.Linen, 0.5f, 1f, 0, 0, 24f);
			_stealthBar = new Meter(_stealth, "bar", 64, 6, MiniTrack, 1f, 2f,
				MossTop, MossBottom, Palette.Clear, 0f, false);
			Ui.Place(_stealthBar.Root, 0.5f, 0f, 0, 0, 64, 6);
			_stealth.gameObject.SetActive(false);

			_stagger = Ui.Center(root, "stagger", 0, -76, 124, 16);
			_staggerGroup = Ui.Group(_stagger);
			_staggerGroup.alpha = 0f;
			_shield = Ui.Icon(_stagger, "shield", Icons.Get("shield"), Palette.Brass, 0f, 0.5f, 0, 0, 16f);
			_staggerBar = new Meter(_stagger, "bar", 100, 8, MiniTrack, 1f, 3f,
				StaggerTop, StaggerBottom, new Color(1f, 1f, 1f, 0.20f), 3f, false);
			Ui.Place(_staggerBar.Root, 1f, 0.5f, 0, 0, 100, 8);
		}

		/// <summary>True while the vanilla stealth bar is showing.</summary>
		public bool StealthBusy { get; private set; }

		/// <summary>True while the stagger meter is at least partly visible.</summary>
		public bool StaggerBusy => _staggerGroup.alpha > 0f;
		public bool PieceBusy { get; private set; }

		public void Apply(bool on)
		{
			// Does nothing when the state is unchanged, so calling it every frame is cheap.
			if (_applied == on)
				return;
			_applied = on;
			if (_vanilla == null)
				_vanilla = new[]
				{
					Group(_hud.m_pieceHealthRoot.gameObject),
					Group(_hud.m_hidden),
					Group(_hud.m_targeted),
					Group(_hud.m_targetedAlert),
					Group(_hud.m_stealthBar.gameObject),
					Group(_hud.m_staggerAnimator.gameObject),
				};
			// Vanilla widgets fade out rather than switch off: Tick still reads their state.
			for (int i = 0; i < _vanilla.Length; i++)
				if (_vanilla[i])
					_vanilla[i].alpha = on ? 0f : 1f;
			if (on)
				return;
			// Switching off shows the vanilla widgets again and hides this view's own meters.
			_piece.Root.gameObject.SetActive(false);
			_stealth.gameObject.SetActive(false);
			_staggerGroup.alpha = 0f;
		}

		/// <summary>
		/// Returns null for a missing object and reuses an existing CanvasGroup before adding one.
		/// </summary>
		static CanvasGroup Group(GameObject go)
		{
			if (!go)
				return null;
			var g = go.GetComponent<CanvasGroup>();
			return g ? g : go.AddComponent<CanvasGroup>();
		}

		public void FlashStagger()
		{
			_staggerFlash = 0f;
		}

		public RectTransform StealthRt => _stealth;
		public RectTransform StaggerRt => _stagger;
		public RectTransform PieceRt => _piece.Root;

		public void Place(Transform stealth, Transform stagger, Transform piece)
		{
			// Passing false keeps the local layout when moving a meter under a new parent.
			if (_stealth.parent != stealth) _stealth.SetParent(stealth, false);
			if (_stagger.parent != stagger) _stagger.SetParent(stagger, false);
			if (_piece.Root.parent != piece) _piece.Root.SetParent(piece, false);
		}

		public void Tick(Player player, float dt)
		{
			// Hovered piece health.
			var pieceAlt = player.GetHoveringPiece();
			WearNTear w = null;
			if (pieceAlt)
			{
				if (pieceAlt != _wntPiece)
				{
					_wntPiece = pieceAlt;
					_wnt = pieceAlt.GetComponent<WearNTear>();
				}
				w = _wnt;
			}
			bool editing = HudEditor.Open;
			bool pieceWanted = w || Plugin.PieceAlways.Value || editing;
			// PieceBusy reports only a real hovered piece, not the pin or editor cases.
			PieceBusy = w;
			if (_piece.Root.gameObject.activeSelf != pieceWanted)
				_piece.Root.gameObject.SetActive(pieceWanted);
			if (pieceWanted)
			{
				// Design mode keeps the meter alive with a sample value.
				float hp = w ? w.GetHealthPercentage() : editing ? 0.7f : 0f;
				// The tests are strict: hp 0.6 gives moss, 0.4 gives amber, and exactly 0.25 or 0
				// gives blood.
				int tier = hp > 0.5f ? 0 : hp > 0.25f ? 1 : 2;
				if (tier != _pieceTier)
				{
					_pieceTier = tier;
					// Moss up high, trouble amber in the middle, blood in peril.
					if (tier == 0) _piece.SetColors(MossTop, MossBottom);
					else if (tier == 1) _piece.SetColors(AmberTop, AmberBottom);
					else _piece.SetColors(BloodTop, BloodBottom);
				}
				_piece.Set(hp);
			}

			// Stealth mirrors the vanilla bar's own visibility
			bool sprinting = _hud.m_stealthBar.gameObject.activeSelf;
			bool sneakOn = sprinting || Plugin.StealthAlways.Value || editing;
			StealthBusy = sprinting;
			if (_stealth.gameObject.activeSelf != sneakOn)
				_stealth.gameObject.SetActive(sneakOn);
			if (sneakOn)
			{
				// State 2 when the vanilla alert icon is active, 1 when the targeted icon is,
				// otherwise 0. It is always 0 while the vanilla bar is hidden.
				int state = !sprinting ? 0
					: _hud.m_targetedAlert.activeSelf ? 2
					: _hud.m_targeted.activeSelf != false ? 1 : 0;
				if (state != _eyeState)
				{
					_eyeState = state;
					_eye.sprite = state == 2 ? _eyeAlert : state == 1 ? _eyeOn : _eyeOff;
					_eye.color = state == 2 ? Blood : state == 1 ? Amber : Palette.Linen;
					if (state == 0)
						_stealthBar.SetColors(MossTop, MossBottom);
					else if (state == 1)
						_stealthBar.SetColors(AmberTop, AmberBottom);
					else
						_stealthBar.SetColors(BloodTop, BloodBottom);
				}
				_stealthBar.Set(player.GetStealthFactor());
			}

			float pct = player.GetStaggerPercentage();
			_staggerFlash += dt;
			bool hit = _staggerFlash < 0.7f;
			// Any stagger or recent flash resets the idle timer. The meter stays fully wanted
			// until one second of calm has passed.
			if (pct > 0f || hit)
				_staggerTimer = 0f;
			else
				_staggerTimer += dt;
			// After the timer passes 1 s, alpha falls by 4 * dt per frame, so a full fade takes
			// 0.25 s.
			float wanted = (_staggerTimer < StaggerHide || Plugin.StaggerAlways.Value || editing) ? 1f : 0f;
			if (_staggerGroup.alpha != wanted)
				_staggerGroup.alpha = Mathf.MoveTowards(_staggerGroup.alpha, wanted, dt * 4f);
			if (_staggerGroup.alpha <= 0f)
				return;
			// During a flash the bar shows full, whatever the real stagger value is.
			_staggerBar.Set(hit ? 1f : pct);
			if (hit)
			{
				float f = Alerts.Flash(_staggerFlash, 4f);
				_staggerBar.SetColors(
					Color.Lerp(StaggerTop, Alerts.BloodBright, f),
					Color.Lerp(StaggerBottom, Alerts.BloodDeep, f));
				_shield.color = Color.Lerp(Palette.Brass, Blood, f);
				_staggerMode = 2;
			}
			else if (pct > 0.7f)
			{
				// Above 0.7 the bar pulses towards blood, twice as fast above 0.9.
				float t = Alerts.Pulse(pct > 0.9f ? 3f : 1.5f);
				_staggerBar.SetColors(Color.Lerp(StaggerTop, Alerts.BloodTop, t),
					Color.Lerp(StaggerBottom, Alerts.BloodBottom, t));
				_shield.color = Color.Lerp(Palette.Brass, Blood, t);
				_staggerMode = 1;
			}
			else if (_staggerMode != 0)
			{
				// Restores the base colours once when leaving the flash or pulse state, instead of
				// every frame.
				_staggerMode = 0;
				_staggerBar.SetColors(StaggerTop, StaggerBottom);
				_shield.color = Palette.Brass;
			}
		}
	}
}
