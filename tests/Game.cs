// Boots the game once for the tests, the way the example does, in a new game folder; and runs
// the example as its own process for a start with other plugins or settings.
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class Game
    {
        public string Dir { get; }

        public Game()
        {
            Dir = Host.NewGameDir();
            Host.Boot(Dir);
        }

        public string Log { get { return File.ReadAllText(Path.Combine(Dir, "BepInEx", "LogOutput.log")); } }

        // What the console printed while a ran.
        public static string Output(System.Action a)
        {
            TextWriter old = System.Console.Out;
            StringWriter w = new StringWriter();
            System.Console.SetOut(w);
            try { a(); } finally { System.Console.SetOut(old); }
            return w.ToString();
        }

        // The lines the configuration manager draws when F1 is pressed.
        public static string Drawn()
        {
            StringBuilder sb = new StringBuilder();
            System.Action<string> old = GUILayout.Output;
            GUILayout.Output = line => sb.AppendLine(line);
            try { Host.Type("key F1"); } finally { GUILayout.Output = old; }
            return sb.ToString();
        }

        public string ConfigFile(string name) { return Path.Combine(Dir, "BepInEx", "config", name); }

        // Starts the example in that game folder, types the lines into it and returns what it printed.
        public static string RunExample(string gameDir, params string[] lines)
        {
            var psi = new ProcessStartInfo("dotnet", "\"" + typeof(Host).Assembly.Location + "\" \"" + gameDir + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (Process p = Process.Start(psi))
            {
                foreach (string line in lines) p.StandardInput.WriteLine(line);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<Game> { }
}
