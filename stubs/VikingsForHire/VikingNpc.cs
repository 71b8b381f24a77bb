// Stand-in for the Vikings for Hire mod's hired Viking: its owner, the talk and trader menus, and the
// RPCs that take orders, hire, dismiss or hand it over (each refusing a requester who may not).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimNpc
{
    public class VikingNpc : MonoBehaviour
    {
        public long m_owner;
        public long m_following;
        public string m_order = "follow";

        public long GetOwnerId()
        {
            return m_owner;
        }

        public bool IsOwnedBy(Player player)
        {
            return player != null && m_owner != 0L && player.GetPlayerID() == m_owner;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            if (hold || player == null) return false;
            if (!IsOwnedBy(player))
            {
                player.Message(MessageHud.MessageType.Center, m_owner == 0L ? name + " is for hire" : name + " works for someone else");
                return false;
            }
            player.Message(MessageHud.MessageType.Center, name + ": orders? (now " + m_order + ")");
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetHoverText()
        {
            if (IsOwnedBy(Player.m_localPlayer)) return name + " (" + m_order + ")\n[E] Talk\n[Shift+E] Trade";
            return m_owner == 0L ? name + "\n[E] Hire" : name + " (hired)";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OpenTraderDialog(Player player)
        {
            if (!IsOwnedBy(player)) return false;
            player.Message(MessageHud.MessageType.Center, name + " has " + OrderCatalog.Build().Count + " orders");
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_CallWorker(long sender, long playerId)
        {
            foreach (Player player in Player.GetAllPlayers())
                if (player.GetPlayerID() == playerId && IsOwnedBy(player)) m_following = playerId;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_SetOrder(long sender, long requester, string order)
        {
            if (GetOwnerId() != requester) return;
            m_order = order;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_Hire(long sender, long requester)
        {
            if (GetOwnerId() != 0L || requester == 0L) return;
            m_owner = requester;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_Dismiss(long sender, long requester)
        {
            if (GetOwnerId() != requester) return;
            m_owner = 0L;
            m_following = 0L;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_Transfer(long sender, long requester, long newOwner)
        {
            if (GetOwnerId() != requester) return;
            m_owner = newOwner;
            m_following = 0L;
        }
    }
}
