using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace StorageMaster
{
    // Access to chests. A request goes out the way the game's own does (container.StackAll()), and the
    // server's answer (RPC_StackResponse) goes to the requester's callback instead of the game's handler.
    // Also finds the usable chests nearby and keeps each chest's label.
    public static class ChestAccess
    {
        /// <summary>
        /// Labels are stored in each chest's ZDO under this key, so a different key no longer finds
        /// the labels already saved.
        /// </summary>
        private const string LabelKey = "InventoryTools.Label";

        private static readonly Dictionary<Container, System.Action<bool>> _waiting = new Dictionary<Container, System.Action<bool>>();

        public static void Request(Container c, System.Action<bool> onAnswer)
        {
            // The last request for a chest is the one whose answer gets used; while an answer is
            // due the chest isn't asked again, so no second answer falls to the game's handler.
            bool asked = _waiting.ContainsKey(c);
            _waiting[c] = onAnswer;
            if (!asked) c.StackAll();
        }

        // An answer still due is then dropped, not taken for the game's own Place stacks.
        public static void Forget(Container c)
        {
            // The entry is kept with a do-nothing callback, not removed, so the answer still due
            // is caught by the prefix below instead of reaching the game's handler.
            if (_waiting.ContainsKey(c)) _waiting[c] = _ => { };
        }

        // Every container within reach, nearest first.
        public static List<Container> FindNearby(float range)
        {
            var found = new List<Container>();
            var player = Player.m_localPlayer;
            if (player == null) return found;

            long playerId = Game.instance.GetPlayerProfile().GetPlayerID();

            // Chests are filtered first and sorted afterwards, so distance is only compared among
            // the usable ones.
            foreach (Container c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                if (Usable(c, player, playerId, range))
                    found.Add(c);

            Vector3 here = player.transform.position;
            // Distances are recomputed on every comparison; the list is short, so nothing is
            // cached.
            found.Sort((a, b) =>
                Vector3.Distance(a.transform.position, here).CompareTo(Vector3.Distance(b.transform.position, here)));
            return found;
        }

        private static bool Usable(Container c, Player player, long playerID, float range)
        {
            // Chests being destroyed, or without a live network view, have no ZDO to ask or write.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return false;
            if (Vector3.Distance(c.transform.position, player.transform.position) > range) return false;

            // Graves are containers too, but never count as chests.
            if (c.GetComponent<TombStone>() != null) return false;

            // Respect the guard, where the chest has one.
            if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
                return false;

            return c.CheckAccess(playerID);
        }

        // The label is a ZDO string, and only the chest's owner writes it.
        public static string GetLabel(Container c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return "";
            return c.m_nview.GetZDO().GetString(LabelKey, "");
        }

        public static void SetLabel(Container c, string label)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
            // A null label is stored as empty, and surrounding spaces are never stored.
            c.m_nview.GetZDO().Set(LabelKey, (label ?? "").Trim());
        }

        [HarmonyPatch]
        private static class Patches
        {
            // An answer to one of our requests goes to its callback, and the game's handler is skipped.
            [HarmonyPatch(typeof(Container), "RPC_StackResponse")]
            [HarmonyPrefix]
            private static bool StackResponse(Container __instance, bool granted)
            {
                // Answers to requests not made here go to the game's handler unchanged.
                if (!_waiting.TryGetValue(__instance, out System.Action<bool> onAnswer)) return true;
                // The entry is removed before the callback runs, so a callback that calls Request
                // again for this chest sends a fresh StackAll.
                _waiting.Remove(__instance);
                onAnswer(granted);
                return false;
            }

            // The chest's label, and whether it is skipped, go above the game's own hover text.
            [HarmonyPatch(typeof(Container), "GetHoverText")]
            [HarmonyPostfix]
            private static void HoverText(Container __instance, ref string __result)
            {
                string label = GetLabel(__instance);
                if (Exclusions.IsExcluded(__instance))
                    label = (string.IsNullOrEmpty(label) ? "" : label + "  ")
                          + "<size=80%><color=#a9a49c>(skipped by Storage Master)</color></size>";
                if (!string.IsNullOrEmpty(label))
                    __result = "<color=#ffa13c>" + label + "</color>\n" + __result;
            }
        }
    }
}
