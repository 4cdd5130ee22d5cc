// Stands in for the game's own item code (assembly_valheim): ItemDrop and its ItemData, and Vector2i.
using System;
using System.Text;
using UnityEngine;

/// <summary>
/// Gives inventory items their data: a grid position compared by value, and per-item stack, quality
/// and world level over a shared name, stack size, type and weight. Weight is the shared weight
/// times the stack, and the icon is the first sprite or null. Clone copies members shallowly, so
/// clones share one SharedData.
/// </summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other)
    {
        return x == other.x && y == other.y;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector2i other && Equals(other);
    }

    public override int GetHashCode()
    {
        return (x * 397) ^ y;
    }

    public static bool operator ==(Vector2i a, Vector2i b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(Vector2i a, Vector2i b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return "(" + x + ", " + y + ")";
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Shoulder,
            Utility,
            Tool,
            Fish,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket,
        }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public ItemType m_itemType;
            public bool m_questItem;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public bool m_cheated;
        public bool m_equipped;

        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        public Sprite GetIcon()
        {
            return m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        }

        // The game's tooltip text, under the item's name (the tooltip's topic); $words are
        // localized where it is shown (UITooltip).
        public string GetTooltip()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Weight: ").Append(GetWeight().ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            if (m_shared.m_maxStackSize > 1)
            {
                sb.Append("\nStack: ").Append(m_stack).Append('/').Append(m_shared.m_maxStackSize);
            }
            sb.Append("\nQuality: ").Append(m_quality);
            return sb.ToString();
        }

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }
    }
}
