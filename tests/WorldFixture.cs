using System.IO;
using PingMaker.Example;
using Xunit;

// The mod keeps static state, so the tests run one at a time, each on a fresh world.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PingMaker.Tests
{
    public static class WorldFixture
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", PingMakerPlugin.ModGUID + ".cfg");

        /// <summary>A fresh world with default settings, as the start joins it; its output is kept in Log.</summary>
        public static World NewWorld(out StringWriter log, string playerName = "Bjorn")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.Delete(ConfigPath);
            log = new StringWriter();
            return World.Start(playerName, log);
        }

        public static void Run(this World world, params string[] commands)
        {
            foreach (string command in commands)
            {
                world.Execute(command);
            }
        }
    }
}
