// Stand-in for the game's ZNetView: ties an object to its ZDO and delivers the calls registered on it.
using System;
using System.Collections.Generic;

public class ZNetView : UnityEngine.MonoBehaviour
{
    ZDO m_zdo;
    Dictionary<string, Action<long, object[]>> m_functions;

    void Awake()
    {
        m_zdo = new ZDO();
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        if (m_functions == null) m_functions = new Dictionary<string, Action<long, object[]>>();
        m_functions[name] = (sender, args) => f(sender, (T)args[0]);
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        Action<long, object[]> f;
        if (m_functions != null && m_functions.TryGetValue(method, out f)) f(0L, parameters);
    }
}
