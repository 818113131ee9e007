using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Net;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Map
{
    /// <summary>
    /// A quick line (dashes moving along it from the pin) from the map pin under the cursor to every
    /// map pin it is linked with, shown for a short while after the pointer leaves the pin.
    /// </summary>
    public sealed class PortalLinks
    {
        const float DrawTime = .45f, FadeTime = .5f, Flow = 34f, Gap = 17f;

        sealed class Line
        {
            public RectTransform Rt;
            public DashLine Img;
        }

        readonly MapView _view;
        readonly RectTransform _host;
        readonly List<Line> _lines = new(8);
        readonly List<Minimap.PinData> _linked = new(8);
        readonly List<Minimap.PinData> _shown = new(8);
        /// <summary>
        /// Rescans of the same hovered pin wait at least 0.5 s.
        /// </summary>
        float _next;            // earliest rescan for the same pin (hover moves every frame)
        bool _active;
        float _t0, _until;      // animation start; deadline refreshed while the pointer is on the pin
        Minimap.PinData _hover;

        public PortalLinks(MapView view, RectTransform overlay)
        {
            _view = view;
            _host = Ui.Stretch(overlay, "portallinks");
            // First sibling, so the lines draw beneath the other overlay children such as the
            // pins.
            _host.SetAsFirstSibling();
        }

        Line Get(int i)
        {
            if (i < _lines.Count) return _lines[i];
            var l = new Line();
            l.Rt = Ui.Node(_host, "l" + i);
            l.Rt.anchorMin = l.Rt.anchorMax = new Vector2(.5f, .5f);
            l.Img = l.Rt.gameObject.AddComponent<DashLine>();
            l.Img.raycastTarget = false;
            _lines.Add(l);
            return l;
        }

        // Pin position in the links overlay's space.
        Vector2 Local(Vector3 world)
        {
            var s = _view.WorldToLocal(world);
            var stage = _view.MapRect.TransformPoint(new Vector3(s.x, s.y, 0));
            var p = _host.InverseTransformPoint(stage);
            return new Vector2(p.x, p.y);
        }

        void Hide()
        {
            for (int i = 0; i < _lines.Count; i++)
                if (_lines[i].Rt.gameObject.activeSelf) _lines[i].Rt.gameObject.SetActive(false);
        }

        void Stop()
        {
            // Blink 1 puts pins back at full opacity before the lists are dropped.
            for (int i = 0; i < _shown.Count; i++) MapPins.Blink(_shown[i], 1f);
            if (_hover != null) MapPins.Blink(_hover, 1f);
            _shown.Clear();
            _active = false;
            _hover = null;
            Hide();
        }

        bool Same()
        {
            // Order matters: the same pins in another order count as changed and restart the
            // animation.
            if (_shown.Count != _linked.Count) return false;
            for (int i = 0; i < _linked.Count; i++)
                if (_shown[i] != _linked[i]) return false;
            return true;
        }

        public void Tick(Minimap.PinData hover)
        {
            var mm = Minimap.instance;
            if (!Plugin.Active || !Plugin.MapPortalLinks.Value || !Policy.CanLiveMarks ||
                !mm || mm.m_mode != Minimap.MapMode.Large)
            {
                Stop();
                return;
            }

            float now = Time.unscaledTime;
            if (hover != null)
            {
                if (hover != _hover || now >= _next)
                {
                    _next = now + .5f;
                    LiveMarks.PortalLinked(hover, _linked);
                    // A rescan that finds the same links keeps the running animation and its start
                    // time; only a new pin or a changed set restarts it.
                    if (_linked.Count > 0 && (!_active || hover != _hover || !Same()))
                    {
                        // Switching pins first restores the old pins' blink, so none are left
                        // dimmed.
                        if (_hover != null && hover != _hover) Stop();
                        _active = true;
                        _t0 = now;
                        _hover = hover;
                        _shown.Clear();
                        _shown.AddRange(_linked);
                    }
                }
                // While the pointer stays on the pin, the deadline keeps moving; after it leaves,
                // lines stay for MapPortalLinkTime.
                if (_active && hover == _hover) _until = now + Plugin.MapPortalLinkTime.Value;
            }

            // A hover with no links never sets _active, so nothing is drawn.
            if (!_active || now >= _until)
            {
                Stop();
                return;
            }

            var from = Local(_hover.m_pos);
            float t = Mathf.Clamp01((now - _t0) / DrawTime);
            // Ease-out: at t = 0.5 the reveal is already 0.75.
            float reveal = 1f - ((1f - t) * (1f - t));
            // Alpha falls over the final 0.5 s: 0.25 s left gives 0.5.
            float alpha = Mathf.Clamp01((_until - now) / FadeTime);

            int used = 0;
            for (int i = 0; i < _shown.Count; i++)
            {
                var delta = Local(_shown[i].m_pos) - from;
                // Gap is inset at both ends (2 * 17 = 34 = Flow), so len is the distance between
                // the inset endpoints.
                float len = delta.magnitude - Flow;     // from the source pin to the target pin
                // Pins closer than Flow + 8 on screen get no line.
                if (len < 8f) continue;

                var l = Get(used++);
                if (!l.Rt.gameObject.activeSelf) l.Rt.gameObject.SetActive(true);

                // Ends at the target pin, rests this far off its dot; same inset at the source.
                var dir = delta.normalized;
                var start = from + dir * Gap;
                var end = from + delta - dir * Gap;

                l.Rt.localPosition = (Vector3)((start + end) * .5f);
                // The quad lies along its local x, so it is rotated to the direction of delta.
                l.Rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
                l.Rt.sizeDelta = new Vector2(len, 4f);
                l.Img.Fill = reveal;
                l.Img.Phase = (now - _t0) * Flow;
                l.Img.color = new Color(1f, .82f, .4f, .95f * alpha);
                l.Img.SetVerticesDirty();
            }

            for (int i = used; i < _lines.Count; i++)
                if (_lines[i].Rt.gameObject.activeSelf) _lines[i].Rt.gameObject.SetActive(false);

            // Pulses between 0.3 and 1 at 10 rad/s, which is about 1.6 Hz.
            float blink = .3f + .7f * (.5f + .5f * Mathf.Sin((now - _t0) * 10f));
            MapPins.Blink(_hover, blink);
            for (int i = 0; i < _shown.Count; i++) MapPins.Blink(_shown[i], blink);
        }
    }

    /// <summary>
    /// A stretched quad along its own x with a dash pattern: dashes cross the whole rect at a fixed
    /// stride shifted by the phase, so the gaps keep their size when the line grows.
    /// Fill reveals the line from the pin side.
    /// </summary>
    public sealed class DashLine : MaskableGraphic
    {
        public float Dash = 9f, Gap = 7f;
        public float Fill = 1f;     // 0..1 along the line
        public float Phase;         // units along the line; advanced by the flow animation

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            float stride = Dash + Gap;
            float end = r.xMin + (r.width * Mathf.Clamp01(Fill));
            // The pattern starts up to one stride before the rect, so dashes slide in smoothly as
            // Phase grows; clipping to xMin trims the first dash.
            float x = r.xMin - Mathf.Repeat(Phase, stride);
            var color = (Color32)this.color;     // alpha travels in here

            while (x < end)
            {
                float a = Mathf.Max(x, r.xMin);
                float b = Mathf.Min(x + Dash, end);
                if (b > a)
                {
                    int v = vh.currentVertCount;
                    vh.AddVert(new Vector3(a, r.yMin), color, Vector2.zero);
                    vh.AddVert(new Vector3(a, r.yMax), color, Vector2.zero);
                    vh.AddVert(new Vector3(b, r.yMax), color, Vector2.zero);
                    vh.AddVert(new Vector3(b, r.yMin), color, Vector2.zero);
                    vh.AddTriangle(v, v + 1, v + 2);
                    vh.AddTriangle(v + 2, v + 3, v);
                }
                x += stride;
            }
        }
    }
}
