// Stand-in for the game's CraftingStation (not the game): a station (workbench...) that recipes and
// pieces need nearby; its level rises with the extensions placed around it.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;
    public bool m_showBasicRecipies;
    public bool m_upgrader;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
    public EffectList m_craftItemDoneEffects = new EffectList();

    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    private List<StationExtension> m_attachedExtensions = new List<StationExtension>();

    private void Awake()
    {
        m_allStations.Add(this);
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    public void AddExtension(StationExtension ext)
    {
        if (!m_attachedExtensions.Contains(ext)) m_attachedExtensions.Add(ext);
    }

    public int GetLevel(bool checkExtensions = true)
    {
        if (!checkExtensions) return 1;
        m_attachedExtensions.RemoveAll(e => !e);
        return 1 + m_attachedExtensions.Count;
    }

    /// <summary>
    /// This check always passes here, so no message is ever shown and a station without a roof or
    /// fire can still be used; the game's station checks its roof and fire needs and, when
    /// showMessage is set, tells the player which one is missing.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage) => true;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation st in m_allStations)
            if (st && st.m_name == name && Vector3.Distance(st.transform.position, point) <= st.m_rangeBuild) return st;
        return null;
    }

    // The build range ring shows for a moment (it is not drawn here).
    public float m_areaMarkerUntil;
    public void ShowAreaMarker() => m_areaMarkerUntil = Time.time + 0.5f;

    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation best = null;
        float bestDist = float.MaxValue;
        foreach (CraftingStation st in m_allStations)
        {
            if (!st || st.m_name != name) continue;
            float d = Vector3.Distance(st.transform.position, point);
            if (d <= range && d < bestDist) { best = st; bestDist = d; }
        }
        return best;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        Player player = user as Player;
        if (repeat || !player || !CheckUsable(player, true)) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance) InventoryGui.instance.Show(null, 3);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
