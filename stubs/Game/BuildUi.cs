// Stand-in for the game's BuildUi (not the game): the build menu (piece selection) of the HUD.
// It lists the pieces of the player's build tool through its piece lists (by usage, recent,
// favourites) with tag buttons; picking a piece selects it for placement.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BuildUi : MonoBehaviour
{
    List<IPieceList> m_pieceLists;
    int m_currentPieceList;
    int m_currentTagId = -1;
    PieceTable m_currentBuildTool;
    int m_availablePieceCount = -1;
    FavoritePieceList m_favoritePieceList;
    readonly RecentPieceList m_recentPieceList = new RecentPieceList();
    BuildUiFavoritesDropdown m_favoritesDropdown;
    readonly List<BuildUiTagButton> m_tagButtons = new List<BuildUiTagButton>();
    BuildUiTagButton m_addFavoriteTagButton;
    RectTransform m_tagListContainer;
    RectTransform m_pieceListRoot;
    readonly List<Piece> m_pieces = new List<Piece>();
    readonly List<GameObject> m_pieceButtons = new List<GameObject>();

    // The recently used pieces, newest first.
    class RecentPieceList : IPieceList
    {
        public readonly List<string> m_names = new List<string>();
        public string DisplayName => "$buildmenu_recent";
        public bool ShowTags => false;

        public void GetAvailablePiecesWithTag(int tagId, PieceTable buildTool, List<Piece> pieces)
        {
            pieces.Clear();
            foreach (string name in m_names)
                foreach (List<Piece> category in buildTool.m_availablePieces)
                {
                    Piece piece = category.Find(p => p.name == name);
                    if (piece) { pieces.Add(piece); break; }
                }
        }
    }

    void Awake()
    {
        m_favoritePieceList = new FavoritePieceList();
        m_pieceLists = new List<IPieceList> { new ByUsagePieceList(), m_recentPieceList, m_favoritePieceList };
        RectTransform bar = GuiParts.Rect(transform, "bar");
        for (int i = 0; i < m_pieceLists.Count; i++)
        {
            int index = i;
            GuiParts.Button(bar, "tab" + i, () => SelectPieceList(index, true));
        }
        m_tagListContainer = GuiParts.Rect(transform, "tags");
        m_addFavoriteTagButton = GuiParts.Add<BuildUiTagButton>(m_tagListContainer, "addtag");
        m_pieceListRoot = GuiParts.Rect(transform, "pieces");
        m_favoritesDropdown = GuiParts.Add<BuildUiFavoritesDropdown>(transform, "favorites");
        m_favoritesDropdown.gameObject.SetActive(false);
    }

    void Update()
    {
        Player player = Player.m_localPlayer;
        PieceTable tool = player && player.RightItem != null ? player.RightItem.m_shared.m_buildPieces : null;
        if (tool != m_currentBuildTool)
        {
            m_currentBuildTool = tool;
            m_availablePieceCount = -1;
        }
        if (!tool) return;
        NavigationUpdate();
        if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
        {
            Hud.HidePieceSelection();
            return;
        }
        UpdatePieceButtons();
    }

    void NavigationUpdate()
    {
        if (!ZInput.IsGamepadActive()) return;
        if (ZInput.GetButtonDown("JoyTabLeft")) SelectPieceList(m_currentPieceList - 1, true);
        if (ZInput.GetButtonDown("JoyTabRight")) SelectPieceList(m_currentPieceList + 1, true);
    }

    // Rebuilds the buttons when the tool's available pieces changed (or a list or tag was picked).
    internal void UpdatePieceButtons()
    {
        if (!m_currentBuildTool) return;
        int count = 0;
        foreach (List<Piece> category in m_currentBuildTool.m_availablePieces) count += category.Count;
        if (count == m_availablePieceCount) return;
        m_availablePieceCount = count;
        foreach (GameObject go in m_pieceButtons) Destroy(go);
        m_pieceButtons.Clear();
        m_pieceLists[m_currentPieceList].GetAvailablePiecesWithTag(m_currentTagId, m_currentBuildTool, m_pieces);
        foreach (Piece piece in m_pieces)
        {
            Piece p = piece;
            Button b = GuiParts.Button(m_pieceListRoot, piece.name, () => OnSelectPiece(p));
            b.GetComponentInChildren<TMP_Text>().text = Localization.instance.Localize(piece.m_name);
            m_pieceButtons.Add(b.gameObject);
        }
        UpdateTagButtons();
    }

    void UpdateTagButtons()
    {
        foreach (BuildUiTagButton b in m_tagButtons) Destroy(b.gameObject);
        m_tagButtons.Clear();
        IPieceList list = m_pieceLists[m_currentPieceList];
        bool fav = list == m_favoritePieceList;
        m_addFavoriteTagButton.gameObject.SetActive(fav);
        int tags = fav ? m_favoritePieceList.TagCount : list is ByUsagePieceList ? System.Enum.GetValues(typeof(Piece.UsageTagFlags)).Length - 1 : 0;
        for (int i = -1; i < tags; i++)
        {
            BuildUiTagButton b = GuiParts.Add<BuildUiTagButton>(m_tagListContainer, "tag" + i);
            b.m_tagId = i;
            b.m_displayName = i < 0 ? "$buildmenu_all" : fav ? m_favoritePieceList.GetTagDisplayName(i)
                : "$buildmenu_usage_" + ((Piece.UsageTagFlags)((ByUsagePieceList)list).GetTagById(i)).ToString().ToLowerInvariant();
            b.m_canDeleteTag = fav && i >= 0;
            m_tagButtons.Add(b);
        }
    }

    public void SelectPieceList(int index, bool playSound)
    {
        m_currentPieceList = Mathf.Clamp(index, 0, m_pieceLists.Count - 1);
        m_currentTagId = -1;
        m_availablePieceCount = -1;
    }

    void OnSelectTag(int tagId)
    {
        m_currentTagId = tagId;
        m_availablePieceCount = -1;
    }

    public void OnSelectPiece(Piece piece)
    {
        Player player = Player.m_localPlayer;
        if (!player || !m_currentBuildTool || !piece) return;
        for (int c = 0; c < m_currentBuildTool.m_availablePieces.Count; c++)
        {
            int i = m_currentBuildTool.m_availablePieces[c].IndexOf(piece);
            if (i < 0) continue;
            m_currentBuildTool.m_selectedCategory = (Piece.PieceCategory)c;
            m_currentBuildTool.m_selectedPiece[c] = new Vector2Int(i % 13, i / 13);
            AddRecentPiece(piece);
            Hud.HidePieceSelection();
            return;
        }
    }

    void AddRecentPiece(Piece piece)
    {
        m_recentPieceList.m_names.Remove(piece.name);
        m_recentPieceList.m_names.Insert(0, piece.name);
        if (m_recentPieceList.m_names.Count > 26) m_recentPieceList.m_names.RemoveAt(26);
    }

    public bool IsFavoritePiece(Piece piece) => m_favoritePieceList.IsFavorite(piece.gameObject.name);

    public void ToggleFavorite(Piece piece, int tagId)
    {
        if (IsFavoritePiece(piece) && tagId < 0) RemoveFromFavorites(piece);
        else m_favoritePieceList.AddPieceTag(piece.gameObject.name, tagId);
        m_availablePieceCount = -1;
    }

    public void RemoveFromFavorites(Piece piece)
    {
        m_favoritePieceList.RemoveFavorite(piece.gameObject.name);
        m_availablePieceCount = -1;
    }
}
