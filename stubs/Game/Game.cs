// Stand-in for the game's Game (not the game): the running world session. It holds the player profile,
// spawns the local player (with the starting items of the stand-in's data set) and saves the profile.
//
// Stand-in-only member, for the host example, the main menu's start and the tests:
//   Game.StartWorld(playerName, worldName, openServer, password, addToScene)
//     builds the world's main scene (network, prefabs, items and recipes, zones, time of day, camera,
//     the game session) under one root object, lets addToScene add more to the root (the screens),
//     then wakes it; on the next frame the local player spawns holding items. Game.instance.Logout()
//     leaves the world again and brings the main menu back.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    public static float m_foodRate = 1f;
    public static string m_serverOptionsSummary = "";

    public GameObject m_playerPrefab;
    public float m_worldLevelMineHPMultiplier = 1f;
    public Vector3 m_spawnPoint = Vector3.zero;
    public List<KeyValuePair<string, int>> m_startItems = new List<KeyValuePair<string, int>>();
    public List<KeyValuePair<GameObject, Vector3>> m_worldObjects = new List<KeyValuePair<GameObject, Vector3>>();

    private static PlayerProfile s_profile;
    private static readonly Dictionary<string, PlayerProfile> s_profiles = new Dictionary<string, PlayerProfile>();
    private PlayerProfile m_playerProfile;
    private bool m_toStartScene;

    public static Game StartWorld(string playerName = "Player", string worldName = "World", bool openServer = false, string password = "",
        Action<GameObject> addToScene = null)
    {
        ZInput.Initialize();
        World world = new World(worldName, "");
        ZNet.SetServer(true, openServer, password, world);
        new WorldGenerator(world);
        // A character played before comes back with what was saved when it left (the game's
        // profile files; the stand-in keeps them in memory by name).
        if (!s_profiles.TryGetValue(playerName, out s_profile))
            s_profiles[playerName] = s_profile = new PlayerProfile(playerName, playerName, playerName.GetStableHashCode() & 0x7fffffffL);

        GameObject root = new GameObject("_GameMain");
        root.SetActive(false);
        root.AddComponent<ZNet>();
        ZNetScene scene = root.AddComponent<ZNetScene>();
        ObjectDB db = root.AddComponent<ObjectDB>();
        root.AddComponent<ZoneSystem>();
        root.AddComponent<EnvMan>();
        root.AddComponent<RandEventSystem>();
        Game game = root.AddComponent<Game>();
        GameData.Fill(scene, db, game);

        GameObject cam = new GameObject("Main Camera", typeof(Camera));
        cam.transform.SetParent(root.transform, false);
        cam.AddComponent<GameCamera>();

        addToScene?.Invoke(root);
        root.SetActive(true);
        return game;
    }

    private void Awake()
    {
        instance = this;
        ZInput.Initialize();
        m_playerProfile = s_profile ?? new PlayerProfile("Player", "Player", 1L);
        s_profile = null;
    }

    private void Start()
    {
        foreach (KeyValuePair<GameObject, Vector3> o in m_worldObjects) Instantiate(o.Key, m_spawnPoint + o.Value, Quaternion.identity);
        SpawnPlayer(m_spawnPoint);
    }

    // The time played in each world.
    private void Update()
    {
        string world = ZNet.instance ? ZNet.instance.GetWorldName() : "";
        if (world.Length > 0) PlayerProfile.Add(m_playerProfile.m_playerStats[0].m_knownWorlds, world, Time.deltaTime);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        WorldGenerator.Deinitialize();
        if (m_toStartScene) FejdStartup.CreateMainMenu();
    }

    // Makes the local player; a new character gets the starting items.
    private Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        bool isNew = !m_playerProfile.HaveSavedData();
        m_playerProfile.LoadPlayerData(player);
        if (isNew)
            foreach (KeyValuePair<string, int> it in m_startItems)
                player.GetInventory().AddItem(it.Key, it.Value, 1, 0, 0L, "");
        player.OnSpawned();
        return player;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => m_playerProfile.IncrementStat(stat, amount);

    // When the last save was made: the HUD shows its save icon for a moment after.
    internal float m_lastSaveTime = -100f;

    public void SavePlayerProfile(bool setLogoutPoint)
    {
        m_lastSaveTime = Time.unscaledTime;
        if (Player.m_localPlayer) m_playerProfile.SavePlayerData(Player.m_localPlayer);
    }

    // Leaves the world: saves, ends the network session, removes the world's objects and, as the
    // game loads its start scene, brings the main menu back once the world is gone.
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (save) SavePlayerProfile(true);
        if (ZNet.instance) ZNet.instance.Shutdown();
        m_toStartScene = changeToStartScene;
        Destroy(transform.root.gameObject);
    }

    public static bool IsPaused() => Time.timeScale == 0f;
    public static void Pause() => Time.timeScale = 0f;
    public static void Unpause() => Time.timeScale = 1f;
}
