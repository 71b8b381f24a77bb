// Stand-in for the game's ZNet and ZRoutedRpc: the session (host or client) and who is online, and the routed-call hub.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    public static ZNet instance;

    public bool m_isServer;
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    static readonly long s_uid = System.Environment.TickCount64 & 0xFFFFFF | 1L << 40;

    void Awake()
    {
        instance = this;
        if (ZRoutedRpc.instance == null) ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    public List<PlayerInfo> GetPlayerList()
    {
        return m_players;
    }

    public static long GetUID()
    {
        return s_uid;
    }

    // A peer joins: it is added to the peers and the player list.
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        m_players.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = new ZDOID(peer.m_uid, 1) });
    }

    // A peer leaves: it is dropped from the peers and the player list.
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        m_players.RemoveAll(p => p.m_characterID.UserID == peer.m_uid);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
}
