// Stand-in for the Groups mod: the host's party (leader first, up to the size setting), its API and
// player references; members who leave the world leave the party.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace Groups
{
    [BepInPlugin("org.bepinex.plugins.groups", "Groups", "1.2.0")]
    public class Groups : BaseUnityPlugin
    {
        internal static ConfigEntry<int> maximumGroupSize;

        void Awake() { maximumGroupSize = Config.Bind("1 - General", "Maximum size for groups", 5, "How many players a group holds."); }
    }

    public struct PlayerReference
    {
        public long peerId;
        public string name;

        public static PlayerReference fromPlayer(Player player) { return new PlayerReference { peerId = ZNet.GetUID(), name = player.name }; }
        public static PlayerReference fromPlayerInfo(ZNet.PlayerInfo info) { return new PlayerReference { peerId = info.m_characterID.UserID, name = info.m_name }; }
        public override string ToString() { return name; }
    }

    public static class API
    {
        static readonly List<PlayerReference> group = new List<PlayerReference>();

        // Our party, leader first; empty when we are in none.
        public static List<PlayerReference> GroupPlayers()
        {
            group.RemoveAll(p => p.peerId != ZNet.GetUID() && !ZNet.instance.GetPlayerList().Exists(i => i.m_characterID.UserID == p.peerId));
            if (group.Count == 1) group.Clear();
            return new List<PlayerReference>(group);
        }

        public static PlayerReference? GetLeader() { return GroupPlayers().Count > 0 ? group[0] : (PlayerReference?)null; }

        // Puts the player in our party (made, with us leading, if we have none), unless it is full.
        public static bool ForcePlayerIntoOwnGroup(PlayerReference player)
        {
            GroupPlayers();
            if (group.Exists(p => p.peerId == player.peerId)) return true;
            if (group.Count == 0) group.Add(PlayerReference.fromPlayer(Player.m_localPlayer));
            if (group.Count >= Groups.maximumGroupSize.Value) return false;
            group.Add(player);
            return true;
        }

        // The player leaves our party.
        public static void LeaveGroup(PlayerReference player) { group.RemoveAll(p => p.peerId == player.peerId); }
    }
}
