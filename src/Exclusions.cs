/*
 * Keeps the set of chests marked as excluded for the local player, keyed by each chest's network
 * object id. Both IsExcluded and Set reload the set from the player's custom data when the local
 * player has changed, and Set writes the whole set back after each change.
 */
using System.Collections.Generic;
using System.Linq;

namespace StorageMaster
{
    public static class Exclusions
    {
        private const string Key = "InventoryTools.Excluded";
        private static readonly HashSet<string> _excluded = new HashSet<string>();
        private static Player _loadedFor;

        public static bool IsExcluded(Container c)
        {
            string id = Id(c);
            if (id == null) return false;
            EnsureLoaded();
            return _excluded.Contains(id);
        }

        public static void Set(Container c, bool excluded)
        {
            var player = Player.m_localPlayer;
            string id = Id(c);
            if (player == null || id == null) return;
            EnsureLoaded();

            if (excluded) _excluded.Add(id);
            else _excluded.Remove(id);

            // The whole set is rewritten on every change, e.g. ids "5:12" and "5:40" are stored as
            // "5:12;5:40", in HashSet order.
            player.m_customData[Key] = string.Join(";", _excluded);
        }

        private static string Id(Container c)
        {
            // A chest without a valid network view gets no id, so IsExcluded reports it as not
            // excluded and Set ignores it.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return null;
            var uid = c.m_nview.GetZDO().m_uid;
            return string.Format("{0}:{1}", uid.UserID, uid.ID);
        }

        private static void EnsureLoaded()
        {
            var player = Player.m_localPlayer;
            // A switch to another character, or to no player, clears the set and loads that
            // player's own list.
            if (player == _loadedFor) return;
            _loadedFor = player;
            _excluded.Clear();

            if (player == null || !player.m_customData.TryGetValue(Key, out string stored)) return;
            foreach (string id in stored.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                _excluded.Add(id);
        }
    }
}
