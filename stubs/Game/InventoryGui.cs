// Stand-in for the game's InventoryGui (not the game): the inventory screen. Awake builds its
// panels (player grid, container grid, crafting panel with recipe list and tabs, split and variant
// dialogs, texts/skills/trophies/achievements windows, drag item). Show/Hide set the animator flag
// "visible"; while visible, Update binds the player grid to the local player's inventory and the
// container grid to the open container's, runs drag and drop, split, crafting (recipe list,
// selection, craft timer, DoCrafting) and repair.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The screen's flow after Awake runs through callbacks and the per-frame Update: grid clicks
/// arrive in OnSelectedItem and OnRightClickItem, and button presses arrive in the OnX handlers. A
/// drag, once begun, lives in m_dragGo, m_dragItem, m_dragInventory and m_dragAmount until a drop,
/// a right mouse click or a container change clears it through SetupDragItem(null, null, 1).
/// Pressing craft only copies the selected recipe, upgrade item and variant and starts
/// m_craftTimer. UpdateRecipe calls DoCrafting once the timer passes the single or batch duration.
/// Show and CloseContainer mark the open container in use or free.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    private struct RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }

        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = data;
            InterfaceElement = element;
            CanCraft = canCraft;
        }
    }

    static InventoryGui m_instance;
    public static InventoryGui instance => m_instance;

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_info;
    public InventoryGrid m_playerGrid;
    public TMP_Text m_armor;
    public Toggle m_pvp;
    public Button m_stackAllButton;
    public Button m_takeAllButton;
    public Button m_craftButton;
    public Button m_repairButton;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_variantButton;
    public TMP_Text m_itemCraftType;
    public SplitDialog m_splitDialog;
    public VariantDialog m_variantDialog;
    public TextsDialog m_textsDialog;
    public SkillsDialog m_skillsDialog;
    public GameObject m_trophiesPanel;
    public AchievementsPanel m_achievementsPanel;
    public TMP_Text m_achievementsCompletionRateText;
    public TMP_Text m_achievementsCheatedText;
    public UIGroupHandler[] m_uiGroups;
    public EffectList m_moveItemEffects = new EffectList();
    public float m_craftDuration = 2f;
    public float m_craftDurationSkillMaxDecrease = 0.5f;
    public int m_multiCraftAmount = 1;
    public float m_multiCraftDuration = 4f;
    public float m_upgraderDuration = 2f;
    public float m_upgraderDurationPerLevel = 1f;

    InventoryGrid m_containerGrid;
    RectTransform m_recipeListRoot;
    Animator m_animator;
    Container m_currentContainer;
    GameObject m_dragItemPrefab;
    GameObject m_dragGo;
    ItemDrop.ItemData m_dragItem;
    Inventory m_dragInventory;
    int m_dragAmount = 1;
    ItemDrop.ItemData m_splitItem;
    Inventory m_splitInventory;
    int m_activeGroup = 1;
    int m_hiddenFrames = 9999;
    readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    RecipeDataPair m_selectedRecipe;
    int m_selectedVariant;
    List<Recipe> m_tempRecipes = new List<Recipe>();
    Recipe m_craftRecipe;
    ItemDrop.ItemData m_craftUpgradeItem;
    int m_craftVariant;
    float m_craftTimer = -1f;
    bool m_multiCrafting;
    bool m_touchMultiCrafting;

    public InventoryGrid ContainerGrid => m_containerGrid;
    public int ActiveGroup => m_activeGroup;

    void Awake()
    {
        m_instance = this;
        m_animator = GetComponent<Animator>() ?? gameObject.AddComponent<Animator>();
        gameObject.AddComponent<UIInputHandler>().m_onLeftDown = _ => OnDropOutside();
        m_inventoryRoot = GuiParts.Stretch(GuiParts.Rect(transform, "root"));

        m_player = GuiParts.Rect(m_inventoryRoot, "Player");
        m_playerGrid = GuiParts.Add<InventoryGrid>(m_player, "PlayerGrid");
        m_armor = GuiParts.Text(m_player, "Armor");
        GuiParts.Add<UITooltip>(m_armor.transform, "tooltip");
        m_pvp = GuiParts.Add<Toggle>(m_player, "PVP");

        m_container = GuiParts.Rect(m_inventoryRoot, "Container");
        m_containerGrid = GuiParts.Add<InventoryGrid>(m_container, "ContainerGrid");
        m_takeAllButton = GuiParts.Button(m_container, "TakeAll", OnTakeAll);
        m_stackAllButton = GuiParts.Button(m_container, "StackAll", OnStackAll);
        m_container.gameObject.SetActive(false);

        m_crafting = GuiParts.Rect(m_inventoryRoot, "Crafting");
        // The tabs have a bar of their own, apart from the craft, repair and variant buttons.
        RectTransform tabs = GuiParts.Rect(m_crafting, "TabsButtons");
        m_tabCraft = GuiParts.Button(tabs, "TabCraft", OnTabCraftPressed);
        m_tabUpgrade = GuiParts.Button(tabs, "TabUpgrade", OnTabUpgradePressed);
        m_tabCraft.gameObject.AddComponent<ButtonSfx>().m_sfxPrefab = GuiParts.Prefab("sfx_gui_button");
        m_tabCraft.interactable = false;
        m_recipeListRoot = GuiParts.Rect(m_crafting, "RecipeList");
        m_craftButton = GuiParts.Button(m_crafting, "CraftButton", OnCraftPressed);
        m_repairButton = GuiParts.Button(m_crafting, "RepairButton", OnRepairPressed);
        m_variantButton = GuiParts.Button(m_crafting, "VariantButton", OnShowVariantSelection);
        m_itemCraftType = GuiParts.Text(m_crafting, "ItemCraftType");

        m_info = GuiParts.Rect(m_inventoryRoot, "Info");
        GuiParts.Button(m_info, "Texts", OnOpenTexts);
        GuiParts.Button(m_info, "Skills", OnOpenSkills);
        GuiParts.Button(m_info, "Trophies", OnOpenTrophies);
        GuiParts.Button(m_info, "Achievements", OnOpenAchievements);

        m_splitDialog = GuiParts.Add<SplitDialog>(transform, "SplitDialog");
        m_splitDialog.gameObject.SetActive(false);
        m_variantDialog = GuiParts.Add<VariantDialog>(transform, "VariantDialog");
        m_variantDialog.gameObject.SetActive(false);
        m_textsDialog = GuiParts.Add<TextsDialog>(transform, "TextsDialog");
        m_textsDialog.gameObject.SetActive(false);
        m_skillsDialog = GuiParts.Add<SkillsDialog>(transform, "SkillsDialog");
        m_skillsDialog.gameObject.SetActive(false);
        m_trophiesPanel = GuiParts.Node(transform, "TrophiesFrame");
        GuiParts.Button(m_trophiesPanel.transform, "Closebutton", OnCloseTrophies);
        m_trophiesPanel.SetActive(false);
        m_achievementsPanel = GuiParts.Add<AchievementsPanel>(transform, "AchievementsFrame");
        m_achievementsCompletionRateText = GuiParts.Text(m_achievementsPanel.transform, "CompletionRate");
        m_achievementsCheatedText = GuiParts.Text(m_achievementsPanel.transform, "Cheated");
        m_achievementsPanel.gameObject.SetActive(false);

        m_dragItemPrefab = GuiParts.Prefab("DragItem");
        GuiParts.Add<Image>(m_dragItemPrefab.transform, "icon");
        GuiParts.Text(m_dragItemPrefab.transform, "name");
        GuiParts.Text(m_dragItemPrefab.transform, "amount");

        // Pad navigation groups: container grid, player grid, info buttons, recipe list.
        m_uiGroups = new[] { m_containerGrid.m_uiGroup, m_playerGrid.m_uiGroup, m_info.gameObject.AddComponent<UIGroupHandler>(), m_crafting.gameObject.AddComponent<UIGroupHandler>() };
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
        m_animator.SetBool("visible", false);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    void Update()
    {
        bool visible = m_animator.GetBool("visible");
        if (visible) m_hiddenFrames = 0; else m_hiddenFrames++;
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead() || player.IsTeleporting())
        {
            Hide();
            return;
        }
        if (visible)
        {
            if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Use"))
            {
                ZInput.ResetButtonStatus("Inventory");
                Hide();
                return;
            }
        }
        else if ((ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY")) && !Console.IsVisible() && !TextInput.IsVisible()
            && !Chat.instance.HasFocus() && !Menu.IsVisible() && !Minimap.IsOpen())
        {
            ZInput.ResetButtonStatus("Inventory");
            Show(null);
            visible = true;
        }
        if (!visible) return;
        UpdateGamepad();
        m_armor.text = Mathf.FloorToInt(player.GetBodyArmor()).ToString();
        ZNetView nview = player.GetComponent<ZNetView>();
        if (nview && nview.IsValid() && player.IsPVPEnabled() != m_pvp.isOn) nview.GetZDO().Set("pvp", m_pvp.isOn);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player);
        UpdateItemDrag();
        UpdateSplitDialog();
        UpdateRecipe(player, Time.deltaTime);
        UpdateRepair();
    }

    public static bool IsVisible() => m_instance && m_instance.m_hiddenFrames <= 1;

    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container, int activeGroup = 1)
    {
        Hud.HidePieceSelection();
        m_animator.SetBool("visible", true);
        m_inventoryRoot.gameObject.SetActive(true);
        m_hiddenFrames = 0;
        SetActiveGroup(activeGroup, false);
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (m_currentContainer) m_currentContainer.SetInUse(true);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        if (!m_animator.GetBool("visible")) return;
        m_craftTimer = -1f;
        m_animator.SetBool("visible", false);
        m_trophiesPanel.SetActive(false);
        m_achievementsPanel.gameObject.SetActive(false);
        m_variantDialog.OnClose();
        m_splitDialog.gameObject.SetActive(false);
        m_skillsDialog.OnClose();
        m_textsDialog.OnClose();
        SetupDragItem(null, null, 1);
        CloseContainer();
        m_inventoryRoot.gameObject.SetActive(false);
    }

    void CloseContainer()
    {
        if (m_dragInventory != null && Player.m_localPlayer && m_dragInventory != Player.m_localPlayer.GetInventory()) SetupDragItem(null, null, 1);
        if (m_currentContainer)
        {
            m_currentContainer.SetInUse(false);
            m_currentContainer = null;
        }
        m_container.gameObject.SetActive(false);
    }

    public void SetInventorySize(int rows)
    {
        float height = rows * m_playerGrid.m_elementSpace;
        m_player.sizeDelta = new Vector2(m_player.sizeDelta.x, height + 20f);
        ((RectTransform)m_playerGrid.transform).sizeDelta = new Vector2(((RectTransform)m_playerGrid.transform).sizeDelta.x, height);
    }

    void UpdateGamepad()
    {
        if (!ZInput.IsGamepadActive()) return;
        if (ZInput.GetButtonDown("JoyTabLeft")) SetActiveGroup(m_activeGroup - 1, true);
        if (ZInput.GetButtonDown("JoyTabRight")) SetActiveGroup(m_activeGroup + 1, true);
    }

    void SetActiveGroup(int index, bool playSound)
    {
        m_activeGroup = Mathf.Clamp(index, 0, m_uiGroups.Length - 1);
        for (int i = 0; i < m_uiGroups.Length; i++)
            if (m_uiGroups[i]) m_uiGroups[i].SetActive(i == m_activeGroup);
    }

    void UpdateContainer(Player player)
    {
        if (!m_animator.GetBool("visible")) return;
        if (m_currentContainer)
        {
            m_container.gameObject.SetActive(true);
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
            if (m_dragInventory != null && m_dragInventory != player.GetInventory() && m_dragInventory != m_currentContainer.GetInventory())
                SetupDragItem(null, null, 1);
        }
        else
        {
            m_container.gameObject.SetActive(false);
            if (m_dragInventory != null && m_dragInventory != player.GetInventory()) SetupDragItem(null, null, 1);
        }
    }

    void UpdateItemDrag()
    {
        if (!m_dragGo) return;
        m_dragGo.transform.position = Input.mousePosition;
        m_dragGo.transform.Find("icon").GetComponent<Image>().sprite = m_dragItem.GetIcon();
        m_dragGo.transform.Find("name").GetComponent<TMP_Text>().text = m_dragItem.m_shared.m_name;
        m_dragGo.transform.Find("amount").GetComponent<TMP_Text>().text = m_dragAmount > 1 ? m_dragAmount.ToString() : "";
        if (ZInput.GetKeyDown(KeyCode.Mouse1)) SetupDragItem(null, null, 1);
    }

    void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo)
        {
            Destroy(m_dragGo);
            m_dragGo = null;
            m_dragItem = null;
            m_dragInventory = null;
            m_dragAmount = 1;
        }
        if (item == null) return;
        m_dragGo = Instantiate(m_dragItemPrefab, transform);
        m_dragGo.SetActive(true);
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        m_moveItemEffects.Create(transform.position, Quaternion.identity);
    }

    void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsTeleporting()) return;
        if (m_dragGo)
        {
            m_moveItemEffects.Create(transform.position, Quaternion.identity);
            bool dragEquipped = player.IsItemEquiped(m_dragItem);
            bool itemEquipped = item != null && player.IsItemEquiped(item);
            Vector2i dragPos = m_dragItem.m_gridPos;
            if ((m_dragItem.m_shared.m_questItem || (item != null && item.m_shared.m_questItem)) && m_dragInventory != grid.GetInventory()) return;
            if (!m_dragInventory.ContainsItem(m_dragItem))
            {
                SetupDragItem(null, null, 1);
                return;
            }
            player.RemoveEquipAction(item);
            player.RemoveEquipAction(m_dragItem);
            player.UnequipItem(m_dragItem, false);
            player.UnequipItem(item, false);
            bool dropped = grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos);
            if (m_dragItem.m_stack < m_dragAmount) m_dragAmount = m_dragItem.m_stack;
            if (dragEquipped)
            {
                ItemDrop.ItemData at = grid.GetInventory().GetItemAt(pos.x, pos.y);
                if (at != null) player.EquipItem(at, false);
                if (player.GetInventory().ContainsItem(m_dragItem)) player.EquipItem(m_dragItem, false);
            }
            if (itemEquipped)
            {
                ItemDrop.ItemData at = m_dragInventory.GetItemAt(dragPos.x, dragPos.y);
                if (at != null) player.EquipItem(at, false);
                if (player.GetInventory().ContainsItem(item)) player.EquipItem(item, false);
            }
            if (dropped)
            {
                SetupDragItem(null, null, 1);
                UpdateCraftingPanel();
            }
            return;
        }
        if (item == null) return;
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                if (item.m_shared.m_questItem) return;
                if (m_currentContainer)
                {
                    player.RemoveEquipAction(item);
                    player.UnequipItem(item, true);
                    if (grid.GetInventory() == m_currentContainer.GetInventory()) player.GetInventory().MoveItemToThis(grid.GetInventory(), item);
                    else m_currentContainer.GetInventory().MoveItemToThis(player.GetInventory(), item);
                    m_moveItemEffects.Create(transform.position, Quaternion.identity);
                }
                else if (player.DropItem(grid.GetInventory(), item, item.m_stack))
                    m_moveItemEffects.Create(transform.position, Quaternion.identity);
                return;
            case InventoryGrid.Modifier.Split:
                if (item.m_stack > 1) ShowSplitDialog(item, grid.GetInventory());
                return;
            case InventoryGrid.Modifier.Drop:
                player.DropItem(grid.GetInventory(), item, item.m_stack);
                return;
        }
        SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    void OnDropOutside()
    {
        if (!m_dragGo) return;
        if (Player.m_localPlayer.DropItem(m_dragInventory, m_dragItem, m_dragAmount))
        {
            SetupDragItem(null, null, 1);
            UpdateCraftingPanel();
        }
    }

    int m_splitFrame = -1;

    void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        m_splitItem = item;
        m_splitInventory = fromInventory;
        m_splitFrame = Time.frameCount;
        m_splitDialog.Setup(item, OnSplitOk, () => { m_splitItem = null; m_splitInventory = null; });
    }

    void OnSplitOk(int amount)
    {
        SetupDragItem(m_splitItem, m_splitInventory, amount);
        m_splitItem = null;
        m_splitInventory = null;
    }

    void UpdateSplitDialog()
    {
        // The press that opened the dialog is not also read as its answer.
        if (!m_splitDialog.IsActive || m_splitFrame == Time.frameCount) return;
        if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter) || ZInput.GetButtonDown("JoyButtonA")) m_splitDialog.SplitOk();
        else if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")) m_splitDialog.SplitCancel();
        else if (ZInput.GetKeyDown(KeyCode.LeftArrow) || ZInput.GetButtonDown("JoyLStickLeft")) m_splitDialog.SliderValue = Mathf.Max(1f, m_splitDialog.SliderValue - 1f);
        else if (ZInput.GetKeyDown(KeyCode.RightArrow) || ZInput.GetButtonDown("JoyLStickRight")) m_splitDialog.SliderValue = Mathf.Min(m_splitDialog.m_splitSlider.maxValue, m_splitDialog.SliderValue + 1f);
    }

    void OnTakeAll()
    {
        if (!m_currentContainer || !Player.m_localPlayer) return;
        SetupDragItem(null, null, 1);
        Player.m_localPlayer.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    void OnStackAll()
    {
        if (!m_currentContainer || !Player.m_localPlayer) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), true);
    }

    // Crafting ------------------------------------------------------------------------------

    public bool InCraftTab() => !m_tabCraft.interactable;

    public void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel();
    }

    public void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel();
    }

    void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (!player.GetCurrentCraftingStation() && !player.NoCostCheat())
        {
            m_tabCraft.interactable = false;
            m_tabUpgrade.interactable = true;
            m_tabUpgrade.gameObject.SetActive(false);
        }
        else m_tabUpgrade.gameObject.SetActive(true);
        m_tempRecipes.Clear();
        foreach (Recipe r in ObjectDB.instance.m_recipes)
            if (r.m_enabled && r.m_item && (player.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name) || player.NoCostCheat())
                && (player.RequiredCraftingStation(r, 1) || player.NoCostCheat()))
                m_tempRecipes.Add(r);
        UpdateRecipeList(m_tempRecipes);
        if (m_availableRecipes.Count == 0) SetRecipe(-1, focusView);
        else SetRecipe(Mathf.Max(0, GetSelectedRecipeIndex()), focusView);
    }

    void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        foreach (RecipeDataPair pair in m_availableRecipes)
            if (pair.InterfaceElement) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        var found = new List<RecipeDataPair>();
        if (InCraftTab())
        {
            foreach (Recipe recipe in recipes)
                found.Add(new RecipeDataPair(recipe, null, null, player.HaveRequirements(recipe, false, 1, 1) || player.NoCostCheat()));
        }
        else
        {
            var items = new List<ItemDrop.ItemData>();
            foreach (Recipe recipe in recipes)
            {
                ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
                if (shared.m_maxQuality <= 1) continue;
                items.Clear();
                player.GetInventory().GetAllItems(shared.m_name, items);
                foreach (ItemDrop.ItemData item in items)
                    if (item.m_quality < shared.m_maxQuality)
                        found.Add(new RecipeDataPair(recipe, item, null, player.HaveRequirements(recipe, false, item.m_quality + 1, 1) || player.NoCostCheat()));
            }
        }
        found.Sort((a, b) => b.CanCraft.CompareTo(a.CanCraft));
        foreach (RecipeDataPair pair in found)
        {
            int index = m_availableRecipes.Count;
            Button row = GuiParts.Button(m_recipeListRoot, "RecipeElement", () => SetRecipe(index, false));
            row.GetComponentInChildren<TMP_Text>().text = Localization.instance.Localize(pair.Recipe.m_item.m_itemData.m_shared.m_name)
                + (pair.ItemData != null ? " +" + (pair.ItemData.m_quality + 1) : "");
            GuiParts.Node(row.transform, "selected").SetActive(false);
            m_availableRecipes.Add(new RecipeDataPair(pair.Recipe, pair.ItemData, row.gameObject, pair.CanCraft));
        }
    }

    int GetSelectedRecipeIndex()
    {
        for (int i = 0; i < m_availableRecipes.Count; i++)
            if (m_availableRecipes[i].Recipe == m_selectedRecipe.Recipe && m_availableRecipes[i].ItemData == m_selectedRecipe.ItemData) return i;
        return -1;
    }

    void SetRecipe(int index, bool center)
    {
        RecipeDataPair pair = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        if (pair.Recipe != m_selectedRecipe.Recipe || pair.ItemData != m_selectedRecipe.ItemData) m_selectedVariant = 0;
        m_selectedRecipe = pair;
        for (int i = 0; i < m_availableRecipes.Count; i++)
        {
            GameObject element = m_availableRecipes[i].InterfaceElement;
            Transform selected = element ? element.transform.Find("selected") : null;
            if (selected) selected.gameObject.SetActive(i == index);
        }
    }

    void UpdateRecipe(Player player, float dt)
    {
        UpdateRecipeGamepadInput();
        Recipe recipe = m_selectedRecipe.Recipe;
        if (recipe)
        {
            int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
            m_craftButton.interactable = player.HaveRequirements(recipe, false, quality, 1) || player.NoCostCheat();
            m_variantButton.gameObject.SetActive(recipe.m_item.m_itemData.m_shared.m_variants > 1 && m_selectedRecipe.ItemData == null);
            m_itemCraftType.text = Localization.instance.Localize(m_selectedRecipe.ItemData != null ? "$inventory_upgrade" : "$inventory_craft");
            SetupRequirementList(quality, player, true);
        }
        else
        {
            m_craftButton.interactable = false;
            m_variantButton.gameObject.SetActive(false);
            m_itemCraftType.text = "";
            SetupRequirementList(1, player, false);
        }
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer > (m_multiCrafting ? m_multiCraftDuration : m_craftDuration))
        {
            DoCrafting(player);
            m_craftTimer = -1f;
        }
    }

    // The selected recipe's requirements, one on each element under the crafting panel's
    // "Requirements" (made as needed), set up by SetupRequirement; the elements left over are hidden.
    void SetupRequirementList(int quality, Player player, bool allowedQuality)
    {
        Piece.Requirement[] reqs = m_selectedRecipe.Recipe ? m_selectedRecipe.Recipe.m_resources : new Piece.Requirement[0];
        Transform root = m_crafting.Find("Requirements") ?? GuiParts.Rect(m_crafting, "Requirements");
        while (root.childCount < reqs.Length)
        {
            Transform element = GuiParts.Rect(root, "req" + root.childCount);
            GuiParts.Add<Image>(element, "res_icon");
            GuiParts.Text(element, "res_name");
            GuiParts.Text(element, "res_amount");
        }
        for (int i = 0; i < root.childCount; i++)
        {
            Transform element = root.GetChild(i);
            element.gameObject.SetActive(i < reqs.Length && allowedQuality && SetupRequirement(element, reqs[i], player, true, quality));
        }
    }

    // A requirement on its element: the item's icon and name and the amount needed, red when the
    // player has less; a requirement without an item or amount shows nothing.
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        int need = req.m_resItem ? req.GetAmount(quality) * craftMultiplier : 0;
        if (need <= 0) return false;
        ItemDrop.ItemData.SharedData shared = req.m_resItem.m_itemData.m_shared;
        elementRoot.Find("res_icon").GetComponent<Image>().sprite = req.m_resItem.m_itemData.GetIcon();
        elementRoot.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(shared.m_name);
        TMP_Text amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        amount.text = need.ToString();
        amount.color = player.GetInventory().CountItems(shared.m_name) < need ? Color.red : Color.white;
        return true;
    }

    void UpdateRecipeGamepadInput()
    {
        if (m_activeGroup != 3 || m_availableRecipes.Count == 0) return;
        int index = GetSelectedRecipeIndex();
        if (ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown")) SetRecipe(Mathf.Min(m_availableRecipes.Count - 1, index + 1), true);
        if (ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp")) SetRecipe(Mathf.Max(0, index - 1), true);
    }

    void OnCraftPressed()
    {
        if (!m_selectedRecipe.Recipe || !Player.m_localPlayer) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_selectedVariant;
        // Holding the alternative key (or the left stick) crafts a batch of m_multiCraftAmount.
        m_multiCrafting = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyLStick") || m_touchMultiCrafting;
        m_craftTimer = 0f;
    }

    void OnCraftCancelPressed() => m_craftTimer = -1f;

    void DoCrafting(Player player)
    {
        if (!m_craftRecipe) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (quality > m_craftRecipe.m_item.m_itemData.m_shared.m_maxQuality) return;
        int times = m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        bool free = player.NoCostCheat();
        if (!free && !player.HaveRequirements(m_craftRecipe, false, quality, times)) return;
        Inventory inv = player.GetInventory();
        if (m_craftUpgradeItem != null && !inv.ContainsItem(m_craftUpgradeItem)) return;
        int variant = m_craftVariant;
        if (m_craftUpgradeItem != null)
        {
            variant = m_craftUpgradeItem.m_variant;
            player.UnequipItem(m_craftUpgradeItem, true);
            inv.RemoveItem(m_craftUpgradeItem);
        }
        // The item made here gets no crafter name or id, whereas in the game a crafted item
        // records the player who made it.
        ItemDrop.ItemData made = m_craftRecipe.m_item.m_itemData.Clone();
        made.m_dropPrefab = m_craftRecipe.m_item.gameObject;
        made.m_stack = m_craftRecipe.m_amount * times;
        made.m_quality = quality;
        made.m_variant = variant;
        made.m_durability = made.GetMaxDurability();
        if (!inv.AddItem(made))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        if (!free) player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, times);
        Game.instance.IncrementPlayerStat(m_craftUpgradeItem != null ? PlayerStatType.Upgrades : PlayerStatType.Crafts);
        Game.instance.IncrementPlayerStat(PlayerStatType.CraftsOrUpgrades);
        UpdateCraftingPanel();
    }

    void OnRepairPressed()
    {
        Player player = Player.m_localPlayer;
        if (!player || !player.GetCurrentCraftingStation()) return;
        // This stub repairs the first worn item of any kind at any crafting station. The game
        // repairs only items that the current station can repair.
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
            {
                item.m_durability = item.GetMaxDurability();
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_repaired", item.m_shared.m_name));
                return;
            }
    }

    void UpdateRepair()
    {
        Player player = Player.m_localPlayer;
        bool any = false;
        // Any worn item at any station enables the button in this stub, whereas in the game only
        // items the current station can repair count.
        if (player.GetCurrentCraftingStation())
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) { any = true; break; }
        m_repairButton.interactable = any;
    }

    public void OnShowVariantSelection()
    {
        if (!m_selectedRecipe.Recipe) return;
        m_variantDialog.m_selected = OnVariantSelected;
        m_variantDialog.Setup(m_selectedRecipe.Recipe.m_item.m_itemData);
    }

    void OnVariantSelected(int index) => m_selectedVariant = index;

    // Info windows --------------------------------------------------------------------------

    public void OnOpenTexts()
    {
        if (Player.m_localPlayer) m_textsDialog.Setup(Player.m_localPlayer);
    }

    public void OnOpenSkills()
    {
        if (Player.m_localPlayer) m_skillsDialog.Setup(Player.m_localPlayer);
    }

    public void OnOpenTrophies() => m_trophiesPanel.SetActive(true);

    public void OnCloseTrophies() => m_trophiesPanel.SetActive(false);

    public void OnOpenAchievements() => m_achievementsPanel.gameObject.SetActive(true);

    public void OnCloseAchievements() => m_achievementsPanel.gameObject.SetActive(false);
}
