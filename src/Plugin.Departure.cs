/*
 * Handles the departure economy for a BepInEx plugin, plus a test menu and a one-time migration of
 * old settings. Harmony-style hooks measure what each extraction credits into the run's currency
 * and haul stats, which are counted in thousands of dollars. At departure, a settlement plan adds
 * a bonus from the orbs in the truck and takes off a penalty for missing death heads. The plan is
 * written back through the native stat setters. Shared fields carry the work across calls in
 * order: ResetEconomy clears them, CaptureOpening and the extraction hooks fill them, and
 * BeforeDeparture or BeforeChangeLevel settle or block. EconomyTick retries a blocked departure.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Torvora.Toolkit
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Draws the test section with IMGUI. GUI.enabled is a global flag, so each setting applies
        /// to every control drawn after it until it is changed.
        /// </summary>
        void AutomatedTestsMenu()
        {
            Section("Automatic tests");
            Hint("Quick diagnostics checks the installed hooks, rule calculations, registry and current limits without changing the map.");
            GUI.enabled = !qaBusy;
            if (GUILayout.Button("Run quick diagnostics", selectedButton, GUILayout.Height(48))) SafeQaAction(RunQuickDiagnostics);
            GUI.enabled = true;
            Hint("Selected monster: " + (string.IsNullOrEmpty(selectedEnemy) || selectedEnemy == "*" ? "automatic" : selectedEnemy) + ". Select another monster under Monsters, or use the manual picker below.");
            if (GUILayout.Button("Use any initialized monster")) selectedEnemy = "*";
            Hint("Native spawn suite exercises real Spawn and Despawn calls. It uses the selected initialized monster, or picks one if All monsters is selected. Temporary rules are restored; actual spawn counters and the test monster are changed. Only use a disposable single-player save.");
            string blocked = LiveBlockReason();
            Hint(blocked == null ? "READY: Offline gameplay map detected." : "NOT READY: " + blocked);
            // The confirmation toggle can only be ticked while a gameplay map is detected and no
            // test is running.
            GUI.enabled = blocked == null && !qaBusy;
            qaConfirmed = GUILayout.Toggle(qaConfirmed, "I am in a disposable single-player test save");
            // This gate stays in force until it is reset below. The native spawn, orb, valuable
            // and economy buttons all need the map check, the confirmation and an idle test
            // runner.
            GUI.enabled = blocked == null && qaConfirmed && !qaBusy;
            if (GUILayout.Button("Run automatic native spawn tests", selectedButton, GUILayout.Height(48))) SafeQaAction(RunLiveSpawnTests);
            Hint("Orb sequence: real kill and orb creation on the same monster. Checks three real drops ($10,000 / $7,500 / $5,625), concurrent capacity, personal and global lifetime limits. Other orbs are left alone. May take several seconds.");
            if (GUILayout.Button("Run automatic live orb tests", selectedButton, GUILayout.Height(48))) SafeQaAction(StartOrbQa);
            Hint("Valuable suite: checks blocked external spawn requests, allowed spawn and the actual initialized value using REPOLib. Selected valuable: " + (string.IsNullOrEmpty(selectedLoot) ? "automatic" : selectedLoot));
            if (GUILayout.Button("Run automatic valuable tests", selectedButton, GUILayout.Height(48))) SafeQaAction(RunLiveLootTests);
            Hint("Native stat roundtrip uses synthetic revenue in a disposable offline save and restores original balances. It does not test actual departure.");
            if (GUILayout.Button("Run automatic economy stat tests", selectedButton, GUILayout.Height(48))) SafeQaAction(RunEconomyStatQa);
            // Restored before the multiplayer audit, so those controls are not greyed out by the
            // gate above.
            GUI.enabled = true;
            MultiplayerAuditMenu();
            if (qaBusy) { Hint("Test running: " + qaProgress); if (GUILayout.Button("Cancel live test")) qaCancel = true; }
            DrawQaSummary();
            if (!qaBusy) Section("Manual test controls");
        }

        /// <summary>
        /// Returns false to turn the plugin off, either when a legacy copy is loaded or when
        /// migration fails. The marker file makes the copying run only once per config folder.
        /// </summary>
        bool PrepareConfiguration()
        {
            try
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(LegacyGuid))
                { Logger.LogError("An older Toolkit plugin is loaded. Remove the duplicate DLL and restart R.E.P.O."); return false; }
                root = Path.Combine(Paths.ConfigPath, "ElveDor");
                settingsFile = Path.Combine(root, "settings.json");
                Directory.CreateDirectory(root);
                string marker = Path.Combine(root, MigrationMarker);
                // Once the marker exists, later launches skip migration, even if old files show up
                // again.
                if (File.Exists(marker)) return true;

                string oldRoot = Path.Combine(Paths.ConfigPath, LegacyDirectory);
                // The legacy preferences file is copied only when the current config file does not
                // exist yet. Reload picks up either the copied file or the existing one.
                bool prefs = CopyIfMissing(Path.Combine(Paths.ConfigPath, LegacyGuid + ".cfg"), Config.ConfigFilePath);
                if (prefs || File.Exists(Config.ConfigFilePath)) Config.Reload();
                int copied = 0;
                if (Directory.Exists(oldRoot))
                    foreach (string file in Directory.EnumerateFiles(oldRoot, "*", SearchOption.TopDirectoryOnly))
                    {
                        string name = Path.GetFileName(file);
                        // Only the top-level rule settings, their backup and files named
                        // profile_*.json are carried over. Anything already in the new folder is
                        // kept as it is.
                        if (name == "settings.json" || name == "settings.json.bak" || (name.StartsWith("profile_", StringComparison.Ordinal) && name.EndsWith(".json", StringComparison.Ordinal)))
                            if (CopyIfMissing(file, Path.Combine(root, name))) copied++;
                    }
                // Written only after every copy succeeded. If an exception is thrown before this,
                // the marker stays absent and migration runs again on the next launch.
                File.WriteAllText(marker, "Configuration migration completed. Original files retained.\n");
                Logger.LogInfo("Configuration migration complete: " + copied + " rule/profile file(s), preferences copied=" + prefs + ". Existing Toolkit settings take precedence.");
                return true;
            }
            catch (Exception e) { Logger.LogError("Configuration migration failed; Toolkit disabled to avoid losing settings. " + e); return false; }
        }

        /// <summary>
        /// Copies to a uniquely named temporary file, then moves it into place. The destination is
        /// therefore never left half-written, and a file that appears meanwhile is not overwritten.
        /// Returns true only when this call created the destination.
        /// </summary>
        static bool CopyIfMissing(string source, string destination)
        {
            if (!File.Exists(source) || File.Exists(destination)) return false;
            string temporary = destination + ".migration-" + System.Guid.NewGuid().ToString("N") + ".tmp";
            // File.Move fails if the destination now exists. The finally block removes the
            // temporary file in that case and in the early return.
            try { File.Copy(source, temporary, false); if (File.Exists(destination)) return false; File.Move(temporary, destination); return true; }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// A value of -1 marks the opening balances as not captured yet, which CaptureOpening
        /// checks for. The other fields clear the level's credits, ledger, plan and any blocked
        /// transition.
        /// </summary>
        void ResetEconomy()
        {
            openingCurrencyK = openingHaulK = -1; creditedCurrencyK = creditedHaulK = earnedK = 0;
            ledgerValid = true; extractionLedger.Clear(); exemptHeads.Clear(); departurePlan = null;
            settled = forceDeparture = false; blockedDeparture = null; blockedRunManager = null;
            retryDepartureAt = 0;
        }

        /// <summary>
        /// Records the currency and haul at level start only once. It returns false while the
        /// managers are missing or the stats read negative, so callers can try again later.
        /// </summary>
        bool CaptureOpening()
        {
            if (openingCurrencyK >= 0 && openingHaulK >= 0) return true;
            try
            {
                if (!Exists(S("StatsManager")) || !Exists(S("PunManager"))) return false;
                int currency = Currency(), haul = Haul();
                if (currency < 0 || haul < 0) return false;
                openingCurrencyK = currency; openingHaulK = haul; return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Prefix hook that only runs for the host in a level, when an extraction point is starting
        /// and it is not the shop. It stores the stats before extraction in __state for
        /// AfterExtraction. If the opening cannot be captured, the ledger is marked invalid, which
        /// brings the requested penalty down to zero.
        /// </summary>
        static void BeforeExtraction(object __instance, out CreditProbe __state)
        {
            __state = null;
            if (!Host() || !InLevel() || !B(__instance, "stateStart") || B(__instance, "isShop")) return;
            try
            { if (!P.CaptureOpening()) { P.ledgerValid = false; return; } __state = new CreditProbe { Currency = Currency(), Haul = Haul(), Point = ID(__instance) }; }
            catch (Exception e) { P.ledgerValid = false; P.Error("Extraction ledger capture", e); }
        }
        static void AfterExtraction(CreditProbe __state)
        {
            // A null state means the prefix skipped or failed, so this extraction is not counted.
            if (__state == null || !Host()) return;
            try
            {
                int currencyDelta = Currency() - __state.Currency, haulDelta = Haul() - __state.Haul;
                if (currencyDelta == 0 && haulDelta == 0) return;
                // A real credit raises currency and haul by the same positive amount. Any other
                // pattern invalidates the ledger instead of guessing.
                if (currencyDelta < 0 || haulDelta < 0 || currencyDelta != haulDelta) { P.ledgerValid = false; P.Log("Extraction ledger mismatch; departure penalty will be suspended: currency delta " + currencyDelta + " / haul delta " + haulDelta); return; }
                P.creditedCurrencyK = ClampMoney((double)P.creditedCurrencyK + currencyDelta);
                P.creditedHaulK = ClampMoney((double)P.creditedHaulK + haulDelta);
                // The level's earnings are the smaller of the two running totals. For example,
                // credits of 10 and 8 give currency and haul totals of 18 each, which the log
                // shows as $18,000.
                P.earnedK = Math.Min(P.creditedCurrencyK, P.creditedHaulK);
                string entry = "Extraction " + __state.Point + ": $" + (currencyDelta * 1000L) + " credited; level $" + (P.earnedK * 1000L);
                P.extractionLedger.Add(entry); P.Log(entry);
            }
            catch (Exception e) { P.ledgerValid = false; P.Error("Extraction ledger accounting", e); }
        }
        /// <summary>
        /// Valuables in the truck that are not yet committed to extraction and have a positive set
        /// value. They are de-duplicated and sorted by ID, so a count limit always picks the same
        /// orbs.
        /// </summary>
        IEnumerable<object> TruckOrbs()
        {
            return Find("EnemyValuable").Where(x => Exists(x) && B(Get(x, "roomVolumeCheck"), "inTruck") && !B(x, "committedToExtraction") && B(x, "dollarValueSet") && F(x, "dollarValueCurrent", 0) > 0).GroupBy(ID).Select(g => g.First()).OrderBy(ID);
        }

        /// <summary>
        /// Outside multiplayer every avatar counts as connected. In a room, the owner must still be
        /// listed and active, and any error counts as disconnected.
        /// </summary>
        bool ConnectedAvatar(object avatar)
        {
            if (!QaMultiplayer()) return true;
            try
            { PhotonView view = Get(avatar, "photonView") as PhotonView; return view != null && view.Owner != null && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.ContainsKey(view.Owner.ActorNumber) && !view.Owner.IsInactive; }
            catch { return false; }
        }

        /// <summary>
        /// Builds the roster from the director's list, the avatars in the scene and the avatars
        /// referenced by death heads, merged by ID. Each entry gets a single reason for why its
        /// head does or does not count as missing.
        /// </summary>
        List<HeadObservation> ObserveHeads()
        {
            object[] heads = Find("PlayerDeathHead").Where(Exists).ToArray();
            object[] avatarList = Items(Get(S("GameDirector"), "PlayerList")).Concat(Find("PlayerAvatar")).Concat(heads.Select(h => Get(h, "playerAvatar"))).Where(Exists).GroupBy(ID).Select(g => g.First()).ToArray();
            List<HeadObservation> observations = new List<HeadObservation>();
            foreach (object avatar in avatarList)
            {
                object head = Get(avatar, "playerDeathHead"); object owned = heads.FirstOrDefault(h => ID(Get(h, "playerAvatar")) == ID(avatar) && B(h, "triggered"));
                // Prefers the avatar's own head reference. It falls back to a triggered head
                // pointing at this avatar only when the own head is not both triggered and active.
                if (Exists(owned) && !(Exists(head) && B(head, "triggered") && (head as Component)?.gameObject.activeInHierarchy == true)) head = owned;
                PhotonView view = Get(avatar, "photonView") as PhotonView;
                HeadObservation item = new HeadObservation {
                    AvatarId = ID(avatar), HeadId = ID(head), Actor = view != null && view.Owner != null ? view.Owner.ActorNumber : 0,
                    Player = Get(avatar, "playerName") as string ?? "Unknown player", Head = head,
                    AvatarActive = (avatar as Component)?.gameObject.activeInHierarchy == true, Dead = B(avatar, "isDisabled"),
                    HeadActive = Exists(head) && (head as Component)?.gameObject.activeInHierarchy == true, Triggered = B(head, "triggered"),
                    TruckFlag = B(head, "inTruck"), RoomTruckFlag = B(Get(head, "roomVolumeCheck"), "inTruck"),
                    Exempt = exemptHeads.Contains(ID(head)), Connected = ConnectedAvatar(avatar) };
                // The first matching reason wins. Only a connected, dead player with an active,
                // triggered head that is neither in the truck nor exempted counts as "Missing
                // recoverable head".
                item.Reason = !item.Connected ? "Disconnected" : !item.Dead ? "Alive" : !Exists(head) || !item.HeadActive ? "Head absent or inactive" : !item.Triggered ? "Head not triggered" : item.TruckFlag || item.RoomTruckFlag ? "Recovered in truck" : item.Exempt ? "Host exempted" : "Missing recoverable head";
                observations.Add(item);
            }
            return observations;
        }
        /// <summary>
        /// The heads that can be penalised: only entries with the missing reason, with their head
        /// objects merged by ID.
        /// </summary>
        IEnumerable<object> MissingHeads() { return ObserveHeads().Where(x => x.Reason == "Missing recoverable head").Select(x => x.Head).Where(Exists).GroupBy(ID).Select(g => g.First()); }

        void ExportHeadDiagnostics()
        {
            // Writes the full roster and the current escape rules to QA/head-recovery-latest.json,
            // replacing the previous export.
            if (!Host() || !InLevel()) throw new InvalidOperationException("Enter a gameplay map as host first");
            List<HeadObservation> observations = ObserveHeads(); string folder = Path.Combine(root, "QA"); Directory.CreateDirectory(folder);
            var export = new { Version, Level = levelNumber, Timestamp = DateTime.Now.ToString("O"), HeadMode = R("escape", "*", "head mode"), Rate = R("escape", "*", "penalty percent"), FixedPenalty = R("escape", "*", "fixed penalty"), LedgerValid = ledgerValid, EarnedK = earnedK, OpeningCurrencyK = openingCurrencyK, CurrentCurrencyK = Currency(), Heads = observations };
            File.WriteAllText(Path.Combine(folder, "head-recovery-latest.json"), JsonConvert.SerializeObject(export, Formatting.Indented));
            Log("Head recovery diagnostic: " + observations.Count + " roster entries; " + observations.Count(x => x.Reason == "Missing recoverable head") + " missing. Exported QA/head-recovery-latest.json");
        }

        /// <summary>
        /// Returns nothing unless the truck orb rule equals 1. A negative maximum means no limit,
        /// and 0 allows no orbs.
        /// </summary>
        object[] EligibleTruckOrbs()
        {
            if (R("escape", "*", "truck orbs") != 1) return new object[0];
            int maximum = R("escape", "*", "max truck orbs");
            object[] all = TruckOrbs().ToArray();
            return all.Take(maximum < 0 ? all.Length : maximum).ToArray();
        }
        int BonusFor(object[] orbs)
        {
            // A negative percent leaves the value at 100 percent, and a negative maximum means no
            // cap.
            int maximum = R("escape", "*", "max bonus"), percent = R("escape", "*", "bonus percent");
            // Each orb counts at most $100,000, in dollars as PlanSettlement expects. Example:
            // $10,000 and $7,500 give $17,500. At 50 percent that becomes $8,750.
            double value = orbs.Sum(x => Mathf.Clamp(F(x, "dollarValueCurrent", 0), 0f, 100000f));
            if (percent >= 0) value *= percent / 100.0;
            if (maximum >= 0) value = Math.Min(value, maximum);
            return ClampMoney(value);
        }
        int BonusDollars() { return BonusFor(EligibleTruckOrbs()); }

        /// <summary>
        /// Pure calculation in thousands. Bonus dollars are cut down to whole thousands, the
        /// penalty is limited in several ways, and the result is the stats before and after.
        /// Example: earned 20, bonus $8,750 (8K), fixed penalty $5,000 with 2 heads missing.
        /// Extraction is 28 and requested is 10. With currency rising from 30 to 50, the reference
        /// is 20 + 8 = 28, so 10 is applied and currency ends at 48.
        /// </summary>
        static SettlementPlan PlanSettlement(int openingCurrency, int openingHaul, int currentCurrency, int currentHaul, int earned, int bonusDollars, int rate, int missing, bool valid, int fixedPenaltyDollars = -1, int maxPenaltyPercent = 100)
        {
            int bonusK = Math.Max(0, bonusDollars) / 1000, extraction = ClampMoney((double)Math.Max(0, earned) + bonusK);
            // An invalid ledger requests no penalty. A fixed penalty per head is capped at the
            // extraction value, and otherwise the rate is applied.
            int requested = !valid ? 0 : fixedPenaltyDollars >= 0 ? Math.Min(extraction, ClampMoney((double)fixedPenaltyDollars * Math.Max(0, missing) / 1000)) : CalculatePenalty(extraction, rate, missing);
            requested = Math.Min(requested, CalculatePenalty(extraction, Mathf.Clamp(maxPenaltyPercent, 0, 100), 1));
            // The penalty can never take more than was gained since the opening, plus the bonus.
            // This keeps the money the level started with.
            int referencedCurrency = ClampMoney(Math.Max(0, (double)currentCurrency - openingCurrency) + bonusK), referencedHaul = ClampMoney(Math.Max(0, (double)currentHaul - openingHaul) + bonusK);
            int applied = Math.Min(requested, Math.Min(referencedCurrency, referencedHaul));
            return new SettlementPlan { OpeningCurrencyK = openingCurrency, OpeningHaulK = openingHaul, ExtractionK = earned, BonusDollars = bonusDollars, BonusK = bonusK, MissingHeads = missing, Rate = rate, RequestedPenaltyK = requested, AppliedPenaltyK = applied, CurrencyBeforeK = currentCurrency, HaulBeforeK = currentHaul, CurrencyAfterK = ClampMoney(currentCurrency + (double)bonusK - applied), HaulAfterK = ClampMoney(currentHaul + (double)bonusK - applied) };
        }

        /// <summary>
        /// Reads the escape rules to find the rate, the fixed penalty and the cap. Only head mode 1
        /// charges a penalty; other modes use rate 0, no fixed penalty and a 0 percent cap. A
        /// negative cap means 100 percent.
        /// </summary>
        SettlementPlan BuildDeparturePlan(object[] heads, bool includeAudit = false)
        {
            if (!CaptureOpening()) { ledgerValid = false; throw new InvalidOperationException("Native run stats not ready"); }
            object[] truck = EligibleTruckOrbs();
            int headMode = R("escape", "*", "head mode");
            int rate = Math.Max(0, headMode == 1 ? R("escape", "*", "penalty percent") : 0), fixedPenalty = headMode == 1 ? R("escape", "*", "fixed penalty") : -1;
            int maximum = R("escape", "*", "max penalty percent"); if (headMode != 1) maximum = 0; else if (maximum < 0) maximum = 100;
            int growth = R("escape", "*", "penalty growth percent");
            // A non-negative growth scales the rate and the fixed penalty by the current level
            // number.
            if (headMode == 1 && growth >= 0) { rate = ClampMoney(Scale(rate, growth, 1, levelNumber)); if (fixedPenalty >= 0) fixedPenalty = ClampMoney(Scale(fixedPenalty, growth, 1, levelNumber)); }
            SettlementPlan plan = PlanSettlement(openingCurrencyK, openingHaulK, Currency(), Haul(), earnedK, BonusFor(truck), rate, heads.Length, ledgerValid, fixedPenalty, maximum);
            plan.HeadMode = Math.Max(0, headMode); plan.FixedPenalty = fixedPenalty >= 0; plan.Credits = extractionLedger.ToArray();
            plan.Orbs = truck.Select(x => ID(x) + ": $" + F(x, "dollarValueCurrent", 0).ToString("0")).ToArray();
            if (includeAudit) plan.HeadAudit = ObserveHeads();
            plan.Missing = heads.Select(x => ID(x) + ": " + (Get(Get(x, "playerAvatar"), "playerName") as string ?? "Unknown player")).ToArray();
            return plan;
        }

        /// <summary>
        /// Safe to call again. Once settled it returns true, and the cached plan keeps the same
        /// numbers across retries after an exception.
        /// </summary>
        bool SettleDeparture()
        {
            if (settled) return true;
            if (departurePlan == null)
            {
                object[] heads = MissingHeads().ToArray();
                // Head mode 2 refuses to leave while any head is missing, unless the host has set
                // forceDeparture.
                if (R("escape", "*", "head mode") == 2 && heads.Length != 0 && !forceDeparture)
                { Block("Departure denied: " + heads.Length + " recoverable heads missing. Recover, exempt or use host override."); return false; }
                departurePlan = BuildDeparturePlan(heads, true);
            }
            SettlementPlan plan = departurePlan;
            // A partial write is safe: retry sees the new baseline and does not write twice.
            if (!plan.CurrencyWritten)
            {
                int now = Currency();
                // The stat must still match either the planned before value or the planned after
                // value. Anything else means another change happened, so the write is refused.
                if (now != plan.CurrencyBeforeK && now != plan.CurrencyAfterK) throw new InvalidOperationException("Currency changed during settlement; refusing stale write");
                if (now != plan.CurrencyAfterK) Call(T("SemiFunc"), "StatSetRunCurrency", plan.CurrencyAfterK);
                // Read back after the native setter, so a silent failure throws and leaves
                // CurrencyWritten false for the next attempt.
                if (Currency() != plan.CurrencyAfterK) throw new InvalidOperationException("Currency settlement did not commit");
                plan.CurrencyWritten = true;
            }
            if (!plan.HaulWritten)
            {
                int now = Haul();
                if (now != plan.HaulBeforeK && now != plan.HaulAfterK) throw new InvalidOperationException("Haul changed during settlement; refusing stale write");
                if (now != plan.HaulAfterK) Call(T("SemiFunc"), "StatSetRunTotalHaul", plan.HaulAfterK);
                if (Haul() != plan.HaulAfterK) throw new InvalidOperationException("Haul settlement did not commit");
                plan.HaulWritten = true;
            }
            // The blocked references are cleared here, so EconomyTick stops retrying.
            settled = true; blockedDeparture = null; blockedRunManager = null; forceDeparture = false;
            try
            {
                // Sends the stat changes out right away and refreshes the currency display.
                // Failures here are only logged, because the settlement has already committed.
                if (PhotonNetwork.InRoom) PhotonNetwork.SendAllOutgoingCommands();
                object ui = S("CurrencyUI"); if (Exists(ui)) Call(ui, "FetchCurrency");
            }
            catch (Exception e) { Error("Settlement display/flush", e); }
            Log("Departure settlement: extraction $" + (plan.ExtractionK * 1000L) + " / truck bonus $" + (plan.BonusK * 1000L) + " / penalty $" + (plan.AppliedPenaltyK * 1000L) + " / missing " + plan.MissingHeads + " / balance $" + (plan.CurrencyAfterK * 1000L));
            if (!ledgerValid || plan.AppliedPenaltyK < plan.RequestedPenaltyK) Log("Settlement warning: incomplete ledger or protected opening funds; full requested penalty not charged.");
            ExportSettlement();
            ShowCommittedEconomy(plan);
            return true;
        }
        /// <summary>
        /// Writes a timestamped copy and also overwrites settlement-latest.json. Errors are logged
        /// and do not block the departure.
        /// </summary>
        void ExportSettlement()
        {
            try
            {
                string folder = Path.Combine(root, "QA"); Directory.CreateDirectory(folder);
                string text = JsonConvert.SerializeObject(new { Version, Level = levelNumber, Timestamp = DateTime.Now.ToString("O"), Multiplayer = QaMultiplayer(), LedgerValid = ledgerValid, Settled = settled, Plan = departurePlan }, Formatting.Indented);
                File.WriteAllText(Path.Combine(folder, "settlement-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + ".json"), text);
                File.WriteAllText(Path.Combine(folder, "settlement-latest.json"), text);
            }
            catch (Exception e) { Error("Settlement export", e); }
        }
        /// <summary>
        /// An existing plan keeps the escape logic active even if the mod was disabled after
        /// planning.
        /// </summary>
        bool EscapeActive() { return Host() && InLevel() && (modEnabled.Value && HasCategory("escape") || departurePlan != null); }
        bool SuccessfulDepartureReady() { return B(S("RoundDirector"), "allExtractionPointsCompleted") && !B(S("RunManager"), "restarting"); }
        /// <summary>
        /// Harmony prefix: returning false skips the original departure. The instance is saved so
        /// RetryDeparture can call GotoNextLevel on it later.
        /// </summary>
        static bool BeforeDeparture(object __instance)
        {
            if (P == null || !P.EscapeActive() || !P.SuccessfulDepartureReady() || P.settled) return true;
            try
            {
                if (P.departurePlan == null && P.R("escape", "*", "head mode") == 2 && !P.forceDeparture)
                {
                    int missing = P.MissingHeads().Count();
                    if (missing > 0) { P.blockedDeparture = __instance; P.Block("Departure denied: " + missing + " recoverable heads missing. Recover, exempt or use host override."); return false; }
                }
                return true;
            }
            catch (Exception e) { P.blockedDeparture = __instance; P.Error("Departure eligibility", e); return false; }
        }
        /// <summary>
        /// Only steps in for ChangeLevel(true, false, 0), which is a completed level that is not
        /// the shop, with the third argument at zero. It also needs the escape logic active and
        /// every extraction point done.
        /// </summary>
        static bool BeforeChangeLevel(object __instance, object[] __args)
        {
            if (P == null || !P.EscapeActive() || __args.Length != 3 || !(__args[0] is bool completed && completed) || !(__args[1] is bool shop && !shop) || Convert.ToInt32(__args[2]) != 0 || !P.SuccessfulDepartureReady()) return true;
            // Returns true so the transition goes ahead once the settlement has committed.
            // Otherwise the run manager is saved for a retry.
            try { if (P.SettleDeparture()) return true; P.blockedRunManager = __instance; return false; }
            catch (Exception e) { P.blockedRunManager = __instance; P.Error("Level transition settlement blocked; see Diagnostics", e); P.ExportSettlement(); return false; }
        }
        bool HasBlockedDeparture() { return Exists(blockedDeparture) || Exists(blockedRunManager); }
        /// <summary>
        /// Re-invokes whichever transition was blocked, trying the director before the run manager.
        /// </summary>
        void RetryDeparture()
        {
            if (!Host() || !SuccessfulDepartureReady()) return;
            object director = blockedDeparture;
            object manager = blockedRunManager;
            if (Exists(director)) { Call(director, "GotoNextLevel"); return; }
            if (!Exists(manager)) return;
            // Single throws unless exactly one three-parameter ChangeLevel exists. The enum for
            // the third argument is built from its own parameter type with value 0, matching the
            // case that was intercepted.
            MethodInfo method = manager.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Single(x => x.Name == "ChangeLevel" && x.GetParameters().Length == 3);
            Call(manager, "ChangeLevel", true, false, Enum.ToObject(method.GetParameters()[2].ParameterType, 0));
        }
        /// <summary>
        /// Called repeatedly while in a level. It keeps trying to capture the opening stats, and
        /// retries a blocked departure at most once per second of unscaled time, and only while no
        /// plan exists.
        /// </summary>
        void EconomyTick()
        {
            if (!InLevel()) return;
            if (openingCurrencyK < 0) CaptureOpening();
            if (!HasBlockedDeparture() || !SuccessfulDepartureReady() || Time.unscaledTime < retryDepartureAt || departurePlan != null) return;
            retryDepartureAt = Time.unscaledTime + 1f;
            // Retries once nothing would block again: the mod is disabled, head mode is not 2, the
            // host has forced it, or no heads are missing.
            try { if (!modEnabled.Value || R("escape", "*", "head mode") != 2 || forceDeparture || !MissingHeads().Any()) RetryDeparture(); }
            catch (Exception e) { Error("Retry departure", e); }
        }

    }
}
