/*
 * Builds a horizontal Unity UI slider row with a transparent hit area across the whole row, a
 * themed track with a fill inside it, and a round knob, then adds a Slider component wired to
 * those rects. The sprites are baked lazily once and shared by all instances through the static
 * properties. User changes reach the callback only while Plugin.Active is true; SetRange and Set
 * change the slider without firing it.
 */
using System;
using LanlaNia.Core;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components
{
    // One slider handle. The track is the themed bar; the knob is a plain baked circle.
    public sealed class SliderBar
    {
        public const float H = 22f, Track = 8.0f, Knob = 14f, Over = 2f;
        static readonly BoxStyle TrackStyle = new BoxStyle(4f, Palette.Black55, Palette.BrassLine32, 1f);
        static readonly BoxStyle FillStyle  = new BoxStyle(2f, Palette.Hex(0xC99A2A, 1f), Palette.Gold, Palette.Clear, 0f);
        static Sprite _track, _fill, _knob;

        public static Sprite TrackSprite { get { Warm(); return _track; } }
        public static Sprite FillSprite { get { Warm(); return _fill; } }
        public static Sprite KnobSprite { get { Warm(); return _knob; } }

        public static Image Crisp(Image img, Sprite sprite)
        {
            // The multiplier of 2 matches sprites baked at double scale, so sliced borders draw at
            // their logical size.
            img.sprite = sprite; img.color = Color.white; img.type = Image.Type.Sliced; img.pixelsPerUnitMultiplier = 2f;
            return img;
        }

        // Track + fill are sliced sprites baked at a scale of 2.
        static void Warm()
        {
            // The three sprites are assigned together, so a non-null track means all are ready.
            if (_track != null) return;
            _track = Skin.Sliced(16, TrackStyle.Scaled(2f), 0);
            _fill = Skin.Sliced(8, FillStyle.Scaled(2f), 0);
            // The 28-pixel circle is twice Knob, in line with the 2x bake.
            _knob = Skin.Circle(28, new BoxStyle(Knob, Palette.Parchment, Palette.Clear, 0f), 0);
        }

        public readonly RectTransform Root;
        readonly Slider _slider;
        readonly Action<float> _onChange;
        bool _silent;

        CanvasGroup _group;
        public SliderBar(Transform parent, string name, float w, float min, float max, Action<float> onChange)
        {
            _onChange = onChange;
            Root = Ui.TL(parent, name, 0, 0, w, H);
            Ui.Img(Root, null, Palette.Clear).raycastTarget = true; // whole-row hit area, transparent

            var track = Ui.Place(Ui.Node(Root, "track"), 0, 0.5f, 0, 0, w, Track);
            // Anchoring across the full width at vertical center with zero width delta stretches
            // the track to the row width at Track height.
            track.anchorMax = new Vector2(1f, 0.5f); track.sizeDelta = new Vector2(0, Track);
            Crisp(Ui.Img(Ui.Stretch(track, "bg", 0f), null, Color.white), TrackSprite);
            var fa = Ui.Stretch(Ui.Stretch(track, "fa", -2f), "fill", 0f);
            Crisp(Ui.Img(fa, null, Color.white), FillSprite);

            var ha = Ui.Stretch(Root, "ha", 0f);
            // Insetting the handle area by half the knob on each side keeps the knob inside the
            // row; with w = 200 its center travels from 7 to 193.
            ha.offsetMin = new Vector2(Knob / 2f, 0); ha.offsetMax = new Vector2(-(Knob / 2f), 0);
            var h = Ui.Place(Ui.Node(ha, "h"), 0, 0.5f, 0, 0, Knob, -8f);
            var handleImg = Ui.Img(h, KnobSprite, Color.white);
            handleImg.raycastTarget = true; handleImg.preserveAspect = true;

            _slider = Root.gameObject.AddComponent<Slider>();
            _slider.transition = Selectable.Transition.None;
            _slider.fillRect = fa; _slider.handleRect = h;
            _slider.direction = Slider.Direction.LeftToRight;
            _slider.minValue = min; _slider.maxValue = max;
            // _silent blocks the callback during programmatic changes.
            _slider.onValueChanged.AddListener(v => { if (!_silent && Plugin.Active) _onChange(v); });
        }

        public float Value { get { return _slider.value; } }

        public void SetEnabled(bool on)
        {
            // The CanvasGroup is added on the first call and reused afterwards.
            if (_group == null) _group = Root.gameObject.AddComponent<CanvasGroup>();
            _group.interactable = on; _group.blocksRaycasts = on; _group.alpha = on ? 1f : 0.4f;
            _slider.interactable = on;
        }

        /// <summary>
        /// Changing the bounds can clamp the value and raise onValueChanged, so _silent keeps that
        /// from reaching the callback.
        /// </summary>
        public void SetRange(float min, float max) { _silent = true; _slider.minValue = min; _slider.maxValue = max; _silent = false; }
        /// <summary>
        /// Returning early on an equal value skips a redundant assignment.
        /// </summary>
        public void Set(float v) { if (_slider.value == v) return; _silent = true; _slider.value = v; _silent = false; }
    }
}
