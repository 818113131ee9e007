// Stand-in for the game's CharacterDrop (not the game): what a creature drops when it dies.
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
    }

    public List<Drop> m_drops = new List<Drop>();
}
