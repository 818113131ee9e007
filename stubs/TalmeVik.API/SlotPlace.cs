// Small working replacement for the shared TalmeVik API (not the published assembly): where the host draws a custom slot.
namespace TalmeVik.API
{
    public enum SlotPlace { Auto, Doll }
}
