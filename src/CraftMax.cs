using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DemigodModTweaks
{
	// MultiCraft's max is capped by what the player carries; this raises it by what AzuCraftyBoxes
	// can pull from nearby chests. Needs MultiCraft and AzuCraftyBoxes installed and enabled: each
	// is only found if loaded. Counting the chests is slow, so the count is cached for the frame
	// MultiCraft asks, and nothing is counted while its own chest loop runs.
	internal static class CraftMax
	{
		internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;

		private static MethodInfo getNearby, countIn, canPull;
		private static FieldInfo cfcRunning;
		private static BepInEx.Configuration.ConfigEntry<float> azuRange;
		private static string state = "off";

		private static readonly Dictionary<string, int> cache = new Dictionary<string, int>();
		/// <summary>
		/// The start value of -1 makes the first call always clear the cache.
		/// </summary>
		private static int cacheFrame = -1;

		internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
		{
			Enabled = cfg.Bind("15 - Craft Max From Chests", "Enabled", true, "MultiCraft's max (hold Left Ctrl + click +) also counts materials AzuCraftyBoxes can pull from nearby chests. Needs a restart.");
		}

		internal static string Status()
		{
			return state;
		}

		internal static void Patch(Harmony h)
		{
			Type multi = AccessTools.TypeByName("MultiCraft.Helper");
			Type azu = AccessTools.TypeByName("AzuCraftyBoxes.API");
			if (multi == null || azu == null) { state = "off (" + (multi == null ? "MultiCraft" : "AzuCraftyBoxes") + " not found)"; return; }

			MethodInfo avail = AccessTools.Method(multi, "GetAvailableItems");
			getNearby = AccessTools.Method(azu, "GetNearbyContainers");
			countIn = AccessTools.Method(azu, "CountItemInContainer");
			canPull = AccessTools.Method(azu, "CanItemBePulled");
			cfcRunning = AccessTools.Field(multi, "CraftFromContainersRunning");
			// canPull and cfcRunning are optional. Without canPull every nearby container counts,
			// and without cfcRunning there is no reentry guard.
			if (avail == null || getNearby == null || countIn == null) { state = "off (MultiCraft or AzuCraftyBoxes changed, see log)"; Plugin.Log.LogWarning("Craft Max: a mod changed its code; nothing patched. Tell Claude."); return; }

			h.Patch(avail, postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftMax), nameof(AfterCount))));
			state = "on (MultiCraft max counts AzuCraftyBoxes chests)";
		}

		// CraftyBoxes' own 'Container Range', so one setting drives both mods. The config entry is
		// looked up again until it is found; until then the default of 20 is used.
		private static float Range()
		{
			if (azuRange == null)
			{
				PluginInfo azu;
				// Instance can still be null before that plugin has started, so the lookup is
				// simply tried again on a later call.
				if (Chainloader.PluginInfos.TryGetValue("Azumatt.AzuCraftyBoxes", out azu) && azu.Instance != null)
					azu.Instance.Config.TryGetEntry("2 - CraftyBoxes", "Container Range", out azuRange);
			}
			return azuRange == null ? 20f : azuRange.Value;
		}

		/// <summary>
		/// __0 is GetAvailableItems' first argument, an item's shared name.
		/// </summary>
		private static void AfterCount(string __0, ref int __result)
		{
			string name = __0;
			try
			{
				if (!Enabled.Value || string.IsNullOrEmpty(name)) return;
				if (cfcRunning != null && (bool)cfcRunning.GetValue(null)) return; // MultiCraft's own loop is probably asking for a chest's count right now
				Player p = Player.m_localPlayer;
				if (p == null) return;
				// The count is cached per frame because the UI can ask several times a frame. A
				// new frame recounts, so chest changes show up.
				if (Time.frameCount != cacheFrame) { cache.Clear(); cacheFrame = Time.frameCount; }
				int extra;
				if (!cache.TryGetValue(name, out extra)) { extra = CountNearby(p, name); cache[name] = extra; }
				__result += extra;
			}
			catch (Exception e) { Plugin.Log.LogWarning("Craft Max: " + e.Message); Enabled.Value = false; }
		}

		private static int CountNearby(Player p, string sharedName)
		{
			CraftingStation cs = p.GetCurrentCraftingStation();
			// Range is measured from the current crafting station, or from the player when there
			// is none.
			Component c = cs != null ? (Component)cs : p;
			// The generic form takes the component's type as its type argument.
			object containers = getNearby.IsGenericMethodDefinition
				? getNearby.MakeGenericMethod(c.GetType()).Invoke(null, new object[] { c, Range() })
				: getNearby.Invoke(null, new object[] { c, Range() });
			System.Collections.IEnumerable list = containers as System.Collections.IEnumerable;
			if (list == null) return 0;
			string token = null;
			if (canPull != null && ObjectDB.instance != null)
			{
				// CanItemBePulled wants the item's prefab name, so the shared name is mapped to a
				// prefab through ObjectDB, and the first match wins. With no match, token stays
				// null and every container counts.
				GameObject prefab = System.Linq.Enumerable.FirstOrDefault(ObjectDB.instance.m_items, g =>
				{
					ItemDrop d = g.GetComponent<ItemDrop>();
					return d != null && d.m_itemData.m_shared.m_name == sharedName;
				});
				token = prefab != null ? prefab.name : null;
			}
			int n = 0;
			foreach (object c2 in list)
			{
				if (c2 == null) continue;
				if (canPull != null && token != null)
				{
					// CanItemBePulled takes either the container's prefab name or the container itself
					bool takesName = canPull.GetParameters()[0].ParameterType == typeof(string);
					object id = takesName ? Traverse.Create(c2).Method("GetPrefabName").GetValue<string>() : c2;
					if (!(bool)canPull.Invoke(null, new object[] { id, token })) continue;
				}
				n += (int)countIn.Invoke(null, new object[] { c2, sharedName });
			}
			return n;
		}
	}
}
