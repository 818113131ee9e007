/*
 * Drives one HUD card that shows the game clock, a day or night icon, wind direction and strength,
 * a season strip and, if enabled, the real date and time. Each Tick first positions the card,
 * gathers the data and samples the season, then hands the card its shape and a packed settings
 * key. It shows the card only when it has rows and the network policy allows the clock. Every
 * source value is cached in a field that starts as a sentinel, so card setters run only when the
 * shown value changes. The _busy flag, raised by day, daylight, absolute wind or strength changes,
 * is passed to the element rig every tick.
 */
using BepInEx.Configuration;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;


namespace LanlaNia.Hud
{
    /// <summary>The info panel — game clock, wind, season and optionally real time in one card;
    /// dragging, resizing and fading run through the element rig</summary>
    public sealed class InfoView
    {
        public RectTransform Root => _card.Root;
        public bool Shown => _layer.gameObject.activeInHierarchy;
        public Rect Frame() => _rig.Frame();
        public Vector2 Center() => _rig.Center();

        private const float Gap = 12;

        /// <summary>
        /// Set by the constructor to the most recent view; HeightNow reports 64 while it is null.
        /// </summary>
        public static InfoView Instance;
        /// <summary>the card's on-screen height</summary>
        public static float HeightNow => Instance == null ? 64 : Instance._card.Height;

        private readonly MapInfoCard _card;
        private readonly RectTransform _layer;
        private readonly ElemRig _rig;

        public InfoView(Transform layer)
        {
            Instance = this;
            _layer = (RectTransform)layer;
            _card = new MapInfoCard(layer);
            Ui.Place(_card.Root, 1, 1, 0, 0, 200, 64);
            // With the pivot at the top-right corner, the negative offsets that Home writes move
            // the card left and down from that corner.
            _card.Root.pivot = new Vector2(1, 1);
            _card.SetWind(Loc.Wind);
            _sun = Icons.Get("sun"); _moon = Icons.Get("moon");
            // Starts on the sun to match _daylight = true, so Data swaps the icon only on a real
            // change.
            _card.SetDaylight(_sun, true);
            _rig = new ElemRig(Prefs.Info, _layer, _card.Root, new RectTransform[] { _card.Root });
        }

        /// <summary>
        /// Packs every display setting into one int, so the card can tell from a single comparison
        /// when its layout must change. The ten toggles take bits 0–9, alignment bits 10–11, clock
        /// mode bits 12–15, text scale in hundredths bits 16–24, variant bits 25–26 and shape bit
        /// 27 upward. For example, a text scale of 1.25 adds 125 &lt;&lt; 16. The fields stay apart
        /// only while scale×100 is under 512 and variant is under 4.
        /// </summary>
        private static int Stamp()
        {
            int stamp = 0
                | (Prefs.InfoWind.Value ? 1 : 0)
                | (Prefs.InfoWindIcon.Value ? 2 : 0)
                | (Prefs.InfoWindLabel.Value ? 4 : 0)
                | (Prefs.InfoWindBars.Value ? 8 : 0)
                | (Prefs.InfoDay.Value ? 16 : 0)
                | (Prefs.InfoDayIcon.Value ? 32 : 0)
                | (Prefs.InfoGameTime.Value ? 64 : 0)
                | (Prefs.InfoDate.Value ? 128 : 0)
                | (Prefs.InfoClock.Value ? 256 : 0)
                | (Prefs.InfoRealIcon.Value ? 512 : 0)
                | ((int)Prefs.InfoAlign.Value << 10)
                | ((int)Plugin.RealClock.Value << 12)
                | (Mathf.RoundToInt(Prefs.Info.Text * 100) << 16)
                | (Prefs.Info.Variant.Value << 25)
                | (Prefs.InfoShape.Value << 27);
            return stamp;
        }


        public void Tick(Player player)
        {
            Home();
            Data();
            Season();
            _card.SetShape(Prefs.InfoShape.Value);
            _card.Refresh(Stamp());
            // Hidden when every row is switched off or the network policy forbids the clock.
            bool shown = _card.Rows > 0 && Net.Policy.CanClock;
            if (_card.Root.gameObject.activeSelf != shown) _card.Root.gameObject.SetActive(shown);
            string accent = Prefs.Info.AccentS.Value;
            // _acc starts as "\0", so the first tick always applies the accent. After that it
            // reapplies only when the accent string changes, passing whether TryAccent parsed a
            // colour together with that colour.
            if (accent != _acc) { _acc = accent; _card.Accent(Prefs.Info.TryAccent(out Color c), c); }
            _rig.Tick(_busy);
        }

        /// <summary>the calendar strip — fed through the mod seam a season mod writes;
        /// the entry is checked twice a second so a config change takes effect
        /// without waiting for the clock to move</summary>
        private void Season()
        {
            // Unscaled time keeps the half-second check running while game time is paused.
            // _seasonAt starts at 0, so the first call always samples.
            if (Time.unscaledTime < _seasonAt) return;
            _seasonAt = Time.unscaledTime + 0.5f;

            Sprite icon = null; string mocap = null; string text = null;
            /* Only the card placement shows a season: Seasons first, Seasonality as the fallback. */
            if (Plugin.SeasonPlace.Value == Plugin.SeasonSpot.Card && !Seasons.Sample(out icon, out mocap, out text))
                Seasonality.Sample(out icon, out mocap, out text);
            // When the placement is not the card, all three values stay null and are still passed
            // on.
            _card.SetSeason(icon, mocap, text);
        }

