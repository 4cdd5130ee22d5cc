// Stand-in for the ExtraSlots mod: it gives the local player's inventory extra rows below the
// player's own, keeps items added without a slot out of them, and answers through its API which rows
// are the player's and which slots are its own.
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace ExtraSlots
{
    [BepInPlugin("shudnal.ExtraSlots", "Extra Slots", "1.0.0")]
    public class ExtraSlots : BaseUnityPlugin
    {
        public const int ExtraRows = 2;

        private static Inventory _grown;

        private void Awake()
        {
            new Harmony("shudnal.ExtraSlots").PatchAll(typeof(ExtraSlots).Assembly);
        }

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

        // The extra rows are this mod's own slots: the game's search for empty slots sees only the
        // player's rows.
        [HarmonyPatch]
        private static class KeepItemsOutOfSlots
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Inventory), "FindEmptySlot");
                yield return AccessTools.Method(typeof(Inventory), "EmptySlots");
            }

            private static void Prefix(Inventory __instance, ref int __state)
            {
                __state = __instance.m_height;
                if (__instance == _grown)
                {
                    __instance.m_height = API.PlayerRows;
                }
            }

            private static void Postfix(Inventory __instance, int __state)
            {
                __instance.m_height = __state;
            }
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
