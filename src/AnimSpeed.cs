/*
 * Registers GemRework.AttackAnimSpeed with an optional external animation speed manager, found
 * only by reflection so nothing breaks when that assembly is absent. Ok becomes true only after
 * Add has been invoked; a missing type or method returns early and leaves it false, and exceptions
 * are logged as a warning.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DemigodModTweaks
{
    // Attack speed per gem: registers the gem attack speed with the Animation Speed Manager, if that mod is installed.
    internal static class AnimSpeed
    {
        internal static bool Ok;

        internal static void Hook()
        {
            try
            {
                Type mgr = Type.GetType("AnimationSpeedManager, AnimationSpeedManager");
                if (mgr == null) return;
                Type handler = mgr.GetNestedType("Handler");
                MethodInfo add = mgr.GetMethod("Add", BindingFlags.Static | BindingFlags.Public);
                if (handler == null || add == null) return;
                // CreateDelegate throws if AttackAnimSpeed's signature doesn't match Handler, and
                // the catch below turns that into a warning.
                Delegate d = Delegate.CreateDelegate(handler,
                    typeof(GemRework).GetMethod("AttackAnimSpeed", BindingFlags.Static | BindingFlags.NonPublic));
                add.Invoke(null, new object[] { d, 400 });
                Ok = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gem Rework: attack speed hook failed: " + e.Message);
            }
        }
    }
}
