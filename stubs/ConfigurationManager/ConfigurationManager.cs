// Stand-in for the configuration manager mod: F1 opens its window, which draws every plugin's
// settings on that frame (a section line, then "Key = value" per entry). An entry whose tags hold
// an object with a CustomDrawer field (read by name) is drawn by calling that drawer instead.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ConfigurationManager
{
    [BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "18.0")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        bool draw;

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.F1)) draw = true;
        }

        void OnGUI()
        {
            if (!draw) return;
            draw = false;
            foreach (PluginInfo info in Chainloader.PluginInfos.Values.Where(i => i.Instance != null))
            {
                GUILayout.Label(info.Metadata.Name + " " + info.Metadata.Version);
                foreach (var section in info.Instance.Config.Select(kv => kv.Value).GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    GUILayout.Label("[" + section.Key + "]");
                    foreach (ConfigEntryBase entry in section)
                    {
                        Action<ConfigEntryBase> drawer = CustomDrawer(entry);
                        if (drawer != null) drawer(entry);
                        else GUILayout.Label(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    }
                }
            }
        }

        static Action<ConfigEntryBase> CustomDrawer(ConfigEntryBase entry)
        {
            foreach (object tag in entry.Description.Tags)
            {
                FieldInfo f = tag?.GetType().GetField("CustomDrawer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null && f.GetValue(tag) is Action<ConfigEntryBase> d) return d;
            }
            return null;
        }
    }
}
