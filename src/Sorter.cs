/*
 * Sorts the player's inventory below the hotbar and whole container inventories. Both paths stop
 * while an item is held, merge partial stacks of the same item with MergeStacks, order the items
 * with Compare under the configured SortMode, then assign grid positions directly and call
 * Changed. The player path fills only free regular slots from the second row down, skipping locked
 * slots; the container path packs items row by row from the top left. Labels gives each mode the
 * display text that Report shows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StorageMaster
{
    public static class Sorter
    {
        /// <summary>
        /// The values are cast to and from ints, so their order must match Labels and the
        /// wrap-around in CycleMode.
        /// </summary>
        public enum Mode
        {
            NameAsc,
            NameDesc,
            Type,
            Quality,
            Weight,
            Amount,
        }

        /// <summary>
        /// Indexed by the Mode value: one label per mode, in declaration order.
        /// </summary>
        private static readonly string[] Labels = { "Name A-Z", "Name Z-A", "Type", "Quality", "Weight", "Amount" };

        public static string ModeLabel => Labels[(int)Plugin.SortMode.Value];

        /// <summary>
        /// Steps to the next mode and wraps: from Amount (5) the next is (5 + 1) % 6 = 0, which is
        /// NameAsc.
        /// </summary>
        public static void CycleMode()
        {
            int modes = Labels.Length;
            Plugin.SortMode.Value = (Mode)(((int)Plugin.SortMode.Value + 1) % modes);
            InventoryButtons.Refresh();
        }

        /// <summary>
        /// Sorts the items below the hotbar, leaving locked slots and extra slots alone.
        /// Stacks of the same item are merged first.
        /// </summary>
        public static void SortPlayer(bool silent)
        {
            Player player = Player.m_localPlayer;
            // Nothing happens without a local player or while an item is held on the cursor.
            if (player == null || IsDragging(silent))
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            int width = inventory.GetWidth();
            int rows = ExtraSlotsCompat.PlayerRows(inventory);

            // Row 0 is the hotbar, so slots start at row 1, and locked slots and extra slots are
            // left out; sorted items are placed into these in list order.
            List<Vector2i> slots = new List<Vector2i>();
            for (int y = 1; y < rows; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (!Locks.IsLocked(x, y) && !ExtraSlotsCompat.IsSlot(new Vector2i(x, y)))
                    {
                        slots.Add(new Vector2i(x, y));
                    }
                }
            }

            // Only items below the hotbar, outside locked slots and inside the regular rows are
            // sorted; all others keep their place.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_gridPos.y >= 1 && !Locks.IsLocked(item.m_gridPos.x, item.m_gridPos.y)
                    && !ExtraSlotsCompat.IsOutsideRegularRows(inventory, item.m_gridPos))
                {
                    items.Add(item);
                }
            }

            if (items.Count == 0)
            {
                if (!silent)
                {
                    Plugin.Show("Nothing to sort");
                }
                return;
            }

            // Merging first removes emptied stacks from both the inventory and items, so fewer
            // slots are filled.
            int merged = MergeStacks(inventory, items);
            items.Sort(Compare);

            // The i-th sorted item goes to the i-th free slot: with (2,1) locked, the slots begin
            // (0,1), (1,1), (3,1), so the third item lands at (3,1).
            for (int i = 0; i < items.Count; i++)
            {
                items[i].m_gridPos = slots[i];
            }

            // Positions are set on the items directly, and Changed then signals that the inventory
            // changed.
            inventory.Changed();

            if (!silent)
            {
                Report("Inventory", merged);
            }
        }

        /// <summary>Sorts an open container.</summary>
        public static void SortContainer(Container container, bool silent = false)
        {
            // Unlike SortPlayer, the whole grid is sorted and nothing keeps its place.
            if (container == null || IsDragging(silent))
            {
                return;
            }

            // Only the owner of the container may rearrange it; anyone else gets the game's in-use
            // message.
            if (!container.IsOwner())
            {
                Plugin.Show("$msg_inuse");
                return;
            }

            Inventory inventory = container.GetInventory();
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inventory.GetAllItems());
            if (items.Count == 0)
            {
                return;
            }

            int merged = MergeStacks(inventory, items);
            items.Sort(Compare);

            int width = inventory.GetWidth();
            for (int i = 0; i < items.Count; i++)
            {
                // Packs items row by row from the top left: with width 8, item 10 goes to (10 % 8,
                // 10 / 8) = (2, 1).
                items[i].m_gridPos = new Vector2i(i % width, i / width);
            }

            inventory.Changed();

            if (!silent)
            {
                Report("Chest", merged);
            }
        }

        /// <summary>
        /// True while an item is held on the cursor; the warning is shown only when not silent.
        /// </summary>
        private static bool IsDragging(bool silent)
        {
            if (InventoryGui.instance == null || InventoryGui.instance.m_dragItem == null)
            {
                return false;
            }

            if (!silent)
            {
                Plugin.Show("Put down the item you are holding first");
            }
            return true;
        }

        /// <summary>
        /// Adds a smaller second line only when stacks were merged, e.g. a count of 1 gives "1
        /// stack merged".
        /// </summary>
        private static void Report(string what, int merged)
        {
            Plugin.Show(what + " sorted by " + ModeLabel
                + (merged > 0 ? $"\n<size=70%>{merged} stack{(merged == 1 ? "" : "s")} merged</size>" : ""));
        }

        /// <summary>Tops up stacks of the same item, quality and world level to the max stack size.</summary>
        private static int MergeStacks(Inventory inventory, List<ItemDrop.ItemData> items)
        {
            // Returns how many stacks were emptied and removed; items is changed in place and
            // keeps its order.
            int merged = 0;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData target = items[i];
                int max = target.m_shared.m_maxStackSize;
                // Unstackable items and stacks that are already full are not topped up.
                if (max <= 1 || target.m_stack >= max)
                {
                    continue;
                }

                // Later stacks feed the earlier one until it is full: with max 50, stacks 30, 40
                // and 10 become 50 and 30, since the 40 gives 20, then as target takes the last
                // 10, whose stack is removed.
                for (int j = i + 1; j < items.Count && target.m_stack < max; j++)
                {
                    ItemDrop.ItemData other = items[j];
                    // Stacks merge only with the same name, quality and world level.
                    if (other.m_shared.m_name != target.m_shared.m_name || other.m_quality != target.m_quality || other.m_worldLevel != target.m_worldLevel)
                    {
                        continue;
                    }

                    int move = Mathf.Min(max - target.m_stack, other.m_stack);
                    target.m_stack += move;
                    other.m_stack -= move;
                    // The cheated flag carries over to the stack that received items.
                    if (other.m_cheated)
                    {
                        target.m_cheated = true;
                    }
                    // Removing at j and stepping j back keeps the next item from being skipped.
                    if (other.m_stack <= 0)
                    {
                        inventory.RemoveItem(other);
                        items.RemoveAt(j);
                        j--;
                        merged++;
                    }
                }
            }
            return merged;
        }

        /// <summary>
        /// Orders by the selected mode, breaking ties by localized name, then higher quality, then
        /// larger stack; NameAsc gives 0 in the switch and so falls straight through to the name
        /// order.
        /// </summary>
        private static int Compare(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            int result;
            switch (Plugin.SortMode.Value)
            {
                // Returns the reversed name order without the quality and stack tie-breaks.
                case Mode.NameDesc:
                    return -ByName(a, b);
                case Mode.Type:
                    result = TypeOrder(a).CompareTo(TypeOrder(b));
                    break;
                case Mode.Quality:
                    // Quality, weight and amount compare b to a, so larger values come first.
                    result = b.m_quality.CompareTo(a.m_quality);
                    break;
                case Mode.Weight:
                    result = b.GetWeight().CompareTo(a.GetWeight());
                    break;
                case Mode.Amount:
                    result = b.m_stack.CompareTo(a.m_stack);
                    break;
                default:
                    result = 0;
                    break;
            }

            if (result != 0)
            {
                return result;
            }

            result = ByName(a, b);
            return result != 0 ? result : (b.m_quality != a.m_quality ? b.m_quality.CompareTo(a.m_quality) : b.m_stack.CompareTo(a.m_stack));
        }

        /// <summary>
        /// Compares the localized display names in the current culture, ignoring case.
        /// </summary>
        private static int ByName(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            return string.Compare(Localization.instance.Localize(a.m_shared.m_name), Localization.instance.Localize(b.m_shared.m_name), StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Lower numbers sort first under Type: weapons, shields, ammo, helmet through shoulder
        /// armor, utility and trinkets, torches and tools, consumables, materials, fish, trophies,
        /// then any other type.
        /// </summary>
        private static int TypeOrder(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return 0;
                case ItemDrop.ItemData.ItemType.Shield:
                    return 1;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return 2;
                case ItemDrop.ItemData.ItemType.Helmet:
                    return 3;
                case ItemDrop.ItemData.ItemType.Chest:
                    return 4;
                case ItemDrop.ItemData.ItemType.Legs:
                    return 5;
                case ItemDrop.ItemData.ItemType.Hands:
                    return 6;
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return 7;
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return 8;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return 9;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return 10;
                case ItemDrop.ItemData.ItemType.Material:
                    return 11;
                case ItemDrop.ItemData.ItemType.Fish:
                    return 12;
                case ItemDrop.ItemData.ItemType.Trophy:
                    return 13;
                default:
                    return 14;
            }
        }
    }
}
