using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StorageMaster.UI;

// The "organize all my chests" window: the nearby chests side by side as cards, your
// inventory next to them, with buttons to gather, sort, tidy up and quick stack.
//
// Every chest shown is claimed (marked in use) until the window closes, so others see
// it as in use meanwhile.
public static class StorageWindow
{
    /// <summary>
    /// Height of the selection panel at the bottom left. The inventory area gets H - GridTop - SelH
    /// - 40, so H = 700 leaves 250.
    /// </summary>
    private const float SelH = 250f;
    private const float GridTop = 160f;
    private const float CardPad = 10f;
    private const float CardGap = 8f;
    private const float CardHeader = 92f;
    private const float MinCardW = 380f;
    private const float HighlightAlpha = 0.32f;
    private const string HighlightName = "StorageMaster_Highlight";

    private class Card
    {
        public Container Chest;
        public RectTransform Root;
        public InventoryGrid Grid;
        public TMP_InputField Label;
        public Button ResetName;
        public TextMeshProUGUI Status;
        public TextMeshProUGUI Distance;
        public Image Background;
        public Button Gather;
        public float W;
        public float H;
        public bool Claimed;
        public bool Denied;

        public bool Excluded => Exclusions.IsExcluded(Chest);
        public Inventory Inv => Chest.GetInventory();
    }

    private static GameObject _root;
    private static readonly List<Card> _cards = new List<Card>();
    /// <summary>
    /// Starts below any frame number, so input is not blocked at first. Close and Esc set it to the
    /// next frame, which keeps blocking game input for the closing frame and the one after.
    /// </summary>
    private static int _swallowUntilFrame = -10;

    // Layout figures for the open window, computed from the actual window size.
    private static float W, H, LeftW, Space;
    /// <summary>
    /// The canvas size at the last build. Open rebuilds when the canvas size no longer matches.
    /// </summary>
    private static Vector2 _builtFor;
    private static RectTransform _chestsInset, _leftTitle, _selPanel;
    private static Button _toggleInventory;

    // Recommended limits; values beyond them show in orange in the settings.
    private const float SafeRange = 20f;
    private const int SafeChests = 30;
    private static RectTransform _settings;
    private static TextMeshProUGUI _rangeValue, _chestsValue;
    private static bool _settingsChanged;

    private static RectTransform _cardList;
    private static RectTransform _playerArea;
    private static InventoryGrid _playerGrid;
    private static TMP_InputField _search;
    private static Image _selIcon;
    private static TextMeshProUGUI _selName, _selInfo, _summary;
    private static Toggle _includeMe;

    // Move something by hand: click picks up, click again puts down.
    private static Inventory _heldInv;
    private static ItemDrop.ItemData _heldItem;
    private static int _heldAmount;
    private static RectTransform _follower;
    private static Image _followerIcon;
    private static TextMeshProUGUI _followerAmount;

    // Right-click a kind of item in any grid to say what Gather should gather.
    private static string _selected;

    public static bool IsOpen => _root != null && _root.activeSelf;
    /// <summary>
    /// Stays true for one frame after closing, so the click or Esc that closed the window doesn't
    /// reach the game.
    /// </summary>
    public static bool BlocksInput => IsOpen || Time.frameCount <= _swallowUntilFrame;

    // The window's own grid for your inventory, while the window is open.
    public static InventoryGrid PlayerGrid => IsOpen ? _playerGrid : null;

    public static void Toggle()
    {
        if (IsOpen) { Close(); } else { Open(); }
    }

    public static void Open()
    {
        if (Player.m_localPlayer == null || InventoryGui.instance == null || !UIKit.Init()) return;

        // Built again when the game window was resized since.
        if (_root != null && CanvasSize() != _builtFor)
        {
            Object.Destroy(_root);
            _root = null;
        }
        if (_root == null) Build();

        InfoWindow.Close();
        OptionsWindow.Close();
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        _root.SetActive(true);
        // Last sibling, so the window draws above the other UI on the canvas.
        _root.transform.SetAsLastSibling();
        _selected = null;
        _search.SetTextWithoutNotify("");
        ClearHeld();
        _settings.gameObject.SetActive(false);
        ApplyInventoryVisibility();
        Scan();
    }

    private static Vector2 CanvasSize() => ((RectTransform)UIKit.CanvasRoot).rect.size;

    public static void Close()
    {
        if (!IsOpen) return;
        ClearHeld();
        ReleaseAll();
        _root.SetActive(false);
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        // Blocks input for this frame and the next, so the closing click or key isn't also handled
        // by the game.
        _swallowUntilFrame = Time.frameCount + 1;
    }

    // ---------------------------------------------------------------- scanning and opening

    private static void Scan()
    {
        // Claims from the last scan are released before new ones are requested. Without this,
        // Refresh would leave chests marked in use.
        ReleaseAll();

        var found = ChestAccess.FindNearby(Plugin.StorageRange.Value);
        // The nearest chests first; over the "Most chests" limit the far end is cut off and
        // counted.
        var shown = found.Count;
        // The list is nearest first, so the far end is cut. 35 found with a limit of 30 removes 5
        // from index 30 on, and leftOut becomes 5.
        if (shown > Plugin.StorageMaxChests.Value) found.RemoveRange(Plugin.StorageMaxChests.Value, shown - Plugin.StorageMaxChests.Value);
        var leftOut = shown - found.Count;

        foreach (var chest in found)
        {
            var card = BuildCard(chest);
            _cards.Add(card);
            // The answer may come later, after the window closed or was scanned again. OnAnswer
            // checks for that.
            ChestAccess.Request(chest, granted => OnAnswer(card, granted));
        }

        _summaryBase = found.Count == 0
            ? $"No chests within {Plugin.StorageRange.Value:0} m that you can open."
            : $"{found.Count} chest{(found.Count == 1 ? "" : "s")} within {Plugin.StorageRange.Value:0} m";
        if (leftOut > 0) _summaryBase += $"  <color=#ffa13c>{leftOut} more over the Max chests limit (Settings)</color>";

        LayoutCards();
    }

    private static void OnAnswer(Card card, bool granted)
    {
        // A late answer for a card that is no longer listed is ignored, so a closed or rescanned
        // window never marks a chest in use.
        if (!IsOpen || !_cards.Contains(card) || card.Chest == null) return;

        if (!granted)
        {
            card.Denied = true;
            card.Status.text = "In use by someone else";
            return;
        }

        card.Claimed = true;
        card.Chest.SetInUse(true);
        card.Status.gameObject.SetActive(false);
        card.Grid.gameObject.SetActive(true);
        card.Label.SetTextWithoutNotify(ChestAccess.GetLabel(card.Chest));
    }

