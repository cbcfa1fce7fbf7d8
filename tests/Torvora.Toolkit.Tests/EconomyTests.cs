using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Torvora.Toolkit.Tests
{
    /// <summary>The escape economy (J12), head recovery diagnostics (J13), the economy test display (J17) and the economy stat roundtrip (J18), played in the stand-in game.</summary>
    public class EconomyTests
    {
        /// <summary>Opens the menu in Advanced, runs the setup, applies and saves, closes the menu.</summary>
        private static GameRun Start(System.Action<GameRun> setup, string first = "")
        {
            var game = new GameRun().Start();
            // The commands in first run before the menu opens, so money and extra players exist
            // before any rule is set; the setup callback then runs with the Advanced page open.
            game.Send(first + "key F7\nclick Advanced");
            setup(game);
            // Apply & save comes before F7 closes the menu, so the rules are saved before the test
            // plays any level.
            game.Send("click Apply & save\nkey F7");
            return game;
        }

        /// <summary>
        /// Collects the ids from the orbs command's output; for example, lines "#3 Soul Orb" and
        /// "#5 Soul Orb" give "3 5", which callers split on spaces to truck each orb.
        /// </summary>
        private static string Orbs(GameRun game) => string.Join(" ", Regex.Matches(game.Send("orbs"), @"#(\d+) Soul Orb").Select(m => m.Groups[1].Value));

        [Fact]
        public void DepartureSettlesTruckBonusAndHeadPenaltyOnce()
        {
            using var game = Start(g =>
            {
                g.Send("click Monsters");
                g.Rule("First orb value", "10000");
                g.Rule("Value lost on each later drop", "25");
                g.Send("click Valuables");
                g.Rule("Fixed spawn value", "10000");
                g.Send("click Escape");
                g.Rule("Accept Soul Orbs in truck", "On");
                g.Rule("Truck orb value multiplier", "50");
                g.Rule("Head recovery rule", "Penalty");
                g.Rule("Penalty per missing head", "20");
            }, "setcurrency 50\naddplayer Bob\n");
            // Enemy 0 is killed twice, with a wait of 40 between, so it drops two orbs: 10000
            // first, then 7500 after the 25% loss on a later drop.
            game.Send("level 5\nwait 6\nkillenemy 0\nwait 40\nkillenemy 0");
            foreach (string orb in Orbs(game).Split(' ')) game.Send("truck orb " + orb);
            string estimate = game.Send("killplayer Bob\nextract 0 1 2 3 4\nextract 0 1 2 3 4\nwait 2\nscreen");
            // The orbs total 17500, and 50% of that is a $8,750 bonus; the screen shows it as
            // $8,000 and the report stores BonusK 8, so the part below a thousand is dropped.
            Assert.Contains("Truck orbs (2)  +$8,000", estimate);
            // Bob is dead and his head never reaches the truck, so one head is missing at 20%.
            Assert.Contains("Crew penalty  -$22,000", estimate);
            string final = game.Send("depart\nscreen\nstats");
            // Worked balance: 50k opening plus 100k extraction plus 8k bonus minus 22k penalty
            // gives 136k; the haul of 86k is 100 + 8 − 22.
            Assert.Contains("Departure settlement: extraction $100000 / truck bonus $8000 / penalty $22000 / missing 1 / balance $136000", final);
            Assert.Contains("New bank balance: $136,000", final);
            Assert.Contains("Currency $136k, haul $86k, levels completed 1", final);
            // The Escape page still shows the last settlement after the menu is reopened.
            string menu = game.Send("key F7\nclick Escape\nscreen");
            Assert.Contains("Last completed settlement | Level 1", menu);
            Assert.Contains("Missing crew penalty: -$22,000", menu);
            string json = game.Read("BepInEx/config/ElveDor/QA/settlement-latest.json");
            // The report keeps the exact bonus in dollars beside the thousand-unit values written
            // to the stats, and names the missing player.
            foreach (string entry in new[] { "\"OpeningCurrencyK\": 50", "\"BonusDollars\": 8750", "\"BonusK\": 8", "\"AppliedPenaltyK\": 22", "\"CurrencyAfterK\": 136", "\"CurrencyWritten\": true", "\"HaulWritten\": true", "Bob" }) Assert.Contains(entry, json);
        }

        [Fact]
        public void HeadDiagnosticsListEachRosterEntryWithItsReason()
        {
            using var game = Start(g => g.Send("click Escape"), "addplayer Bob\naddplayer Cy\n");
            // Start leaves the menu closed, so F7 reopens it for the export button; before a map
            // is loaded the export is refused.
            Assert.Contains("Head recovery diagnostics failed: Enter a gameplay map as host first", game.Send("key F7\nclick Export head recovery diagnostics\nscreen\nkey F7"));
            // Both added players die, but only Cy's head reaches the truck; the host, listed as
            // Player, stays alive, which gives three roster entries with one missing.
            game.Send("level 5\nkillplayer Bob\nkillplayer Cy\ntruck head Cy\nkey F7\nwait 2");
            Assert.Contains("3 roster entries; 1 missing", game.Send("click Export head recovery diagnostics"));
            string json = game.Read("BepInEx/config/ElveDor/QA/head-recovery-latest.json");
            Assert.Matches("\"Player\": \"Player\",\\s+\"Reason\": \"Alive\"", json);
            Assert.Matches("\"Player\": \"Bob\",\\s+\"Reason\": \"Missing recoverable head\"", json);
            Assert.Matches("\"Player\": \"Cy\",\\s+\"Reason\": \"Recovered in truck\"", json);
            // Marking Bob unreachable exempts him and brings the missing count to 0; clearing the
            // exemptions makes him missing again.
            Assert.Contains("3 roster entries; 0 missing", game.Send("click Mark Bob as unreachable\nclick Export head recovery diagnostics"));
            Assert.Matches("\"Player\": \"Bob\",\\s+\"Reason\": \"Host exempted\"", game.Read("BepInEx/config/ElveDor/QA/head-recovery-latest.json"));
            Assert.Contains("3 roster entries; 1 missing", game.Send("click Clear head exemptions\nclick Export head recovery diagnostics"));
        }

        [Fact]
        public void DeveloperEconomyTestDisplayChangesNoMoney()
        {
            using var game = Start(g => { }, "setcurrency 50\n");
            // The display only previews a settlement: the screen shows a $48,000 penalty and a
            // $122,000 balance, while stats keep the opening 50k and a 0k haul.
            string shown = game.Send("level 5\nkey F7\nclick Developer\nclick Show economy test display\nscreen\nstats");
            Assert.Contains("TEST DISPLAY | NO MONEY CHANGED", shown);
            Assert.Contains("Missing crew penalty  -$48,000", shown);
            Assert.Contains("New bank balance: $122,000", shown);
            Assert.Contains("Currency $50k, haul $0k", shown);
            // After wait 15 the display is gone from the screen.
            Assert.DoesNotContain("TEST DISPLAY", game.Send("wait 15\nscreen"));
        }

        [Fact]
        public void EconomyStatRoundtripPassesAndRestoresBalances()
        {
            using var game = Start(g => { }, "setcurrency 50\n");
            game.Send("level 5\nkey F7\nclick Developer");
            // The roundtrip runs only after the disposable-save confirmation; it ends by restoring
            // the native stats, which stats shows as the opening 50k and a 0k haul.
            string run = game.Send("click I am in a disposable single-player test save\nclick Run automatic economy stat tests\nstats");
            Assert.Contains("[QA PASS] Native currency/haul settlement roundtrip", run);
            Assert.Contains("[QA PASS] Restore original native stats", run);
            Assert.Matches(@"Currency \$50k, haul \$0k", run);
            Assert.Contains("[PASS] Native currency/haul settlement roundtrip", game.Read("BepInEx/config/ElveDor/QA/qa-economy-stats-latest.txt"));
            // Once final extraction is done, the roundtrip is skipped and its reason is given.
            string late = game.Send("extract all\nextract\nclick Run automatic economy stat tests");
            Assert.Contains("[QA SKIP] Native economy stat roundtrip: Run before final extraction or departure", late);
        }

        /// <summary>Fixed penalty held by the maximum total penalty, growth per level, an invalid ledger, opening funds protection: one level each.</summary>
        [Fact]
        public void PenaltyRulesAcrossLevels()
        {
            using var game = Start(g =>
            {
                g.Send("click Valuables");
                g.Rule("Fixed spawn value", "10000");
                g.Send("click Escape");
                g.Rule("Head recovery rule", "Penalty");
                g.Rule("Penalty per missing head", "20");
                g.Rule("Fixed money penalty per head", "30000");
                g.Rule("Maximum total penalty", "25");
            }, "setcurrency 50\naddplayer Bob\n");
            // Level 1: the fixed $30,000 per head is held to the $25,000 maximum total, so 50k +
            // 100k − 25k leaves 125k.
            string first = game.Send("level 5\nkillplayer Bob\nextract all\nextract all\ndepart\nscreen");
            Assert.Contains("extraction $100000 / truck bonus $0 / penalty $25000 / missing 1 / balance $125000", first);
            Assert.Contains("1 missing heads | fixed penalty", first);
            game.Send("key F7\nclick Escape");
            game.Rule("Fixed money penalty per head", "Game default");
            game.Rule("Maximum total penalty", "Game default");
            // With the fixed penalty and the cap back at game default, the 20% per head grows by
            // 50% for the next level: 20% × 1.5 = 30%, and 30% of $110,000 is $33,000, so 125k +
            // 110k − 33k = 202k.
            game.Rule("Penalty increase per level", "50");
            game.Send("click Apply & save\nkey F7");
            string second = game.Send("killplayer Bob\nextract all\nextract all\ndepart\nscreen");
            Assert.Contains("extraction $110000 / truck bonus $0 / penalty $33000 / missing 1 / balance $202000", second);
            Assert.Contains("1 missing heads | 30% each", second);
            // tax 5 makes the currency and haul deltas disagree (115 against 120), so the penalty
            // drops to 0 and only the currency delta is added: 202k + 115k = 317k.
            string invalid = game.Send("killplayer Bob\nextract all tax 5\nextract all\ndepart\nscreen");
            Assert.Contains("Extraction ledger mismatch; departure penalty will be suspended: currency delta 115 / haul delta 120", invalid);
            Assert.Contains("penalty $0 / missing 1 / balance $317000", invalid);
            Assert.Contains("Ledger incomplete: tracked income may be incomplete", invalid);
            // setcurrency 327 between the two extractions raises the balance, and the penalty is
            // cut to $10,000 so the balance stays at the level's opening 317k: 327k − 10k = 317k.
            string spent = game.Send("killplayer Bob\nextract all\nsetcurrency 327\nextract all\ndepart\nscreen\nstats");
            Assert.Contains("extraction $130000 / truck bonus $0 / penalty $10000 / missing 1 / balance $317000", spent);
            Assert.Contains("Penalty limited to protect opening funds", spent);
        }

        /// <summary>Required recovery: refused departures write nothing; a retry and a forced departure each write once; max truck orbs and max bonus (dollars) shape the bonus.</summary>
        [Fact]
        public void RequiredRecoveryRetriesWithoutDoubleWrites()
        {
            using var game = Start(g =>
            {
                g.Send("click Monsters");
                g.Rule("First orb value", "10000");
                g.Send("click Escape");
                g.Rule("Accept Soul Orbs in truck", "On");
                g.Rule("Maximum truck orbs", "1");
                g.Rule("Truck orb value multiplier", "50");
                g.Rule("Head recovery rule", "Required");
            }, "setcurrency 50\naddplayer Bob\n");
            // The two kills drop two orbs, but only one truck orb counts, so the bonus is 10000 ×
            // 50% = $5,000.
            game.Send("level 5\nwait 6\nkillenemy 0\nkillenemy 1");
            foreach (string orb in Orbs(game).Split(' ')) game.Send("truck orb " + orb);
            // Under Required, both departures are refused while Bob's head is missing; stats show
            // only what extraction added (currency from 50k to 60k, a 10k haul), and no level is
            // completed.
            string refused = game.Send("killplayer Bob\nextract 0 1 2 3 4 5 6 7 8 9\nextract\ndepart\ndepart\nstats");
            Assert.Contains("Departure denied: 1 recoverable heads missing.", refused);
            Assert.Contains("Currency $60k, haul $10k, levels completed 0", refused);
            // Exempting Bob lets Retry departure settle; the depart sent after it writes no second
            // settlement, and the $5,000 bonus moves stats from 60k/10k to 65k/15k.
            string retried = game.Send("key F7\nclick Escape\nclick Mark Bob as unreachable\nclick Retry departure\ndepart\nstats");
            Assert.Contains("Retry departure completed.", retried);
            Assert.Single(Regex.Matches(retried, "Departure settlement:"));
            Assert.Contains("truck bonus $5000 / penalty $0 / missing 0 / balance $65000", retried);
            Assert.Contains("Currency $65k, haul $15k, levels completed 1", retried);
            // With the orb limit back at default and the bonus capped at $7,000, the next level's
            // orbs from two kills and all its valuables go to the truck.
            game.Rule("Maximum truck orbs", "Game default");
            game.Rule("Maximum truck bonus", "7000");
            game.Send("click Apply & save\nkey F7\nwait 6");
            foreach (Match active in Regex.Matches(game.Send("enemies"), @"#(\d+) \w+  active").Take(2)) game.Send("killenemy " + active.Groups[1].Value);
            foreach (string orb in Orbs(game).Split(' ')) game.Send("truck orb " + orb);
            game.Send("killplayer Bob\nextract " + string.Join(" ", Regex.Matches(game.Send("valuables"), @"#(\d+) ").Select(m => m.Groups[1].Value)) + "\nextract\ndepart\nwait 2\nkey F7");
            // Force departure settles despite the missing head; the bonus is held to $7,000, and
            // Required charges no money penalty.
            string forced = game.Send("click Force departure (host override)\nstats");
            Assert.Contains("truck bonus $7000 / penalty $0 / missing 1", forced);
            Assert.Contains("Force departure completed.", forced);
            // On the next level Bob's head reaches the truck, so departure goes ahead with no
            // denial.
            string recovered = game.Send("wait 1\nkey F7\nkillplayer Bob\ntruck head Bob\nextract\nextract\ndepart");
            Assert.Contains("Truck screen: departing", recovered);
            Assert.DoesNotContain("Departure denied", recovered);
        }
    }
}
