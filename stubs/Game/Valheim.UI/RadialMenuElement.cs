// Stand-in for the game's Valheim.UI.RadialMenuElement (not the game): one segment of the radial
// menu (a button over its background); interacting closes the radial when CloseOnInteract says so.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI
{
    public class RadialMenuElement : MonoBehaviour
    {
        public Image Background;
        public Material BackgroundMaterial;
        public Func<bool> CloseOnInteract;
        public Func<RadialBase, bool> AdvancedCloseOnInteract;

        // Stand-in only: the segment's objects, made when its prefab is built.
        internal void Build()
        {
            Background = gameObject.AddComponent<Image>();
            BackgroundMaterial = new Material(Shader.Find("UI/Radial"));
            Background.material = BackgroundMaterial;
            gameObject.AddComponent<Button>().targetGraphic = Background;
            GuiParts.Add<Image>(transform, "Icon");
        }

        public virtual void Interact(RadialBase radial)
        {
            bool close = AdvancedCloseOnInteract != null ? AdvancedCloseOnInteract(radial) : CloseOnInteract != null && CloseOnInteract();
            if (close) radial.Close();
        }
    }
}