    private static void ReleaseAll()
    {
        foreach (var card in _cards) Release(card);
        _cards.Clear();
        if (_cardList != null) UIKit.Clear(_cardList);
    }

    private static void Release(Card card)
    {
        if (card.Chest == null) return;
        ChestAccess.Forget(card.Chest);
        // Forget is always called. The in-use mark is cleared only for a claimed chest whose
        // network view is still valid and owned here.
        if (card.Claimed && card.Chest.m_nview != null && card.Chest.m_nview.IsValid() && card.Chest.IsOwner()) card.Chest.SetInUse(false);
    }

    /// <summary>
    /// Ready is every chest that was granted, and Usable leaves out the Skip ones. Both build a new
    /// list on each access, so keep the result when using it more than once.
    /// </summary>
    private static List<Card> Ready => _cards.Where(c => c.Claimed && c.Chest != null).ToList();
    private static List<Card> Usable => Ready.Where(c => !c.Excluded).ToList();

    public static void FocusSearch()
    {
        _search.Select();
        _search.ActivateInputField();
    }

    // ---------------------------------------------------------------- per frame

    public static void Update()
    {
        if (!IsOpen) return;
        var me = Player.m_localPlayer;
        // Death or teleport closes the window, which also releases every claimed chest.
        if (me == null || me.IsDead() || me.IsTeleporting()) { Close(); return; }

        // Esc takes things off the cursor or closes bits of the window, one step at a time.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (_heldItem != null) ClearHeld();
            else if (_settings.gameObject.activeSelf) CloseSettings();
            else Close();
            // The Esc is also kept from the game for this frame and the next.
            _swallowUntilFrame = Time.frameCount + 1;
            return;
        }

        if (Input.GetKeyDown(KeyCode.F) && !UIKit.TextFieldFocused()) FocusSearch();

        // Walking away closes chests that drifted out of range.
        var gone = false;
        // The loop runs backwards because cards are removed from the list as it goes.
        for (var i = _cards.Count - 1; i >= 0; i--)
        {
            var card = _cards[i];
            var missing = card.Chest == null || card.Chest.m_nview == null || !card.Chest.m_nview.IsValid();
            var dist = missing ? 0f : Vector3.Distance(card.Chest.transform.position, me.transform.position);
            // A chest is dropped only past range + 5 m, e.g. beyond 25 m for a 20 m range, so
            // chests at the edge aren't dropped by small steps. A chest whose network view is gone
            // is dropped at once.
            if (missing || dist > Plugin.StorageRange.Value + 5f)
            {
                // A missing chest is not asked for its inventory, because Inv reads through Chest.
                if (_heldInv != null && !missing && _heldInv == card.Inv) ClearHeld();
                Release(card);
                if (card.Root != null) Object.Destroy(card.Root.gameObject);
                _cards.RemoveAt(i);
                gone = true;
                continue;
            }
            card.Distance.text = $"{dist:0} m";
            card.ResetName.gameObject.SetActive(card.Claimed && ChestAccess.GetLabel(card.Chest).Length > 0);
        }
        if (gone) LayoutCards();

        // The held item may have been used, split or moved by the game or another player. Holding
        // it would then point at nothing.
        if (_heldItem != null && (_heldInv == null || !_heldInv.ContainsItem(_heldItem))) ClearHeld();

        // The grids redraw themselves so filters, drags and stack counts follow the game's
        // own rules instead of being copied here.
        if (Plugin.StorageShowInventory.Value)
        {
            var inv = me.GetInventory();
            FitPlayerGrid(inv);
            _playerGrid.UpdateInventory(inv, me, _heldItem);
            HideSlotRows(inv);
            Highlight(_playerGrid, inv);
            Locks.DrawOverlays(_playerGrid);
        }

        foreach (var card in _cards)
        {
            // A chest still waiting or denied has no grid shown, so it isn't updated.
            if (!card.Claimed) continue;
            card.Grid.UpdateInventory(card.Inv, null, _heldItem);
            Highlight(card.Grid, card.Inv);
        }

        if (_heldItem != null)
        {
            _follower.gameObject.SetActive(true);
            _follower.position = Input.mousePosition;
            _followerIcon.sprite = _heldItem.GetIcon();
            _followerAmount.text = _heldAmount > 1 ? _heldAmount.ToString() : "";
        }
        else
        {
            _follower.gameObject.SetActive(false);
        }

