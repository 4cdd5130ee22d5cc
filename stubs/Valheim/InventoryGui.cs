// Stands in for the game's own inventory screen (assembly_valheim): InventoryGui, with the player's
// panel, the open chest's panel and the crafting panel, built blank (no art) on a 1920x1080 canvas.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public TextMeshProUGUI m_weight;
    public TextMeshProUGUI m_armor;
    public RectTransform m_container;
    public TextMeshProUGUI m_containerName;
    public TextMeshProUGUI m_containerWeight;
    public Button m_takeAllButton;
    public RectTransform m_crafting;
    public Button m_craftButton;
    public Button m_tabCraft;
    public Scrollbar m_recipeListScroll;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace = 32f;
    public EffectList m_moveItemEffects = new EffectList();

    // The item picked up in this screen (it stays in its slot until put down), and the chest shown.
    public ItemDrop.ItemData m_dragItem;
    public Container m_currentContainer;

    [SerializeField]
    private InventoryGrid m_containerGrid;
    private Inventory m_dragInventory;
    private int m_dragAmount;
    private bool m_visible;

    private static readonly Color PanelColor = new Color(0.17f, 0.13f, 0.09f, 0.95f);
    private static readonly Color BoxColor = new Color(0.3f, 0.22f, 0.14f, 1f);
    private static readonly Color SlotColor = new Color(0f, 0f, 0f, 0.5f);

    public InventoryGrid ContainerGrid => m_containerGrid;

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    private void Awake()
    {
        instance = this;
        if (transform is RectTransform self)
        {
            Fill(self, 0f);
        }
        Build();
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible)
        {
            if (player != null && !player.IsDead() && ZInput.GetButtonDown("Inventory"))
            {
                Show(null);
            }
            return;
        }
        if (player == null || player.IsDead() || ZInput.GetButtonDown("Inventory") || ZInput.GetKeyDown(KeyCode.Escape))
        {
            Hide();
            return;
        }
        UpdateScreen(player);
    }

    public void Show(Container container)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            return;
        }
        if (m_currentContainer != null && m_currentContainer != container)
        {
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = container;
        if (container != null)
        {
            container.SetInUse(true);
        }
        m_visible = true;
        m_inventoryRoot.gameObject.SetActive(true);
        UpdateScreen(player);
    }

    // A held item just stays where it is; the chest is released.
    public void Hide()
    {
        ClearDrag();
        if (m_currentContainer != null)
        {
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = null;
        m_visible = false;
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private void UpdateScreen(Player player)
    {
        Inventory inventory = player.GetInventory();
        m_playerGrid.UpdateInventory(inventory, player, m_dragItem);
        m_weight.text = Mathf.CeilToInt(inventory.GetTotalWeight()) + "/" + Mathf.CeilToInt(player.m_maxCarryWeight);
        UpdateContainer(player);
        m_crafting.gameObject.SetActive(!m_container.gameObject.activeSelf);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer != null && m_currentContainer.IsOwner())
        {
            Inventory inventory = m_currentContainer.GetInventory();
            m_container.gameObject.SetActive(true);
            m_containerName.text = Localization.instance.Localize(m_currentContainer.m_name);
            m_containerGrid.UpdateInventory(inventory, null, m_dragItem);
            m_containerWeight.text = Mathf.CeilToInt(inventory.GetTotalWeight()).ToString();
        }
        else
        {
            m_container.gameObject.SetActive(false);
            if (m_dragInventory != null && m_dragInventory != player.GetInventory())
            {
                ClearDrag();
            }
        }
    }

    // A click on a slot: puts down what is held, or picks up the item (Shift: half of it), or with
    // Ctrl moves it straight across between the player and the open chest.
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        if (m_dragItem != null)
        {
            if (m_dragInventory == null || !m_dragInventory.ContainsItem(m_dragItem))
            {
                ClearDrag();
            }
            else if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos))
            {
                m_moveItemEffects.Create(player.transform.position, Quaternion.identity);
                ClearDrag();
            }
            return;
        }
        if (item == null)
        {
            return;
        }

        Inventory from = grid.GetInventory();
        if (mod == InventoryGrid.Modifier.Move)
        {
            Inventory mine = player.GetInventory();
            Inventory to = from != mine ? mine : m_currentContainer != null ? m_currentContainer.GetInventory() : null;
            if (to != null && !item.m_shared.m_questItem)
            {
                if (from == mine)
                {
                    player.UnequipItem(item);
                }
                to.MoveItemToThis(from, item);
                m_moveItemEffects.Create(player.transform.position, Quaternion.identity);
            }
            return;
        }

        m_dragItem = item;
        m_dragInventory = from;
        // With Split, half the stack is taken at once, rounded down (5 gives 2), where the game
        // opens its split dialog to choose the amount.
        m_dragAmount = mod == InventoryGrid.Modifier.Split && item.m_stack > 1 ? item.m_stack / 2 : item.m_stack;
    }

    private void ClearDrag()
    {
        m_dragItem = null;
        m_dragInventory = null;
        m_dragAmount = 0;
    }

    private void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null)
        {
            return;
        }
        ClearDrag();
        Inventory chest = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(chest.GetAllItems()))
        {
            player.GetInventory().MoveItemToThis(chest, item);
        }
    }

    private void OnStackAll()
    {
        if (m_currentContainer == null)
        {
            return;
        }
        ClearDrag();
        m_currentContainer.StackAll();
    }

    // ---- building the screen: top-left coordinates, y down, in the parent's units

    private void Build()
    {
        m_inventoryRoot = Fill(NewRect(transform, "Inventory"), 0f);

        RectTransform templates = NewRect(transform, "Templates");
        templates.gameObject.SetActive(false);
        GameObject elementPrefab = MakeElementPrefab(templates);
        m_recipeElementPrefab = NewRect(templates, "RecipeElement").gameObject;
        ((RectTransform)m_recipeElementPrefab.transform).sizeDelta = new Vector2(300f, m_recipeListSpace);
        AddImage(m_recipeElementPrefab.transform, SlotColor);
        Fill(AddText(m_recipeElementPrefab.transform, "name", "", 18f, TextAlignmentOptions.MidlineLeft).rectTransform, 6f);
        m_recipeElementPrefab.SetActive(false);

        // The player's panel: the grid (8 x 4 slots of 70), the armor box top right, the weight box
        // bottom right.
        m_player = Place(NewRect(m_inventoryRoot, "Player"), 100f, 120f, 680f, 320f);
        AddImage(Fill(NewRect(m_player, "Bkg"), 0f), PanelColor);
        m_playerGrid = MakeGrid(m_player, "PlayerGrid", 10f, 10f, elementPrefab, false);
        MakeBox(m_player, "Armor", new Vector2(1f, 1f), new Vector2(-50f, -42f), out m_armor);
        // The armor box is set to 0 here and never updated, where the game shows the player's
        // armor.
        m_armor.text = "0";
        MakeBox(m_player, "Weight", new Vector2(1f, 0f), new Vector2(-50f, 42f), out m_weight);

        // The crafting panel, in the place the chest takes while one is open.
        m_crafting = Place(NewRect(m_inventoryRoot, "Crafting"), 100f, 460f, 680f, 400f);
        AddImage(m_crafting, PanelColor);
        m_tabCraft = MakeButton(m_crafting, "TabCraft", "Craft", 10f, 10f, 140f, 40f, null);
        m_recipeListScroll = MakeScrollbar(m_crafting, "RecipeScroll", 656f, 60f, 12f, 280f);
        m_craftButton = MakeButton(m_crafting, "CraftButton", "Craft", 510f, 346f, 160f, 44f, null);

        // The chest's panel: its name on top, the grid, Take all / Place stacks, the weight box.
        m_container = Place(NewRect(m_inventoryRoot, "Container"), 100f, 460f, 680f, 400f);
        AddImage(Fill(NewRect(m_container, "Bkg"), 0f), PanelColor);
        RectTransform nameBox = Place(NewRect(m_container, "Name"), 0f, 0f, 680f, 50f);
        m_containerName = AddText(nameBox, "text", "", 28f, TextAlignmentOptions.Center);
        Fill(m_containerName.rectTransform, 0f);
        m_containerGrid = MakeGrid(m_container, "ContainerGrid", 10f, 56f, elementPrefab, true);
        m_takeAllButton = MakeButton(m_container, "TakeAll", "Take all", 10f, 346f, 160f, 44f, OnTakeAll);
        MakeButton(m_container, "StackAll", "Place stacks", 180f, 346f, 160f, 44f, OnStackAll);
        MakeBox(m_container, "Weight", new Vector2(1f, 0f), new Vector2(-50f, 42f), out m_containerWeight);
        m_container.gameObject.SetActive(false);
    }

    private InventoryGrid MakeGrid(RectTransform parent, string name, float x, float y, GameObject elementPrefab, bool scrollbar)
    {
        RectTransform rect = Place(NewRect(parent, name), x, y, 560f, 280f);
        InventoryGrid grid = rect.gameObject.AddComponent<InventoryGrid>();
        grid.m_elementPrefab = elementPrefab;
        grid.m_tooltipAnchor = rect;
        if (scrollbar)
        {
            grid.m_scrollbar = MakeScrollbar(rect, "Scrollbar", 562f, 0f, 10f, 280f);
        }
        grid.m_gridRoot = Place(NewRect(rect, "Root"), 0f, 0f, 560f, 280f);
        grid.m_onSelected = OnSelectedItem;
        return grid;
    }

    // A 64 x 64 slot: background, icon, amount, click handler and tooltip.
    private static GameObject MakeElementPrefab(Transform parent)
    {
        RectTransform rect = NewRect(parent, "InventoryElement");
        rect.sizeDelta = new Vector2(64f, 64f);
        AddImage(rect, SlotColor);
        InventoryElement element = rect.gameObject.AddComponent<InventoryElement>();
        element.m_icon = AddImage(Fill(NewRect(rect, "icon"), 4f), Color.white);
        element.m_icon.enabled = false;
        element.m_amount = AddText(rect, "amount", "", 16f, TextAlignmentOptions.BottomRight);
        Fill(element.m_amount.rectTransform, 3f);
        rect.gameObject.AddComponent<UIInputHandler>();

        RectTransform tooltip = NewRect(parent, "InventoryTooltip");
        tooltip.sizeDelta = new Vector2(300f, 140f);
        AddImage(tooltip, PanelColor);
        Fill(AddText(tooltip, "text", "", 16f, TextAlignmentOptions.TopLeft).rectTransform, 8f);
        rect.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltip.gameObject;

        rect.gameObject.SetActive(false);
        return rect.gameObject;
    }

    // An 80 x 64 box with a "bkg" image and a text, anchored at a corner of the panel.
    private static RectTransform MakeBox(RectTransform panel, string name, Vector2 anchor, Vector2 position, out TextMeshProUGUI text)
    {
        RectTransform box = NewRect(panel, name);
        box.anchorMin = box.anchorMax = anchor;
        box.pivot = new Vector2(0.5f, 0.5f);
        box.sizeDelta = new Vector2(80f, 64f);
        box.anchoredPosition = position;
        AddImage(Fill(NewRect(box, "bkg"), 0f), BoxColor);
        text = AddText(box, "text", "", 20f, TextAlignmentOptions.Center);
        Fill(text.rectTransform, 4f);
        return box;
    }

    private static Button MakeButton(RectTransform parent, string name, string label, float x, float y, float w, float h, UnityAction onClick)
    {
        RectTransform rect = Place(NewRect(parent, name), x, y, w, h);
        Image image = AddImage(rect, BoxColor);
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        rect.gameObject.AddComponent<ButtonSfx>();
        Fill(AddText(rect, "Text", label, 20f, TextAlignmentOptions.Center).rectTransform, 4f);
        if (onClick != null)
        {
            button.onClick.AddListener(onClick);
        }
        return button;
    }

    private static Scrollbar MakeScrollbar(RectTransform parent, string name, float x, float y, float w, float h)
    {
        RectTransform rect = Place(NewRect(parent, name), x, y, w, h);
        AddImage(rect, SlotColor);
        return rect.gameObject.AddComponent<Scrollbar>();
    }

    private static RectTransform NewRect(Transform parent, string name)
    {
        RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        return rect;
    }

    private static RectTransform Place(RectTransform rect, float x, float y, float w, float h)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(w, h);
        return rect;
    }

    private static RectTransform Fill(RectTransform rect, float inset)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
        return rect;
    }

    private static Image AddImage(Transform rect, Color color)
    {
        Image image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        return image;
    }

    private static TextMeshProUGUI AddText(Transform parent, string name, string text, float size, TextAlignmentOptions alignment)
    {
        TextMeshProUGUI label = NewRect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = size;
        label.alignment = alignment;
        label.color = Color.white;
        label.raycastTarget = false;
        return label;
    }
}
