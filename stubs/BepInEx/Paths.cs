// Stand-in for BepInEx's Paths: the game root and the BepInEx folders under it.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>
        /// Null until SetGameRoot runs; BepInEx fills it before plugins load.
        /// </summary>
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get { return Path.Combine(GameRootPath, "BepInEx"); } }
        public static string PluginPath { get { return Path.Combine(BepInExRootPath, "plugins"); } }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }

        public static void SetGameRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            Directory.CreateDirectory(PluginPath);
            Directory.CreateDirectory(ConfigPath);
        }
    }
}
