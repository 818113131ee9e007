// Small working replacement for the shared TalmeVik API (not the published assembly): what a custom slot does with its item.
namespace TalmeVik.API
{
    // Storage: holds an item; Equipment: holds it and wears it; Linked: shows what the owner's Source names and
    // takes the items it Accepts; Show: shows what Source names.
    public enum SlotMode { Storage, Equipment, Linked, Show }
}
