/*
 * Connects slot callbacks to CustomStore. Adding a slot resyncs the store, and removing one
 * retires it first. Reads come straight from the store, and writes succeed only while a local
 * player exists.
 */
using TalmeVik.API;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.Link
{
    public sealed class UiSlots : SlotProvider
    {
        public override void Added(SlotDef slot)
        {
            CustomStore.Resync();
        }

        public override void Removed(SlotDef slot)
        {
            CustomStore.Retire(slot);
            CustomStore.Resync();
        }

        public override ItemDrop.ItemData Get(SlotDef slot)
        {
            return CustomStore.ItemOf(slot);
        }

        public override bool Set(SlotDef slot, ItemDrop.ItemData item)
        {
            return Player.m_localPlayer && CustomStore.Put(Player.m_localPlayer, slot, item);
        }
    }
}
