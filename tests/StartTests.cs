/*
 * Starts the game with this plugin and checks that it loads, writes every numbered config section
 * and logs its features as ready, and that an edited value survives a restart within its allowed
 * range.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using Example;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class StartTests
    {
        readonly Game game;
        public StartTests(Game game) { this.game = game; }

        [Fact]
        public void PluginStartsWritesEverySectionAndLogsEachFeature()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("nordara.demigodmod.tweaks"));
            string cfg = File.ReadAllText(game.ConfigFile("nordara.demigodmod.tweaks.cfg"));
            // Section numbers are read from headers like [12 - Name] and sorted, so file order
            // doesn't matter. The expected set is 0 to 28 plus 30, and a repeated number fails the
            // check.
            var sections = Regex.Matches(cfg, @"^\[(\d+) - ", RegexOptions.Multiline).Select(m => int.Parse(m.Groups[1].Value)).ToList();
            Assert.Equal(Enumerable.Range(0, 29).Append(30), sections.OrderBy(n => n));
            Assert.Contains("[0 - Status]", cfg);
            Assert.Contains("[30 - Shared Vikings]", cfg);
            Assert.Contains("Ranged Balance ready.", game.Log);
            Assert.Contains("Coin Drops ready.", game.Log);
        }

        [Fact]
        public void SavedValueHoldsOnTheNextStartAndIsClamped()
        {
            string dir = Host.NewGameDir();
            Game.RunExample(dir);
            string path = Path.Combine(dir, "BepInEx", "config", "nordara.demigodmod.tweaks.cfg");
            Assert.Contains("Coin drop multiplier = 1", File.ReadAllText(path));

            File.WriteAllText(path, File.ReadAllText(path).Replace("Coin drop multiplier = 1", "Coin drop multiplier = 0.5"));
            // On the next start 0.5 is kept as written, while 5 comes back as 3, the top of the
            // allowed range.
            Assert.Contains("Coin drop multiplier = 0.5", Game.RunExample(dir, "key F1"));

            File.WriteAllText(path, File.ReadAllText(path).Replace("Coin drop multiplier = 0.5", "Coin drop multiplier = 5"));
            Assert.Contains("Coin drop multiplier = 3", Game.RunExample(dir, "key F1"));
        }
    }
}
