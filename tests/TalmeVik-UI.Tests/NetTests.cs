// Server rules and the build check: a client joining a host, both in this process (the game's
// in-memory sockets). The local side (ZNet.instance) is the host or the client; the other ZNet
// stands for the other machine, running the same plug-in.
using System;
using System.Linq;
using BepInEx.Configuration;
using LanlaNia.Net;
using TMPro;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// In the "game" collection the sessions never overlap other tests that replace ZNet.instance.
    /// </summary>
    [Collection("game")]
    public class NetTests
    {
        readonly GameFixture _game;
        public NetTests(GameFixture game) { _game = game; }

        // A host and a client ZNet; the world's own ZNet (if any) steps aside until Dispose.
        sealed class Session : IDisposable
        {
            /// <summary>
            /// Both sides are real ZNet components in this process; Join links them through the
            /// game's in-memory sockets.
            /// </summary>
            public readonly ZNet Host, Client;
            readonly ZNet _was = ZNet.instance;
            /// <summary>
            /// The world's ZNet and ZRoutedRpc are kept at construction so Dispose can put them
            /// back.
            /// </summary>
            readonly ZRoutedRpc _wasRouted = ZRoutedRpc.instance;
            readonly GameFixture _game;

            public Session(GameFixture game, bool localHost, string password = "")
            {
                _game = game;
                // ZNet.instance is cleared, and creation order follows localHost, so that the side
                // made first is the one meant to be local.
                ZNet.instance = null;
                if (localHost) { Host = Make(true, password); Client = Make(false, ""); }
                else { Client = Make(false, ""); Host = Make(true, password); }
                game.Tick();
            }

            static ZNet Make(bool server, string password)
            {
                // SetServer runs before each AddComponent, so every ZNet is created under its own
                // server flag and password; the client always gets an empty password.
                ZNet.SetServer(server, server, password, null);
                return new GameObject(server ? "test host" : "test client").AddComponent<ZNet>();
            }

            /// <summary>
            /// Returns the client's peer for the host, which the tests use as toHost to register or
            /// invoke RPCs.
            /// </summary>
            public ZNetPeer Join() => Client.Connect(Host, "Bob");

            public void Dispose()
            {
                // Both sides are shut down and destroyed, and a tick is run, before the saved
                // instances are restored.
                Client.Shutdown();
                Host.Shutdown();
                UnityEngine.Object.Destroy(Client.gameObject);
                UnityEngine.Object.Destroy(Host.gameObject);
                _game.Tick();
                ZNet.instance = _was;
                ZRoutedRpc.instance = _wasRouted;
                // The notices the session queued are read and put away, none is left for later.
                for (int i = 0; i < 10; i++)
                {
                    Frames.Tick(0.5f);
                    if (LanlaNia.Hud.NoticeModal.Open) _game.Press(KeyCode.Escape);
                }
            }
        }

        /// <summary>
        /// Returns null when no notice object exists or when the notice is closed, so the tests can
        /// poll it.
        /// </summary>
        static string NoticeTitle()
        {
            var go = GameObject.Find("LanlaNia_Notice");
            return go && LanlaNia.Hud.NoticeModal.Open ? go.transform.Find("root/box/title").GetComponent<TextMeshProUGUI>().text : null;
        }

        [Fact]
        public void HostPushesItsRulesToAJoiningClientAndAgainOnChange()
        {
            int mark = _game.LogMark, errors = _game.Errors.ToString().Length;
            using (var s = new Session(_game, localHost: true))
            {
                s.Join();
                _game.Tick(4);
                string[] log = _game.LogSince(mark);
                Assert.Contains(log, l => l.Contains("hosting with server rules"));
                // The client logs the slot count it received, which must equal the host's
                // configured value.
                Assert.Contains(log, l => l.Contains("server rules applied - slots " + Policy.CfgSlots.Value));
                Assert.Contains(log, l => l.Contains("passed the build check"));
                int was = Policy.CfgSlots.Value;
                mark = _game.LogMark;
                // Changing the host's slot setting pushes the rules again; it is set back at once
                // so the shared config is unchanged.
                Policy.CfgSlots.Value = 48;
                _game.Tick(2);
                Policy.CfgSlots.Value = was;
                Assert.Contains(_game.LogSince(mark), l => l.Contains("server rules applied - slots 48"));
            }
            Assert.Equal("", _game.Errors.ToString().Substring(errors));
        }

        [Fact]
        public void ClientWaitsThenFollowsTheServerAndShowsTheRulesOnce()
        {
            _game.EnterWorld();
            int errors = _game.Errors.ToString().Length;
            using (var s = new Session(_game, localHost: false))
            {
                s.Join();
                // Right after joining, before any tick, the client waits with 64 slots and no
                // taking from chests.
                Assert.Equal(Policy.Mode.Waiting, Policy.State);
                Assert.Equal(64, Policy.MaxSlots);
                Assert.False(Policy.CanFromChests);
                _game.Tick(4);
                Assert.Equal(Policy.Mode.Server, Policy.State);
                Assert.Equal(Policy.CfgSlots.Value, Policy.MaxSlots);
                // Polls for up to 200 frames, since the notice appears some time after the rules
                // arrive.
                for (int i = 0; i < 200 && NoticeTitle() == null; i++) _game.Tick();
                Assert.Equal(LanlaNia.Core.Loc.SrvRulesTitle, NoticeTitle());
                _game.Press(KeyCode.Escape);
                // Once per server: rules the host pushes later bring no second notice.
                s.Host.GetPeers()[0].m_rpc.Invoke(Policy.RpcName, Policy.Build());
                for (int i = 0; i < 6; i++) Frames.Tick(0.5f);
                Assert.Null(NoticeTitle());
            }
            Assert.Equal("", _game.Errors.ToString().Substring(errors));
        }

        // The "nonce" pair of a rules package, read from a copy.
        static string NonceIn(ZPackage pkg)
        {
            var p = new ZPackage(pkg.GetArray());
            if (p.Size() == 0) return null;
            p.ReadInt(); p.ReadString();
            for (int n = p.ReadInt(), i = 0; i < n; i++)
            {
                string k = p.ReadString(), v = p.ReadString();
                if (k == "nonce") return v;
            }
            return null;
        }

        // Runs seconds of game time in long frames.
        void Wait(float seconds) { for (float t = 0; t < seconds; t += 0.5f) Frames.Tick(0.5f); }

        [Fact]
        public void ServerWithoutTheModFallsBackToVanillaLimitsAfterFiveSeconds()
        {
            _game.EnterWorld();
            int mark = _game.LogMark;
            using (var s = new Session(_game, localHost: false))
            {
                s.Join();
                // Unregistering the rules RPC on the host makes it behave like a server without
                // the mod, so no rules ever come back.
                s.Host.GetPeers()[0].m_rpc.Unregister(Policy.RpcName);
                Wait(4f);
                Assert.Equal(Policy.Mode.Waiting, Policy.State);
                // After 4 s the client still waits, and by 5.5 s it has given up, so the limit
                // lies between them.
                Wait(1.5f);
                Assert.Equal(Policy.Mode.NoMod, Policy.State);
                Assert.Equal(32, Policy.MaxSlots);
                Assert.False(Policy.CanQuickStack);
                Assert.Contains(_game.LogSince(mark), l => l.Contains("the server did not answer"));
                for (int i = 0; i < 200 && NoticeTitle() == null; i++) _game.Tick();
                Assert.Equal(LanlaNia.Core.Loc.SrvNoModTitle, NoticeTitle());
                _game.Press(KeyCode.Escape);
            }
            // Once the session is disposed, the client goes back to its own settings.
            Assert.Equal(Policy.Mode.Own, Policy.State);
        }

        [Fact]
        public void HostThatDoesNotEnforceLeavesClientsTheirOwnSettings()
        {
            // Enforce is turned off before the session starts; the finally block turns it back on.
            Policy.Enforce.Value = false;
            int mark = _game.LogMark;
            try
            {
                using (var s = new Session(_game, localHost: false))
                {
                    s.Join();
                    _game.Tick(4);
                    Assert.Equal(Policy.Mode.Own, Policy.State);
                    Assert.Null(Policy.Cur);
                    Assert.Contains(_game.LogSince(mark), l => l.Contains("enforces nothing"));
                }
            }
            finally { Policy.Enforce.Value = true; }
        }

        [Fact]
        public void ClientWithAChangedBuildGetsLockedVanillaLimits()
        {
            _game.EnterWorld();
            int mark = _game.LogMark;
            using (var s = new Session(_game, localHost: false))
            {
                var toHost = s.Join();
                // A build that signs with something else than the number the server sent.
                toHost.m_rpc.Register<ZPackage>(Policy.RpcName, (rpc, pkg) =>
                {
                    string nonce = NonceIn(pkg);
                    if (nonce != null) Integrity.Answer(rpc, nonce + "0");
                    else Policy.Handle(rpc, pkg);
                });
                _game.Tick(6);
                string[] log = _game.LogSince(mark);
                Assert.Contains(log, l => l.Contains("wrong signature - vanilla limits applied"));
                Assert.Contains(log, l => l.Contains("did not accept this TalmeVik UI build"));
                // A failed signature still applies rules, but locked ones at vanilla limits, 32
                // slots.
                Assert.True(Policy.Cur.Locked);
                Assert.Equal(32, Policy.MaxSlots);
                for (int i = 0; i < 200 && NoticeTitle() == null; i++) _game.Tick();
                Assert.Equal(LanlaNia.Core.Loc.SrvLockedTitle, NoticeTitle());
                _game.Press(KeyCode.Escape);
            }
        }

        [Fact]
        public void SilentClientIsDisconnectedAfterFifteenSecondsWhenKicking()
        {
            // The check is set to kick, and the finally block puts it back to Restrict.
            Integrity.Verify.Value = Integrity.Action.Kick;
            int mark = _game.LogMark;
            try
            {
                using (var s = new Session(_game, localHost: true))
                {
                    var toHost = s.Join();
                    // An empty handler means the client never answers the build check.
                    toHost.m_rpc.Register<ZPackage>(Policy.RpcName, (rpc, pkg) => { });
                    _game.Tick(4);
                    Assert.Single(s.Host.GetPeers());
                    // 16 seconds passes the 15-second limit, after which the host drops the peer
                    // and the client has none left.
                    Wait(16f);
                    Assert.Empty(s.Host.GetPeers());
                    Assert.Contains(_game.LogSince(mark), l => l.Contains("did not answer the build check in 15 s") && l.Contains("disconnected"));
                    Assert.Empty(s.Client.GetPeers());
                }
            }
            finally { Integrity.Verify.Value = Integrity.Action.Restrict; }
        }

        [Fact]
        public void ServerPasswordIsAskedInThePopupAndSent()
        {
            // The host is made with a password, so joining has to ask for it.
            _game.EnterWorld();
            using (var s = new Session(_game, localHost: false, password: "secret"))
            {
                s.Join();
                _game.Tick(3);
                Assert.True(LanlaNia.Hud.PopupView.Typing);
                Assert.True(LanlaNia.Patches.PasswordPatches.Shown);
                // Until the password is sent, the host counts no connected peer.
                Assert.Empty(s.Host.GetConnectedPeers());
                Input.Type("secret");
                _game.Tick(2);
                _game.Press(KeyCode.Return);
                _game.Tick(4);
                Assert.False(LanlaNia.Patches.PasswordPatches.Shown);
                Assert.Single(s.Host.GetConnectedPeers());
                Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
            }
        }

        static void Pairs(ZPackage p, params string[] kv)
        {
            // Writes the pair count first, then keys and values in turn, so 12 strings give a
            // count of 6.
            p.Write(kv.Length / 2);
            for (int i = 0; i < kv.Length; i++) p.Write(kv[i]);
        }

        [Fact]
        public void RulesOffTheWireAreClampedAndClientsCannotPushThem()
        {
            int mark = _game.LogMark;
            using (var s = new Session(_game, localHost: false))
            {
                var toHost = s.Join();
                _game.Tick(4);
                // The client invokes the rules on the host, which the host logs as ignored.
                toHost.m_rpc.Invoke(Policy.RpcName, Policy.Build());
                // A host of another build: values out of range, a key this build doesn't know,
                // and the keys it leaves out.
                var pkg = new ZPackage();
                // The package claims format 7 and version "9.9", and carries unknown and
                // out-of-range entries.
                pkg.Write(7);
                pkg.Write("9.9");
                Pairs(pkg, "slots", "99", "chestrange", "1000", "radar", "7", "recyclerate", "2.5", "future", "1", "wallet", "yes");
                var fromHost = s.Host.GetPeers()[0].m_rpc;
                fromHost.Invoke(Policy.RpcName, pkg);
                _game.Tick(3);
                string[] log = _game.LogSince(mark);
                Assert.Contains(log, l => l.Contains("a client tried to push server rules, ignored"));
                Assert.Contains(log, l => l.Contains("the server runs version 9.9"));
                // The values are clamped: slots 99 become 64, chest range 1000 becomes 100, radar
                // 7 becomes On, and recycle rate 2.5 becomes 1.
                Assert.Equal((64, 100f, Policy.RadarMode.On, 1f), (Policy.MaxSlots, Policy.Cur.ChestRange, Policy.Radar, Policy.MaxRecycleRate));
                // Keys absent from the package take these defaults, and the unknown keys "future"
                // and "wallet" turn on nothing.
                Assert.Equal((false, false, true), (Policy.CanWallet, Policy.CanKeySlots, Policy.CanShowAll));
                // A format it can't read, or a package shorter than its count, leaves the rules in force.
                pkg = new ZPackage();
                pkg.Write(0);
                fromHost.Invoke(Policy.RpcName, pkg);
                pkg = new ZPackage();
                // The count says 3 pairs but only one follows, so reading fails partway and the
                // earlier rules stay in force.
                pkg.Write(1);
                pkg.Write("1.2.8");
                pkg.Write(3);
                pkg.Write("slots");
                pkg.Write("40");
                fromHost.Invoke(Policy.RpcName, pkg);
                _game.Tick(3);
                log = _game.LogSince(mark);
                Assert.Contains(log, l => l.Contains("unknown server rules format 0"));
                Assert.Contains(log, l => l.Contains("could not read the server rules"));
                Assert.Equal((Policy.Mode.Server, 64), (Policy.State, Policy.MaxSlots));
            }
        }

        /// <summary>
        /// Looks an entry up in the plug-in's server config under the "Server" section and casts
        /// it; a wrong T throws.
        /// </summary>
        static ConfigEntry<T> Server<T>(string key) =>
            (ConfigEntry<T>)LanlaNia.Plugin.ServerConfig[new ConfigDefinition("Server", key)];

        [Fact]
        public void BuildCheckTakesListedBuildsAndJudgesAddons()
        {
            // A string that is not this build's hash, used as another build.
            string other = new string('c', 64);
            // The own hash is accepted in upper case, so the comparison ignores case.
            Assert.True(Integrity.Allowed(Integrity.SelfHex.ToUpperInvariant()));
            Assert.False(Integrity.Allowed(other));
            var allowed = Server<string>("AllowedBuilds");
            var denied = Server<string>("DeniedAddons");
            var addonBuilds = Server<string>("AllowedAddonBuilds");
            BepInEx.Bootstrap.Chainloader.Register(typeof(DataTests.TestAddon));
            try
            {
                // A comma-separated list with spaces; the other build is accepted once listed,
                // while "abc" is still refused.
                allowed.Value = "abc, " + other.ToUpperInvariant();
                Assert.True(Integrity.Allowed(other));
                Assert.False(Integrity.Allowed("abc"));
                var addon = LanlaNia.Core.Addons.Register("test.addon", "Test Addon");
                // An add-on entry takes the form guid@version#hash; mine carries the registered
                // hash and changed carries another.
                string mine = "test.addon@1.0.0#" + addon.Hash, changed = "test.addon@1.0.0#" + other;
                Assert.Null(Integrity.AddonProblem(mine));
                // A null entry counts as no problem.
                Assert.Null(Integrity.AddonProblem(null));
                Assert.Contains("runs another build of the add-on test.addon", Integrity.AddonProblem(changed));
                addonBuilds.Value = other;
                // Listing the other hash among allowed add-on builds clears the mismatch.
                Assert.Null(Integrity.AddonProblem(changed));
                denied.Value = "x.y, test.addon";
                // A denied add-on fails even with its own hash.
                Assert.Contains("does not allow", Integrity.AddonProblem(mine));
            }
            finally
            {
                // The finally block clears all three lists and removes the test add-on from the
                // Addons list and from the Chainloader.
                allowed.Value = denied.Value = addonBuilds.Value = "";
                LanlaNia.Core.Addons.All.RemoveAll(x => x.Guid == "test.addon");
                BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("test.addon");
            }
        }

        /// <summary>
        /// An empty postfix that only gives another Harmony owner a patch on Loc.Dist.
        /// </summary>
        static void Compat(ref string __result) { }

        [Fact]
        public void AnotherModPatchingTheUiFailsTheCheckWhereNotAllowed()
        {
            var other = new HarmonyLib.Harmony("other.mod.compat");
            other.Patch(HarmonyLib.AccessTools.Method(typeof(LanlaNia.Core.Loc), "Dist"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(NetTests), nameof(Compat)));
            var foreign = Server<bool>("AllowForeignPatches");
            int mark = _game.LogMark;
            try
            {
                // Foreign names the owner of a patch that does not belong to the plug-in.
                Assert.Equal("other.mod.compat", Integrity.Foreign());
                using (var s = new Session(_game, localHost: true))
                {
                    s.Join();
                    _game.Tick(4);
                }
                Assert.Contains(_game.LogSince(mark), l => l.Contains("has other mods patching TalmeVik UI: other.mod.compat"));
                // While foreign patches are allowed the host logs the other mod, yet the build
                // check still passes.
                Assert.Contains(_game.LogSince(mark), l => l.Contains("passed the build check"));
                foreign.Value = false;
                mark = _game.LogMark;
                using (var s = new Session(_game, localHost: true))
                {
                    s.Join();
                    _game.Tick(4);
                }
                // With foreign patches not allowed, the same session leads to vanilla limits.
                Assert.Contains(_game.LogSince(mark), l => l.Contains("has other mods patching TalmeVik UI: other.mod.compat - vanilla limits applied"));
            }
            finally
            {
                foreign.Value = true;
                other.UnpatchAll("other.mod.compat");
            }
            // After UnpatchAll no foreign owner is left, so Foreign returns an empty string.
            Assert.Equal("", Integrity.Foreign());
        }
    }
}
