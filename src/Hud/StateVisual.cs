using LanlaNia.Components;
using LanlaNia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    // Feedback por polling (LateUpdate): UIInputHandler so da
    // enter/exit/click/ponteiro. Texto claro ao pairar, esmaecido quando
    // desativado; so a cor do alvo muda entre estados.
    public sealed class HoverTint : MonoBehaviour
    {
        public Graphic Target;
        public Color Normal;
        public Color Hover;
        private Selectable _s;
        private bool _h;
        void Awake()
        {
            _s = GetComponent<Selectable>();
            var ih = GetComponent<UIInputHandler>() ?? gameObject.AddComponent<UIInputHandler>();
            // += adds to any handlers already on the shared UIInputHandler instead
            // of replacing them.
            ih.m_onPointerEnter += _ => _h = true;
            ih.m_onPointerExit += _ => _h = false;
        }
        void OnDisable() { _h = false; }           // saiu do mouse ao fechar; estado ressincroniza
        private int _st = -1;
        void LateUpdate()
        {
            // Disabled (2) overrides hover (1), so a disabled control never lights up under the
            // pointer.
            int st = (_s && !_s.interactable) ? 2 : (_h ? 1 : 0);        // por ESTADO: pinta so na mudanca
            // _st starts at -1, so the first LateUpdate always paints; if Target is missing, _st
            // stays unchanged and painting happens as soon as Target is set.
            if (st == _st || !Target) return;
            _st = st;
            var c = st == 1 ? Hover : Normal;
            // The disabled state scales the alpha of Normal to 35% rather than swapping to a
            // different colour.
            if (st == 2) c.a *= 0.35f;
            Target.color = c;
        }
    }

    // Lista do dropdown abre crescendo na vertical.
    public sealed class DropAnim : MonoBehaviour
    {
        RectTransform _rt;
        float _t = 1f;
        /// <summary>
        /// Resetting _t on every enable replays the animation each time the list opens; the Step
        /// call sets scale 0.9 before the first frame draws.
        /// </summary>
        void OnEnable() { _rt = (RectTransform)transform; _t = 0f; Step(); }
        void LateUpdate()
        {
            if (_t >= 1f) return;
            // At a rate of 7 per second the opening takes about 0.14 s of unscaled time, so it
            // still plays while paused.
            _t = Mathf.Min(1f, _t + Time.unscaledDeltaTime * 7f);
            Step();
        }
        void Step()
        {
            // Cubic ease-out: at _t 0.5, e = 1 - 0.125 = 0.875, so the list has already grown to
            // 0.9875 of its height.
            float e = 1f - (1f - _t) * (1f - _t) * (1f - _t);
            _rt.localScale = new Vector3(1f, 0.9f + 0.1f * e, 1f);
        }
    }

    // Trilho do dropdown = select de 3 estados (Focus quando aberto ou pairado).
    public sealed class SelectState : MonoBehaviour
    {
        public Image Box;
        public Image Icon;
        public RectTransform Chev;          // chevron gira ao abrir
        public Sprite Normal, Focus;
        private TMPro.TMP_Dropdown _d;
        private bool _h;
        void Awake()
        {
            _d = GetComponent<TMPro.TMP_Dropdown>();
            var ih = GetComponent<UIInputHandler>() ?? gameObject.AddComponent<UIInputHandler>();
            ih.m_onPointerEnter += _ => _h = true;
            ih.m_onPointerExit += _ => _h = false;
        }
        void OnDisable() { _h = false; }
        private int _st = -1;
        private float _r;   // angulo atual do chevron (gira suave ao abrir/fechar)
        void LateUpdate()
        {
            if (!_d) return;
            bool open = _d.IsExpanded;
            // chevron gira a velocidade constante ate o alvo
            float tr = open ? 180f : 0f;
            if (_r != tr && Chev)
            {
                // At 1500 degrees per second a half turn finishes in about 0.12 s; MoveTowards
                // lands exactly on the target, so the != test stops afterwards.
                _r = Mathf.MoveTowards(_r, tr, Time.unscaledDeltaTime * 1500f);
                Chev.localEulerAngles = new Vector3(0f, 0f, _r);
            }
            // aberto ou pairado = Focus; desativado = esmaecido
            int st = (open ? 2 : (_h ? 1 : 0)) | (_d.interactable ? 0 : 4);
            if (st == _st) return;                    // por ESTADO: pinta so na mudanca
            _st = st;
            // Any low bit (hover or open) selects the Focus sprite and the gold icon; the disabled
            // bit only dims the alpha.
            bool lit = (st & 3) != 0;
            if (Box)
            {
                Box.sprite = lit ? Focus : Normal;
                Box.color = (st & 4) != 0 ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
            }
            if (Icon) Icon.color = lit ? Palette.Gold : Palette.Ash;
        }
    }

    // item do dropdown (Toggle proprio) ganha ouro ao ser selecionado
    public sealed class ItemSkin : MonoBehaviour
    {
        private Toggle _t;
        private TMP_Text _l;
        void Awake() { _t = GetComponent<Toggle>(); _l = GetComponentInChildren<TMP_Text>(true); }
        private int _s = -1;
        void LateUpdate()
        {
            if (!_t || !_l) return;
            int s = _t.isOn ? 1 : 0;
            if (s == _s) return;
            _s = s;
            // _s starts at -1, so the label is coloured on the first frame even while the item is
            // off.
            _l.color = s == 1 ? Palette.Gold : Palette.Parchment;
        }
    }

    // Transforma o Toggle do prefab (Background + Checkmark) num switch com
    // trilho e bolinha deslizante. isOn pode mudar por varios caminhos; por
    // isso LateUpdate, por ESTADO.
    public sealed class SwitchSkin : MonoBehaviour
    {
        public bool Right;              // o trilho encosta na direita
        private const float W = 40f, H = 22f, Knob = 16f, Inset = 3f;
        private Toggle _tg;
        private Image _track, _knob;
        private RectTransform _knobRt;
        private Sprite _off, _on;
        private bool _ready;

        // aplica a skin uma unica vez por Toggle
        public static void Add(Toggle tg, System.Collections.Generic.HashSet<int> seen, bool right)
        {
            var c = tg.GetComponent<SwitchSkin>() ?? tg.gameObject.AddComponent<SwitchSkin>();
            // _ready is set at the start of Init, so a second Add on the same Toggle does nothing,
            // even if Init returned early.
            if (c._ready) return;
            c.Right = right;
            c.Init(seen);
        }
        void Init(System.Collections.Generic.HashSet<int> seen)
        {
            _ready = true;
            _tg = GetComponent<Toggle>();
            if (!_tg) return;
            _tg.transition = Selectable.Transition.None;   // fade nativo viraria um terceiro estado

            var bg = GetComponent<Image>();                // resquicio do prefab
            // The instance IDs of every image this switch repaints are added to seen, so the
            // caller can tell them apart from stock graphics.
            if (bg) { seen?.Add(bg.GetInstanceID()); bg.enabled = false; }

            var tr = transform.Find("Background");
            if (!tr && _tg.targetGraphic && _tg.targetGraphic.transform != transform)
                tr = _tg.targetGraphic.transform;          // prefab sem filho nomeado: usa o targetGraphic como trilho
            // The checkmark comes from the Toggle's graphic, or failing that from a child named
            // Checkmark under the track.
            var kn = _tg.graphic ? _tg.graphic.transform : (tr ? tr.Find("Checkmark") : null);
            // With graphic cleared, Toggle no longer shows or hides the knob; Apply controls the
            // knob's visibility instead.
            _tg.graphic = null;                         // desliga o fade nativo do checkmark

            _off = LanlaNia.Components.SwitchBox.Track(false);
            _on = LanlaNia.Components.SwitchBox.Track(true);

            // viewport 40x22; alinhado a direita, mantem a largura original
            var root = (RectTransform)transform;
            // Right-aligned switches keep the root's width, and the track anchors to the right
            // edge inside it.
            if (!Right) root.sizeDelta = new Vector2(W, root.sizeDelta.y);

            if (tr)
            {
                _track = tr.GetComponent<Image>();
                var trr = (RectTransform)tr;
                float ts = Right ? 1f : 0f;
                trr.anchorMin = trr.anchorMax = new Vector2(ts, 0.5f);
                trr.pivot = new Vector2(ts, 0.5f);                 // encosta na margem da lateral
                trr.sizeDelta = new Vector2(W, H);
                trr.anchoredPosition = Vector2.zero;
                if (_track)
                {
                    seen?.Add(_track.GetInstanceID());
                    _track.sprite = _off;
                    _track.type = Image.Type.Sliced;               // 9-slice
                    _track.color = Color.white;
                    _track.enabled = true;
                    _track.raycastTarget = true;                   // clique no trilho (area maior que knob+hitbox)
                    _track.pixelsPerUnitMultiplier = 2f;           // 2x densidade: bordas nitidas
                }
                var o = tr.GetComponent<Outline>();
                if (o) o.enabled = false;
            }
            if (kn)
            {
                _knob = kn.GetComponent<Image>();
                _knobRt = (RectTransform)kn;
                // The knob is reparented to the track so its x offset is measured from the track's
                // left edge; without a track it uses the root.
                _knobRt.SetParent(tr ? tr : transform, false);
                _knobRt.anchorMin = _knobRt.anchorMax = new Vector2(0f, 0.5f);
                _knobRt.pivot = new Vector2(0f, 0.5f);
                _knobRt.sizeDelta = new Vector2(Knob, Knob);
                if (_knob)
                {
                    seen?.Add(_knob.GetInstanceID());
                    _knob.sprite = LanlaNia.Components.SwitchBox.KnobSprite;
                    _knob.preserveAspect = true;
                    _knob.type = Image.Type.Simple;                // overlay limpo, antialiased
                    _knob.color = Color.white;
                    _knob.enabled = true;
                    _knob.raycastTarget = false;                   // nao rouba o clique do trilho
                    _knob.canvasRenderer.SetAlpha(1f);
                }
                var o = kn.GetComponent<Outline>();
                if (o) o.enabled = false;
            }
            Apply(true);
        }
        void OnEnable() { if (_ready && _tg) Apply(true); }            // re-instanciado: estado atual, sem deslizar
        private float _x = -1f;
        private int _state = -1;
        void LateUpdate()
        {
            // A SwitchSkin added without Add initializes itself on its first frame, with no seen
            // set.
            if (!_ready) Init(null);               // 1o frame: usa o isOn atual, sem deslizar
            if (_tg) Apply(false);
        }
        private void Apply(bool snap)
        {
            bool on = _tg.isOn;
            // Knob x runs from Inset to W - Knob - Inset: with W 40, Knob 16 and Inset 3, off sits
            // at 3 and on at 21, leaving 3 units free at each end.
            float target = on ? W - Knob - Inset : Inset;   // bolinha junto da margem esquerda/direita
            // _x starts at -1, so the first Apply places the knob directly instead of sliding it
            // in from the edge.
            if (snap || _x < 0f) _x = target;               // 1o frame: posicao certa, sem animar
            else if (_x != target) _x = Mathf.MoveTowards(_x, target, Time.unscaledDeltaTime * 160f);
            if (_knobRt && _knobRt.anchoredPosition.x != _x)
                _knobRt.anchoredPosition = new Vector2(_x, 0f);   // so grava quando MUDA (build por frame)
            // Bit 1 is on and bit 2 is disabled, so all four combinations are distinct and each
            // change repaints once.
            int st = (on ? 1 : 0) + (_tg.interactable ? 0 : 2);
            if (st == _state) return;                        // por ESTADO: pinta so na mudanca
            _state = st;
            if (_knob)                                      // re-afirma visibilidade e alpha
            {                                               // no canvasRenderer (o que o render le)
                if (!_knob.enabled) _knob.enabled = true;
                _knob.canvasRenderer.SetAlpha(1f);
            }
            if (_track)
            {
                _track.sprite = on ? _on : _off;            // trilho claro pintado no ON
                _track.color = _tg.interactable ? Color.white : new Color(1f, 1f, 1f, 0.45f);
            }
        }
    }
}
