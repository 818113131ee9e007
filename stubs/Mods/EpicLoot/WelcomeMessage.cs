// Stand-in for Epic Loot's welcome box on the game's start screen (not the mod): shown on the main
// menu until the player closes it, over a blocker that darkens the screen behind it; closing it
// is kept in the mod's configuration.
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    public class WelcomeMessage : MonoBehaviour
    {
        internal static ConfigEntry<bool> Seen;

        // Added to the start screen as it starts, unless the player closed it before.
        internal static void AddTo(FejdStartup __instance)
        {
            if (Seen.Value) return;
            var box = Parts.Add<WelcomeMessage>(__instance.transform, "WelcomeMessage");
            var rt = (RectTransform)box.transform;
            rt.sizeDelta = new Vector2(600f, 400f);
            box.gameObject.AddComponent<Image>();
            var blocker = Parts.Add<Image>(box.transform, "InputBlocker");
            blocker.rectTransform.sizeDelta = new Vector2(4000f, 4000f);
            blocker.transform.SetAsFirstSibling();
            Parts.Text(box.transform, "Title", Localization.instance.Localize("$mod_epicloot_welcome_title"));
            Parts.Text(box.transform, "Text", Localization.instance.Localize("$mod_epicloot_welcome_text"));
            Parts.Button(box.transform, "CloseButton", Localization.instance.Localize("$menu_close"), box.Close);
        }

        void Close()
        {
            Seen.Value = true;
            gameObject.SetActive(false);
        }
    }
}
