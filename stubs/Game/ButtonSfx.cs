// Stand-in for the game's ButtonSfx (not the game): the click sound of a button, as its sound
// prefab (sound itself is not played).
using UnityEngine;

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
}
