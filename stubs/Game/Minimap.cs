// Stand-in for the game's Minimap (not the game): the small map of the HUD and the large map
// (map modes None/Small/Large), the explored area, and the pins (AddPin/RemovePin, one marker
// object per visible pin under the pin root of the current mode, name labels on the large map,
// icon filters, the pin name input). Map clicks come through a UIInputHandler on the large map
// image: left toggles a pin's check mark, double left adds a named pin, right removes one; with the pad, the left
// stick pans the large map and A adds a named pin at its centre.
// The map picture itself is not drawn.
using System.Collections.Generic;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public PlatformUserID m_author;
        public bool m_checked;
        public bool m_doubleSize;
        public bool m_animate;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public GameObject m_checkedElement;
        public PinNameData m_NamePinData;
    }

    public class PinNameData
    {
        public readonly PinData ParentPin;
        public TMP_Text PinNameText;
        public GameObject PinNameGameObject;
        public RectTransform PinNameRectTransform;

        public PinNameData(PinData pin) => ParentPin = pin;
    }

    class SpriteData { public PinType m_name; public Sprite m_icon; }

    static Minimap m_instance;
    public static Minimap instance => m_instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootLarge;
    public TMP_Text m_biomeNameSmall;
    public TMP_Text m_biomeNameLarge;
    public RectTransform m_smallShipMarker;
    public RectTransform m_largeShipMarker;
    public RectTransform m_smallMarker;
    public RectTransform m_largeMarker;
    public RectTransform m_windMarker;
    public GameObject m_sharedMapHint;
    public GameObject m_pinPrefab;
    public GameObject m_mapNamePrefab;
    public TMP_InputField m_nameInput;
    public MapMode m_mode = MapMode.None;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_minZoom = 0.01f;
    public float m_maxZoom = 1f;
    public float m_showNamesZoom = 0.5f;
    public float m_pinSizeSmall = 32f;
    public float m_pinSizeLarge = 48f;
    public float m_exploreRadius = 100f;

    float m_removeRadius = 128f;
    float m_largeZoom = 0.1f;
    float m_smallZoom = 0.01f;
    bool[] m_visibleIconTypes;
    bool[] m_explored;
    bool m_showSharedMapData = true;
    float m_sharedMapDataFade;
    Material m_mapSmallShader;
    Material m_mapLargeShader;
    bool m_pinUpdateRequired;
    PinType m_selectedType;
    Vector3 m_mapOffset;
    PinData m_namePin;
    float m_lastLeftClick = -10f;
    readonly List<PinData> m_pins = new List<PinData>();
    readonly List<SpriteData> m_icons = new List<SpriteData>();

    public float LargeZoom { get => m_largeZoom; set => m_largeZoom = Mathf.Clamp(value, m_minZoom, m_maxZoom); }
    public float SmallZoom { get => m_smallZoom; set => m_smallZoom = Mathf.Clamp(value, m_minZoom, m_maxZoom); }

    void Awake()
    {
        m_instance = this;
        m_smallRoot = GuiParts.Node(transform, "small", false);
        m_mapImageSmall = GuiParts.Add<RawImage>(m_smallRoot.transform, "map");
        m_pinRootSmall = GuiParts.Rect(m_mapImageSmall.transform, "pin_root");
        m_smallMarker = GuiParts.Rect(m_mapImageSmall.transform, "player_marker");
        m_smallShipMarker = GuiParts.Rect(m_mapImageSmall.transform, "ship_marker", false);
        m_smallMarker.gameObject.AddComponent<Image>();
        m_smallShipMarker.gameObject.AddComponent<Image>();
        m_windMarker = GuiParts.Rect(m_smallRoot.transform, "WindIndicator");
        m_biomeNameSmall = GuiParts.Text(m_smallRoot.transform, "biome");

        GuiParts.Stretch((RectTransform)transform);
        m_largeRoot = GuiParts.Node(transform, "large", false);
        GuiParts.Stretch((RectTransform)m_largeRoot.transform);
        m_mapImageLarge = GuiParts.Add<RawImage>(m_largeRoot.transform, "map");
        ((RectTransform)m_mapImageLarge.transform).sizeDelta = new Vector2(1000f, 1000f);
        m_pinRootLarge = GuiParts.Rect(m_mapImageLarge.transform, "pin_root");
        m_pinNameRootLarge = GuiParts.Rect(m_mapImageLarge.transform, "pin_name_root");
        m_largeMarker = GuiParts.Rect(m_mapImageLarge.transform, "player_marker");
        m_largeMarker.gameObject.AddComponent<Image>();
        m_largeShipMarker = GuiParts.Rect(m_mapImageLarge.transform, "ship_marker", false);
        m_largeShipMarker.gameObject.AddComponent<Image>();
        m_biomeNameLarge = GuiParts.Text(m_largeRoot.transform, "biome");
        m_sharedMapHint = GuiParts.Node(m_largeRoot.transform, "SharedPanel", false);
        Toggle sharedToggle = GuiParts.Add<Toggle>(m_sharedMapHint.transform, "Toggle");
        Image sharedBox = GuiParts.Add<Image>(sharedToggle.transform, "Background");
        sharedToggle.targetGraphic = sharedBox;
        sharedToggle.graphic = GuiParts.Add<Image>(sharedBox.transform, "Checkmark");
        GuiParts.Text(m_sharedMapHint.transform, "Label", "$map_shared");
        m_nameInput = GuiParts.Add<TMP_InputField>(m_largeRoot.transform, "NameInput");
        m_nameInput.gameObject.SetActive(false);
        UIInputHandler clicks = m_mapImageLarge.gameObject.AddComponent<UIInputHandler>();
        clicks.m_onLeftClick = _ => OnMapLeftClickOrDouble();
        clicks.m_onRightClick = _ => OnMapRightClick();

        m_pinPrefab = GuiParts.Prefab("Pin");
        m_pinPrefab.AddComponent<Image>();
        GuiParts.Node(m_pinPrefab.transform, "Checked", false);
        m_mapNamePrefab = GuiParts.Prefab("PinName");
        GuiParts.Text(m_mapNamePrefab.transform, "Text");

        m_mapSmallShader = new Material(Shader.Find("Custom/MapShader"));
        m_mapLargeShader = new Material(Shader.Find("Custom/MapShader"));
        // Each pin type gets a sprite cut from the same blank 32×32 texture, so all pins look
        // alike here. The game's Minimap instead takes a separate icon sprite for each pin type
        // from its icon list.
        var blank = new Texture2D(32, 32);
        foreach (PinType t in System.Enum.GetValues(typeof(PinType)))
            if (t != PinType.None) m_icons.Add(new SpriteData { m_name = t, m_icon = Sprite.Create(blank, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) });
    }

    public void Start()
    {
        m_visibleIconTypes = new bool[System.Enum.GetValues(typeof(PinType)).Length];
        for (int i = 0; i < m_visibleIconTypes.Length; i++) m_visibleIconTypes[i] = true;
        m_explored = new bool[m_textureSize * m_textureSize];
        SetMapMode(MapMode.Small);
    }

    public void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        float dt = Time.deltaTime;
        Explore(player.transform.position, m_exploreRadius);
        bool takeInput = !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() && !Chat.instance.HasFocus() && !m_nameInput.isFocused;
        if (player.IsDead()) SetMapMode(MapMode.Small);
        else if (takeInput && ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")) && !m_nameInput.gameObject.activeSelf) SetMapMode(MapMode.Small);
        UpdateMap(player, dt, takeInput);
        if (m_pinUpdateRequired)
        {
            m_pinUpdateRequired = false;
            UpdatePins();
        }
        UpdateNameInput();
        m_sharedMapDataFade = Mathf.MoveTowards(m_sharedMapDataFade, m_showSharedMapData ? 1f : 0f, dt);
    }

    public static bool IsOpen() => m_instance && (m_instance.m_mode == MapMode.Large || m_instance.m_nameInput.gameObject.activeSelf);

    public void SetMapMode(MapMode mode)
    {
        if (mode == m_mode) return;
        m_pinUpdateRequired = true;
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
        if (mode != MapMode.Large) m_nameInput.gameObject.SetActive(false);
        if (mode == MapMode.Large) m_mapOffset = Vector3.zero;
    }

    public void UpdateMap(Player player, float dt, bool takeInput)
    {
        if (m_mode == MapMode.Large && takeInput)
        {
            float scroll = Input.mouseScrollDelta.y;
            if (scroll != 0f) LargeZoom = m_largeZoom * (scroll > 0f ? 0.9f : 1.1f);
            if (ZInput.IsGamepadActive())
            {
                // The pad has no pointer: the left stick pans half the shown map a second and A pins at the map's centre.
                float step = m_largeZoom * m_textureSize * m_pixelSize * 0.5f * dt;
                m_mapOffset.x += ((ZInput.GetButton("JoyLStickRight") ? 1f : 0f) - (ZInput.GetButton("JoyLStickLeft") ? 1f : 0f)) * step;
                m_mapOffset.z += ((ZInput.GetButton("JoyLStickUp") ? 1f : 0f) - (ZInput.GetButton("JoyLStickDown") ? 1f : 0f)) * step;
                if (ZInput.GetButtonDown("JoyButtonA")) ShowPinNameInput(player.transform.position + m_mapOffset);
            }
        }
        CenterMap(player.transform.position + m_mapOffset);
        UpdatePlayerMarker(player, player.transform.rotation);
        BiomeSector biome = player.GetCurrentBiomeData();
        string name = biome != null ? biome.GetName(false) : "";
        m_biomeNameSmall.text = name;
        m_biomeNameLarge.text = name;
        m_pinUpdateRequired = true;
    }

    void CenterMap(Vector3 centerPoint)
    {
        WorldToMapPoint(centerPoint, out float mx, out float my);
        Rect small = m_mapImageSmall.uvRect;
        small.width = m_smallZoom;
        small.height = m_smallZoom;
        small.center = new Vector2(mx, my);
        m_mapImageSmall.uvRect = small;
        Rect rect = ((RectTransform)m_mapImageLarge.transform).rect;
        float aspect = rect.height > 0f ? rect.width / rect.height : 1f;
        Rect large = m_mapImageLarge.uvRect;
        large.width = m_largeZoom * aspect;
        large.height = m_largeZoom;
        large.center = new Vector2(mx, my);
        m_mapImageLarge.uvRect = large;
    }

    public void UpdatePlayerMarker(Player player, Quaternion playerRot)
    {
        Vector3 pos = player.transform.position;
        m_smallMarker.rotation = Quaternion.Euler(0f, 0f, -playerRot.eulerAngles.y);
        bool large = m_mode == MapMode.Large && IsPointVisible(pos, m_mapImageLarge);
        m_largeMarker.gameObject.SetActive(large);
        if (large)
        {
            m_largeMarker.rotation = m_smallMarker.rotation;
            m_largeMarker.anchoredPosition = MapPointToLocalGuiPos(pos, m_mapImageLarge);
        }
        Ship ship = player.GetControlledShip();
        m_smallShipMarker.gameObject.SetActive(ship);
        m_largeShipMarker.gameObject.SetActive(ship && m_mode == MapMode.Large);
        if (ship)
        {
            m_smallShipMarker.rotation = Quaternion.Euler(0f, 0f, -ship.transform.rotation.eulerAngles.y);
            m_largeShipMarker.rotation = m_smallShipMarker.rotation;
            m_largeShipMarker.anchoredPosition = MapPointToLocalGuiPos(ship.transform.position, m_mapImageLarge);
        }
    }

    void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        int half = m_textureSize / 2;
        mx = (p.x / m_pixelSize + half) / m_textureSize;
        my = (p.z / m_pixelSize + half) / m_textureSize;
    }

    Vector3 MapPointToWorld(float mx, float my)
    {
        int half = m_textureSize / 2;
        return new Vector3((mx * m_textureSize - half) * m_pixelSize, 0f, (my * m_textureSize - half) * m_pixelSize);
    }

    Vector2 MapPointToLocalGuiPos(Vector3 p, RawImage map)
    {
        WorldToMapPoint(p, out float mx, out float my);
        Rect uv = map.uvRect;
        Rect rect = map.rectTransform.rect;
        return new Vector2((mx - uv.xMin) / uv.width * rect.width + rect.xMin, (my - uv.yMin) / uv.height * rect.height + rect.yMin);
    }

    bool IsPointVisible(Vector3 p, RawImage map)
    {
        WorldToMapPoint(p, out float mx, out float my);
        Rect uv = map.uvRect;
        return mx > uv.xMin && mx < uv.xMax && my > uv.yMin && my < uv.yMax;
    }

    Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        RectTransform rt = m_mapImageLarge.rectTransform;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, mousePos, null, out Vector2 local)) return Vector3.zero;
        Rect rect = rt.rect;
        Rect uv = m_mapImageLarge.uvRect;
        float nx = rect.width > 0f ? (local.x - rect.xMin) / rect.width : 0f;
        float ny = rect.height > 0f ? (local.y - rect.yMin) / rect.height : 0f;
        return MapPointToWorld(uv.xMin + nx * uv.width, uv.yMin + ny * uv.height);
    }

    /// <summary>
    /// Only the explored flags are set here, in a circle of ceil(radius / pixel size) map pixels;
    /// for example, 100 / 64 gives a radius of 2 pixels. The game's Minimap also clears the fog on
    /// its map texture for these pixels, and nothing here does that.
    /// </summary>
    void Explore(Vector3 p, float radius)
    {
        WorldToMapPoint(p, out float mx, out float my);
        int cx = (int)(mx * m_textureSize), cy = (int)(my * m_textureSize), r = Mathf.CeilToInt(radius / m_pixelSize);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                    m_explored[y * m_textureSize + x] = true;
    }

    bool IsExplored(Vector3 worldPos)
    {
        WorldToMapPoint(worldPos, out float mx, out float my);
        int x = (int)(mx * m_textureSize), y = (int)(my * m_textureSize);
        return x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && m_explored[y * m_textureSize + x];
    }

    // Pins --------------------------------------------------------------------------------

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData
        {
            m_type = type, m_name = name, m_pos = pos, m_icon = GetSprite(type), m_save = save,
            m_checked = isChecked, m_ownerID = ownerID, m_author = author
        };
        if (!string.IsNullOrEmpty(name)) pin.m_NamePinData = new PinNameData(pin);
        m_pins.Add(pin);
        if ((int)type < m_visibleIconTypes.Length && !m_visibleIconTypes[(int)type]) ToggleIconFilter(type);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }

    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData pin = GetClosestPin(pos, radius);
        if (pin == null) return false;
        RemovePin(pin);
        return true;
    }

    public void DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        if (GetClosestPin(pos, 1f, false) == null) AddPin(pos, type, name, true, false);
        if (showMap)
        {
            SetMapMode(MapMode.Large);
            m_mapOffset = pos - Player.m_localPlayer.transform.position;
        }
    }

    PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData best = null;
        float bestDist = 999999f;
        foreach (PinData pin in m_pins)
        {
            if (!pin.m_save || (mustBeVisible && !pin.m_uiElement)) continue;
            float d = Utils.DistanceXZ(pos, pin.m_pos);
            if (d < radius && d < bestDist)
            {
                best = pin;
                bestDist = d;
            }
        }
        return best;
    }

    PinData GetClosestPinToCursor() => GetClosestPin(ScreenToWorldPoint(Input.mousePosition), m_removeRadius * (m_largeZoom * 2f));

    Sprite GetSprite(PinType type)
    {
        if (type == PinType.None) return null;
        SpriteData data = m_icons.Find(x => x.m_name == type);
        return data != null ? data.m_icon : null;
    }

    void SelectIcon(PinType type) => m_selectedType = type;

    void ToggleIconFilter(PinType type)
    {
        m_visibleIconTypes[(int)type] = !m_visibleIconTypes[(int)type];
        m_pinUpdateRequired = true;
    }

    public void UpdatePins()
    {
        RawImage map = m_mode == MapMode.Large ? m_mapImageLarge : m_mapImageSmall;
        RectTransform root = m_mode == MapMode.Large ? m_pinRootLarge : m_pinRootSmall;
        float size = m_mode == MapMode.Large ? m_pinSizeLarge : m_pinSizeSmall;
        foreach (PinData pin in m_pins)
        {
            int t = (int)pin.m_type;
            bool visible = m_mode != MapMode.None && IsPointVisible(pin.m_pos, map) && (t >= m_visibleIconTypes.Length || m_visibleIconTypes[t])
                && (m_sharedMapDataFade > 0f || pin.m_ownerID == 0L);
            if (!visible)
            {
                DestroyPinMarker(pin);
                continue;
            }
            if (!pin.m_uiElement || pin.m_uiElement.parent != root)
            {
                DestroyPinMarker(pin);
                GameObject go = Instantiate(m_pinPrefab, root);
                go.SetActive(true);
                pin.m_iconElement = go.GetComponent<Image>();
                pin.m_iconElement.sprite = pin.m_icon;
                pin.m_uiElement = (RectTransform)go.transform;
                float s = pin.m_doubleSize ? size * 2f : size;
                pin.m_uiElement.sizeDelta = new Vector2(s, s);
                pin.m_checkedElement = go.transform.Find("Checked").gameObject;
            }
            pin.m_uiElement.anchoredPosition = MapPointToLocalGuiPos(pin.m_pos, map);
            pin.m_checkedElement.SetActive(pin.m_checked);
            bool showName = m_mode == MapMode.Large && pin.m_name.Length > 0 && m_largeZoom < m_showNamesZoom;
            if (showName)
            {
                if (pin.m_NamePinData == null) pin.m_NamePinData = new PinNameData(pin);
                if (!pin.m_NamePinData.PinNameGameObject)
                {
                    GameObject label = Instantiate(m_mapNamePrefab, m_pinNameRootLarge);
                    label.SetActive(true);
                    pin.m_NamePinData.PinNameGameObject = label;
                    pin.m_NamePinData.PinNameRectTransform = (RectTransform)label.transform;
                    pin.m_NamePinData.PinNameText = label.GetComponentInChildren<TMP_Text>();
                }
                pin.m_NamePinData.PinNameText.text = Localization.instance.Localize(pin.m_name);
                pin.m_NamePinData.PinNameRectTransform.anchoredPosition = pin.m_uiElement.anchoredPosition;
                pin.m_NamePinData.PinNameGameObject.SetActive(true);
            }
            else if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject) pin.m_NamePinData.PinNameGameObject.SetActive(false);
        }
    }

    void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        pin.m_checkedElement = null;
        if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject) Destroy(pin.m_NamePinData.PinNameGameObject);
        if (pin.m_NamePinData != null) pin.m_NamePinData.PinNameGameObject = null;
    }

    // Map input -----------------------------------------------------------------------------

    void OnMapLeftClickOrDouble()
    {
        if (Time.unscaledTime - m_lastLeftClick < 0.3f) OnMapDblClick();
        else OnMapLeftClick();
        m_lastLeftClick = Time.unscaledTime;
    }

    public void OnMapLeftClick()
    {
        PinData pin = GetClosestPinToCursor();
        if (pin == null) return;
        pin.m_checked = !pin.m_checked;
        m_pinUpdateRequired = true;
    }

    void OnMapDblClick()
    {
        if (m_selectedType == PinType.Death) return;
        ShowPinNameInput(ScreenToWorldPoint(Input.mousePosition));
    }

    void OnMapRightClick()
    {
        RemovePin(ScreenToWorldPoint(Input.mousePosition), m_removeRadius * (m_largeZoom * 2f));
        m_namePin = null;
    }

    public void ShowPinNameInput(Vector3 pos)
    {
        m_namePin = AddPin(pos, m_selectedType, "", true, false);
        m_nameInput.text = "";
        m_nameInput.gameObject.SetActive(true);
        m_nameInput.ActivateInputField();
    }

    void UpdateNameInput()
    {
        if (!m_nameInput.gameObject.activeSelf) return;
        if (m_namePin == null) m_nameInput.gameObject.SetActive(false);
        else if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter))
        {
            m_namePin.m_name = m_nameInput.text;
            if (m_namePin.m_name.Length > 0 && m_namePin.m_NamePinData == null) m_namePin.m_NamePinData = new PinNameData(m_namePin);
            m_namePin = null;
            m_nameInput.gameObject.SetActive(false);
            m_pinUpdateRequired = true;
        }
        else if (ZInput.GetKeyDown(KeyCode.Escape))
        {
            m_nameInput.gameObject.SetActive(false);
            m_namePin = null;
        }
    }
}
