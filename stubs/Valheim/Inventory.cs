// Stands in for the game's own Inventory (assembly_valheim): a width x height grid of items.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    public int m_width;
    public int m_height;
    public Action m_onChanged;

    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
            {
                return item;
            }
        }
        return null;
    }

    // Tops up stacks of the same kind, then fills empty slots with full stacks: weapons, tools, shields
    // and utility items from the top row down, everything else from the bottom row up (left to right
    // in a row). When all of it went onto stacks the item is not added and keeps its m_stack;
    // what does not fit stays in item.m_stack, and the answer is false.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (left <= 0)
                {
                    break;
                }
                if (other == item || !SameKind(other, item))
                {
                    continue;
                }
                int move = Math.Min(other.m_shared.m_maxStackSize - other.m_stack, left);
                if (move > 0)
                {
                    other.m_stack += move;
                    left -= move;
                }
            }
        }

        // Then empty slots, a full stack each; the last part is the item itself.
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        while (left > 0)
        {
            Vector2i slot = FindEmptySlot(TopFirst(item));
            if (slot.x < 0)
            {
                break;
            }
            if (left <= max)
            {
                item.m_stack = left;
                item.m_gridPos = slot;
                m_inventory.Add(item);
                left = 0;
            }
            else
            {
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = max;
                part.m_gridPos = slot;
                m_inventory.Add(part);
                left -= max;
            }
        }
        if (left > 0)
        {
            item.m_stack = left;
        }
        Changed();
        return left == 0;
    }

    // Puts amount of the item at a slot: a copy of it in an empty slot, or onto the stack there
    // when that holds the same kind with room for all of it. The item itself is left as it is.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            copy.m_equipped = false;
            m_inventory.Add(copy);
        }
        else if (SameKind(there, item) && there.m_shared.m_maxStackSize - there.m_stack >= amount)
        {
            there.m_stack += amount;
        }
        else
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public bool ContainsItemByName(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                return true;
            }
        }
        return false;
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (name == null || item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        int room = EmptySlots() * item.m_shared.m_maxStackSize;
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (other != item && SameKind(other, item))
                {
                    room += Math.Max(0, other.m_shared.m_maxStackSize - other.m_stack);
                }
            }
        }
        return room >= stack;
    }

    public bool HaveEmptySlot()
    {
        return FindEmptySlot(true).x >= 0;
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            weight += item.GetWeight();
        }
        return weight;
    }

    // What fits moves here: the whole item, or the part that fits (the rest stays in fromInventory).
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item))
        {
            fromInventory.RemoveItem(item);
        }
        Changed();
        fromInventory.Changed();
    }

    // The game's Place stacks: every item of fromInventory whose kind this inventory already holds
    // (equipped ones stay), as much as fits. Returns how many moved.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory, bool message)
    {
        int before = CountItems(null);
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            if (!item.m_equipped && ContainsItemByName(item.m_shared.m_name))
            {
                MoveItemToThis(fromInventory, item);
            }
        }
        int moved = CountItems(null) - before;

        if (message && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
        }
        if (Game.instance != null)
        {
            Game.instance.IncrementPlayerStat(PlayerStatType.ItemStackAll);
        }
        Changed();
        fromInventory.Changed();
        return moved;
    }

    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    public void Changed(bool updateWeight, bool updateSlots)
    {
        m_onChanged?.Invoke();
    }

    // Same item, quality and world level, and it stacks.
    internal static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality
            && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;
    }

    // Puts this very item at a slot (the grid's moves keep the item itself).
    internal void Place(ItemDrop.ItemData item, Vector2i pos)
    {
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
    }

    private static bool TopFirst(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Utility:
                return true;
            default:
                return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private int EmptySlots()
    {
        int empty = 0;
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    empty++;
                }
            }
        }
        return empty;
    }
}
