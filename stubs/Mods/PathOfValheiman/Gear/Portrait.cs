// Stand-in for Path of Valheiman's PassiveTree.Gear.Portrait (not the mod): a small stage of the player
// drawn onto a raw image. Tick dresses it in what the player wears, each piece swapped by TryOn when
// that gives another look; Hide leaves the image blank, Dispose lets the stage go.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ItemData = ItemDrop.ItemData;

namespace PassiveTree.Gear
{
    public class Portrait
    {
        public Func<ItemData, ItemData> TryOn;
        public bool ShowBackground = true;

        private readonly RawImage _target;
        private RenderTexture _stage;

        // What the stage wears, as the game's item names.
        private readonly List<string> Dressed = new List<string>();

        public Portrait(RawImage target) { _target = target; }

        public void Tick(Player player)
        {
            if (_stage == null) _stage = new RenderTexture(256, 352, 16, RenderTextureFormat.ARGB32);
            if (_target) _target.texture = _stage;
            Dressed.Clear();
            foreach (ItemData item in player.GetInventory().GetAllItems())
            {
                if (!player.IsItemEquiped(item)) continue;
                ItemData look = TryOn?.Invoke(item) ?? State.Look(player, item) ?? item;
                if (look != State.Hidden) Dressed.Add(look.m_shared.m_name);
            }
        }

        public void Hide()
        {
            if (_target && _target.texture == _stage) _target.texture = null;
        }

        public void Dispose()
        {
            Hide();
            _stage = null;
            Dressed.Clear();
        }
    }
}
