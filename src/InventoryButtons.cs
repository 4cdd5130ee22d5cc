using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace StorageMaster
{
    // The inventory and chest menu buttons: a menu of buttons for the backpack, and a smaller one for
    // the open chest, each with a badge hung off the panel's weight box.
    public static class InventoryButtons
    {
        private const float Pad = 8f;
        private const float ButtonW = 160f;
        private const float ButtonH = 36f;
        private const float Gap = 4f;

        // Inventory menu.
        private static UI.Badge _badge;
        private static Button _sort, _mode, _quickStack, _autoSort, _storage, _info, _options;

        // Chest menu.
        private static Button _sortChest, _chestMode;
        private static UI.Badge _chestBadge;

        public static void Ensure()
        {
            InventoryGui gui = InventoryGui.instance;
            // Nothing to hang the menus off until the inventory UI and its player panel exist.
            if (gui == null || gui.m_player == null) return;

            // The menus and badges are created once and reused afterwards; while the inventory is
            // visible the badges are re-applied.
            if (_badge != null)
            {
                // The badges are re-applied only while the inventory shows, so a hidden panel is
                // left alone.
                if (InventoryGui.IsVisible())
                {
                    _badge.Apply();
                    if (_chestBadge != null && _chestBadge.gameObject.activeInHierarchy)
                        _chestBadge.Apply();
                }
                return;
            }
            // Nothing is built yet, so _badge stays null and the next call tries again.
            if (!UI.UIKit.Init() || gui.m_weight == null) return;

            // The backpack side hangs off m_weight's box.
            RectTransform menu = Menu("StorageMaster_Menu", 7);
            // The last argument is the button's row; rows 0 to 6 must fit the 7 rows passed to
            // Menu.
            _sort       = Make(menu, "Sort", () => Sorter.SortPlayer(false), 0,
                "Sorts everything below the hotbar and merges partial stacks.\nAlt + click a slot to lock it, so Sort leaves it alone.");
            _mode       = Make(menu, "", Sorter.CycleMode, 1, "Click to change what Sort orders by.");
            _quickStack = Make(menu, "Quick stack", QuickStack.Run, 2,
                "Puts your items into nearby chests that already hold the same kind of item.\nThe hotbar, equipped items and locked slots stay with you.");
            _autoSort   = Make(menu, "", Plugin.ToggleAutoSort, 3, "Sort automatically every time you pick something up.");
            _storage    = Make(menu, "Storage", StorageMaster.UI.StorageWindow.Open, 4, "Opens every chest nearby in one window, to move, find, gather and tidy up items.");
            _info       = Make(menu, "Info", StorageMaster.UI.InfoWindow.Open, 5, "How Storage Master works, and its hotkeys.");
            _options    = Make(menu, "Options", StorageMaster.UI.OptionsWindow.Open, 6, "Hotkeys, settings, and the menu buttons' drag key and positions (Reset puts a menu button back).");

            _badge = UI.Badge.Create(gui.m_player, BoxOf(gui.m_player, gui.m_weight), "StorageMaster_Badge",
                menu, Plugin.InventoryMenuOpen, Plugin.InventoryBadgeX, Plugin.InventoryBadgeY,
                gui.m_armor != null ? BoxOf(gui.m_player, gui.m_armor) : null);

            // The chest side: only when the game has a chest window with a weight text.
            if (gui.m_container != null && gui.m_containerWeight != null)
            {
                RectTransform chestMenu = Menu("StorageMaster_ChestMenu", 2);
                // gui.m_currentContainer is read at click time, so the button always sorts
                // whichever chest is open.
                _sortChest = Make(chestMenu, "Sort chest", () => Sorter.SortContainer(gui.m_currentContainer, false), 0,
                    "Sorts this chest (merging partial stacks) using the same order as your inventory.");
                _chestMode = Make(chestMenu, "", Sorter.CycleMode, 1, "Click to change what Sort and Sort chest order by.");
                _chestBadge = UI.Badge.Create(gui.m_container, BoxOf(gui.m_container, gui.m_containerWeight), "StorageMaster_ChestBadge",
                    chestMenu, Plugin.ChestMenuOpen, Plugin.ChestBadgeX, Plugin.ChestBadgeY);
            }

            // The mode and auto-sort buttons are made with empty labels; Refresh gives them their
            // text.
            Refresh();
        }

        // The box holding a text: the panel's direct child it sits under, else the text's own parent.
        private static RectTransform BoxOf(RectTransform panel, TMPro.TMP_Text text)
        {
            Transform box = text.transform;
            while (box.parent != null && box.parent != panel) box = box.parent;
            return (RectTransform)(box.parent == panel ? box : text.transform.parent);
        }

        public static void ApplyBadges()
        {
            if (_badge != null) _badge.Apply();
            if (_chestBadge != null) _chestBadge.Apply();
        }

        public static void Refresh()
        {
            SetLabel(_mode, "By: " + Sorter.ModeLabel);
            SetLabel(_autoSort, Plugin.AutoSort.Value ? "Auto-sort: <color=#8fd16a>On</color>" : "Auto-sort: Off");
            SetLabel(_chestMode, "By: " + Sorter.ModeLabel);
        }

        private static void SetLabel(Button button, string text)
        {
            if (button != null) UI.UIKit.SetLabel(button, text);
        }

        // A dark panel sized to hold the given number of buttons.
        private static RectTransform Menu(string name, int buttons)
        {
            RectTransform menu = UI.UIKit.DarkPanel(UI.UIKit.CanvasRoot, name).rectTransform;
            // For 7 buttons: 160 + 2*8 = 176 wide, and 7*36 + 6*4 + 2*8 = 292 high; for 2 buttons,
            // 92 high.
            menu.sizeDelta = new Vector2(ButtonW + 2 * Pad, buttons * ButtonH + (buttons - 1) * Gap + 2 * Pad);
            return menu;
        }

        private static Button Make(RectTransform menu, string label, UnityEngine.Events.UnityAction onClick, int index, string tooltip)
        {
            Button button = UI.UIKit.Button(menu, label, onClick, ButtonW, ButtonH);
            var r = (RectTransform)button.transform;
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            // Rows go down from the top-left corner: row 2 sits at y = -8 - 2*(36 + 4) = -88.
            r.anchoredPosition = new Vector2(Pad, -Pad - index * (ButtonH + Gap));

            UI.UIKit.Tooltip(button.gameObject, tooltip);
            return button;
        }

        // Auto-sort after the local player picks something up.
        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPatch(typeof(Humanoid), "Pickup")]
            [HarmonyPostfix]
            private static void Pickup(Humanoid __instance, bool __result)
            {
                // A false result means nothing was picked up, so there is nothing to sort.
                if (!__result || !Plugin.AutoSort.Value) return;
                // Every Humanoid goes through Pickup; only the local player's pickups sort.
                if (__instance != Player.m_localPlayer) return;
                Sorter.SortPlayer(silent: true);
            }
        }
    }
}
