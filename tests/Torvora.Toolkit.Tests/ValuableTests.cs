/*
 * Tests valuable generation, value and physics rules by setting them in the Advanced menu and
 * reading the valuables list the run prints. Menu opens a started run on a given page. Valuables
 * parses each listing line into a Loot record so checks can count, sum and match items by id.
 * Where generation depends on the seed, assertions test bounds and required messages rather than
 * exact contents, and most pass the printed output as the failure message.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Torvora.Toolkit.Tests
{
    public class ValuableTests
    {
        /// <summary>
        /// The caller owns the returned run and disposes it; the menu is left open on the given
        /// page.
        /// </summary>
        private static GameRun Menu(string page)
        {
            var game = new GameRun().Start();
            game.Send("key F7\nclick Advanced\nclick " + page);
            return game;
        }

        private record Loot(string Name, int Id, int Value, float Mass, float Durability, float Fragility, bool Unbreakable);

        /// <summary>
        /// Only lines that start with #index and follow the exact two-space layout are matched. The
        /// first dollar figure is the current value and the second is skipped, and an optional
        /// trailing flag marks the item unbreakable.
        /// </summary>
        private static Loot[] Valuables(string printed) => Regex.Matches(printed, @"^#\d+ (.+?) \(id (\d+)\)  \$(\d+) / \$\d+  mass ([\d.]+)  durability ([\d.]+)  fragility ([\d.]+)(  unbreakable)?", RegexOptions.Multiline)
            .Select(m => new Loot(m.Groups[1].Value, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), float.Parse(m.Groups[4].Value), float.Parse(m.Groups[5].Value), float.Parse(m.Groups[6].Value), m.Groups[7].Success)).ToArray();

        [Fact]
        public void GenerationFollowsAllowMaxCountChanceAndMinimums()
        {
            using var game = Menu("Overview");
            game.Rule("Maximum valuables per map", "10");
            game.Rule("Replace excluded valuables", "On");
            game.Rule("Minimum total loot target", "50000");
            game.Rule("Maximum generated loot value", "80000");
            game.Send("click Valuables\nclick Silver Ring"); game.Rule("Allow this valuable", "Off");
            game.Send("click Pocket Watch"); game.Rule("Maximum valuables per map", "2");
            game.Send("click Porcelain Cup"); game.Rule("Spawn chance", "50");
            game.Send("click Mantel Clock"); game.Rule("Minimum count target", "3");
            game.Send("click Apply & save\nkey F7");
            // Seeds 3 and 7 are both checked against the rules as bounds, since which valuables
            // appear depends on the seed.
            foreach (int seed in new[] { 3, 7 })
            {
                string printed = game.Send("wait 6\nlevel " + seed + "\nframes 3\nvaluables");
                var loot = Valuables(printed);
                Assert.Contains(" valuable spawn #1", printed);
                Assert.DoesNotContain(loot, v => v.Name == "Silver Ring");
                Assert.True(loot.Count(v => v.Name == "Pocket Watch") <= 2 && loot.Length <= 10, printed);
                int sum = loot.Sum(v => v.Value), clocks = loot.Count(v => v.Name == "Mantel Clock");
                Assert.True(sum <= 80000, printed);
                // The minimums are targets rather than guarantees. Falling short is allowed only
                // when the log names the exact sum or count that was reached.
                if (sum < 50000) Assert.Contains("Minimum loot target not met: $" + sum + " / $50000", printed);
                if (clocks < 3) Assert.Contains("Minimum valuable count not met: Mantel Clock (" + clocks + " / 3)", printed);
            }
        }

        [Fact]
        public void GenerationCapsAndLootBudget()
        {
            using var game = Menu("Overview");
            game.Rule("Maximum valuables per map", "3");
            game.Send("click Apply & save");
            string printed = game.Send("level 1\nvaluables");
            // A cap of three cuts level 1 to three valuables and logs that the cap was reached.
            Assert.Equal(3, Valuables(printed).Length);
            Assert.Contains("Global valuable cap reached", printed);
            // The value cap wins over the minimum target: the crossing valuable is cut to the cap, the next slot is refused.
            game.Rule("Maximum valuables per map", "Game default");
            game.Rule("Maximum generated loot value", "30000");
            game.Rule("Minimum total loot target", "50000");
            game.Send("click Apply & save");
            printed = game.Send("wait 6\nlevel 2\nframes 3\nvaluables");
            Assert.Equal(30000, Valuables(printed).Sum(v => v.Value));
            Assert.Contains("Global valuable cap reached", printed);
            Assert.Contains("Minimum loot target not met: $30000 / $50000", printed);
            // Without the cap the minimum lifts each slot until the target is met.
            game.Rule("Maximum generated loot value", "Game default");
            game.Send("click Apply & save");
            printed = game.Send("level 3\nframes 3\nvaluables");
            Assert.True(Valuables(printed).Sum(v => v.Value) >= 50000, printed);
            Assert.DoesNotContain("Minimum loot target not met", printed);
        }

        [Fact]
        public void SpawnWeightsSteerTheSlots()
        {
            using var game = Menu("Valuables");
            game.Send("click Brass Lamp"); game.Rule("Relative spawn weight", "0");
            game.Send("click Crystal Vase"); game.Rule("Relative spawn weight", "300");
            game.Send("click Apply & save\nkey F7");
            // Ten seeds pool enough slots for the check. Weight 0 removes Brass Lamp, unweighted
            // Porcelain Cup still appears, and weight 300 must give Crystal Vase more than twice
            // the Mantel Clock count.
            var loot = Enumerable.Range(1, 10).SelectMany(seed => Valuables(game.Send("level " + seed + "\nvaluables"))).ToArray();
            Assert.DoesNotContain(loot, v => v.Name == "Brass Lamp");
            Assert.Contains(loot, v => v.Name == "Porcelain Cup");
            Assert.True(loot.Count(v => v.Name == "Crystal Vase") > 2 * loot.Count(v => v.Name == "Mantel Clock"));
        }

        [Fact]
        public void ValuesFollowFixedValueAndRange()
        {
            using var game = Menu("Valuables");
            game.Rule("Fixed spawn value", "4321");
            game.Send("click Apply & save");
            // The fixed value applies to every valuable. Once it is unset, values must stay
            // between 1000 and 1200 and differ, so they are still drawn from that range.
            Assert.All(Valuables(game.Send("level 1\nvaluables")), v => Assert.Equal(4321, v.Value));
            game.Rule("Fixed spawn value", "Game default");
            game.Rule("Minimum spawn value", "1000");
            game.Rule("Maximum value", "1200");
            game.Send("click Apply & save");
            var loot = Valuables(game.Send("level 2\nvaluables"));
            Assert.All(loot, v => Assert.InRange(v.Value, 1000, 1200));
            Assert.True(loot.Select(v => v.Value).Distinct().Count() > 1);
        }

        [Fact]
        public void ValueOrderFixedThenPercentThenLevelScale()
        {
            using var game = Menu("Valuables");
            game.Rule("Fixed spawn value", "1000");
            game.Rule("Value multiplier", "150");
            game.Rule("Value increase per level", "10");
            game.Rule("Value growth method", "Linear");
            game.Send("click Apply & save\nkey F7");
            // The fixed 1000 is applied first, then the 150 % multiplier, giving 1500 on level 1.
            Assert.All(Valuables(game.Send("level 1\nvaluables")), v => Assert.Equal(1500, v.Value));
            // Two extract and depart cycles advance to level 3. Linear growth adds 10 % of 1500
            // per level: 1500 + 2 × 150 = 1800.
            string level3 = game.Send("extract all\nextract\ndepart\nextract all\nextract\ndepart\nvaluables");
            Assert.Contains("counters reset (level 3)", level3);
            Assert.All(Valuables(level3), v => Assert.Equal(1800, v.Value));
            game.Send("key F7");
            game.Rule("Value growth method", "Compound");
            game.Send("click Apply & save\nkey F7");
            // Compound growth over the same two steps gives 1500 × 1.1 × 1.1 = 1815.
            Assert.All(Valuables(game.Send("level 9\nvaluables")), v => Assert.Equal(1815, v.Value));
        }

        [Fact]
        public void PhysicsRulesChangeObjectsAndRestoreWhenUnset()
        {
            using var game = Menu("Valuables");
            // The originals are captured before any rule so later listings can be compared by
            // index.
            var before = Valuables(game.Send("level 1\nvaluables"));
            game.Rule("Weight multiplier", "50");
            game.Rule("Durability multiplier", "200");
            game.Rule("Fragility multiplier", "50");
            game.Send("click Apply & save");
            // Several refreshes scale from the originals, never from the last result.
            var changed = Valuables(game.Send("wait 5\nvaluables"));
            for (int i = 0; i < before.Length; i++)
            {
                Assert.Equal(before[i].Mass * .5f, changed[i].Mass, .01f);
                Assert.Equal(before[i].Durability * 2, changed[i].Durability, .01f);
                Assert.Equal(before[i].Fragility * .5f, changed[i].Fragility, .01f);
            }
            game.Rule("Weight multiplier", "25");
            game.Send("click Apply & save");
            // Changing the weight to 25 % scales from the original mass, not from the already
            // halved one.
            Assert.Equal(before[0].Mass * .25f, Valuables(game.Send("wait 2.5\nvaluables"))[0].Mass, .01f);
            foreach (string label in new[] { "Weight multiplier", "Durability multiplier", "Fragility multiplier" }) game.Rule(label, "Game default");
            game.Send("click Apply & save");
            // Values are copied from the before list by id, so the record comparison checks only
            // that mass, durability and fragility are back to their originals.
            Assert.Equal(before, Valuables(game.Send("wait 2.5\nvaluables")).Select(v => v with { Value = before.First(b => b.Id == v.Id).Value }));
        }

        [Fact]
        public void BreakLossRulesAndRemovalAudit()
        {
            using var game = Menu("Valuables");
            game.Rule("Fixed spawn value", "1000");
            game.Rule("Value lost from impacts", "50");
            game.Send("click Apply & save");
            var loot = Valuables(game.Send("level 1\nvaluables"));
            // Picks the first breakable valuable other than Silver Ring as the target.
            int target = Array.FindIndex(loot, v => !v.Unbreakable && v.Name != "Silver Ring");
            var hit = Regex.Match(game.Send("hit " + target + " 20"), @"breaks for \$(\d+) before rules; value \$1000 -> \$(\d+)");
            int lossBeforeRules = int.Parse(hit.Groups[1].Value);
            Assert.True(lossBeforeRules > 0);
            // A 50 % impact loss halves the native break loss; the ±1 range allows for rounding.
            Assert.InRange(1000 - int.Parse(hit.Groups[2].Value), lossBeforeRules / 2 - 1, lossBeforeRules / 2 + 1);
            game.Rule("Protect from impact breakage", "On");
            game.Send("click Apply & save");
            // With protection on, a hit must leave the current value unchanged.
            int kept = Valuables(game.Send("valuables"))[target].Value;
            Assert.Contains("-> $" + kept, game.Send("hit " + target + " 20"));
            // One destroyed and one extracted valuable must each show up in the dashboard's
            // removal audit.
            game.Send("destroy " + target + "\nextract 0\nclick Dashboard");
            Assert.Contains("Native removal audit: 1 loot extracted / 1 destroyed", game.Send("wait 2\nscreen"));
        }

        [Fact]
        public void DeveloperRemovesDisallowedAndExcessValuables()
        {
            using var game = Menu("Valuables");
            var loot = Valuables(game.Send("level 1\nvaluables"));
            // Bans the first listed valuable's type, so cleanup must remove every item of that
            // type and keep the rest in order.
            string banned = loot[0].Name;
            game.Send("click " + banned); game.Rule("Allow this valuable", "Off");
            game.Send("click Apply & save\nclick Developer\nclick Remove disallowed valuables");
            var left = Valuables(game.Send("valuables"));
            Assert.Equal(loot.Where(v => v.Name != banned).Select(v => v.Id), left.Select(v => v.Id));
            game.Send("click Overview"); game.Rule("Maximum valuables per map", "2");
            game.Send("click Apply & save\nclick Developer\nclick Remove excess valuables");
            // Remove excess keeps the two lowest ids and logs how many objects it removed.
            Assert.Equal(left.Select(v => v.Id).OrderBy(id => id).Take(2), Valuables(game.Send("valuables")).Select(v => v.Id));
            Assert.Contains("Explicit valuable cleanup requested for " + (left.Length - 2) + " objects", game.Output);
        }

        [Fact]
        public void DiagnosticsListsTheDirectorsValuables()
        {
            using var game = Menu("Diagnostics");
            // The Diagnostics page counts eleven types, and the exported report lists them by
            // name.
            Assert.Contains("11 valuable types", game.Send("screen"));
            game.Send("click Export diagnostic report");
            Assert.Contains("Valuables: Brass Lamp, Bronze Statue, Crystal Vase, Floor Lamp, Grandfather Clock, Iron Safe", game.Read("BepInEx/config/ElveDor/diagnostics.txt"));
        }
    }
}
