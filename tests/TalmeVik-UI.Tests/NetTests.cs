// Server rules and the build check: a client joining a host, both in this process (the game's
// in-memory sockets). The local side (ZNet.instance) is the host or the client; the other ZNet
// stands for the other machine, running the same plug-in.
using System;
using System.Linq;
using LanlaNia.Net;
using TMPro;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class NetTests
    {
        readonly GameFixture _game;
        public NetTests(GameFixture game) { _game = game; }

        // A host and a client ZNet; the world's own ZNet (if any) steps aside until Dispose.
        sealed class Session : IDisposable
        {
            public readonly ZNet Host, Client;
            readonly ZNet _was = ZNet.instance;
            readonly ZRoutedRpc _wasRouted = ZRoutedRpc.instance;
            readonly GameFixture _game;

            public Session(GameFixture game, bool localHost, string password = "")
            {
                _game = game;
                ZNet.instance = null;
                if (localHost) { Host = Make(true, password); Client = Make(false, ""); }
                else { Client = Make(false, ""); Host = Make(true, password); }
                game.Tick();
            }

            static ZNet Make(bool server, string password)
            {
                ZNet.SetServer(server, server, password, null);
                return new GameObject(server ? "test host" : "test client").AddComponent<ZNet>();
            }

            public ZNetPeer Join() { var p = Client.Connect(Host, "Bob"); return p; }

            public void Dispose()
            {
                Client.Shutdown();
                Host.Shutdown();
                UnityEngine.Object.Destroy(Client.gameObject);
                UnityEngine.Object.Destroy(Host.gameObject);
                _game.Tick();
                ZNet.instance = _was;
                ZRoutedRpc.instance = _wasRouted;
            }
        }

        static string NoticeTitle()
        {
            var go = GameObject.Find("LanlaNia_Notice");
            return go && LanlaNia.Hud.NoticeModal.Open ? go.transform.Find("root/box/title").GetComponent<TextMeshProUGUI>().text : null;
        }

        [Fact]
        public void HostPushesItsRulesToAJoiningClientAndAgainOnChange()
        {
            int mark = _game.LogMark;
            using (var s = new Session(_game, localHost: true))
            {
                s.Join();
                _game.Tick(4);
                string[] log = _game.LogSince(mark);
                Assert.Contains(log, l => l.Contains("hosting with server rules"));
                Assert.Contains(log, l => l.Contains("server rules applied - slots " + Policy.CfgSlots.Value));
                Assert.Contains(log, l => l.Contains("passed the build check"));
                int was = Policy.CfgSlots.Value;
                mark = _game.LogMark;
                Policy.CfgSlots.Value = 48;
                _game.Tick(2);
                Policy.CfgSlots.Value = was;
                Assert.Contains(_game.LogSince(mark), l => l.Contains("server rules applied - slots 48"));
            }
            Assert.Equal("", _game.Errors.ToString());
        }

        [Fact]
        public void ClientWaitsThenFollowsTheServerAndShowsTheRulesOnce()
        {
            _game.EnterWorld();
            using (var s = new Session(_game, localHost: false))
            {
                s.Join();
                Assert.Equal(Policy.Mode.Waiting, Policy.State);
                Assert.Equal(64, Policy.MaxSlots);
                Assert.False(Policy.CanFromChests);
                _game.Tick(4);
                Assert.Equal(Policy.Mode.Server, Policy.State);
                Assert.Equal(Policy.CfgSlots.Value, Policy.MaxSlots);
                for (int i = 0; i < 200 && NoticeTitle() == null; i++) _game.Tick();
                Assert.Equal(LanlaNia.Core.Loc.SrvRulesTitle, NoticeTitle());
                _game.Press(KeyCode.Escape);
                _game.Tick(30);
                Assert.Null(NoticeTitle());
            }
            Assert.Equal("", _game.Errors.ToString());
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
                s.Host.GetPeers()[0].m_rpc.Unregister(Policy.RpcName);
                Wait(4f);
                Assert.Equal(Policy.Mode.Waiting, Policy.State);
                Wait(1.5f);
                Assert.Equal(Policy.Mode.NoMod, Policy.State);
                Assert.Equal(32, Policy.MaxSlots);
                Assert.False(Policy.CanQuickStack);
                Assert.Contains(_game.LogSince(mark), l => l.Contains("the server did not answer"));
                for (int i = 0; i < 200 && NoticeTitle() == null; i++) _game.Tick();
                Assert.Equal(LanlaNia.Core.Loc.SrvNoModTitle, NoticeTitle());
                _game.Press(KeyCode.Escape);
            }
            Assert.Equal(Policy.Mode.Own, Policy.State);
        }

        [Fact]
        public void HostThatDoesNotEnforceLeavesClientsTheirOwnSettings()
        {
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
            Integrity.Verify.Value = Integrity.Action.Kick;
            int mark = _game.LogMark;
            try
            {
                using (var s = new Session(_game, localHost: true))
                {
                    var toHost = s.Join();
                    toHost.m_rpc.Register<ZPackage>(Policy.RpcName, (rpc, pkg) => { });
                    _game.Tick(4);
                    Assert.Single(s.Host.GetPeers());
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
            _game.EnterWorld();
            using (var s = new Session(_game, localHost: false, password: "secret"))
            {
                s.Join();
                _game.Tick(3);
                Assert.True(LanlaNia.Hud.PopupView.Typing);
                Assert.True(LanlaNia.Patches.PasswordPatches.Shown);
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
    }
}
