// The host's part of a game start, shared by the example and the tests: a game folder, the
// chainloader, a small hosted world, frame steps, and console lines typed into the game.
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        public const float FrameTime = 0.02f;

        // The game folder that the build fills: BepInEx/plugins holds the plugin and the mod stand-ins.
        public static string BuiltGameDir
        {
            get
            {
                return typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                    .First(a => a.Key == "GameDir").Value;
            }
        }

        // A new game folder with the built plugins, less those named (by file name).
        public static string NewGameDir(params string[] leaveOut)
        {
            string dir = Path.Combine(Path.GetTempPath(), "dmt-game-" + Path.GetRandomFileName());
            string plugins = Path.Combine(dir, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            foreach (string dll in Directory.GetFiles(Path.Combine(BuiltGameDir, "BepInEx", "plugins"), "*.dll"))
                if (!leaveOut.Contains(Path.GetFileName(dll)))
                    File.Copy(dll, Path.Combine(plugins, Path.GetFileName(dll)));
            return dir;
        }

        // Starts the game in that folder: the chainloader loads the plugins (Awake), one frame runs
        // their Start, then the world is built.
        public static void Boot(string gameDir)
        {
            Paths.SetGameRoot(gameDir);
            Chainloader.Start();
            Step();
            World.Build();
            Step();
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Loop.Step(FrameTime);
        }

        public static void StepSeconds(float seconds) { Step(Mathf.CeilToInt(seconds / FrameTime)); }

        // A line of input: "key LeftShift+G" holds those keys for one frame; any other line is
        // typed into the game console.
        public static void Type(string line)
        {
            line = line.Trim();
            if (line.Length == 0) return;
            if (line.StartsWith("key "))
            {
                Input.Press(line.Substring(4).Split('+').Select(k => (KeyCode)System.Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray());
                Step();
                return;
            }
            global::Console.instance.TryRunCommand(line);
            Step();
        }
    }
}
