// Stand-in for the Unity engine type UnityEngine.UI.Slider (not the engine): only what the plug-in uses.
// The value is clamped to min..max (rounded when wholeNumbers), invokes onValueChanged when it changes, and places the
// fill and handle rects along the track by their anchors.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        public enum Direction { LeftToRight = 0 }

        public class SliderEvent : UnityEvent<float> { }

        float m_MinValue;
        float m_MaxValue = 1f;
        bool m_WholeNumbers;
        float m_Value;
        RectTransform m_FillRect;
        RectTransform m_HandleRect;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public Direction direction { get; set; } = Direction.LeftToRight;
        public RectTransform fillRect { get { return m_FillRect; } set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get { return m_HandleRect; } set { m_HandleRect = value; UpdateVisuals(); } }

        public float minValue { get { return m_MinValue; } set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value, true); UpdateVisuals(); } }
        public float maxValue { get { return m_MaxValue; } set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value, true); UpdateVisuals(); } }
        public bool wholeNumbers { get { return m_WholeNumbers; } set { if (m_WholeNumbers == value) return; m_WholeNumbers = value; Set(m_Value, true); UpdateVisuals(); } }

        public virtual float value { get { return m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; } set { Set(value, true); } }

        public float normalizedValue
        {
            get { return Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, value); }
        }

        float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            return m_WholeNumbers ? Mathf.Round(v) : v;
        }

        void Set(float input, bool sendCallback)
        {
            float v = ClampValue(input);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }

        // Left to right: the fill spans 0..value along x (a Filled image takes the value as its fill amount instead),
        // the handle sits at the value; both span the whole height.
        void UpdateVisuals()
        {
            float n = normalizedValue;
            if (m_FillRect != null)
            {
                Image fill = m_FillRect.GetComponent<Image>();
                bool filled = fill != null && fill.type == Image.Type.Filled;
                if (filled) fill.fillAmount = n;
                m_FillRect.anchorMin = new Vector2(0f, 0f);
                m_FillRect.anchorMax = new Vector2(filled ? 1f : n, 1f);
            }
            if (m_HandleRect != null)
            {
                m_HandleRect.anchorMin = new Vector2(n, 0f);
                m_HandleRect.anchorMax = new Vector2(n, 1f);
            }
        }
    }
}