        UpdateSelectionInfo();
    }

    // ---------------------------------------------------------------- building

    private static void Build()
    {
        _builtFor = CanvasSize();
        // The window is the canvas less margins, but at least 1000 × 700. A 1920 × 1080 canvas
        // gives W = 1860 and H = 940.
        W = Mathf.Max(1000f, _builtFor.x - 60f);
        H = Mathf.Max(700f, _builtFor.y - 140f);

        var grid = InventoryGui.instance.ContainerGrid;
        Space = grid.m_elementSpace;
        // Left column: room for an 8 slot wide grid, at least 520 wide.
        LeftW = Mathf.Max(520f, 8f * Space + CardPad);

        _root = UIKit.Fill(UIKit.Rect(UIKit.CanvasRoot, "StorageMasterStorage")).gameObject;
        _root.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
        var window = UIKit.DarkPanel(_root.transform, "window").rectTransform;
        window.anchorMin = window.anchorMax = new Vector2(0.5f, 0.5f);
        window.pivot = new Vector2(0.5f, 0.5f);
        window.sizeDelta = new Vector2(W, H);
        window.anchoredPosition = new Vector2(0f, 20f);

        UIKit.TopLeft(UIKit.Text(window, "Storage", 40f, UIKit.Orange, TextAlignmentOptions.Center, true).rectTransform, 0f, 12f, W, 50f);
        Place(UIKit.Button(window, "Close", Close, 110f, 36f), W - 134f, 22f, 110f, 36f);
        Place(UIKit.Button(window, "Refresh", Scan, 110f, 36f), W - 250f, 22f, 110f, 36f);
        {
            var settingsButton = UIKit.Button(window, "Settings", ToggleSettings, 110f, 36f);
            Place(settingsButton, W - 366f, 22f, 110f, 36f);
            UIKit.Tooltip(settingsButton.gameObject, "How far away and how many chests the Storage window opens.");
        }

        _search = UIKit.InputField(window, "Find item...", 300f, 38f, false, true);
        Place(_search.transform, 24f, 72f, 300f, 38f);
        float tx = 340f;
        tx = TopButton(window, "Tidy up", TidyUp, tx, 120, "Collects every item that is split over several chests into the chest that already has the most of it, then sorts all chests.\nChests marked Skip are left alone.");
        tx = TopButton(window, "Sort all", SortAll, tx, 110, "Sorts every open chest, except the ones marked Skip.");
        tx = TopButton(window, "Quick stack", QuickStackHere, tx, 140, "Puts your items into the chests that already hold the same kind. Hotbar, equipped items, locked slots and chests marked Skip are left alone.");
        // Your inventory is optional next to the chests, switchable while the window is open.
        _toggleInventory = UIKit.Button(window, "", ToggleInventory, 170, 38);
        Place(_toggleInventory, tx, 72f, 170f, 38f);
        UIKit.Tooltip(_toggleInventory.gameObject, "Hide your inventory to give the chests the whole window, or show it again.");
        tx += 186f;

        _summary = UIKit.Text(window, "", 16f, UIKit.Grey, align: TextAlignmentOptions.MidlineLeft);
        UIKit.TopLeft(_summary.rectTransform, tx, 76f, W - tx - 24f, 30f);

        // Left column: your inventory.
        _leftTitle = UIKit.TopLeft(UIKit.Text(window, "Your inventory", 24f, UIKit.Orange, TextAlignmentOptions.MidlineLeft, true).rectTransform, 24f, 124f, LeftW, 32f);
        _playerArea = UIKit.TopLeft(UIKit.Rect(window, "player"), 24f, GridTop, LeftW, H - GridTop - SelH - 40f);
        _playerGrid = MakeGrid(_playerArea);
        // Anchored by its top left corner and never stretched.
        UIKit.TopLeft((RectTransform)_playerGrid.transform, 0, 0, 8f * Space, 4f * Space);

        _selPanel = UIKit.Inset(window, "selection", 0.55f).rectTransform;
        _selPanel.anchorMin = _selPanel.anchorMax = new Vector2(0f, 0f);
        _selPanel.pivot = new Vector2(0f, 0f);
        _selPanel.anchoredPosition = new Vector2(24f, 24f);
        _selPanel.sizeDelta = new Vector2(LeftW, SelH);
        _selIcon = UIKit.Icon(_selPanel, null, 64f, true);
        UIKit.TopLeft(_selIcon.transform.parent as RectTransform, 14f, 14f, 64f, 64f);
        _selName = UIKit.Text(_selPanel, "", 24f, UIKit.Orange, TextAlignmentOptions.MidlineLeft, true);
        UIKit.TopLeft(_selName.rectTransform, 90f, 12f, LeftW - 104f, 32f);
        _selInfo = UIKit.Wrap(UIKit.Text(_selPanel, "", 16f, align: TextAlignmentOptions.MidlineLeft));
        _selInfo.alignment = TextAlignmentOptions.TopLeft;
        UIKit.TopLeft(_selInfo.rectTransform, 90f, 46f, LeftW - 104f, 60f);
        _includeMe = UIKit.Check(_selPanel, "Also gather from my inventory (not hotbar or locked slots)", false, null, LeftW - 28);
        Place(_includeMe, 14f, 108f, LeftW - 28, 26f);
        UIKit.TopLeft(UIKit.Wrap(UIKit.Text(_selPanel, "<color=#ffa13c>Click</color> pick up / put down    <color=#ffa13c>Shift+click</color> take half\n<color=#ffa13c>Ctrl+click</color> move between you and the chests\n<color=#ffa13c>Right-click</color> choose an item to find and gather\n<color=#ffa13c>Alt+click</color> lock a slot of your inventory    <color=#ffa13c>Esc</color> drop / close", 15f, UIKit.Grey, align: TextAlignmentOptions.MidlineLeft)).rectTransform, 14f, 144f, LeftW - 28, 98f);

        // Right: the chests, a grid of chest cards behind a scrollbar. The inset is what the
        // column resizes when the inventory is hidden.
        _chestsInset = UIKit.Anchor(UIKit.Inset(window, "chests", 0.55f).rectTransform, 0f, 0f, 1f, 1f, 24f, 24f, 24f, 124f);
        _cardList = UIKit.ScrollList(_chestsInset, "scroll", out var scroll);
        var cardsViewport = _cardList.transform.parent.parent as RectTransform;
        UIKit.Fill(cardsViewport, 4f);
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

        // The cards are placed by LayoutCards (as many columns as the scroll area is wide),
        // so the list's own ContentSizeFitter and VerticalLayoutGroup go.
        Object.DestroyImmediate(_cardList.GetComponent<ContentSizeFitter>());
        Object.DestroyImmediate(_cardList.GetComponent<VerticalLayoutGroup>());

        BuildSettings(window);

        _follower = UIKit.Rect(_root.transform, "held");
        _follower.sizeDelta = new Vector2(64f, 64f);
        _followerIcon = _follower.gameObject.AddComponent<Image>();
        _followerIcon.raycastTarget = false;
        _followerIcon.preserveAspect = true;
        _followerAmount = UIKit.Text(_follower, "", 18f, Color.white, TextAlignmentOptions.BottomRight);
        UIKit.Fill(_followerAmount.rectTransform, 0f);
        _follower.gameObject.SetActive(false);

        _root.SetActive(false);
    }

    # region settings

    // Range and how many chests, with what is recommended written next to the numbers.
    private static void BuildSettings(RectTransform window)
    {
        // The panel sits at the window's right edge: x = W - 24 - 480.
        _settings = UIKit.TopLeft(UIKit.DarkPanel(window, "settings").rectTransform, W - 24f - 480f, 64f, 480, 330);
        UIKit.TopLeft(UIKit.Text(_settings, "Settings", 30f, UIKit.Orange, TextAlignmentOptions.Center, true).rectTransform, 0f, 14f, 480, 40);

        // Same steps and limits as the options window: 5 m within 5–50, and 4 chests within 4–60.
        _rangeValue = SettingRow(_settings, "Range", 70f, d => { Plugin.StorageRange.Value = Mathf.Clamp(Plugin.StorageRange.Value + d * 5f, 5f, 50f); });
        _chestsValue = SettingRow(_settings, "Most chests", 116f, d => { Plugin.StorageMaxChests.Value = Mathf.Clamp(Plugin.StorageMaxChests.Value + d * 4, 4, 60); });
        UIKit.TopLeft(UIKit.Wrap(UIKit.Text(_settings, $"<color=#ffa13c>Recommended: up to {SafeRange:0} m and about {SafeChests} chests.</color>\n" +
            $"More works, but the window takes longer to open, and every chest it shows is locked for your friend until you close it (they see \"in use\"). The nearest chests are always shown first.",
            15f, UIKit.Grey, align: TextAlignmentOptions.MidlineLeft)).rectTransform, 28f, 166f, 424f, 100f);

        Place(UIKit.Button(_settings, "Done", CloseSettings, 120f, 36f), 180f, 274f, 120f, 36f);
        _settings.gameObject.SetActive(false);
    }

    private static TextMeshProUGUI SettingRow(RectTransform parent, string label, float y, System.Action<int> change)
    {
        UIKit.TopLeft(UIKit.Text(parent, label, 20f, align: TextAlignmentOptions.MidlineLeft).rectTransform, 28f, y, 200f, 36f);
        Place(UIKit.Button(parent, "-", () => { change(-1); SettingsChanged(); }, 40f, 36f), 250f, y, 40f, 36f);
        var value = UIKit.Text(parent, "", 20f, UIKit.Parchment, TextAlignmentOptions.Center);
        UIKit.TopLeft(value.rectTransform, 294f, y, 110f, 36f);
        Place(UIKit.Button(parent, "+", () => { change(1); SettingsChanged(); }, 40f, 36f), 408f, y, 40f, 36f);
        return value;
    }

    private static void SettingsChanged()
    {
        _settingsChanged = true;
        RefreshSettings();
    }

    private static void RefreshSettings()
    {
        var range = Plugin.StorageRange.Value;
        var chests = Plugin.StorageMaxChests.Value;
        // Values over the recommendation show in orange: 25 m is orange, 20 m is not.
        _rangeValue.text = range > SafeRange ? $"<color=#ffa13c>{range:0} m</color>" : $"{range:0} m";
        _chestsValue.text = chests > SafeChests ? $"<color=#ffa13c>{chests}</color>" : chests.ToString();
    }

    private static void ToggleSettings()
    {
        if (_settings.gameObject.activeSelf) { CloseSettings(); return; }
        // Only a change made during this opening of the panel causes a rescan when it closes.
        _settingsChanged = false;
        RefreshSettings();
        _settings.gameObject.SetActive(true);
        _settings.SetAsLastSibling();
    }

    // Closing re-reads the chests when a setting changed, so a new range or maximum takes
    // effect at once.
    private static void CloseSettings()
    {
        _settings.gameObject.SetActive(false);
        if (!_settingsChanged) return;
        _settingsChanged = false;
        // The held item is dropped first, because Scan replaces every card and grid.
        ClearHeld();
        Scan();
    }
    # endregion

    // ---------------------------------------------------------------- inventory visibility

    private static void ToggleInventory()
    {
        Plugin.StorageShowInventory.Value = !Plugin.StorageShowInventory.Value;
        // Something you are carrying from your own inventory is let go, since that grid no
        // longer shows.
        var me = Player.m_localPlayer;
        // Only an item taken from your own inventory is let go. One held from a chest stays held.
        if (!Plugin.StorageShowInventory.Value && me != null && _heldInv == me.GetInventory()) ClearHeld();
        ApplyInventoryVisibility();
    }

    // The left column comes and goes, the chests column takes up the room and the cards
    // flow again.
    private static void ApplyInventoryVisibility()
    {
        var show = Plugin.StorageShowInventory.Value;
        _leftTitle.gameObject.SetActive(show);
        _playerArea.gameObject.SetActive(show);
        _selPanel.gameObject.SetActive(show);
        // With the inventory shown, the chest column starts after it: 24 + LeftW + 24, e.g. 618
        // for LeftW = 570.
        _chestsInset.offsetMin = new Vector2(show ? 24f + LeftW + 24f : 24f, 24f);
        UIKit.SetLabel(_toggleInventory, show ? "Hide inventory" : "Show inventory");
        LayoutCards();
    }

    /// <summary>
    /// With W = 1860 and LeftW = 570 and the inventory shown: 1860 - 618 - 24 - 8 - 16 = 1194.
    /// </summary>
    private static float ChestsWidth() => W - (Plugin.StorageShowInventory.Value ? 24f + LeftW + 24f : 24f) - 24f - 8f - 16f;

    private static void LayoutCards()
    {
        if (_cardList == null) return;
        var width = ChestsWidth();
        var x = CardGap;
        var y = CardGap;
        var rowHeight = 0f;

        foreach (var card in _cards)
        {
            if (card.Root == null) continue;
            // A card wraps to a new row when it would pass the width, but never when it is first
            // in its row. A card wider than the column still gets a row of its own.
            if (x > CardGap && x + card.W > width)
            {
                x = CardGap;
                y += rowHeight + CardGap;
                rowHeight = 0f;
            }
            card.Root.anchoredPosition = new Vector2(x, -y);
            x += card.W + CardGap;
            rowHeight = Mathf.Max(rowHeight, card.H);
        }
        // The content height is y plus the tallest card of the last row plus one gap. This is what
        // the scrollbar scrolls over.
        _cardList.sizeDelta = new Vector2(0f, y + rowHeight + CardGap);
    }

    private static float TopButton(RectTransform window, string label, UnityEngine.Events.UnityAction onClick, float x, float w, string tip = null)
    {
        var button = UIKit.Button(window, label, onClick, w, 38f);
        Place(button, x, 72f, w, 38f);
        UIKit.Tooltip(button.gameObject, tip);
        return x + w + 6f;
    }

    private static void Place(Component c, float x, float y, float w, float h) => UIKit.TopLeft(c.transform as RectTransform, x, y, w, h);

    // ---------------------------------------------------------------- a chest card

    private static Card BuildCard(Container chest)
    {
        var inv = chest.GetInventory();
        // Card width is at least MinCardW. With a spacing of 70, an 8-wide chest gives 560 + 20 =
        // 580, and a 5-wide chest gives 370, raised to 380.
        var gridW = inv.GetWidth() * Space;
        var gridH = inv.GetHeight() * Space;

        var card = new Card { Chest = chest };
        card.W = Mathf.Max(MinCardW, gridW + CardPad * 2);
        card.H = CardHeader + gridH + CardPad;

        var innerW = card.W - CardPad * 2;

        card.Root = UIKit.TopLeft(UIKit.Rect(_cardList, "chest"), 0f, 0f, card.W, card.H);
        card.Background = card.Root.gameObject.AddComponent<Image>();

        // The name box is 190 narrower than the inner width, leaving room for the X button and the
        // distance. The Skip box overlaps that corner.
        card.Label = UIKit.InputField(card.Root, Localization.instance.Localize(chest.m_name), innerW - 190f, 34f, true, false);
        Place(card.Label.transform, CardPad, 8f, innerW - 190f, 34f);
        card.ResetName = UIKit.Button(card.Root, "X", () => { ChestAccess.SetLabel(card.Chest, ""); card.Label.SetTextWithoutNotify(""); }, 34, 34);
        Place(card.ResetName, CardPad + innerW - 186f, 8f, 34f, 34f);
        UIKit.Tooltip(card.ResetName.gameObject, "Remove the name.");
        card.ResetName.gameObject.SetActive(false);
        card.Label.characterLimit = 32;
        card.Label.onEndEdit.AddListener(text => ChestAccess.SetLabel(card.Chest, text));
        UIKit.Tooltip(card.Label.gameObject, "Click to name this chest. The name shows when you look at it.");
        card.Distance = UIKit.Text(card.Root, "", 15f, UIKit.Grey, align: TextAlignmentOptions.Center);
        UIKit.TopLeft(card.Distance.rectTransform, CardPad + innerW - 144f, 8f, 52f, 34f);

        // Skip: the bulk buttons leave this chest alone; moving items by hand still works.
        var skip = UIKit.Check(card.Root, "Skip", Exclusions.IsExcluded(chest), v => { Exclusions.Set(card.Chest, v); RefreshCardLook(card); }, 84f);
        Place(skip, card.W - CardPad - 84f, 12f, 84f, 26f);
        UIKit.Tooltip(skip.gameObject, "Leave this chest alone: Quick stack, Gather here, Tidy up and Sort all won't put anything in or take anything out (handy for your friend's chests). You can still move items by hand. Only affects you.");

        // One row of buttons: Gather here  /  Sort  /  Take all
        card.Gather = UIKit.Button(card.Root, "Gather here", () => GatherInto(card), 124f, 34f);
        Place(card.Gather, CardPad, 50f, 124f, 34f);
        UIKit.Tooltip(card.Gather.gameObject, "Moves every item of the chosen kind (right-click an item) into this chest. What doesn't fit goes into the next chests.");
        // Sort does nothing until the chest is granted.
        Place(UIKit.Button(card.Root, "Sort", () => { if (card.Claimed) Sorter.SortContainer(card.Chest, false); }, 70f, 34f), 140f, 50f, 70f, 34f);
        Place(UIKit.Button(card.Root, "Take all", () => TakeAll(card), 92f, 34f), 216f, 50f, 92f, 34f);

        // The grid is centred in the card. Extra width from MinCardW is split on both sides.
        var gridRect = UIKit.TopLeft(UIKit.Rect(card.Root, "grid"), (card.W - gridW) / 2f, CardHeader, gridW, gridH);
        card.Grid = MakeGrid(gridRect);
        UIKit.TopLeft((RectTransform)card.Grid.transform, 0f, 0f, gridW, gridH);
        // Until the chest is granted there is no grid, only a message. The answer arrives
        // over the network a moment later.
        card.Grid.gameObject.SetActive(false);
        card.Status = UIKit.Text(card.Root, "Opening...", 18f, UIKit.Grey, TextAlignmentOptions.Center);
        UIKit.Anchor(card.Status.rectTransform, 0f, 0f, 1f, 1f, CardPad, CardPad, CardPad, CardHeader);

        RefreshCardLook(card);
        return card;
    }

    // Chests marked Skip get a reddish background and their Gather here button is disabled.
    private static void RefreshCardLook(Card card)
    {
        var excluded = card.Excluded;
        card.Background.color = excluded ? new Color(0.30f, 0.06f, 0.03f, 0.40f) : new Color(0, 0, 0, 0.25f);
        card.Gather.interactable = !excluded;
    }

    // Clone of the chest's own screen, used to let you both SEE the contents and MOVE things,
    // with the game's rules (drag refusal, stack limits, badges) taking care of the details.
    private static InventoryGrid MakeGrid(Transform parent)
    {
        var original = InventoryGui.instance.ContainerGrid;
        var go = Object.Instantiate(original.gameObject, parent, false);
        go.name = "grid";
        go.SetActive(true);
        var grid = go.GetComponent<InventoryGrid>();
        // The copied slots are removed so each grid builds its own slots for the inventory it is
        // given.
        for (var i = grid.m_gridRoot.childCount - 1; i >= 0; i--) Object.Destroy(grid.m_gridRoot.GetChild(i).gameObject);

        grid.m_width = 0;
        grid.m_height = 0;
        grid.m_onSelected = OnSelected;
        grid.m_onRightClick = OnRightClick;
        grid.m_onReleased = null;
        // Every drop onto an item is let through. DropItem and the inventory still decide whether
        // it actually works.
        grid.CanDropDragOntoItem = _ => true;

        // No gamepad bindings on the copies.
        foreach (var pad in go.GetComponentsInChildren<UIGamePad>(true)) Object.Destroy(pad);

        // A plain grid without scrolling, clipping or scrollbar, so it doesn't fight the
        // card list's scrolling.
        foreach (var scroll in go.GetComponentsInChildren<ScrollRect>(true)) scroll.enabled = false;
        foreach (var mask in go.GetComponentsInChildren<RectMask2D>(true)) Object.Destroy(mask);
        foreach (var mask in go.GetComponentsInChildren<Mask>(true)) Object.Destroy(mask);
        if (grid.m_scrollbar != null) grid.m_scrollbar.gameObject.SetActive(false);

        var rect = grid.m_gridRoot;
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = Vector2.zero;
        return grid;
    }

    // Your inventory grid is scaled down when it is wider or taller than the left column
    // has room for.
    private static void FitPlayerGrid(Inventory inv)
    {
        var w = inv.GetWidth() * Space;
        var h = ExtraSlotsCompat.PlayerRows(inv) * Space;
        var avail = H - GridTop - SelH - 40f;
        // Only shrinks, never enlarges. 5 rows at 70 is 350 high, and with 250 available the scale
        // becomes 0.714.
        var scale = Mathf.Min(1f, avail / h, LeftW / w);
        var rect = (RectTransform)_playerGrid.transform;
        rect.localScale = new Vector3(scale, scale, 1f);
        rect.sizeDelta = new Vector2(w, h);
    }

    // With Extra Slots installed, the slots outside the regular rows are hidden here.
    private static void HideSlotRows(Inventory inv)
    {
        if (!ExtraSlotsCompat.Active) return;
        foreach (var el in _playerGrid.m_elements)
        {
            var extra = ExtraSlotsCompat.IsOutsideRegularRows(inv, el.Position);
            // SetActive is called only when the state must actually change.
            if (el.gameObject.activeSelf == extra) el.gameObject.SetActive(!extra);
        }
    }

    // ---------------------------------------------------------------- picking things up, by hand

    private static bool Shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    private static bool Ctrl => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    private static bool Alt => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

    private static void OnSelected(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var me = Player.m_localPlayer;
        if (me == null) return;
        var inv = grid.GetInventory();

        // Alt+click locks/unlocks one slot of your own inventory (same rule as the inventory grid).
        if (Alt && grid == _playerGrid) { Locks.Toggle(pos); return; }

        // Once something is held, the next click decides where it goes.
        if (_heldItem != null)
        {
            // With something held, any click, on an empty slot or with modifiers, is a drop
            // attempt.
            DropHeld(grid, pos);
            return;
        }

        if (item == null) return;

        // Ctrl+click: straight across, no holding.
        if (Ctrl)
        {
            QuickMove(inv, item);
            return;
        }

        // Equipped items stay where they are.
        if (inv == me.GetInventory() && me.IsItemEquiped(item)) { Plugin.Show("Unequip it first"); return; }

        _heldInv = inv;
        _heldItem = item;
        // Shift takes half, rounded up: 5 gives 3. A stack of 1 is taken whole.
        _heldAmount = Shift && item.m_stack > 1 ? Mathf.CeilToInt(item.m_stack / 2f) : item.m_stack;
    }

    private static void OnRightClick(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        // Right-click while carrying cancels the carry. The item never left its slot.
        if (_heldItem != null) { ClearHeld(); return; }
        if (item == null) return;
        // Right-clicking the kind already chosen clears the choice.
        _selected = _selected == item.m_shared.m_name ? null : item.m_shared.m_name;
    }

    private static void DropHeld(InventoryGrid grid, Vector2i pos)
    {
        var me = Player.m_localPlayer;
        var inv = grid.GetInventory();

        // The thing being carried must still be in the holding inventory.
        if (!_heldInv.ContainsItem(_heldItem)) { ClearHeld(); return; }
        // Quest items stay in the inventory they are in, and aren't swapped out of it either.
        if ((_heldItem.m_shared.m_questItem || inv.GetItemAt(pos.x, pos.y)?.m_shared.m_questItem == true) && inv != _heldInv) return;

        // Your own worn gear can't be replaced while equipped.
        var target = inv.GetItemAt(pos.x, pos.y);
        if (target != null && target != _heldItem && inv == me.GetInventory() && me.IsItemEquiped(target) && _heldInv != inv)
        {
            Plugin.Show("Unequip it first");
            return;
        }

        // If DropItem fails, the item stays held so another slot can be tried.
        if (grid.DropItem(_heldInv, _heldItem, _heldAmount, pos))
        {
            InventoryGui.instance.m_moveItemEffects.Create(me.transform.position, Quaternion.identity);
            ClearHeld();
        }
        // Otherwise (not enough room, drag refusal, ...) hold on to it and try another slot.
    }

    private static void ClearHeld()
    {
        _heldInv = null;
        _heldItem = null;
        _heldAmount = 0;
        // _follower is null until the first Build.
        if (_follower != null) _follower.gameObject.SetActive(false);
    }

    // ---------------------------------------------------------------- quick moving

    private static void QuickMove(Inventory from, ItemDrop.ItemData item)
    {
        var me = Player.m_localPlayer;
        var mine = me.GetInventory();
        // Quest items don't leave the inventory they are in.
        if (item.m_shared.m_questItem) return;

        var before = item.m_stack;
        if (from == mine)
        {
            if (me.IsItemEquiped(item)) { Plugin.Show("Unequip it first"); return; }
            // Into a chest that already holds this kind, otherwise into the first with room.
            var usable = Usable;
            // CanAddItem(item, 1) only asks for room for one, so the move may be partial.
            var target = usable.FirstOrDefault(c => c.Inv.ContainsItemByName(item.m_shared.m_name) && c.Inv.CanAddItem(item, 1))
                         ?? usable.FirstOrDefault(c => c.Inv.CanAddItem(item, 1));
            if (target == null) { Plugin.Show("No room in the open chests"); return; }
            target.Inv.MoveItemToThis(mine, item);
        }
        else
        {
            if (!mine.CanAddItem(item, 1)) { Plugin.Show("$inventory_full"); return; }
            mine.MoveItemToThis(from, item);
        }

        // The effect plays only if something moved, either the whole item or part of the stack.
        if (!from.ContainsItem(item) || item.m_stack != before)
            InventoryGui.instance.m_moveItemEffects.Create(me.transform.position, Quaternion.identity);
    }

    // Moves everything from a chest into your inventory that it has room for.
    private static void TakeAll(Card card)
    {
        if (!card.Claimed) return;
        var mine = Player.m_localPlayer.GetInventory();
        // The list is copied because each move removes the item from the chest's list.
        foreach (var item in new List<ItemDrop.ItemData>(card.Inv.GetAllItems()))
        {
            if (mine.CanAddItem(item, 1)) mine.MoveItemToThis(card.Inv, item);
        }
    }

    // Brings the chosen kind of item into this chest from the other open chests (and from
    // your inventory if ticked).
    private static void GatherInto(Card target)
    {
        if (!target.Claimed) return;
        if (target.Excluded) { Plugin.Show("This chest is skipped. Untick Skip to gather into it."); return; }
        if (_selected == null) { Plugin.Show("Right-click an item first to choose what to gather"); return; }

        // The target chest comes first, then the chests after it in the list.
        var order = Usable;
        var start = order.IndexOf(target);
        var rotated = new List<Card>();
        // This turns the list so the target comes first: [A, B, C, D] with target C becomes [C, D,
        // A, B]. The target is claimed and not skipped, so it is in Usable.
        for (var i = 0; i < order.Count; i++) rotated.Add(order[(start + i) % order.Count]);

        var name = _selected;
        var gathered = Gather(name, rotated, _includeMe.isOn, out var intoFirst, out var chestsUsed);
        var localizedName = Localization.instance.Localize(name);
        // This is counted after gathering. It is what still sits outside the target, in the other
        // chests and, if ticked, in your inventory.
        var leftElsewhere = TotalEverywhere(name, _includeMe.isOn) - target.Inv.CountItems(name);

        Plugin.Show(gathered == 0 && leftElsewhere == 0
            ? $"Nothing to gather: all {localizedName} already in place"
            : $"Gathered {gathered} {localizedName}" +
              (chestsUsed > 1 ? $"\n<size=70%>{intoFirst} into this chest, the rest into {chestsUsed - 1} more</size>" : "") +
              (leftElsewhere > 0 && chestsUsed <= 1 ? $"\n<size=70%>{leftElsewhere} left elsewhere</size>" : "") + LeftOut());
    }

    // What happened to the chests the window could not take (still opening, or in use by
    // someone else): said on every operation, so the window can't show only some of the
    // chests and not say so.
    private static string LeftOut()
    {
        // Waiting means neither granted nor denied yet.
        var waiting = _cards.Count(c => !c.Claimed && !c.Denied);
        var used = _cards.Count(c => c.Denied);
        if (waiting == 0 && used == 0) return "";
        var parts = new List<string>();
        if (waiting > 0) parts.Add($"{waiting} still opening");
        if (used > 0) parts.Add($"{used} in use by someone else");
        var left = waiting + used;
        return $"\n<size=70%><color=#ffa13c>{left} chest{(left == 1 ? " was" : "s were")} left out: {string.Join(", ", parts)}</color></size>";
    }

    // Fills the chests of `order` in turn with `name`, each taking what fits from the chests
    // after it (and from your inventory if includeMe). Returns how many moved in all;
    // intoFirst is what reached the first chest, chestsUsed counts the chests that gained
    // some (and the first one always).
    private static int Gather(string name, List<Card> order, bool includeMe, out int intoFirst, out int chestsUsed)
    {
        var me = Player.m_localPlayer;
        var mine = me.GetInventory();
        var sum = 0;
        intoFirst = 0;
        chestsUsed = 0;

        for (var pos = 0; pos < order.Count; pos++)
        {
            var dest = order[pos].Inv;
            var beforeHere = dest.CountItems(name);

            var sources = new List<Inventory>();
            if (includeMe) sources.Add(mine);
            // Sources are your inventory first, then the chests from the end back to just after
            // pos. For four chests at pos 0, that is mine, D, C, B.
            for (var i = order.Count - 1; i > pos; i--) sources.Add(order[i].Inv);

            foreach (var inv in sources)
            {
                // Copy, the inventory lists change while moving.
                foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (item.m_shared.m_name != name) continue;
                    // From your own inventory only what Quick stack may move too.
                    if (inv == mine && !QuickStack.CanMove(me, item)) continue;

                    // The chest is full for this kind: on to the next source.
                    if (!dest.CanAddItem(item, 1)) break;
                    MoveInto(dest, inv, item);
                }
            }

            dest.Changed(false, false);

            var gainedHere = dest.CountItems(name) - beforeHere;
            // The first chest always counts, even when it gained nothing, so chestsUsed is at
            // least 1 if any chests exist.
            if (gainedHere > 0 || pos == 0) chestsUsed++;
            if (pos == 0) intoFirst = gainedHere;
            sum += gainedHere;

            // Stops once no movable item of the kind remains in any source. Hotbar or locked items
            // in your inventory don't keep the loop going.
            if (!AnyLeft(name, sources, mine, includeMe, me)) break;
        }

        if (sum > 0) InventoryGui.instance.m_moveItemEffects.Create(me.transform.position, Quaternion.identity);
        return sum;
    }

    // Adds as much of the stack as dest can take: all of it when there is an empty slot,
    // otherwise what fits onto matching stacks. The rest stays in src.
    private static void MoveInto(Inventory dest, Inventory src, ItemDrop.ItemData item)
    {
        // With an empty slot, the whole stack is treated as fitting.
        var room = int.MaxValue;
        if (!dest.HaveEmptySlot())
        {
            room = 0;
            foreach (var other in dest.GetAllItems())
                if (other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality && other.m_worldLevel == item.m_worldLevel)
                    room += Mathf.Max(0, other.m_shared.m_maxStackSize - other.m_stack);
        }

        if (item.m_stack <= room)
        {
            if (dest.AddItem(item))
            {
                src.RemoveItem(item);
                return;
            }
            // If AddItem fails, the item stays in src and src is marked changed.
            src.Changed(false, false);
            return;
        }

        // A partial move: a copy with just the room's worth goes to dest, and the rest stays in
        // src with its stack reduced.
        var part = item.Clone();
        part.m_stack = room;
        dest.AddItem(part);
        item.m_stack -= room;
        src.Changed(false, false);
    }

    private static bool AnyLeft(string name, List<Inventory> sources, Inventory mine, bool includeMe, Player player)
    {
        foreach (var inv in sources)
            foreach (var item in inv.GetAllItems())
                if (item.m_shared.m_name == name && (inv != mine || QuickStack.CanMove(player, item))) return true;
        return false;
    }

    private static int TotalEverywhere(string name, bool includeMe)
    {
        var total = Usable.Sum(c => c.Inv.CountItems(name));
        if (includeMe) total += Player.m_localPlayer.GetInventory().CountItems(name);
        return total;
    }

    // ---------------------------------------------------------------- whole window buttons

    // Brings every item that is split over several chests into the chest that already has
    // the most of it, then sorts all chests the usual way. Chests marked Skip are left alone.
    private static void TidyUp()
    {
        var order = Usable;
        // With fewer than two chests there is nothing to bring together, so the chests are only
        // sorted.
        if (order.Count < 2) { SortAll(); return; }

        foreach (var card in order) Sorter.SortContainer(card.Chest, true);

        // Kinds are collected once, from the chests only. Your own inventory is never a source
        // here.
        var names = new HashSet<string>(order.SelectMany(c => c.Inv.GetAllItems().Select(i => i.m_shared.m_name)));
        var movedTotal = 0;
        var spread = new HashSet<string>();

        // A few passes: moving one kind down may free the second chest's slots for another.
        for (var pass = 0; pass < 10; pass++)
        {
            var thisPass = 0;
            foreach (var name in names)
            {
                // Holders are ordered by how much they hold, biggest first, and the chests without
                // the kind follow as overflow. If A has 30, C has 10 and B none, the order is A,
                // C, B, so A is filled from C.
                var holders = order.Where(c => c.Inv.CountItems(name) > 0).OrderByDescending(c => c.Inv.CountItems(name)).ToList();
                if (holders.Count < 2) continue;
                var arranged = holders.Concat(order.Where(c => !holders.Contains(c))).ToList();
                var moved = Gather(name, arranged, false, out _, out _);
                if (moved <= 0) continue;
                thisPass += moved;
                spread.Add(name);
            }
            movedTotal += thisPass;
            if (thisPass == 0) break;
        }

        foreach (var card in order) Sorter.SortContainer(card.Chest, true);
        Plugin.Show((movedTotal > 0
            ? $"Tidied up: {spread.Count} kind{(spread.Count == 1 ? "" : "s")} of items brought together, all chests sorted"
            : "All chests sorted (nothing was spread out)") + LeftOut());
    }

    private static void SortAll()
    {
        var usable = Usable;
        foreach (var card in usable) Sorter.SortContainer(card.Chest, true);
        Plugin.Show($"Sorted {usable.Count} chest{(usable.Count == 1 ? "" : "s")} by {Sorter.ModeLabel}" + LeftOut());
    }

    // Everything you are carrying that one of the open chests already has, put into it.
    private static void QuickStackHere()
    {
        var total = 0;
        foreach (var card in Usable) total += QuickStack.StackInto(card.Inv);
        Plugin.Show((total > 0 ? $"Quick stacked {total} item{(total == 1 ? "" : "s")}" : "Nothing of yours matches these chests") + LeftOut());
    }

    private static string _summaryBase = "";

    private static void UpdateSelectionInfo()
    {
        _summary.text = _summaryBase;

        if (_selected == null)
        {
            _selIcon.enabled = false;
            _selName.text = "No item chosen";
            _selInfo.text = "Right-click any item to see where it is and to gather it into one chest.";
            return;
        }

        var sample = FindSample(_selected);
        _selIcon.sprite = sample != null ? sample.GetIcon() : null;
        _selIcon.enabled = sample != null;
        _selName.text = Localization.instance.Localize(_selected);

        // Counts every granted chest, including Skip ones, unlike Gather and TotalEverywhere,
        // which use Usable.
        var chestTotal = Ready.Sum(c => c.Inv.CountItems(_selected));
        var chestCount = Ready.Count(c => c.Inv.CountItems(_selected) > 0);
        var mine = Player.m_localPlayer.GetInventory().CountItems(_selected);
        _selInfo.text = $"{chestTotal} in {chestCount} chest{(chestCount == 1 ? "" : "s")}, {mine} on you.\nClick <color=#ffa13c>Gather here</color> on a chest to bring them together.";
        // When the inventory is hidden, the selection panel is hidden too, so the counts go on the
        // summary line instead.
        if (!Plugin.StorageShowInventory.Value) _summary.text = $"{_summaryBase}    <color=#ffa13c>{_selName.text}</color>: {chestTotal} in {chestCount} chest{(chestCount == 1 ? "" : "s")}, {mine} on you";
    }

    /// <summary>
    /// Only used for the icon. Your inventory is searched before the chests, and null hides the
    /// icon.
    /// </summary>
    private static ItemDrop.ItemData FindSample(string name)
    {
        foreach (var item in Player.m_localPlayer.GetInventory().GetAllItems())
            if (item.m_shared.m_name == name) return item;
        foreach (var card in Ready)
            foreach (var item in card.Inv.GetAllItems())
                if (item.m_shared.m_name == name) return item;
        return null;
    }

    // ---------------------------------------------------------------- highlights

    private static void Highlight(InventoryGrid grid, Inventory inv)
    {
        var query = _search.text.Trim().ToLowerInvariant();
        var filtering = query.Length > 0;

        foreach (var el in grid.m_elements)
        {
            if (el == null) continue;
            var item = inv.GetItemAt(el.Position.x, el.Position.y);
            // A slot matches when its item is the chosen kind, or when its localized name contains
            // the search text. Both sides are lowercased.
            var match = item != null && (item.m_shared.m_name == _selected || (filtering && Localization.instance.Localize(item.m_shared.m_name).ToLowerInvariant().Contains(query)));

            // Everything else is faded so what you are looking for stands out.
            if (item != null && filtering && !match && item != _heldItem)
                el.m_icon.color = new Color(1f, 1f, 1f, 0.25f);

            var mark = el.transform.Find(HighlightName);
            if (mark == null)
            {
                // A mark is created only the first time a slot matches, then shown or hidden after
                // that.
                if (!match) continue;
                var go = UIKit.Fill(UIKit.Rect(el.transform, HighlightName));
                // The mark is the first child, so it draws behind the slot's icon.
                go.SetAsFirstSibling();
                var img = go.gameObject.AddComponent<Image>();
                img.color = new Color(1f, 0.631f, 0.235f, HighlightAlpha);
                img.raycastTarget = false;
                mark = go;
            }
            mark.gameObject.SetActive(match);
        }
    }

    // ---------------------------------------------------------------- blocking other windows

    [HarmonyPatch]
    private static class Patches
    {
        // Item tooltips in the window's grids show the item under the cursor.
        [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
        [HarmonyPrefix]
        private static void FillItemTooltip(UITooltip __instance)
        {
            if (!IsOpen) return;
            var element = __instance.GetComponentInParent<InventoryElement>();
            var owner = element != null ? element.GetComponentInParent<InventoryGrid>() : null;
            if (owner == null || owner.m_inventory == null) return;
            // Only the window's own grids are handled. Tooltips elsewhere are left as the game
            // sets them.
            if (owner != _playerGrid && !_cards.Any(c => c.Grid == owner)) return;

            var item = owner.m_inventory.GetItemAt(element.Position.x, element.Position.y);
            if (item == null) return;
            __instance.m_topic = item.m_shared.m_name;
            __instance.m_text = item.GetTooltip();
            __instance.m_anchor = owner.m_tooltipAnchor;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.IsVisible))]
        [HarmonyPostfix]
        private static void InventoryVisible(ref bool __result)
        {
            // While any of these windows blocks input, or for the frame after one closes, code
            // asking InventoryGui.IsVisible is told the inventory is open.
            if (BlocksInput || ScrollWindow.AnyBlocksInput) __result = true;
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
        [HarmonyPrefix]
        private static bool BlockScroll(ref float __result)
        {
            if (!BlocksInput && !ScrollWindow.AnyBlocksInput) return true;
            __result = 0f;
            return false;
        }

        // Keys and mouse buttons, by whatever input system the game build is on.
        [HarmonyPatch]
        private static class BlockKeys
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                var names = new HashSet<string>
                {
                    "GetButtonDown", "GetButtonUp", "GetButton",
                    "GetKey", "GetKeyDown", "GetKeyUp",
                    "GetMouseButton", "GetMouseButtonDown", "GetMouseButtonUp",
                };
                // Every static bool method of ZInput with one of these names is patched, including
                // all overloads.
                foreach (var m in AccessTools.GetDeclaredMethods(typeof(ZInput)))
                    if (names.Contains(m.Name) && m.IsStatic && m.ReturnType == typeof(bool)) yield return m;
            }

            private static bool Prefix(ref bool __result)
            {
                // Also blocks while another scroll window or a chest rename is taking input.
                if (!BlocksInput && !ScrollWindow.AnyBlocksInput && !ChestRename.BlocksInput) return true;
                __result = false;  // nothing was pressed as far as the game is concerned
                return false;
            }
        }
    }

}
