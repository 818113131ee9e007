// Stand-in for the game's ManageSavesMenuElement (not the game): one save of the save manager with
// its backups, folded out by its arrow.
using UnityEngine;
using UnityEngine.UI;

public class ManageSavesMenuElement : MonoBehaviour
{
    Button primaryElement;
    Button arrow;

    public bool IsExpanded { get; private set; }

    void Awake()
    {
        primaryElement = GuiParts.Button(transform, "PrimaryElement", null);
        arrow = GuiParts.Button(transform, "Arrow", () => IsExpanded = !IsExpanded);
    }
}
