// Stands in for the game's own chests and network objects (assembly_valheim): Container, ZNetView,
// ZDO, ZDOID, ZNet, PrivateArea (wards) and TombStone. There is one peer: asking a chest's owner is
// answered by the chest itself one frame later, as the owner's answer would come over the network.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZNet
{
    // This peer's id: the local player's.
    public static long GetUID()
    {
        // The peer's id here is the local player's profile id, so ZDO owners and player ids
        // compare directly; in the game, GetUID returns the network session id, which is separate
        // from the player id.
        return Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
    }
}

public struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

public class ZDO
{
    private static uint s_nextID;

    public ZDOID m_uid;

    private long m_owner;
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();

    public ZDO()
    {
        // No owner is set, so a new ZDO has owner 0 and IsOwner is false while a Game exists,
        // until an Answer grants ownership; the game's newly created ZDOs are owned by the peer
        // that creates them.
        m_uid = new ZDOID(ZNet.GetUID(), ++s_nextID);
    }

    public string GetString(string name, string defaultValue)
    {
        return m_strings.TryGetValue(name, out string value) ? value : defaultValue;
    }

    public void Set(string name, string value)
    {
        m_strings[name] = value;
    }

    public int GetInt(string name, int defaultValue)
    {
        return m_ints.TryGetValue(name, out int value) ? value : defaultValue;
    }

    public void Set(string name, int value)
    {
        m_ints[name] = value;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool IsOwner()
    {
        return m_owner == ZNet.GetUID();
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Public,
    }

    public string m_name = "$piece_chest";
    public int m_width = 5;
    public int m_height = 2;
    public bool m_checkGuardStone = true;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public long m_creator;
    public ZNetView m_nview;

    private Inventory m_inventory;
    private readonly List<Request> m_requests = new List<Request>();

    private struct Request
    {
        public bool Open;
        public long PlayerID;
        public int Frame;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    // The owner's answers to this frame's requests arrive in a later frame.
    private void Update()
    {
        for (int i = 0; i < m_requests.Count; i++)
        {
            Request request = m_requests[i];
            if (request.Frame >= Time.frameCount)
            {
                continue;
            }
            m_requests.RemoveAt(i--);
            Answer(request);
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsOwner()
    {
        return m_nview != null && m_nview.IsOwner();
    }

    public bool IsInUse()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt("InUse", 0) == 1;
    }

    public void SetInUse(bool inUse)
    {
        if (IsOwner())
        {
            m_nview.GetZDO().Set("InUse", inUse ? 1 : 0);
        }
    }

    public bool CheckAccess(long playerID)
    {
        return m_privacy != PrivacySetting.Private || m_creator == 0L || m_creator == playerID;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false, false))
        {
            return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        }
        string text = m_inventory.GetAllItems().Count == 0 ? m_name + " ( $piece_container_empty )" : m_name;
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance.Localize(text);
    }

    // The player opens the chest: the owner is asked, and a granted answer shows it.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false))
        {
            return true;
        }
        long playerID = LocalPlayerID();
        if (!CheckAccess(playerID))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        Ask(true, playerID);
        return true;
    }

    // Place stacks: the owner is asked; the answer comes back as RPC_StackResponse.
    public void StackAll()
    {
        Ask(false, LocalPlayerID());
    }

    private void Ask(bool open, long playerID)
    {
        m_requests.Add(new Request { Open = open, PlayerID = playerID, Frame = Time.frameCount });
    }

    // The owner's side: refused while someone else has the chest in use; granted makes the asking
    // peer the owner.
    private void Answer(Request request)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        long asker = ZNet.GetUID();
        long owner = zdo.GetOwner();
        bool granted = !(IsInUse() && owner != asker) && CheckAccess(request.PlayerID);
        if (granted)
        {
            zdo.SetOwner(asker);
        }
        long sender = owner != 0L ? owner : asker;
        if (request.Open)
        {
            RPC_OpenRespons(sender, granted);
        }
        else
        {
            RPC_StackResponse(sender, granted);
        }
    }

    private void RPC_OpenRespons(long sender, bool granted)
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        if (granted)
        {
            if (InventoryGui.instance != null)
            {
                InventoryGui.instance.Show(this);
            }
        }
        else
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_StackResponse(long sender, bool granted)
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        if (granted)
        {
            m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
        }
        else
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
        }
    }

    private static long LocalPlayerID()
    {
        return Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
    }
}

// A ward: inside its radius only its creator and the players it permits have access.
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public long m_creator;
    public List<long> m_permitted = new List<long>();

    /// <summary>
    /// flash and wardCheck are never read, so a refusal flashes no ward; in the game, a true flash
    /// makes the refusing ward flash its shield.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        long playerID = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        foreach (PrivateArea area in Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
        {
            if (!area.enabled || !area.gameObject.activeInHierarchy)
            {
                continue;
            }
            if (Vector3.Distance(area.transform.position, point) > area.m_radius + radius)
            {
                continue;
            }
            if (area.m_creator != playerID && !area.m_permitted.Contains(playerID))
            {
                return false;
            }
        }
        return true;
    }
}

// On graves.
public class TombStone : MonoBehaviour
{
}
