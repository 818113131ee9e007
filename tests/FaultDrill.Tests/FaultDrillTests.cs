// The compatibility self-check with its shipped table: a replaced game method whose hash differs
// from the table's (the fault drill's stand-in hash, set before the plug-in starts) is reported as
// changed, and the fault badge lights with it.
using System.Runtime.CompilerServices;
using System.Threading;
using LanlaNia.Core;
using LanlaNia.Hud;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class FaultDrillTests
    {
        const string Drilled = "Hud.SetupPieceInfo(Piece)";

        [ModuleInitializer]
        internal static void Drill() => FaultDrill.Change = Drilled;

        readonly GameFixture _g;
        public FaultDrillTests(GameFixture g) { _g = g; }

        [Fact]
        public void AMethodThatDiffersFromTheTableIsReportedAndLightsTheBadge()
        {
            Assert.True(SpinWait.SpinUntil(() => VanillaCheck.Done, 10000));
            Assert.Equal(new[] { Drilled }, VanillaCheck.ChangedKeys());
            Assert.Empty(VanillaCheck.MissingKeys());
            Assert.Contains(_g.LogSince(0), l => l.Contains("TalmeVik UI fault (" + Drilled + "): Valheim 0.220.5 changed this method"));
            _g.Tick(60);
            Assert.True(FaultBadge.Instance.Visible);
            Assert.Contains(Drilled, FaultBadge.Instance.ToastText);
        }
    }
}
