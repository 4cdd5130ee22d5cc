/*
 * Drives the plugin's sort, quick stack, lock and chest-naming tools through a scripted world, and
 * checks grid rows, chest contents, printed messages and config values. Each test takes a fresh
 * world from Host, plays text commands, and reads the results through Row. In these tests row 0 is
 * the hotbar and rows from 4 down are extra slots, both left alone by the sort. Tests that change
 * a static plugin setting restore it in a finally block, because that setting outlives the world.
 */
using System.Linq;
using BepInEx.Configuration;
using StorageMaster.Example;
using UnityEngine;
using Xunit;

namespace StorageMaster.Tests
{
    public class InventoryJobTests
    {
        /// <summary>
        /// The player's custom data keeps the locked slots under this key as "x,y" pairs joined by
        /// ';'.
        /// </summary>
        private const string LocksKey = "InventoryTools.Locks";

        // A row of the inventory as "item amount" cells ("." for empty), empty cells at the end left off.
        private static string Row(Inventory inventory, int y)
        {
            // For example, cells null, stone 5, null, null join to ". stone5 . .", and trimming
            // leaves ". stone5". An empty row gives "".
            return string.Join(" ", Enumerable.Range(0, inventory.GetWidth()).Select(x => inventory.GetItemAt(x, y))
                .Select(i => i == null ? "." : World.Short(i) + (i.m_shared.m_maxStackSize > 1 ? i.m_stack.ToString() : "")))
                .TrimEnd('.', ' ');
        }

        [Fact]
        public void Sort_ByKeyAndMenu_MergesAndOrdersBelowTheHotbar_LeavingTheHotbarAndLockedSlots()
        {
            World world = Host.NewWorld();
            // The Alt-click locks (1,1). The sort then fills below the hotbar around it: stone
            // goes to (0,1), the locked wood5 stays put, and 30 + 15 = 45 wood merge at (2,1).
            string output = world.Play("give wood 10 0 0\ngive wood 30 6 2\ngive stone 10 7 3\ngive wood 15 2 1\ngive wood 5 1 1\n"
                + "tab\nhold LeftAlt\nslot inventory 1 1\nrelease LeftAlt\nkey LeftShift+F4\nclick Sort");

            // The second sort, from the menu button, has nothing left to merge, so only its
            // heading line is printed.
            Assert.Contains("» Inventory sorted by Name A-Z\n  1 stack merged\n» Inventory sorted by Name A-Z\n", output);
            Assert.Equal("wood10", Row(world.Inventory, 0));
            Assert.Equal("stone10 wood5 wood45", Row(world.Inventory, 1));
            Assert.Equal("", Row(world.Inventory, 2) + Row(world.Inventory, 3));
        }

        [Fact]
        public void Sort_WithNothingBelowTheHotbar_SaysSo_AndWhileAnItemIsHeld_IsRefusedAsAreQuickStackAndSortChest()
        {
            World world = Host.NewWorld();
            Assert.Contains("» Nothing to sort", world.Play("give wood 10 0 0\ntab\nkey LeftShift+F4"));

            // Clicking (3,2) picks up the stone. While it is held, each of the three actions
            // refuses, leaving the stone and the chest unchanged.
            string output = world.Play("chest A 3\nput A stone 1\nopen A\ngive stone 5 3 2\nslot inventory 3 2\n"
                + "key LeftShift+F4\nclick Quick stack\nclick Sort chest");
            Assert.Equal(3, output.Split("» Put down the item you are holding first").Length - 1);
            Assert.Equal(". . . stone5", Row(world.Inventory, 2));
            Assert.Equal("stone1", Row(world.Chests["A"].GetInventory(), 1));

            // Clicking the slot again puts the stone down, and then the sort moves it to (0,1).
            Assert.Contains("» Inventory sorted", world.Play("slot inventory 3 2\nkey LeftShift+F4"));
            Assert.Equal("stone5", Row(world.Inventory, 1));
        }

