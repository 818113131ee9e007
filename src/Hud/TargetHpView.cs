using System;
using HarmonyLib;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using static LanlaNia.Components.Ui;

namespace LanlaNia.Hud
{
    public sealed class TargetHpView
    {
        const float Range = 24f;

        // Paced from the main tick to stay cheap.
        const float Gap = 0.1f;

        const float PlateH = 62f;

        static int _mask;

        static bool _logged;

        readonly RectTransform _root;

        readonly CanvasGroup _group;

        readonly TextMeshProUGUI _text;

        readonly TextMeshProUGUI _name;

        readonly RectTransform _plate;

        // Same rule as the hover prompt: text is what the plate is built from.
        float _nameW;

        float _hpW;

        Component _named;

        float _next;

        float _alpha;

        Component _target;

        int _hp = int.MinValue;

        int _max = int.MinValue;

        public TargetHpView(Transform parent)
        {
            _root = Place(Node(parent, "targethp"), .5f, .5f, 0f, -60f, 160f, PlateH);
            _group = Group(_root);
            _group.alpha = 0f;

            _plate = _root;

            Panel(_root, Skin.Sliced(40, Styles.Glass78, -1), Styles.Glass78, false);

            // Name on top, value under it: both read at a glance, and the plate grows to hold them.
            TextStyle head = TextStyle.SemiBold(15f, Core.Palette.Parchment);
            TextStyle num = TextStyle.SemiBold(14f, Core.Palette.Gold);
            _name = Label(_root, "n", head, .5f, 0f, 10f + head.Baseline(1.3f), 160f, TextAlignmentOptions.Top);
            _text = Label(_root, "t", num, .5f, 0f, 10f + head.Size * 1.3f + 2f + num.Baseline(1.3f), 160f, TextAlignmentOptions.Top);
            _root.gameObject.SetActive(false);
        }

        public void Tick(Player player, float dt)
        {
            bool permitted = Net.Policy.TargetHealth;
            if (!permitted || !player)
            {
                // Only touches the plate when it is still visible or active, so a disabled view
                // costs nothing per frame.
                if (_alpha > 0f || _root.gameObject.activeSelf)
                {
                    _alpha = 0f;
                    _target = null;
                    _root.gameObject.SetActive(false);
                }

                return;
            }

            // Unscaled time, so the probe keeps its pace while the game is paused or time-scaled.
            float now = Time.unscaledTime;
            if (now >= _next)
            {
                _next = now + Gap;
                Probe();
            }

            // The plate fades in and out at 8 per second, about an eighth of a second for a full
            // fade. It stays active until alpha reaches zero so the fade-out is visible.
            float want = _target ? 1f : 0f;
            _alpha = Mathf.MoveTowards(_alpha, want, dt * 8f);
            bool shown = _alpha > 0f;
            if (_root.gameObject.activeSelf != shown)
            {
                _root.gameObject.SetActive(shown);
            }

            if (shown)
            {
                _group.alpha = _alpha;
            }
        }

