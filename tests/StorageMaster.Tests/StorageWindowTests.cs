/*
 * Drives the Storage window that Shift+F1 opens over nearby chests. Chests are listed nearest
 * first and held in use while it is open; they are released on every way it closes. The tests
 * cover moving items by hand and by Ctrl-click, choosing a kind and gathering it, finding, bulk
 * actions, renaming, settings and tooltips. Open builds a world from a setup script and opens the
 * window. Grid, Slot and Lit find a grid by card number, a slot by position and its highlight.
 * Tests that change shared config restore it in finally.
 */
using System.Linq;
using StorageMaster.Example;
using StorageMaster.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace StorageMaster.Tests
{
    public class StorageWindowTests
    {
        private static World Open(string setup)
        {
            World world = Host.NewWorld();
            // The short wait gives the chests time to answer before anything is asserted.
            world.Play(setup + "\nkey LeftShift+F1\nwait 0.02");
            return world;
        }

        private static int Count(World world, string chest, string item)
        {
            // A null chest means the player's inventory; items are counted by their display name.
            return (chest == null ? world.Inventory : world.Chests[chest].GetInventory()).CountItems(World.Items[item].Name);
        }

        private static InventoryGrid Grid(World world, int card)
        {
            // Card 0 stands for the player's grid; chest cards are found by their path.
            return card == 0 ? StorageWindow.PlayerGrid : world.Find($"card {card}/grid/grid").Single().GetComponent<InventoryGrid>();
        }

        private static InventoryElement Slot(InventoryGrid grid, int x, int y)
        {
            return grid.m_elements.First(e => e.Position == new Vector2i(x, y));
        }

        private static bool Lit(InventoryElement element)
        {
            Transform mark = element.transform.Find("StorageMaster_Highlight");
            // A slot whose highlight was never created counts as unlit.
            return mark != null && mark.gameObject.activeSelf;
        }

        private static string[] Values(World world)
        {
            // Skipping the first two texts in the settings panel leaves range, the "Most chests"
            // label and the chest count.
            return world.Find("settings/text").Select(g => g.GetComponent<TMPro.TMP_Text>().text).Skip(2).Take(3).ToArray();
        }

        [Fact]
        public void Opening_ShowsChestsInRangeNearestFirst_RefusedOneInUse_AndEachWayOfClosingGivesThemBack()
        {
            World world = Host.NewWorld();
            string ui = world.Play("chest B 8\nchest A 3\nchest C 12\nchest far 30\nbusy C\ntab\nclick Storage\nui");

            // Nearest first: A at 3 m, B at 8, then C at 12, which another user holds and so gets
            // no grid; "far" at 30 is outside the 15 m range.
            Assert.Matches(@"3 chests within 15 m\n  text: Your inventory(.|\n)*text: 3 m(.|\n)*text: 8 m(.|\n)*text: 12 m(.|\n)*text: In use by someone else", ui);
            Assert.DoesNotContain("Opening...", ui);
            Assert.Single(world.Find("card 2/grid/grid"));
            Assert.Empty(world.Find("card 3/grid/grid"));
            Assert.False(InventoryGui.instance.m_inventoryRoot.gameObject.activeSelf);
            Assert.True(world.Chests["A"].IsInUse() && world.Chests["B"].IsInUse());
            // Each way of closing releases A and B but never C, which stays with its other user;
            // each loop reopens the window.
            foreach (string close in new[] { "key Escape", "click Close", "key LeftShift+F1" })
            {
                world.Play(close);
                Assert.False(StorageWindow.IsOpen, close);
                Assert.False(world.Chests["A"].IsInUse() || world.Chests["B"].IsInUse(), close);
                Assert.True(world.Chests["C"].IsInUse());
                world.Play("key LeftShift+F1");
                Assert.True(StorageWindow.IsOpen);
            }
            StorageWindow.Close();

            // A chest that answers after the window closed places no stacks.
            world.Chests["A"].enabled = false;
            world.Play("key LeftShift+F1\nkey Escape");
            world.Chests["A"].enabled = true;
            // With A disabled it cannot answer before the window closes, and when it answers later
            // nothing is printed.
            Assert.DoesNotContain("»", world.Play("wait 0.1"));
        }

        [Fact]
        public void Opening_CutsOffPastMostChests_RefreshAsksAgain_DropsChestsLeftBehind_ClosesOnDeathAndTeleport()
        {
            int most = Plugin.StorageMaxChests.Value;
            try
            {
                Plugin.StorageMaxChests.Value = 4;
                // With the limit at 4, the fifth chest, E, is left out and not held.
                World world = Open("chest A 2\nchest B 4\nchest C 6\nchest D 8\nchest E 10\nbusy A");
                Assert.Contains("4 chests within 15 m  1 more over the Max chests limit (Settings)", world.Play("ui"));
                Assert.Equal(4, world.Find("chest").Count());
                Assert.False(world.Chests["E"].IsInUse());

                world.Chests["A"].m_nview.GetZDO().Set("InUse", 0);
                // Once A's InUse flag is cleared, Refresh lists A and holds it.
                Assert.DoesNotContain("In use by someone else", world.Play("click Refresh\nui"));
                Assert.True(world.Chests["A"].IsInUse());

                world.Player.transform.position = new Vector3(-13.5f, 0f, 0f);
                world.Frame();
                // After the player moves, D drops out of the list and is released.
                Assert.Equal(3, world.Find("chest").Count());
                Assert.False(world.Chests["D"].IsInUse());

                // Death closes the window, and so does teleporting, which also releases the
                // chests.
                world.Player.m_dead = true;
                world.Frame();
                Assert.False(StorageWindow.IsOpen);
                world.Player.m_dead = false;
                world.Play("key LeftShift+F1");
                world.Player.m_teleporting = true;
                world.Frame();
                Assert.False(StorageWindow.IsOpen);
                Assert.False(world.Chests["A"].IsInUse());
            }
            finally
            {
                Plugin.StorageMaxChests.Value = most;
            }
        }

        [Fact]
        public void MovingByHand_PicksUpAndPutsDown_HalfWithShift_StraightAcrossWithCtrl_EscLetsGo_AltLocks()
        {
            World world = Open("give wood 20 0 1\ngive sword 1 0 2\nequip 0 2\ngive key 1 1 2\nchest A 3\nput A stone 5");
            // The equipped sword refuses pick-up and Escape lets go of the key. Shift halves 20
            // wood into 10 + 10 on (0,1) and (2,1), Ctrl sends the 5 stone straight into the
            // inventory, and Alt locks slot (7,3).
            string output = world.Play("slot storage 0 2\nslot storage 1 2\nslot card 1 4 1\nkey Escape\n"
                + "hold LeftShift\nslot storage 0 1\nrelease LeftShift\nslot card 1 4 1\nslot card 1 4 1\nslot storage 2 1\n"
                + "hold LeftControl\nslot card 1 0 1\nrelease LeftControl\nhold LeftAlt\nslot storage 7 3\nrelease LeftAlt");

            Assert.Contains("» Unequip it first", output);
            Assert.Contains("» Slot locked", output);
            Assert.True(StorageWindow.IsOpen);
            Assert.Equal(0, Count(world, "A", "wood"));
            Assert.Equal(10, world.Inventory.GetItemAt(0, 1).m_stack);
            Assert.Equal(10, world.Inventory.GetItemAt(2, 1).m_stack);
            Assert.Equal(5, Count(world, null, "stone"));
            Assert.Equal("key", World.Short(world.Inventory.GetItemAt(1, 2)));
            Assert.Equal("sword", World.Short(world.Inventory.GetItemAt(0, 2)));
            Assert.True(Locks.IsLocked(7, 3));

            // Put down on a quest item in the other inventory, nothing is swapped.
            world.Play("slot storage 2 1\nslot card 1 0 0\nslot card 1 0 0\nslot storage 1 2");
            Assert.Equal("key", World.Short(world.Inventory.GetItemAt(1, 2)));
            StorageWindow.Close();
        }

        [Fact]
        public void CtrlClick_IntoChestHoldingTheKindWithRoom_ElseFirstWithRoom_AndNotBackWhenTheInventoryIsFull()
        {
            World world = Open("give wood 10 0 1\ngive stone 3 1 1\ngive resin 4 2 1\nchest A 3 1 1\nchest B 5\nchest C 7\n"
                + "put A stone 50\nput C wood 5");
            world.Play("hold LeftControl\nslot storage 0 1\nslot storage 1 1\nslot storage 2 1\nrelease LeftControl");

            // Ctrl-click wood goes to C, which holds wood (5 + 10 = 15). Stone skips the full
            // one-slot A, so it and the resin land in B, the first with room.
            Assert.Equal(15, Count(world, "C", "wood"));
            Assert.Equal(3, Count(world, "B", "stone"));
            Assert.Equal(4, Count(world, "B", "resin"));
            Assert.Equal(50, Count(world, "A", "stone"));

            // Every empty slot is filled with single swords so Ctrl-click from a chest has nowhere
            // to go.
            while (world.Inventory.HaveEmptySlot())
            {
                world.Inventory.AddItem(world.Item("sword", 1));
            }
            Assert.Contains("» Inventory full", world.Play("hold LeftControl\nslot card 2 0 1\nrelease LeftControl"));
            StorageWindow.Close();
        }

        [Fact]
        public void RightClick_ChoosesAKindAndLightsItUp_GatherHereBringsItIn_NothingChosenSaysSo_SkipDisablesIt()
        {
            World world = Open("give wood 20 0 1\nchest A 3\nchest B 8\nput A wood 10\nput B stone 5\nput B wood 30");
            string ui = world.Play("slot card 2 1 1 right\nui");

            // Choosing wood in B sums it across chests: 10 in A + 30 in B = 40, with 20 on the
            // player; only wood slots light up.
            Assert.Contains("text: Wood\n  text: 40 in 2 chests, 20 on you.", ui);
            Assert.True(Lit(Slot(Grid(world, 1), 0, 1)) && Lit(Slot(Grid(world, 0), 0, 1)));
            Assert.False(Lit(Slot(Grid(world, 2), 0, 1)));

            // Gather here on card 1 brings B's 30; with the inventory option ticked, a second
            // press adds the player's 20, leaving A at 60.
            Assert.Contains("» Gathered 30 Wood\n", world.Play("click card 1/Gather here"));
            Assert.Contains("» Gathered 20 Wood\n", world.Play("click Also gather from my inventory (not hotbar or locked slots)\nclick card 1/Gather here"));
            Assert.Equal(60, Count(world, "A", "wood"));

            // After this right-click nothing is chosen, so Gather here says so; Skip on card 2
            // disables its Gather button.
            string output = world.Play("slot card 1 0 1 right\nclick card 1/Gather here\nclick card 2/Skip\nui");
            Assert.Contains("» Right-click an item first to choose what to gather", output);
            Assert.Contains("button btn_Gather here: \"Gather here\" (disabled)", output);
            StorageWindow.Close();
        }

        [Fact]
        public void Gather_FillsTheChosenChestThenTheNextOnes_MovingPartOfAStack_AndTakesNothingFromHotbarLockedOrSkipped()
        {
            World world = Open("give wood 5 0 0\ngive wood 6 0 1\ngive wood 8 1 1\nchest A 3\nchest B 5 1 1\nchest C 7\nchest D 9\n"
                + "put A wood 10\nput B wood 45\nput C wood 10\nput D wood 7");
            string output = world.Play("click card 4/Skip\nslot card 1 0 1 right\nclick card 2/Gather here");

            // D is skipped and B is a one-slot chest at 45/50. Gathering into B takes 5 to fill it
            // and moves the other 5 of A's 10 into C, the next chest: A 0, B 50, C 15, D 7.
            Assert.Contains("» Gathered 10 Wood\n  5 into this chest, the rest into 1 more\n", output);
            Assert.Equal(new[] { 0, 50, 15, 7 }, new[] { "A", "B", "C", "D" }.Select(c => Count(world, c, "wood")));

            output = world.Play("hold LeftAlt\nslot storage 0 1\nrelease LeftAlt\n"
                + "click Also gather from my inventory (not hotbar or locked slots)\nclick card 1/Gather here");
            // Into A with the inventory included: 50 + 15 + the 8 at (1,1) = 73. The 5 on the
            // hotbar and the 6 in the locked slot stay, giving 11 left, while skipped D keeps its
            // 7.
            Assert.Contains("» Gathered 73 Wood\n  11 left elsewhere\n", output);
            Assert.Equal(new[] { 73, 0, 0, 7 }, new[] { "A", "B", "C", "D" }.Select(c => Count(world, c, "wood")));
            Assert.Equal(11, Count(world, null, "wood"));
            StorageWindow.Close();

            // Into a full chest holding none of the kind: the message says what did and didn't move.
            world = Open("chest A 3 1 1\nchest B 5\nchest C 7\nput A stone 50\nput B wood 10\nput C wood 10");
            output = world.Play("slot card 2 0 1 right\nclick card 1/Gather here\nclick card 1/Gather here");
            // A is a one-slot chest full of stone, so the first gather puts 0 into it and 10 into
            // another chest. The second gathers 0 and reports the 20 still in B and C.
            Assert.Contains("» Gathered 10 Wood\n  0 into this chest, the rest into 1 more\n» Gathered 0 Wood\n  20 left elsewhere\n", output);
            StorageWindow.Close();
        }

        [Fact]
        public void FindItem_OnF_LightsUpEveryMatchingSlot_AndFadesTheRest()
        {
            World world = Open("give wood 20 0 1\ngive stone 5 1 1\nchest A 3\nput A wood 3\nput A stone 10");
            world.Play("key F");
            // Typing "STO" after F matches stone in both grids; unmatched icons fade to alpha
            // 0.25.
            Engine.Type("STO");
            world.Frame();

            Assert.True(Lit(Slot(Grid(world, 0), 1, 1)) && Lit(Slot(Grid(world, 1), 1, 1)));
            Assert.False(Lit(Slot(Grid(world, 0), 0, 1)));
            Assert.Equal(0.25f, Slot(Grid(world, 1), 0, 1).m_icon.color.a);
            Assert.Equal(1f, Slot(Grid(world, 1), 1, 1).m_icon.color.a);
            StorageWindow.Close();
        }

        [Fact]
        public void TidyUpSortAllQuickStack_ReportWhatTheyDidAndTheChestInUse_SkipLeavesAChestOut_CardSortAndTakeAll()
        {
            World world = Open("give wood 20 0 1\ngive stone 7 1 1\nchest A 3\nchest B 5\nchest C 7\nchest D 9\nbusy D\n"
                + "put A wood 10\nput A stone 30\nput B stone 5\nput B wood 40\nput C stone 2\nput C resin 3");
            string output = world.Play("click card 3/Skip\nclick Tidy up");

            // C is skipped and D is busy. Tidy up brings wood together in B (10 + 40) and stone in
            // A (30 + 5), while C keeps its 2.
            Assert.Contains("» Tidied up: 2 kinds of items brought together, all chests sorted\n  1 chest was left out: 1 in use by someone else\n", output);
            Assert.Equal(new[] { 35, 50, 2 }, new[] { "A", "B", "C" }.Select(c => Count(world, c, "stone") + Count(world, c, "wood")));
            Assert.Equal("stone", World.Short(world.Chests["C"].GetInventory().GetItemAt(0, 1)));
            Assert.Equal(new Color(0.30f, 0.06f, 0.03f, 0.40f), world.Find("card 3").Single().GetComponent<Image>().color);

            output = world.Play("click Sort all\nclick Quick stack");
            // Sort all covers only A and B. Quick stack moves the player's 20 wood and 7 stone,
            // making 27: A 35 + 7 = 42, B 50 + 20 = 70.
            Assert.Contains("» Sorted 2 chests by Name A-Z\n  1 chest was left out", output);
            Assert.Contains("» Quick stacked 27 items\n  1 chest was left out", output);
            Assert.Equal(new[] { 0, 42, 70, 2 }, new[] { null, "A", "B", "C" }.Select(c => Count(world, c, "stone") + Count(world, c, "wood")));

            // Take all from B moves its 70 wood into the inventory.
            output = world.Play("click card 1/Sort\nclick card 2/Take all");
            Assert.Contains("» Chest sorted by Name A-Z", output);
            Assert.Equal(70, Count(world, null, "wood"));
            StorageWindow.Close();
        }

        [Fact]
        public void TidyUp_TakesMorePassesWhenMovingOneKindFreesRoomForAnother()
        {
            World world = Open("chest A 3 1 2\nchest B 5 1 2\nput A stone 10\nput A wood 30\nput B stone 50\nput B wood 5");
            // Both chests have two slots. Stone cannot reach B until A takes B's 5 wood, so
            // another pass gives A 35 wood and B 60 stone.
            Assert.Contains("» Tidied up: 2 kinds of items brought together, all chests sorted\n", world.Play("click Tidy up"));
            Assert.Equal(35, Count(world, "A", "wood"));
            Assert.Equal(60, Count(world, "B", "stone"));
            StorageWindow.Close();
        }

        [Fact]
        public void Reports_CountChestsStillOpeningAndInUse_AndTidyUpWithOneChestOnlySorts()
        {
            World world = Host.NewWorld();
            world.Play("chest A 3\nchest B 5\nchest C 7\nbusy B\nput A wood 5");
            StorageWindow.Open();
            world.Chests["C"].enabled = false;
            // Disabling C before it answers keeps it "still opening", while B is busy.
            world.Frame();

            string output = world.Play("click Tidy up\nclick Quick stack");
            // With only A usable, Tidy up just sorts, and quick stack finds nothing of the
            // player's to move.
            Assert.Contains("» Sorted 1 chest by Name A-Z\n  2 chests were left out: 1 still opening, 1 in use by someone else\n", output);
            Assert.Contains("» Nothing of yours matches these chests\n  2 chests were left out", output);
            StorageWindow.Close();
        }

        [Fact]
        public void NameBox_RenamesTheChest_KeptWhenOpenedAgain_AndXTakesItOff()
        {
            World world = Open("chest A 3\nchest B 5");
            // The name typed on card 1 shows on hover and is still in the box after the window is
            // closed and reopened.
            string output = world.Play("type card1/input Wood store\nhover A\nkey LeftShift+F1\nkey LeftShift+F1\nui");

            Assert.StartsWith("Wood store\nWood chest", output);
            Assert.Contains("text box input: \"Wood store\"", output);
            Assert.StartsWith("Wood chest", world.Play("click card1/X\nhover A"));
            StorageWindow.Close();
        }

        [Fact]
        public void Settings_StepRangeAndMostChests_OrangePastRecommended_DoneReadsTheChestsAgain()
        {
            float range = Plugin.StorageRange.Value;
            int most = Plugin.StorageMaxChests.Value;
            try
            {
                World world = Open("chest A 3\nchest B 24");
                // Each + steps range by 5 m and Most chests by 4; "#2" picks the second + button.
                world.Play("click Settings\nclick settings/+\nclick settings/+#2");
                Assert.Equal(new[] { "20 m", "Most chests", "28" }, Values(world));
                world.Play("click settings/+\nclick settings/+#2");
                // Values past 20 m and 28 turn orange, but the listed chests still follow the old
                // 15 m range until Done reads them again.
                Assert.Equal(new[] { "<color=#ffa13c>25 m</color>", "Most chests", "<color=#ffa13c>32</color>" }, Values(world));
                Assert.Contains("1 chest within 15 m", world.Play("ui"));
                Assert.Contains("2 chests within 25 m", world.Play("click Done\nui"));
                StorageWindow.Close();
            }
            finally
            {
                Plugin.StorageRange.Value = range;
                Plugin.StorageMaxChests.Value = most;
            }
        }

        [Fact]
        public void HideInventory_GivesTheChestsTheWholeWindow_KeptInTheConfig_AndShowBringsItBack()
        {
            bool shown = Plugin.StorageShowInventory.Value;
            try
            {
                World world = Open("give wood 5 0 1\nchest A 3\nput A wood 3");
                // Hiding the inventory is saved to config, and the chosen kind's summary moves
                // into the header line.
                string ui = world.Play("click Hide inventory\nslot card 1 0 1 right\nui");

                Assert.False(Plugin.StorageShowInventory.Value);
                Assert.Contains("ShowInventory = False", Host.ConfigText);
                Assert.DoesNotContain("Your inventory", ui);
                Assert.Contains("1 chest within 15 m    Wood: 3 in 1 chest, 5 on you", ui);
                Assert.Equal(24f, ((RectTransform)world.Find("chests").Single().transform).offsetMin.x);

                Assert.Contains("text: Your inventory", world.Play("click Show inventory\nui"));
                Assert.True(Plugin.StorageShowInventory.Value);
                StorageWindow.Close();
            }
            finally
            {
                Plugin.StorageShowInventory.Value = shown;
            }
        }

        [Fact]
        public void Hovering_AnItemInTheWindowsGrids_ShowsThatItemsTooltip()
        {
            World world = Open("chest A 3");
            world.Inventory.AddItem(world.Item("wood", 20));
            // The tooltip shows name, weight, stack and quality for the 20 wood added to the
            // inventory.
            Assert.Equal("Wood\nWeight: 40.0\nStack: 20/50\nQuality: 1\n", world.Play("hover storage 0 3"));
            world.Chests["A"].GetInventory().AddItem(world.Item("stone", 7));
            Assert.StartsWith("Stone\nWeight: 14.0\n", world.Play("hover card 1 0 1"));
            StorageWindow.Close();
        }
    }
}
