// Stand-in for the game's VisEquipment (not the game): what a character visibly wears, by item prefab name.
// Models are placeholders; attaching armour creates an empty object per worn piece.
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    [System.Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_helmet;
    public PlayerModel[] m_models = new PlayerModel[0];
    public bool m_isPlayer;
    public bool m_disableHairShadows;
    public Material m_overrideHairMaterial;

    private LODGroup m_lodGroup;
    private string m_rightItem = "";
    private string m_leftItem = "";
    private int m_leftItemVariant;
    private string m_chestItem = "";
    private string m_legItem = "";
    private string m_helmetItem = "";
    private string m_shoulderItem = "";
    private int m_shoulderItemVariant;
    private string m_utilityItem = "";
    private string m_trinketItem = "";

    private void Awake()
    {
        m_lodGroup = GetComponentInChildren<LODGroup>();
    }

    public void SetRightItem(string name) => m_rightItem = name;
    public void SetLeftItem(string name, int variant) { m_leftItem = name; m_leftItemVariant = variant; }
    public void SetChestItem(string name) => m_chestItem = name;
    public void SetLegItem(string name) => m_legItem = name;
    public void SetHelmetItem(string name) => m_helmetItem = name;
    public void SetShoulderItem(string name, int variant) { m_shoulderItem = name; m_shoulderItemVariant = variant; }
    public void SetUtilityItem(string name) => m_utilityItem = name;
    public void SetTrinketItem(string name) => m_trinketItem = name;

    // One object per worn armour piece, named after the item, under this character.
    private List<GameObject> AttachArmor(int itemHash, int skinnedMeshHash = -1, int variant = 0)
    {
        List<GameObject> made = new List<GameObject>();
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (!prefab) return made;
        GameObject go = new GameObject(prefab.name);
        go.transform.SetParent(transform, false);
        made.Add(go);
        return made;
    }
}
