// Stands in for the game's own characters (assembly_valheim): Character, Humanoid and Player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    // Set by the host or tests: the game reads these from the network object and the teleport state.
    public bool m_dead;
    public bool m_teleporting;

    protected virtual void Awake()
    {
    }

    public bool IsDead()
    {
        return m_dead;
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    public virtual void Message(MessageHud.MessageType type, string msg)
    {
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.ContainsItem(item))
        {
            return false;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item != null)
        {
            item.m_equipped = false;
        }
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && item.m_equipped && m_inventory.ContainsItem(item);
    }

    // Takes the ItemDrop's item when all of it fits, and removes the drop from the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip, bool autoPickupDelay)
    {
        if (go == null || IsTeleporting())
        {
            return false;
        }
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || drop.m_itemData == null)
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData;
        if (m_inventory.ContainsItem(item) || !m_inventory.CanAddItem(item))
        {
            return false;
        }
        m_inventory.AddItem(item);
        Object.Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxCarryWeight = 300f;

    // Only the local player's messages reach the screen.
    public override void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
    }
}
