// Small working replacement for the shared TalmeVik API (not the published assembly): hands the game's own messages
// (MessageHud.ShowMessage top-left and centre, QueueUnlockMsg, ShowBiomeFoundMsg) to the notice provider
// through Harmony prefixes; what the provider takes the game doesn't show.
using System;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace TalmeVik.API
{
    internal static class NoticeBridge
    {
        static bool _tried;
        public static bool Patched { get; private set; }
        static Action<MessageHud, string> _addLog;
        static readonly ManualLogSource Log = new ManualLogSource("TalmeVik API");

        public static void Patch()
        {
            if (_tried) return;
            _tried = true;
            try
            {
                var h = new Harmony("talmeVik.api.notices");
                var show = AccessTools.Method(typeof(MessageHud), "ShowMessage");
                var unlock = AccessTools.Method(typeof(MessageHud), "QueueUnlockMsg");
                var biome = AccessTools.Method(typeof(MessageHud), "ShowBiomeFoundMsg");
                var log = AccessTools.Method(typeof(MessageHud), "AddLog", new[] { typeof(string) });
                if (show == null || unlock == null || biome == null) return;
                if (log != null) _addLog = AccessTools.MethodDelegate<Action<MessageHud, string>>(log);
                h.Patch(show, new HarmonyMethod(typeof(NoticeBridge), nameof(ShowPrefix)));
                h.Patch(unlock, new HarmonyMethod(typeof(NoticeBridge), nameof(UnlockPrefix)));
                h.Patch(biome, new HarmonyMethod(typeof(NoticeBridge), nameof(BiomePrefix)));
                Patched = true;
            }
            catch (Exception e) { Log.LogWarning("TalmeVik API: game messages are not bridged: " + e.Message); }
        }

        // Arguments: type, text, amount, icon, ...
        static bool ShowPrefix(MessageHud __instance, object[] __args)
        {
            string type = __args[0].ToString();
            NoticeKind kind;
            if (type == "TopLeft") kind = NoticeKind.Log;
            else if (type == "Center") kind = NoticeKind.Blip;
            else return true;
            var n = new Notice
            {
                Kind = kind, Raw = __args[1] as string, Amount = __args.Length > 2 && __args[2] is int a ? a : 0,
                Icon = __args.Length > 3 ? __args[3] as Sprite : null, Vanilla = true, Log = kind == NoticeKind.Log
            };
            return !Take(__instance, n, n.Raw);
        }

        static bool UnlockPrefix(MessageHud __instance, Sprite __0, string __1, string __2)
        {
            var n = new Notice { Kind = NoticeKind.Unlock, Icon = __0, Title = Localize(__1), Text = Localize(__2), Vanilla = true };
            return !Take(__instance, n, __1 + ": " + __2);
        }

        static bool BiomePrefix(MessageHud __instance, string __0, bool __1)
        {
            var n = new Notice { Kind = NoticeKind.Biome, Text = Localize(__0), Stinger = __1, Vanilla = true, Log = false };
            return !Take(__instance, n, __0);
        }

        // Title and Text reach the provider translated, as the game would show them.
        static string Localize(string s) => Localization.instance != null && s != null ? Localization.instance.Localize(s) : s;

        // True when the provider showed it; the log line follows unless the provider cleared Log.
        static bool Take(MessageHud mh, Notice n, string line)
        {
            bool shown;
            try { shown = Notices.Show(n); }
            catch (Exception e) { Log.LogWarning("TalmeVik API: notice provider failed: " + e.Message); return false; }
            if (shown && n.Log && _addLog != null && mh != null) _addLog(mh, line);
            return shown;
        }
    }
}
