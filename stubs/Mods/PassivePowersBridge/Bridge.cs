// Stand-in for the Passive Powers bridge to this UI (not the mod): the plug-in class. It patches the
// game's guardian power display, under its own GUID as Harmony id, so that every selected power is
// drawn there as well.
using BepInEx;
using HarmonyLib;

namespace PassivePowersBridge
{
    [BepInPlugin("exampleuser.valheim.passivepowers.lanlania", "PassivePowers TalmeVik UI", "1.0.0")]
    public class Bridge : BaseUnityPlugin
    {
        void Awake()
        {
            var h = new Harmony("exampleuser.valheim.passivepowers.lanlania");
            h.Patch(AccessTools.Method(typeof(Hud), "UpdateGuardianPower"), postfix: new HarmonyMethod(typeof(GuardianPowers), nameof(GuardianPowers.Draw)));
        }
    }
}