        [Fact]
        public void Sort_MergesOnlyTheSameItemQualityAndWorldLevel_UpToTheStackSize_KeepingCheated()
        {
            World world = Host.NewWorld();
            Inventory inventory = world.Inventory;
            world.Play("give wood 45 0 1\ngive wood 30 1 1\ngive wood 20 2 1\ngive wood 10 3 1\ngive wood 48 4 1");
            inventory.GetItemAt(2, 1).m_cheated = true;
            inventory.GetItemAt(3, 1).m_quality = 2;
            inventory.GetItemAt(4, 1).m_worldLevel = 1;

            // Only 45, 30 and the cheated 20 match in quality and world level. Their 95 fill one
            // stack of 50 and leave 45, so three stacks become two, and the 45 keeps the cheated
            // flag. The stacks of 10 and 48 stay apart.
            Assert.Contains("» Inventory sorted by Name A-Z\n  1 stack merged\n", world.Play("key LeftShift+F4"));

            ItemDrop.ItemData[] row = Enumerable.Range(0, 8).Select(x => inventory.GetItemAt(x, 1)).Where(i => i != null).ToArray();
            // The expected order puts quality 2 first, then the other stacks by falling amount.
            Assert.Equal(new[] { 10, 50, 48, 45 }, row.Select(i => i.m_stack));
            Assert.Equal(new[] { 2, 1, 1, 1 }, row.Select(i => i.m_quality));
            Assert.Equal(new[] { 0, 0, 1, 0 }, row.Select(i => i.m_worldLevel));
            Assert.Equal(new[] { false, false, false, true }, row.Select(i => i.m_cheated));
        }

        [Fact]
        public void SortOrders_EachOrdersAsNamed_TiesGoByName()
        {
            World world = Host.NewWorld();
            world.Play("give wood 20 0 1\ngive arrows 20 1 1\ngive raspberries 5 2 1\ngive tunic 1 3 1\ngive resin 40 4 1\ngive sword 1 5 1");
            world.Inventory.GetItemAt(3, 1).m_quality = 2;
            world.Inventory.GetItemAt(5, 1).m_quality = 3;
            try
            {
                (Sorter.Mode Mode, string Row)[] expected =
                {
                    (Sorter.Mode.NameAsc, "sword tunic raspberries5 resin40 wood20 arrows20"),
                    (Sorter.Mode.NameDesc, "arrows20 wood20 resin40 raspberries5 tunic sword"),
                    (Sorter.Mode.Type, "sword arrows20 tunic raspberries5 resin40 wood20"),
                    (Sorter.Mode.Quality, "sword tunic raspberries5 resin40 wood20 arrows20"),
                    (Sorter.Mode.Weight, "wood20 resin40 tunic sword arrows20 raspberries5"),
                    (Sorter.Mode.Amount, "resin40 wood20 arrows20 raspberries5 sword tunic"),
                };
                // Name Z-A is the exact reverse of Name A-Z. Wherever Quality or Amount tie
                // (wood20 and arrows20, sword and tunic), the order follows the Name A-Z row.
                foreach ((Sorter.Mode mode, string row) in expected)
                {
                    Plugin.SortMode.Value = mode;
                    Sorter.SortPlayer(silent: true);
                    Assert.Equal(row, Row(world.Inventory, 1));
                }
            }
            finally
            {
                // SortMode is static plugin state, so it is put back for the later tests whether
                // this one passes or fails.
                Plugin.SortMode.Value = Sorter.Mode.NameAsc;
            }
        }

        [Fact]
        public void SortOrder_EitherMenuCyclesItThroughEveryOrder_BothLabelsFollow_KeptInTheConfig()
        {
            World world = Host.NewWorld();
            try
            {
                // The inventory menu and the chest menu each show a label for the order. A click
                // on either label advances both and writes the new order to the config file.
                world.Play("chest A 2\nopen A\nclick By: Name A-Z");
                Assert.Equal(2, world.Find("By: Name Z-A").Count());
                Assert.Contains("SortMode = NameDesc", Host.ConfigText);

                // The path picks the chest menu's label, since both labels carry the same text.
                // Four more clicks go from Name Z-A to Amount.
                world.Play("click StorageMaster_ChestMenu/By: Name Z-A\nclick By: Type\nclick By: Quality\nclick By: Weight");
                Assert.Equal(2, world.Find("By: Amount").Count());
                Assert.Contains("» Inventory sorted by Amount", world.Play("give wood 5 3 2\nclick Sort"));

                // One click past Amount wraps back to Name A-Z, which closes the cycle of six
                // orders.
                world.Play("click StorageMaster_ChestMenu/By: Amount");
                Assert.Equal(Sorter.Mode.NameAsc, Plugin.SortMode.Value);
                Assert.Equal(2, world.Find("By: Name A-Z").Count());
            }
            finally
            {
                Plugin.SortMode.Value = Sorter.Mode.NameAsc;
            }
        }

