/*
 * Drives a scripted game run through the monster and Soul Orb rules and checks the text it prints.
 * Each test starts a fresh GameRun and gets its rules in one of two ways: it either sets them
 * through the F7 menu (open a page, set a rule by its label, then Apply & save) or seeds settings
 * keys with StartWith. It then sends newline-separated commands such as level, wait, killenemy and
 * orbs, and the assertions match the returned text. The double spaces inside patterns such as
 * "Gnasher  dead" must follow the printed layout exactly. Menu changes count only after Apply &
 * save, and a second key F7 comes before the gameplay commands.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Torvora.Toolkit.Tests
{
    /// <summary>Monster and Soul Orb jobs (J5–J8, J17 monsters, J18 spawn and orb suites) and the rules under them.</summary>
    public class MonsterTests
    {
        /// <summary>
        /// Folder the run writes rule and QA files under. Paths are built by plain concatenation
        /// with this string, so the trailing slash is required.
        /// </summary>
        private const string Config = "BepInEx/config/ElveDor/";

        [Fact]
        public void J5_SpawnRulesDenySpawnsAndReworkTimers()
        {
            using var game = new GameRun().Start();
            // Waiting 7 s after loading the level lets its monsters spawn before enemy #0 is
            // killed. The pattern then expects the untouched respawn timer to read between 15 and
            // 49.x s, before any rule is set.
            string start = game.Send("level 5\nwait 7\nkillenemy 0\nenemies");
            Assert.Matches(@"#0 Gnasher  dead .* timer (1[5-9]|[2-4]\d)\.\d s", start);
            game.Send("key F7\nclick Monsters");
            // This cap is set on the Monsters page before any monster is clicked. The respawn
            // delay below is set after clicking Gnasher, and the settings.json check confirms it
            // is saved under Gnasher's own key.
            game.Rule("Maximum alive at once", "1");
            game.Send("click Gnasher");
            game.Rule("Respawn delay", "10");
            game.Send("click Apply & save\nkey F7");
            Assert.Contains("\"enemy/Gnasher/respawn seconds\": 10", game.Read(Config + "settings.json"));
            // Applying cuts the dead Gnasher's timer to what is left of 10 s; the cap then holds it back.
            Assert.Matches(@"#0 Gnasher  dead .* timer \d\.\d s", game.Send("enemies"));
            // After 11 s the shortened timer has run out, but the other monsters are still alive,
            // so the cap of one refuses the respawn and #0 stays dead.
            string capped = game.Send("wait 11\nenemies");
            Assert.Contains("Gnasher spawn denied: concurrent cap", capped);
            Assert.Contains("#0 Gnasher  dead", capped);
            // Killing #1 and #2 leaves nothing alive, so the cap frees a slot and the next tick
            // brings Gnasher back as spawn #3.
            string freed = game.Send("killenemy 1\nkillenemy 2\nwait 1\nenemies");
            Assert.Contains("Gnasher spawn #3", freed);
            Assert.Contains("#0 Gnasher  active", freed);
        }

        [Fact]
        public void J6_GenerationPlanRewritesTheLevel()
        {
            using var game = new GameRun().Start();
            game.Send("key F7\nclick Advanced");
            game.Rule("Monster group count multiplier", "150");
            game.Send("click Monsters\nclick Mite");
            game.Rule("Relative spawn weight", "0");
            game.Send("click Gnasher");
            game.Rule("Maximum assigned to map", "1");
            game.Send("click Apply & save\nkey F7");
            // Native plan Mite x3, Mite x3, Shade; tier 1 redrawn gives Gnasher, then nothing; 3 x 150 % rounds to 4.
            string level = game.Send("level 10\nenemies");
            Assert.Contains("Generation plan: 3 groups -> 4 groups / 4 identified enemies.", level);
            Assert.Contains("4 enemies", level);
            // The map cap of one allows a single Gnasher. The Mite weight of 0 keeps Mites out
            // even of the redrawn groups.
            Assert.Single(Regex.Matches(level, @"#\d+ Gnasher"));
            Assert.DoesNotContain("Mite", level);
        }

        [Fact]
        public void J7_HealthSpeedAndDamageRules()
        {
            using var game = new GameRun().Start();
            game.Send("key F7\nclick Advanced\nclick Monsters\nclick Gnasher");
            game.Rule("Health on spawn", "500");
            game.Rule("Movement speed", "50");
            game.Rule("Damage dealt to players", "200");
            game.Send("click Apply & save\nkey F7");
            string level = game.Send("addplayer Bob\nlevel 5\nwait 7\nenemies");
            // Health on spawn replaces the maximum outright, and 50 % halves Gnasher's speed from
            // 3 to 1.5. The Stalker has no rules of its own and keeps 200 health and speed 4.
            Assert.Contains("#0 Gnasher  active  health 500/500  speed 1.5", level);
            Assert.Contains("#2 Stalker  active  health 200/200  speed 4", level);
            Assert.Contains("Gnasher health 470/500", game.Send("hurtenemy 0 30"));
            // The trailing space makes "speed 3" match only the whole number.
            Assert.Contains("#0 Gnasher  active  health 470/500  speed 3 ", game.Send("enemies"));
            // The arguments are player, amount and enemy index. The 200 % damage rule doubles 10
            // to 20 for both Gnashers, so 100 health falls to 80. The Stalker's hit on Bob is
            // unscaled and takes him from 80 to 70.
            Assert.Contains("Bob takes 20 damage from Gnasher (enemy #0); health 80/100", game.Send("hurtplayer Bob 10 0"));
            Assert.Contains("Player takes 20 damage from Gnasher (enemy #1); health 80/100", game.Send("hurtplayer Player 10 1"));
            Assert.Contains("Bob takes 10 damage from Stalker (enemy #2); health 70/100", game.Send("hurtplayer Bob 10 2"));
        }

        [Fact]
        public void J8_OrbRulesSetValuesAndSuppressDrops()
        {
            using var game = new GameRun().Start();
            game.Send("key F7\nclick Advanced\nclick Monsters");
            game.Rule("First orb value", "10000");
            game.Rule("Value lost on each later drop", "25");
            game.Rule("Drops per individual monster", "2");
            game.Rule("Maximum orbs on map at once", "1");
            game.Send("click Stalker");
            game.Rule("Orb drop chance", "0");
            game.Send("click Apply & save\nkey F7");
            // The Stalker's drop chance is 0. With one $10000 orb already on the map, the cap of
            // one also suppresses the other Gnasher's orb.
            string first = game.Send("level 5\nwait 7\nkillenemy 0\nkillenemy 1\nkillenemy 2\norbs");
            Assert.Single(Regex.Matches(first, @"Soul Orb \w+ \(id \d+\) from Gnasher  \$10000 "));
            Assert.Contains("Gnasher orb suppressed by rule", first);
            Assert.Contains("Stalker orb suppressed by rule", first);
            // Extracting clears the map's orb. After the 45 s wait the same Gnasher drops its
            // second orb, worth 10000 less 25 % = 7500.
            Assert.Contains("from Gnasher  $7500 ", game.Send("extract all\nwait 45\nkillenemy 0\norbs"));
            // A third kill of that Gnasher goes past its limit of 2 drops, so no orb appears.
            Assert.Contains("Gnasher orb suppressed by rule", game.Send("extract all\nwait 45\nkillenemy 0"));
        }

        [Fact]
        public void J17_DeveloperSpawnKillDespawnWithAndWithoutBypass()
        {
            using var game = new GameRun().Start();
            game.Send("key F7\nclick Monsters");
            game.Rule("Maximum alive at once", "1");
            game.Rule("First orb value", "10000");
            game.Send("click Apply & save\nlevel 5\nclick Developer\nclick Gnasher");
            // Developer spawns obey the cap of one while bypass is off. The first spawn succeeds,
            // and the second is refused and shown on screen as a failure.
            Assert.Contains("Gnasher spawn #1", game.Send("click Spawn selected monster"));
            string denied = game.Send("click Spawn selected monster\nscreen");
            Assert.Contains("Gnasher spawn denied: concurrent cap", denied);
            Assert.Contains("Spawn selected monster failed: No eligible dormant instance or REPOLib setup", denied);
            // This click turns the bypass on, so the spawn goes past the cap and two Gnashers are
            // active.
            string spawned = game.Send("click Rule bypass for these actions\nclick Spawn selected monster\nenemies");
            Assert.Contains("Gnasher spawn #2", spawned);
            Assert.Equal(2, Regex.Matches(spawned, "Gnasher  active").Count);
            // Bypass is still on, so the kill skips the orb rules and no $10000 orb appears. The
            // next click turns bypass off, and the kill then drops the ruled $10000 orb.
            string killed = game.Send("click Kill selected monster\norbs");
            Assert.DoesNotContain("$10000", killed);
            Assert.Contains("from Gnasher  $10000 ", game.Send("click Rule bypass for these actions\nclick Kill selected monster\norbs"));
            // With bypass on again, a spawn followed by a despawn leaves no active Gnasher and
            // adds no orb. The two orbs counted are the ones from the two kills.
            string respawned = game.Send("click Rule bypass for these actions\nclick Spawn selected monster\nclick Despawn selected monster\nenemies\norbs");
            Assert.DoesNotContain("Gnasher  active", respawned);
            Assert.Equal(2, Regex.Matches(respawned, "Soul Orb").Count);
        }

        [Fact]
        public void J18_SpawnAndOrbSuitesPassInALevelNotInTheLobby()
        {
            using var game = new GameRun().Start();
            string lobby = game.Send("key F7\nclick Developer\nscreen");
            Assert.Contains("NOT READY: Enter an actual gameplay map (not the lobby, truck-only lobby or shop).", lobby);
            Assert.Contains("(Run automatic live orb tests)* (disabled)", lobby);
            // Both suites need a loaded level and the disposable-save confirmation before they
            // run. The waits give each suite time to finish and write its report.
            game.Send("level 5\nclick I am in a disposable single-player test save\nclick Run automatic native spawn tests\nwait 10\nclick Run automatic live orb tests\nwait 20");
            string spawn = game.Read(Config + "QA/qa-native-spawn-latest.txt"), orb = game.Read(Config + "QA/qa-live-orb-latest.txt");
            foreach (string step in new[] { "Disabled monster is refused", "Global concurrent cap", "Respawn timer", "Permitted respawn" })
                Assert.Contains("[PASS] " + step + " |", spawn);
            Assert.Contains("[PASS] Third orb drop | Expected $5625; observed $5625, drops +1", orb);
            // Each report prints a " FAIL=0 " summary, so exactly two matches means both suites
            // ran with no failure.
            Assert.Equal(2, Regex.Matches(spawn + orb, " FAIL=0 ").Count);
        }

        [Fact]
        public void CapsDenyByTypeAtOnceAndByMapInTotal()
        {
            // Seeds the rules as JSON before start: at most one Gnasher alive at once, and at most
            // two spawns per type on the map.
            using var game = new GameRun().StartWith("{\"enemy/Gnasher/max active\": 1, \"enemy/*/max spawns\": 2}");
            string level = game.Send("level 5\nwait 7\nenemies");
            Assert.Contains("Gnasher spawn denied: concurrent cap", level);
            Assert.Contains("Stalker spawn #1", level);
            // Kills whichever Gnasher the listing shows as active. The next attempt is then
            // refused by the lifetime cap rather than the concurrent one, and no Gnasher is left
            // active.
            string after = game.Send("killenemy " + Regex.Match(level, @"#(\d+) Gnasher  active").Groups[1].Value + "\nwait 1\nenemies");
            Assert.Contains("Gnasher spawn denied: lifetime spawn cap", after);
            Assert.DoesNotContain("Gnasher  active", after);
        }

        [Fact]
        public void RespawnReasonsDelayPerLevelAndPause()
        {
            using var game = new GameRun().StartWith("{\"enemy/Gnasher/respawn seconds\": 10, \"enemy/Gnasher/respawn reduction percent per level\": 10, \"enemy/Gnasher/max respawns\": 1, \"enemy/Gnasher/after extraction\": 1}");
            // Level 2 (seed 11): Gnasher, Gnasher, Stalker; the delay there is 10 s less 10 %.
            Assert.Contains("#0 Gnasher  dead  health 0/100  speed 3  damage 10  timer 9.0 s", game.Send("level 10\nextract\nextract\ndepart\nwait 7\nkillenemy 0\nenemies"));
            // While "after extraction" is 1, the respawn is held until an extraction happens.
            // spawnenemy forces an attempt to show the reason.
            Assert.Contains("Gnasher spawn denied: waiting for extraction", game.Send("spawnenemy 0"));
            // Once extracted, the 9 s timer still refuses the attempt, and after 9.5 s it fires on
            // its own.
            Assert.Contains("Gnasher spawn denied: respawn timer", game.Send("extract\nspawnenemy 0"));
            Assert.Contains("Gnasher spawn #3", game.Send("wait 9.5"));
            // The single allowed respawn is used up, so this death is final and the attempt is
            // logged as blocked.
            string limit = game.Send("killenemy 0\nwait 10\nenemies");
            Assert.Contains("Gnasher spawn denied: respawn blocked", limit);
            Assert.Contains("#0 Gnasher  dead", limit);
            // Paused respawns keep #1 dead past its timer. On resume its timer has already run
            // out, so it comes back within a second as spawn #4.
            Assert.Contains("#1 Gnasher  dead", game.Send("key F7\nclick Monsters\nclick Pause all respawns\nkey F7\nkillenemy 1\nwait 10\nenemies"));
            Assert.Contains("Gnasher spawn #4", game.Send("key F7\nclick Resume all respawns\nkey F7\nwait 1"));
        }

        [Fact]
        public void PlanRewriteHoldsTheAssignedCapsForWholeGroupsAndReplacesExcludedGroups()
        {
            // Native plan of seed 3: Gnasher, Mite x3, Shade. A Mite x3 group fits neither cap once three Mites are in:
            // the weighted redraw (global cap) and the fill loop for a minimum (per-type cap) both leave it out.
            using (var global = new GameRun().StartWith("{\"enemy/*/max assigned\": 4, \"enemy/Gnasher/spawn weight\": 0}"))
            {
                string level = global.Send("level 3\nenemies");
                Assert.Contains("Generation plan: 3 groups -> 1 groups / 3 identified enemies.", level);
                Assert.Contains("3 enemies", level);
            }
            using (var perType = new GameRun().StartWith("{\"enemy/Mite/max assigned\": 4, \"enemy/Mite/min assigned\": 4}"))
            {
                string level = perType.Send("level 3\nenemies");
                Assert.Contains("Generation target not met for Mite: 3 / 4;", level);
                Assert.Equal(3, Regex.Matches(level, @"#\d+ Mite").Count);
            }
            // A Mite chance of 0 excludes every Mite group, and replace excluded fills those slots
            // with other groups. The result is still held to the global cap of two assigned.
            using var game = new GameRun().StartWith("{\"enemy/*/max assigned\": 2, \"enemy/Mite/spawn chance percent\": 0, \"enemy/*/replace excluded\": 1}");
            // Both seeds start from a three-group native plan and must end at two single-enemy
            // groups.
            foreach (string seed in new[] { "5", "10" })
            {
                string level = game.Send("level " + seed + "\nenemies");
                Assert.Contains("Generation plan: 3 groups -> 2 groups / 2 identified enemies.", level);
                Assert.Contains("2 enemies", level);
                Assert.DoesNotContain("Mite", level);
            }
        }

        [Fact]
        public void OrbValuesFallByTheReductionPerMonsterAndStopAtItsLimit()
        {
            // A respawn delay of 0 lets the same monster be killed again after 0.2 s. Gnasher #0
            // is killed three times and Stalker #2 twice.
            using var game = new GameRun().StartWith("{\"orb/*/base value\": 10000, \"orb/*/reduction percent\": 25, \"orb/Stalker/max drops\": 1, \"enemy/*/respawn seconds\": 0}");
            string orbs = game.Send("level 5\nwait 7\nkillenemy 0\nwait 0.2\nkillenemy 0\nwait 0.2\nkillenemy 0\nkillenemy 2\nwait 0.2\nkillenemy 2\norbs");
            // Each later Gnasher orb loses 25 % of the one before: 10000, 7500, 5625.
            foreach (string value in new[] { "10000", "7500", "5625" }) Assert.Contains("from Gnasher  $" + value + " ", orbs);
            // The Stalker's limit of one drop keeps only its first orb, and its second kill is
            // logged as suppressed.
            Assert.Single(Regex.Matches(orbs, @"from Stalker  \$10000 "));
            Assert.Contains("Stalker orb suppressed by rule", orbs);
        }
    }
}
