using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;

namespace DemigodModTweaks
{
    // Lets any player talk to and give orders to another player's hired Vikings. A Viking still belongs
    // to whoever hired it: handing it over, lending it, dismissing it and the trader's own settings stay
    // with the owner.
    //
    // The menus ask "is this Viking owned by this player" through IsOwnedBy(player); that call is swapped
    // for an owner OR shared test. The RPCs that compare the owner's id with the requester get the
    // requester's id back instead whenever the Viking has an owner. On by default.
    internal static class SharedVikings
    {
        internal static ConfigEntry<bool> Enabled;

        // Left to the owner alone, whatever the setting says.
        private static readonly HashSet<string> OwnerOnly = new HashSet<string>
        {
            "RPC_Transfer", "RPC_Lend", "RPC_LendReturn", "RPC_Dismiss", "RPC_DismissFar", "RPC_Prestige",
            "RPC_TraderDismiss", "RPC_TraderDebug"
        };

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("30 - Shared Vikings", "Enabled", true,
                "Any player can talk to and give orders to anyone's hired Vikings For Hire vikings" +
                " - no handing them over first. They still belong to whoever hired them" +
                " (squad, following, wages); only the owner can hand over, lend or dismiss." +
                " Every player needs this plugin. Needs a restart.");
        }

        private static string state = "off";
        internal static string Status() { return state; }

        private static MethodInfo mIsOwnedBy, mGetOwnerId;

        internal static void Patch(Harmony h)
        {
            var npc = AccessTools.TypeByName("ValheimNpc.VikingNpc");
            if (npc == null) { state = "off (Vikings For Hire not installed)"; return; }
            mIsOwnedBy = AccessTools.Method(npc, "IsOwnedBy", new[] { typeof(Player) });
            mGetOwnerId = AccessTools.Method(npc, "GetOwnerId", System.Type.EmptyTypes);
            if (mIsOwnedBy == null || mGetOwnerId == null)
            {
                state = "off (Vikings For Hire changed)";
                Plugin.Log.LogWarning("Shared Vikings: Vikings For Hire changed; nothing patched. Tell Claude.");
                return;
            }

            var swapTalk = new HarmonyMethod(typeof(SharedVikings), "SwapTalk");
            var swapOrder = new HarmonyMethod(typeof(SharedVikings), "SwapOrder");

            int menus = 0, orders = 0;
            // Matched by name, so every overload of these four gets the swap. Abstract ones have
            // no body to rewrite.
            foreach (string name in new[] { "Interact", "GetHoverText", "OpenTraderDialog", "RPC_CallWorker" })
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(npc))
                    if (m.Name == name && !m.IsAbstract) { h.Patch(m, transpiler: swapTalk); menus++; }

            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(npc))
            {
                // OwnerOnly is tested first, so those RPCs keep the owner-only check even when
                // they would pass every filter below.
                if (!m.Name.StartsWith("RPC_") || OwnerOnly.Contains(m.Name) || m.IsAbstract) continue;
                var ps = m.GetParameters();
                // The requester's id must be the second declared parameter. On an instance method
                // that is IL argument 2, which SwapOrder looks for as Ldarg_2.
                if (ps.Length < 2 || ps[1].ParameterType != typeof(long)) continue;
                // Only the ones that ask who owns the Viking.
                if (!UsesOwnerCheck(m)) continue;
                h.Patch(m, transpiler: swapOrder); orders++;
            }

            state = "on (" + menus + " menus, " + orders + " orders shared)";
            Plugin.Log.LogInfo("Shared Vikings: " + state);
        }

        private static bool UsesOwnerCheck(MethodInfo m)
        {
            try
            {
                // Reads the unpatched body. A method whose IL can't be read counts as not checking
                // the owner and is left unpatched.
                foreach (var i in PatchProcessor.GetOriginalInstructions(m))
                    if ((i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt) && i.operand as MethodInfo == mGetOwnerId)
                        return true;
            }
            catch { }
            return false;
        }

        public static bool OwnedOrShared(object npc, Player p)
        {
            // The real owner test always runs first. The shared answer is reached only for a
            // non-owner, with the setting on and a non-null player.
            bool owner = (bool)mIsOwnedBy.Invoke(npc, new object[] { p });
            if (owner || !Enabled.Value || p == null) return owner;
            // An owner id of 0 is taken as not hired, so unhired Vikings are not opened up by
            // this.
            return (long)mGetOwnerId.Invoke(npc, null) != 0L;       // hired by someone
        }

        public static long OwnerForOrder(object npc, long requester)
        {
            long owner = (long)mGetOwnerId.Invoke(npc, null);
            // With the setting off, no owner, or a requester id of 0, the real owner id comes back
            // and the original comparison decides. Owner 5 and requester 9 gives 9, so the check
            // passes.
            if (!Enabled.Value || owner == 0L || requester == 0L) return owner;
            return requester;
        }

        private static IEnumerable<CodeInstruction> SwapTalk(IEnumerable<CodeInstruction> code)
        {
            var mine = AccessTools.Method(typeof(SharedVikings), "OwnedOrShared");
            foreach (var i in code)
            {
                // Call and callvirt both become a plain static call. The Viking and player already
                // on the stack become OwnedOrShared's two arguments.
                if ((i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt) && i.operand as MethodInfo == mIsOwnedBy)
                { i.opcode = OpCodes.Call; i.operand = mine; }
                yield return i;
            }
        }

        // Where the owner's id is compared with the requester (argument 2), the owner's id is replaced by
        // OwnerForOrder, which gives back the requester whenever the Viking has an owner, so the check passes.
        private static IEnumerable<CodeInstruction> SwapOrder(IEnumerable<CodeInstruction> code)
        {
            var mine = AccessTools.Method(typeof(SharedVikings), "OwnerForOrder");
            var list = new List<CodeInstruction>(code);
            // Swap every call of GetOwnerId, not just the first. A call followed by something that isn't
            // the requester id is left alone.
            for (int i = 0; i + 1 < list.Count; i++)
            {
                if ((list[i].opcode == OpCodes.Call || list[i].opcode == OpCodes.Callvirt)
                    && list[i].operand as MethodInfo == mGetOwnerId
                    && list[i + 1].opcode == OpCodes.Ldarg_2)
                {
                    // Rewrites "call GetOwnerId; ldarg.2" as "ldarg.2; call OwnerForOrder;
                    // ldarg.2", so the comparison sees the requester twice. The old call's labels
                    // move to the first new instruction, so jumps into it still land at the start.
                    var call = new CodeInstruction(OpCodes.Call, mine) { labels = list[i].labels };
                    list[i].labels = new List<Label>();
                    list[i] = new CodeInstruction(OpCodes.Ldarg_2) { labels = call.labels };
                    call.labels = new List<Label>();
                    list.Insert(i + 1, call);
                    // Steps past the inserted call, and the loop's own step passes the original
                    // Ldarg_2, so nothing is rewritten twice.
                    i++;
                }
            }
            return list;
        }
    }
}
