// Stand-in for the game's Piece (not the game): a buildable piece, its category, comfort and building
// requirements.
using System;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, Max, All = 100 }

    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet, Candles, Torches, Decoration, Display }

    [Flags]
    public enum UsageTagFlags { None = 0, Crafting = 1, Storage = 2, Light = 4, Comfort = 8, Defense = 16, Transport = 32, Decoration = 64 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        // Quality 1 (or 0, a build) needs m_amount; each level above needs m_amountPerLevel.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public ComfortGroup m_comfortGroup;
    public UsageTagFlags m_usage;
    public int m_comfort;
    public bool m_isUpgrade;
    public bool m_groundPiece;
    public bool m_waterPiece;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public string m_dlc = "";
    public Requirement[] m_resources = new Requirement[0];

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // The world key that lets this piece be built without its station.
    public GlobalKeys FreeBuildKey() => m_craftingStation ? GlobalKeys.NoWorkbench : GlobalKeys.NoBuildCost;

}
