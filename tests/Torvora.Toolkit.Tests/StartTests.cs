/*
 * Checks the plugin's start-up: a clean first load, a one-time migration of legacy config files,
 * and refusal to load beside a plugin with the legacy GUID. The legacy GUID and folder are read
 * from the built plugin's own field constants through Constant, so the tests always use whatever
 * the plugin declares. Runs are created without starting them when files must be in place before
 * the first load.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Xunit;

namespace Torvora.Toolkit.Tests
{
    public class StartTests
    {
        /// <summary>A constant of the built plugin (the legacy GUID and folder), read from its metadata.</summary>
        private static string Constant(string name)
        {
            // Reads the assembly's metadata without loading it. The field's default-value blob
            // holds the string constant as UTF-16, read for the blob's full length.
            using var pe = new PEReader(File.OpenRead(GameRun.Plugin));
            var metadata = pe.GetMetadataReader();
            // First throws if no field has this name.
            var field = metadata.FieldDefinitions.Select(metadata.GetFieldDefinition).First(f => metadata.GetString(f.Name) == name);
            var blob = metadata.GetBlobReader(metadata.GetConstant(field.GetDefaultValue()).Value);
            return blob.ReadUTF16(blob.Length);
        }

        [Fact]
        public void LoadsOnAnEmptyFolderWithItsSettingsAndHooks()
        {
            using var game = new GameRun().Start();
            Assert.Contains("Torvora's Toolkit 1.0.1 loaded; defaults preserve vanilla.", game.Output);
            string cfg = game.Read("BepInEx/config/dev.torvora.toolkit.cfg");
            foreach (string entry in new[] { "Hotkey = F7", "Enabled = True", "DeveloperMenu = True", "AdvancedMenu = False" }) Assert.Contains(entry, cfg);
            // The migration marker is written even when there is nothing to migrate.
            Assert.True(File.Exists(game.File("BepInEx/config/ElveDor/.migration-v1-complete")));
            string hooks = game.Send("key F7\nclick Advanced\nclick Diagnostics\nscreen");
            Assert.Contains("LevelGenerator.Start : installed", hooks);
            Assert.DoesNotContain("FAILED", hooks);
        }

        [Fact]
        public void MigratesLegacyFilesOnceWithoutOverwriting()
        {
            var game = new GameRun();
            string config = game.File("BepInEx/config"), legacy = Path.Combine(config, Constant("LegacyDirectory"));
            Directory.CreateDirectory(legacy);
            Directory.CreateDirectory(Path.Combine(config, "ElveDor"));
            File.WriteAllText(Path.Combine(legacy, "settings.json"), "{ \"enemy/*/max active\": 4 }");
            File.WriteAllText(Path.Combine(legacy, "profile_old.json"), "{ \"enemy/*/max spawns\": 9 }");
            File.WriteAllText(Path.Combine(legacy, "profile_kept.json"), "{ }");
            File.WriteAllText(Path.Combine(legacy, "notes.txt"), "not a rule file");
            // This profile already exists in the new folder, so migration must keep it rather than
            // copy the legacy one over it.
            File.WriteAllText(Path.Combine(config, "ElveDor/profile_kept.json"), "{ \"loot/*/max count\": 1 }");
            File.WriteAllText(Path.Combine(config, Constant("LegacyGuid") + ".cfg"), "[General]\nHotkey = F9\nAdvancedMenu = true\n");
            using (game.Start())
            {
                // Two files are counted, settings.json and profile_old.json. profile_kept.json is
                // skipped and notes.txt is not copied.
                Assert.Contains("Configuration migration complete: 2 rule/profile file(s), preferences copied=True.", game.Output);
                // The F9 hotkey and the advanced menu come from the legacy .cfg, and the legacy
                // cap of 4 is live.
                Assert.Contains("Maximum alive at once  Live: 4", game.Send("key F9\nscreen"));
            }
            Assert.Contains("Hotkey = F9", game.Read("BepInEx/config/dev.torvora.toolkit.cfg"));
            Assert.Contains("max spawns", game.Read("BepInEx/config/ElveDor/profile_old.json"));
            Assert.Contains("max count", game.Read("BepInEx/config/ElveDor/profile_kept.json"));
            Assert.False(File.Exists(game.File("BepInEx/config/ElveDor/notes.txt")));
            // Deleting the migrated settings and starting again shows the migration runs only
            // once: there is no message and the file is not recreated.
            File.Delete(game.File("BepInEx/config/ElveDor/settings.json"));
            using (game.Start()) Assert.DoesNotContain("migration", game.Output);
            Assert.False(File.Exists(game.File("BepInEx/config/ElveDor/settings.json")));
        }

        [Fact]
        public void IsRefusedBesideAPluginOfTheLegacyGuid()
        {
            var game = new GameRun();
            string guid = Constant("LegacyGuid");
            Directory.CreateDirectory(game.File("BepInEx/plugins"));
            var bepInEx = Assembly.LoadFrom(Path.Combine(GameRun.Root, "stubs/Game/bin/Debug/net10.0/BepInEx.dll"));
            // Builds a BaseUnityPlugin subclass in memory, marked with the legacy GUID, and saves
            // it into plugins before the first start.
            var assembly = new PersistedAssemblyBuilder(new AssemblyName("LegacyPlugin"), typeof(object).Assembly);
            var type = assembly.DefineDynamicModule("LegacyPlugin").DefineType("LegacyPlugin", TypeAttributes.Public, bepInEx.GetType("BepInEx.BaseUnityPlugin", true));
            type.SetCustomAttribute(new CustomAttributeBuilder(bepInEx.GetType("BepInEx.BepInPlugin", true).GetConstructors()[0], new object[] { guid, "Legacy plugin", "0.9.0" }));
            type.DefineDefaultConstructor(MethodAttributes.Public);
            type.CreateType();
            assembly.Save(game.File("BepInEx/plugins/LegacyPlugin.dll"));
            using (game.Start())
            {
                Assert.Contains("Could not load [Torvora's Toolkit 1.0.1] because it is incompatible with: " + guid, game.Output);
                Assert.DoesNotContain("defaults preserve vanilla", game.Output);
                Assert.DoesNotContain("TORVORA'S TOOLKIT", game.Send("key F7\nscreen"));
            }
            // The refused plugin never writes its config file.
            Assert.False(File.Exists(game.File("BepInEx/config/dev.torvora.toolkit.cfg")));
        }
    }
}