        private string _acc = "\0";
        /// <summary>
        /// -1 never equals a real scale or room value, so the first Home always places the card.
        /// </summary>
        private float _posMap = -1, _posInfo = -1, _posRoom = -1;
        private int _timeKey = -1;
        /// <summary>
        /// NaN means no wind angle has been set yet. A strength of -1 means no sample has been
        /// taken.
        /// </summary>
        private float _windAngle = float.NaN, _strength = -1;
        /// <summary>
        /// _realKey uses -2 for "cleared because the clock is off" and -1 for "never set".
        /// </summary>
        private int _realKey = -1, _day = -1;
        private float _realAt, _seasonAt;
        private bool _busy, _daylight = true;
        private string _dayWord, _lang;
        private readonly Sprite _sun, _moon;

        private void Home()
        {
            float scale = Prefs.Minimap.Eff(1f);
            float infoScale = Prefs.Info.Eff(1f);
            // 32 extra pixels of drop when the minimap shows coordinates and has not been placed
            // by the user.
            float room = MinimapView.CoordsOn && !Prefs.Minimap.Placed ? 32 : 0;  /* own scale: a shrunk map eases the card up with it */
            if (scale == _posMap && infoScale == _posInfo && room == _posRoom) return;
            _posMap = scale; _posInfo = infoScale; _posRoom = room;
            // Example: map scale 0.8, card scale 1, room 32 gives (-33.6, -233.6).
            _card.Root.anchoredPosition = new Vector2(-42 * scale / infoScale, -(260 + room) * scale / infoScale);
        }

        private void Data()
        {
            _busy = false;
            string stamp = Loc.Stamp;
            // A new Loc.Stamp signals a language change. Resetting _timeKey forces SetDay to run
            // again with the new day word.
            if (stamp != _lang) { _lang = stamp; _dayWord = Loc.Day; _card.SetWind(Loc.Wind); _timeKey = -1; }

            var env = EnvMan.instance;
            /* The card keys on day + minute rather than the raw day fraction,
             * so the text only changes when the shown minute does. */
            int minute = Mathf.FloorToInt(env.GetDayFraction() * 1440f);
            int d = env.GetDay();
            int timeKey = d * 1440 + minute;
            if (timeKey != _timeKey) { _timeKey = timeKey; _card.SetDay(_dayWord, d, minute); }
            // _day starts at -1, so the first call also raises _busy.
            if (d != _day) { _day = d; _busy = true; }

            bool daylight = EnvMan.IsDaylight();
            if (daylight != _daylight) { _daylight = daylight; _busy = true; _card.SetDaylight(daylight ? _sun : _moon, daylight); }

            Vector3 dir = env.GetWindDir();
            // The direction angle in the XZ plane, in degrees, measured from +X towards +Z.
            float angle = Mathf.Atan2(dir.z, dir.x) * Mathf.Rad2Deg;
            if (Plugin.WindRelative.Value)
            {
                Camera cam = Utils.GetMainCamera();
                if (cam)
                {
                    Vector3 fwd = cam.transform.forward;
                    // Relative mode subtracts the camera heading and adds 90. Wind blowing along
                    // the camera's forward direction therefore reads 90°.
                    angle = angle - Mathf.Atan2(fwd.z, fwd.x) * Mathf.Rad2Deg + 90f;
                }
            }
            // DeltaAngle handles wrap-around, so 359° against 1° counts as 2°. Changes under 0.25°
            // are ignored.
            if (float.IsNaN(_windAngle) || Mathf.Abs(Mathf.DeltaAngle(angle, _windAngle)) > 0.25f)
            {
                // Only a change in the absolute angle wakes the rig. Turning the camera in
                // relative mode, or the first sample, does not.
                if (!Plugin.WindRelative.Value && !float.IsNaN(_windAngle)) _busy = true;
                _windAngle = angle;
                _card.SetWindAngle(angle);
            }

            float strength = env.GetWindIntensity();
            // The first sample (_strength still -1) is stored without raising _busy. SetStrength
            // still receives every tick's value.
            if (Mathf.Abs(strength - _strength) > 0.02f) { if (_strength >= 0) _busy = true; _strength = strength; }
            _card.SetStrength(strength);

            /* Real time at minute precision, checked twice a second: the strings are
             * rebuilt only when the minute or the clock mode changes. */
            var rc = Plugin.RealClock.Value;
            if (rc == Plugin.ClockMode.Off)
            {
                // In Off mode the real-time rows are cleared once, and the -2 marker prevents
                // repeat calls. The early return also skips the throttle.
                if (_realKey != -2) { _realKey = -2; _card.SetReal(null, null); }
                return;
            }
            if (Time.unscaledTime < _realAt) return;
            _realAt = Time.unscaledTime + 0.5f;
            var dt = DateTime.Now;
            // Minute of day times 4, plus the mode. For example, 13:05 in mode 1 gives 785×4+1 =
            // 3141. This stays unique while the mode value is under 4.
            int realKey = ((dt.Hour * 60 + dt.Minute) * 4) + (int)rc;
            if (realKey != _realKey)
            {
                _realKey = realKey;
                // The invariant culture keeps "tt" as AM/PM and the date digits unchanged whatever
                // the system locale is.
                var culture = CultureInfo.InvariantCulture;
                _card.SetReal(dt.ToString("dd.MM.yyyy", culture),
                              rc == Plugin.ClockMode.H24 ? dt.ToString("HH:mm", culture) : dt.ToString("h:mm tt", culture));
            }
        }

    }
}
