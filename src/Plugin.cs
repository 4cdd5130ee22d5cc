/*
 * Entry point of the mod: on load it binds every setting and hotkey to the BepInEx config, fills
 * Hotkeys with display text, and applies all Harmony patches in the assembly. Each frame while a
 * local player exists, Update keeps the inventory buttons, the quick-stack report and the windows
 * running, then polls the hotkeys. The window toggles are read first. The sort, quick-stack and
 * auto-sort keys are skipped while the Storage window or any scroll window is open. Show is the
 * shared way the mod puts a message in the middle of the screen.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using StorageMaster.UI;
using UnityEngine;

namespace StorageMaster
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so OnDestroy's UnpatchSelf removes the patches made under
        /// this id.
        /// </summary>
        public const string Guid = "jalranex.valheim.storagemaster";
        public const string Name = "Storage Master";
        public const string Version = "1.2.0";

        /// <summary>
        /// Static so every class of the mod can read the current settings; they stay null until
        /// Awake has bound them.
        /// </summary>
        public static ConfigEntry<Sorter.Mode> SortMode;
        public static ConfigEntry<bool> AutoSort;

        public static ConfigEntry<float> QuickStackRange;
        public static ConfigEntry<bool> QuickStackSkipsHotbar;
        public static ConfigEntry<float> StorageRange;
        public static ConfigEntry<int> StorageMaxChests;
        public static ConfigEntry<bool> StorageShowInventory;

        public enum DragKeys { Ctrl, Shift, Alt }

        public static ConfigEntry<DragKeys> DragKey;
        public static ConfigEntry<bool> InventoryMenuOpen;
        public static ConfigEntry<int> InventoryBadgeX;
        public static ConfigEntry<int> InventoryBadgeY;
        public static ConfigEntry<bool> ChestMenuOpen;
        public static ConfigEntry<int> ChestBadgeX;
        public static ConfigEntry<int> ChestBadgeY;

        public static ConfigEntry<KeyboardShortcut> StorageKey;
        public static ConfigEntry<KeyboardShortcut> SortKey;
        public static ConfigEntry<KeyboardShortcut> QuickStackKey;
        public static ConfigEntry<KeyboardShortcut> AutoSortKey;
        public static ConfigEntry<KeyboardShortcut> InfoKey;
        public static ConfigEntry<KeyboardShortcut> OptionsKey;

        /// <summary>
        /// Filled in Awake in the order the hotkeys are added, pairing each shortcut entry with a
        /// short label and a description for display.
        /// </summary>
        public static readonly System.Collections.Generic.List<(ConfigEntry<KeyboardShortcut> Key, string Name, string What)> Hotkeys =
            new System.Collections.Generic.List<(ConfigEntry<KeyboardShortcut>, string, string)>();

        private Harmony _harmony;

        private void Awake()
        {
            SortMode = Config.Bind("Sorting", "SortMode", Sorter.Mode.NameAsc, "What Sort orders by.");
            AutoSort = Config.Bind("Sorting", "AutoSort", false, "Sort the inventory every time you pick something up.");
            // Changing the sort mode or auto-sort from the config refreshes the inventory buttons
            // so what they show matches the new value.
            SortMode.SettingChanged += (_, __) => InventoryButtons.Refresh();
            AutoSort.SettingChanged += (_, __) => InventoryButtons.Refresh();

            QuickStackRange = Config.Bind("QuickStack", "Range", 10f, "Meters around you in which chests are used by quick stack.");
            QuickStackSkipsHotbar = Config.Bind("QuickStack", "SkipHotbar", true, "Quick stack leaves the hotbar row alone.");
            StorageRange = Config.Bind("Storage", "Range", 15f, "Meters around you in which chests are opened by the Storage window.");
            StorageMaxChests = Config.Bind("Storage", "MaxChests", 24, "Most chests the Storage window opens at once (nearest first).");
            StorageShowInventory = Config.Bind("Storage", "ShowInventory", true, "Show your inventory in the Storage window. Off gives the chests the whole window.");

            DragKey = Config.Bind("Menus", "DragKey", DragKeys.Ctrl,
                "Hold this key and drag a menu button (the box with three bars) to move it.");
            InventoryMenuOpen = Config.Bind("Menus", "InventoryMenuOpen", true, "Whether the menu next to your inventory is open.");
            InventoryBadgeX = Config.Bind("Menus", "InventoryButtonX", 0,
                "How far the inventory's menu button was moved to the right of its usual place (negative: to the left).");
            InventoryBadgeY = Config.Bind("Menus", "InventoryButtonY", 0,
                "How far the inventory's menu button was moved up from its usual place (negative: down).");
            ChestMenuOpen = Config.Bind("Menus", "ChestMenuOpen", true, "Whether the menu next to an open chest is open.");
            ChestBadgeX = Config.Bind("Menus", "ChestButtonX", 0,
                "How far the chest's menu button was moved to the right of its usual place (negative: to the left).");
            ChestBadgeY = Config.Bind("Menus", "ChestButtonY", 0,
                "How far the chest's menu button was moved up from its usual place (negative: down).");

            StorageKey = Config.Bind("Hotkeys", "Storage", new KeyboardShortcut(KeyCode.F1, KeyCode.LeftShift),
                "Open all nearby chests in one window.");
            SortKey = Config.Bind("Hotkeys", "SortInventory", new KeyboardShortcut(KeyCode.F4, KeyCode.LeftShift),
                "Sort your inventory (not the hotbar).");
            QuickStackKey = Config.Bind("Hotkeys", "QuickStack", new KeyboardShortcut(KeyCode.F3, KeyCode.LeftShift),
                "Put items into nearby chests that already hold the same kind of item.");
            AutoSortKey = Config.Bind("Hotkeys", "ToggleAutoSort", KeyboardShortcut.Empty, "Switch auto-sort on pickup on or off.");
            InfoKey = Config.Bind("Hotkeys", "Info", KeyboardShortcut.Empty, "Open the Storage Master info window.");
            OptionsKey = Config.Bind("Hotkeys", "Options", new KeyboardShortcut(KeyCode.F6, KeyCode.LeftShift),
                "Open the Storage Master options (where a menu button moved out of reach can be reset).");

            Hotkeys.Add((StorageKey, "Storage window", "Open all nearby chests in one window."));
            Hotkeys.Add((SortKey, "Sort inventory", "Sort everything below the hotbar."));
            Hotkeys.Add((QuickStackKey, "Quick stack", "Put items into nearby chests that already hold the same kind."));
            Hotkeys.Add((AutoSortKey, "Auto-sort on/off", "Switch sorting on pickup on or off."));
            Hotkeys.Add((InfoKey, "Info", "Open the help window."));
            Hotkeys.Add((OptionsKey, "Options", "Open this window."));

            // Patching comes after all binding, because the patched code reads settings such as
            // QuickStackSkipsHotbar.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
        }

        /// <summary>
        /// The null check covers the case where Awake never got as far as creating the Harmony
        /// instance.
        /// </summary>
        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        private void Update()
        {
            // Nothing runs until a local player exists; the per-frame work below depends on it.
            if (Player.m_localPlayer == null)
            {
                return;
            }

            // Read before the window updates and checked again after them, so a frame in which key
            // capture starts or ends is not also taken as a hotkey press.
            bool rebinding = KeyCapture.Active;

            // These run every frame, even while the player is typing, so the buttons stay in
            // place, a pending quick-stack report still appears and open windows keep updating.
            InventoryButtons.Ensure();
            QuickStack.Update();
            StorageWindow.Update();
            InfoWindow.Update();
            OptionsWindow.Update();

            if (IsTyping() || rebinding || KeyCapture.Active)
            {
                return;
            }

            // The three window toggles still work while the Storage window or a scroll window is
            // open; only the keys after the next early return are blocked then.
            if (InfoKey.Value.IsDown())
            {
                InfoWindow.Toggle();
            }

            if (OptionsKey.Value.IsDown())
            {
                OptionsWindow.Toggle();
            }

            if (StorageKey.Value.IsDown())
            {
                StorageWindow.Toggle();
            }

            // While either kind of window is open, sorting, quick stacking and toggling auto-sort
            // by key are refused by returning here.
            if (StorageWindow.IsOpen || ScrollWindow.AnyOpen)
            {
                return;
            }

            if (SortKey.Value.IsDown())
            {
                Sorter.SortPlayer(silent: false);
            }

            if (QuickStackKey.Value.IsDown())
            {
                QuickStack.Run();
            }

            if (AutoSortKey.Value.IsDown())
            {
                ToggleAutoSort();
            }
        }

        /// <summary>
        /// Flips the setting, announces the new state in the centre of the screen and refreshes the
        /// buttons so they show it.
        /// </summary>
        public static void ToggleAutoSort()
        {
            AutoSort.Value = !AutoSort.Value;
            Show("Auto-sort on pickup: " + (AutoSort.Value ? "<color=#8fd16a>ON</color>" : "<color=#ff7a6a>OFF</color>"));
            InventoryButtons.Refresh();

            // Turning it on sorts at once, silently, so the inventory is already in order before
            // the next pickup.
            if (AutoSort.Value)
            {
                Sorter.SortPlayer(silent: true);
            }
        }

        /// <summary>
        /// True while a mod text field, the chat, the console, a text input dialog or the game menu
        /// is focused or shown, so typed keys never trigger hotkeys.
        /// </summary>
        private static bool IsTyping()
        {
            return UIKit.TextFieldFocused()
                || (Chat.instance != null && Chat.instance.HasFocus())
                || Console.IsVisible()
                || TextInput.IsVisible()
                || Menu.IsVisible();
        }

        /// <summary>
        /// Does nothing when the message HUD does not exist.
        /// </summary>
        public static void Show(string text)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text);
        }
    }
}
