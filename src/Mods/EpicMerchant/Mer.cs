using System;
using System.Collections.Generic;
using System.Reflection;
using LanlaNia.Mods.EnchantTable;
using UnityEngine;
using UnityEngine.UI;
using Object=UnityEngine.Object;

namespace LanlaNia.Mods.EpicMerchant;

/// <summary>
/// Reflection helpers for Epic Loot's merchant and crafting UI types: cached field lookups, label
/// readers, button presses, currency icons, and hiding a panel's contents.
/// </summary>
internal static class Mer
{
    public static readonly Type PanelT   = Core.TypeLookup.Find("EpicLoot.Adventure.MerchantPanel");
    public static readonly Type BuyT     = Core.TypeLookup.Find("EpicLoot.Adventure.BuyListElement");
    public static readonly Type MapT     = Core.TypeLookup.Find("EpicLoot.Adventure.TreasureMapListElement");
    public static readonly Type BountyT  = Core.TypeLookup.Find("EpicLoot.Adventure.BountyListElement");
    public static readonly Type SuccessT = Core.TypeLookup.Find("EpicLoot.Crafting.CraftSuccessDialog");
    /// <summary>
    /// Missing fields are cached as null too, so a failed lookup is not repeated.
    /// </summary>
    private static readonly Dictionary<Type, Dictionary<string, FieldInfo>> Fields = new(8);

    public static FieldInfo Field(Type t, string name)
    {
        if (t == null) return null;
        if (!Fields.TryGetValue(t, out var m)) Fields[t] = m = new Dictionary<string, FieldInfo>(16);
        if (!m.TryGetValue(name, out var f)) m[name] = f = EnchantTable.El.Quiet(t, name);
        return f;
    }

    /// <summary>The field's raw value, or null when the object or the field is missing.</summary>
    public static object Raw(object o, string name) => o == null ? null : Field(o.GetType(), name)?.GetValue(o);
    /// <summary>
    /// Also returns null when the value is not of type T.
    /// </summary>
    public static T Get<T>(object o, string name) where T : class => Raw(o, name) as T;
    /// <summary>
    /// Returns false when the field is missing or is not a bool.
    /// </summary>
    public static bool Flag(object o, string name) => Raw(o, name) is bool b && b;
    public static string Str(object o, string field)
    {
        Text t = Get<Text>(o, field);
        return t ? t.text : "";
    }
    public static string Label(Button b)
    {
        Text t = b ? b.GetComponentInChildren<Text>(true) : null;
        return t ? t.text : "";
    }
    public static string LabelOf(GameObject g)
    {
        if (!g) return "";
        Text t = g.GetComponentInChildren<Text>(true);
        if (t) return t.text;
        var tmp = g.GetComponentInChildren<TMPro.TMP_Text>(true);
        return tmp ? tmp.text : "";
    }
    /// <summary>
    /// Does nothing for a missing or non-interactable button, just as a real click would.
    /// </summary>
    public static void Press(Button b)
    {
        if (b && b.interactable) b.onClick.Invoke();
    }

    // Currency icons, looked up once from ObjectDB by item name and cached.
    private static readonly Sprite[] CoinIcons = new Sprite[4];
    private static readonly string[] CoinKeys = { "Coins", "ForestToken", "IronBountyToken", "GoldBountyToken" };
    /// <summary>
    /// i must be between 0 and 3. A null icon is not cached, so it is looked up again until
    /// ObjectDB provides it.
    /// </summary>
    public static Sprite Coin(int i)
    {
        if (CoinIcons[i]) return CoinIcons[i];
        ObjectDB odb = ObjectDB.instance;
        var p = odb ? odb.GetItemPrefab(CoinKeys[i]) : null;
        var d = p ? p.GetComponent<ItemDrop>() : null;
        return CoinIcons[i] = d ? d.m_itemData.GetIcon() : null;
    }

    /// <summary>
    /// Covers a panel's children with CanvasGroups so they can be hidden and shown without
    /// deactivating them, and toggles the panel's own Image along with them. Covers are cached per
    /// panel instance and rebuilt when their groups are gone.
    /// </summary>
    private sealed class Cover { public CanvasGroup[] Groups; public Image Img; public bool ImgWas; }
    private static readonly Dictionary<int, Cover> Covers = new(4);

    /// <summary>
    /// Passing true hides the panel and false shows it. Covers are keyed by instance ID and rebuilt
    /// when empty or when their first group has been destroyed.
    /// </summary>
    public static void Hide(Component mp, bool on)
    {
        if (!mp) return;
        int key = mp.GetInstanceID();
        if (!Covers.TryGetValue(key, out Cover c) || c.Groups.Length == 0 || !c.Groups[0])
        {
            // The abandon-bounty dialog and the input blocker are left as they are.
            var kids = new List<CanvasGroup>(8);
            var tf = mp.transform;
            for (int i = 0; i < tf.childCount; i++)
            {
                Transform ch = tf.GetChild(i);
                if (ch.name == "AbandonBountyDialog" || ch.name == "InputBlocker") continue;
                // A child's existing CanvasGroup is reused rather than adding a second one.
                kids.Add(ch.GetComponent<CanvasGroup>() ?? ch.gameObject.AddComponent<CanvasGroup>());
            }
            Image img = mp.GetComponent<Image>();
            Covers[key] = c = new Cover { Groups = kids.ToArray(), Img = img, ImgWas = img && img.enabled };
        }
        for (int i = 0; i < c.Groups.Length; i++)
        {
            var g = c.Groups[i];
            if (!g) continue;
            // Zero alpha and no raycasts keep the children active but invisible and unclickable.
            g.alpha = on ? 0 : 1;
            g.blocksRaycasts = !on;
            g.interactable = !on;
        }
        // The panel's image is only shown again if it was enabled when the cover was built.
        if (c.Img) c.Img.enabled = !on && c.ImgWas;
    }
}
