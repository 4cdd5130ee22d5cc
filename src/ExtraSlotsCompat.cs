using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Reflection;
using UnityEngine;

namespace StorageMaster
{
    // ExtraSlots support. Sorting needs two facts about the backpack: how many rows belong to the
    // player, and whether a grid position is one of the extra slots. When ExtraSlots is installed,
    // both come from its API, so sorting only ever sees the regular rows.
    //
    // The API is found by name rather than referenced: ExtraSlots isn't a hard dependency.
    public static class ExtraSlotsCompat
    {
        public const string Guid = "shudnal.ExtraSlots";

        /// <summary>
        /// Only the first call looks for the API; a lookup that fails is never retried.
        /// </summary>
        private static bool _looked;
        private static Func<int> _playerRows;
        private static Func<Vector2i, bool> _isSlot;

        public static bool Active
        {
            // Both delegates are set together or not at all, so this also tells whether PlayerRows
            // uses the API.
            get { Init(); return _isSlot != null; }
        }

        public static int PlayerRows(Inventory inventory)
        {
            Init();
            // Without the API every row counts as the player's. The API value is clamped to
            // 1..height, so 0 becomes 1 and 7 on a 5-row inventory becomes 5.
            return _playerRows == null ? inventory.GetHeight()
                : Mathf.Clamp(_playerRows(), 1, inventory.GetHeight());
        }

        public static bool IsSlot(Vector2i pos)
        {
            Init();
            return _isSlot != null && _isSlot(pos);
        }

        // Below the player's rows, or one of ExtraSlots' slots.
        public static bool IsOutsideRegularRows(Inventory inventory, Vector2i pos)
            => pos.y >= PlayerRows(inventory) || IsSlot(pos);

        private static void Init()
        {
            if (_looked) return;
            _looked = true;

            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null) return;

            Type api = info.Instance.GetType().Assembly.GetType("ExtraSlots.API");
            // Only the exact signatures match: no parameters for the row count, one Vector2i for
            // the slot test.
            MethodInfo rows = api?.GetMethod("GetInventoryHeightPlayer", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            MethodInfo slot = api?.GetMethod("IsGridPositionASlot", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Vector2i) }, null);

            if (rows == null || slot == null)
            {
                Debug.LogWarning("[Storage Master] ExtraSlots is loaded, but its API wasn't found. Its slots may get sorted.");
                return;
            }

            // CreateDelegate throws if a found method's return type isn't int or bool
            // respectively.
            _playerRows = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), rows);
            _isSlot = (Func<Vector2i, bool>)Delegate.CreateDelegate(typeof(Func<Vector2i, bool>), slot);
        }
    }
}