        void Probe()
        {
            Camera cam = Utils.GetMainCamera();
            if (!cam)
            {
                _target = null;
                return;
            }

            // The mask is built once and cached in a static; zero means it is not built yet.
            if (_mask == 0)
            {
                // Solid things only, so a plant or leaves you can see through never becomes the target.
                _mask = LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle" });
            }

            Component found = null;
            Vector3 origin = cam.transform.position;
            // The ray reaches 30 units, but a hit only counts within Range plus the camera's
            // distance from the player. With a third-person camera 6 units back, anything up to 30
            // units from the camera counts; a longer Range is still capped at 30 by the ray.
            if (Physics.Raycast(origin, cam.transform.forward, out RaycastHit hit, 30f, _mask, QueryTriggerInteraction.Ignore)
                && hit.distance <= Range + Vector3.Distance(origin, Player.m_localPlayer.transform.position))
            {
                found = Find(hit.collider.gameObject);

                // The game's own hover prompt already covers this object, so no plate is shown for it as well.
                if (found && Covered(found))
                {
                    found = null;
                }
            }

            _target = found;
            if (!found)
            {
                return;
            }

            if (!Read(found, out int hp, out int max))
            {
                _target = null;
                return;
            }

            // The text and width are only rebuilt when the numbers or the target change, so a
            // steady look at one object costs no layout work per probe.
            if (hp != _hp || max != _max || found != _named)
            {
                _hp = hp;
                _max = max;
                _text.SetText("{0} / {1}", hp, max);
                if (found != _named)
                {
                    // Only when it changes: measuring a changed string writes the same layout as the resize below.
                    _named = found;
                    _name.text = NameOf(found);
                    _nameW = Measure(_name, _name.text).x;
                }

                _hpW = Measure(_text, _text.text).x;

                // Measured from the strings themselves, so no value can ever be clipped in a fixed box.
                float width = Mathf.Ceil(Mathf.Max(_nameW, _hpW)) + 36f;
                _plate.sizeDelta = new Vector2(width, PlateH);
                _name.rectTransform.sizeDelta = new Vector2(width, _name.rectTransform.sizeDelta.y);
                _name.rectTransform.anchoredPosition = new Vector2(0f, _name.rectTransform.anchoredPosition.y);
                _text.rectTransform.sizeDelta = new Vector2(width, _text.rectTransform.sizeDelta.y);
                _text.rectTransform.anchoredPosition = new Vector2(0f, _text.rectTransform.anchoredPosition.y);
            }
        }

        /// <summary>
        /// Checked in a fixed order: tree, log, MineRock5, MineRock, Destructible. The first match
        /// up the parent chain wins, so an object carrying more than one of these is treated by the
        /// earlier type.
        /// </summary>
        public static Component Find(GameObject go)
        {
            if (go.GetComponentInParent<TreeBase>() is Component tree)
            {
                return tree;
            }

            if (go.GetComponentInParent<TreeLog>() is Component log)
            {
                return log;
            }

            if (go.GetComponentInParent<MineRock5>() is Component rock)
            {
                return rock;
            }

            if (go.GetComponentInParent<MineRock>() is Component oldRock)
            {
                return oldRock;
            }

            if (go.GetComponentInParent<Destructible>() is Destructible stone)
            {
                return stone;
            }

            return null;
        }

        /// <summary>
        /// True only when the game's hover name has text and its hover object and this target share
        /// a transform chain, in either direction.
        /// </summary>
        static bool Covered(Component c)
        {
            global::Hud hud = global::Hud.instance;
            if (!hud || !hud.m_hoverName || hud.m_hoverName.text.Length == 0)
            {
                return false;
            }

            GameObject inHand = Player.m_localPlayer.GetHoverObject();
            return inHand && (inHand.transform.IsChildOf(c.transform) || c.transform.IsChildOf(inHand.transform));
        }

        static string NameOf(Component c)
        {
            // What Valheim itself shows when you look at it: aimed at a tree you named, that is its name.
            string display = c.GetComponentInParent<Hoverable>()?.GetHoverName();
            if (string.IsNullOrEmpty(display))
            {
                Piece piece = c.GetComponentInParent<Piece>();
                display = piece ? piece.m_name : null;
            }

            // Only when the game resolved it to text of its own: Loc never returns null, so a name we cannot
            // look up comes back in brackets and must not stop us showing what it actually is.
            if (!string.IsNullOrEmpty(display))
            {
                string localized = Core.Loc.Piece(display);
                // A result starting with '[' is treated as a failed lookup and falls through to
                // the type-based name.
                if (localized.Length > 0 && localized[0] != '[')
                {
                    // ...and only when it is really a name. A `$key` always resolves, and a prefab id is a row in
                    // the piece table too, so without this a bush reads back as "Bush01" instead of "Bush".
                    if (display[0] == '$' || !string.Equals(display, Utils.GetPrefabName(c.gameObject), StringComparison.OrdinalIgnoreCase))
                    {
                        return localized;
                    }
                }
            }

            // No name of its own: say what kind of thing it is. The prefab id is a type, not a name.
            return c switch
            {
                TreeBase => Core.Loc.TargetTree,
                TreeLog => Core.Loc.TargetLog,
                MineRock or MineRock5 => Core.Loc.TargetRock,
                _ when Utils.GetPrefabName(c.gameObject).StartsWith("rock", StringComparison.OrdinalIgnoreCase) => Core.Loc.TargetRock,
                _ => Plain(Utils.GetPrefabName(c.gameObject)),
            };
        }

