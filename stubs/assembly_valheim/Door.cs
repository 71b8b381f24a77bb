// Stand-in for the game's Door: opens and closes through its networked "UseDoor" call, keeping the state in its ZDO.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Door : MonoBehaviour
{
    public bool m_canNotBeClosed;

    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_UseDoor(long uid, bool forward)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(ZDOVars.s_state, 0) == 0) zdo.Set(ZDOVars.s_state, forward ? 1 : -1);
        else if (!m_canNotBeClosed) zdo.Set(ZDOVars.s_state, 0);
    }
}