        [Fact]
        public void AutoSort_SwitchedOnSortsAtOnce_ThenSortsOnPickup_UntilItsHotkeySwitchesItOff()
        {
            World world = Host.NewWorld();
            try
            {
                // Switching auto-sort on sorts at once: the stone from (4,1) and the wood from
                // (6,2) end up side by side from (0,1).
                Assert.Contains("» Auto-sort on pickup: ON", world.Play("give wood 5 6 2\ngive stone 5 4 1\ntab\nclick Auto-sort: Off"));
                Assert.True(Plugin.AutoSort.Value);
                Assert.Equal("stone5 wood5", Row(world.Inventory, 1));

                world.Play("give meat 3 5 3\npickup resin 5");
                // The pickup while auto-sort is on sorts again, which pulls the meat up from row
                // 3.
                Assert.Equal("meat3 resin5 stone5 wood5", Row(world.Inventory, 1));

                Plugin.AutoSortKey.Value = new KeyboardShortcut(KeyCode.F7);
                // The newly bound hotkey turns auto-sort off, and after that the next pickup
                // leaves the trophy at (5,3).
                Assert.Contains("» Auto-sort on pickup: OFF", world.Play("key F7"));
                Assert.Single(world.Find("Auto-sort: Off"));
                world.Play("give trophy 1 5 3\npickup resin 5");
                Assert.Equal(". . . . . trophy1", Row(world.Inventory, 3));
            }
            finally
            {
                // Both settings are static and are restored for the later tests.
                Plugin.AutoSort.Value = false;
                Plugin.AutoSortKey.Value = KeyboardShortcut.Empty;
            }
        }

        [Fact]
        public void QuickStack_ByKeyAndMenu_FillsNearbyChestsHoldingTheKind_ReportingOnceASecondLater()
        {
            World world = Host.NewWorld();
            string output = world.Play("give wood 30 0 0\ngive wood 20 2 1\ngive stone 10 3 1\ngive meat 5 4 1\n"
                + "chest A 3\nput A wood 5\nchest B 6\nput B stone 1\nkey LeftShift+F3");
            // The key only starts the job, and its report comes after the one-second wait.
            Assert.DoesNotContain("»", output);

            output = world.Play("wait 1\ntab\nclick Quick stack");
            // The 20 wood into A plus the 10 stone into B make the 30. The menu's run then finds
            // only meat and hotbar wood, and its answer is printed without another wait.
            Assert.Equal("» Quick stacked 30 items into 2 chests\n» No nearby chest holds any of your items\n", output);
            Assert.Equal("wood30", Row(world.Inventory, 0));
            Assert.Equal(". . . . meat5", Row(world.Inventory, 1));
            Assert.Equal("wood25", Row(world.Chests["A"].GetInventory(), 1));
            Assert.Equal("stone11", Row(world.Chests["B"].GetInventory(), 1));

            // A chest slow to answer is asked once, so no answer is taken for the game's own Place stacks.
            world.Chests["A"].enabled = false;
            world.Play("give wood 5 1 1\nkey LeftShift+F3\nkey LeftShift+F3");
            world.Chests["A"].enabled = true;
            // Two presses while A is disabled give a single report, of the 5 new wood, once A is
            // enabled again.
            Assert.Equal("» Quick stacked 5 items into 1 chest\n", world.Play("wait 1.1"));
            Assert.Equal("wood30", Row(world.Inventory, 0));
        }