        // What a thing without a name of its own is, before the world made it into its own individual.
        static string Plain(string prefab)
        {
            string lower = prefab.ToLowerInvariant();
            if (lower.Contains("bush") || lower.Contains("shrub") || lower.Contains("bramble"))
            {
                return Core.Loc.TargetBush;
            }

            if (lower.Contains("stump") || lower.Contains("stub"))
            {
                return Core.Loc.TargetStump;
            }

            if (lower.Contains("stone") || lower.Contains("boulder") || lower.Contains("cliff"))
            {
                return Core.Loc.TargetRock;
            }

            // From the prefab id itself: `SwampTree2` -> `Swamp Tree`.
            var spaced = new System.Text.StringBuilder(prefab.Length + 4);
            for (int i = 0; i < prefab.Length; i++)
            {
                char c = prefab[i] == '_' ? ' ' : prefab[i];
                // Drops a trailing run of digits. A digit is skipped when it is the last character
                // or followed by another digit, so "Rock12" becomes "Rock". A digit followed by a
                // letter is kept.
                if (char.IsDigit(c) && (i == prefab.Length - 1 || char.IsDigit(prefab[i + 1])))
                {
                    continue;
                }

                // A new word starts at a capital that follows a lower-case letter.
                if (i > 0 && char.IsUpper(c) && char.IsLower(prefab[i - 1]))
                {
                    spaced.Append(' ');
                }

                spaced.Append(c);
            }

            string word = spaced.ToString().Trim();
            // If everything was stripped, for example an all-digit id, the raw prefab id is
            // returned unchanged.
            return word.Length > 0 ? char.ToUpperInvariant(word[0]) + word.Substring(1) : prefab;
        }

        /// <summary>
        /// Base health grows with world level. At world level 2 and a multiplier of 0.5, 100
        /// becomes 200. Without a Game instance the base is used as is.
        /// </summary>
        static float Scaled(float baseHealth) => baseHealth * (1f + (Game.instance ? Game.m_worldLevel * Game.instance.m_worldLevelMineHPMultiplier : 0f));

        /// <summary>
        /// Private fields read through Harmony field refs, built once per type.
        /// </summary>
        static readonly AccessTools.FieldRef<MineRock5, float> RockHealth = AccessTools.FieldRefAccess<MineRock5, float>("m_health");

        static readonly AccessTools.FieldRef<MineRock5, ZNetView> RockView = AccessTools.FieldRefAccess<MineRock5, ZNetView>("m_nview");

        static readonly AccessTools.FieldRef<MineRock, ZNetView> OldRockView = AccessTools.FieldRefAccess<MineRock, ZNetView>("m_nview");

        static readonly AccessTools.FieldRef<MineRock, Collider[]> OldRockAreas = AccessTools.FieldRefAccess<MineRock, Collider[]>("m_hitAreas");

        static readonly System.Reflection.FieldInfo RockAreas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");

        /// <summary>
        /// Any exception is logged only once per session and reads as no health, so a broken object
        /// cannot spam the log or stop the probe.
        /// </summary>
        public static bool Read(Component c, out int hp, out int max)
        {
            try
            {
                return ReadRaw(c, out hp, out max);
            }
            catch (Exception e)
            {
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogWarning("Target health could not be read for " + c + ": " + e);
                }

                hp = max = 0;
                return false;
            }
        }

