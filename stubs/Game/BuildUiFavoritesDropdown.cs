// Stand-in for the game's BuildUiFavoritesDropdown (not the game): the drop-down that assigns a
// piece to favourite tags; open while its object is shown.
using UnityEngine;

public class BuildUiFavoritesDropdown : MonoBehaviour
{
    public bool IsOpen() => gameObject.activeSelf;
}
