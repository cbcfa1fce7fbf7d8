using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Torvora.Toolkit.Tests
{
    public class MenuTests
    {
        private const string Settings = "BepInEx/config/ElveDor/settings.json";

        [Fact]
        public void HotkeyOpensTheMenuWithItsTabsAndSwitches()
        {
            using var game = new GameRun().Start();
            // The menu opens in Simple mode with the cursor freed; Diagnostics is offered only in
            // Advanced.
            string simple = game.Send("key F7\nscreen\ncursor");
            Assert.Contains("[1] (Simple)*  [2] (Advanced)", simple);
            Assert.Contains("Cursor: None, shown", simple);
            Assert.DoesNotContain("(Diagnostics)", simple);
            // Each tab must show as selected, written "(Tab)*", with a line holding just its name
            // somewhere below.
            foreach (string tab in new[] { "Monsters", "Valuables", "Escape", "Dashboard", "Profiles", "Developer", "Overview" })
                Assert.Matches("\\(" + tab + "\\)\\*\n(.*\n)*" + tab + "\n", game.Send("click " + tab + "\nscreen"));
            game.Send("click Advanced");
            foreach (string tab in new[] { "Diagnostics", "Monsters", "Overview" })
                Assert.Matches("\\(" + tab + "\\)\\*\n(.*\n)*" + tab + "\n", game.Send("click " + tab + "\nscreen"));
            // Hide and Disabled turn off the Developer tab and the toolkit; clicking F8 then
            // rebinds the hotkey, and all three changes are written to the cfg file.
            string switched = game.Send("click Hide\nclick Disabled\nscreen");
            Assert.Contains("HOST  |  LEVEL 1  |  DISABLED", switched);
            Assert.DoesNotContain("(Developer)", switched);
            game.Send("click F8");
            string cfg = game.Read("BepInEx/config/dev.torvora.toolkit.cfg");
            foreach (string entry in new[] { "Hotkey = F8", "Enabled = False", "DeveloperMenu = False", "AdvancedMenu = True" }) Assert.Contains(entry, cfg);
            // With F8 bound, F7 no longer toggles, so the first screen still shows the menu and F8
            // closes it; the title appears once, and the cursor is locked again.
            string closed = game.Send("key F7\nscreen\nkey F8\nscreen\ncursor");
            Assert.Single(Regex.Matches(closed, "TORVORA'S TOOLKIT"));
            Assert.Contains("Cursor: Locked, hidden", closed);
            Assert.Contains("(F8)*", game.Send("key F8\nscreen"));
        }

        [Fact]
        public void GameInputWaitsUntilTheMenuLetsGo()
        {
            using var game = new GameRun().Start();
            // Game input is held while the menu is open. After F7 closes it, input stays held
            // while mouse button 0 is down, even across five frames, and also in the same step as
            // the release.
            string blocked = game.Send("key F7\ngamekey jump\ngamekey forward\nuiclick\nmouse 0 down\nkey F7\ngamekey jump\nuiclick\nframes 5\nmouse 0 up\ngamekey jump");
            Assert.DoesNotContain("Game", blocked);
            // One frame after the release, key, click and move input reach the game again.
            string later = game.Send("frames 1\ngamekey jump\nuiclick\ngamekey forward");
            Assert.Contains("Game: jump", later);
            Assert.Contains("Game UI: Start game selected", later);
            Assert.Contains("Game: move", later);
        }

        [Fact]
        public void TypedRuleIsSavedAndLiveAfterRestart()
        {
            // The same GameRun is started twice, so the second session loads the settings.json
            // that the first one saved.
            var game = new GameRun();
            using (game.Start())
            {
                game.Send("key F7\nclick Set custom value");
                // Typing 12a3 keeps only the digits, giving 123; the + button then makes it 124.
                Assert.Contains("[123]", game.Send("type " + game.Control("3") + " 12a3\nscreen"));
                Assert.Contains("Applied: 1 changes.", game.Send("click +\nclick Apply & save"));
            }
            Assert.Contains("\"enemy/*/max active\": 124", game.Read(Settings));
            using (game.Start()) Assert.Contains("Maximum alive at once  Live: 124", game.Send("key F7\nclick Advanced\nscreen"));
        }

        [Fact]
        public void ScopesDraftsAndPendingChangesKeepTheirRules()
        {
            using var game = new GameRun().Start();
            game.Send("key F7\nclick Advanced\nclick Set custom value");
            // 99999 is held to the rule's maximum of 500.
            Assert.Contains("[500]", game.Send("type " + game.Control("3") + " 99999\nscreen"));
            // Discarding drops the unapplied 500, so the rule stays at Game default.
            string discarded = game.Send("click Discard changes\nscreen");
            Assert.Contains("No unapplied changes   |   Unapplied changes discarded.", discarded);
            Assert.Matches(@"Maximum alive at once  Live: Game default\n.*\n\[\d+\] \(Game default\)\*", discarded);

            // The Level number scope, moved on with Next, targets level 2, and the rule is saved
            // under the L2/ prefix.
            game.Send("click Level number\nclick Next\nclick Set custom value");
            Assert.Contains("Saved rules for level 2", game.Send("type " + game.Control("3") + " 2\nclick Apply & save\nscreen"));
            Assert.Contains("\"L2/enemy/*/max active\": 2", game.Read(Settings));
            // The This level scope with Apply next level queues 7 and leaves the live value
            // unchanged.
            game.Send("click This level\nclick Set custom value");
            string queued = game.Send("type " + game.Control("3") + " 7\nclick Apply next level\nscreen");
            Assert.Contains("Queued for next level: 1 changes.", queued);
            Assert.Contains("Maximum alive at once  Live: Game default", queued);
            // Cuts the screen from the LEVEL header down to the Maximum alive at once line, so
            // each check ties the live value to a level number.
            string Live(string commands) => Regex.Match(game.Send(commands + "\nscreen"), "LEVEL \\d+.*\n(.*\n)*Maximum alive at once  Live: [\\w ]+").Value;
            // Over three levels: the queued 7 holds for level 1 only, level 2 uses its saved 2,
            // and level 3 falls back to Game default.
            string first = Live("level 5"), second = Live("extract\nextract\ndepart"), third = Live("extract\nextract\ndepart");
            Assert.Matches("^LEVEL 1(.*\n)*.*Live: 7$", first);
            Assert.Matches("^LEVEL 2(.*\n)*.*Live: 2$", second);
            Assert.Matches("^LEVEL 3(.*\n)*.*Live: Game default$", third);
            // Set custom value starts at 3, and This run applies it at once; going back to the
            // lobby ends the run, so the next level is at Game default again.
            Assert.Contains("Live: 3", game.Send("click This run\nclick Set custom value\nclick Apply now\nscreen"));
            Assert.Contains("Maximum alive at once  Live: Game default", game.Send("lobby\nwait 1\nlevel 5\nscreen"));
        }

        [Fact]
        public void DashboardShowsTheLiveMap()
        {
            using var game = new GameRun().Start();
            string generated = game.Send("level 3\nwait 30");
            // The valuable count is read from the level's output and checked against the Dashboard
            // below.
            int loot = int.Parse(Regex.Match(generated, @"(\d+) valuables").Groups[1].Value);
            var active = Regex.Matches(game.Send("enemies"), @"#(\d+) (\w+)  active");
            string[] alive = active.Select(m => m.Groups[2].Value).ToArray();
            // After one kill, the first listed type shows as Inactive with one spawn and one drop,
            // its orb is the only orb on the map, and the spawn total still counts the killed
            // enemy.
            string screen = game.Send("key F7\nclick Advanced\nclick Dashboard\nkillenemy " + active[0].Groups[1].Value + "\nwait 2\nscreen");
            Assert.Contains((alive.Length - 1) + " active monsters   |   " + alive.Length + " total spawns   |   1 orbs on map", screen);
            Assert.Contains("Orbs dropped: 1   |   Valuables generated: " + loot, screen);
            Assert.Contains(alive[0] + "   |   Inactive   |   Spawns 1   |   Drops 1", screen);
            foreach (var type in alive.GroupBy(n => n)) Assert.Contains("\n" + type.Key + ": " + type.Count() + "\n", screen);
        }

        [Fact]
        public void ProfilesSaveResetAndLoadThePermanentRules()
        {
            using var game = new GameRun().Start();
            game.Send("key F7\nclick Set custom value\nclick Apply & save\nclick Profiles");
            // Saving with no name is refused; once test-1 is typed, the profile is written as
            // profile_test-1.json.
            Assert.Contains("Save profile failed: Enter profile name", game.Send("click Save profile\nscreen"));
            Assert.Contains("(profile_test-1)", game.Send("type " + game.Control("") + " test-1\nclick Save profile\nscreen"));
            Assert.Contains("\"enemy/*/max active\": 3", game.Read("BepInEx/config/ElveDor/profile_test-1.json"));
            // Reset takes two clicks: the first only shows the CONFIRM button and leaves
            // settings.json as it was; the confirm removes the rule, and loading the profile
            // writes it back.
            Assert.Contains("(CONFIRM reset all settings)", game.Send("click Restore ALL rules to vanilla (confirm)\nscreen"));
            Assert.Contains("max active", game.Read(Settings));
            game.Send("click CONFIRM reset all settings");
            Assert.DoesNotContain("max active", game.Read(Settings));
            Assert.Contains("Load profile completed.", game.Send("click Load profile"));
            Assert.Contains("\"enemy/*/max active\": 3", game.Read(Settings));
        }

        [Fact]
        public void QuickDiagnosticsPassEveryHookAndRuleCase()
        {
            using var game = new GameRun().Start();
            // In the lobby the automatic run has no failures but skips the live map audit.
            string lobby = game.Send("key F7\nclick Advanced\nclick Diagnostics\nclick Run automatic diagnostics\nscreen");
            Assert.Contains(" passed  |  0 failed  |  0 warnings", lobby);
            Assert.Contains("[SKIP] Live map audit: Enter a gameplay map first", lobby);
            game.Send("level 3\nclick Developer\nclick Run quick diagnostics");
            string qa = game.Read("BepInEx/config/ElveDor/QA/qa-latest.txt");
            Assert.Contains("FAIL=0 WARN=0", qa);
            Assert.Contains("[SKIP] Current global active limit", qa);
            // Every hook the report lists as "Type.Method : installed" must also have a PASS line,
            // and more than 30 hooks are expected.
            string[] hooks = Regex.Matches(qa, @"(?m)^(\S+)\.(\w+) : installed").Select(m => m.Groups[1].Value + "." + m.Groups[2].Value).ToArray();
            Assert.True(hooks.Length > 30);
            foreach (string hook in hooks) Assert.Contains("[PASS] Hook " + hook + " |", qa);
            // The orb decay case follows the 25% loss on each later drop: 10000, then 7500, then
            // 5625.
            foreach (string rule in new[] { "Spawn cap boundary", "Group capacity", "Orb decay 10000 / 7500 / 5625", "Explicit value scaling Off", "Orb scaling and value cap", "Head penalty 20 percent per head", "Truck reward included before penalty" })
                Assert.Contains("[PASS] " + rule + " |", qa);
        }
    }
}
