// Stand-in for the game's ZDO, ZDOID and ZDOVars: a networked object's stored values, its id, and common value keys.
using System.Collections.Generic;

/// <summary>
/// Keeps only float and int values locally. The game's ZDO holds more value types and is synced
/// over the network.
/// </summary>
public class ZDO
{
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return GetFloat(name.GetStableHashCode(), defaultValue);
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        float value;
        return m_floats.TryGetValue(hash, out value) ? value : defaultValue;
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        int value;
        return m_ints.TryGetValue(hash, out value) ? value : defaultValue;
    }

    public void Set(string name, float value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, float value)
    {
        m_floats[hash] = value;
    }

    public void Set(int hash, int value)
    {
        m_ints[hash] = value;
    }
}

public struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
}

public static class ZDOVars
{
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
}
