/*
 * Turns top-left HUD messages and announcements into typed Notice records on a shared queue when
 * notices are routed to the capsule or feed mode. TryMessage recognises pickups and skill-ups by
 * their message keys and treats any other one-liner as a state notice. It normalises that text
 * before queuing and also writes each taken message to the message log. A false return from the
 * Try methods means nothing was queued.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LanlaNia.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud;

public struct Notice
{
    public string Key, Name, Value;
    public Sprite Icon;
    /// <summary>
    /// Kind is one of the Pickup, Skill, Unlock or State constants; it selects the accent colour
    /// and the capsule group.
    /// </summary>
    public int Amount, Kind;
}

public static class Notices
{
    public static readonly Queue<Notice> Pending = new Queue<Notice>(16);
    static readonly Color[] Accents =
        { Palette.Moss, Palette.Gold, Palette.Brass, Palette.Teal };
    public const int Pickup = 0, Skill = 1, Unlock = 2, State = 3;
    /// <summary>
    /// When above zero, replaces the amount of pickup notices.
    /// </summary>
    public static int Bought;

    static readonly Regex Spaces = new Regex(" {2,}", System.Text.RegularExpressions.RegexOptions.Compiled);
    static Sprite _pending;
    static int _pendingFrame = -1;

    public static Plugin.NoticeMode Mode => Plugin.Notices.Value;
    public static bool Capsule => Mode == Plugin.NoticeMode.Capsule && HudRoot.Built
        && Prefs.Messages.Active && HudRoot.Messages != null;
    public static bool Feed => Mode == Plugin.NoticeMode.Feed && HudRoot.Built && Plugin.Active;
    public static bool Routing => Capsule || Feed;

    /// <summary>
    /// Icon hint that is valid only during the frame in which it was set.
    /// </summary>
    public static void Hint(Sprite icon) { _pending = icon; _pendingFrame = Time.frameCount; }
    /// <summary>
    /// A hint set in an earlier frame reads as null, so a stale icon cannot attach to a later
    /// message.
    /// </summary>
    public static Sprite HintIcon => _pendingFrame == Time.frameCount ? _pending : null;

    public static int Max => Mathf.Clamp(Plugin.NoticeMax.Value, 1, 10);
    public static float Hold => Mathf.Clamp(Plugin.NoticeHold.Value, 1f, 10f);
    /// <summary>
    /// Out-of-range kinds are clamped, so any negative value gets the moss accent and anything
    /// above 3 gets teal.
    /// </summary>
    public static Color Accent(int kind) => Accents[Mathf.Clamp(kind, 0, 3)];

    // Capsule group: pickups 0, states 2, everything else 1.
    public static int Group(int kind) => kind == State ? 2 : kind == Pickup ? 0 : 1;

    static void Push(Notice n)
    {
        // At 48 pending entries new notices are dropped rather than older ones evicted.
        if (Pending.Count < 48) Pending.Enqueue(n);
    }

    // ---- capture ----
    public static bool TryMessage(MessageHud mh, MessageHud.MessageType type, string text,
                                  int amount, Sprite icon, bool rich = false)
    {
        if (type != MessageHud.MessageType.TopLeft || text == null) return false;
        if (!Routing || global::Hud.IsUserHidden()) return false;

        if (text.StartsWith("$msg_added ", System.StringComparison.Ordinal))
        {
            // Eleven is the length of "$msg_added "; "$msg_added $item_wood" yields the key
            // "$item_wood".
            var key = text.Substring(11).Trim();
            if (Bought > 0) amount = Bought;
            // A zero or negative amount is shown as 1.
            Push(new Notice { Key = key, Name = Loc.Item(key), Amount = amount > 0 ? amount : 1,
                              Icon = icon, Kind = Pickup });
            if (mh) MessageView.Log(mh, Localization.instance.Localize(text) +
                                        (amount > 1 ? " x" + amount : ""));
            return true;
        }
        if (Plugin.NoticeSkills.Value && text.StartsWith("$msg_skillup ", System.StringComparison.Ordinal))
        {
            // Thirteen is the length of "$msg_skillup "; "$msg_skillup $skill_run: 5" splits at
            // the last colon into "$skill_run" and "5".
            var rest = text.Substring(13);
            var sep = rest.LastIndexOf(':');
            // No colon, or one at the very start, leaves no skill name, so the message is not
            // taken.
            if (sep <= 0) return false;
            var skill = rest.Substring(0, sep).Trim();
            var level = rest.Substring(sep + 1).Trim();
            Push(new Notice { Key = skill, Name = Localization.instance.Localize(skill),
                              Value = string.Format(Loc.NoticeLevel, level), Icon = icon, Kind = Skill });
            if (mh) MessageView.Log(mh, Localization.instance.Localize(text));
            return true;
        }
        // Remaining one-liners become state notices; skill-ups never do.
        if (!Plugin.NoticeStates.Value || text.StartsWith("$msg_skillup ", System.StringComparison.Ordinal))
            return false;
        var body = rich && Localization.instance != null ? Localization.instance.Localize(text) : Loc.Item(text);
        // Only size tags are stripped; other rich-text tags stay in the body.
        if (body.IndexOf('<') >= 0) body = MessageView.SizeTags.Replace(body, "");
        if (body.IndexOf('\n') >= 0) body = body.Replace("\r", "").Replace('\n', ' ').Trim();
        if (body.IndexOf("  ", System.StringComparison.Ordinal) >= 0 || (body.Length > 0 && (body[0] == ' ' || body[body.Length - 1] == ' ')))
            body = Spaces.Replace(body, " ").Trim();
        if (body.Length == 0) return false;
        // The "s:" prefix keeps state keys distinct from the "a:" and "u:" keys of announcements
        // and unlocks built from the same text.
        Push(new Notice { Key = "s:" + text, Name = body, Amount = amount,
                          Value = amount > 1 ? "×" + amount : null,
                          Icon = icon, Kind = State });
        if (mh) MessageView.Log(mh, body);
        return true;
    }

    /// <summary>
    /// Unlike TryUnlock, this ignores the unlock-notice setting and is gated only by routing.
    /// </summary>
    public static bool TryAnnounce(Sprite icon, string topic, string text)
    {
        if (!Routing) return false;
        Push(new Notice { Key = "a:" + text, Name = text, Value = topic, Icon = icon, Kind = Unlock });
        return true;
    }

    public static bool TryUnlock(Sprite icon, string topic, string description)
    {
        if (!Plugin.NoticeUnlocks.Value || !Routing) return false;
        Push(new Notice { Key = "u:" + description, Name = description, Value = topic, Icon = icon, Kind = Unlock });
        return true;
    }
}
