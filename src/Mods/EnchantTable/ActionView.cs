/*
 * Each Tick pushes the source button's plain label text to the gold button only when it differs
 * from the last one sent. While the panel reports work in progress, the countdown becomes an eased
 * progress fraction. When idle, progress is cleared and the source button's interactable state is
 * copied across.
 */
using LanlaNia.Components;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods.EnchantTable
{
    /// <summary>One enchant button: read the panel's own button, mirror its label + enabled state + the
    /// table's private spin-up timer to the shared progress bar, and forward clicks. The button itself
    /// is never re-skinned.</summary>
    internal sealed class ActionView
    {
        public readonly RectTransform Root;
        private readonly GoldButton _button;
        private readonly Button _src;
        private readonly Component _panel; // EnchantingTable / UpgradeTable (private state lives here)
        private readonly Lbl _srcLabel;
        /// <summary>
        /// Starts null, so the first Tick always pushes a label, even an empty one.
        /// </summary>
        private string _last;
        private float _prog;
        private bool _was;

        public bool Busy { get; private set; }

        public ActionView(Transform parent, Component panel, float x, float y, float w)
        {
            _panel = panel;
            _src = El.Get<Button>(panel, "MainButton");
            _srcLabel = Lbl.In(_src);
            _button = new GoldButton(parent, "act", w, Click, 54, false, null);
            _button.Root.anchoredPosition = new Vector2(x, -y);
            _button.Silent = true;
            Root = _button.Root;
        }

        private void Click()
        {
            // A disabled source button is never invoked, whatever the gold button currently shows.
            if (_src && _src.interactable) _src.onClick.Invoke();
        }

        public void Tick(float dt)
        {
            if (!_src) return;
            string t = _srcLabel ? Kit.Plain(_srcLabel.Text) : "";
            if (t != _last)
            {
                _last = t;
                _button.SetLabel(t);
            }
            bool busy = El.Flag(_panel, "_inProgress");
            if (busy != Busy) Busy = busy;
            if (busy)
            {
                float remaining = El.Num(_panel, "_countdown");
                // Example: a countdown of 0.8 or more gives 0, 0.4 gives 0.5, and 0 or below gives
                // 1.
                float target = Mathf.Clamp01(1f - remaining / 0.8f);
                _prog = Kit.Ease(_prog, target, 30f, dt);
                _button.SetProgress(_prog);
                _was = true;
            }
            else
            {
                if (_was)
                {
                    _was = false;
                    // Reset once per run, so the next run eases up from zero.
                    _prog = 0f;
                }
                _button.SetProgress(-1f);
                // Enabled state is only copied while idle; during a run the gold button keeps its
                // last value.
                _button.SetEnabled(_src.interactable);
            }
        }
    }
}
