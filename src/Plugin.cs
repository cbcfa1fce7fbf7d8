/*
 * Holds the plugin's shared state and a self-test harness for its rule engine. RunQuickDiagnostics
 * clears qaResults and fills it through Qa: it checks that each hook is really owned by this
 * plugin in Harmony, runs fixed assertions against the orb and penalty arithmetic, and audits the
 * live map. RunLiveSpawnTests runs those diagnostics without exporting them, checks that a live
 * test is allowed, then starts DriveSpawnQa, which steps SpawnSteps one frame at a time and
 * restores the paused and bypass flags afterwards. QaAttempt puts a SpawnProbe in qaProbe so that
 * ObserveQaSpawn can record the guard's decision for one subject. qaBusy and qaGeneration stop
 * runs from overlapping or outliving their context, and every path ends in ExportQa.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Torvora.Toolkit;

[DefaultExecutionOrder(-10000)]
[BepInPlugin(Guid, "Torvora's Toolkit", Version)]
[BepInIncompatibility("nl.caldalia.repo.hostgamemanager")]
public sealed partial class Plugin : BaseUnityPlugin
{
    private static Plugin P;
    internal const string LegacyGuid = "nl.caldalia.repo.hostgamemanager";
    private const string LegacyDirectory = "HostGameManager", MigrationMarker = ".migration-v1-complete";
    public const string ProjectWebsite = "https://torvora.example", AuthorWebsite = "https://torvora-author.example", CopyrightNotice = "Copyright © 2026 s.naddy";
    public const string Guid = "dev.torvora.toolkit", Version = "1.0.1";
    private HarmonyLib.Harmony harmony;
    private ConfigEntry<KeyCode> hotkey;
    private ConfigEntry<bool> modEnabled,
    developer,
    advancedMode;
    private string root,
    settingsFile;
    private int totalSpawns,
    totalDrops,
    totalLoot,
    creditedCurrencyK,
    creditedHaulK,
    scope,
    tab,
    earnedK;
    private bool open,
    bypass,
    developerBypass,
    paused,
    forceDeparture,
    settled,
    wasRun;
    private object blockedDeparture,
    blockedRunManager;
    private float retryDepartureAt,
    scanAt;
    private SettlementPlan departurePlan;
    private Vector2 scroll,
    listScroll;
    private CursorLockMode oldLock;
    private bool oldVisible,
    debugConfirm,
    confirmReset;
    private int simBonus,
    forcedDropSuppression;
    private static OrbRule currentOrb;
    private Dictionary<string, int> qaOverrides;
    private bool qaBusy,
    qaConfirmed,
    qaCancel;
    private int qaGeneration;
    private const string EconomyDisplayMagic = "s.naddy.toolkit.economy.display/1";
    /// <summary>
    /// These delegates are built lazily and cached; qaMultiplayerCheck is bound once in
    /// QaMultiplayer so later checks skip the reflection lookup.
    /// </summary>
    private static Func<bool> hostCheck, levelCheck, lobbyCheck, lobbyMenuCheck, qaMultiplayerCheck;
    private SpawnProbe qaProbe;
    private EconomyView liveEconomy, lastEconomy, demoEconomy;
    private int economySequence, receivedEconomySequence;
    private float liveEconomyUntil, finalEconomyUntil, demoEconomyUntil, finalVisibleSeconds;
    private GUIStyle economyTitle, economyLabel, economyAmount, economySmall, economyTotal;
    private long generatedLootDollars;
    private int destroyedLoot, destroyedOrbs, extractedLoot, extractedOrbs;
    private bool generationAuditDone, inputReleasePending;
    private int inputReleaseAfterFrame;
    /// <summary>
    /// ThreadStatic gives each thread its own copy of this counter, starting at zero.
    /// </summary>
    [ThreadStatic] private static int nativeLootDepth;
    private static MethodInfo resetUiPointers;
    private bool pointerResetFailed;
    private GUISkin menuSkin;
    private Texture2D menuPointer;
    private GUIStyle windowStyle,
    heading,
    subtitle,
    sectionStyle,
    navActive,
    navNormal,
    cardStyle,
    statusStyle,
    titleStyle,
    fieldLabel,
    tinyButton,
    selectedButton;
    private Vector2 navScroll,
    pickerScroll;
    private int enemyPage,
    lootPage;
    private float uiSnapshotAt;
    private int snapshotBonus,
    snapshotHeads;
    private const byte RulesEvent = 173;
    private const string WireMagic = "s.naddy.toolkit.rules/1",
    WireAck = "s.naddy.toolkit.ack/1",
    AuditRequestMagic = "s.naddy.toolkit.audit.request/1",
    AuditReplyMagic = "s.naddy.toolkit.audit.reply/1";
    private Room authorityRoom;
    private int initialMaster,
    remoteMaster,
    remoteLevel;
    private bool migrated,
    networkStarted,
    clientNotice;
    private float networkAt,
    ackAt,
    sharedDiscoverAt,
    auditDeadline;
    /// <summary>
    /// Like nativeLootDepth, this is per thread, so a nesting count on one thread never affects
    /// another.
    /// </summary>
    [ThreadStatic] private static int damageDepth;
    private NetObservation auditHost;
    private Room auditRoom;
    private const string MutantGuid = "com.matsu.repomutations", MutantPrefix = "Mutant: ";
    private Type mutantSelectionType,
    mutantCatalogType;
    private bool mutantAdapter;
    private int mutantPage;
    private static DropContext mutantDeathContext;
    /// <summary>
    /// DeclaredOnly excludes inherited members, so lookups with these flags see only members
    /// declared on the exact type, both static and instance, public and non-public.
    /// </summary>
    private const BindingFlags MemberFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

    /// <summary>
    /// Builds the Parents() array at most once per frame and reuses it afterwards. The Exists
    /// filter runs on every call, so objects destroyed since the cache was built are dropped.
    /// Setting capParentsFrame to -1, as DriveSpawnQa does, forces a rebuild.
    /// </summary>
    private object[] CapParents()
    {
        if (capParentsFrame != Time.frameCount)
        {
            capParents = Parents().ToArray();
            capParentsFrame = Time.frameCount;
        }
        return capParents.Where(Exists).ToArray();
    }

    /// <summary>
    /// Applies the orb steps in a fixed order, and a negative field skips its step: explicit Value
    /// or vanilla, then Multiplier percent, then map Scale, then Reduction compounded per Index,
    /// then Cap, then ClampMoney. Example: Value 10000, Reduction 25, Index 2 gives 10000 × 0.75² =
    /// 5625.
    /// </summary>
    private static double CalculateOrb(double vanilla, OrbRule r, int map)
    {
        double value = r.Value >= 0 ? r.Value : vanilla;
        if (r.Multiplier >= 0) value *= r.Multiplier / 100.0;
        value = Scale(value, r.Scale, r.Mode, map);
        // Reduction is capped at 100 and a negative Index counts as 0. At 100 percent every Index
        // above 0 gives 0, while Index 0 keeps the full value because 0⁰ is 1.
        if (r.Reduction >= 0) value *= Math.Pow(1.0 - Math.Min(100, r.Reduction) / 100.0, Math.Max(0, r.Index));
        if (r.Cap >= 0) value = Math.Min(value, r.Cap);
        return ClampMoney(value);
    }
    /// <summary>
    /// Negative gross, pct or heads count as zero, the combined percentage is capped at 100, and
    /// the cut never exceeds gross. Example: 100000 at 20 percent with 8 heads gives 160 percent,
    /// capped to 100, so the cut is 100000.
    /// </summary>
    private static int CalculatePenalty(int gross, int pct, int heads)
    {
        var cut = ClampMoney(Math.Max(0, gross) * Math.Min(100.0, Math.Max(0, pct) * (double)Math.Max(0, heads)) / 100.0);
        return Math.Min(Math.Max(0, gross), cut);
    }

    /// <summary>
    /// Every result is both kept for the report and written to the log, so a crash before export
    /// still leaves a trace.
    /// </summary>
    private void Qa(string status, string name, string detail) {
        qaResults.Add(new QaResult { Status = status, Name = name, Detail = detail });
        Log("[QA " + status + "] " + name + ": " + detail);
    }
    private void AssertQa(string name, bool ok, string detail) => Qa(ok ? "PASS" : "FAIL", name, detail);

    /// <summary>
    /// Exceptions become a FAIL entry. The inner exception's message is preferred because
    /// reflective calls wrap the real error.
    /// </summary>
    private void Case(string name, Func<bool> test) { try { AssertQa(name, test(), "Rule engine assertion"); } catch (Exception e) { Qa("FAIL", name, (e.InnerException ?? e).Message); } }
    private void RunQuickDiagnostics() => RunQuickDiagnostics(true);
    /// <summary>
    /// Returns at once while a live run is active, because clearing qaResults would erase that
    /// run's results.
    /// </summary>
    private void RunQuickDiagnostics(bool export)
    {
        if (qaBusy) { message = "Live QA in progress"; return; }
        qaResults.Clear(); qaSuite = "diagnostics";
        // Only entries ending in " : installed" are checked against Harmony. Entries containing
        // FAILED count as failures, and all others are reported as SKIP.
        foreach (var p in patches)
        {
            if (p.EndsWith(" : installed", StringComparison.Ordinal))
            {
                // The last dot splits the type from the method, and the method name stops at the
                // first space. Example: "EnemyParent.Spawn : installed" gives the type
                // "EnemyParent" and the method "Spawn".
                var separator = p.LastIndexOf('.');
                var typeName = p[..separator];
                var methodName = p[(separator + 1)..].Split(' ')[0];
                try
                {
                    var t = T(typeName);
                    // The check passes if any declared overload with that name lists this plugin's
                    // Guid as a patch owner, so a patch owned only by another plugin still fails.
                    var active = t != null && AccessTools.GetDeclaredMethods(t).Where(x => x.Name == methodName)
                        .Any(x => Harmony.GetPatchInfo(x)?.Owners.Contains(Guid) == true);
                    AssertQa("Hook " + typeName + "." + methodName, active, active ? "Harmony owner present" : "Patch not found");
                }
                catch (Exception e) { Qa("FAIL", p, e.Message); }
            }
            else if (p.Contains("FAILED")) Qa("FAIL", "Hook registration", p);
            else Qa("SKIP", "Optional integration", p);
        }
        // The expectations: reaching the cap limits and staying below it does not, and -1 disables
        // the cap.
        Case("Spawn cap boundary", () => !Limit(1, 2) && Limit(2, 2) && !Limit(100, -1) && Limit(0, 0));
        Case("Group capacity", () => !WouldExceed(1, 1, 2) && WouldExceed(1, 2, 2) && !WouldExceed(100, 50, -1));
        // With Reduction 25 and Index 0, 1 and 2, the value must fall 10000, 7500, 5625, each step
        // keeping 75 percent of the one before.
        Case("Orb decay 10000 / 7500 / 5625", () => { var r = new OrbRule { Value = 10000, Reduction = 25, Multiplier = -1, Scale = -1, Mode = -1, Cap = -1 }; for (int i = 0; i < 3; i++) { r.Index = i; if (CalculateOrb(1, r, 1) != new[] { 10000, 7500, 5625 }[i]) return false; } return true; });
        Case("Explicit value scaling Off", () => Scale(10000, 25, 0, 5) == 10000 && Scale(10000, 25, 1, 5) == 20000 && Scale(10000, -1, 2, 5) == 10000 && CalculateOrb(0, new OrbRule { Value = 10000, Multiplier = -1, Reduction = -1, Scale = 25, Mode = 0, Cap = -1 }, 5) == 10000);
        // Mode 1 scaling must push the value past the 12000 cap so that CalculateOrb returns
        // exactly 12000. The Mode 2 result must land within one of 12100, which allows for
        // floating point error.
        Case("Orb scaling and value cap", () => { var r = new OrbRule { Value = 10000, Reduction = 25, Multiplier = 100, Scale = 10, Mode = 1, Cap = 12000, Index = 0 }; return CalculateOrb(0, r, 3) == 12000 && Scale(10000, 10, 2, 3) > 12099 && Scale(10000, 10, 2, 3) < 12101; });
        Case("Head penalty 20 percent per head", () => CalculatePenalty(100000, 20, 1) == 20000 && CalculatePenalty(100000, 20, 2) == 40000 && CalculatePenalty(100000, 20, 8) == 100000);
        // 120000 gross at 20 percent for one head must cost 24000, so the penalty is taken after
        // any truck reward is added to gross.
        Case("Truck reward included before penalty", () => CalculatePenalty(120000, 20, 1) == 24000);
        EconomyQa();
        MutantDiagnostics();
        // Empty registries give SKIP rather than FAIL, and only an exception during Discover is a
        // failure.
        try { Discover(); Qa(enemyNames.Count > 0 ? "PASS" : "SKIP", "Enemy registry", enemyNames.Count + " detected types"); Qa(lootNames.Count > 0 ? "PASS" : "SKIP", "Valuable registry", lootNames.Count + " detected types"); }
        catch (Exception e) { Qa("FAIL", "Registry scan", e.Message); }
        // The live audit runs only inside a level, and its exceptions are caught so that the rest
        // of the diagnostics still finish.
        if (InLevel()) { try { AuditLive(); } catch (Exception e) { Qa("FAIL", "Live map audit", e.Message); } }
        else Qa("SKIP", "Live map audit", "Enter a gameplay map first");
        if (drafts.Count > 0) Qa("WARN", "Unapplied settings", drafts.Count + " draft changes are not active yet");
        if (!modEnabled.Value) Qa("WARN", "Mod disabled", "Enable it before gameplay tests");
        var blocked = LiveBlockReason();
        Qa(blocked == null ? "PASS" : "SKIP", "Live test readiness", blocked ?? "Offline gameplay map ready; confirm disposable save before live testing");
        Qa("SKIP", "Multiplayer / extraction settlement", "Requires real departure and comparison against a second player; same-version clients recommended");
        // RunLiveSpawnTests passes false here, so only one report is written, after the live suite
        // finishes.
        if (export) ExportQa();
    }

    /// <summary>
    /// Compares what currently exists with the configured limits. A negative limit means unset, so
    /// it gives SKIP or no entry. A breach is only a WARN, because enemies already present are not
    /// removed.
    /// </summary>
    private void AuditLive()
    {
        var actives = Parents().Where(Active).ToArray();
        int max = R("enemy", "*", "max active");
        Qa(max < 0 ? "SKIP" : actives.Length <= max ? "PASS" : "WARN", "Current global active limit", actives.Length + " active / " + (max < 0 ? "game default" : max.ToString()) + "; existing enemies are not removed automatically");
        foreach (var g in actives.GroupBy(EnemyName))
        {
            int r = R("enemy", g.Key, "max active");
            if (r >= 0) Qa(g.Count() <= r ? "PASS" : "WARN", "Active " + g.Key, g.Count() + " / " + r);
            if (!EnemyAllowed(g.Key)) Qa("WARN", "Disabled enemy still active", g.Key + " (may predate rule)");
        }

        foreach (var kv in spawnCounts)
        {
            int limit = R("enemy", kv.Key, "max spawns");
            if (limit >= 0) Qa(kv.Value <= limit ? "PASS" : "WARN", "Lifetime " + kv.Key, kv.Value + " / " + limit);
        }
        int maxOrb = R("orb", "*", "max present");
        int present = PresentOrbs();
        Qa(maxOrb < 0 ? "SKIP" : present <= maxOrb ? "PASS" : "WARN", "Orb presence", present + " / " + (maxOrb < 0 ? "game default" : maxOrb.ToString()));
    }

    /// <summary>
    /// Throws MissingMethodException if the method is missing or does not return bool;
    /// LiveBlockReason turns that into a block message.
    /// </summary>
    private static bool QaMultiplayer()
    {
        if (qaMultiplayerCheck == null)
        {
            var method = T("SemiFunc")?.GetMethod("IsMultiplayer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (method == null || method.ReturnType != typeof(bool)) throw new MissingMethodException("SemiFunc.IsMultiplayer");
            qaMultiplayerCheck = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), method);
        }
        return qaMultiplayerCheck();
    }
    /// <summary>
    /// Checks run in order and the first failing one returns its message, while null means a live
    /// test may run. Any exception also blocks, so an unverifiable context is never treated as
    /// ready.
    /// </summary>
    private string LiveBlockReason()
    {
        try
        {
            if (!Host()) return "You must be the host.";
            if (!modEnabled.Value) return "Enable Torvora's Toolkit first.";
            if (QaMultiplayer()) return "Multiplayer mode detected. Start a new SINGLEPLAYER game from the main menu, not a private multiplayer lobby.";
            if (!InLevel()) return "Enter an actual gameplay map (not the lobby, truck-only lobby or shop).";
            if (!B(S("LevelGenerator"), "Generated")) return "Wait for the map to finish generating.";
            return null;
        }
        catch (Exception e) { return "Unable to verify safe test context: " + (e.InnerException ?? e).Message; }
    }
    private bool LiveAllowed() => LiveBlockReason() == null;
    /// <summary>
    /// Adds the disposable-save confirmation to the context checks; LiveAllowed skips this step, so
    /// cleanup still runs after confirmation is withdrawn.
    /// </summary>
    private string LiveTestBlockReason()
    {
        var reason = LiveBlockReason();
        if (reason != null) return reason;
        return qaConfirmed ? null : "Confirm this is a disposable single-player test save.";
    }
    /// <summary>
    /// When mutantAdapter is set, only entries with an empty MutantKey are candidates. An inactive
    /// candidate is preferred, because QaAttempt fails any subject that is already active before
    /// its spawn call.
    /// </summary>
    private object QaSubject(bool needHealth = false)
    {
        var candidates = Parents().Where(
            x => (!mutantAdapter || MutantKey(x) == "") && B(x, "SetupDone") && (!needHealth || Exists(Health(x))) &&
                 (selectedEnemy == "*" || string.IsNullOrEmpty(selectedEnemy) || EnemyName(x) == selectedEnemy)).ToArray();
        return candidates.Where(x => !Active(x)).FirstOrDefault() ?? candidates.FirstOrDefault();
    }
    private void Override(string cat, string name, string field, int value) => qaOverrides[Key(cat, name, field)] = value;
    /// <summary>
    /// Builds a fresh override map each time, so nothing from an earlier run remains. It writes -2
    /// to each listed field for both the "*" wildcard and the named enemy, then sets the subject's
    /// spawn and respawn fields and orb allow to explicit values.
    /// </summary>
    private void SetTestRules(string n)
    {
        qaOverrides = new Dictionary<string, int>();
        foreach (var f in new[] { "max active", "max spawns", "max assigned", "min level", "max level", "health", "respawn min seconds", "respawn max seconds", "respawn reduction percent per level" }) { Override("enemy", "*", f, -2); Override("enemy", n, f, -2); }
        Override("enemy", n, "allow", 1); Override("enemy", n, "respawn", 1); Override("enemy", n, "respawn seconds", 0);
        Override("enemy", n, "max respawns", -2); Override("enemy", n, "after extraction", 0);
        Override("orb", n, "allow", 0);
    }
    /// <summary>
    /// Ignores calls for other objects. Only the first call made while QaAttempt is inside Spawn is
    /// recorded as the guard's decision, and any other call for the subject is counted in
    /// OtherCalls.
    /// </summary>
    private void ObserveQaSpawn(object p, bool allowed, string reason)
    {
        var probe = qaProbe; if (probe == null || probe.Id != ID(p)) return;
        if (probe.InCall && !probe.Seen) { probe.Seen = true; probe.Allowed = allowed; probe.Reason = reason; }
        else probe.OtherCalls++;
    }
    /// <summary>
    /// Used only in failure details. It returns "unavailable" instead of throwing, so a failing
    /// lookup cannot hide the assertion result.
    /// </summary>
    private string SpawnPatchOwners()
    {
        try { var target = AccessTools.Method(T("EnemyParent"), "Spawn"); return string.Join(", ", Harmony.GetPatchInfo(target)?.Owners.AsEnumerable() ?? Enumerable.Empty<string>()); }
        catch { return "unavailable"; }
    }
    /// <summary>
    /// Records the spawn count before the call and installs the probe, so that ObserveQaSpawn can
    /// attribute the guard decision to this subject.
    /// </summary>
    private IEnumerator QaAttempt(object p, string label, bool expected, string reason, SpawnProbe probe)
    {
        probe.Id = ID(p); probe.Before = State(p).Spawns; qaProbe = probe;
        try
        {
            if (Active(p)) { Qa("FAIL", label, "Subject already active before attempt; id=" + probe.Id); yield break; }
            // InCall is true only during the synchronous Spawn call, so a guard decision made
            // later is counted as an additional attempt, not the result.
            probe.InCall = true;
            try { Call(p, "Spawn"); }
            finally { probe.InCall = false; }
            bool immediate = Active(p) && State(p).Spawns == probe.Before + 1;
            // An expected spawn gets up to 3 seconds to become active. An expected block is
            // watched for 0.25 seconds, so any delayed activation or count increase ends the wait
            // and shows up.
            var deadline = Time.realtimeSinceStartup + (expected ? 3f : 0.25f);
            while (Exists(p) && Time.realtimeSinceStartup < deadline && (expected ? !Active(p) : (!Active(p) && State(p).Spawns == probe.Before))) yield return null;
            var active = Exists(p) && Active(p);
            int increase = Exists(p) ? State(p).Spawns - probe.Before : 0;
            // A pass needs a guard decision that matches, an activity state that matches, and a
            // spawn count that rose by exactly 1 or 0. An allowed spawn also needs the reason
            // "allowed" and either immediate activation or no extra attempts, while a block must
            // report the expected reason.
            var passed = Exists(p) && probe.Seen && probe.Allowed == expected && active == expected && increase == (expected ? 1 : 0)
                && (expected ? probe.Reason == "allowed" && (immediate || probe.OtherCalls == 0) : probe.Reason == reason);
            probe.Passed = passed;
            AssertQa(label, passed, "id=" + probe.Id + "; guard=" + probe.Reason + "; expected " + (expected ? "active/+1" : "inactive/+0, " + reason) + "; observed " + (active ? "active" : "inactive") + "/+" + increase + "; immediate=" + immediate + "; additional spawn attempts=" + probe.OtherCalls + (passed ? "" : "; Spawn patch owners: " + SpawnPatchOwners()));
        }
        finally { if (ReferenceEquals(qaProbe, probe)) qaProbe = null; }
    }
    /// <summary>
    /// Diagnostics run first without export so their results lead the suite report. The current
    /// qaGeneration is passed in, so a later change to it makes the driver stop and skip restoring
    /// state.
    /// </summary>
    private void RunLiveSpawnTests()
    {
        if (qaBusy) return;
        RunQuickDiagnostics(false); qaSuite = "native-spawn";
        var blocked = LiveTestBlockReason();
        if (blocked != null) { Qa("SKIP", "Native spawn suite", blocked); ExportQa(); return; }
        var p = QaSubject();
        if (!Exists(p)) { Qa("SKIP", "Native spawn suite", "No initialized instance of the selected monster. Choose All monsters or spawn one manually first."); ExportQa(); return; }
        qaBusy = true; qaCancel = false; qaProgress = "Preparing native spawn tests"; StartCoroutine(DriveSpawnQa(p, qaGeneration));
    }
    /// <summary>
    /// Saves the paused and bypass flags and the subject's DespawnedTimer so they can be restored.
    /// SpawnSteps is stepped by hand, because C# forbids yield return inside a try that has a
    /// catch, and this is how a throwing step becomes a FAIL entry.
    /// </summary>
    private IEnumerator DriveSpawnQa(object p, int generation)
    {
        var priorPause = paused; var priorBypass = bypass; var timer = F(p, "DespawnedTimer", 0f);
        IEnumerator steps = null;
        try
        {
            yield return null;
            steps = SpawnSteps(p);
            while (true)
            {
                // Checked before every step, so a cancel, a lost live context or a destroyed
                // subject ends the suite within one frame.
                if (qaCancel || generation != qaGeneration || !LiveAllowed() || !Exists(p)) { Qa("SKIP", "Native spawn suite interrupted", "Cancelled, host/map changed or subject unavailable"); break; }
                bool more;
                try { more = steps.MoveNext(); }
                catch (Exception e) { Qa("FAIL", "Native spawn suite", (e.InnerException ?? e).Message); break; }
                if (!more) break;
                yield return steps.Current;
            }
        }
        finally
        {
            (steps as IDisposable)?.Dispose();
            qaProbe = null;
            // Restores state only if the run is still current and the context is still live. The
            // subject is despawned and its DespawnedTimer is set to at least 2 seconds so it does
            // not respawn at once.
            if (generation == qaGeneration && LiveAllowed()) { try { if (Exists(p) && Active(p)) Despawn(p); if (Exists(p)) Set(p, "DespawnedTimer", Math.Max(2f, timer)); } catch (Exception e) { Qa("WARN", "Test subject cleanup", e.Message); } paused = priorPause; bypass = priorBypass; }
            // Always runs, even after an error, and resets capParentsFrame so CapParents rebuilds
            // its list next frame.
            qaOverrides = null; qaBusy = false; qaCancel = false; capParentsFrame = -1; qaProgress = "Finished"; ExportQa();
        }
    }
    /// <summary>
    /// Writes a report named with the time in milliseconds, then overwrites three "latest" copies:
    /// one in root, one in QA, and a per-suite one in QA. Amounts stored in thousands are
    /// multiplied by 1000L in long arithmetic; for example, earnedK 125 is shown as $125000.
    /// Failures are passed to Error, not thrown.
    /// </summary>
    private void ExportQa()
    {
        try { var dir = Path.Combine(root, "QA"); Directory.CreateDirectory(dir); qaFile = Path.Combine(dir, "qa-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + ".txt"); var lines = new List<string> { "TORVORA'S TOOLKIT v" + Version + " | s.naddy", DateTime.Now.ToString("O"), "Host=" + Host() + " | Level=" + levelNumber + " | Game enabled=" + modEnabled.Value, "Live test readiness: " + (LiveBlockReason() ?? "Ready") + " | Confirmed disposable save: " + qaConfirmed, "Suite: " + qaSuite, "Network: " + NetworkSummary(), "Economy: opening $" + openingCurrencyK * 1000L + " / credited $" + earnedK * 1000L + " / ledger valid=" + ledgerValid + " / settled=" + settled, "Reflection metadata cache: " + fieldCache.Count + " field entries / " + propertyCache.Count + " property entries", "PASS=" + qaResults.Count(x => x.Status == "PASS") + " FAIL=" + qaResults.Count(x => x.Status == "FAIL") + " WARN=" + qaResults.Count(x => x.Status == "WARN") + " SKIP=" + qaResults.Count(x => x.Status == "SKIP"), "PASS means this particular assertion passed, not overall multiplayer certification.", "" };
            lines.AddRange(qaResults.Select(x => "[" + x.Status + "] " + x.Name + " | " + x.Detail));
            lines.AddRange(new[] { "", "-- Installed hooks --" }); lines.AddRange(patches); lines.AddRange(new[] { "", "-- Effective rules (stored scopes) --", "Permanent: " + JsonConvert.SerializeObject(permanent), "Run: " + JsonConvert.SerializeObject(run), "Level: " + JsonConvert.SerializeObject(level), "", "-- Recent events --" }); lines.AddRange(logs);
            File.WriteAllLines(qaFile, lines); File.Copy(qaFile, Path.Combine(root, "qa-latest.txt"), true); File.Copy(qaFile, Path.Combine(dir, "qa-latest.txt"), true); File.Copy(qaFile, Path.Combine(dir, "qa-" + qaSuite + "-latest.txt"), true); message = "QA report saved to qa-latest.txt"; }
        catch (Exception e) { Error("QA export", e); }
    }
    private void DrawQaSummary()
    {
        if (qaResults.Count == 0) return;
        Section("Latest automatic test results");
        // The counts cover every result, but the list below omits passes unless Advanced is on and
        // shows at most 120 entries.
        GUILayout.Label(qaResults.Count(x => x.Status == "PASS") + " passed  |  " + qaResults.Count(x => x.Status == "FAIL") + " failed  |  " + qaResults.Count(x => x.Status == "WARN") + " warnings  |  " + qaResults.Count(x => x.Status == "SKIP") + " skipped", heading);
        foreach (var r in qaResults.Where(x => x.Status != "PASS" || Advanced).Take(120)) GUILayout.Label("[" + r.Status + "] " + r.Name + ": " + r.Detail);
        if (!Advanced) Hint("Advanced shows successful assertions too. Export includes everything.");
        if (GUILayout.Button("Export latest QA report")) ExportQa();
        Hint(string.IsNullOrEmpty(qaFile) ? "No report exported yet." : "Report: BepInEx/config/ElveDor/qa-latest.txt");
    }
    /// <summary>
    /// Drops qaOverrides only when no live run owns them, because a running suite still reads its
    /// overrides.
    /// </summary>
    private void SafeQaAction(Action a) { try { a(); } catch (Exception e) { Qa("FAIL", "QA action", (e.InnerException ?? e).Message); if (!qaBusy) qaOverrides = null; ExportQa(); } }
}
