using LanlaNia.Components;
using LanlaNia.Core;
using UnityEngine;
using static LanlaNia.Core.Prefs;

namespace LanlaNia.Inv;

// Custom text-input dialog. We host our own Dialog, and vanilla keeps routing input through its
// TextInput.m_inputField so Enter, confirm and cancel still reach the original prompt and its callers.

public sealed class TextInputView
{
  const float W = 460f;

  readonly Dialog _dlg;
  readonly SearchBox _input;
  readonly GoldButton _ok;

  CanvasGroup _vanilla;
  TextInput _src;
  string _lang;
  bool _want, _sync, _focus;

  // true while one of our prompts should own Enter/Escape
  public static bool Typing { get; private set; }
  public bool Shown => _dlg.Shown;
  public string Text => _input.Text;

  public TextInputView (Transform parent)
  {
    _dlg = new Dialog (parent, "textinput", W, 100f, Cancel, focusable: false);

    float top = _dlg.ContentTop;
    _input = new SearchBox (_dlg.Panel, "in", _dlg.InnerW);
    _input.Root.anchoredPosition = new Vector2 (28f, -top);
    _input.Changed += v => { if (!_sync && _src != null && _src.m_inputField != null) _src.m_inputField.text = v; };

    _ok = new GoldButton (_dlg.Panel, "ok", 160f, Confirm);
    // Height is content top plus fixed rows: 32 + 18 + 50 + 28 = 128 beyond the top.
    _dlg.SetSize (W, top + 32f + 18f + 50f + 28f);
  }


  void Relocalize ()
  {
    _lang = Loc.Stamp;
    _ok.SetLabel (Loc.TextOk);
    // Button width follows the localized label plus 72 padding, never below 120; a 60-wide label
    // gives 132.
    _ok.SetWidth (Mathf.Max (120f, Ui.Measure (_ok.Text, Loc.TextOk).x + 72f));
    _input.SetPlaceholder (Loc.TextHint);
  }


  void Open (TextInput ti)
  {
    _src = ti;
    if (_lang != Loc.Stamp) Relocalize ();

    string topic = ti.m_topic != null ? ti.m_topic.text : "";
    _dlg.SetTitle (string.IsNullOrEmpty (topic) ? Loc.TextHint : topic, Loc.Cancel);
    _dlg.LayoutFooter (_ok);

    // A limit of 0 is passed on when vanilla has no input field.
    int limit = ti.m_inputField != null ? ti.m_inputField.characterLimit : 0;
    _input.SetLimit (limit);

    // programmatic seed: TMP fires onValueChanged when we assign, and our Changed handler would paste that
    // straight back into the vanilla field, a no-op by equality, but we never want that round trip
    _sync = true;
    _input.SetText (ti.m_inputField != null ? ti.m_inputField.text : "");
    _sync = false;

    _focus = true;
    _want = true;
  }


  void Confirm ()
  {
    // _want guards against a second Confirm or Cancel in the same open, e.g. Enter pressed while
    // the OK button also fires.
    if (!_want || _src == null) return;
    _want = false;
    if (_src.m_inputField != null) _src.m_inputField.text = _input.Text;  // TMP may be stale from the last keystroke
    _src.OnEnter ();
  }


  void Cancel ()
  {
    if (!_want) return;
    _want = false;
    if (_src != null) _src.OnCancel ();
  }


  public void Tick ()
  {
    TextInput ti = TextInput.instance;
    bool vis   = ti != null && ti.m_panel != null && ti.m_panel.activeSelf;
    bool ours  = Plugin.Active && Dialogs.Active;

    // hide vanilla's panel the moment it appears. The panel object has to keep running: it owns the
    // InputField we shadow.
    if (ti != null && ti.m_panel != null) {
      // The CanvasGroup is fetched or added once and cached; alpha then drives both hide and
      // restore without deactivating the vanilla panel.
      if (_vanilla == null) _vanilla = ti.m_panel.GetComponent<CanvasGroup> () ?? ti.m_panel.AddComponent<CanvasGroup> ();
      bool hide = ours;
      if (_vanilla.alpha != (hide ? 0f : 1f)) {
        _vanilla.alpha           = hide ? 0f : 1f;
        _vanilla.blocksRaycasts  = !hide;
        _vanilla.interactable    = !hide;    // blocksRaycasts alone still lets a Tab pulse reach its buttons
      }
    }

    if (vis && ours && !_want) Open (ti);
    // If vanilla closes its own panel, or our UI stops being active, the dialog closes without
    // calling Cancel, so vanilla is not told twice.
    if (_want && (!vis || !ours)) _want = false;   // vanilla closed out from under us
    _dlg.Show (_want);
    _dlg.Tick ();
    Typing = _want;
    if (!_want) return;

    // The dialog is shown in this same tick, so focus waits until its panel is active in the
    // hierarchy, which may be a frame after opening.
    if (_focus && _dlg.Panel.gameObject.activeInHierarchy) { _focus = false; _input.Focus (); }  // focus a frame late: the panel was inactive when we ticked
    _input.Tick (false);

    // Probe is raised only around these key reads, so CraftView can tell these checks apart from
    // its own.
    CraftView.Probe = true;
    bool ok = ZInput.GetKeyDown (KeyCode.Return) || ZInput.GetKeyDown (KeyCode.KeypadEnter);
    bool no = ZInput.GetKeyDown (KeyCode.Escape);
    CraftView.Probe = false;
    // Escape wins when both keys go down in one frame.
    if (no) Cancel ();
    else if (ok) Confirm ();
  }
}
