// Stand-in only (no game type of this name): the stand-in's small data set, in place of the game's
// content. It makes the prefabs once, as templates under an inactive object: items of several kinds
// (materials, food raw and cooked, a weapon, a tool with its build pieces, armour with a two-piece set, a cape, a belt, two
// charms, ammo, coins, a trophy, hair and beard looks), their recipes, the build pieces (a workbench, a wall, a chest,
// a fire pit, a smelter, a beehive, a cooking station that cooks), raspberry bushes to pick and a sapling that grows
// into one, a boat with its helm point, a cart and a portal, the player and its
// grave, a raid the world can start, what stands near the spawn point (a trader, a barber station, a copper vein,
// a crypt's entrance); and the words of the localization (English and German).
using System.Collections.Generic;
using UnityEngine;

internal static class GameData
{
    private static GameObject s_root;
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<GameObject> s_pieces = new List<GameObject>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();
    private static readonly List<GameObject> s_world = new List<GameObject>();
    private static readonly List<KeyValuePair<GameObject, Vector3>> s_near = new List<KeyValuePair<GameObject, Vector3>>();
    private static GameObject s_player;
    private static Sprite s_icon;

    // What a new character starts with.
    internal static readonly KeyValuePair<string, int>[] StartItems =
    {
        new KeyValuePair<string, int>("Wood", 30), new KeyValuePair<string, int>("Stone", 20),
        new KeyValuePair<string, int>("Raspberry", 10), new KeyValuePair<string, int>("AxeStone", 1),
        new KeyValuePair<string, int>("Hammer", 1), new KeyValuePair<string, int>("ArmorLeatherChest", 1),
        new KeyValuePair<string, int>("ArrowWood", 40), new KeyValuePair<string, int>("Coins", 120),
    };

    internal static void Fill(ZNetScene scene, ObjectDB db, Game game)
    {
        Build();
        scene.m_prefabs.AddRange(s_items);
        scene.m_prefabs.AddRange(s_pieces);
        scene.m_prefabs.AddRange(s_world);
        scene.m_prefabs.Add(s_player);
        scene.m_prefabs.Add(s_player.GetComponent<Player>().m_tombstone);
        Fill(db);
        game.m_playerPrefab = s_player;
        game.m_startItems.AddRange(StartItems);
        game.GetComponent<RandEventSystem>().m_events.Add(new RandomEvent { m_name = "army_eikthyr", m_startMessage = "$event_eikthyrarmy_start", m_duration = 90f });
        // A few raspberry bushes and a sapling stand around the spawn point.
        for (int i = 0; i < 3; i++) game.m_worldObjects.Add(new KeyValuePair<GameObject, Vector3>(s_world[0], new Vector3(4f + i * 2f, 0f, 3f)));
        game.m_worldObjects.Add(new KeyValuePair<GameObject, Vector3>(s_world[1], new Vector3(10f, 0f, 3f)));
        game.m_worldObjects.AddRange(s_near);
    }

    // The player prefab, for the main menu's preview character.
    internal static GameObject PlayerPrefab()
    {
        Build();
        return s_player;
    }

    // An item database (the world's, and the main menu's): the item prefabs and their recipes.
    internal static void Fill(ObjectDB db)
    {
        Build();
        db.m_items.AddRange(s_items);
        db.m_recipes.AddRange(s_recipes);
    }

