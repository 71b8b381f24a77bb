using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace DemigodModTweaks
{
    // Local copy of the ConfigurationManager attribute type, so this plugin
    // compiles without needing the other mod's DLL
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// ConfigurationManager reads these fields by name through reflection, so keep their names
        /// and types unchanged.
        /// </summary>
        public System.Action<ConfigEntryBase> CustomDrawer;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public int? Order;
    }
}
