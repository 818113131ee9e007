// Stand-in for Path of Valheiman's PassiveTree.Gear.Portrait (not the mod): a small stage of the player
// drawn onto a raw image (its drawing not rebuilt). Tick puts the stage on the image; Hide leaves the
// image blank, Dispose lets the stage go.
using System;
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

        public Portrait(RawImage target) { _target = target; }

        public void Tick(Player player)
        {
            if (_stage == null) _stage = new RenderTexture(256, 352, 16, RenderTextureFormat.ARGB32);
            if (_target) _target.texture = _stage;
        }

        public void Hide()
        {
            if (_target && _target.texture == _stage) _target.texture = null;
        }

        public void Dispose()
        {
            Hide();
            _stage = null;
        }
    }
}
