/*
 * VPart pairs a VItem with an amount text and an integer quality; VesPreview bundles flags, texts,
 * an icon and a numeric chance.
 */
using UnityEngine;

namespace LanlaNia.Mods
{
    public struct VPart
    {
        public VItem Item;
        public string Amount;
        public int Quality;
    }

    public struct VesPreview
    {
        public bool CanSelect, CanAttempt, Maxed, HasReq, HasItems, Bless;
        public string Blocked, ReqText, ChanceText, FailText, Next;
        public Sprite ReqIcon;
        public double Chance;
    }
}
