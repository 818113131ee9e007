// Stand-in for the game's Player (not the game): the player character. It holds the inventory and what
// the player knows (recipes, pieces, stations, materials, biomes; what is new is announced), eats food, equips through a timed action
// queue, crafts and builds (marking itself the builder) from requirements taken from the inventory, sets the sail of a
// ship it took the helm of, and saves itself into a ZPackage. It moves, runs, jumps, crouches (sneaks),
// attacks and blocks as its controller asks, spending stamina and eitr (the HUD flashes an empty bar).
// Not rebuilt: movement physics, animation and the placement ghost's look.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public string m_progressText = "";
        public float m_time;
        public float m_duration;
        public string m_animation = "";
        public EffectList m_startEffect;
    }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        // A food can be eaten again once half its time has gone.
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public static Player m_localPlayer;
    public static bool m_debugMode;
    private static readonly List<Player> s_players = new List<Player>();
    /// <summary>
    /// Only the movement modifier is summed here; the game's Player reads a longer list of
    /// SharedData modifier fields in this same way.
    /// </summary>
    private static readonly FieldInfo[] s_equipmentModifierSourceFields =
    {
        typeof(ItemDrop.ItemData.SharedData).GetField(nameof(ItemDrop.ItemData.SharedData.m_movementModifier)),
    };

    public float m_maxInteractDistance = 5f;
    public float m_maxCarryWeight = 300f;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_guardianPowerCooldown;
    public int m_maxFoods = 3;
    public GameObject m_tombstone;
    public EffectList m_equipStartEffects = new EffectList();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private Skills m_skills;
    private long m_playerID;
    private string m_playerName = "";
    private bool m_isLoading;
    private string m_guardianPower = "";
    private StatusEffect m_guardianSE;
    private float m_stamina = 50f;
    private float m_eitr;
    private float m_adrenaline;
    private string m_hair = "";
    private string m_beard = "";
    private Vector3 m_hairColor = Vector3.one;
    private Vector3 m_skinColor = Vector3.one;
    private int m_modelIndex;
    private bool m_noPlacementCost;
    private bool m_ghostMode;
    private bool m_godMode;
    private bool m_debugFly;
    private bool m_teleporting;
    private bool m_hideUnavailable;
    private GameObject m_hovering;
    private Piece m_hoveringPiece;
    private GameObject m_placementGhost;
    private PieceTable m_buildPieces;
    private Ship m_shipControl;
    private CraftingStation m_currentStation;
    private readonly List<Food> m_foods = new List<Food>();
    private List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    private float[] m_equipmentModifierValues = new float[s_equipmentModifierSourceFields.Length];
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly HashSet<string> m_trophies = new HashSet<string>();
    private readonly HashSet<Heightmap.Biome> m_knownBiome = new HashSet<Heightmap.Biome>();
    private readonly Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        m_faction = Faction.Players;
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost) Object.Destroy(m_placementGhost);
    }

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        bool takeInput = TakeInput();
        UpdateHover();
        if (takeInput)
        {
            for (int i = 1; i <= 8; i++)
                if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
            if (m_hovering && (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
            // At the helm the forward and backward keys set the sail.
            if (m_shipControl && ZInput.GetButtonDown("Forward")) m_shipControl.Forward();
            if (m_shipControl && ZInput.GetButtonDown("Backward")) m_shipControl.Backward();
        }
        if (m_currentStation && Vector3.Distance(m_currentStation.transform.position, transform.position) > m_currentStation.m_rangeBuild)
            SetCraftingStation(null);
        PieceTable tool = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        if (tool != m_buildPieces) SetPlaceMode(tool);
        UpdatePlacement(takeInput, dt);
        UpdateActionQueue(dt);
        UpdateFood(dt, false);
        UpdateBiome();
        UpdateEquipment(dt);
        UpdateModifiers();
        m_seman.Update(dt);
        m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        UpdateMotion(dt);
        UpdateStats(dt);
        UpdateStagger(dt);
    }

    // Input reaches the player only while no window or text field has it.
    private bool TakeInput()
    {
        return (!Chat.instance || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible() &&
               !StoreGui.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() &&
               !GameCamera.InFreeFly() && !PlayerCustomizaton.IsBarberGuiVisible();
    }

    // The nearest interactable thing in reach is what the player hovers; the nearest built piece in
    // reach is the hovered piece (shown in place mode).
    private void UpdateHover()
    {
        // This picks by distance alone, so something beside or behind the player can be hovered;
        // the game's Player casts a ray along the camera's view and takes what it hits within
        // reach.
        GameObject best = null;
        Piece bestPiece = null;
        float bestDist = m_maxInteractDistance, pieceDist = m_maxInteractDistance;
        if (ZNetScene.instance)
            foreach (ZNetView view in ZNetScene.instance.Instances())
            {
                if (!view || view.gameObject == gameObject) continue;
                float d = Vector3.Distance(view.transform.position, transform.position);
                Piece piece = view.GetComponent<Piece>();
                if (piece && d < pieceDist) { pieceDist = d; bestPiece = piece; }
                if (view.GetComponentInChildren<Hoverable>() != null && d < bestDist) { bestDist = d; best = view.gameObject; }
            }
        m_hovering = best;
        m_hoveringPiece = bestPiece;
    }

    public GameObject GetHoverObject() => m_hovering;
    public Piece GetHoveringPiece() => InPlaceMode() ? m_hoveringPiece : null;

    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (!go || InAttack() || InDodge()) return;
        Interactable ia = go.GetComponentInParent<Interactable>();
        if (ia != null && ia.Interact(this, hold, alt)) DoInteractAnimation(go);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("playerID", playerID);
            m_nview.GetZDO().Set("playerName", name);
        }
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    // The first call after the player entered the world.
    public void OnSpawned()
    {
        m_isLoading = false;
        if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.WorldLoads, 1f);
    }

    public override Skills GetSkills() => m_skills;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills ? m_skills.GetSkillFactor(skill) : 0f;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = true)
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---- stats ---------------------------------------------------------------------------------
    public override float GetMaxHealth()
    {
        float hp = m_baseHP;
        foreach (Food f in m_foods) hp += f.m_health;
        return hp;
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina()
    {
        float st = m_baseStamina;
        foreach (Food f in m_foods) st += f.m_stamina;
        return st;
    }

    public float GetEitr() => m_eitr;
    public float GetMaxEitr()
    {
        float e = 0f;
        foreach (Food f in m_foods) e += f.m_eitr;
        return e;
    }

    public float GetAdrenaline() => m_adrenaline;
    public float GetMaxAdrenaline() => m_trinketItem != null ? m_trinketItem.m_shared.m_maxAdrenaline : 0f;
    /// <summary>
    /// This stub always returns the base value; in the game's Player, status effects, such as the
    /// one a worn belt gives, can raise the limit.
    /// </summary>
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public bool InGhostMode() => m_ghostMode;
    public bool InGodMode() => m_godMode;
    public bool IsDebugFlying() => m_debugFly;
    public bool IsTeleporting() => m_teleporting;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool PlacementCostDisabled => m_noPlacementCost || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost));
    public bool AlternativePlacementActive => ZInput.GetButton("AltPlace");
    public Ship GetControlledShip() => m_shipControl;
    public void StartShipControl(Ship ship) => m_shipControl = ship;
    public void StopShipControl() => m_shipControl = null;
    /// <summary>
    /// This stub always returns null. The game's Player returns the ship the player stands on.
    /// </summary>
    public Ship GetStandingOnShip() => null;
    public BiomeSector GetCurrentBiomeData() => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiomeSector(transform.position, false) : null;

    /// <summary>
    /// This stub moves the player at once and ignores distantTeleport. The game's Player instead
    /// starts a teleport that waits for the target area to load, and IsTeleporting is true during
    /// that wait; this stub never sets it.
    /// </summary>
    public void TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().SetPosition(pos);
    }

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    // ---- moving and fighting ---------------------------------------------------------------------
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_runStaminaDrain = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public float m_eitrRegen = 2f;
    private Vector3 m_moveDir;
    private bool m_run;
    private bool m_crouchToggled;
    private float m_stealthFactor;
    private float m_staminaRegenTimer;

    // What the controller's buttons ask this frame: a direction to move in, an attack, holding the
    // guard up, a jump, the crouch toggle and running. In place mode the attack button builds instead.
    public void SetControls(Vector3 movedir, bool attack, bool blockHold, bool jump, bool crouch, bool run)
    {
        m_moveDir = movedir;
        m_run = run;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        m_blocking = blockHold && !InPlaceMode() && !InAttack() && !IsStaggering() && (m_leftItem != null || GetCurrentWeapon() != null);
        if (attack && !InPlaceMode() && !m_blocking) StartAttack(null, false);
        // A jump here only spends stamina and nothing lifts the player; in the game a jump also
        // needs the player on the ground and gives upward speed.
        if (jump && !IsStaggering() && HaveStamina(m_jumpStaminaUsage)) UseStamina(m_jumpStaminaUsage);
    }

    public bool IsCrouching() => m_crouchToggled;
    public bool IsRunning() => m_run && m_moveDir != Vector3.zero;

    // Running drains stamina (and ends a crouch); with none left the player walks.
    private void UpdateMotion(float dt)
    {
        bool running = IsRunning() && HaveStamina();
        if (running)
        {
            m_crouchToggled = false;
            UseStamina(m_runStaminaDrain * dt);
        }
        m_currentVel = IsStaggering() ? Vector3.zero : m_moveDir * (running ? m_runSpeed : m_crouchToggled ? m_crouchSpeed : m_walkSpeed);
        transform.position += m_currentVel * dt;
    }

    // A swing ends; stamina comes back a moment after it was last spent, eitr all the time; adrenaline ebbs. The stealth
    // factor (how easily the player is noticed) rises with daylight and movement and drops while crouching.
    private void UpdateStats(float dt)
    {
        m_attackTimer = Mathf.Max(0f, m_attackTimer - dt);
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f) m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + dt * m_staminaRegen);
        m_eitr = Mathf.Min(GetMaxEitr(), m_eitr + dt * m_eitrRegen);
        m_adrenaline = Mathf.Clamp(m_adrenaline - dt, 0f, GetMaxAdrenaline());
        float light = EnvMan.IsDaylight() ? 1f : 0.4f;
        float motion = Mathf.Clamp01(m_currentVel.magnitude / m_runSpeed);
        m_stealthFactor = Mathf.MoveTowards(m_stealthFactor, light * (m_crouchToggled ? 0.3f : 0.6f) + 0.4f * motion, dt);
    }

    public float GetStealthFactor() => m_stealthFactor;

    // With too little stamina or eitr the local player's HUD flashes the empty bar.
    public override bool HaveStamina(float amount = 0f)
    {
        bool have = m_stamina > amount;
        if (!have && this == m_localPlayer && Hud.instance) Hud.instance.StaminaBarEmptyFlash();
        return have;
    }

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public override bool HaveEitr(float amount = 0f)
    {
        bool have = amount <= 0f || m_eitr > amount;
        if (!have && this == m_localPlayer && Hud.instance) Hud.instance.EitrBarEmptyFlash();
        return have;
    }

    public override void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);

    // Adrenaline builds up to the worn trinket's pool; filling it flashes the bar.
    public override void AddAdrenaline(float v)
    {
        float max = GetMaxAdrenaline();
        if (max <= 0f || v <= 0f) return;
        bool wasFull = m_adrenaline >= max;
        m_adrenaline = Mathf.Min(max, m_adrenaline + v);
        if (!wasFull && m_adrenaline >= max && this == m_localPlayer && Hud.instance) Hud.instance.AdrenalineBarFlash();
    }

    // ---- looks --------------------------------------------------------------------------------
    public void SetHair(string hair) { m_hair = hair ?? ""; SetupVisEquipment(m_visEquipment, false); }
    public void SetBeard(string beard) { m_beard = beard ?? ""; SetupVisEquipment(m_visEquipment, false); }
    public string GetHair() => m_hair;
    public string GetBeard() => m_beard;
    public Vector3 GetHairColor() => m_hairColor;
    public int GetPlayerModel() => m_modelIndex;
    public void SetPlayerModel(int index) => m_modelIndex = index;

    // ---- food ---------------------------------------------------------------------------------
    public List<Food> GetFoods() => m_foods;

    protected override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f && item.m_shared.m_foodEitr <= 0f) return false;
        if (!EatFood(item)) return false;
        inventory.RemoveOneItem(item);
        return true;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        foreach (Food f in m_foods)
            if (f.m_item.m_shared.m_name == item.m_shared.m_name && !f.CanEatAgain())
            {
                Message(MessageHud.MessageType.Center, "$msg_nomore");
                return false;
            }
        m_foods.RemoveAll(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (m_foods.Count >= m_maxFoods)
        {
            Message(MessageHud.MessageType.Center, "$msg_isfull");
            return false;
        }
        float hp = GetMaxHealth(), st = GetMaxStamina(), eitr = GetMaxEitr();
        m_foods.Add(new Food
        {
            m_name = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name,
            m_item = item,
            m_time = item.m_shared.m_foodBurnTime,
            m_health = item.m_shared.m_food,
            m_stamina = item.m_shared.m_foodStamina,
            m_eitr = item.m_shared.m_foodEitr,
        });
        if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.FoodEaten, 1f);
        // The bars whose maximum the food raised flash.
        if (Hud.instance && this == m_localPlayer)
        {
            if (GetMaxHealth() > hp) Hud.instance.FlashHealthBar();
            if (GetMaxStamina() > st) Hud.instance.StaminaBarUppgradeFlash();
            if (GetMaxEitr() > eitr) Hud.instance.EitrBarUppgradeFlash();
        }
        return true;
    }

    private void UpdateFood(float dt, bool forceUpdate)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= dt;
            if (m_foods[i].m_time <= 0f) m_foods.RemoveAt(i);
        }
        if (GetHealth() > GetMaxHealth()) SetHealth(GetMaxHealth());
    }

    // ---- equipment ----------------------------------------------------------------------------
    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) armor += item.GetArmor();
        return armor;
    }

    private void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) mods.Apply(item.m_shared.m_damageModifiers);
    }

    // A hit wears one of the worn armour pieces.
    private void DamageArmorDurability(HitData hit)
    {
        List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) worn.Add(item);
        if (worn.Count == 0) return;
        float total = hit.GetTotalPhysicalDamage() + hit.GetTotalElementalDamage();
        if (total <= 0f) return;
        ItemDrop.ItemData picked = worn[Random.Range(0, worn.Count)];
        picked.m_durability = Mathf.Max(0f, picked.m_durability - total);
    }

    // Sums the equipment's stat modifiers.
    private void UpdateModifiers()
    {
        for (int n = 0; n < m_equipmentModifierValues.Length; n++)
        {
            float sum = 0f;
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
                if (item.m_equipped && s_equipmentModifierSourceFields[n].GetValue(item.m_shared) is float v) sum += v;
            m_equipmentModifierValues[n] = sum;
        }
    }

    // After loading: what was worn is put on again.
    private void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            if (item.m_equipped && !IsItemEquiped(item) && !EquipItem(item, false)) item.m_equipped = false;
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    public void SetInventorySize(int rows)
    {
        m_inventory.SetHeight(rows);
        if (InventoryGui.instance) InventoryGui.instance.SetInventorySize(rows);
        DropInvalidItems();
    }

    // Items left outside the grid are dropped in front of the player.
    public void DropInvalidItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            Vector2i p = item.m_gridPos;
            if (p.x >= 0 && p.y >= 0 && p.x < m_inventory.GetWidth() && p.y < m_inventory.GetHeight()) continue;
            if (!m_inventory.AddItem(item.Clone())) DropItem(m_inventory, item, item.m_stack);
            else m_inventory.RemoveItem(item);
        }
    }

    public void AddUniqueKeyValue(string key, string value) => m_uniqueKeyValues[key] = value;
    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniqueKeyValues.TryGetValue(key, out value);

    // Equip and unequip wait in the action queue for the item's equip time.
    protected override bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (IsEquipActionQueued(item))
        {
            RemoveEquipAction(item);
            return true;
        }
        if (item.m_shared.m_equipDuration <= 0f)
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
            return true;
        }
        CancelReloadAction();
        m_actionQueue.Add(new MinorActionData
        {
            m_item = item,
            m_type = IsItemEquiped(item) ? MinorActionData.ActionType.Unequip : MinorActionData.ActionType.Equip,
            m_duration = item.m_shared.m_equipDuration,
            m_progressText = (IsItemEquiped(item) ? "$hud_unequipping " : "$hud_equipping ") + item.m_shared.m_name,
            m_animation = "equipping",
            m_startEffect = m_equipStartEffects,
        });
        return true;
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item)
    {
        foreach (MinorActionData a in m_actionQueue)
            if (a.m_item == item && (a.m_type == MinorActionData.ActionType.Equip || a.m_type == MinorActionData.ActionType.Unequip)) return true;
        return false;
    }

    public void RemoveEquipAction(ItemDrop.ItemData item)
    {
        m_actionQueue.RemoveAll(a => a.m_item == item && a.m_type != MinorActionData.ActionType.Reload);
    }

    private void CancelReloadAction()
    {
        m_actionQueue.RemoveAll(a => a.m_type == MinorActionData.ActionType.Reload);
    }

    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData a = m_actionQueue[0];
        if (a.m_time == 0f && a.m_startEffect != null)
            a.m_startEffect.Create(transform.position, Quaternion.identity, transform, 1f, -1, GetZDOID());
        a.m_time += dt;
        if (a.m_time < a.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (a.m_type == MinorActionData.ActionType.Equip) EquipItem(a.m_item);
        else if (a.m_type == MinorActionData.ActionType.Unequip) UnequipItem(a.m_item);
    }

    public void GetActionProgress(out string name, out float progress, out MinorActionData data)
    {
        if (m_actionQueue.Count > 0)
        {
            data = m_actionQueue[0];
            name = data.m_progressText;
            progress = data.m_duration > 0f ? Mathf.Clamp01(data.m_time / data.m_duration) : 0f;
            return;
        }
        name = null;
        progress = 0f;
        data = null;
    }

    // ---- picking up -------------------------------------------------------------------------------
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        // The autoPickupDelay argument is ignored. In the game's Player it is passed to the drop's
        // own pickup check, so a freshly dropped item can be refused for a moment.
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || IsDead()) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        if (!item.m_dropPrefab && ObjectDB.instance) item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go));
        item.m_pickedUp = true;
        int stack = item.m_stack;
        if (!m_inventory.AddItem(item))
        {
            Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        if (ZNetScene.instance) ZNetScene.instance.Destroy(go);
        else Object.Destroy(go);
        if (autoequip && m_inventory.ContainsItem(item) && item.IsWeapon() && m_rightItem == null && m_leftItem == null) EquipItem(item);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, stack, item.GetIcon());
        AddKnownItem(item);
        if (Game.instance != null)
        {
            Game.instance.IncrementPlayerStat(PlayerStatType.ItemsPickedUp, 1f);
            PlayerProfile.Add(Game.instance.GetPlayerProfile().m_playerStats[0].m_itemPickupStats, item.m_shared.m_name, stack);
        }
        return true;
    }

    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 1, bool autoequip = true)
    {
        GameObject go = Object.Instantiate(prefab, transform.position + transform.forward + Vector3.up, Quaternion.identity);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (!drop) return null;
        drop.SetStack(stackSize);
        ItemDrop.ItemData data = drop.m_itemData;
        if (!Pickup(go, autoequip, false)) return null;
        foreach (ItemDrop.ItemData it in m_inventory.GetAllItems())
            if (it.m_shared.m_name == data.m_shared.m_name) return it;
        return null;
    }

    // ---- knowledge ----------------------------------------------------------------------------
    private void OnInventoryChanged()
    {
        if (m_isLoading) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) AddKnownItem(item);
    }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    public List<string> GetTrophies() => new List<string>(m_trophies);

    private void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) m_trophies.Add(item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name);
        if (m_knownMaterial.Add(item.m_shared.m_name))
        {
            if (!m_isLoading && MessageHud.instance)
            {
                ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
                string topic = type == ItemDrop.ItemData.ItemType.Material ? "$msg_newmaterial" : type == ItemDrop.ItemData.ItemType.Trophy ? "$msg_newtrophy" : "$msg_newitem";
                MessageHud.instance.QueueUnlockMsg(item.GetIcon(), topic, item.m_shared.m_name);
            }
            UpdateKnownRecipesList();
        }
    }

    // A biome the player stands in for the first time is announced.
    private void UpdateBiome()
    {
        Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.None;
        if (biome == Heightmap.Biome.None || !m_knownBiome.Add(biome)) return;
        if (MessageHud.instance) MessageHud.instance.ShowBiomeFoundMsg("$biome_" + biome.ToString().ToLower(), true);
    }

    private void AddKnownRecipe(Recipe recipe)
    {
        if (!m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name)) return;
        if (!m_isLoading && MessageHud.instance)
            MessageHud.instance.QueueUnlockMsg(recipe.m_item.m_itemData.GetIcon(), "$msg_newrecipe", recipe.m_item.m_itemData.m_shared.m_name);
    }

    private void AddKnownPiece(Piece piece)
    {
        if (!m_knownRecipes.Add(piece.m_name)) return;
        if (!m_isLoading && MessageHud.instance) MessageHud.instance.QueueUnlockMsg(piece.m_icon, "$msg_newpiece", piece.m_name);
    }

    private void AddKnownStation(CraftingStation station)
    {
        int level = station.GetLevel();
        if (m_knownStations.TryGetValue(station.m_name, out int known) && known >= level) return;
        m_knownStations[station.m_name] = level;
        UpdateKnownRecipesList();
    }

    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
        if (station) AddKnownStation(station);
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    private bool KnowsStation(CraftingStation station) => !station || m_knownStations.ContainsKey(station.m_name);

    // Recipes and pieces become known once every material in them is known (and their station).
    private void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance)
            foreach (Recipe r in ObjectDB.instance.m_recipes)
                if (r.m_enabled && r.m_item && !m_knownRecipes.Contains(r.m_item.m_itemData.m_shared.m_name) &&
                    KnowsStation(r.m_craftingStation) && HaveRequirements(r, true, 0))
                    AddKnownRecipe(r);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            PieceTable table = item.m_shared.m_buildPieces;
            if (!table) continue;
            foreach (GameObject go in table.m_pieces)
            {
                Piece piece = go ? go.GetComponent<Piece>() : null;
                if (piece && piece.m_enabled && !m_knownRecipes.Contains(piece.m_name) && KnowsStation(piece.m_craftingStation) &&
                    HaveRequirements(piece, RequirementMode.IsKnown))
                    AddKnownPiece(piece);
            }
        }
        UpdateAvailablePiecesList();
    }

    // ---- crafting ---------------------------------------------------------------------------------
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover)
        {
            if (recipe.m_craftingStation && !KnowsStation(recipe.m_craftingStation)) return false;
        }
        else if (!RequiredCraftingStation(recipe, qualityLevel)) return false;
        if (recipe.m_item.m_itemData.m_shared.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(recipe.m_item.m_itemData.m_shared.m_dlc)) return false;
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel)
    {
        CraftingStation need = recipe.GetRequiredStation(qualityLevel);
        if (!need) return true;
        if (!m_currentStation || m_currentStation.m_name != need.m_name) return false;
        return m_currentStation.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel);
    }

    private bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (!req.m_resItem) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (discover)
            {
                if (req.m_amount > 0 && !m_knownMaterial.Contains(name)) return false;
                continue;
            }
            int need = req.GetAmount(qualityLevel) * amount;
            int have = m_inventory.CountItems(name);
            if (piece.m_requireOnlyOneIngredient)
            {
                if (have >= need) return true;
            }
            else if (have < need) return false;
        }
        return !piece.m_requireOnlyOneIngredient || discover;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode != RequirementMode.IsKnown && NoCostCheat()) return true;
        if (piece.m_craftingStation)
        {
            if (mode == RequirementMode.IsKnown || mode == RequirementMode.CanAlmostBuild)
            {
                if (!m_knownStations.ContainsKey(piece.m_craftingStation.m_name)) return false;
            }
            else if (!CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) &&
                     !(ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)))
                return false;
        }
        if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return false;
        if (mode != RequirementMode.IsKnown && ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return true;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (!req.m_resItem || req.m_amount <= 0) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown) { if (!m_knownMaterial.Contains(name)) return false; }
            else if (mode == RequirementMode.CanAlmostBuild) { if (!m_inventory.HaveItem(name)) return false; }
            else if (m_inventory.CountItems(name) < req.m_amount) return false;
        }
        return true;
    }

    // The first ingredient of a one-of recipe the inventory holds enough of.
    private ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (!req.m_resItem) continue;
            int need = req.GetAmount(qualityLevel) * craftMultiplier;
            ItemDrop.ItemData.SharedData shared = req.m_resItem.m_itemData.m_shared;
            for (int q = 1; q <= shared.m_maxQuality; q++)
                if (inventory.CountItems(shared.m_name, q) >= need)
                {
                    amount = need;
                    extraAmount = req.m_extraAmountOnlyOneIngredient;
                    return inventory.GetItem(shared.m_name, q);
                }
        }
        amount = 0;
        extraAmount = 0;
        return null;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (!req.m_resItem) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // ---- building -----------------------------------------------------------------------------
    public bool InPlaceMode() => m_buildPieces != null;

    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
    }

    public bool IsPieceAvailable(Piece piece)
    {
        if (!m_buildPieces) return false;
        foreach (List<Piece> list in m_buildPieces.m_availablePieces)
            if (list.Contains(piece)) return true;
        return false;
    }

    private void UpdateAvailablePiecesList()
    {
        if (m_buildPieces)
            m_buildPieces.UpdateAvailable(m_knownRecipes, this, m_hideUnavailable, m_noPlacementCost);
        SetupPlacementGhost();
    }

    public void GetBuildSelection(out Piece go, out Vector2Int id, out int total, out Piece.PieceCategory category, out bool useCategory)
    {
        category = m_buildPieces ? m_buildPieces.m_selectedCategory : Piece.PieceCategory.Misc;
        useCategory = m_buildPieces && m_buildPieces.m_useCategories;
        if (!m_buildPieces || m_buildPieces.GetAvailablePiecesInCategory(category) == 0)
        {
            go = null;
            id = Vector2Int.zero;
            total = 0;
            return;
        }
        go = m_buildPieces.GetSelectedPiece();
        id = m_buildPieces.GetSelectedIndex();
        total = m_buildPieces.GetAvailablePiecesInCategory(category);
    }

    // The ghost is a plain object named after the selected piece, standing where it would be placed.
    private void SetupPlacementGhost()
    {
        if (m_placementGhost) Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        Piece piece = m_buildPieces ? m_buildPieces.GetSelectedPiece() : null;
        if (!piece) return;
        m_placementGhost = new GameObject(piece.gameObject.name);
        m_placementGhost.transform.position = transform.position + transform.forward * 2f;
    }

    // In place mode the attack button places the selected piece at the ghost.
    private void UpdatePlacement(bool takeInput, float dt)
    {
        // The game's placement checks of ground, overlap, private areas and biome, and its ghost
        // rotation, are all left out; a piece goes wherever the ghost is, two metres ahead of the
        // player.
        if (!InPlaceMode() || !m_placementGhost) return;
        m_placementGhost.transform.position = transform.position + transform.forward * 2f;
        if (takeInput && ZInput.GetButtonDown("Attack")) TryPlacePiece(m_buildPieces.GetSelectedPiece());
    }

    // A piece the player lacks the requirements for says so; otherwise it is placed.
    private bool TryPlacePiece(Piece piece)
    {
        if (!piece) return false;
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        return PlacePiece(piece);
    }

    private bool PlacePiece(Piece piece)
    {
        GameObject go = Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        // The builder is written on the new piece.
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview && nview.IsValid()) nview.GetZDO().Set(ZDOVars.s_creator, GetPlayerID());
        if (!PlacementCostDisabled) ConsumeResources(piece.m_resources, 0, -1);
        return go;
    }

    // ---- death --------------------------------------------------------------------------------
    protected override void OnDeath()
    {
        base.OnDeath();
        CreateTombStone();
        if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.Deaths, 1f);
    }

    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || !m_tombstone) return;
        UnequipAllItems();
        GameObject go = Object.Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        Container container = go.GetComponent<Container>();
        container.GetInventory().MoveInventoryToGrave(m_inventory);
        container.m_name = m_playerName;
        TombStone ts = go.GetComponent<TombStone>();
        if (ts) ts.Setup(m_playerName, m_playerID);
    }

    // ---- saving -------------------------------------------------------------------------------
    public void Save(ZPackage pkg)
    {
        // This layout belongs to the stub alone and is much shorter than the game's player save,
        // so neither can read the other's data. Load reads the same fields in the same order and
        // must change with this method.
        pkg.Write(1);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_stamina);
        pkg.Write(m_guardianPower);
        pkg.Write(m_guardianPowerCooldown);
        m_inventory.Save(pkg);
        WriteSet(pkg, m_knownRecipes);
        pkg.Write(m_knownStations.Count);
        foreach (KeyValuePair<string, int> kv in m_knownStations) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        WriteSet(pkg, m_knownMaterial);
        WriteSet(pkg, m_trophies);
        pkg.Write(m_beard);
        pkg.Write(m_hair);
        pkg.Write(m_skinColor);
        pkg.Write(m_hairColor);
        pkg.Write(m_modelIndex);
        pkg.Write(m_foods.Count);
        foreach (Food f in m_foods) { pkg.Write(f.m_name); pkg.Write(f.m_time); }
        if (m_skills) m_skills.Save(pkg); else pkg.Write(0);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_uniqueKeyValues.Count);
        foreach (KeyValuePair<string, string> kv in m_uniqueKeyValues) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    public void Load(ZPackage pkg)
    {
        m_isLoading = true;
        UnequipAllItems();
        // The number Save writes first is read but not checked. The game's Player branches on this
        // number to read older saves.
        pkg.ReadInt();
        pkg.ReadSingle();
        float health = pkg.ReadSingle();
        m_stamina = pkg.ReadSingle();
        m_guardianPower = pkg.ReadString();
        m_guardianPowerCooldown = pkg.ReadSingle();
        m_inventory.Load(pkg);
        ReadSet(pkg, m_knownRecipes);
        m_knownStations.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_knownStations[pkg.ReadString()] = pkg.ReadInt();
        ReadSet(pkg, m_knownMaterial);
        ReadSet(pkg, m_trophies);
        m_beard = pkg.ReadString();
        m_hair = pkg.ReadString();
        m_skinColor = pkg.ReadVector3();
        m_hairColor = pkg.ReadVector3();
        m_modelIndex = pkg.ReadInt();
        m_foods.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            string name = pkg.ReadString();
            float time = pkg.ReadSingle();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (!prefab) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
            m_foods.Add(new Food { m_name = name, m_item = item, m_time = time, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr });
        }
        if (m_skills) m_skills.Load(pkg); else pkg.ReadInt();
        m_customData.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_uniqueKeyValues.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_uniqueKeyValues[pkg.ReadString()] = pkg.ReadString();
        SetHealth(health);
        EquipInventoryItems();
        m_isLoading = false;
        UpdateKnownRecipesList();
    }

    private static void WriteSet(ZPackage pkg, HashSet<string> set)
    {
        pkg.Write(set.Count);
        foreach (string s in set) pkg.Write(s);
    }

    private static void ReadSet(ZPackage pkg, HashSet<string> set)
    {
        set.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) set.Add(pkg.ReadString());
    }

    // Added by game-screens for the console's cheat commands (nocost, fly, ghost, god) until game-world has them.
    public bool ToggleNoPlacementCost() { m_noPlacementCost = !m_noPlacementCost; UpdateAvailablePiecesList(); return m_noPlacementCost; }
    /// <summary>
    /// This only flips the flag. In the game, flying lets the player move freely through the air,
    /// but UpdateMotion here never reads the flag.
    /// </summary>
    public bool ToggleDebugFly() { m_debugFly = !m_debugFly; return m_debugFly; }
    /// <summary>
    /// These setters only store the flag. In the game, ghost mode keeps enemies from noticing the
    /// player and god mode keeps the player from taking damage.
    /// </summary>
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
}
