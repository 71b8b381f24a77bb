/*
 * Closes doors that open with no player nearby. The Door.RPC_UseDoor postfix records each door
 * left open while no player is within 6 m, stamped with the time, and forgets it when the door is
 * closed or a player is near. Tick, doing its work about once a second, closes a recorded door
 * once it has been open at least Delay seconds, no player is within 3 m and no other character
 * within 2 m. Both share the opened dictionary.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DemigodModTweaks
{
	// A door a villager opens stays open because nobody player-triggers the close. This watches
	// doors opened with no player close by and closes them once the doorway is clear. Doors the
	// player opens are never touched.
	internal static class DoorCloser
	{
		internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;
		internal static BepInEx.Configuration.ConfigEntry<float> Delay;

		private static readonly Dictionary<Door, float> opened = new Dictionary<Door, float>();
		private static float nextTick;
		private static int closedCount;

		internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
		{
			Enabled = cfg.Bind("21 - Villagers Close Doors", "Enabled", true, "Doors opened by villagers/NPCs (no player close by) close again once the doorway is clear. Doors you open are left alone. Needs a restart.");
			Delay = cfg.Bind("21 - Villagers Close Doors", "Close after (seconds)", 3f,
				new BepInEx.Configuration.ConfigDescription("Shortest time a villager-opened door stays open.", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 30f)));
		}

		internal static string Status()
		{
			return "on" + (closedCount > 0 ? " (closed " + closedCount + " doors this session)" : "");
		}

		internal static void Patch(Harmony h)
		{
			h.Patch(AccessTools.Method(typeof(Door), "RPC_UseDoor"), postfix: new HarmonyMethod(AccessTools.Method(typeof(DoorCloser), "AfterUseDoor")));
		}

		private static int State(Door d)
		{
			ZNetView z = d != null ? d.GetComponent<ZNetView>() : null;
			if (z == null || !z.IsValid()) return 0;
			// The door's networked state; 0 is treated as closed, and a door without a valid view
			// reads as 0, so it is dropped from tracking.
			return z.GetZDO().GetInt(ZDOVars.s_state, 0);
		}

		private static bool PlayerNear(Vector3 pos, float r)
		{
			foreach (Player p in Player.GetAllPlayers())
				if (p != null && Vector3.Distance(p.transform.position, pos) < r) return true;
			return false;
		}

		private static void AfterUseDoor(Door __instance)
		{
			try
			{
				if (!Enabled.Value || __instance == null || __instance.m_canNotBeClosed) return;
				if (State(__instance) == 0) { opened.Remove(__instance); return; }
				if (PlayerNear(__instance.transform.position, 6f)) { opened.Remove(__instance); return; } // player did it
				// Opening an already tracked door again restarts its timer.
				opened[__instance] = Time.time;
			}
			catch (Exception e) { Plugin.Log.LogWarning("Villagers Close Doors: " + e.Message); }
		}

		internal static void Tick()
		{
			if (!Enabled.Value || opened.Count == 0 || Time.time < nextTick) return;
			nextTick = Time.time + 1f;
			try
			{
				// Removals are collected and applied after the loop, because changing the
				// dictionary while enumerating it throws.
				List<Door> removeList = new List<Door>();
				foreach (KeyValuePair<Door, float> kv in opened)
				{
					Door d = kv.Key;
					if (d == null || State(d) == 0) { removeList.Add(d); continue; }
					float age = Time.time - kv.Value;
					// A door still open after 300 seconds is forgotten, so one kept open by
					// someone lingering is not retried indefinitely.
					if (age > 300f) { removeList.Add(d); continue; }
					// Example: with Delay 3, a door recorded at 10 s is first eligible at the
					// first tick at or after 13 s.
					if (age < Delay.Value) continue;
					Vector3 pos = d.transform.position;
					if (PlayerNear(pos, 3f)) { continue; } // keep it until you step away
					bool someoneThere = false;
					foreach (Character c in Character.GetAllCharacters())
						if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, pos) < 2f) { someoneThere = true; break; }
					if (someoneThere) continue;
					ZNetView z = d.GetComponent<ZNetView>();
					if (z != null && z.IsValid()) { z.InvokeRPC("UseDoor", new object[] { true }); closedCount++; }
					// The door is dropped from tracking whether or not the close RPC could be
					// sent.
					removeList.Add(d);
				}
				foreach (Door d in removeList) opened.Remove(d);
			}
			catch (Exception e) { Plugin.Log.LogWarning("Villagers Close Doors: " + e.Message); }
		}
	}
}
