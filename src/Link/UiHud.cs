using TalmeVik.API;
using LanlaNia.Hud;

namespace LanlaNia.Link
{
    /// <summary>How TalmeVik.API.HudElements reaches the UI: a stack member of its own.</summary>
    public sealed class UiHud : HudProvider
    {
        public override void Added(HudElement element) => ExtElements.Add(element);
        public override void Removed(HudElement element) => ExtElements.Remove(element);
        public override void Updated(HudElement element) => ExtElements.Update(element);
    }
}