        static bool ReadRaw(Component c, out int hp, out int max)
        {
            hp = max = 0;

            // What Valheim saved, under the same name it reads back with: fewer bytes on a server than mirroring it.
            if (c is TreeBase tree)
            {
                ZNetView view = tree.GetComponent<ZNetView>();
                if (!view || !view.IsValid())
                {
                    return false;
                }

                float full = Scaled(tree.m_health);
                max = Mathf.CeilToInt(full);
                // The stored health defaults to full when nothing was saved yet, and it is clamped
                // at zero. Both are rounded up, so 0.2 left still shows as 1.
                hp = Mathf.CeilToInt(Mathf.Max(0f, view.GetZDO().GetFloat(ZDOVars.s_health, full)));
                return true;
            }

            if (c is TreeLog log)
            {
                ZNetView view = log.GetComponent<ZNetView>();
                if (!view || !view.IsValid())
                {
                    return false;
                }

                float full = Scaled(log.m_health);
                max = Mathf.CeilToInt(full);
                hp = Mathf.CeilToInt(Mathf.Max(0f, view.GetZDO().GetFloat(ZDOVars.s_health, full)));
                return true;
            }

            if (c is Destructible dest)
            {
                // An immortal wall broke the formatted health: it printed as every digit it had.
                ZNetView view = dest.GetComponent<ZNetView>();
                // Health of a million or more is not shown.
                if (!view || !view.IsValid() || dest.m_health >= 1e6f)
                {
                    return false;
                }

                float full = Scaled(dest.m_health);
                max = Mathf.CeilToInt(full);
                hp = Mathf.CeilToInt(Mathf.Max(0f, view.GetZDO().GetFloat(ZDOVars.s_health, full)));
                return true;
            }

            if (c is MineRock5 rock)
            {
                // The whole node's health, from the rock's own record: `GetTotalHealth` runs its area getter,
                // which builds a string and parses it, per area, per frame.
                ZNetView view = RockView(rock);
                if (!view || !view.IsValid())
                {
                    return false;
                }

                string stored = view.GetZDO().GetString(ZDOVars.s_health, "");
                if (stored.Length == 0)
                {
                    // Nothing saved yet: every area is still at full health.
                    int count = (RockAreas?.GetValue(rock) as System.Collections.ICollection)?.Count ?? 0;
                    max = hp = Mathf.CeilToInt(Scaled(RockHealth(rock)) * count);
                    return max > 0;
                }

                try
                {
                    // Untrusted: a save can carry any bytes here, and this runs again and again while looking at a rock.
                    var data = new ZPackage(Convert.FromBase64String(stored));
                    // The stored record is an area count followed by one float per area. A
                    // truncated or malformed record throws and is caught below as unreadable.
                    int areas = data.ReadInt();
                    float full = Scaled(RockHealth(rock));
                    float left = 0f;
                    for (int i = 0; i < areas; i++)
                    {
                        left += Mathf.Max(0f, data.ReadSingle());
                    }

                    // Max is per-area health times the area count, and a node with zero areas
                    // reports nothing.
                    max = Mathf.CeilToInt(full * areas);
                    hp = Mathf.CeilToInt(left);
                    return max > 0;
                }
                catch
                {
                    return false;
                }
            }

            if (c is MineRock oldRock)
            {
                ZNetView view = OldRockView(oldRock);
                Collider[] areas = OldRockAreas(oldRock);
                if (!view || !view.IsValid() || areas == null || areas.Length == 0)
                {
                    return false;
                }

                // There the health lives per area, not as one number.
                float full = Scaled(oldRock.m_health);
                float left = 0f;
                for (int i = 0; i < areas.Length; i++)
                {
                    // Each area has its own key, "Health" plus its index, defaulting to full.
                    left += Mathf.Max(0f, view.GetZDO().GetFloat("Health" + i, full));
                }

                max = Mathf.CeilToInt(full * areas.Length);
                hp = Mathf.CeilToInt(left);
                return true;
            }

            return false;
        }
    }
}
