/*
 * Holds the plugin's shared state: rule dictionaries keyed by text, tracking tables keyed by
 * integer IDs, static reflection caches, menu data and the record classes that the rest of the
 * partial class fills in. It also draws the Developer page, whose buttons turn the current
 * selection and the amount into spawn, kill, despawn and cleanup actions. SpawnSteps resets the
 * rules before each attempt, applies one rule and hands the attempt to QaAttempt. Its respawn
 * checks run only after the permitted spawn has passed. OrbSteps kills one subject over and over,
 * clearing the orb caps before each case and waiting for either a new orb or a refusal deadline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace Torvora.Toolkit;

public sealed partial class Plugin : BaseUnityPlugin
{
    // -------------------- Rule stores, scopes and editing state --------------------
    private readonly Dictionary<string, int> permanent = new Dictionary<string, int>(), run = new Dictionary<string, int>(), level = new Dictionary<string, int>(), pending = new Dictionary<string, int>(), drafts = new Dictionary<string, int>();
    private readonly Dictionary<string, string> inputText = new Dictionary<string, string>();
    private Dictionary<string, int> remoteRules = new Dictionary<string, int>();
    private int levelNumber = 1, selectedLevel = 1;
    private string message, profile = "";
    private string[] profileFiles = new string[0];
    // Only these fields travel to clients; "unbreakable" stays host-only in ValuableBreak.
    private readonly string[] SharedLootFields = { "mass percent", "durability percent", "fragility percent" }, SharedEnemyFields = { "damage percent" };

    // -------------------- Registry, discovery and pickers --------------------
    static readonly string[] tiers = { "enemiesDifficulty1", "enemiesDifficulty2", "enemiesDifficulty3" };
    private readonly SortedSet<string> enemyNames = new SortedSet<string>(), lootNames = new SortedSet<string>();
    private readonly Dictionary<string, object> enemySetups = new Dictionary<string, object>(), lootRefs = new Dictionary<string, object>();
    /// <summary>
    /// "*" stands for all types, and DevTargets also treats an empty selectedEnemy as all types.
    /// </summary>
    private string selectedEnemy = "*", selectedLoot = "*", selectedMutant = "", enemySearch = "", lootSearch = "", mutantSearch = "";
    /// <summary>
    /// The Developer page keeps this between 1 and 50, and DevTargets acts on at most this many
    /// monsters.
    /// </summary>
    private int debugAmount = 1;

    // -------------------- Spawn, drop and loot accounting --------------------
    private readonly Dictionary<int, Life> lives = new Dictionary<int, Life>();
    /// <summary>
    /// spawnCounts holds spawn counts per name; the per-type lifetime cap test sets its cap to the
    /// subject's current entry, read through ReadCount.
    /// </summary>
    private readonly Dictionary<string, int> spawnCounts = new Dictionary<string, int>(), lootCounts = new Dictionary<string, int>(), mutantSpawns = new Dictionary<string, int>();
    private readonly Dictionary<int, OrbRule> orbRules = new Dictionary<int, OrbRule>();
    /// <summary>
    /// These are sets of integer IDs, so adding the same object twice leaves a single entry.
    /// </summary>
    private readonly HashSet<int> countedOrbs = new HashSet<int>(), externalLootRecorded = new HashSet<int>(), valuedLoot = new HashSet<int>(), removedLoot = new HashSet<int>();
    private readonly Dictionary<int, int> originalHealth = new Dictionary<int, int>();
    private readonly Dictionary<int, ExternalReservation> externalPending = new Dictionary<int, ExternalReservation>();
    private object[] capParents;
    /// <summary>
    /// Starts at -1, and each spawn test attempt writes -1 back here right after applying its rule.
    /// </summary>
    private int capParentsFrame = -1;
    private readonly Dictionary<int, string> mutantCatalog = new Dictionary<int, string>();
    private readonly Dictionary<int, MutantReservation> mutantPending = new Dictionary<int, MutantReservation>();
    private readonly Dictionary<int, BaseIdentity> mutantBaseNames = new Dictionary<int, BaseIdentity>();
    private readonly Dictionary<int, PhysicalOriginal> physical = new Dictionary<int, PhysicalOriginal>();

    // -------------------- Economy --------------------
    private int openingCurrencyK = -1, openingHaulK = -1, lastEconomyPaintFrame;
    private bool ledgerValid = true;
    private readonly List<string> extractionLedger = new List<string>();
    private readonly HashSet<int> exemptHeads = new HashSet<int>();
    /// <summary>
    /// Each read builds a new Color from 8-bit RGBA values; an alpha of 255 makes both colours
    /// opaque.
    /// </summary>
    Color EconomyGreen => new Color32(112, 210, 128, 255);
    Color EconomyRed => new Color32(236, 94, 84, 255);

    // -------------------- Logging, QA and reflection caches --------------------
    private readonly List<string> logs = new List<string>(), patches = new List<string>();
    private readonly Dictionary<string, float> logTimes = new Dictionary<string, float>();
    private readonly List<QaResult> qaResults = new List<QaResult>();
    private string qaSuite, qaProgress, qaFile;
    /// <summary>
    /// Static, so the type, field and property lookups are shared by every instance and last for
    /// the whole process; the field and property tables key on the pair of type and member name.
    /// </summary>
    private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
    private static readonly Dictionary<(Type, string), FieldInfo> fieldCache = new Dictionary<(Type, string), FieldInfo>();
    private static readonly Dictionary<(Type, string), PropertyInfo> propertyCache = new Dictionary<(Type, string), PropertyInfo>();

    // -------------------- Multiplayer sync and audit --------------------
    private float remoteReceivedAt = -1000f;
    private string previousWire, auditNonce = "", auditStatus = "";
    private readonly Dictionary<int, float> acknowledgedClients = new Dictionary<int, float>();
    private int[] auditActors = new int[0];
    private readonly Dictionary<int, NetObservation> auditResponses = new Dictionary<int, NetObservation>();

    // -------------------- Menu --------------------
    private Rect window;
    private readonly List<Texture2D> menuTextures = new List<Texture2D>();
    private object[] headSnapshot = new object[0];
    private string[] dashboardLines = new string[0];
    private string snapshotSummary = "";
    // An arrow in GUI coordinates (y grows downward) inside the 28 x 32 pointer texture.
    static readonly Vector2[] PointerShape = { new Vector2(2, 1), new Vector2(2, 26), new Vector2(8, 20), new Vector2(12, 29), new Vector2(16, 27), new Vector2(12, 19), new Vector2(20, 19) };
    /// <summary>
    /// MenuTitles and MenuDescriptions are parallel arrays: entry i of one describes entry i of the
    /// other, so both must keep nine entries in the same order.
    /// </summary>
    private readonly string[] MenuTitles = { "Overview", "Monsters", "Valuables", "Escape", "Dashboard", "Profiles", "Diagnostics", "Developer", "Mutations" };
    private readonly string[] MenuDescriptions =
    {
        "Host authority, mod switches, overall limits and the menu hotkey.",
        "Spawn, respawn and Soul Orb rules for all monsters or one type.",
        "Generation, value and physics rules for all valuables or one type.",
        "Truck Soul Orb bonus and missing crew rules, settled on departure.",
        "Live counts of the current map and the departure estimate.",
        "Save, load and reset named presets of the permanent rules.",
        "Quick diagnostics, installed hooks, detected content and recent events.",
        "Automatic tests and manual spawn, kill and cleanup actions.",
        "Variant caps and orb rules of the optional mutation adapter."
    };

    static class PluginVersion
    {
        /// <summary>
        /// Version repeats the outer Plugin.Version constant, so the two cannot differ.
        /// </summary>
        public const string PublicName = "Torvora's Toolkit", Version = Plugin.Version;
    }

    /// <summary>
    /// Draws the Developer page: the automated tests first, then the bypass switch, the amount, and
    /// the action buttons for monsters, valuables and the economy. Each button hands a delegate to
    /// ActionButton. The kill and despawn delegates get their targets from DevTargets, which throws
    /// with a readable message when there is nothing to act on.
    /// </summary>
    void Developer()
    {
        AutomatedTestsMenu();
        developerBypass = GUILayout.Toggle(developerBypass, "Rule bypass for these actions");
        GUILayout.BeginHorizontal(cardStyle);
        GUILayout.Label("Amount per action: " + debugAmount, fieldLabel);
        GUILayout.FlexibleSpace();
        // Clamped at 1: pressing − at 1 leaves 1, and + stops at 50.
        if (GUILayout.Button("−", tinyButton, GUILayout.Width(34f))) debugAmount = Math.Max(1, debugAmount - 1);
        if (GUILayout.Button("+", tinyButton, GUILayout.Width(34f))) debugAmount = Math.Min(50, debugAmount + 1);
        GUILayout.EndHorizontal();
        Section("Monsters");
        Selector(true);
        ActionButton("Spawn selected monster", DevSpawnEnemy);
        // Kill and despawn act on living monsters of the selected type, or of any type when all
        // monsters are selected, lowest ID first.
        ActionButton("Kill selected monster", () => { foreach (object p in DevTargets()) Kill(p); });
        ActionButton("Despawn selected monster", () => { foreach (object p in DevTargets()) Despawn(p); });
        Section("Valuables");
        Selector(false);
        ActionButton("Spawn selected valuable", DevSpawnLoot);
        ActionButton("Remove disallowed valuables", () => RemoveValuables(false));
        ActionButton("Remove excess valuables", () => RemoveValuables(true));
        Section("Economy");
        ActionButton("Show economy test display", DemoEconomyDisplay);
    }

    /// <summary>
    /// Takes up to debugAmount active monsters from Parents whose name matches the selection. With
    /// an amount of 3 and active IDs 40, 12, 57, 9 and 33, it returns 9, 12 and 33. It throws
    /// outside a level or when nothing matches, so callers never loop over an empty set.
    /// </summary>
    object[] DevTargets()
    {
        if (!InLevel()) throw new Exception("Enter a gameplay level first");
        var targets = Parents().Where(x => Active(x) && (selectedEnemy == "*" || string.IsNullOrEmpty(selectedEnemy) || EnemyName(x) == selectedEnemy)).OrderBy(ID).Take(debugAmount).ToArray();
        if (targets.Length == 0) throw new Exception("No living monster of the selected type");
        return targets;
    }

    /// <summary>
    /// Native spawn suite. Each attempt starts from the neutral test rules plus the one rule under
    /// test, on a dormant subject whose timer is pushed far out so the game does not spawn it
    /// between attempts. The respawn checks need the permitted spawn to pass first.
    /// </summary>
    IEnumerator SpawnSteps(object p)
    {
        string n = EnemyName(p);
        // Each Attempt stores its new probe here. After the permitted spawn attempt, this holds
        // that attempt's probe, and its Passed flag decides whether the respawn checks run.
        SpawnProbe probe = null;
        // Cleared before any attempt and never set again below, so every attempt runs with the
        // bypass off.
        bypass = false;
        // Not an iterator itself: its setup runs as soon as it is called, and it then returns
        // QaAttempt's enumerator for the outer coroutine to yield. The test rules are reset before
        // the tested rule is applied, so the reset cannot wipe that rule. The subject is despawned
        // before the rule runs, so a cap rule takes its count only after that.
        IEnumerator Attempt(string label, bool expected, string reason, Action rule)
        {
            paused = false; SetTestRules(n);
            if (Active(p)) Despawn(p);
            rule?.Invoke(); capParentsFrame = -1; Set(p, "DespawnedTimer", 600f); qaProgress = label;
            return QaAttempt(p, label, expected, reason, probe = new SpawnProbe());
        }
        yield return Attempt("Disabled monster is refused", false, "disabled or level restricted", () => Override("enemy", n, "allow", 0));
        // At level 4 this asks for level 5.
        yield return Attempt("Level restriction is refused", false, "disabled or level restricted", () => Override("enemy", n, "min level", levelNumber + 1));
        // The cap is set to the number already active, so one more spawn would exceed it: with 3
        // active the cap is 3, and the subject would be the fourth.
        yield return Attempt("Global concurrent cap", false, "concurrent cap", () => Override("enemy", "*", "max active", CapParents().Count(Active)));
        yield return Attempt("Per-type concurrent cap", false, "concurrent cap", () => Override("enemy", n, "max active", CapParents().Count(x => Active(x) && EnemyName(x) == n)));
        // The same idea for lifetime totals: with totalSpawns at 12 the cap becomes 12, so a 13th
        // spawn goes over it.
        yield return Attempt("Global lifetime cap", false, "lifetime spawn cap", () => Override("enemy", "*", "max spawns", totalSpawns));
        yield return Attempt("Per-type lifetime cap", false, "lifetime spawn cap", () => Override("enemy", n, "max spawns", ReadCount(spawnCounts, n)));
        yield return Attempt("Permitted spawn", true, null, null);
        // Without a successful spawn the respawn cases have nothing to test, so they are skipped
        // rather than failed.
        if (!probe.Passed) { Qa("SKIP", "Native respawn checks", "The permitted spawn did not pass"); yield break; }
        yield return Attempt("Respawn disabled", false, "respawn blocked", () => Override("enemy", n, "respawn", 0));
        // One below the subject's spawn count; for example, 3 spawns give a limit of 2.
        yield return Attempt("Respawn limit per monster", false, "respawn blocked", () => Override("enemy", n, "max respawns", State(p).Spawns - 1));
        yield return Attempt("Respawn timer", false, "respawn timer", () => Override("enemy", n, "respawn seconds", 600));
        // The pause holds for this attempt only, because the next Attempt sets paused back to
        // false first.
        yield return Attempt("Paused respawns", false, "respawn blocked", () => paused = true);
        yield return Attempt("Permitted respawn", true, null, null);
    }

    /// <summary>
    /// Live orb suite: the subject is killed repeatedly. Three drops at $10,000 with 25 percent
    /// reduction must give $10,000 / $7,500 / $5,625; then each of the concurrent capacity, the
    /// personal and the global lifetime limit, set to the current count, must refuse the next orb.
    /// </summary>
    IEnumerator OrbSteps(object p, List<object> testOrbs)
    {
        string n = EnemyName(p);
        // The same Life object is read throughout, so Drops and DespawnedAt reflect changes made
        // while the loop below waits.
        Life life = State(p);
        bypass = false; paused = false;
        SetTestRules(n);
        // The listed orb fields get -2 at both the global scope and the subject's scope; the caps
        // get the same value again before every case.
        foreach (string f in new[] { "value percent", "scale percent per level", "scale mode", "max value", "max drops", "chance percent" }) { Override("orb", "*", f, -2); Override("orb", n, f, -2); }
        Override("orb", n, "allow", 1); Override("orb", n, "base value", 10000); Override("orb", n, "reduction percent", 25);
        // A Value of -1 marks a case that expects no orb, and a null Rule adds no override.
        var cases = new (string Label, int Value, Action Rule)[]
        {
            ("First orb drop", 10000, null), ("Second orb drop", 7500, null), ("Third orb drop", 5625, null),
            ("Concurrent orb capacity", -1, () => Override("orb", "*", "max present", PresentOrbs())),
            ("Personal lifetime drop limit", -1, () => Override("orb", n, "max drops", life.Drops)),
            ("Global lifetime drop limit", -1, () => Override("orb", "*", "max total", totalDrops))
        };
        foreach (var c in cases)
        {
            qaProgress = c.Label;
            // Clearing all three caps first keeps a cap from an earlier case out of the next one.
            // The case's own Rule then sets only its own cap to the current count.
            Override("orb", "*", "max present", -2); Override("orb", "*", "max total", -2); Override("orb", n, "max drops", -2);
            c.Rule?.Invoke();
            // A subject still down from the last kill is brought back by zeroing its timer and
            // calling Spawn. It then gets up to 3 real seconds to become active.
            if (!Active(p)) { Set(p, "DespawnedTimer", 0f); Call(p, "Spawn"); }
            float until = Time.realtimeSinceStartup + 3f;
            while (!Active(p) && Time.realtimeSinceStartup < until) yield return null;
            if (!Active(p)) { Qa("FAIL", c.Label, "The subject could not be spawned again"); yield break; }
            // Records the IDs of orbs that already exist, so only an orb that appears after this
            // kill counts as its drop.
            var known = new HashSet<int>(QaOrbObjects().Select(ID));
            int drops = life.Drops;
            float despawned = life.DespawnedAt;
            Kill(p);
            // An allowed drop ends once its orb has a value; a refused one one second after the
            // subject went down, seen by its despawn time even when it is active again at once.
            until = Time.realtimeSinceStartup + 5f;
            // float.MaxValue means the one-second refusal deadline has not been armed yet.
            float quiet = float.MaxValue;
            object orb = null;
            // The wait ends on the 5-second timeout, on the refusal deadline, or once the new orb
            // reports dollarValueSet.
            while (Time.realtimeSinceStartup < until && Time.realtimeSinceStartup < quiet && !(orb != null && B(orb, "dollarValueSet")))
            {
                yield return null;
                // The first unknown orb is kept and also added to testOrbs, so the caller receives
                // every orb the suite produced.
                if (orb == null) { orb = QaOrbObjects().FirstOrDefault(x => !known.Contains(ID(x))); if (orb != null) testOrbs.Add(orb); }
                if (c.Value < 0 && quiet == float.MaxValue && (!Active(p) || life.DespawnedAt != despawned)) quiet = Time.realtimeSinceStartup + 1f;
            }
            // Without an orb the value reads as 0, and only the message uses it.
            float value = orb == null ? 0 : F(orb, "dollarValueCurrent", 0);
            // A refusal passes with no orb and an unchanged drop count. An allowed drop needs an
            // orb within $0.50 of the expected value and exactly one more drop, so 7499.7 passes
            // for 7500 but 7499 does not.
            bool passed = c.Value < 0 ? orb == null && life.Drops == drops : orb != null && Math.Abs(value - c.Value) < 0.5f && life.Drops == drops + 1;
            AssertQa(c.Label, passed, "Expected " + (c.Value < 0 ? "no orb" : "$" + c.Value) + "; observed " + (orb == null ? "no orb" : "$" + value.ToString("0")) + ", drops +" + (life.Drops - drops));
        }
    }

    public sealed class QaResult { public string Status, Name, Detail; }
    /// <summary>
    /// SpawnSteps reads Passed after the permitted spawn attempt.
    /// </summary>
    public sealed class SpawnProbe { public int Id, Before, OtherCalls; public bool InCall, Seen, Allowed, Passed; public string Reason; }
    /// <summary>
    /// RandomDelay and DespawnedAt start at -1. OrbSteps compares DespawnedAt before and after a
    /// kill, and expects Drops to rise by one for each allowed orb.
    /// </summary>
    public sealed class Life { public string Name, Variant = ""; public int Spawns, Drops, VariantCountedAt; public bool DeathHandled; public float RandomDelay = -1, DespawnedAt = -1; }
    public sealed class OrbRule { public string Name; public int Index, Value, Multiplier, Reduction, Scale, Mode, Cap, SourceId; }
    public sealed class DropContext { public object Health; public bool Active, WasDead, Flag, Changed, MutantOrbDenied, ManagedMutantDrop; public int Id, Before, Max; public OrbRule Previous, Rule; public DropContext PriorMutantContext; }
    public sealed class RemovalProbe { public int Id; public object Grab, Value; public bool Orb, Extracted; }
    public sealed class CreditProbe { public int Currency, Haul, Point; }
    /// <summary>
    /// JsonIgnore keeps the live Head object out of Newtonsoft serialization; the other public
    /// fields are still written.
    /// </summary>
    public sealed class HeadObservation { public int AvatarId, HeadId, Actor; public string Player, Reason; [JsonIgnore] public object Head; public bool AvatarActive, Dead, HeadActive, Triggered, TruckFlag, RoomTruckFlag, Exempt, Connected; }
    public sealed class SettlementPlan { public int OpeningCurrencyK, OpeningHaulK, ExtractionK, BonusDollars, BonusK, MissingHeads, Rate, RequestedPenaltyK, AppliedPenaltyK, CurrencyBeforeK, HaulBeforeK, CurrencyAfterK, HaulAfterK, HeadMode; public bool FixedPenalty, CurrencyWritten, HaulWritten; public string[] Credits, Orbs, Missing; public List<HeadObservation> HeadAudit; }
    public sealed class EconomyView { public int Sequence, Level, ExtractionK, BonusK, PenaltyK, RequestedK, Missing, Rate, BalanceK, Mode, OrbCount; public bool Final, LedgerValid, FixedPenalty; }
    public sealed class NetObservation { public string Nonce; public int Level, CurrencyK, HaulK, Actor; public bool MenuOpen; public Dictionary<int, int> Orbs, Valuables; public Dictionary<int, bool> Enemies; }
    public sealed class WireRules { public int Level; public Dictionary<string, int> Rules; }
    public sealed class ExternalReservation { public object Parent; public string Name; public float Until; }
    /// <summary>
    /// Has the same fields as ExternalReservation but is a separate type, used for the mutant
    /// table.
    /// </summary>
    public sealed class MutantReservation { public object Parent; public string Name; public float Until; }
    public sealed class BaseIdentity { public object Parent; public string Name; }
    /// <summary>
    /// LastMass starts at -1, unlike the other numbers, which start at 0.
    /// </summary>
    public sealed class PhysicalOriginal { public object Value, Grab, Impact; public Rigidbody Body; public float Mass, GrabMass, Durability, Fragility; public bool Indestructible, MassChanged, DurabilityChanged, FragilityChanged, UnbreakableChanged; public int LastMass = -1; }
}
