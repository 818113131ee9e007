// The custom cursor follows its settings: on with the mod's style at the size set, off with the
// system style.
using LanlaNia;
using LanlaNia.Hud;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class CursorTests
    {
        public CursorTests(GameFixture game) { }

        [Fact]
        public void CursorFollowsItsStyleAndSize()
        {
            var style = Plugin.CursorStyle.Value; int size = Plugin.CursorSize.Value;
            try
            {
                Plugin.CursorStyle.Value = Plugin.CursorKind.System;
                Assert.False(CursorSkin.Applied);
                Plugin.CursorStyle.Value = Plugin.CursorKind.TalmeVik;
                Plugin.CursorSize.Value = 200;
                Assert.True(CursorSkin.Applied);
                Assert.Equal(128, CursorSkin.Size);
                Assert.True(CursorSkin.Software);
            }
            finally { Plugin.CursorStyle.Value = style; Plugin.CursorSize.Value = size; }
        }
    }
}
