// Boots the game once for the tests, the way the example does, in a new game folder; and runs
// the example as its own process for a start with other plugins or settings.
using System.Diagnostics;
using System.IO;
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
