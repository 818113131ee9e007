// Stand-in for the game's DropTable (not the game): what something drops when destroyed.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class DropTable
{
    [System.Serializable]
    public struct DropData
    {
        public GameObject m_item;
    }

    public List<DropData> m_drops = new List<DropData>();
}
