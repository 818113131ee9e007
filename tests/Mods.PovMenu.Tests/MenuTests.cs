// Path of Valheiman's logo with the plug-in's menu extras off in its settings file from the start: the
// first main menu shows none.
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class PovFirstMenuTests
    {
        readonly GameFixture _game;
        public PovFirstMenuTests(GameFixture game) { _game = game; }

        [Fact]
        public void TheFirstMainMenuShowsNoLogoWithMenuExtrasOff()
        {
            Assert.False(LanlaNia.Plugin.MenuModExtras.Value);
            Assert.Null(FejdStartup.instance.m_mainMenu.transform.Find("PT_Logo"));
        }
    }
}
