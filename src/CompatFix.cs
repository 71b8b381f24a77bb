using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace DemigodModTweaks
{
	// Mods compiled against an older Valheim break after a game update: their prefixes and
	// postfixes call methods that no longer exist. That one mod's Harmony pass is then aborted and
	// stops patching the rest of the game - the crafting and cooking stations lose their menus.
	// This works out which of Harmony's loaded patches reference a method the game no longer has
	// and removes that single patch, so everything else keeps working. It reads each patch's IL
	// once and resolves the members it references. Patches from this mod itself are left alone.
	// One removal is logged per bad patch.
	internal static class CompatFix
	{
		internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;

		private static Harmony ours;

		// patch methods already checked, with their verdict (why broken, or null) - a patch's verdict never changes
		private static readonly Dictionary<MethodInfo, string> checkedPatches = new Dictionary<MethodInfo, string>();

		// every opcode by its raw value, read from the OpCodes table
		private static readonly Dictionary<short, OpCode> ops = BuildOpTable();

		// patches the IL check does not catch. Matched only against the exact plugin and version,
		// so the same patch in an updated mod is left untouched.
		private static readonly string[][] KnownBroken =
		{
			new[] { "com.odinplus.potionsplus", "4.3.9", "PotionsPlus.PotionsPlus+ApplyAlchemySkillOnAlchemyTableCrafting", "Prefix" },
			new[] { "com.odinplus.potionsplus", "4.3.9", "PotionsPlus.PotionsPlus+ApplyAlchemySkillOnAlchemyTableCrafting", "Postfix" },
			new[] { "blacks7ar.LazyVikings", "1.2.4", "LazyVikings.Patches.CookingStationPatch", "UpdateCooking_Prefix" },
			new[] { "flueno.SmartContainers", "1.7.0", "SmartContainers.Inventory_Patch", "Postfix" },
			new[] { "flueno.SmartContainers", "1.7.0", "SmartContainers.Gui_Patch", "Postfix" },
			new[] { "flueno.SmartContainers", "1.7.0", "SmartContainers.Container_OnStackAll_Patch", "Postfix" },
		};

		internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
		{
			Enabled = cfg.Bind("7 - Compat Fix", "Enabled", true,
				"Removes other mods' patches that would crash because the game updated (they call game methods that no longer exist). "
				+ "Example on Valheim 1.0.21: PotionsPlus broke all crafting, LazyVikings broke cooking stations, Smart Containers broke item moves. "
				+ "Each removal is listed in the BepInEx log as 'Compat Fix: removed ...'. Turn off only to test. Needs a restart to take effect.");
		}

		private static readonly Assembly gameAsm = typeof(Player).Assembly;

		private static Dictionary<short, OpCode> BuildOpTable()
		{
			Dictionary<short, OpCode> table = new Dictionary<short, OpCode>();
			foreach (FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
				if (f.FieldType == typeof(OpCode)) { OpCode op = (OpCode)f.GetValue(null); table[op.Value] = op; }
			return table;
		}

		internal static void Init(Harmony h)
		{
			ours = h;
		}

		internal static void Tick()
		{
			if (!Enabled.Value || UnityEngine.Time.unscaledTime < nextScan) return;
			nextScan = UnityEngine.Time.unscaledTime + 10f; // rescans also catch patches added by mods that load later
			Scan();
		}

		private static string KnownBrokenReason(MethodInfo pm)
		{
			if (pm.DeclaringType == null) return null;
			foreach (string[] e in KnownBroken)
			{
				// Entry layout: plugin GUID, exact version, declaring type full name, method name.
				if (pm.DeclaringType.FullName != e[2] || pm.Name != e[3]) continue;
				PluginInfo info;
				if (!Chainloader.PluginInfos.TryGetValue(e[0], out info)) continue;
				if (info.Metadata.Version.ToString() != e[1]) continue;
				return "a game method changed by the Valheim 1.0.21 update (known issue in " + info.Metadata.Name + " " + e[1] + ")";
			}
			return null;
		}

		internal static void Scan()
		{
			try
			{
				// snapshot first: removing a patch edits Harmony's live lists
				List<MethodBase> all = new List<MethodBase>(Harmony.GetAllPatchedMethods());
				foreach (MethodBase orig in all)
				{
					Patches info = Harmony.GetPatchInfo(orig);
					if (info == null) continue;
					// The list is copied because Unpatch edits the prefix, postfix and finalizer
					// lists being read.
					foreach (Patch p in new List<Patch>(info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers)))
					{
						MethodInfo pm = p.PatchMethod;
						if (pm == null || p.owner == Plugin.GUID) continue;
						// Each patch method is judged once across all scans and its verdict kept,
						// so a broken one is removed from every method it patches, now and later.
						// The IL check comes first. The fixed list is consulted only when all of
						// the IL resolves.
						string why;
						if (!checkedPatches.TryGetValue(pm, out why)) checkedPatches[pm] = why = FindMissing(pm, 0, new HashSet<MethodBase>()) ?? KnownBrokenReason(pm);
						if (why == null) continue;
						try
						{
							// Unpatch with a method reference removes that one patch whatever its
							// owner, through this mod's Harmony instance.
							ours.Unpatch(orig, pm);
							removedTotal++;
							Plugin.Log.LogWarning("Compat Fix: removed broken patch " + Describe(pm) + " (mod '" + p.owner + "') from " + Describe(orig) + ". It calls " + why + ", which this Valheim version no longer has.");
						}
						catch (Exception e) { Plugin.Log.LogError("Compat Fix: could not remove " + Describe(pm) + " from " + Describe(orig) + ": " + e.Message); }
					}
				}
			}
			catch (Exception e) { Plugin.Log.LogWarning("Compat Fix scan failed: " + e.Message); }
		}

		private static int removedTotal;

		private static float nextScan;

		// True if some word in the message names a type of the game's own assembly.
		private static bool IsGameMember(string msg)
		{
			if (string.IsNullOrEmpty(msg)) return false;
			// The split runs on characters that cannot belong to a type name. Dot, plus, slash and
			// backtick are kept so nested and generic names stay whole.
			foreach (string raw in System.Text.RegularExpressions.Regex.Split(msg, "[^A-Za-z0-9_+./`]"))
			{
				// Reflection writes nested types with '+', so the '/' form is converted.
				string c = raw.Trim('.', '\'', '"').Replace('/', '+');
				while (c.Length > 0)
				{
					try { if (gameAsm.GetType(c, false) != null) return true; } catch { }
					// Example: "Ns.Type.Member" is tried whole, then "Ns.Type", then "Ns".
					int i = c.LastIndexOf('.');
					if (i <= 0) break;
					c = c.Substring(0, i);
				}
			}
			return false;
		}

		// Walks a method's IL and resolves every member it references. Returns a description of the
		// first member that won't resolve, or null if all fine.
		private static string FindMissing(MethodBase m, int depth, HashSet<MethodBase> seen)
		{
			// seen stops cycles and repeat visits to shared callees. Abstract methods have no body
			// to read.
			if (m == null || !seen.Add(m) || m.IsAbstract) return null;
			byte[] il;
			try { MethodBody b = m.GetMethodBody(); if (b == null) return null; il = b.GetILAsByteArray(); }
			catch { return null; }
			if (il == null) return null;

			Module mod = m.Module;
			// This is the generic context for ResolveMember. Without it, tokens that refer to type
			// parameters do not resolve.
			Type[] typeArgs = m.DeclaringType != null && m.DeclaringType.IsGenericType ? m.DeclaringType.GetGenericArguments() : null;
			Type[] methArgs = m.IsGenericMethod ? m.GetGenericArguments() : null;

			int ip = 0;
			while (ip < il.Length)
			{
				// A single-byte opcode is its own key. The byte 0xFE prefixes a second byte.
				short code = il[ip++];
				if (code == 254 && ip < il.Length) code = (short)(0xFE00 | il[ip++]); // two-byte opcode
				OpCode op;
				if (!ops.TryGetValue(code, out op)) return null; // couldn't decode: don't judge
				switch (op.OperandType)
				{
					case OperandType.InlineNone: break;
					case OperandType.ShortInlineI:
					case OperandType.ShortInlineVar:
					case OperandType.ShortInlineBrTarget: ip += 1; break;
					case OperandType.InlineVar: ip += 2; break;
					case OperandType.InlineI8:
					case OperandType.InlineR: ip += 8; break;
					case OperandType.InlineSwitch:
						// The switch operand is a 4-byte count followed by that many 4-byte
						// targets. Example: n = 3 skips 16 bytes.
						int n = BitConverter.ToInt32(il, ip); ip += 4 + 4 * n; break;

					case OperandType.InlineMethod:
					case OperandType.InlineField:
					case OperandType.InlineType:
					case OperandType.InlineTok:
					{
						// Token operand: 4 bytes, with the top byte naming the metadata table.
						int token = BitConverter.ToInt32(il, ip); ip += 4;
						MemberInfo mi; MethodBase cm;
						try { mi = mod.ResolveMember(token, typeArgs, methArgs); }
						catch (MissingMemberException x)
						{
							// At the top level any missing member counts. Deeper in, only members of
							// the game itself count; optional third-party libraries are not judged.
							if (depth == 0) return x.Message.Replace("Method not found: ", "").Replace("Field not found: ", "");
							if (IsGameMember(x.Message)) return x.Message.Replace("Method not found: ", "").Replace("Field not found: ", "");
							break;
						}
						catch (TypeLoadException tl)
						{
							// a type that no longer loads; deeper in, only when it comes from the game
							if (depth == 0 || tl.Message.IndexOf("assembly_valheim", StringComparison.OrdinalIgnoreCase) >= 0) return "type " + tl.TypeName;
							break;
						}
						catch (ArgumentException)
						{
							// a member reference that won't resolve: judged only if the JIT also refuses the method
							if (depth == 0 && (token >> 24) == 0x0A && WontCompile(m)) return "a member that no longer exists (token 0x" + token.ToString("X8") + ")";
							break; // any other bad token: don't judge
						}
						catch { break; } // unloaded optional type etc: don't judge
						cm = mi as MethodBase;
						// Recursion follows only method calls in the same module and stops at
						// depth 4. This keeps the walk inside the patch's own mod and bounded.
						if (cm == null || depth >= 4 || cm.Module != m.Module || op.OperandType != OperandType.InlineMethod) break;
						string sub = FindMissing(cm, depth + 1, seen);
						if (sub != null) return sub;
						break;
					}
					// The remaining operand types all take 4 bytes: InlineI, InlineBrTarget,
					// InlineString, InlineSig and ShortInlineR.
					default: ip += 4; break;
				}
			}
			return null;
		}

		private static string Describe(MethodBase m)
		{
			return m == null ? "?" : (m.DeclaringType != null ? m.DeclaringType.FullName + "." : "") + m.Name;
		}

		// Can the JIT actually produce runnable code for this method?
		private static bool WontCompile(MethodBase m)
		{
			// PrepareMethod forces a JIT compile. Only a missing member or type counts as a
			// failure. Any other exception leaves the method unjudged.
			try { RuntimeHelpers.PrepareMethod(m.MethodHandle); return false; }
			catch (MissingMemberException) { return true; }
			catch (TypeLoadException) { return true; }
			catch { return false; }
		}

		internal static string Status()
		{
			return removedTotal == 0 ? "no broken patches found" : removedTotal + " broken patch(es) removed (see log)";
		}
	}
}
