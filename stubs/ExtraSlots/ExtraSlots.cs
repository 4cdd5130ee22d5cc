// Stand-in for the ExtraSlots mod: it gives the local player's inventory extra rows below the
// player's own, and answers through its API which rows are the player's and which slots are its own.
using BepInEx;

namespace ExtraSlots
{
    [BepInPlugin("shudnal.ExtraSlots", "Extra Slots", "1.0.0")]
    public class ExtraSlots : BaseUnityPlugin
    {
        public const int ExtraRows = 2;

        private Inventory _grown;

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetInventory() == _grown)
            {
                return;
            }

            _grown = player.GetInventory();
            API.PlayerRows = _grown.m_height;
            _grown.m_height += ExtraRows;
        }
    }

    public static class API
    {
        internal static int PlayerRows = 4;

        public static int GetInventoryHeightPlayer()
        {
            return PlayerRows;
        }

        public static bool IsGridPositionASlot(Vector2i gridPos)
        {
            return gridPos.y >= PlayerRows && gridPos.y < PlayerRows + ExtraSlots.ExtraRows;
        }
    }
}
