using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Torvora.Toolkit.Tests
{
    /// <summary>The optional mods: external spawn guards (J20), the mutation adapter (J21), REPOLib's part of the Developer tab (J17) and the valuable suite (J18), and the rules under them.</summary>
    public class ModTests
    {
        /// <summary>
        /// Written by the automatic valuable tests; J18 checks that it does not exist before the
        /// disposable-save confirmation.
        /// </summary>
        private const string ValuableReport = "BepInEx/config/ElveDor/QA/qa-live-valuables-latest.txt";

        /// <summary>Starts the game with these mods, the rules saved in settings.json and the mutation mod rolling on every first spawn.</summary>
        private static GameRun StartWithMods(string json, params string[] mods)
        {
            var game = new GameRun();
            // The config folder and the mutation mod's cfg are written before StartWith, so the
            // file is in place when the game starts.
            Directory.CreateDirectory(game.File("BepInEx/config"));
            File.WriteAllText(game.File("BepInEx/config/com.matsu.repomutations.cfg"), "[General]\nNaturalChancePercent = 100\n");
            // Each mod becomes a pair of arguments; for example, mods A and B give --with-mod A
            // --with-mod B.
            return game.StartWith(json, mods.SelectMany(mod => new[] { "--with-mod", mod }).ToArray());
        }

        /// <summary>On the open Advanced menu: at most one Brute alive at once and four Brass Lamps per map.</summary>
        private static void CapBruteAndBrassLamp(GameRun game)
        {
            game.Send("click Monsters\nclick Brute");
            game.Rule("Maximum alive at once", "1");
            game.Send("click Valuables\nclick Brass Lamp");
            game.Rule("Maximum valuables per map", "4");
        }

        [Fact]
        public void J17_DeveloperSpawnsThroughREPOLibUnderTheCaps()
        {
            using var game = new GameRun().Start("--with-mod", "REPOLib");
            game.Send("level 1\nkey F7\nclick Advanced");
            CapBruteAndBrassLamp(game);
            game.Send("click Apply & save\nclick Developer\nclick Brute\nclick Brass Lamp");
            // The second Brute request comes after wait 0.5, when the first Brute counts against
            // the cap of one; afterwards only one Brute is active.
            string spawned = game.Send("click Spawn selected monster\nwait 0.5\nclick Spawn selected monster\nclick Spawn selected valuable\nclick Spawn selected valuable\nenemies");
            Assert.Contains("Brute spawn #1", spawned);
            Assert.Contains("Developer spawn blocked: Brute active or lifetime cap", spawned);
            Assert.Single(Regex.Matches(spawned, "Brute  active"));
            // The spawned lamp is counted as the fourth on the map, so the cap of four refuses the
            // next one.
            Assert.Contains("Brass Lamp external valuable #4", spawned);
            Assert.Contains("Developer valuable spawn blocked by limits", spawned);
            // The Dashboard counts include nothing from the refused requests.
            string dashboard = game.Send("click Dashboard\nwait 2\nscreen");
            Assert.Contains("Brute: 1", dashboard);
            Assert.Contains("Brass Lamp: 4", dashboard);
        }

        [Fact]
        public void J18_ValuableSuitePassesAfterTheDisposableSaveConfirmation()
        {
            using var game = new GameRun().Start("--with-mod", "REPOLib");
            game.Send("level 1\nkey F7\nclick Developer\nclick Brass Lamp\nclick Run automatic valuable tests\nwait 1");
            // Without the confirmation, the suite writes no report.
            Assert.False(File.Exists(game.File(ValuableReport)));
            game.Send("click I am in a disposable single-player test save\nclick Run automatic valuable tests\nwait 3");
            string report = game.Read(ValuableReport);
            Assert.Matches(@"PASS=\d+ FAIL=0 WARN=0", report);
            foreach (string check in new[] { "External disabled valuable", "External per-type valuable cap", "External global valuable cap", "External permitted valuable", "Native valuable value initialization", "Global generated loot budget clamps actual value" })
                Assert.Contains("[PASS] " + check + " |", report);
        }

        [Fact]
        public void J20_LobbyWardenSpawnsObeyTheCapsAndAreCounted()
        {
            using var game = new GameRun().Start("--with-mod", "LobbyWarden");
            // With the warden mod present, its spawner hook is listed as installed under
            // Diagnostics.
            Assert.Contains("LobbyWarden.Spawner.Make : installed", game.Send("key F7\nclick Advanced\nclick Diagnostics\nscreen"));
            game.Send("level 1");
            CapBruteAndBrassLamp(game);
            // Warden requests meet the same caps as Developer spawns and are refused with their
            // own messages.
            string made = game.Send("click Apply & save\nwarden enemy Brute\nwarden enemy Brute\nwarden valuable Brass Lamp\nwarden valuable Brass Lamp");
            Assert.Contains("Brute spawn #1", made);
            Assert.Contains("Lobby Warden spawn denied: Brute active or lifetime cap", made);
            Assert.Contains("Brass Lamp external valuable #4", made);
            Assert.Contains("Lobby Warden valuable denied: Brass Lamp", made);
            string dashboard = game.Send("click Dashboard\nwait 2\nscreen");
            Assert.Contains("Brute: 1", dashboard);
            Assert.Contains("Brass Lamp: 4", dashboard);
        }

        [Fact]
        public void J21_MutationPageListsTheCatalogAndRulesTheVariants()
        {
            using var game = StartWithMods("{\"enemy/Gnasher/allow\": 0}", "Mutations", "LobbyWarden");
            Assert.Contains("RepoMutantEnemies 2.0.8 adapter ready; 4 mutation definitions", game.Output);
            string page = game.Send("key F7\nclick Advanced\nclick Mutations\nscreen");
            foreach (string name in new[] { "Armored", "Colossal", "Feral", "Swift" }) Assert.Contains("(Mutant: " + name + ")", page);
            game.Send("click Mutant: Armored");
            game.Rule("Allow monster spawning", "Off");
            // With spawning off for Armored, the mutation roll is rejected, and the first enemy
            // stays a plain Stalker.
            string rejected = game.Send("click Apply & save\nlevel 1\nwait 6\nenemies");
            Assert.Contains("Mutant: Armored natural selection rejected: mutation disabled", rejected);
            Assert.Contains("#0 Stalker  active", rejected);
            game.Rule("Allow monster spawning", "Use parent rules");
            game.Rule("First orb value", "20000");
            // Back on parent rules with a 20000 first orb value, the warden's Shade becomes an
            // Armored Shade; killing it as enemy 1 drops an orb at the variant's value.
            string variant = game.Send("click Apply & save\nwarden enemy Shade\nkillenemy 1\nwait 0.5\norbs");
            Assert.Contains("Mutant: Armored / Shade variant spawn #1", variant);
            Assert.Contains("from Armored Shade  $20000", variant);
        }

        [Fact]
        public void MutationModAtAnotherVersionLeavesTheAdapterDisabled()
        {
            using var game = StartWithMods(null, "MutationsOther");
            string hooks = game.Send("key F7\nclick Advanced\nclick Diagnostics\nscreen");
            // A version that has not been validated leaves the adapter disabled, so there is no
            // Mutations tab and no publish hook.
            Assert.Contains("RepoMutantEnemies: version 2.1.0 not validated; adapter disabled", hooks);
            Assert.DoesNotContain("(Mutations)", hooks);
            Assert.DoesNotContain("MutationSelection.Publish : installed", hooks);
        }

        [Fact]
        public void WithoutTheModsEachIntegrationIsMissingAndREPOLibActionsFail()
        {
            using var game = new GameRun().Start();
            string hooks = game.Send("key F7\nclick Advanced\nclick Diagnostics\nscreen");
            // Without the mods, every integration reports as not installed and the Mutations tab
            // is absent.
            foreach (string line in new[] { "Lobby Warden integration: not installed", "REPOLib valuable integration: not installed", "REPOLib enemy integration: not installed", "RepoMutantEnemies: not installed (optional)" })
                Assert.Contains(line, hooks);
            Assert.DoesNotContain("(Mutations)", hooks);
            game.Send("level 1\nclick Developer\nclick Brass Lamp\nclick Spawn selected valuable");
            // The Developer spawn buttons fail with their reasons instead of spawning.
            Assert.Contains("Spawn selected valuable failed: REPOLib required for this developer action", game.Send("screen"));
            game.Send("click Brute\nclick Spawn selected monster");
            Assert.Contains("Spawn selected monster failed: No eligible dormant instance or REPOLib setup", game.Send("screen"));
            // Even after the confirmation, the valuable suite only records a SKIP line when
            // REPOLib is absent.
            game.Send("click I am in a disposable single-player test save\nclick Run automatic valuable tests\nwait 1");
            Assert.Contains("[SKIP] Live valuable suite | REPOLib valuable integration is unavailable", game.Read(ValuableReport));
        }

        /// <summary>External spawns still dormant hold their place under the caps; each spawn and valuable is counted once, whichever hook sees it.</summary>
        [Fact]
        public void ExternalSpawnsReserveTheirPlaceAndAreCountedOnce()
        {
            // Caps for this test: two Stalkers alive, one Brute alive and one Brute ever, and 11
            // valuables in all.
            using var game = StartWithMods("{\"enemy/Stalker/max active\": 2, \"enemy/Brute/max active\": 1, \"enemy/Brute/max spawns\": 1, \"loot/*/max count\": 11}", "REPOLib", "LobbyWarden");
            game.Send("level 1\nkey F7\nclick Advanced\nclick Developer\nclick Stalker\nclick +\nclick +");
            // One Stalker is already on the map, so the developer spawn becomes Stalker #2, and
            // the cap of two refuses any more.
            string developer = game.Send("click Spawn selected monster\nwait 0.5");
            Assert.Contains("Developer spawn blocked: Stalker active or lifetime cap", developer);
            Assert.Contains("Stalker spawn #2", developer);
            // The dormant Brute made by the warden already holds the single Brute place, so the
            // next request is refused; after wait 0.5 the dormant one is active as Brute spawn #1.
            string dormant = game.Send("warden enemy Brute dormant\nwarden enemy Brute\nwait 0.5\nenemies");
            Assert.Contains("Lobby Warden: made Brute (dormant)", dormant);
            Assert.Contains("Lobby Warden spawn denied: Brute active or lifetime cap", dormant);
            Assert.Contains("Brute spawn #1", dormant);
            int brute = int.Parse(Regex.Match(dormant, @"#(\d+) Brute  active").Groups[1].Value);
            // After that Brute is killed, the lifetime cap of one spawn still stops a new one.
            Assert.Contains("Lobby Warden: Brute was not made", game.Send("killenemy " + brute + "\nwarden enemy Brute"));
            // The lamp is both the map's eleventh valuable and its fourth lamp, so the cap of 11
            // refuses the Silver Ring and a second lamp.
            string loot = game.Send("click Brass Lamp\nclick Spawn selected valuable\nwarden valuable Silver Ring\nclick Spawn selected valuable");
            Assert.Contains("Brass Lamp external valuable #4", loot);
            Assert.Contains("Lobby Warden valuable denied: Silver Ring", loot);
            Assert.Contains("Developer valuable spawn blocked by limits", loot);
            string dashboard = game.Send("click Dashboard\nwait 2\nscreen");
            // The counts match the allowed spawns exactly: two Stalkers, one Brute, 11 valuables
            // and four lamps.
            foreach (string line in new[] { "Stalker: 2", "Brute: 1", "Valuables generated: 11", "Brass Lamp: 4" }) Assert.Contains(line, dashboard);
        }

        /// <summary>A variant's caps refuse a natural selection (alive at once, total spawns) and a mutated enemy's respawn; a forced mutation passes and is counted.</summary>
        [Fact]
        public void VariantCapsRejectNaturalSelectionsAndCountVariantSpawns()
        {
            // Armored may have one alive at once and two in all; Gnasher is disallowed.
            using var game = StartWithMods("{\"enemy/Gnasher/allow\": 0, \"enemy/Mutant: Armored/max active\": 1, \"enemy/Mutant: Armored/max spawns\": 2}", "Mutations", "LobbyWarden");
            // The first natural spawn, a Stalker, becomes Armored variant #1.
            Assert.Contains("Mutant: Armored / Stalker variant spawn #1", game.Send("level 1\nwait 6"));
            // While that variant is alive, the Shade's roll is refused by the limit of one at
            // once.
            Assert.Contains("Mutant: Armored natural selection rejected: mutation concurrent cap", game.Send("warden enemy Shade"));
            // Killing enemy 0 frees the place, so the next Shade becomes variant #2.
            Assert.Contains("Mutant: Armored / Shade variant spawn #2", game.Send("killenemy 0\nwarden enemy Shade"));
            // With two variants spent, killing enemy 2 frees the place but the lifetime limit
            // refuses the next roll.
            Assert.Contains("Mutant: Armored natural selection rejected: mutation lifetime cap", game.Send("killenemy 2\nwarden enemy Shade"));
            // The forced mutation is let through although the lifetime limit is spent, and becomes
            // variant #3.
            string forced = game.Send("mutate 1 1");
            Assert.Contains("Mutant: Armored forced mutation path left to Matsu; mutation lifetime cap", forced);
            Assert.Contains("Mutant: Armored / Shade variant spawn #3", forced);
            // The forced variant holds the one concurrent place, so the Stalker respawn is
            // refused.
            Assert.Contains("Stalker spawn denied: mutation concurrent cap", game.Send("wait 40"));
            // The Dashboard counts all three Armored variants, the forced one included.
            Assert.Contains("Mutant: Armored: 3", game.Send("key F7\nclick Advanced\nclick Dashboard\nwait 2\nscreen"));
        }
    }
}
