using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DemigodModTweaks
{
    // Options: 8 - Auto Party
    //
    // Puts everyone who joins YOUR world into YOUR party automatically (host setting only; harmless
    // without the Groups mod). Talks to the Groups mod's API (Groups.API) via reflection, so this mod
    // has no hard dependency on it.
    //
    // How it decides: every few seconds, while you host, we look at all online peers. A player who is
    // not yet in our party gets ForcePlayerIntoOwnGroup (a few tries at most). A player who leaves the
    // party on purpose stays out until they leave the world and join again.
    internal static class AutoParty
    {
        internal static ConfigEntry<bool> Enabled;

        private static bool resolved;
        private static bool available;
        /// <summary>
        /// Filled once by Resolve. GetLeader may stay null.
        /// </summary>
        private static MethodInfo mForce, mGroupPlayers, mGetLeader, mFromPlayer, mFromPlayerInfo;
        private static FieldInfo fPeerId;

        private static float nextCheck;
        private const float CheckEvery = 5f;
        private static int added;

        // peers not yet in our party, with their retry state
        private static readonly Dictionary<long, Pending> pending = new Dictionary<long, Pending>();
        /// <summary>
        /// A peer stays here until they go offline. This is what keeps someone who left the party
        /// on purpose out for the rest of the visit.
        /// </summary>
        private static readonly HashSet<long> done = new HashSet<long>();   // in our party, or given up on this visit

        // Wait a bit after a player joins, then retry a few times.
        private const float JoinDelay = 10f;
        private const float RetryEvery = 15f;
        private const int MaxTries = 3;

        private static string state = "waiting for the world";

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("8 - Auto Party", "Enabled", true,
                "Needs the Groups mod. When you host, everyone who joins is put in your party automatically, no /invite needed. Each player is pulled in once per visit: if they leave the party on purpose, they stay out until they rejoin the world. Only the host's setting matters.");
        }

        private static bool Resolve()
        {
            // Resolved once per session. A missing or different Groups API keeps Auto Party off
            // until a restart.
            if (resolved) return available;
            resolved = true;
            try
            {
                Type api = AccessTools.TypeByName("Groups.API");
                Type pref = AccessTools.TypeByName("Groups.PlayerReference");

                if (api == null || pref == null)
                {
                    state = "off (Groups mod not installed)";
                    return available = false;
                }

                mForce = AccessTools.Method(api, "ForcePlayerIntoOwnGroup");
                mGroupPlayers = AccessTools.Method(api, "GroupPlayers");
                mGetLeader = AccessTools.Method(api, "GetLeader");
                mFromPlayer = AccessTools.Method(pref, "fromPlayer");
                mFromPlayerInfo = AccessTools.Method(pref, "fromPlayerInfo");
                fPeerId = AccessTools.Field(pref, "peerId");

                // GetLeader is optional; everything else is needed
                available = mForce != null && mGroupPlayers != null && mFromPlayer != null && mFromPlayerInfo != null && fPeerId != null;
                if (!available)
                {
                    state = "off (this Groups version is different, nothing changed)";
                    Plugin.Log.LogWarning("Auto Party: Groups mod found, but its API is not what this plugin expects, so Auto Party is off.");
                }
                else Plugin.Log.LogInfo("Auto Party ready (Groups mod found).");
            }
            catch (Exception e)
            {
                available = false;
                state = "off (error, see log)";
                Plugin.Log.LogWarning("Auto Party: could not hook the Groups mod: " + e.Message);
            }
            return available;
        }

        // Runs every frame, does work every few seconds.
        internal static void Tick()
        {
            // unscaledTime keeps the checks running while the game's time scale is changed.
            if (Enabled == null || !Enabled.Value || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + CheckEvery;

            if (!Resolve()) return;
            try { Check(); }
            catch (Exception e)
            {
                // Setting Enabled to false stops all later checks until the setting is turned back
                // on.
                Enabled.Value = false;                       // stop hammering whatever is going wrong
                state = "off (error, see log)";
                Plugin.Log.LogWarning("Auto Party turned itself off after an error: " + e.Message);
            }
        }

        /// <summary>
        /// A null reference maps to peer id 0, which the player loop skips.
        /// </summary>
        private static long PeerOf(object playerRef) => playerRef == null ? 0 : (long)fPeerId.GetValue(playerRef);

        private static void Check()
        {
            ZNet net = ZNet.instance;
            Player me = Player.m_localPlayer;
            if (net == null || me == null)
            {
                state = "waiting for the world";
                return;                                      // still loading or in the main menu: keep trying
            }
            if (!net.IsServer())
            {
                state = "idle (only the host adds people)";
                // Not hosting means we add nobody. The retry state is dropped so hosting later
                // starts fresh.
                ForgetAll();
                return;
            }
            long my = PeerOf(mFromPlayer.Invoke(null, new object[] { me }));

            // who is already in our party
            HashSet<long> inOurParty = new HashSet<long>();
            // A null result counts as an empty party. That is also the case when we are in no
            // party at all, and then the leader check is skipped.
            foreach (object r in mGroupPlayers.Invoke(null, null) as System.Collections.IEnumerable ?? new object[0])
                inOurParty.Add(PeerOf(r));

            // When we are in no party, the leader check is skipped and we try to pull joiners into
            // our own.
            if (inOurParty.Count > 0 && mGetLeader != null)  // someone else leads: leave that party alone
            {
                object leader = mGetLeader.Invoke(null, null);
                if (leader != null && PeerOf(leader) != my)
                {
                    state = "idle (someone else leads your party)";
                    return;
                }
            }

            HashSet<long> online = new HashSet<long>();
            foreach (ZNet.PlayerInfo info in net.GetPlayerList())
            {
                object r = mFromPlayerInfo.Invoke(null, new object[] { info });
                long id = PeerOf(r);
                if (id == 0 || id == my) continue;
                online.Add(id);
                if (done.Contains(id)) continue;             // in our party already, or given up on this visit

                if (inOurParty.Contains(id))
                {
                    // Counted once, then skipped while online, even if they later leave the party.
                    done.Add(id);
                    pending.Remove(id);
                    added++;
                    Plugin.Log.LogInfo("Auto Party: " + r + " is now in your party.");
                    continue;
                }

                // not in our party yet
                if (!pending.TryGetValue(id, out Pending p)) pending[id] = p = new Pending { firstSeen = Time.unscaledTime, name = r.ToString() };
                // Roughly, with checks every 5 s, a joiner is tried at about 10, 25 and 40 s after
                // first being seen. At about 55 s they are given up on.
                if (Time.unscaledTime - p.firstSeen < JoinDelay) continue;         // give them time to load in first
                if (Time.unscaledTime - p.lastTry < RetryEvery) continue;
                // Giving up puts them in done, so they are left alone until they go offline and
                // come back.
                if (p.tries >= MaxTries)
                {
                    done.Add(id);
                    pending.Remove(id);
                    Plugin.Log.LogWarning("Auto Party: " + p.name + " did not join after " + MaxTries + " tries (party full, or they block invitations?). Leaving them alone this visit.");
                    continue;
                }
                p.tries++;
                p.lastTry = Time.unscaledTime;
                mForce.Invoke(null, new object[] { r });
            }

            // forget peers who have left the world, so a returning player is handled like a new one
            done.RemoveWhere(id => !online.Contains(id));
            List<long> gone = new List<long>();
            foreach (long id in pending.Keys) if (!online.Contains(id)) gone.Add(id);
            foreach (long id in gone) pending.Remove(id);

            // GroupPlayers includes us, hence the minus one.
            state = online.Count == 0 ? "on, nobody else online" : "on, " + (inOurParty.Count > 0 ? inOurParty.Count - 1 : 0) + " other(s) in your party";
        }

        private sealed class Pending
        {
            public float firstSeen;
            /// <summary>
            /// Far in the past, so the first try is not held back by RetryEvery once the join delay
            /// has passed.
            /// </summary>
            public float lastTry = -999;
            public int tries;
            public string name;
        }

        private static void ForgetAll() { done.Clear(); pending.Clear(); }

        internal static string Status() => state + (added > 0 ? " (" + added + " added this session)" : "");
    }
}
