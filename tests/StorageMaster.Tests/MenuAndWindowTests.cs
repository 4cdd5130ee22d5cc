/*
 * Drives the inventory menu badges, the Info and Options windows, hotkey capture and naming, the
 * chest name box and input blocking. Each test builds a fresh world with Host.NewWorld, feeds it
 * newline-separated command scripts through Play, then checks Plugin config values, printed
 * output, the saved config text or on-screen rectangles. The Plugin config entries are static and
 * outlive a single world, so most tests restore them in a finally block. ResetMenus is the shared
 * restore for badge offsets, menu flags, the drag key and held modifiers.
 */
using System.Linq;
using BepInEx.Configuration;
using StorageMaster.Example;
using StorageMaster.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace StorageMaster.Tests
{
    public class MenuAndWindowTests
    {
        // Where a UI object is on the screen, in pixels from the bottom left.
        private static Rect OnScreen(Component c)
        {
            Vector3[] corners = new Vector3[4];
            ((RectTransform)c.transform).GetWorldCorners(corners);
            // GetWorldCorners fills the corners in the order bottom-left, top-left, top-right,
            // bottom-right, so corners[0] and corners[2] span the box; e.g. (100,50) and (140,80)
            // give a Rect at 100,50 sized 40 by 30.
            return new Rect(corners[0].x, corners[0].y, corners[2].x - corners[0].x, corners[2].y - corners[0].y);
        }

        private static Badge BadgeOf(World world, string name)
        {
            // Single throws unless exactly one object has the name, so this also checks that the
            // badge is not missing or duplicated.
            return world.Find(name).Single().GetComponent<Badge>();
        }

        private static void ResetMenus()
        {
            // The chained assignments set both menus open and all four offsets to 0, the state the
            // tests begin from.
            Plugin.InventoryMenuOpen.Value = Plugin.ChestMenuOpen.Value = true;
            Plugin.InventoryBadgeX.Value = Plugin.InventoryBadgeY.Value = Plugin.ChestBadgeX.Value = Plugin.ChestBadgeY.Value = 0;
            Plugin.DragKey.Value = Plugin.DragKeys.Ctrl;
            // Releasing both modifiers keeps a test that fails between a hold and its release from
            // leaving a key down for the tests after it.
            Engine.Release(KeyCode.LeftControl);
            Engine.Release(KeyCode.LeftShift);
        }

        [Fact]
        public void MenuButton_ClickOpensAndClosesTheMenu_DragKeyAndDragMoveIt_SavingTheOffset()
        {
            World world = Host.NewWorld();
            try
            {
                world.Play("tab");
                Badge badge = BadgeOf(world, "StorageMaster_Badge");
                // At its home spot the badge is centred over the weight display's parent (compared
                // to one decimal place) and sits above it.
                Rect weight = OnScreen(InventoryGui.instance.m_weight.transform.parent);
                Assert.Equal(weight.center.x, OnScreen(badge).center.x, 1);
                Assert.True(OnScreen(badge).yMin > weight.yMax);
                Assert.Contains("Ctrl + drag: move this button", badge.GetComponent<UITooltip>().m_text);

                // A plain click toggles InventoryMenuOpen and hides the menu, so no Sort button
                // remains.
                world.Play("click StorageMaster_Badge");
                Assert.False(Plugin.InventoryMenuOpen.Value);
                Assert.Empty(world.Find("Sort"));
                // A second click reopens the menu, but a drag without the drag key held leaves the
                // offset at 0.
                world.Play("click StorageMaster_Badge\ndrag StorageMaster_Badge 100 50");
                Assert.True(Plugin.InventoryMenuOpen.Value);
                Assert.Single(world.Find("Sort"));
                Assert.Equal(0, Plugin.InventoryBadgeX.Value);

                // With Ctrl held the same drag moves the badge by (100, 50), leaves the menu open,
                // and saves the offset under the config key InventoryButtonX.
                world.Play("hold LeftControl\ndrag StorageMaster_Badge 100 50\nrelease LeftControl");
                Assert.Equal((100, 50), (Plugin.InventoryBadgeX.Value, Plugin.InventoryBadgeY.Value));
                Assert.Contains("InventoryButtonX = 100", Host.ConfigText);
                Assert.True(Plugin.InventoryMenuOpen.Value);

                // The chest badge follows the same rules, sits above the container weight display
                // and keeps its own offsets, which may be negative.
                world.Play("chest A 2\nopen A\nwait 0.1\nclick StorageMaster_ChestBadge");
                Rect chestWeight = OnScreen(InventoryGui.instance.m_containerWeight.transform.parent);
                Assert.True(OnScreen(BadgeOf(world, "StorageMaster_ChestBadge")).yMin > chestWeight.yMax);
                Assert.False(Plugin.ChestMenuOpen.Value);
                Assert.Empty(world.Find("Sort chest"));
                world.Play("hold LeftControl\ndrag StorageMaster_ChestBadge -40 -30");
                Assert.Equal((-40, -30), (Plugin.ChestBadgeX.Value, Plugin.ChestBadgeY.Value));
            }
            finally
            {
                ResetMenus();
            }
        }

        [Fact]
        public void MenuButton_StopsAtTheScreenEdge_AndItsMenuOpensOnTheSideWithRoom_OnScreen()
        {
            World world = Host.NewWorld();
            try
            {
                world.Play("tab");
                Badge badge = BadgeOf(world, "StorageMaster_Badge");
                Rect home = OnScreen(badge);
                // At home there is room on the right, so the menu opens to the right of the badge.
                Assert.True(OnScreen(badge.Menu).xMin > home.xMax);

                // Dragging far past the corner clamps the badge to the right and bottom edges of
                // the 1920x1080 screen, and the saved offset is the clamped distance from home
                // rather than the 5000 dragged; with no room on the right the menu flips to the
                // left.
                world.Play("hold LeftControl\ndrag StorageMaster_Badge 5000 -5000\nrelease LeftControl");
                Rect b = OnScreen(badge), menu = OnScreen(badge.Menu);
                Assert.Equal((1920f, 0f), (b.xMax, b.yMin));
                Assert.Equal(((int)(1920 - home.xMax), (int)-home.yMin), (Plugin.InventoryBadgeX.Value, Plugin.InventoryBadgeY.Value));
                Assert.True(menu.xMax < b.xMin, "menu to the left where there is no room on the right");
                Assert.Equal(0f, menu.yMin);

                // A smaller screen: the saved offset is kept, the button moves onto it.
                Engine.ScreenSize = new Vector2(1280, 720);
                // Apply re-clamps the badge against the new 1280x720 size, and the stored X is
                // expected to read 1150 afterwards.
                badge.Apply();
                Assert.Equal((1280f, 0f), (OnScreen(badge).xMax, OnScreen(badge).yMin));
                Assert.Equal(1150, Plugin.InventoryBadgeX.Value);
                // The full size is restored before MoveTo so the next clamp is checked against
                // 1920x1080.
                Engine.ScreenSize = new Vector2(1920, 1080);

                // Clamped into the top-left corner, the menu again has room on the right and must
                // stay within the screen's height.
                badge.MoveTo(new Vector2(-5000, 5000));
                b = OnScreen(badge);
                menu = OnScreen(badge.Menu);
                Assert.Equal((0f, 1080f), (b.xMin, b.yMax));
                Assert.True(menu.xMin > b.xMax);
                Assert.True(menu.yMax <= 1080 && menu.yMin >= 0);
            }
            finally
            {
                // Engine.ScreenSize is shared, so it is put back even when an assertion above
                // fails.
                Engine.ScreenSize = new Vector2(1920, 1080);
                ResetMenus();
            }
        }

        [Fact]
        public void InfoWindow_FromTheMenuOrItsHotkey_ShowsEachHotkey_ClosesTheOthers_EscOrCloseClosesIt()
        {
            World world = Host.NewWorld();
            try
            {
                // While the Info window is open the inventory badge is gone.
                world.Play("tab\nclick Info");
                Assert.True(InfoWindow.IsOpen);
                Assert.Empty(world.Find("StorageMaster_Badge"));
                // The ui command prints the visible text; an unbound key shows as "not set", and
                // Options also names its menu button.
                string ui = world.Play("ui");
                Assert.Contains("Storage window: Shift + F1\n    Sort inventory: Shift + F4", ui);
                Assert.Contains("Info: not set", ui);
                Assert.Contains("Options: Shift + F6 or the Options button in the menu", ui);
                // Escape closes the Info window.
                world.Play("key Escape");
                Assert.False(InfoWindow.IsOpen);

                // Once bound, the Info key opens Info and closes an open Options window at the
                // same time.
                Plugin.InfoKey.Value = new KeyboardShortcut(KeyCode.I, KeyCode.LeftControl);
                world.Play("key LeftShift+F6\nkey LeftControl+I");
                Assert.True(InfoWindow.IsOpen);
                Assert.False(OptionsWindow.IsOpen);
                Assert.Contains("Info: Ctrl + I", world.Play("ui"));
                world.Play("click Close");
                Assert.False(InfoWindow.IsOpen);
                // The same key also closes the Storage window, and a second press toggles Info
                // shut.
                world.Play("key LeftShift+F1\nkey LeftControl+I");
                Assert.True(InfoWindow.IsOpen);
                Assert.False(StorageWindow.IsOpen);
                world.Play("key LeftControl+I");
                Assert.False(InfoWindow.IsOpen);
            }
            finally
            {
                // InfoKey is cleared and the window closed so that neither carries into other
                // tests.
                Plugin.InfoKey.Value = KeyboardShortcut.Empty;
                InfoWindow.Close();
            }
        }

        [Fact]
        public void Options_ClickAHotkeyAndPressKeys_RebindsIt_SavedWorkingAtOnce_WarningOfAKeyValheimUses()
        {
            World world = Host.NewWorld();
            try
            {
                // Option controls are named "key_<action>/<current key>"; clicking one starts
                // capture and shows a prompt on the window's last line.
                world.Play("give wood 5 3 2\ntab\nclick Options\nclick key_Sort inventory/Shift + F4");
                Assert.Contains("Press the new key for Sort inventory", OptionsWindowFooter(world));
                // The new shortcut is saved at once; the config writes the main key first, as "E +
                // LeftShift".
                Assert.Contains("» Sort inventory: Shift + E", world.Play("key LeftShift+E"));
                Assert.Contains("SortInventory = E + LeftShift", Host.ConfigText);
                string ui = world.Play("ui");
                // Shift+E is reported as also used by the game for Use, but the hiding binding is
                // not flagged.
                Assert.Contains("Valheim also uses this key for Use\n  button btn_: \"Shift + E\"", ui);
                Assert.DoesNotContain("Valheim also uses this key for hiding", ui);

                // After Options closes, the old Shift+F4 does nothing (empty output) and Shift+E
                // sorts straight away.
                Assert.Equal("", world.Play("key Escape\nkey LeftShift+F4"));
                Assert.Contains("» Inventory sorted by", world.Play("key LeftShift+E"));
            }
            finally
            {
                // SortKey is put back to Shift+F4, the default the other tests press.
                Plugin.SortKey.Value = new KeyboardShortcut(KeyCode.F4, KeyCode.LeftShift);
            }
        }

        private static string OptionsWindowFooter(World world)
        {
            // The dump ends with a newline, so Split leaves trailing empty strings; Last with
            // Length > 0 skips them to reach the footer.
            return world.Play("ui").Split('\n').Last(l => l.Length > 0);
        }

        [Fact]
        public void KeyCapture_EscCancels_BackspaceClears_ATakenShortcutMovesOver_BareClicksAreRefused()
        {
            World world = Host.NewWorld();
            try
            {
                // "—" is how an unbound key is shown, so the Info control is named key_Info/—.
                world.Play("key LeftShift+F6\nclick key_Info/—");
                // A bare mouse button is refused and capture stays active, while Alt plus left
                // click is accepted.
                Assert.Contains("» Left and right click need Ctrl, Alt or Shift held as well", world.Play("key Mouse1"));
                Assert.True(KeyCapture.Active);
                Assert.Contains("» Info: Alt + Left click", world.Play("key LeftAlt+Mouse0"));

                // Escape during capture cancels only the capture: Options stays open and the
                // Storage key is unchanged.
                world.Play("click key_Storage window/Shift + F1\nkey Escape");
                Assert.False(KeyCapture.Active);
                Assert.True(OptionsWindow.IsOpen);
                Assert.Equal("Shift + F1", KeyNames.Format(Plugin.StorageKey.Value));

                // Taking a shortcut already bound to another action moves it: the old action
                // becomes Empty and is saved as "Not set".
                string moved = world.Play("click key_Quick stack/Shift + F3\nkey LeftShift+F1");
                Assert.Contains("» Quick stack: Shift + F1\n  (removed from Storage window)", moved);
                Assert.Equal(KeyboardShortcut.Empty, Plugin.StorageKey.Value);
                Assert.Contains("Storage = Not set", Host.ConfigText);

                // Backspace during capture clears the binding.
                Assert.Contains("» Quick stack: no key", world.Play("click key_Quick stack/Shift + F1\nkey Backspace"));
                Assert.Equal(KeyboardShortcut.Empty, Plugin.QuickStackKey.Value);

                // Closing the window mid-capture ends the capture without changing the key.
                world.Play("click key_Options/Shift + F6\nclick Close");
                Assert.False(KeyCapture.Active);
                Assert.Equal("Shift + F6", KeyNames.Format(Plugin.OptionsKey.Value));
            }
            finally
            {
                // Capture is cancelled first so an active capture cannot swallow the key presses
                // of later tests.
                KeyCapture.Cancel();
                Plugin.InfoKey.Value = KeyboardShortcut.Empty;
                Plugin.StorageKey.Value = new KeyboardShortcut(KeyCode.F1, KeyCode.LeftShift);
                Plugin.QuickStackKey.Value = new KeyboardShortcut(KeyCode.F3, KeyCode.LeftShift);
            }
        }

        [Fact]
        public void KeyNames_NameKeysAsPlayersKnowThem_AndFindWhatValheimUsesAShortcutFor()
        {
            Host.NewWorld();
            // Left and right modifiers share one name, keypad keys read "Num", and Ctrl is named
            // before Shift.
            Assert.Equal("Ctrl + Shift + Num 5", KeyNames.Format(new KeyboardShortcut(KeyCode.Keypad5, KeyCode.LeftControl, KeyCode.RightShift)));
            Assert.Equal("Alt + 1", KeyNames.Format(new KeyboardShortcut(KeyCode.Alpha1, KeyCode.RightAlt)));
            Assert.Equal("—", KeyNames.Format(KeyboardShortcut.Empty));
            Assert.Equal(new[] { "Left click", "Enter", "Page Up", "Up", "`", "F7" },
                new[] { KeyCode.Mouse0, KeyCode.Return, KeyCode.PageUp, KeyCode.UpArrow, KeyCode.BackQuote, KeyCode.F7 }.Select(KeyNames.Name));
            // Same ignores the order of modifiers but not their number.
            Assert.True(KeyNames.Same(new KeyboardShortcut(KeyCode.F4, KeyCode.LeftShift, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.F4, KeyCode.LeftAlt, KeyCode.LeftShift)));
            Assert.False(KeyNames.Same(new KeyboardShortcut(KeyCode.F4, KeyCode.LeftShift, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.F4, KeyCode.LeftShift)));

            string Conflict(KeyCode key, params KeyCode[] mods) => KeyNames.ValheimConflict(new KeyboardShortcut(key, mods));
            // ValheimConflict returns the name of the game function that uses a shortcut, or null;
            // Shift+F1 is free while Ctrl+F1 and Shift+F2 are not.
            Assert.Null(Conflict(KeyCode.F1, KeyCode.LeftShift));
            Assert.Equal("freeing the mouse", Conflict(KeyCode.F1, KeyCode.RightControl));
            Assert.Equal("network stats", Conflict(KeyCode.F2, KeyCode.LeftShift));
            Assert.Equal("the menu", Conflict(KeyCode.Escape));
            Assert.Equal("Use", Conflict(KeyCode.E, KeyCode.LeftAlt));
            Assert.Equal("Hotbar slot 3", Conflict(KeyCode.Alpha3));
            Assert.Equal("jump", Conflict(KeyCode.Space));
            Assert.Null(Conflict(KeyCode.K));
            Assert.Null(KeyNames.ValheimConflict(KeyboardShortcut.Empty));

            // The game's current bindings count (Use moved from E to K); its system buttons don't.
            ZInput.instance.m_buttons["Pause"] = new ZInput.ButtonDef
            {
                Name = "Pause", Source = ZInput.ButtonSource.System,
                ButtonAction = new ZInput.InputAction { bindings = new[] { new ZInput.InputBinding { effectivePath = ZInput.KeyCodeToPath(KeyCode.P, false) } } },
            };
            // A binding whose button has System as its source does not count as a conflict.
            Assert.Null(Conflict(KeyCode.P));
            // Conflicts follow the binding's current effectivePath, so after Use moves to K, K
            // conflicts and E is free.
            ZInput.instance.m_buttons["Use"].ButtonAction.bindings[0].effectivePath = ZInput.KeyCodeToPath(KeyCode.K, false);
            Assert.Equal("Use", Conflict(KeyCode.K));
            Assert.Null(Conflict(KeyCode.E));
        }

        [Fact]
        public void Options_TickBoxesNumbersDragKeyAndButtonPositions_ChangeTheConfigAndWhatTheyGovern()
        {
            World world = Host.NewWorld();
            try
            {
                world.Play("tab");
                Badge badge = BadgeOf(world, "StorageMaster_Badge");
                // Settings controls are named "set_<label>/<control>"; each check_ click flips its
                // box.
                world.Play("click Options\nclick set_Auto-sort on pickup/check_\nclick set_Quick stack skips the hotbar/check_");
                Assert.True(Plugin.AutoSort.Value);
                Assert.False(Plugin.QuickStackSkipsHotbar.Value);

                // Ten rounds press minus on Quick stack range and plus on Most chests; a plus adds
                // 4 (24 to 28 in the Storage settings test), so the 60 asserted shows where Most
                // chests stops.
                world.Play(string.Concat(Enumerable.Repeat("click set_Quick stack range/-\nclick set_Most chests in Storage/+\n", 10)));
                Assert.Equal(5f, Plugin.QuickStackRange.Value);
                Assert.Equal(60, Plugin.StorageMaxChests.Value);
                world.Play("click set_Storage window range/+");
                Assert.Equal(20f, Plugin.StorageRange.Value);
                string ui = world.Play("ui");
                Assert.Contains("text: 5 m", ui);
                Assert.Contains("text: 60\n", ui);

                // Clicking the drag-key control changes it from Ctrl to Shift, and typing 30 sets
                // InventoryBadgeX and moves the badge at once to Home plus the offset.
                world.Play("click set_Drag key/Ctrl\ntype input 30");
                Assert.Equal(Plugin.DragKeys.Shift, Plugin.DragKey.Value);
                Assert.Equal(30, Plugin.InventoryBadgeX.Value);
                Assert.Equal(badge.Home.x + 30, badge.Rect.anchoredPosition.x);

                // After reopening the inventory, the menu shows the new Auto-sort state and the
                // tooltip names the new drag key.
                world.Play("key Escape\ntab");
                Assert.Single(world.Find("Auto-sort: On"));
                Assert.Contains("Shift + drag", badge.GetComponent<UITooltip>().m_text);
                // Ctrl no longer drags the badge; Shift now does.
                world.Play("hold LeftControl\ndrag StorageMaster_Badge 0 20\nrelease LeftControl");
                Assert.Equal(0, Plugin.InventoryBadgeY.Value);
                world.Play("hold LeftShift\ndrag StorageMaster_Badge 0 20\nrelease LeftShift");
                Assert.Equal(20, Plugin.InventoryBadgeY.Value);

                // Reset zeroes both offsets and returns the badge to Home.
                world.Play("click Options\nclick set_Inventory menu button/Reset");
                Assert.Equal((0, 0), (Plugin.InventoryBadgeX.Value, Plugin.InventoryBadgeY.Value));
                Assert.Equal(badge.Home, badge.Rect.anchoredPosition);
            }
            finally
            {
                // Every setting changed above is put back to the value the other tests expect.
                Plugin.AutoSort.Value = false;
                Plugin.QuickStackSkipsHotbar.Value = true;
                Plugin.QuickStackRange.Value = 10f;
                Plugin.StorageRange.Value = 15f;
                Plugin.StorageMaxChests.Value = 24;
                OptionsWindow.Close();
                ResetMenus();
            }
        }

        [Fact]
        public void ChestNameBox_TheOwnerNamesTheChest_UpTo32Characters_XTakesItOff_OthersOnlySeeIt()
        {
            World world = Host.NewWorld();
            Container chest = world.AddChest("A", 2);
            // Forty characters are typed but only 32 are kept; hovering shows the label above the
            // chest's own name, and the game's container name text is switched off.
            world.Play("open A\nwait 0.1\ntype StorageMaster_ChestName " + new string('n', 40));
            Assert.StartsWith(new string('n', 32) + "\nWood chest", world.Play("hover A"));
            Assert.False(InventoryGui.instance.m_containerName.enabled);

            // The reset button leaves an empty label and the chest hovers under its plain name
            // again.
            world.Play("click StorageMaster_ResetName");
            Assert.Equal("", ChestAccess.GetLabel(chest));
            world.Play("type StorageMaster_ChestName Stash");
            Assert.StartsWith("Stash\nWood chest", world.Play("hover A"));

            TMP_InputField box = world.Find("StorageMaster_ChestName").Single().GetComponent<TMP_InputField>();
            // Once another player owns the chest, the next frame makes the box read-only, still
            // showing the label, with its reset button hidden.
            chest.m_nview.GetZDO().SetOwner(World.OtherPlayer);
            world.Frame();
            Assert.False(box.interactable);
            Assert.Equal("Stash", box.text);
            Assert.False(box.transform.Find("StorageMaster_ResetName").gameObject.activeSelf);
        }

        [Fact]
        public void WhileAWindowIsOpenOrAChestNameIsTyped_TheGameReadsNoInput_AndSortAndQuickStackKeysDoNothing()
        {
            World world = Host.NewWorld();
            try
            {
                // Shift+F6 opens Options while E is held; the game must see neither E, Use nor the
                // scroll wheel, and InventoryGui.IsVisible reports true.
                world.Play("give wood 5 3 2\nchest A 2\nput A wood 5\nkey LeftShift+F6\nhold E");
                ZInput.s_mouseScrollWheel = 1f;
                Assert.False(ZInput.GetKey(KeyCode.E) || ZInput.GetButton("Use"));
                Assert.Equal(0f, ZInput.GetMouseScrollWheel());
                Assert.True(InventoryGui.IsVisible());
                // Tab, sort and quick stack keys print nothing while the window is open.
                Assert.Equal("", world.Play("tab\nkey LeftShift+F4\nkey LeftShift+F3"));

                // After Escape and a short wait, held keys and scrolling reach the game again.
                world.Play("key Escape\nwait 0.02");
                Assert.True(ZInput.GetKey(KeyCode.E) && ZInput.GetButton("Use"));
                Assert.Equal(1f, ZInput.GetMouseScrollWheel());
                Assert.False(InventoryGui.IsVisible());

                world.Play("open A\nwait 0.1");
                GameObject box = world.Find("StorageMaster_ChestName").Single();
                // Focusing the chest name box blocks input the same way; the wood given at (3,2)
                // is still there, so neither sort nor quick stack ran.
                box.GetComponent<TMP_InputField>().OnPointerClick(new PointerEventData(EventSystem.current));
                Assert.False(ZInput.GetKey(KeyCode.E));
                Assert.Equal("", world.Play("tab\nkey LeftShift+F4\nkey LeftShift+F3"));
                Assert.True(InventoryGui.IsVisible());
                Assert.NotNull(world.Inventory.GetItemAt(3, 2));
            }
            finally
            {
                // E and the scroll value are shared input state and are reset here.
                Engine.Release(KeyCode.E);
                ZInput.s_mouseScrollWheel = 0f;
            }
        }
    }
}
