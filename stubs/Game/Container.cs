// Stand-in for the game's Container (not the game): a chest, cart hold or grave. Its inventory is kept
// in its ZDO (as a saved ZPackage) and is loaded back when the ZDO changed elsewhere. Opening and
// taking all go through the owner by RPC, as in the game.
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    /// <summary>
    /// This stub never reads m_checkGuardStone, so a ward around the container does not limit who
    /// can open it; in the game, Interact refuses to open a container that has this flag set when
    /// the player has no access to the ward area around it.
    /// </summary>
    public bool m_checkGuardStone;

    private ZNetView m_nview;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private string m_lastDataString = "";
    private bool m_loading;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllResponse);
        Load();
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsOwner() => m_nview && m_nview.IsValid() && m_nview.IsOwner();

    public bool IsInUse() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1 : m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    // A private chest opens only for the player who built it; the others for everyone.
    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        Piece piece = GetComponent<Piece>();
        return !piece || !m_nview || !m_nview.IsValid() || m_nview.GetZDO().GetLong(ZDOVars.s_creator) == playerID ||
               m_nview.GetZDO().GetLong(ZDOVars.s_creator) == 0L;
    }

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        string text = m_inventory.NrOfItems() == 0 ? m_name + " ( $piece_container_empty )" : m_name;
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = character as Player;
        if (!player) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_RequestOpen(long uid, long playerID)
    {
        bool granted = !IsInUse() || m_inUse;
        if (granted) m_nview.ClaimOwnership();
        m_nview.InvokeRPC(uid, "OpenRespons", granted);
    }

    private void RPC_OpenRespons(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (!granted)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        if (InventoryGui.instance) InventoryGui.instance.Show(this, 1);
    }

    // Everything goes to the player, if the owner agrees.
    public bool TakeAll(Humanoid character)
    {
        if (!(character is Player player)) return false;
        if (!CheckAccess(player.GetPlayerID())) return false;
        m_nview.InvokeRPC("RequestTakeAll", player.GetPlayerID());
        return true;
    }

    private void RPC_RequestTakeAll(long uid, long playerID)
    {
        bool granted = !IsInUse() || m_inUse;
        if (granted) m_nview.ClaimOwnership();
        m_nview.InvokeRPC(uid, "TakeAllRespons", granted);
    }

    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        player.GetInventory().MoveAll(m_inventory);
        if (m_inventory.NrOfItems() == 0)
        {
            TombStone ts = GetComponent<TombStone>();
            if (ts) ts.OnTakeAllSuccess();
        }
    }

    private void OnContainerChanged()
    {
        if (m_loading || !IsOwner()) return;
        Save();
    }

    private void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        string data = pkg.GetBase64();
        m_nview.GetZDO().Set(ZDOVars.s_items, data);
        m_lastRevision = m_nview.GetZDO().DataRevision;
        m_lastDataString = data;
    }

    private void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        string data = zdo.GetString(ZDOVars.s_items);
        if (data == m_lastDataString) return;
        m_lastDataString = data;
        if (string.IsNullOrEmpty(data)) return;
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
    }
}