    private static void Build()
    {
        if (s_root) return;
        s_root = new GameObject("_Prefabs");
        s_root.SetActive(false);
        Object.DontDestroyOnLoad(s_root);
        s_icon = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));

        ItemDrop wood = Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50, 2f);
        ItemDrop stone = Item("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 50, 2f);
        ItemDrop coal = Item("Coal", "$item_coal", ItemDrop.ItemData.ItemType.Material, 50, 2f);
        ItemDrop ore = Item("CopperOre", "$item_copperore", ItemDrop.ItemData.ItemType.Material, 30, 10f);
        ore.m_itemData.m_shared.m_teleportable = false;
        ItemDrop copper = Item("Copper", "$item_copper", ItemDrop.ItemData.ItemType.Material, 30, 12f);
        ItemDrop hide = Item("DeerHide", "$item_deerhide", ItemDrop.ItemData.ItemType.Material, 50, 1f);
        ItemDrop coins = Item("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Misc, 999, 0.1f);
        coins.m_itemData.m_shared.m_value = 1;
        ItemDrop trophy = Item("TrophyDeer", "$item_trophy_deer", ItemDrop.ItemData.ItemType.Trophy, 20, 0.5f);
        // The looks the barber and the new character page offer.
        foreach (string look in new[] { "Hair1", "Hair2", "Beard1", "Beard2" })
            Item(look, "$customization_" + look.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Customization, 1, 0f);
        trophy.m_itemData.m_shared.m_value = 5;

        ItemDrop berry = Item("Raspberry", "$item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f);
        ItemDrop.ItemData.SharedData food = berry.m_itemData.m_shared;
        food.m_food = 7f;
        food.m_foodStamina = 20f;
        food.m_foodBurnTime = 600f;

        ItemDrop honey = Item("Honey", "$item_honey", ItemDrop.ItemData.ItemType.Consumable, 50, 0.2f);
        honey.m_itemData.m_shared.m_food = 8f;
        honey.m_itemData.m_shared.m_foodStamina = 35f;
        honey.m_itemData.m_shared.m_foodBurnTime = 900f;
        // A mushroom that gives eitr.
        ItemDrop.ItemData.SharedData cap = Item("MushroomMagecap", "$item_magecap", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f).m_itemData.m_shared;
        cap.m_food = 10f;
        cap.m_foodStamina = 10f;
        cap.m_foodEitr = 10f;
        cap.m_foodBurnTime = 900f;

        ItemDrop axe = Item("AxeStone", "$item_axe_stone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f);
        Durable(axe, Skills.SkillType.Axes);
        ItemDrop arrow = Item("ArrowWood", "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f);
        arrow.m_itemData.m_shared.m_ammoType = "$ammo_arrows";
        ItemDrop shield = Item("ShieldWood", "$item_shield_wood", ItemDrop.ItemData.ItemType.Shield, 1, 4f);
        Durable(shield, Skills.SkillType.Blocking);
        shield.m_itemData.m_shared.m_blockAdrenaline = 10f;
        // A staff that casts with eitr, and a trinket whose pool holds adrenaline.
        ItemDrop staff = Item("StaffEmbers", "$item_staff_embers", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, 3f);
        staff.m_itemData.m_shared.m_attack = new Attack { m_attackStamina = 0f, m_attackEitr = 6f };
        Item("TrinketBronze", "$item_trinket_bronze", ItemDrop.ItemData.ItemType.Trinket, 1, 0.5f).m_itemData.m_shared.m_maxAdrenaline = 25f;
        ItemDrop chest = Item("ArmorLeatherChest", "$item_chest_leather", ItemDrop.ItemData.ItemType.Chest, 1, 5f);
        Durable(chest, Skills.SkillType.None);
        chest.m_itemData.m_shared.m_armor = 4f;
        chest.m_itemData.m_shared.m_maxQuality = 4;
        // The leather set: the tunic and the leather pants, whose effect holds while both are worn.
        ItemDrop legs = Item("ArmorLeatherLegs", "$item_legs_leather", ItemDrop.ItemData.ItemType.Legs, 1, 5f);
        Durable(legs, Skills.SkillType.None);
        legs.m_itemData.m_shared.m_armor = 4f;
        legs.m_itemData.m_shared.m_maxQuality = 4;
        StatusEffect leatherSet = ScriptableObject.CreateInstance<StatusEffect>();
        leatherSet.name = "SetEffect_LeatherArmor";
        leatherSet.m_name = "$se_leatherset";
        leatherSet.m_tooltip = "$se_leatherset_tooltip";
        leatherSet.m_icon = s_icon;
        foreach (ItemDrop piece in new[] { chest, legs })
        {
            piece.m_itemData.m_shared.m_setName = "leather";
            piece.m_itemData.m_shared.m_setSize = 2;
            piece.m_itemData.m_shared.m_setStatusEffect = leatherSet;
        }
        ItemDrop rags = Item("ArmorRagsChest", "$item_chest_rags", ItemDrop.ItemData.ItemType.Chest, 1, 5f);
        Durable(rags, Skills.SkillType.None);
        rags.m_itemData.m_shared.m_armor = 2f;
        ItemDrop hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
        Durable(hammer, Skills.SkillType.None);
        Item("CapeDeerHide", "$item_cape_deerhide", ItemDrop.ItemData.ItemType.Shoulder, 1, 1f);
        Item("BeltStrength", "$item_beltstrength", ItemDrop.ItemData.ItemType.Utility, 1, 1f);
        // The charms: a wishbone and a wisp.
        Item("Wishbone", "$item_wishbone", ItemDrop.ItemData.ItemType.Utility, 1, 0.1f);
        Item("Demister", "$item_demister", ItemDrop.ItemData.ItemType.Utility, 1, 0.1f);

        CraftingStation workbench = Piece("piece_workbench", "$piece_workbench", global::Piece.PieceCategory.Crafting, null, (wood, 10))
            .gameObject.AddComponent<CraftingStation>();
        workbench.m_name = "$piece_workbench";
        workbench.m_icon = s_icon;
        Piece wall = Piece("wood_wall", "$piece_woodwall", global::Piece.PieceCategory.BuildingWorkbench, workbench, (wood, 2));
        wall.gameObject.AddComponent<WearNTear>();
        Container box = Piece("piece_chest_wood", "$piece_chestwood", global::Piece.PieceCategory.Furniture, workbench, (wood, 10))
            .gameObject.AddComponent<Container>();
        box.m_name = "$piece_chestwood";
        box.m_width = 5;
        box.m_height = 2;
        Fireplace fire = Piece("fire_pit", "$piece_firepit", global::Piece.PieceCategory.Misc, null, (stone, 5), (wood, 2))
            .gameObject.AddComponent<Fireplace>();
        fire.m_name = "$piece_firepit";
        fire.m_fuelItem = wood;
        Smelter smelter = Piece("smelter", "$piece_smelter", global::Piece.PieceCategory.Crafting, workbench, (stone, 20))
            .gameObject.AddComponent<Smelter>();
        smelter.m_name = "$piece_smelter";
        smelter.m_fuelItem = coal;
        smelter.m_fuelPerProduct = 1;
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = copper });
        CookingStation cook = Piece("piece_cookingstation", "$piece_cookingstation", global::Piece.PieceCategory.Misc, null, (stone, 4), (wood, 2))
            .gameObject.AddComponent<CookingStation>();
        cook.m_name = "$piece_cookingstation";
        cook.m_useFuel = true;
        cook.m_fuelItem = coal;
        // Three slots on the grill; raw meat cooks into a meal and a dough bakes into bread, and either burns if left.
        cook.m_slots = new Transform[3];
        for (int i = 0; i < cook.m_slots.Length; i++)
        {
            cook.m_slots[i] = new GameObject("slot" + i).transform;
            cook.m_slots[i].SetParent(cook.transform, false);
        }
        ItemDrop meat = Item("RawMeat", "$item_meat_raw", ItemDrop.ItemData.ItemType.Material, 20, 1f);
        ItemDrop dough = Item("BreadDough", "$item_breaddough", ItemDrop.ItemData.ItemType.Material, 20, 1f);
        cook.m_conversion.Add(new CookingStation.ItemConversion { m_from = meat, m_to = Meal("CookedMeat", "$item_meat_cooked", 30f, 10f, 1200f), m_cookTime = 25f });
        cook.m_conversion.Add(new CookingStation.ItemConversion { m_from = dough, m_to = Meal("Bread", "$item_bread", 15f, 40f, 1500f), m_cookTime = 50f });
        cook.m_overCookedItem = Item("BurntFood", "$item_burntfood", ItemDrop.ItemData.ItemType.Material, 20, 1f);

        Beehive hive = Piece("piece_beehive", "$piece_beehive", global::Piece.PieceCategory.Misc, workbench, (wood, 10))
            .gameObject.AddComponent<Beehive>();
        hive.m_honeyItem = honey;
        hive.gameObject.AddComponent<Collider>();

        // A gate that only its key opens (the world has none placed; the key finds it among the prefabs).
        ItemDrop cryptKey = Item("CryptKey", "$item_cryptkey", ItemDrop.ItemData.ItemType.Misc, 1, 0.1f);
        GameObject gate = Prefab("dungeon_sunkencrypt_irongate");
        gate.AddComponent<Door>().m_keyItem = cryptKey;

        GameObject bush = Prefab("RaspberryBush");
        Pickable pick = bush.AddComponent<Pickable>();
        pick.m_itemPrefab = berry.gameObject;
        pick.m_respawnTimeMinutes = 300f;
        bush.AddComponent<Collider>();
        s_world.Add(bush);
        // A sapling that grows into a bush.
        Plant sapling = Prefab("sapling_raspberry").AddComponent<Plant>();
        sapling.m_name = "$piece_sapling_raspberry";
        sapling.m_growTime = 4000f;
        sapling.m_growTimeMax = 5000f;
        sapling.m_grownPrefabs = new[] { bush };
        s_world.Add(sapling.gameObject);
        s_world.Add(gate);
        // A boat, a cart and a portal, as the world holds them once built.
        foreach ((string name, string token, System.Type kind) in new[]
            { ("Karve", "$ship_karve", typeof(Ship)), ("Cart", "$tool_cart", typeof(Vagon)), ("portal_wood", "$piece_portal", typeof(TeleportWorld)) })
        {
            GameObject go = Prefab(name);
            go.AddComponent<Piece>().m_name = token;
            // The ship's helm point, where its steering shows.
            if (go.AddComponent(kind) is Ship ship)
            {
                ship.m_controlGuiPos = new GameObject("ControlGui").transform;
                ship.m_controlGuiPos.SetParent(go.transform, false);
                ship.m_controlGuiPos.localPosition = new Vector3(0f, 1.5f, -3f);
            }
            s_world.Add(go);
        }

        // Near the spawn point, as the game's world holds them: a trader and a barber station a short walk
        // away, a copper vein and a crypt's entrance in sight.
        Trader haldor = Prefab("Haldor").AddComponent<Trader>();
        haldor.m_name = "$npc_haldor";
        haldor.m_items.Add(new Trader.TradeItem { m_prefab = shield, m_price = 30 });
        haldor.m_items.Add(new Trader.TradeItem { m_prefab = arrow, m_stack = 20, m_price = 10 });
        MineRock5 vein = Prefab("rock4_copper").AddComponent<MineRock5>();
        vein.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ore.gameObject });
        Location crypt = Prefab("Crypt2").AddComponent<Location>();
        crypt.m_hasInterior = true;
        foreach ((Component c, Vector3 at) in new (Component, Vector3)[] { (haldor, new Vector3(0f, 0f, -12f)),
            (Prefab("piece_barber").AddComponent<Barber>(), new Vector3(-12f, 0f, 0f)), (vein, new Vector3(12f, 0f, 6f)), (crypt, new Vector3(-30f, 0f, 10f)) })
        {
            s_world.Add(c.gameObject);
            s_near.Add(new KeyValuePair<GameObject, Vector3>(c.gameObject, at));
        }

        PieceTable tools = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        tools.transform.SetParent(s_root.transform, false);
        foreach (GameObject p in s_pieces) tools.m_pieces.Add(p);
        hammer.m_itemData.m_shared.m_buildPieces = tools;

        Recipe("Recipe_AxeStone", axe, 1, null, (wood, 5), (stone, 4));
        Recipe("Recipe_Hammer", hammer, 1, null, (wood, 3), (stone, 2));
        Recipe("Recipe_ShieldWood", shield, 1, workbench, (wood, 10));
        Recipe("Recipe_ArmorLeatherChest", chest, 1, workbench, (hide, 6));
        Recipe("Recipe_ArmorLeatherLegs", legs, 1, workbench, (hide, 6));
        Recipe("Recipe_ArrowWood", arrow, 20, workbench, (wood, 8));
        Recipe("Recipe_BreadDough", dough, 1, workbench, (berry, 4));

        s_player = Prefab("Player");
        s_player.AddComponent<Skills>().m_skills.AddRange(new[]
        {
            new Skills.SkillDef { m_skill = Skills.SkillType.Axes, m_icon = s_icon, m_description = "$skill_axes_description" },
            new Skills.SkillDef { m_skill = Skills.SkillType.Blocking, m_icon = s_icon, m_description = "$skill_shields_description" },
            new Skills.SkillDef { m_skill = Skills.SkillType.Crafting, m_icon = s_icon, m_description = "$skill_crafting_description" },
        });
        VisEquipment vis = s_player.AddComponent<VisEquipment>();
        vis.m_isPlayer = true;
        // The body model under Visual, with its helmet joint, and the two body models to wear.
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(s_player.transform, false);
        GameObject body = new GameObject("body");
        body.transform.SetParent(visual.transform, false);
        vis.m_bodyModel = body.AddComponent<SkinnedMeshRenderer>();
        vis.m_helmet = new GameObject("Helmet_attach").transform;
        vis.m_helmet.SetParent(visual.transform, false);
        vis.m_models = new[]
        {
            new VisEquipment.PlayerModel { m_mesh = new Mesh(), m_baseMaterial = new Material(Shader.Find("Standard")) },
            new VisEquipment.PlayerModel { m_mesh = new Mesh(), m_baseMaterial = new Material(Shader.Find("Standard")) },
        };
        Player player = s_player.AddComponent<Player>();
        player.m_name = "Human";
        s_player.AddComponent<PlayerController>();
        GameObject grave = Prefab("Player_tombstone");
        Container graveBox = grave.AddComponent<Container>();
        graveBox.m_name = "$piece_tombstone";
        graveBox.m_width = 8;
        graveBox.m_height = 4;
        grave.AddComponent<TombStone>();
        player.m_tombstone = grave;
    }

    private static GameObject Prefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        go.AddComponent<ZNetView>();
        return go;
    }

    private static ItemDrop Item(string name, string token, ItemDrop.ItemData.ItemType type, int stack, float weight)
    {
        GameObject go = Prefab(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = token;
        s.m_description = token + "_description";
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        s.m_icons = new[] { s_icon };
        s.m_equipDuration = type == ItemDrop.ItemData.ItemType.Chest ? 1f : 0f;
        drop.m_itemData.m_dropPrefab = go;
        s_items.Add(go);
        return drop;
    }

    private static ItemDrop Meal(string name, string token, float health, float stamina, float burnTime)
    {
        ItemDrop drop = Item(name, token, ItemDrop.ItemData.ItemType.Consumable, 20, 1f);
        drop.m_itemData.m_shared.m_food = health;
        drop.m_itemData.m_shared.m_foodStamina = stamina;
        drop.m_itemData.m_shared.m_foodBurnTime = burnTime;
        return drop;
    }

    private static void Durable(ItemDrop drop, Skills.SkillType skill)
    {
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_useDurability = true;
        s.m_maxDurability = 100f;
        s.m_skillType = skill;
        drop.m_itemData.m_durability = 100f;
    }

    private static Piece Piece(string name, string token, Piece.PieceCategory category, CraftingStation station, params (ItemDrop item, int amount)[] needs)
    {
        GameObject go = Prefab(name);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_description = token + "_description";
        piece.m_icon = s_icon;
        piece.m_category = category;
        piece.m_craftingStation = station;
        piece.m_resources = Needs(needs);
        s_pieces.Add(go);
        return piece;
    }

    private static void Recipe(string name, ItemDrop item, int amount, CraftingStation station, params (ItemDrop item, int amount)[] needs)
    {
        Recipe r = new Recipe();
        r.name = name;
        r.m_item = item;
        r.m_amount = amount;
        r.m_craftingStation = station;
        r.m_resources = Needs(needs);
        s_recipes.Add(r);
    }

    private static Piece.Requirement[] Needs((ItemDrop item, int amount)[] needs)
    {
        Piece.Requirement[] reqs = new Piece.Requirement[needs.Length];
        for (int i = 0; i < needs.Length; i++)
            reqs[i] = new Piece.Requirement { m_resItem = needs[i].item, m_amount = needs[i].amount, m_amountPerLevel = Mathf.Max(1, needs[i].amount / 2) };
        return reqs;
    }

    internal static LocalizationSettings LocalizationSettings()
    {
        LocalizationSettings settings = new LocalizationSettings();
        settings.Localizations.Add(new TextAsset(Words));
        return settings;
    }

    private const string Words =
        "Key,English,German\n" +
        "language_english,English,Englisch\n" +
        "language_german,German,Deutsch\n" +
        "item_wood,Wood,Holz\n" +
        "item_stone,Stone,Stein\n" +
        "item_coal,Coal,Kohle\n" +
        "item_copperore,Copper ore,Kupfererz\n" +
        "item_copper,Copper,Kupfer\n" +
        "item_deerhide,Deer hide,Hirschleder\n" +
        "item_coins,Coins,Münzen\n" +
        "item_trophy_deer,Deer trophy,Hirschtrophäe\n" +
        "item_raspberries,Raspberries,Himbeeren\n" +
        "item_axe_stone,Stone axe,Steinaxt\n" +
        "item_arrow_wood,Wood arrow,Holzpfeil\n" +
        "item_shield_wood,Wood shield,Holzschild\n" +
        "item_chest_leather,Leather tunic,Lederwams\n" +
        "item_legs_leather,Leather pants,Lederhose\n" +
        "item_chest_rags,Rag tunic,Lumpenhemd\n" +
        "se_leatherset,Leather,Leder\n" +
        "se_leatherset_tooltip,Running +15,Laufen +15\n" +
        "item_hammer,Hammer,Hammer\n" +
        "item_staff_embers,Staff of embers,Glutstab\n" +
        "item_staff_embers_description,A staff that burns eitr to cast fire.,\"Ein Stab, der Eitr verbrennt, um Feuer zu wirken.\"\n" +
        "item_trinket_bronze,Bronze trinket,Bronzeanhänger\n" +
        "item_trinket_bronze_description,Fills with adrenaline as you fight.,Füllt sich im Kampf mit Adrenalin.\n" +
        "item_honey,Honey,Honig\n" +
        "item_magecap,Magecap\n" +
        "item_magecap_description,A glowing mushroom that feeds eitr.\n" +
        "item_cape_deerhide,Deer hide cape,Hirschlederumhang\n" +
        "item_beltstrength,Megingjord,Megingjord\n" +
        "item_wishbone,Wishbone,Wunschknochen\n" +
        "item_demister,Wisplight,Irrlicht\n" +
        "biome_swamp,Swamp\n" +
        "biome_mountain,Mountain\n" +
        "biome_plains,Plains\n" +
        "biome_ashlands,Ashlands\n" +
        "biome_deepnorth,Deep North\n" +
        "biome_ocean,Ocean\n" +
        "biome_mistlands,Mistlands\n" +
        "item_wood_description,Wood from a felled tree.\n" +
        "item_stone_description,A plain stone.\n" +
        "item_coal_description,Burnt wood that keeps a smelter going.\n" +
        "item_copperore_description,Unrefined copper. Smelt it to get copper.\n" +
        "item_copper_description,A bar of copper.\n" +
        "item_deerhide_description,The hide of a deer.\n" +
        "item_coins_description,Gold coins that traders take.\n" +
        "item_trophy_deer_description,The head of a deer.\n" +
        "item_trophy_deer_lore,A deer that roamed the meadows.\n" +
        "item_raspberries_description,Sweet red berries.\n" +
        "item_axe_stone_description,A crude axe for felling trees.\n" +
        "item_arrow_wood_description,A sharpened stick with feathers.\n" +
        "item_shield_wood_description,A round shield of planks.\n" +
        "item_chest_leather_description,A tunic of tanned hide.\n" +
        "item_legs_leather_description,Pants of tanned hide.\n" +
        "item_chest_rags_description,A tunic of old rags.\n" +
        "item_wishbone_description,It twitches near buried treasure.\n" +
        "item_demister_description,A wisp that keeps the mist away.\n" +
        "item_hammer_description,Builds and repairs.\n" +
        "item_honey_description,Sticky and sweet.\n" +
        "item_meat_raw,Raw meat,Rohes Fleisch\n" +
        "item_meat_raw_description,Cook it on a cooking station.,Auf einer Kochstelle garen.\n" +
        "item_meat_cooked,Cooked meat,Gebratenes Fleisch\n" +
        "item_meat_cooked_description,Grilled and filling.,Gegrillt und sättigend.\n" +
        "item_breaddough,Bread dough,Brotteig\n" +
        "item_breaddough_description,Bake it on a cooking station.,Auf einer Kochstelle backen.\n" +
        "item_bread,Bread,Brot\n" +
        "item_bread_description,A fresh loaf.,Ein frischer Laib.\n" +
        "item_burntfood,Burnt food,Verbranntes Essen\n" +
        "item_burntfood_description,Left too long on the fire.,Zu lange auf dem Feuer gelassen.\n" +
        "item_cryptkey,Swamp key\n" +
        "item_cryptkey_description,Opens the iron gates of the sunken crypts.\n" +
        "item_tinore,Tin ore\n" +
        "item_silverore,Silver ore\n" +
        "item_ironscrap,Scrap iron\n" +
        "item_flametalore,Flametal ore\n" +
        "customization_hair1,Hair 1\n" +
        "customization_hair2,Hair 2\n" +
        "customization_beard1,Beard 1\n" +
        "customization_beard2,Beard 2\n" +
        "item_weight,Weight\n" +
        "item_durability,Durability\n" +
        "item_armor,Armor\n" +
        "item_value,Value\n" +
        "item_quality,Quality\n" +
        "item_crafter,Crafted by\n" +
        "item_food_health,Health\n" +
        "item_food_stamina,Stamina\n" +
        "item_food_eitr,Eitr\n" +
        "item_food_duration,Duration\n" +
        "item_noteleport,Can't be teleported\n" +
        "item_seffect,Effect\n" +
        "item_seteffect,Set effect\n" +
        "item_parts,parts\n" +
        "piece_workbench_description,A bench to craft and build at.\n" +
        "piece_woodwall_description,A wall of wooden planks.\n" +
        "piece_chestwood_description,A wooden chest to store items in.\n" +
        "piece_firepit_description,A fire to warm up and cook at.\n" +
        "piece_smelter_description,Smelts ore into metal with coal.\n" +
        "piece_beehive_description,Bees make honey here.\n" +
        "piece_cookingstation,Cooking station\n" +
        "piece_cookingstation_description,A grill fed with coal.\n" +
        "piece_sapling_raspberry,Raspberry sapling\n" +
        "piece_smelter_add,Add\n" +
        "piece_smelter_additem,Add ore\n" +
        "piece_smelter_fuel,Fuel\n" +
        "piece_fire_fuel,Fuel\n" +
        "piece_cstand_cook,Cook\n" +
        "piece_cstand_fuel,Fuel\n" +
        "piece_fermenter_ready,Ready\n" +
        "piece_beehive_notready,The bees are still busy\n" +
        "piece_portal,Portal\n" +
        "piece_portal_tag,Tag\n" +
        "piece_portal_connected,Connected\n" +
        "piece_portal_unconnected,Not connected\n" +
        "piece_sapcollector,Sap extractor\n" +
        "piece_plant_healthy,Healthy\n" +
        "piece_plant_nosun,Needs sun\n" +
        "piece_plant_nospace,Needs room\n" +
        "piece_plant_wrongbiome,Wrong biome\n" +
        "piece_plant_notcultivated,Needs cultivated ground\n" +
        "ship_karve,Karve\n" +
        "tool_cart,Cart\n" +
        "raven_interact,Talk\n" +
        "location_forestcrypt,Burial chambers\n" +
        "buildmenu_all,All\n" +
        "buildmenu_recent,Recent\n" +
        "buildmenu_favorites,Favorites\n" +
        "buildmenu_byusage,By use\n" +
        "buildmenu_usage_crafting,Crafting\n" +
        "buildmenu_usage_storage,Storage\n" +
        "buildmenu_usage_light,Light\n" +
        "buildmenu_usage_comfort,Comfort\n" +
        "buildmenu_usage_defense,Defense\n" +
        "buildmenu_usage_transport,Transport\n" +
        "buildmenu_usage_decoration,Decoration\n" +
        "hud_all,All\n" +
        "hud_addfavoritecategory,Add category\n" +
        "inventory_craft,Craft\n" +
        "inventory_upgrade,Upgrade\n" +
        "inventory_full,Your inventory is full\n" +
        "inventory_logs,Log\n" +
        "inventory_logs_new,new in the log\n" +
        "inventory_activeeffects,Active effects\n" +
        "inventory_stats,Statistics\n" +
        "radial_main,Main\n" +
        "menu_enterpassword,Enter password\n" +
        "menu_manualsavetime,Saved at $1\n" +
        "menu_removeworld,Remove this world?\n" +
        "msg_outof,Out of\n" +
        "msg_consumed,Consumed\n" +
        "msg_skillup,Skill improved\n" +
        "msg_sold,Sold $1 for $2 coins\n" +
        "msg_noprocessableitems,You have nothing to put in\n" +
        "msg_blocked,Blocked\n" +
        "msg_immune,Immune\n" +
        "msg_toohard,Too hard\n" +
        "msg_cantcookthis,This can't be cooked\n" +
        "msg_cantopen,It won't open\n" +
        "msg_donthaveany,You have no\n" +
        "msg_isfull,It's full\n" +
        "msg_nocookitems,You have nothing to cook\n" +
        "msg_nocookroom,There is no room to cook\n" +
        "msg_nomore,No more\n" +
        "msg_repaired,$1 repaired\n" +
        "msg_wontwork,It won't work here\n" +
        "msg_wrongitem,Wrong item\n" +
        "skill_axes_description,Felling trees and fighting with axes.\n" +
        "skill_shields_description,Blocking with a shield or weapon.\n" +
        "skill_crafting_description,Making items at a station.\n" +
        "piece_beehive,Beehive,Bienenstock\n" +
        "piece_beehive_extract,Extract honey,Honig entnehmen\n" +
        "piece_workbench,Workbench,Werkbank\n" +
        "piece_woodwall,Wood wall,Holzwand\n" +
        "piece_chestwood,Chest,Truhe\n" +
        "piece_firepit,Campfire,Lagerfeuer\n" +
        "piece_smelter,Smelter,Schmelzofen\n" +
        "piece_tombstone,Tombstone,Grabstein\n" +
        "piece_portal_tag,Tag,Name\n" +
        "piece_use,Use,Benutzen\n" +
        "piece_container_open,Open,Öffnen\n" +
        "piece_container_empty,Empty,Leer\n" +
        "inventory_pickup,Pick up,Aufheben\n" +
        "msg_added,Added,Hinzugefügt\n" +
        "msg_dropped,Dropped,Fallen gelassen\n" +
        "msg_newitem,New item,Neuer Gegenstand\n" +
        "msg_newrecipe,New recipe,Neues Rezept\n" +
        "msg_newpiece,New piece,Neues Bauteil\n" +
        "msg_newmaterial,New material,Neues Material\n" +
        "msg_newtrophy,New trophy,Neue Trophäe\n" +
        "msg_noroom,No room,Kein Platz\n" +
        "msg_itsfull,It's full,Es ist voll\n" +
        "msg_inuse,In use,Wird benutzt\n" +
        "msg_stackall,Stacked,Gestapelt\n" +
        "msg_stackall_none,Nothing to stack,Nichts zu stapeln\n" +
        "msg_missingrequirement,Missing requirements,Fehlende Anforderungen\n" +
        "msg_broke,$1 broke,$1 ist kaputt\n" +
        "msg_cantaddmore,Can't add more $1,Kann nicht mehr $1 hinzufügen\n" +
        "msg_fireadding,Adding $1,Füge $1 hinzu\n" +
        "hud_equipping,Equipping,Ausrüsten\n" +
        "hud_unequipping,Unequipping,Ablegen\n" +
        "event_eikthyrarmy_start,The forest is moving,Der Wald bewegt sich\n" +
        "npc_haldor,Haldor,Haldor\n" +
        "piece_barber,Barber station,Barbierstuhl\n" +
        "skill_axes,Axes,Äxte\n" +
        "skill_blocking,Blocking,Blocken\n" +
        "skill_crafting,Crafting,Handwerk\n" +
        "biome_meadows,Meadows,Wiesen\n" +
        "biome_blackforest,Black forest,Schwarzwald\n";
}
