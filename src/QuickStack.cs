/*
 * Quick stack moves the player's items into chests within QuickStackRange that already hold an
 * item of the same name. Run collects the movable item names and asks ChestAccess for each
 * matching chest; each granted request calls StackInto, which calls the chest's StackAll with
 * _ours set. The Harmony prefix on Inventory.StackAll replaces the game's stack-all whenever the
 * source is the player's inventory, using CanMove for quick stack and CanVanillaMove otherwise.
 * Results are tallied in static counters and reported once by Update a second after Run.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace StorageMaster
{
    /// <summary>
    /// Sends stackables into the nearby chests that already hold the same item.
    /// </summary>
    public static class QuickStack
    {
        /// <summary>
        /// True only during StackInto's StackAll call, telling the prefix the call is a quick stack
        /// rather than the game's own stack-all.
        /// </summary>
        private static bool _ours;
        /// <summary>
        /// Running totals for the pending report: items moved, chests that took at least one item,
        /// and chests whose request was refused.
        /// </summary>
        private static int _moved;
        private static int _chests;
        private static int _busy;
        /// <summary>
        /// Time at which Update shows the report; -1 means no report is pending.
        /// </summary>
        private static float _reportAt = -1f;

        public static void Run()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (InventoryGui.instance != null && InventoryGui.instance.m_dragItem != null)
            {
                Plugin.Show("Put down the item you are holding first");
                return;
            }

            HashSet<string> names = MovableNames(player);
            // Counters are reset only when no report is pending, so a second Run within the
            // one-second window adds to the same report.
            if (_reportAt < 0f)
            {
                _moved = _chests = _busy = 0;
            }

            int asked = 0;
            if (names.Count > 0)
            {
                foreach (Container container in ChestAccess.FindNearby(Plugin.QuickStackRange.Value))
                {
                    // Excluded chests and chests holding none of the names are skipped and not
                    // counted, so they never reach ChestAccess.
                    if (Exclusions.IsExcluded(container) || !ContainsAny(container.GetInventory(), names))
                    {
                        continue;
                    }

                    asked++;
                    // The outcome arrives in the callback: a granted chest is stacked into, a
                    // refused one is counted as busy for the report.
                    ChestAccess.Request(container, granted =>
                    {
                        if (granted)
                        {
                            StackInto(container.GetInventory());
                        }
                        else
                        {
                            _busy++;
                        }
                    });
                }
            }

            // Also reached when nothing may move at all, because then names is empty and no chest
            // is asked.
            if (asked == 0)
            {
                Plugin.Show("No nearby chest holds any of your items");
                return;
            }

            // Update shows the tallies one second from now instead of reporting here.
            _reportAt = Time.time + 1f;
        }

        /// <summary>
        /// Returns what StackAll reports as moved; only a positive result adds to the totals and
        /// counts the chest.
        /// </summary>
        public static int StackInto(Inventory chest)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return 0;
            }

            // The finally clears the flag even if StackAll throws, so a later stack-all by the
            // game is not handled with the quick-stack rules.
            _ours = true;
            int moved;

            try
            {
                moved = chest.StackAll(player.GetInventory(), false);
            }
            finally
            {
                _ours = false;
            }

            if (moved > 0)
            {
                _moved += moved;
                _chests++;
            }

            return moved;
        }

        /// <summary>
        /// Called every frame; once _reportAt has passed it clears the pending state and shows the
        /// report a single time.
        /// </summary>
        public static void Update()
        {
            if (_reportAt < 0f || Time.time < _reportAt)
            {
                return;
            }

            _reportAt = -1f;

            string message = _moved > 0
                ? $"Quick stacked {_moved} item{(_moved == 1 ? "" : "s")} into {_chests} chest{(_chests == 1 ? "" : "s")}"
                : "Nothing could be stacked (the chests are full)";

            if (_busy > 0)
            {
                message += $"\n<size=70%>{_busy} chest{(_busy == 1 ? " was" : "s were")} in use by someone else</size>";
            }

            Plugin.Show(message);

            // The move effect plays at the player's position only when something was moved.
            if (_moved > 0)
            {
                InventoryGui.instance?.m_moveItemEffects.Create(Player.m_localPlayer.transform.position, Quaternion.identity);
            }
        }

        /// <summary>Names of the items quick stack may move.</summary>
        private static HashSet<string> MovableNames(Player player)
        {
            // A name is included if at least one stack with it may move, so a chest holding that
            // name is asked even when other stacks of the name are held back.
            HashSet<string> names = new HashSet<string>();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (CanMove(player, item))
                {
                    names.Add(item.m_shared.m_name);
                }
            }
            return names;
        }

        /// <summary>
        /// Stops at the first item whose name is in the set; an empty chest gives false.
        /// </summary>
        private static bool ContainsAny(Inventory inventory, HashSet<string> names)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (names.Contains(item.m_shared.m_name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Equipped items, locked slots and slots outside the regular rows never move; a hotbar
        /// item (row 0) moves only when SkipHotbar is off.
        /// </summary>
        public static bool CanMove(Player player, ItemDrop.ItemData item)
        {
            if (player.IsItemEquiped(item) || Locks.IsLocked(item.m_gridPos.x, item.m_gridPos.y)
                || ExtraSlotsCompat.IsOutsideRegularRows(player.GetInventory(), item.m_gridPos))
            {
                return false;
            }

            return item.m_gridPos.y != 0 || !Plugin.QuickStackSkipsHotbar.Value;
        }

        /// <summary>
        /// Replaces stack all from the player's inventory: only items the chest already holds are moved,
        /// and equipped items, locked slots and extra slots stay (for quick stack also the SkipHotbar row).
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
        private static class Patches
        {
            /// <summary>
            /// Returning false skips the game's StackAll; true leaves calls whose source is not the
            /// player's inventory to it.
            /// </summary>
            private static bool Prefix(Inventory __instance, Inventory fromInventory, bool message, ref int __result)
            {
                Player player = Player.m_localPlayer;
                if (player == null || fromInventory != player.GetInventory())
                {
                    return true;
                }

                int before = __instance.CountItems(null);
                // Iterates a copy because RemoveItem changes the inventory's item list.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
                {
                    bool ok = _ours ? CanMove(player, item) : CanVanillaMove(player, fromInventory, item);
                    // An item moves only if the chest already holds its name and AddItem accepts
                    // it; when the add fails it stays with the player.
                    if (!ok || !__instance.ContainsItemByName(item.m_shared.m_name) || !__instance.AddItem(item))
                    {
                        continue;
                    }

                    fromInventory.RemoveItem(item);
                }

                // The result is how much the chest's CountItems total grew, which feeds
                // StackInto's tally and the stack-all message.
                __result = __instance.CountItems(null) - before;

                // Quick stack shows its own summary, so only a game stack-all asked to show a
                // message gets the game's message.
                if (!_ours && message)
                {
                    player.Message(MessageHud.MessageType.Center,
                        __result > 0 ? "$msg_stackall " + __result : "$msg_stackall_none");
                }

                __instance.Changed();
                fromInventory.Changed();
                Game.instance.IncrementPlayerStat(PlayerStatType.ItemStackAll);

                return false;
            }
        }

        /// <summary>
        /// The same rules as CanMove without the hotbar check, so the game's stack-all moves hotbar
        /// items.
        /// </summary>
        private static bool CanVanillaMove(Player player, Inventory source, ItemDrop.ItemData item)
        {
            return !player.IsItemEquiped(item) && !Locks.IsLocked(item.m_gridPos.x, item.m_gridPos.y)
                && !ExtraSlotsCompat.IsOutsideRegularRows(source, item.m_gridPos);
        }
    }
}
