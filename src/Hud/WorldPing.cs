/*
 * Lets the local player press a configured key to mark the spot under the camera's aim through the
 * routed chat-message RPC. Tick applies a cooldown and Blocked before doing anything. TryAim casts
 * one ray from the main camera and keeps the nearest hit. Send then invokes the RPC with that
 * point and, when a living character was hit, a tagged text carrying its id and name. Parse
 * reverses that tagging on received text.
 */
using UnityEngine;

namespace LanlaNia.Hud
{
    // Sends the aim point as a ping chat message; a Tag-prefixed text carries the target's id and name.
    public static class WorldPing
    {
        public const string Tag = "SNP|";

        private const float Range = 600f, Cooldown = 0.6f;
        /// <summary>
        /// Starting at -10 means the first press is never held back by the cooldown.
        /// </summary>
        private static float _last = -10f;
        private static int _mask;
        /// <summary>
        /// Shared buffer: at most 24 hits per ray are seen, and RaycastNonAlloc does not sort them,
        /// hence the nearest-hit loop.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[24];

        // True while any screen or text field owns the keyboard.
        public static bool Blocked()
        {
            if (HudRoot.InventoryOpen || Minimap.IsOpen() || Menu.IsVisible() || TextInput.IsVisible() || Console.IsVisible() || StoreGui.IsVisible()) return true;
            if (Chat.instance && Chat.instance.HasFocus()) return true;
            return LanlaNia.Inv.CraftView.Typing || LanlaNia.Inv.SettingsView.Capturing || TypingPatches.Any;
        }

        public static bool TryAim(Player player, out Vector3 point) => TryAim(player, out point, out _);

        // Nearest hit along the camera's forward ray, skipping your own colliders;
        // a living character that is hit is aimed at its centre.
        public static bool TryAim(Player player, out Vector3 point, out Character target)
        {
            point = default; target = null;
            Camera cam = Utils.GetMainCamera();
            if (!cam) return false;
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                "terrain", "vehicle", "character", "character_net", "Water");
            Transform cam_tf = cam.transform;
            // Trigger colliders are ignored and the ray stops at 600 units.
            int count = Physics.RaycastNonAlloc(cam_tf.position, cam_tf.forward, Hits, Range, _mask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = Hits[i];
                // Skips hits no nearer than the best so far, and any collider in the local
                // player's own hierarchy.
                if (hit.distance >= best) continue;
                if (hit.collider.transform.IsChildOf(player.transform)) continue;
                best = hit.distance;
                point = hit.point; found = true;
                target = hit.collider.GetComponentInParent<Character>();
                // A dead character still supplies the hit point but not a target, so no id is sent
                // for it.
                if (target && target.IsDead()) target = null;
            }
            if (found && target) point = target.GetCenterPoint();
            return found;
        }

        public static void Send(Vector3 point, Character target)
        {
            if (ZRoutedRpc.instance == null) return;
            // Without a target the text stays empty, which Parse rejects.
            string text = "";
            if (target)
            {
                ZDOID id = target.GetZDOID();
                text = Tag + id.UserID + ":" + id.ID + "|" + target.m_name;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ChatMessage", point, 3, UserInfo.GetLocalUser(), text);
        }

        public static bool Parse(string text, out ZDOID id, out string name)
        {
            id = ZDOID.None; name = null;
            if (string.IsNullOrEmpty(text) || !text.StartsWith(Tag, System.StringComparison.Ordinal)) return false;
            string[] parts = text.Split('|');
            // Only parts[2] is kept, so a name containing '|' is cut at its first bar; e.g.
            // SNP|123:45|Troll yields ZDOID(123, 45) and Troll.
            if (parts.Length < 3) return false;
            string[] idParts = parts[1].Split(':');
            // Any malformed id half leaves id as None and returns false.
            if (idParts.Length != 2 || !long.TryParse(idParts[0], out long user) || !uint.TryParse(idParts[1], out uint znet)) return false;
            id = new ZDOID(user, znet);
            name = parts[2];
            return true;
        }

        public static void Tick()
        {
            // The cooldown uses unscaled time, so 0.6 s holds even while game time is slowed or
            // paused.
            if (!Plugin.Active || !Plugin.Pressed(Plugin.PingKey.Value) || Time.unscaledTime - _last < Cooldown) return;
            Player player = Player.m_localPlayer;
            if (!player || !Chat.instance || Blocked()) return;
            if (!TryAim(player, out Vector3 point, out Character target)) return;
            // The cooldown starts only after a successful aim, so a press that hits nothing can be
            // retried at once.
            _last = Time.unscaledTime;
            Send(point, target);
        }
    }
}
