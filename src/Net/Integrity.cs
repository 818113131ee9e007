using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Net
{
    /// <summary>Every player that joins a hosted world must run the same TalmeVik UI build as
    /// the server. Host and client both hash their own loaded TalmeVik-UI.dll. The server
    /// gives each incoming connection a one-time number. The answer that follows is the
    /// client's DLL hash signed with that number (HMAC-SHA256). A player that never
    /// answers, or answers with another build, is restricted to the vanilla limits or
    /// disconnected. A determined cheater can always hand-edit a client DLL. This check
    /// catches an outdated or foreign build and a recompiled copy with changed limits.
    ///
    /// The client also names the other mods that patch TalmeVik UI's own methods. The server
    /// logs them and, with AllowForeignPatches = false, fails such a player.
    /// Version 2 also carries the client's add-on report (Addons.Report). The server
    /// fails a player who runs an add-on it has not allowed (DeniedAddons) or who runs
    /// another build of an add-on the server has installed itself (CheckAddonBuilds).
    /// Such a player is treated like a foreign build, with the Restrict / Kick choice below.</summary>
    public static class Integrity
    {
        public const string RpcName = "LanlaNia_Proof";

        /// <summary>Verify Clients. Off = no check and nothing is hashed.</summary>
        public enum Action
        {
            Off,
            Restrict,
            Kick
        }

        /// <summary>A player's answer carries the wire-format version, the TalmeVik UI version,
        /// the DLL hash, the MAC, the foreign-patch list and the Addons report. A corrupt or
        /// foreign packet fails the check. Version 1 is an answer without the add-on report,
        /// from an older client, and is judged on the build alone.</summary>
        private const int Wire = 2;

        /// <summary>
        /// Seconds of real time, measured with realtimeSinceStartup.
        /// </summary>
        private const float Timeout = 15f;

        /// <summary>Verify Clients.</summary>
        public static ConfigEntry<Action> Verify { get; private set; }

        /// <summary>
        /// The check also needs Policy.Enforce; with enforcement off, no number is issued and no
        /// answer is judged.
        /// </summary>
        public static bool On => Verify != null && Verify.Value != Action.Off && Policy.Enforce.Value;

        private static ConfigEntry<string> _allowed;
        private static ConfigEntry<bool> _foreign;

        /// <summary>Add-ons players are not allowed to run here.</summary>
        private static ConfigEntry<string> _deniedAddons;

        /// <summary>Fail a player whose copy of an add-on this server also has is not the
        /// same build (the server's hash, or an AllowedAddonBuilds extra).</summary>
        private static ConfigEntry<bool> _checkAddons;
        private static ConfigEntry<string> _allowedAddons;
        private static HashSet<string> _deniedSet;
        private static HashSet<string> _allowedAddonSet;
        private static byte[] _self;

        public static void Bind(ConfigFile cfg)
        {
            Verify = cfg.Bind("Server", "VerifyClients", Action.Restrict,
                "Check that every joining player runs exactly the same TalmeVik UI build as this server: " +
                "the server sends a one-time number with its rules and the client answers with a SHA-256 " +
                "of its TalmeVik-UI.dll signed with that number. Restrict = a player with a changed, " +
                "older or unknown build (or no answer in 15 s) gets the vanilla limits; Kick = such a " +
                "player is disconnected; Off = no check. Needs Enforce = true. This stops outdated and " +
                "edited builds, not a determined cheater: a client can always lie about its own files. " +
                "Only used while this game hosts the world.");
            _allowed = cfg.Bind("Server", "AllowedBuilds", "",
                "Extra TalmeVik-UI.dll SHA-256 hashes (comma-separated) accepted besides the server's own " +
                "build, e.g. a preview build some players test. The server log prints the hash of every " +
                "rejected player. Only used while this game hosts the world.");
            _foreign = cfg.Bind("Server", "AllowForeignPatches", true,
                "Accept players whose other mods patch TalmeVik UI's own code with Harmony (compatibility " +
                "patches do this). False = such players fail the check as well. They are always listed in " +
                "the server log. Only used while this game hosts the world.");
            _deniedAddons = cfg.Bind("Server", "DeniedAddons", "",
                "TalmeVik UI add-ons (plugin ids, comma-separated) players may not use here, e.g. " +
                "talmeVik.valheim.ui.radar. A player with one of them fails the build check " +
                "(see VerifyClients). The add-on itself reports its id, so a renamed copy is not " +
                "caught; to limit the radar softly use Radar / MaxRadarRange / RadarMonsters instead. " +
                "Only used while this game hosts the world.");
            _checkAddons = cfg.Bind("Server", "CheckAddonBuilds", true,
                "When this server has a TalmeVik UI add-on installed, a player's copy of it must be the " +
                "same build (same SHA-256) or listed in AllowedAddonBuilds; otherwise the player fails " +
                "the build check. Add-ons the server does not have are not compared. Only used while " +
                "this game hosts the world.");
            _allowedAddons = cfg.Bind("Server", "AllowedAddonBuilds", "",
                "Extra add-on DLL SHA-256 hashes (comma-separated) accepted besides the server's own " +
                "add-on builds. The server log prints the hash of every rejected add-on. Only used while " +
                "this game hosts the world.");
            // Clearing the cached sets makes a config edit take effect on the next check without a
            // restart.
            _allowed.SettingChanged += (_, __) => _allowSet = null;
            _deniedAddons.SettingChanged += (_, __) => _deniedSet = null;
            _allowedAddons.SettingChanged += (_, __) => _allowedAddonSet = null;
        }

        private static byte[] Self()
        {
            if (_self != null) return _self;
            try
            {
                using (var sha = SHA256.Create())
                    _self = sha.ComputeHash(File.ReadAllBytes(typeof(Plugin).Assembly.Location));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("TalmeVik UI: could not hash its own DLL (" + e.Message + "), the build check will fail.");
                // An all-zero hash never equals a real build's hash, so on this path every client
                // is rejected unless its hash is listed in AllowedBuilds.
                _self = new byte[32];
            }
            // _selfHex is set on both paths, so SelfHex is never null once Self has run.
            _selfHex = Hex(_self);
            return _self;
        }

        /// <summary>The own build hash, lower-case hex. It is computed once, on first use.</summary>
        public static string SelfHex { get { Self(); return _selfHex; } }

        /// <summary>Hashes the own build ahead of time while the check is not off.</summary>
        public static void Warm() { if (Verify != null && Verify.Value != Action.Off) Self(); }
        private static string _selfHex;
        private static HashSet<string> _allowSet;

        public static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();

        public static byte[] FromHex(string s)
        {
            // Only an exact SHA-256 in hex is accepted: 64 characters give 32 bytes. Null, the
            // wrong length or a non-hex character yields null.
            if (s == null || s.Length != 64) return null;
            var b = new byte[32];
            for (int i = 0; i < 32; i++)
            {
                int hi = Nib(s[i * 2]), lo = Nib(s[i * 2 + 1]);
                if (hi < 0 || lo < 0) return null;
                // Example: "3f" gives hi 3 and lo 15, so (3 << 4) | 15 = 63.
                b[i] = (byte)((hi << 4) | lo);
            }
            return b;
        }

        private static int Nib(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        public static string Mac(string nonce, byte[] hash, string version)
        {
            var ver = Encoding.UTF8.GetBytes(version ?? "");
            var msg = new byte[hash.Length + ver.Length];
            Buffer.BlockCopy(hash, 0, msg, 0, hash.Length);
            Buffer.BlockCopy(ver, 0, msg, hash.Length, ver.Length);
            // The one-time number is the HMAC key, so a signature recorded for one connection does
            // not match another connection's number.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(nonce)))
                return Hex(hmac.ComputeHash(msg));
        }

        public static bool Allowed(string hash)
        {
            if (string.IsNullOrEmpty(hash)) return false;
            // Lower-casing matches SelfHex and the allow list, which are both lower case, so a
            // hash in upper case still matches.
            hash = hash.ToLowerInvariant();
            if (hash == SelfHex) return true;
            if (_allowSet == null)
            {
                _allowSet = new HashSet<string>();
                foreach (var s in (_allowed != null ? _allowed.Value : "").Split(new[] { ',', ';', ' ', '\n' }))
                {
                    var t = s.Trim().ToLowerInvariant();
                    // Entries that are not 64 characters long are dropped, so a typo cannot become
                    // a short accepted value. The set is rebuilt lazily after the config changes
                    // (see Bind).
                    if (t.Length == 64) _allowSet.Add(t);
                }
            }
            return _allowSet.Contains(hash);
        }

        /// <summary>Other mods' Harmony patches on TalmeVik UI's own methods, as "id", or as
        /// "id@assembly" (or "id@dynamic") when a patch uses TalmeVik UI's own id. Patches
        /// declared in TalmeVik UI itself are left out.</summary>
        public static string Foreign()
        {
            var own = typeof(Plugin).Assembly;
            // The ordinal sorted set removes duplicates and gives a stable order to the list that
            // is sent and logged.
            var found = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var m in Harmony.GetAllPatchedMethods())
            {
                if (m == null || m.DeclaringType == null || m.DeclaringType.Assembly != own) continue;
                var info = Harmony.GetPatchInfo(m);
                if (info == null) continue;
                Owners(info.Prefixes, own, found);
                Owners(info.Postfixes, own, found);
                Owners(info.Transpilers, own, found);
                Owners(info.Finalizers, own, found);
            }
            return string.Join(",", found);
        }

        private static void Owners(System.Collections.ObjectModel.ReadOnlyCollection<Patch> list, Assembly own, SortedSet<string> set)
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                var da = p.PatchMethod != null ? p.PatchMethod.DeclaringType : null;
                // Patches declared in this plugin's own assembly are skipped, so only other mods
                // are reported.
                if (da != null && da.Assembly == own) continue;
                // A foreign patch that uses this plugin's own Harmony id is tagged with its
                // assembly (or "dynamic" when it has no declaring type), so it cannot pass as the
                // plugin itself.
                set.Add(p.owner != "talmeVik.valheim.ui" ? p.owner :
                        p.owner + "@" + (da != null ? da.Assembly.GetName().Name : "dynamic"));
            }
        }

        private static string NewNonce()
        {
            var b = new byte[16];
            // 16 random bytes become a 32-character hex number.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Hex(b);
        }

        /// <summary>Host side: one number per new connection.
        /// Returns null when the check is off or the peer is already judged.</summary>
        public static string Issue(ZRpc rpc)
        {
            if (!On || rpc == null) return null;
            // At is the time of the first Issue, and Tick measures the Timeout from it. Example:
            // issued at 100.0 s, still unanswered at 115.1 s, the peer is failed.
            if (!Peers.TryGetValue(rpc, out var p)) Peers[rpc] = p = new Peer { At = Time.realtimeSinceStartup };
            // State 0 = waiting for an answer, 1 = passed, 2 = failed. A judged peer gets no new
            // number. A waiting peer keeps its first number, so repeated calls always hand out the
            // same value.
            if (p.State != 0) return null;
            return p.Nonce != null ? p.Nonce : (p.Nonce = NewNonce());
        }

        public static bool Failed(ZRpc rpc) => rpc != null && Peers.TryGetValue(rpc, out var p) && p.State == 2;

        /// <summary>Client side: sign our DLL hash, version and add-on report with the server's
        /// number and send them with the foreign-patch list. Without a number nothing is sent.</summary>
        public static void Answer(ZRpc rpc, string nonce)
        {
            if (rpc == null || string.IsNullOrEmpty(nonce)) return;
            var pkg = new ZPackage();
            string addons;
            // A failing report is sent as empty, which the server reads as having no add-ons.
            try { addons = Addons.Report(); } catch { addons = ""; }
            pkg.Write(Wire);
            pkg.Write("1.2.8");
            pkg.Write(SelfHex);
            // The version string and add-on report are folded into the signed message, so the
            // server can detect either being altered after signing. It must stay byte-for-byte the
            // same as the string the server rebuilds in Handle, including the "|" separator.
            pkg.Write(Mac(nonce, Self(), "1.2.8|" + addons));
            string foreign;
            // "?" stands for a list that could not be built. Being non-empty, it counts as foreign
            // patches on the server.
            try { foreign = Foreign(); } catch { foreign = "?"; }
            pkg.Write(foreign);
            pkg.Write(addons);
            try { rpc.Invoke(RpcName, pkg); }
            catch (Exception e) { Plugin.Log.LogWarning("TalmeVik UI: could not answer the server's build check (" + e.Message + ")."); }
        }

        /// <summary>Host side: one client's answer.</summary>
        public static void Handle(ZRpc rpc, ZPackage pkg)
        {
            var znet = ZNet.instance;
            if (znet == null || !znet.IsServer() || !On || rpc == null) return;
            // Only a peer that was issued a number and is still undecided (State 0) is judged. A
            // second answer after a pass or fail is ignored, so a passed player cannot be
            // re-judged and a failed one cannot retry on the same connection.
            if (!Peers.TryGetValue(rpc, out var p) || p.State != 0 || p.Nonce == null) return;
            string who = Name(rpc), ver, hash, mac, foreign;
            string addons = null;
            int wire;
            try
            {
                wire = pkg.ReadInt();
                // A wire version above 2 is still read as version 2, and any extra fields after
                // the add-on report are ignored.
                if (wire < 1) { Fail(rpc, p, who + " sent an unknown build check format"); return; }
                ver = pkg.ReadString();
                hash = pkg.ReadString();
                mac = pkg.ReadString();
                foreign = pkg.ReadString();
                if (wire >= 2) addons = pkg.ReadString();
            }
            catch { Fail(rpc, p, who + " sent an unreadable build check"); return; }

            var bin = FromHex(hash);
            if (bin == null) { Fail(rpc, p, who + " sent a malformed build hash"); return; }
            if (!Allowed(hash))
            {
                Fail(rpc, p, who + " runs an unknown TalmeVik UI build " + ver +
                    " (sha256 " + hash + "); add it to [Server] AllowedBuilds to accept it");
                return;
            }
            // version-2 clients bind their add-on report to the MAC (v1 signed the version alone)
            if (!string.Equals(Mac(p.Nonce, bin, addons == null ? ver : ver + "|" + addons), mac, StringComparison.OrdinalIgnoreCase))
            {
                Fail(rpc, p, who + " answered the build check with a wrong signature");
                return;
            }
            // A version-2 answer is only checked against the add-on rules after its MAC has
            // matched, so the report being judged is the one that was signed.
            if (foreign.Length > 0)
            {
                if (!_foreign.Value) { Fail(rpc, p, who + " has other mods patching TalmeVik UI: " + foreign); return; }
                Plugin.Log.LogInfo("TalmeVik UI: " + who + " has other mods patching TalmeVik UI: " + foreign + ".");
            }
            var problem = AddonProblem(addons);
            if (problem != null) { Fail(rpc, p, who + " " + problem); return; }
            p.State = 1;
            Plugin.Log.LogInfo("TalmeVik UI: " + who + " passed the build check (" + ver + (string.IsNullOrEmpty(addons) ? "" : ", add-ons " + addons) + ").");
        }

        /// <summary>A separated config value as a set of trimmed entries; hashes only when asked.</summary>
        private static HashSet<string> Set(ConfigEntry<string> e, bool hashes)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in (e != null ? e.Value : "").Split(new[] { ',', ';', ' ', '\n' }))
            {
                var t = s.Trim();
                if (t.Length == 0) continue;
                if (hashes && t.Length != 64) continue;
                set.Add(t);
            }
            return set;
        }

        /// <summary>The first thing wrong with a player's add-on report - a denied add-on
        /// (DeniedAddons) or a different build of one of this server's add-ons
        /// (CheckAddonBuilds / AllowedAddonBuilds) - phrased the way Fail's log lines
        /// read; null when there is nothing wrong or no report.</summary>
        public static string AddonProblem(string addons)
        {
            // A version-1 client sends no report, so it is judged on the build alone.
            if (addons == null) return null;
            if (_deniedSet == null) _deniedSet = Set(_deniedAddons, false);
            if (_allowedAddonSet == null) _allowedAddonSet = Set(_allowedAddons, true);
            // The first problem found is returned, so the log names one add-on even when several
            // are wrong.
            foreach (var e in addons.Split(new[] { ';' }))
            {
                if (e.Length == 0) continue;
                // An entry looks like "id@...#hash". The hash is taken only when "#" comes after
                // "@". With no "@" (at = -1), an entry that has any "#" still yields a hash, but
                // the id is then the whole entry.
                int at = e.IndexOf('@'), hash = e.LastIndexOf('#');
                string id = at > 0 ? e.Substring(0, at) : e;
                string h = hash > at ? e.Substring(hash + 1) : "";
                if (_deniedSet.Contains(id))
                    return "uses the add-on " + id + ", which this server does not allow ([Server] DeniedAddons)";
                if (_checkAddons != null && _checkAddons.Value)
                {
                    var a = Addons.Find(id);
                    // Only add-ons this server has installed are compared. An add-on the server
                    // does not have passes unless it is denied.
                    if (a != null && a.Installed && !string.Equals(a.Hash, h, StringComparison.OrdinalIgnoreCase) && !_allowedAddonSet.Contains(h))
                        return "runs another build of the add-on " + id + " (sha256 " + h + ", the server has " + a.Hash +
                            "); add it to [Server] AllowedAddonBuilds to accept it";
                }
            }
            return null;
        }

        /// <summary>Host side: expire unanswered clients, remove disconnects. The due players
        /// are gathered first - a disconnect must never run inside the Peers enumeration.</summary>
        public static void Tick()
        {
            if (Peers.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            // Due is filled before any Fail or Remove runs. A kick removes the entry from Peers,
            // and changing a Dictionary while it is being enumerated throws.
            Due.Clear();
            foreach (var kv in Peers)
                if (!kv.Key.IsConnected() || (kv.Value.State == 0 && now - kv.Value.At > Timeout))
                    Due.Add(kv.Key);
            for (int i = 0; i < Due.Count; i++)
            {
                var rpc = Due[i];
                var p = Peers[rpc];
                // A peer that dropped is simply forgotten; only a peer that is still connected and
                // timed out is failed.
                if (!rpc.IsConnected()) { Peers.Remove(rpc); continue; }
                Fail(rpc, p, Name(rpc) + " did not answer the build check in " + Timeout + " s " +
                             "(an older TalmeVik UI or a changed one)");
            }
        }

        private static void Fail(ZRpc rpc, Peer p, string why)
        {
            p.State = 2;
            bool kick = Verify.Value == Action.Kick;
            Plugin.Log.LogWarning("TalmeVik UI: " + why + (kick ? " - disconnected." : " - vanilla limits applied."));
            if (!kick)
            {
                // Restrict keeps the player connected but sends the locked, vanilla limits in
                // place of the host's.
                try { rpc.Invoke("LanlaNia_Policy", Policy.BuildLocked()); }
                catch (Exception e) { Plugin.Log.LogWarning("TalmeVik UI: could not send the limits (" + e.Message + ")."); }
                return;
            }
            // A kicked peer is forgotten right away; a restricted peer stays in Peers as failed,
            // so Failed() keeps reporting it.
            Peers.Remove(rpc);
            var znet = ZNet.instance;
            if (znet == null) return;
            var peers = znet.GetPeers();
            for (int i = 0; peers != null && i < peers.Count; i++)
            {
                if (peers[i] == null || peers[i].m_rpc != rpc) continue;
                // The error code is sent before disconnecting; a failure to send it must not stop
                // the disconnect.
                try { rpc.Invoke("Error", 3); } catch { }
                znet.Disconnect(peers[i]);
                return;
            }
        }

        private static string Name(ZRpc rpc)
        {
            var znet = ZNet.instance;
            var peers = znet != null ? znet.GetPeers() : null;
            for (int i = 0; peers != null && i < peers.Count; i++)
                if (peers[i] != null && peers[i].m_rpc == rpc)
                    return "player \"" + peers[i].m_playerName + "\" (" + peers[i].m_socket.GetHostName() + ")";
            return "a player";
        }

        /// <summary>Forgets every peer.</summary>
        public static void Clear() => Peers.Clear();

        private static readonly Dictionary<ZRpc, Peer> Peers = new Dictionary<ZRpc, Peer>();

        /// <summary>Tick()'s expired-peer list, reused on every call.</summary>
        private static readonly List<ZRpc> Due = new List<ZRpc>(4);

        private sealed class Peer { public string Nonce; public float At; public int State; }
    }
}
