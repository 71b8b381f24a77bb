// Stand-in for the game's ZNetPeer: another machine connected to this session, with its id and player name.
public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;

    public ZNetPeer(long uid, string playerName)
    {
        m_uid = uid;
        m_playerName = playerName;
    }
}