        [Fact]
        public void QuickStack_LeavesEquippedAndLockedItems_AndUsesNoSkippedWardedBusyGraveOrFarChest()
        {
            World world = Host.NewWorld();
            // The shield is equipped and slot (1,2) with the raspberries is locked. Chests C to H
            // each hold a kind the player carries, but C is busy, D is skipped, E is warded, G is
            // a grave and H lies at 12.
            world.Play("give wood 30 0 0\ngive shield 1 6 1\nequip 6 1\ngive raspberries 9 1 2\ngive meat 5 2 2\n"
                + "give resin 7 3 2\ngive arrows 40 4 2\ngive trophy 3 5 2\ngive stone 10 6 2\n"
                + "tab\nhold LeftAlt\nslot inventory 1 2\nrelease LeftAlt\ntab\n"
                + "chest A 3\nput A wood 1\nput A shield 1\nput A raspberries 1\nchest C 4\nput C meat 1\nbusy C\n"
                + "chest D 5\nput D resin 1\nchest E -8\nput E arrows 1\nward E\nchest G 6\nput G trophy 1\nchest H 12\nput H stone 1");
            Exclusions.Set(world.Chests["D"], true);
            world.Chests["G"].gameObject.AddComponent<TombStone>();
            try
            {
                Plugin.QuickStackSkipsHotbar.Value = false;
                string output = world.Play("key LeftShift+F3\nwait 1\nkey LeftShift+F3\nwait 1");

                // With the hotbar included, the first press moves its 30 wood into A. The second
                // press finds nothing it may move, and each report counts busy C.
                Assert.Equal("» Quick stacked 30 items into 1 chest\n  1 chest was in use by someone else\n"
                    + "» Nothing could be stacked (the chests are full)\n  1 chest was in use by someone else\n", output);
                Assert.Equal("", Row(world.Inventory, 0));
                Assert.Equal(". . . . . . shield", Row(world.Inventory, 1));
                Assert.Equal(". raspberries9 meat5 resin7 arrows40 trophy3 stone10", Row(world.Inventory, 2));
                Assert.Equal("shield", Row(world.Chests["A"].GetInventory(), 0));
                Assert.Equal("wood31 raspberries1", Row(world.Chests["A"].GetInventory(), 1));
                // Each barred chest still holds only its one item.
                Assert.Equal(new[] { 1, 1, 1, 1, 1 }, "CDEGH".Select(c => world.Chests[c.ToString()].GetInventory().CountItems(null)));
            }
            finally
            {
                // This setting is restored for the later tests, which expect the hotbar to be
                // skipped.
                Plugin.QuickStackSkipsHotbar.Value = true;
            }
        }

        [Fact]
        public void PlaceStacks_TheGamesOwnButton_LeavesEquippedItemsLockedSlotsAndExtraSlots()
        {
            World world = Host.NewWorld();
            string output = world.Play("give wood 10 0 0\ngive wood 20 2 1\ngive shield 1 6 1\nequip 6 1\ngive stone 9 1 2\n"
                + "give wood 7 0 4\ntab\nhold LeftAlt\nslot inventory 1 2\nrelease LeftAlt\ntab\n"
                + "chest A 3\nput A wood 5\nput A shield 1\nput A stone 1\nopen A\nclick Place stacks");

            // This button takes the hotbar's wood as well, so 10 + 20 = 30 join A's 5 to make 35.
            // The equipped shield, the locked stone and the wood in extra row 4 stay behind.
            Assert.Contains("» Stacked 30\n", output);
            Assert.Equal("", Row(world.Inventory, 0));
            Assert.Equal(". . . . . . shield", Row(world.Inventory, 1));
            Assert.Equal(". stone9", Row(world.Inventory, 2));
            Assert.Equal("wood7", Row(world.Inventory, 4));
            Assert.Equal("shield", Row(world.Chests["A"].GetInventory(), 0));
            Assert.Equal("wood35 stone1", Row(world.Chests["A"].GetInventory(), 1));
        }

        [Fact]
        public void SortChest_SortsTheOpenChestInTheSameOrder_AndOnlyForItsOwner()
        {
            World world = Host.NewWorld();
            Container chest = world.AddChest("A", 3f, 3, 2);
            world.Play("put A wood 30 2 0\nput A stone 4 0 1\nput A sword 1 1 1\nput A wood 15 2 1\nopen A");

            Assert.Contains("» Chest sorted by Name A-Z\n  1 stack merged\n", world.Play("click Sort chest"));
            // The whole chest is sorted, row 0 included, and wood 30 + 15 merge into 45.
            Assert.Equal("sword stone4 wood45", Row(chest.GetInventory(), 0));

            world.Play("put A resin 3 2 1");
            chest.m_nview.GetZDO().SetOwner(World.OtherPlayer);
            Sorter.SortContainer(chest);
            world.Frame();
            // While another player owns the chest's ZDO the sort refuses, which the output shows
            // after a frame has run, and the resin stays at (2,1).
            Assert.EndsWith("» Someone else is using this\n", world.Output());
            Assert.Equal(". . resin3", Row(chest.GetInventory(), 1));
        }

