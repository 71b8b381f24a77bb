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
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
}
