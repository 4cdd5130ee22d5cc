// Stands in for the game's own inventory grid UI (assembly_valheim): InventoryGrid, its slots
// (InventoryElement) and their click handler (UIInputHandler).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    public Image m_icon;
    public TMP_Text m_amount;
}

// The host clicks a slot through OnPointerDown / OnPointerClick.
public class UIInputHandler : MonoBehaviour, IPointerClickHandler
{
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onRightClick;

    /// <summary>
    /// The class declares only IPointerClickHandler, so Unity's EventSystem never calls this on a
    /// press; it runs only when called directly.
    /// </summary>
    public void OnPointerDown(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Left)
        {
            m_onLeftDown?.Invoke(this);
        }
    }

    public void OnPointerClick(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Left)
        {
            m_onLeftClick?.Invoke(this);
        }
        else if (e.button == PointerEventData.InputButton.Right)
        {
            m_onRightClick?.Invoke(this);
        }
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move,
    }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Action<InventoryGrid> m_onReleased;
    // Asked before a dragged item is swapped with the item it is dropped on (that item is passed).
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public Scrollbar m_scrollbar;
    public RectTransform m_tooltipAnchor;
    public float m_elementSpace = 70f;
    public int m_width;
    public int m_height;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Inventory m_inventory;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (inventory.GetWidth() != m_width || inventory.GetHeight() != m_height)
        {
            MakeElements(inventory.GetWidth(), inventory.GetHeight());
        }

        foreach (InventoryElement element in m_elements)
        {
            if (element == null)
            {
                continue;
            }
            ItemDrop.ItemData item = inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_icon.enabled = item != null;
            element.m_icon.sprite = item != null ? item.GetIcon() : null;
            element.m_icon.color = item != null && item == dragItem ? new Color(1f, 1f, 1f, 0.5f) : Color.white;
            element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
        }

        UpdateGui(player, dragItem);
    }

    // Each slot's tooltip tells about its item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        foreach (InventoryElement element in m_elements)
        {
            UITooltip tooltip = element != null ? element.GetComponent<UITooltip>() : null;
            if (tooltip == null)
            {
                continue;
            }
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
            tooltip.m_topic = item != null ? item.m_shared.m_name : "";
            tooltip.m_text = item != null ? item.GetTooltip() : "";
            tooltip.m_anchor = m_tooltipAnchor;
        }
    }

    private void MakeElements(int width, int height)
    {
        foreach (InventoryElement old in m_elements)
        {
            if (old != null)
            {
                UnityEngine.Object.Destroy(old.gameObject);
            }
        }
        m_elements.Clear();
        m_width = width;
        m_height = height;
        m_gridRoot.sizeDelta = new Vector2(m_gridRoot.sizeDelta.x, height * m_elementSpace);

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                GameObject go = UnityEngine.Object.Instantiate(m_elementPrefab, m_gridRoot, false);
                go.SetActive(true);
                RectTransform rect = (RectTransform)go.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);

                InventoryElement element = go.GetComponent<InventoryElement>();
                element.Position = new Vector2i(x, y);
                UIInputHandler handler = go.GetComponent<UIInputHandler>();
                handler.m_onLeftDown = OnLeftDown;
                handler.m_onLeftClick = OnLeftClick;
                handler.m_onRightClick = OnRightClick;
                m_elements.Add(element);
            }
        }
    }

    public Vector2i GetButtonPos(GameObject go)
    {
        foreach (InventoryElement element in m_elements)
        {
            if (element != null && element.gameObject == go)
            {
                return element.Position;
            }
        }
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLeftDown(UIInputHandler clickHandler)
    {
    }

    // Selects the slot's item: Shift splits, Ctrl moves it to the other inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLeftClick(UIInputHandler clickHandler)
    {
        Vector2i pos = GetButtonPos(clickHandler.gameObject);
        if (pos.x < 0 || m_inventory == null)
        {
            return;
        }
        ItemDrop.ItemData item = m_inventory.GetItemAt(pos.x, pos.y);
        Modifier modifier = Modifier.Select;
        if (ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift))
        {
            modifier = Modifier.Split;
        }
        else if (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl))
        {
            modifier = Modifier.Move;
        }
        m_onSelected?.Invoke(this, item, pos, modifier);
    }

    public void OnRightClick(UIInputHandler clickHandler)
    {
        Vector2i pos = GetButtonPos(clickHandler.gameObject);
        if (pos.x < 0 || m_inventory == null)
        {
            return;
        }
        m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
    }

    // Moves amount of item (held in fromInventory) to pos: into an empty slot, onto a stack of the
    // same kind, or, when the whole stack moves, swapping places with a different item.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || item == null || amount <= 0
            || pos.x < 0 || pos.y < 0 || pos.x >= m_inventory.GetWidth() || pos.y >= m_inventory.GetHeight())
        {
            return false;
        }
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData target = m_inventory.GetItemAt(pos.x, pos.y);
        if (target == item)
        {
            return true;
        }

        if (target == null)
        {
            if (amount == item.m_stack)
            {
                fromInventory.RemoveItem(item);
                m_inventory.Place(item, pos);
            }
            else
            {
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = amount;
                part.m_equipped = false;
                item.m_stack -= amount;
                m_inventory.Place(part, pos);
                fromInventory.Changed();
            }
            return true;
        }

        if (Inventory.SameKind(target, item))
        {
            int move = Math.Min(target.m_shared.m_maxStackSize - target.m_stack, amount);
            if (move <= 0)
            {
                return false;
            }
            target.m_stack += move;
            item.m_stack -= move;
            if (item.m_stack <= 0)
            {
                fromInventory.RemoveItem(item);
            }
            m_inventory.Changed();
            fromInventory.Changed();
            return true;
        }

        if (amount != item.m_stack || (CanDropDragOntoItem != null && !CanDropDragOntoItem(target)))
        {
            return false;
        }
        Vector2i oldPos = item.m_gridPos;
        fromInventory.RemoveItem(item);
        m_inventory.RemoveItem(target);
        m_inventory.Place(item, pos);
        fromInventory.Place(target, oldPos);
        return true;
    }
}
