// The settings window's list of supported mods marks these mods installed under the GUIDs their
// integrations check.
using LanlaNia.Core;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class SupportedTests
    {
        public SupportedTests(GameFixture g) { }

        [Fact]
        public void TheListMarksMultiUserChestOttoFuelAndRunicCraftingInstalled()
        {
            Assert.True(Supported.Find(LanlaNia.Mods.Muc.Guid).Installed);
            Assert.True(Supported.Find(LanlaNia.Mods.OttoFuel.Guid).Installed);
            Assert.True(Supported.Find(Supported.RunicCrafting).Installed);
        }
    }
}
