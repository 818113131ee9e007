// Stand-in for a Star Level System raid's settings (not the mod): its name, how long it lasts in
// seconds and how far around its runner it reaches.
namespace StarLevelSystem.modules.Raids
{
    public class RaidDefinition
    {
        public string Name = "";
        public float Duration;
        public float Radius = 50f;
    }
}
