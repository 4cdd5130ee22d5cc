/*
 * Checks plugin startup and the command harness the other tests rely on. The first test reads the
 * saved config for default entries and Harmony's owners of Inventory.StackAll, unloads the plugin
 * through OnDestroy, and re-patches in finally so the tests after it still run against a patched
 * game. The second plays one script mixing valid and invalid commands and matches the printed
 * result.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using StorageMaster.Example;
using Xunit;

namespace StorageMaster.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Loaded_WritesItsSettingsAtTheirDefaults_AndPatchesTheGameUntilDestroyed()
        {
            Host.NewWorld();
            string config = Host.ConfigText;
            Assert.Contains("[Hotkeys]", config);
            Assert.Contains("Storage = F1 + LeftShift", config);
            Assert.Contains("SortMode = NameAsc", config);
            Assert.Contains("MaxChests = 24", config);

            MethodInfo stackAll = AccessTools.Method(typeof(Inventory), nameof(Inventory.StackAll));
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(stackAll).Owners);

            Plugin plugin = (Plugin)Chainloader.PluginInfos[Plugin.Guid].Instance;
            try
            {
                // OnDestroy is private, so it is found by name and invoked through reflection.
                AccessTools.Method(typeof(Plugin), "OnDestroy").Invoke(plugin, null);
                // GetPatchInfo may return null once nothing patches the method, hence the empty
                // fallback.
                Assert.DoesNotContain(Plugin.Guid, Harmony.GetPatchInfo(stackAll)?.Owners ?? Enumerable.Empty<string>());
            }
            finally
            {
                new Harmony(Plugin.Guid).PatchAll(typeof(Plugin).Assembly);
            }
        }

        [Fact]
        public void Host_PlaysCommands_PrintingWhatThePlayerSeesAndSayingWhatItCannotDo()
        {
            World world = Host.NewWorld();
            string output = world.Play(
                "give wood 20 0 2\ngive stone 10 0 1\ngive wood 25 3 2\nchest A 3\nput A wood 5\n"
                + "key LeftShift+F4\nfly away\nclick No such thing\nshow\ntab\nui");

            // The wood at (0,2) and (3,2) makes 20 + 25 = 45 in one stack, so the sort reports 1
            // stack merged.
            Assert.Contains("» Inventory sorted by Name A-Z\n  1 stack merged", output);
            Assert.Contains("unknown command: fly away", output);
            Assert.Contains("no such button: No such thing", output);
            Assert.Matches(@"inventory \(8x6\):\n.*\n  stone 10 +\|wood 45 +\|\.", output);
            Assert.Matches(@"chest A \(5x2\):\n.*\n  wood 5 ", output);
            Assert.Contains("button btn_Sort: \"Sort\"", output);
        }
    }
}
