using System.IO;
using StorageMaster.Example;
using Xunit;

// The plugin keeps static state, as a plugin loaded once a process does: it is loaded once, and the
// tests run one at a time, each in a world of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StorageMaster.Tests
{
    public static class Host
    {
        /// <summary>
        /// A folder new to each run, so the config file that ConfigText reads is written by this
        /// process alone.
        /// </summary>
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "storagemaster-tests-" + System.Guid.NewGuid().ToString("N"));

        /// <summary>
        /// A static constructor runs once, before Host is first used, so the plugins load once
        /// whichever test starts first.
        /// </summary>
        static Host()
        {
            World.LoadPlugins(true, ConfigFolder);
        }

        public static string ConfigText => File.ReadAllText(Path.Combine(ConfigFolder, Plugin.Guid + ".cfg"));

        /// <summary>A new world, its output kept for the test to read.</summary>
        public static World NewWorld()
        {
            return new World { Out = new StringWriter() };
        }

        public static string Output(this World world)
        {
            return world.Out.ToString();
        }

        /// <summary>Runs the commands, one a line, and gives what they printed.</summary>
        public static string Play(this World world, string commands)
        {
            // Output before this call is left out, so the string holds only what these commands
            // printed.
            int from = world.Output().Length;
            foreach (string line in commands.Split('\n'))
            {
                world.Run(line);
            }
            return world.Output().Substring(from);
        }
    }
}
