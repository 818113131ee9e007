// Stand-in for the game's ServerOptionsGUI (not the game): the world modifiers dialog of the start
// game panel: preset buttons, modifier sliders and toggles, a tooltip line and Done.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class ServerOptionsGUI : MonoBehaviour
{
    static readonly string[] s_sliders = { "combat", "deathpenalty", "resources", "raids", "portals" };
    static readonly string[] s_toggles = { "nobuildcost", "passivemobs", "nomap" };

    public GameObject m_presetsRoot;
    public GameObject m_modifiersRoot;
    public GameObject m_doneButton;
    public TMP_Text m_toolTipText;
    WorldPresets m_preset;

    void Awake()
    {
        RectTransform panel = GuiParts.Rect(transform, "panel");
        GuiParts.Text(panel, "topic", "$menu_serveroptions");
        m_presetsRoot = GuiParts.Node(panel, "Presets");
        GuiParts.Text(m_presetsRoot.transform, "Presets Text", "$menu_presets");
        foreach (WorldPresets p in System.Enum.GetValues(typeof(WorldPresets)))
        {
            GameObject go = GuiParts.Node(m_presetsRoot.transform, p.ToString(), false);
            go.AddComponent<KeyButton>().m_preset = p;
            go.SetActive(true);
        }
        m_modifiersRoot = GuiParts.Node(panel, "Modifiers");
        GuiParts.Text(m_modifiersRoot.transform, "Customize Text", "$menu_modifiers");
        foreach (string s in s_sliders)
        {
            GameObject row = GuiParts.Node(m_modifiersRoot.transform, s);
            GuiParts.Text(row.transform, "label", "$menu_" + s);
            GuiParts.Text(row.transform, "value_label");
            GuiParts.Add<KeySlider>(row.transform, "Slider").m_toolTip = "$menu_" + s + "_tooltip";
        }
        foreach (string t in s_toggles) GuiParts.Add<KeyToggle>(m_modifiersRoot.transform, t).m_toolTip = "$menu_" + t + "_tooltip";
        m_toolTipText = GuiParts.Text(panel, "Tooltip");
        m_doneButton = GuiParts.Button(panel, "Done", () => FejdStartup.instance.OnServerOptionsDone()).gameObject;
    }

    /// <summary>
    /// Only stores the preset in this stub, while the game's dialog also sets its sliders and
    /// toggles to that preset's values.
    /// </summary>
    internal void SetPreset(WorldPresets preset) => m_preset = preset;

    internal void ShowTooltip(string tip) => m_toolTipText.text = Localization.instance.Localize(tip);

    public static string GetWorldModifierSummary(IEnumerable<string> keys, bool alwaysShowHeader, string divider)
    {
        var parts = new List<string>();
        foreach (string k in keys) parts.Add("$menu_" + k.ToLowerInvariant());
        return parts.Count == 0 && !alwaysShowHeader ? "" : "$menu_modifiers: " + string.Join(divider, parts);
    }
}