        [Fact]
        public void Locks_AltClickLocksASlotWithoutPickingItUp_ShowsTheOverlay_KeptInTheCharacterForTheNext()
        {
            World world = Host.NewWorld();
            // With Alt held, the clicks lock (2,1), which holds wood, and the empty (4,3). Nothing
            // is picked up.
            string output = world.Play("give wood 10 2 1\ntab\nhold LeftAlt\nslot inventory 2 1\nslot inventory 4 3\nrelease LeftAlt");

            Assert.Contains("» Slot locked: Sort and quick stack will leave it alone\n", output);
            Assert.Null(InventoryGui.instance.m_dragItem);
            Assert.Equal(new[] { "(2, 1)", "(4, 3)" }, world.Find("StorageMaster_Lock")
                .Select(o => o.transform.parent.GetComponent<InventoryElement>().Position.ToString()).OrderBy(p => p));
            Assert.Equal("2,1;4,3", world.Player.m_customData[LocksKey]);

            Assert.Contains("» Slot unlocked\n", world.Play("hold LeftAlt\nslot inventory 4 3\nrelease LeftAlt"));
            Assert.Single(world.Find("StorageMaster_Lock"));
            Assert.Equal("2,1", world.Player.m_customData[LocksKey]);

            World next = Host.NewWorld();
            // The new world's character has entries of its own. "junk" and "1,x" are passed over,
            // the valid pairs still count, and the first world's (2,1) does not carry across.
            next.Player.m_customData[LocksKey] = "5,3;junk;1,x;0,2";
            Assert.True(Locks.IsLocked(5, 3));
            Assert.True(Locks.IsLocked(0, 2));
            Assert.False(Locks.IsLocked(2, 1));
            Assert.Contains("(L)", next.Play("show"));
        }

        [Fact]
        public void ChestsInTheWorld_ShowTheirNameAndWhetherTheyAreSkipped_AboveTheGamesHoverText()
        {
            World world = Host.NewWorld();
            // The typed name heads A's hover text. Marking both cards skipped adds the note after
            // A's name, and unnamed B shows the note alone.
            string output = world.Play("chest A 3\nput A wood 5\nchest B 4\nput B stone 1\nopen A\ntype StorageMaster_ChestName Tools\n"
                + "tab\nhover A\nkey LeftShift+F1\nclick card 1/Skip\nclick card 2/Skip\nkey LeftShift+F1\nhover A\nhover B");

            Assert.Contains("Tools\nWood chest\n[E] Open\n", output);
            Assert.Contains("Tools  (skipped by Storage Master)\nWood chest\n[E] Open\n", output);
            Assert.EndsWith("\n(skipped by Storage Master)\nWood chest\n[E] Open\n", output);
        }

        [Fact]
        public void ExtraSlots_SortAndQuickStackLeaveItsRowsAlone()
        {
            World world = Host.NewWorld();
            // Stone 4 in row 4 is not merged with stone 9, so no merge line is printed. The quick
            // stack then takes only the 9, and the wood in row 5 stays even though A holds wood.
            string output = world.Play("give stone 9 1 3\ngive stone 4 3 4\ngive wood 7 0 5\nchest A 3\nput A stone 1\nput A wood 1\n"
                + "key LeftShift+F4\nkey LeftShift+F3\nwait 1");

            Assert.Contains("» Inventory sorted by Name A-Z\n» Quick stacked 9 items into 1 chest\n", output);
            Assert.Equal("", Row(world.Inventory, 1));
            Assert.Equal(". . . stone4", Row(world.Inventory, 4));
            Assert.Equal("wood7", Row(world.Inventory, 5));
        }
    }
}
