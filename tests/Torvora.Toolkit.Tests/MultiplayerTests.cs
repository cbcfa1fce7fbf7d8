/*
 * Runs two game processes, one hosting and one joining over loopback. The tests check that host
 * rules reach the client and that only the original host controls the menu. They also check that
 * the audit compares both sides and that host views go away when the host leaves. Room builds
 * every pair, and each test disposes both runs. A side takes in the other's messages only when it
 * sends sync, so the tests alternate host and client commands in the order each exchange needs.
 * Results are read from each side's printed output.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Torvora.Toolkit.Tests
{
    /// <summary>Two games on loopback: a host and a client in one Photon room.</summary>
    public class MultiplayerTests
    {
        /// <summary>
        /// Report written by the host's multiplayer state audit. Each new audit overwrites it, so
        /// it is read again after every run.
        /// </summary>
        private const string Audit = "BepInEx/config/ElveDor/QA/multiplayer-audit-latest.txt";

        /// <summary>Host and client in one room; with a level, both are on seed 5 with every monster spawned.</summary>
        private static (GameRun Host, GameRun Client) Room(bool level = true)
        {
            var host = new GameRun().Start("--name", "Host");
            var client = new GameRun().Start("--name", "Guest");
            // Tries a random port in 47000–47999 up to 20 times until the host prints that it is
            // hosting. If all tries fail, port stays 0 and the join assertion below fails.
            int port = 0;
            for (int tries = 0; tries < 20 && port == 0; tries++)
                if (host.Send("host " + (47000 + Random.Shared.Next(1000))) is var printed && printed.Contains("Game: hosting on port ")) port = int.Parse(Regex.Match(printed, @"port (\d+)").Groups[1].Value);
            Assert.Contains("Game: joined as actor 2", client.Send("join " + port));
            // The host loads seed 5 and waits for its monsters, then the client syncs to take in
            // the join and the host's level.
            host.Send("sync" + (level ? "\nlevel 5\nwait 7" : ""));
            client.Send("sync");
            return (host, client);
        }

        /// <summary>The client's Oil Painting mass after taking in what the host sent (or after the given commands).</summary>
        private static string OilPaintingMass(GameRun client, string commands = "sync\nwait 2") => Regex.Match(client.Send(commands + "\nvaluables"), @"Oil Painting \(id \d+\)  \$\d+ / \$\d+  mass ([\d.]+)").Groups[1].Value;

        [Fact]
        public void ClientAcknowledgesTheHostAndTheAuditComparesTheirStates()
        {
            var (host, client) = Room();
            using (host) using (client)
            {
                // The waits and paired syncs carry the host's message to the client and the reply
                // back before the host's screen is read.
                host.Send("key F7\nwait 3");
                client.Send("sync");
                Assert.Contains("Master 1 | Toolkit clients acknowledged: 1 / 1", host.Send("sync\nscreen"));
                host.Send("click Advanced\nclick Diagnostics\nclick Run multiplayer state audit");
                client.Send("sync");
                Assert.Contains("Audit complete: 1 / 1 replied", host.Send("sync"));
                string audit = host.Read(Audit);
                foreach (string pass in new[] { "[PASS] Client menu closed", "[PASS] Native currency and haul match", "[PASS] valuable values", "[PASS] enemy activity" }) Assert.Contains(pass, audit);
                // A value changed on the host that the client has not taken in yet.
                host.Send("hit 2 5\nclick Run multiplayer state audit");
                client.Send("sync");
                host.Send("sync");
                // Valuable 2 was hit on the host only, so the audit counts one differing valuable
                // and marks the check as a warning.
                Assert.Contains("[WARN] valuable values: stable host 10, shared 10, differing 1", host.Read(Audit));
            }
        }

        [Fact]
        public void ClientPressingTheHotkeyIsToldOnceAndGetsNoMenu()
        {
            var (host, client) = Room(level: false);
            using (host) using (client)
            {
                // Pressing the hotkey twice must log the refusal only once, so the whole client
                // output is searched, not just this reply.
                string screen = client.Send("key F7\nkey F7\nscreen");
                Assert.DoesNotContain("TORVORA'S TOOLKIT", screen);
                Assert.Single(Regex.Matches(client.Output, Regex.Escape("Menu unavailable: only the current original host may control Torvora's Toolkit.")));
            }
        }

        [Fact]
        public void MonsterDamageRuleScalesWhatTheClientsPlayerTakesOnce()
        {
            var (host, client) = Room();
            using (host) using (client)
            {
                host.Send("key F7\nclick Advanced\nclick Monsters\nclick Gnasher");
                host.Rule("Damage dealt to players", "200");
                // Scaled on the host as outgoing damage, not again by the client's Hurt.
                host.Send("click Apply & save\nwait 3\nhurtplayer Guest 10 0");
                // Doubled from 10 to 20, the hit takes Guest from 100 to 80 once the client syncs.
                // A hit from the client's own command also costs 20, showing the scale is applied
                // once.
                Assert.Contains("Guest takes 20 damage from Gnasher (enemy #0); health 80/100", client.Send("sync"));
                Assert.Contains("Guest takes 20 damage from Gnasher (enemy #0); health 60/100", client.Send("hurtplayer Guest 10 0"));
                Assert.Matches(@"Player Guest id \d+, actor 2: alive, health 60/100", host.Send("sync\nplayers"));
                // Use parent rules unsets Gnasher's damage rule, so after the next apply each hit
                // costs 10 again: 60 to 50 to 40.
                host.Rule("Damage dealt to players", "Use parent rules");
                host.Send("click Apply & save\nwait 3\nhurtplayer Guest 10 0");
                Assert.Contains("Guest takes 10 damage from Gnasher (enemy #0); health 50/100", client.Send("sync"));
                Assert.Contains("Guest takes 10 damage from Gnasher (enemy #0); health 40/100", client.Send("hurtplayer Guest 10 0"));
            }
        }

        [Fact]
        public void ValuableMassRuleChangesTheClientsCopyUntilUnset()
        {
            var (host, client) = Room();
            using (host) using (client)
            {
                host.Send("key F7\nclick Advanced\nclick Valuables\nclick Oil Painting");
                host.Rule("Weight multiplier", "50");
                host.Send("click Apply & save\nwait 3");
                // A 50 % weight halves the painting's mass from 3 to 1.5 on the client. Unsetting
                // the rule brings it back to 3.
                Assert.Equal("1.5", OilPaintingMass(client));
                host.Rule("Weight multiplier", "Use parent rules");
                host.Send("click Apply & save\nwait 3");
                Assert.Equal("3", OilPaintingMass(client));
            }
        }

        [Fact]
        public void ClientKeepsHostRulesOnlyWhileTheOriginalHostSendsThemEnabled()
        {
            var (host, client) = Room();
            using (host) using (client)
            {
                host.Send("key F7\nclick Advanced\nclick Valuables\nclick Oil Painting");
                host.Rule("Weight multiplier", "50");
                host.Send("click Apply & save\nclick Overview\nwait 3");
                Assert.Equal("1.5", OilPaintingMass(client));
                // Disabled: the host sends no rules.
                host.Send("click Disabled\nwait 3");
                Assert.Equal("3", OilPaintingMass(client));
                host.Send("click Enabled\nwait 3");
                Assert.Equal("1.5", OilPaintingMass(client));
                // No snapshot for more than 8 s.
                Assert.Equal("3", OilPaintingMass(client, "wait 9"));
                // A fresh wait on the host sends a new snapshot, and the client applies the rule
                // again.
                host.Send("wait 3");
                Assert.Equal("1.5", OilPaintingMass(client));
                // The host leaves: the client becomes master of a migrated room.
                host.Send("leave");
                Assert.Equal("3", OilPaintingMass(client));
                Assert.Contains("Host migration: Toolkit suspended for this room", client.Output);
                Assert.DoesNotContain("TORVORA'S TOOLKIT", client.Send("key F7\nscreen"));
                Assert.Contains("Menu unavailable: only the current original host", client.Output);
            }
        }

        [Fact]
        public void ClientShowsTheHostsEconomyViewsUntilTheHostLeaves()
        {
            var (host, client) = Room();
            using (host) using (client)
            {
                // Turns on the Escape view, extracts twice at point 0 and waits so the client can
                // take in the estimate.
                host.Send("key F7\nclick Escape\nclick On\nclick Apply & save\nkey F7\nextract 0\nextract 0\nwait 3");
                Assert.Contains("ESCAPE | ESTIMATED REWARDS", client.Send("sync\nscreen"));
                // Departing settles level 1. The client shows the host's settlement and balance
                // until the host leaves.
                host.Send("depart");
                string screen = client.Send("sync\nscreen");
                Assert.Contains("LEVEL 1 | FINAL SETTLEMENT", screen);
                Assert.Contains("New bank balance: $", screen);
                host.Send("leave");
                Assert.DoesNotContain("FINAL SETTLEMENT", client.Send("sync\nscreen"));
            }
        }
    }
}
