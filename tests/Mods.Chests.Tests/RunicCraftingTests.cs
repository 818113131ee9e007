// Runic Crafting: its build HUD patch is taken off at the start, and its crafting and building
// from chests is taken off while the plug-in's own chest crafting is on and put back when, at a
// change of the rules, it is off.
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LanlaNia;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class RunicCraftingTests
    {
        readonly GameFixture _g;
        public RunicCraftingTests(GameFixture g) { _g = g; g.EnterWorld(); g.Tick(2); }

        static bool Runic(MethodBase m) => Harmony.GetPatchInfo(m) is HarmonyLib.Patches p
            && p.Prefixes.Concat(p.Postfixes).Concat(p.Finalizers).Any(x => x.PatchMethod.DeclaringType.Namespace.StartsWith("RunicCrafting"));

        static readonly MethodBase[] FromChests =
        {
            AccessTools.Method(typeof(Player), "HaveRequirementItems"),
            AccessTools.Method(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) }),
            AccessTools.Method(typeof(Player), "ConsumeResources"),
            AccessTools.Method(typeof(Player), "TryPlacePiece"),
            AccessTools.Method(typeof(Player), "UpdatePlacement"),
            AccessTools.Method(typeof(Player), "PlacePiece"),
            AccessTools.Method(typeof(InventoryGui), "DoCrafting"),
            AccessTools.Method(typeof(InventoryGui), "SetupRequirement"),
            AccessTools.Method(typeof(InventoryGui), "SetupRequirementList"),
        };

        [Fact]
        public void ItsBuildPiecePanelPatchIsOffAndItsFuelPatchesStay()
        {
            Assert.False(Runic(AccessTools.Method(typeof(Hud), "SetupPieceInfo")));
            Assert.True(Runic(AccessTools.Method(typeof(Fireplace), "Interact")));
        }

        [Fact]
        public void ItsChestPatchesAreOffWhileThePluginCraftsFromChestsAndBackWhenItStops()
        {
            Assert.DoesNotContain(FromChests, Runic);
            try
            {
                Plugin.FromChests.Value = false;
                Plugin.BuildFromChests.Value = false;
                LanlaNia.Net.Policy.Applied();   // as every change of the rules tells

                Assert.All(FromChests, m => Assert.True(Runic(m)));
            }
            finally
            {
                Plugin.FromChests.Value = true;
                Plugin.BuildFromChests.Value = true;
                LanlaNia.Net.Policy.Applied();
            }
            Assert.DoesNotContain(FromChests, Runic);
        }
    }
}
