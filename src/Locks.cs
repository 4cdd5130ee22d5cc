using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace StorageMaster
{
    // Slot locks. Hold Alt and click a slot of the backpack grid to lock or unlock it; Sort and quick
    // stack leave locked slots alone. Locks are kept by grid position in the player's custom data.
    public static class Locks
    {
        private const string Key = "InventoryTools.Locks";
        private const string OverlayName = "StorageMaster_Lock";
        /// <summary>
        /// Locks belong to grid positions, not items, so moving an item out leaves its old slot
        /// locked.
        /// </summary>
        private static readonly HashSet<Vector2i> _locked = new HashSet<Vector2i>();
        private static Sprite _lockSprite;
        private static bool _searchedSprite;

        public static bool IsLocked(int x, int y)
        {
            EnsureLoaded();
            return _locked.Contains(new Vector2i(x, y));
        }

        public static void Toggle(Vector2i pos)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            EnsureLoaded();

            bool nowLocked = !_locked.Remove(pos);    // Remove() is false when it was not there
            if (nowLocked) _locked.Add(pos);

            // Stored as "x,y" pairs joined by ';', for example "0,0;3,1".
            player.m_customData[Key] = string.Join(";", _locked.Select(p => p.x + "," + p.y));
            player.Message(MessageHud.MessageType.TopLeft, nowLocked
                ? "Slot locked: Sort and quick stack will leave it alone"
                : "Slot unlocked");
        }

        private static Player _loadedFor;

        // The set is reloaded from the player's custom data whenever the local player changes.
        private static void EnsureLoaded()
        {
            var player = Player.m_localPlayer;
            if (player == _loadedFor) return;
            _loadedFor = player;
            _locked.Clear();

            if (player == null || !player.m_customData.TryGetValue(Key, out string stored)) return;
            foreach (string entry in stored.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] xy = entry.Split(',');
                // Entries that aren't two integers are dropped without a message.
                if (xy.Length == 2 && int.TryParse(xy[0], out int x) && int.TryParse(xy[1], out int y))
                    _locked.Add(new Vector2i(x, y));
            }
        }

        private static bool IsPlayerGrid(InventoryGrid grid) =>
            InventoryGui.instance != null && grid == InventoryGui.instance.m_playerGrid;

        private static bool AltHeld() => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        // Shows or hides the lock overlay on each slot of the grid, creating it the first time a slot
        // is locked.
        public static void DrawOverlays(InventoryGrid grid)
        {
            // Overlays are made only once a slot is locked; after that they are just shown or
            // hidden.
            foreach (InventoryElement element in grid.m_elements)
            {
                if (element == null) continue;
                bool locked = IsLocked(element.Position.x, element.Position.y);
                Transform existing = element.transform.Find(OverlayName);
                if (existing == null)
                {
                    if (!locked) continue;
                    existing = CreateOverlay(element.transform);
                }
                existing.gameObject.SetActive(locked);
            }
        }

        // Tinted tile with a lock glyph in a corner.
        private static Transform CreateOverlay(Transform slot)
        {
            // Any loaded sprite with a lock-like name, else a little square.
            if (!_searchedSprite)
            {
                // The sprite scan runs once; a miss is remembered too, so later overlays skip the
                // scan and use the plain square.
                _searchedSprite = true;
                string[] names = { "lock", "Lock", "icon_lock", "padlock", "locked", "Locked" };
                _lockSprite = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s != null && names.Contains(s.name));
            }

            RectTransform overlay = UI.UIKit.Fill(UI.UIKit.Rect(slot, OverlayName));
            var tile = overlay.gameObject.AddComponent<Image>();
            tile.color = new Color(1f, 0.631f, 0.235f, 0.18f);
            // Overlay images take no raycasts, so clicks still reach the slot underneath.
            tile.raycastTarget = false;

            RectTransform badge = UI.UIKit.Rect(overlay, "badge");
            badge.pivot = badge.anchorMax = badge.anchorMin = new Vector2(1f, 1f);
            badge.anchoredPosition = new Vector2(-2f, -2f);
            badge.sizeDelta = new Vector2(16f, 16f);
            var icon = badge.gameObject.AddComponent<Image>();
            icon.raycastTarget = false;
            if (_lockSprite != null)
            {
                icon.sprite = _lockSprite;
                icon.preserveAspect = true;
            }
            else
            {
                icon.color = new Color(1f, 0.631f, 0.235f, 0.95f);
                // Without a sprite the badge is a smaller solid square in the same orange as the
                // tile.
                badge.sizeDelta = new Vector2(8f, 8f);
            }
            return overlay;
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
            [HarmonyPrefix]
            private static bool OnLeftDown(InventoryGrid __instance, UIInputHandler clickHandler)
            {
                // Only an Alt-click on the backpack grid is taken over; everything else runs the
                // game's handler.
                if (!AltHeld() || !IsPlayerGrid(__instance)) return true;

                Vector2i pos = __instance.GetButtonPos(clickHandler.gameObject);
                // A negative x means the clicked object isn't one of the grid's slots, so nothing
                // is toggled.
                if (pos.x >= 0) Toggle(pos);
                // Returning false swallows the click, so it doesn't also pick up the slot's item.
                return false;
            }

            [HarmonyPatch(typeof(InventoryGrid), "OnLeftClick")]
            [HarmonyPrefix]
            private static bool OnLeftClick(InventoryGrid __instance) => !AltHeld() || !IsPlayerGrid(__instance);

            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            [HarmonyPostfix]
            private static void UpdateGui(InventoryGrid __instance)
            {
                // Runs after the grid rebuilds its slots, so the overlays follow the current
                // elements.
                if (IsPlayerGrid(__instance)) DrawOverlays(__instance);
            }
        }
    }
}
