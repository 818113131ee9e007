// Stand-in for Path of Valheiman's PassiveTree.UI.ItemTooltip (not the mod): the model of its item
// tooltip. Build reads the item's affixes from its data ("pt.affix.<n>" = "name|effect", in order),
// tinted in the item's rarity; an affix with no effect on the item says so and warns. TypeWord is the
// item's kind in its words.
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.UI
{
    public static class ItemTooltip
    {
        public const string AffixKey = "pt.affix.";

        public sealed class Model
        {
            public List<Affix> Affixes = new List<Affix>();
            public string TypeWord;
        }

        public sealed class Affix
        {
            public string Name;
            public string Effect;
            public Color Tint;
            public Sprite Socket;
            public bool Warn;
        }

        public static Model Build(ItemDrop.ItemData item)
        {
            var model = new Model { TypeWord = L.T(item.IsEquipable() ? (item.m_shared.m_armor > 0f ? "type.armor" : "type.weapon") : "type.item") };
            Rarity.Style style = Rarity.Of(item);
            Color tint = style != null ? style.Name : Color.white;
            for (int i = 0; item.m_customData.TryGetValue(AffixKey + i, out string entry); i++)
            {
                int bar = entry.IndexOf('|');
                string name = bar < 0 ? entry : entry.Substring(0, bar);
                string effect = bar < 0 ? "" : entry.Substring(bar + 1);
                bool none = effect.Length == 0;
                model.Affixes.Add(new Affix { Name = name, Effect = none ? L.T("no effect") : effect, Tint = tint, Warn = none });
            }
            return model;
        }
    }
}
