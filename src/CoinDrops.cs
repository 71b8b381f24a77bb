/*
 * Rescales coins in drop lists as they are produced: Harmony postfixes on
 * CharacterDrop.GenerateDropList and on DropTable's GetDropList and GetDropListItems overloads
 * edit each returned list in place. All three pass amounts through Scale, which applies the
 * multiplier with random rounding and feeds the session tallies Status reports. With the
 * multiplier at 1 the postfixes return at once.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DemigodModTweaks
{
	// Scales the coins any creature, chest or drop table hands out: 1 = normal, 0.5 = half, 0 = none.
	internal static class CoinDrops
	{
		internal static BepInEx.Configuration.ConfigEntry<float> Multiplier;
		/// <summary>
		/// Session totals of coins before and after scaling, summed in Scale; Status shows them
		/// only once seen is above zero.
		/// </summary>
		private static long seen;
		private static long kept;

		internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
		{
			Multiplier = cfg.Bind("24 - Coin Drops", "Coin drop multiplier", 1f,
				new BepInEx.Configuration.ConfigDescription(
					"Scales coins dropped by creatures, chests and other drop tables. 1 = unchanged, 0.5 = half, 0 = none. Trader prices are not affected. Works right away.",
					new BepInEx.Configuration.AcceptableValueRange<float>(0f, 3f)));
		}

		internal static string Status()
		{
			float m = Multiplier.Value;
			if (Mathf.Approximately(m, 1f)) return "off (multiplier 1 = normal coins)";
			return "on (coins x" + m.ToString("0.##") + (seen > 0L ? ", this session " + kept + " of " + seen + " coins dropped" : "") + ")";
		}

		internal static void Patch(Harmony h)
		{
			// each of these hands back a drop list; the coin entries in it are rescaled
			h.Patch(AccessTools.Method(typeof(CharacterDrop), "GenerateDropList"), postfix: new HarmonyMethod(AccessTools.Method(typeof(CoinDrops), nameof(AfterCharacter))));
			// Every declared overload is checked by name and return type, so each list-returning
			// variant gets the postfix matching its element type.
			foreach (MethodInfo mi in AccessTools.GetDeclaredMethods(typeof(DropTable)))
			{
				if (mi.Name == "GetDropList" && mi.ReturnType == typeof(List<GameObject>))
					h.Patch(mi, postfix: new HarmonyMethod(AccessTools.Method(typeof(CoinDrops), nameof(AfterObjects))));
				else if (mi.Name == "GetDropListItems" && mi.ReturnType == typeof(List<ItemDrop.ItemData>))
					h.Patch(mi, postfix: new HarmonyMethod(AccessTools.Method(typeof(CoinDrops), nameof(AfterItems))));
			}
		}

		private static bool Active { get { return !Mathf.Approximately(Multiplier.Value, 1f); } }

		private static bool IsCoin(GameObject go)
		{
			return go != null && go.name == "Coins";
		}

		// Rounds the scaled amount down, then adds one with the leftover chance as a weight.
		private static int Scale(int amount)
		{
			if (amount <= 0) return amount;
			// Max clamps negatives to zero. Example: amount 5 at 0.5 gives 2.5, so whole is 2 and
			// becomes 3 half the time, averaging 2.5.
			float scaled = amount * Mathf.Max(0f, Multiplier.Value);
			int whole = Mathf.FloorToInt(scaled);
			if (UnityEngine.Random.value < scaled - whole) whole++;
			seen += amount;
			kept += whole;
			return whole;
		}

		private static void AfterCharacter(List<KeyValuePair<GameObject, int>> __result)
		{
			if (!Active || __result == null) return;
			try
			{
				// Walking backwards lets RemoveAt drop an entry without shifting those still to
				// visit; a KeyValuePair can't be edited, so a new one replaces it.
				for (int i = __result.Count - 1; i >= 0; i--)
				{
					KeyValuePair<GameObject, int> e = __result[i];
					if (!IsCoin(e.Key)) continue;
					int n = Scale(e.Value);
					if (n <= 0) __result.RemoveAt(i);
					else __result[i] = new KeyValuePair<GameObject, int>(e.Key, n);
				}
			}
			catch (Exception e) { Plugin.Log.LogWarning("Coin Drops: " + e.Message); }
		}

		private static void AfterObjects(List<GameObject> __result)
		{
			if (!Active || __result == null) return;
			try
			{
				List<GameObject> extras = new List<GameObject>();
				for (int i = __result.Count - 1; i >= 0; i--)
				{
					if (!IsCoin(__result[i])) continue;
					// Each coin object counts as one coin, so at 2.5 Scale yields 2 or 3; the
					// extra copies are appended only after the loop, so the backward walk never
					// revisits them.
					int n = Scale(1);
					if (n == 0) __result.RemoveAt(i);
					for (int c = 1; c < n; c++) extras.Add(__result[i]); // an object fills nothing but its own stack of 1
				}
				__result.AddRange(extras);
			}
			catch (Exception e) { Plugin.Log.LogWarning("Coin Drops: " + e.Message); }
		}

		private static void AfterItems(List<ItemDrop.ItemData> __result)
		{
			if (!Active || __result == null) return;
			try
			{
				for (int i = __result.Count - 1; i >= 0; i--)
				{
					ItemDrop.ItemData d = __result[i];
					// Items are recognised by their shared name token, not by object name, and
					// their stack is changed in place.
					if (d == null || d.m_shared == null || d.m_shared.m_name != "$item_coins") continue;
					int n = Scale(d.m_stack);
					if (n <= 0) __result.RemoveAt(i);
					else d.m_stack = n;
				}
			}
			catch (Exception e) { Plugin.Log.LogWarning("Coin Drops: " + e.Message); }
		}
	}
}
