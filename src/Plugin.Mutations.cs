/*
 * Adds a read-only multiplayer audit menu, a self-test that round-trips run currency and haul
 * through the game's native setters, and an optional adapter for a mutation plugin that the
 * BepInEx chainloader finds. InstallMutantCompatibility resolves the plugin's types by reflection,
 * checks their signatures and version, fills mutantCatalog and installs Harmony hooks.
 * mutantAdapter gates every other mutation helper. The Publish prefix checks variant caps and
 * reserves the enemy in mutantPending for ten seconds, the Apply postfix clears that reservation
 * and counts the spawn, and the SpawnFor prefix wraps the orb delegate so drop limits apply when
 * the delayed orb is created. ResetMutantCounters clears the shared per-level state, and
 * reflection helpers at the end cache the types and fields they look up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Torvora.Toolkit;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Host entries whose value is equal in the before and after snapshots are "stable". Each is
    /// then checked against the client copy. PASS needs every host entry stable, equal counts and
    /// no missing or differing keys. Example: before {1:a, 2:b}, after {1:a, 2:c}, client {1:a}
    /// gives stable 1, shared 1, differ 0 and missing 0, but the result is WARN because only 1 of
    /// the 2 host entries is stable.
    /// </summary>
    static void CompareObjects<TValue>(string label, Dictionary<int, TValue> before, Dictionary<int, TValue> after, Dictionary<int, TValue> client, List<string> lines)
    {
        var cmp = EqualityComparer<TValue>.Default;
        // Materialised once so the three counts below do not re-run the filter.
        var stable = before.Where(x => after.TryGetValue(x.Key, out var y) && cmp.Equals(x.Value, y)).ToArray();
        var shared = stable.Count(x => client.ContainsKey(x.Key));
        var differ = stable.Count(x => client.TryGetValue(x.Key, out var y) && !cmp.Equals(x.Value, y));
        var missing = stable.Length - shared;
        var ok = before.Count == after.Count && stable.Length == before.Count && client.Count == after.Count && missing == 0 && differ == 0;
        // SKIP takes precedence when nothing stayed equal across the host snapshots.
        var status = stable.Length == 0 ? "SKIP" : ok ? "PASS" : "WARN";
        lines.Add("[" + status + "] " + label + ": stable host " + stable.Length + ", shared " + shared + ", differing " + differ + ", missing " + missing + ", client objects " + client.Count);
    }

    void MultiplayerAuditMenu()
    {
        Section("Multiplayer audit (read only)");
        Hint(NetworkSummary());
        Hint("Ask other players to stand still for a few seconds. Toolkit compares actual native stats, orb values, valuable values and enemy activity using Photon view IDs. Clients cannot issue commands.");
        if (GUILayout.Button("Run multiplayer state audit", selectedButton, GUILayout.Height(44f))) TryAction("Multiplayer audit", StartMultiplayerAudit);
        Hint(auditStatus);
    }

    /// <summary>
    /// Writes planned currency and haul through the native setters, asserts they read back exactly,
    /// then always restores the originals in finally and exports the QA report.
    /// </summary>
    void RunEconomyStatQa()
    {
        // Prevents a second run from overlapping one already in progress.
        if (qaBusy) return;
        RunQuickDiagnostics(false);
        qaSuite = "economy-stats";
        var block = LiveTestBlockReason();
        if (block != null) { Qa("SKIP", "Native economy stat roundtrip", block); ExportQa(); return; }
        // Refuses to touch stats once a departure plan exists, the run is settled or every
        // extraction point is completed.
        if (departurePlan != null || settled || B(S("RoundDirector"), "allExtractionPointsCompleted")) { Qa("SKIP", "Native economy stat roundtrip", "Run before final extraction or departure"); ExportQa(); return; }
        // Captured before the try block so the finally block can restore them even if planning or
        // a setter throws.
        var originalMoney = Currency(); var originalHaul = Haul();
        try
        {
            // Targets are the originals plus 100, clamped; the remaining arguments are synthetic,
            // as the assertion text notes.
            var actualPlan = PlanSettlement(originalMoney, originalHaul, ClampMoney(originalMoney + 100d), ClampMoney(originalHaul + 100d), 100, 20000, 20, 1, true, -1, 100);
            Call(T("SemiFunc"), "StatSetRunCurrency", actualPlan.CurrencyAfterK);
            Call(T("SemiFunc"), "StatSetRunTotalHaul", actualPlan.HaulAfterK);
            AssertQa("Native currency/haul settlement roundtrip", Currency() == actualPlan.CurrencyAfterK && Haul() == actualPlan.HaulAfterK,
                "Real native setter roundtrip; synthetic revenue and head count, not actual departure");
        }
        catch (Exception ex) { Qa("FAIL", "Native economy stat roundtrip", ex.Message); }
        finally
        {
            // Restores both stats, refreshes the currency UI if one exists, and asserts exact
            // equality with the saved values. A failure here tells the user to discard the save,
            // because the test values may remain.
            try { Call(T("SemiFunc"), "StatSetRunCurrency", originalMoney); Call(T("SemiFunc"), "StatSetRunTotalHaul", originalHaul); var ui = S("CurrencyUI"); if (Exists(ui)) Call(ui, "FetchCurrency"); AssertQa("Restore original native stats", Currency() == originalMoney && Haul() == originalHaul, "Original offline save balances restored"); }
            catch (Exception ex) { Qa("FAIL", "Restore original native stats", ex.Message + "; discard the test save"); }
            ExportQa();
        }
    }

    /// <summary>
    /// Enables the mutation adapter only when the plugin is loaded, its types and member signatures
    /// match, the version string matches exactly, the catalog is non-empty and all three hooks
    /// attach. Each early exit adds a line to patches.
    /// </summary>
    void InstallMutantCompatibility()
    {
        // A missing plugin, or one without a live instance, is reported as optional rather than as
        // an error.
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(MutantGuid, out var info) || info.Instance == null) { patches.Add("RepoMutantEnemies: not installed (optional)"); return; }
        var asm = info.Instance.GetType().Assembly;
        // Types are looked up by full name inside the plugin's own assembly; any one of them being
        // null disables the adapter.
        mutantSelectionType = asm.GetType("Matsu.MutantEnemies.Core.MutationSelection"); mutantCatalogType = asm.GetType("Matsu.MutantEnemies.Core.MutationCatalog");
        var spawnType = asm.GetType("Matsu.MutantEnemies.Core.MutantOrbSpawnPatch"); var defType = asm.GetType("Matsu.MutantEnemies.Core.MutationDefinition");
        if (mutantSelectionType == null || mutantCatalogType == null || defType == null || spawnType == null) { patches.Add("RepoMutantEnemies: unsupported API (optional adapter disabled)"); return; }
        try
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            var publish = mutantSelectionType.GetMethod("Publish", flags, null, new[] { typeof(int), typeof(bool) }, null);
            var apply = mutantSelectionType.GetMethod("Apply", flags, null, new[] { typeof(int), typeof(bool) }, null);
            var callback = spawnType.GetMethod("SpawnFor", flags, null, new[] { typeof(EnemyParent), typeof(Func<int, GameObject>) }, null);
            // Publish and Apply must be void instance methods and SpawnFor a static method
            // returning GameObject. The fields and properties read later by reflection must also
            // exist. The exception is caught below, which sets mutantAdapter to false.
            if (publish == null || apply == null || callback == null || publish.IsStatic || apply.IsStatic || !callback.IsStatic || publish.ReturnType != typeof(void) || apply.ReturnType != typeof(void) || callback.ReturnType != typeof(GameObject) || CachedProperty(mutantSelectionType, "ChoiceId") == null || CachedField(mutantSelectionType, "_choice") == null || CachedField(mutantCatalogType, "Definitions") == null || CachedField(defType, "Id") == null || CachedField(defType, "Name") == null || CachedField(defType, "MutationType") == null) throw new MissingMethodException("Mutation API signature mismatch");
            // Any version other than the one exact string returns here without hooking anything.
            if (info.Metadata.Version.ToString() != "2.0.8") { patches.Add("RepoMutantEnemies: version " + info.Metadata.Version + " not validated; adapter disabled"); return; }
            // Builds the id-to-display-name map. Ids of 0 or below and empty names are skipped,
            // and a repeated id overwrites the earlier name.
            foreach (var d in Items(Get(mutantCatalogType, "Definitions")))
            {
                var id = I(d, "Id", 0); var name = Clean(Get(d, "Name") as string);
                if (id > 0 && name.Length > 0) mutantCatalog[id] = MutantPrefix + name;
            }
            if (mutantCatalog.Count == 0) throw new InvalidOperationException("Empty mutation catalog");
            Hook(mutantSelectionType.FullName, "Publish", 2, nameof(MutantPublishPrefix));
            Hook(mutantSelectionType.FullName, "Apply", 2, nameof(MutantApplyPrefix), nameof(MutantApplyPostfix));
            Hook(spawnType.FullName, "SpawnFor", 2, nameof(MutantOrbCallbackPrefix));
            // Harmony's patch info must list this plugin's Guid as an owner on all three methods;
            // otherwise the adapter is treated as failed.
            mutantAdapter = new[] { publish, apply, callback }.All(m => HarmonyLib.Harmony.GetPatchInfo(m)?.Owners.Contains(Guid) ?? false);
            if (!mutantAdapter) throw new InvalidOperationException("One or more adapter hooks failed");
            Log("RepoMutantEnemies 2.0.8 adapter ready; " + mutantCatalog.Count + " mutation definitions; native abilities preserved.");
        }
        catch (Exception ex) { mutantAdapter = false; patches.Add("RepoMutantEnemies adapter : FAILED"); Error("Mutant compatibility", ex); }
    }
    /// <summary>
    /// Clears per-level reservations, spawn counts and death context. Remembered base names are
    /// kept only for enemies that still exist.
    /// </summary>
    void ResetMutantCounters()
    {
        mutantSpawns.Clear(); mutantPending.Clear(); mutantDeathContext = null;
        // Keys are copied with ToArray first so removal does not alter the dictionary while it is
        // being enumerated.
        foreach (var key in mutantBaseNames.Where(k => !Exists(k.Value.Parent)).Select(k => k.Key).ToArray()) mutantBaseNames.Remove(key);
    }
    /// <summary>
    /// Remembers the first raw name seen for each object ID, so later calls for the same enemy
    /// return that first name even if the raw name has changed. If an ID is reused by a different
    /// object, the entry is replaced. Without an active adapter or a valid scene, the raw name is
    /// returned unchanged.
    /// </summary>
    static string StableEnemyName(object parent, string raw)
    {
        if (P == null || !P.mutantAdapter || !(parent is Component c) || !c || !c.gameObject.scene.IsValid()) return raw;
        var id = ID(parent);
        if (P.mutantBaseNames.TryGetValue(id, out var prior) && prior.Parent == parent) return prior.Name;
        P.mutantBaseNames[id] = new BaseIdentity { Parent = parent, Name = raw };
        return raw;
    }
    /// <summary>
    /// Walks up from the selection component to its EnemyParent; returns null for anything that is
    /// not a Component.
    /// </summary>
    static object SelectionParent(object selection) => (selection as Component)?.GetComponentInParent(typeof(EnemyParent));
    /// <summary>
    /// An empty string means "no known mutation", and callers compare against "" for that.
    /// </summary>
    string MutantName(int choice) => mutantCatalog.TryGetValue(choice, out var n) ? n : "";
    /// <summary>
    /// Finds the selection component among the children, including inactive ones, and maps its
    /// ChoiceId through the catalog.
    /// </summary>
    string MutantKey(object parent) => mutantAdapter && parent is Component c && c && c.GetComponentInChildren(mutantSelectionType, true) is Component s && s ? MutantName(I(s, "ChoiceId", 0)) : "";
    /// <summary>
    /// True when the legacy flag is set or a component of the chosen mutation's type already exists
    /// under the enemy. The Publish prefix uses this to skip cap checks for mutations that are
    /// already applied.
    /// </summary>
    bool AppliedMutation(object parent, int choice)
    {
        if (!Exists(parent) || !mutantCatalog.ContainsKey(choice) || !(parent is Component c)) return false;
        var selection = c.GetComponentInChildren(mutantSelectionType, true);
        if (selection && B(selection, "HasLegacyMutation")) return true;
        var type = Get(Call(mutantCatalogType, "Find", choice), "MutationType") as Type;
        return type != null && c.GetComponentInChildren(type, true) != null;
    }
    /// <summary>
    /// Lookup order is QA overrides, level, run, then permanent rules. Permanent rules try the
    /// level-scoped key first, so with levelNumber 3 that is "L3/" plus the key, then the bare key.
    /// A value of -1 means unset and falls through to the next source.
    /// </summary>
    int MutantSpecific(string cat, string name, string field)
    {
        if (string.IsNullOrEmpty(name)) return -1;
        var f = Key(cat, name, field);
        if (qaOverrides != null && qaOverrides.TryGetValue(f, out var q) && q != -1) return q;
        foreach (var dict in new[] { level, run, permanent })
            foreach (var prefix in dict == permanent ? new[] { "L" + levelNumber + "/", "" } : new[] { "" })
                if (dict.TryGetValue(prefix + f, out var v) && v != -1) return v;
        return -1;
    }
    /// <summary>
    /// With no variant, the base monster rule is used. Otherwise the dictionary order is outermost
    /// and the key order innermost, so a level rule for "*" beats a run rule for the variant
    /// itself. A stored -2 is returned as -1.
    /// </summary>
    int MutantOrbRule(Life l, string field)
    {
        if (string.IsNullOrEmpty(l.Variant)) return R("orb", l.Name, field);
        var keys = new[] { Key("orb", l.Variant, field), Key("orb", l.Name, field), Key("orb", "*", field) };
        foreach (var dict in new[] { qaOverrides, level, run, permanent })
            if (dict != null) foreach (var prefix in dict == permanent ? new[] { "L" + levelNumber + "/", "" } : new[] { "" })
                foreach (var key in keys)
                    if (dict.TryGetValue(prefix + key, out var v) && v != -1) return v == -2 ? -1 : v;
        return -1;
    }
    /// <summary>
    /// Drops reservations whose enemy no longer exists or whose deadline, measured in unscaled
    /// time, has passed.
    /// </summary>
    void PruneMutantReservations()
    {
        foreach (var key in mutantPending.Where(k => !Exists(k.Value.Parent) || Time.unscaledTime >= k.Value.Until).Select(k => k.Key).ToArray()) mutantPending.Remove(key);
    }
    /// <summary>
    /// An allow value of 0 blocks the mutation, and no caps means allowed. Pending reservations of
    /// this same enemy are excluded so that a repeated Publish does not count against itself. Live
    /// enemies that still hold a reservation are left out of the active count so they are not
    /// counted twice with pending.
    /// </summary>
    bool MutantAllowed(object p, string n, out string reason)
    {
        reason = null; if (!mutantAdapter || n == "") return true;
        var allow = MutantSpecific("enemy", n, "allow");
        var concurrent = MutantSpecific("enemy", n, "max active");
        var lifetime = MutantSpecific("enemy", n, "max spawns");
        if (allow == 0) { reason = "mutation disabled"; return false; }
        if (concurrent < 0 && lifetime < 0) return true;
        PruneMutantReservations(); var id = ID(p);
        var pending = mutantPending.Values.Count(x => x.Name == n && ID(x.Parent) != id);
        if (Limit(Parents().Count(x => ID(x) != id && Active(x) && MutantKey(x) == n && !mutantPending.ContainsKey(ID(x))) + pending, concurrent)) { reason = "mutation concurrent cap"; return false; }
        // The lifetime cap counts recorded spawns plus reservations that have not yet been
        // applied.
        if (Limit(ReadCount(mutantSpawns, n) + pending, lifetime)) { reason = "mutation lifetime cap"; return false; }
        return true;
    }
    /// <summary>
    /// Prefix on Publish. __0 is the chosen id, passed by reference, and __1 marks the forced path.
    /// A rejected natural choice is zeroed both in the argument and in the _choice field. A forced
    /// choice is only logged and still goes ahead. The ten-second reservation makes caps include
    /// mutations between Publish and Apply.
    /// </summary>
    static void MutantPublishPrefix(object __instance, ref int __0, bool __1)
    {
        if (P == null || !P.mutantAdapter || !Rules() || __0 <= 0) return;
        try
        {
            var p = SelectionParent(__instance); if (!Exists(p)) return;
            // Already-applied or unknown choices are not capped or reserved again.
            var name = P.MutantName(__0); if (name == "" || P.AppliedMutation(p, __0)) return;
            var allowed = P.MutantAllowed(p, name, out var why);
            if (!allowed && !__1) { P.Block(name + " natural selection rejected: " + why); __0 = 0; Set(__instance, "_choice", 0); return; }
            if (!allowed && __1) P.Block(name + " forced mutation path left to Matsu; " + why);
            P.mutantPending[ID(p)] = new MutantReservation { Parent = p, Name = name, Until = Time.unscaledTime + 10f };
        }
        catch (Exception ex) { P.Error("Mutant selection", ex); }
    }
    /// <summary>
    /// Prefix on Apply. It resolves the enemy's name before the mutation is applied and discards
    /// the result.
    /// </summary>
    static void MutantApplyPrefix(object __instance)
    {
        if (P == null || !P.mutantAdapter) return;
        try { var p = SelectionParent(__instance); if (Exists(p)) _ = EnemyName(p); }
        catch (Exception ex) { P.Error("Mutant identity capture", ex); }
    }
    /// <summary>
    /// Host-only postfix. It releases the reservation and then records the variant against the
    /// enemy's life state.
    /// </summary>
    static void MutantApplyPostfix(object __instance)
    {
        if (P == null || !P.mutantAdapter || !Host() || !InLevel()) return;
        try { var p = SelectionParent(__instance); if (Exists(p)) { P.mutantPending.Remove(ID(p)); P.TrackMutantLife(p, P.State(p)); } }
        catch (Exception ex) { P.Error("Mutant identity", ex); }
    }
    /// <summary>
    /// VariantCountedAt records the spawn number last counted, so each spawn increments
    /// mutantSpawns once. Example: with Spawns 2 and VariantCountedAt 1, the count rises and the
    /// field becomes 2; a repeat call does nothing.
    /// </summary>
    void TrackMutantLife(object p, Life l)
    {
        if (!mutantAdapter) return; var v = MutantKey(p);
        if (v == "") { l.Variant = ""; return; }
        l.Variant = v;
        if (Active(p) && l.Spawns > 0 && l.VariantCountedAt != l.Spawns)
        {
            l.VariantCountedAt = l.Spawns; Inc(mutantSpawns, v);
            Log(v + " / " + l.Name + " variant spawn #" + ReadCount(mutantSpawns, v));
        }
    }
    /// <summary>
    /// True when the enemy carries a known variant or the catalog's Matches returns any item. If
    /// that reflective call throws, it also answers true.
    /// </summary>
    bool MutantOwnsHealth(object p)
    {
        if (!mutantAdapter || !Exists(p)) return false;
        if (MutantKey(p) != "") return true;
        try { return Items(Call(mutantCatalogType, "Matches", p)).Any(); }
        catch (Exception ex) { Error("Mutant health compatibility", ex); return true; }
    }
    /// <summary>
    /// Prefix on SpawnFor. It acts only when the current death context is for this enemy, which was
    /// active and had died. It replaces the orb delegate with a wrapper that runs at most once and
    /// applies the drop limits when the orb is actually created.
    /// </summary>
    static void MutantOrbCallbackPrefix(object __0, ref Func<int, GameObject> __1)
    {
        if (P == null || !P.mutantAdapter || !Host() || !InLevel() || __1 == null) return;
        var ctx = mutantDeathContext; if (ctx == null || ctx.Id != ID(__0) || !ctx.Active || !ctx.WasDead) return;
        var owner = P; var life = owner.State(__0); if (life.Variant == "") return;
        ctx.ManagedMutantDrop = true;
        // The captured owner and generation make the wrapper return null if the plugin instance or
        // QA generation has changed before the delayed callback fires.
        var original = __1; var generation = owner.qaGeneration; var variant = life.Variant; var invoked = false;
        __1 = choice =>
        {
            if (invoked || P != owner || generation != owner.qaGeneration || !Host() || !InLevel()) return null;
            invoked = true;
            if (ctx.MutantOrbDenied) return null;
            var managed = ctx.Rule != null && Rules();
            // The three limits are per-enemy drops, total drops, and present orbs; the last is
            // checked only when a max present rule is non-negative.
            if (managed && (Limit(life.Drops, owner.MutantOrbRule(life, "max drops")) || Limit(owner.totalDrops, owner.R("orb", "*", "max total")) || (owner.R("orb", "*", "max present") >= 0 && Limit(PresentOrbs(), owner.R("orb", "*", "max present")))))
            {
                owner.Block(variant + " delayed orb blocked at creation"); return null;
            }
            var old = currentOrb;
            try
            {
                // Bind before the mod spawns: generic Awake/Start patches
                // may need the correct tier and extraction-action context.
                if (managed)
                {
                    // Index is the number of drops so far, so the first orb gets 0.
                    ctx.Rule.Index = life.Drops;
                    currentOrb = ctx.Rule;
                }

                var go = original(choice);
                // A null result leaves both drop counters unchanged.
                if (go == null) return null;
                life.Drops++; owner.totalDrops++;
                owner.Log(variant + " successful actual orb #" + life.Drops);

                if (managed)
                {
                    var v = go.GetComponentInChildren(typeof(ValuableObject), true);
                    // Links the spawned valuable's ID to the rule, so later handling can find its
                    // orb rule.
                    if (v) owner.orbRules[ID(v)] = ctx.Rule;
                }
                return go;
            }
            finally { currentOrb = old; }
        };
    }
    /// <summary>
    /// Lists distinct mutation names filtered by the search text, eight per page. Example: 17 names
    /// give pages = 16 / 8 = 2, shown as three pages; 0 names show "1 / 1".
    /// </summary>
    void MutantMenu()
    {
        Section("RepoMutantEnemies integration");
        if (!mutantAdapter) { Hint("Optional adapter for RepoMutantEnemies 2.0.8 is not active. See Diagnostics."); return; }
        Hint("Mutations also count toward their original monster limits. Matsu retains health, movement, damage and special abilities. Forced mutation/summon paths may exceed variant limits.");
        var search = GUILayout.TextField(mutantSearch, GUILayout.Height(36f));
        // Changing the search text resets to the first page; the page index is then clamped to the
        // last page.
        if (search != mutantSearch) { mutantSearch = search; mutantPage = 0; }
        var names = mutantCatalog.Values.Distinct().Where(x => x.IndexOf(mutantSearch, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(x => x).ToArray();
        var pages = Math.Max(0, (names.Length - 1) / 8); mutantPage = Math.Min(mutantPage, pages);
        foreach (var name in names.Skip(mutantPage * 8).Take(8)) if (Choice(name, name == selectedMutant, GUILayout.Height(34f))) selectedMutant = name;
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Previous", GUILayout.Width(100f))) mutantPage = Math.Max(0, mutantPage - 1);
        GUILayout.Label((mutantPage + 1) + " / " + (pages + 1));
        if (GUILayout.Button("Next", GUILayout.Width(100f))) mutantPage = Math.Min(pages, mutantPage + 1);
        GUILayout.EndHorizontal(); if (selectedMutant == "") return;
        Section(selectedMutant); Hint("Independent variant caps; underlying monster and global limits still apply. Orb rules fall back to the base monster.");
        Field("enemy", selectedMutant, "allow", 1); Field("enemy", selectedMutant, "max active", 500); Field("enemy", selectedMutant, "max spawns", 10000);
        Section("Respawns"); Hint("Base monster respawn prohibitions still apply. Variant delay can override the base delay.");
        Field("enemy", selectedMutant, "respawn", 1); Field("enemy", selectedMutant, "max respawns", 10000); Field("enemy", selectedMutant, "respawn seconds", 10000);
        Section("Orb rewards"); OrbFields(selectedMutant);
    }
    /// <summary>
    /// Reports a WARN for each active variant group whose count exceeds a non-negative max active
    /// cap. The counts include enemies mutated through forced paths.
    /// </summary>
    void MutantDiagnostics()
    {
        if (!mutantAdapter) { Qa("SKIP", "RepoMutantEnemies adapter", "Not installed or unsupported API/version"); return; }
        Qa("PASS", "Mutation catalog", mutantCatalog.Count + " definitions detected; no mutation is forced by this diagnostic");
        if (InLevel()) foreach (var g in Parents().Where(Active).GroupBy(MutantKey).Where(g => g.Key != "")) { var m = MutantSpecific("enemy", g.Key, "max active"); Qa(m >= 0 && g.Count() > m ? "WARN" : "PASS", "Observed " + g.Key, g.Count() + " active; cap " + m + "; includes forced paths"); }
        Qa("SKIP", "Live mutant verification", "Natural choice, forced summons, delayed orb callbacks and multiplayer need real gameplay verification");
    }

    /// <summary>
    /// Only successful lookups are cached, so a type that is missing is searched for again on every
    /// call.
    /// </summary>
    static Type T(string n) { if (typeCache.TryGetValue(n, out var t)) return t; t = AccessTools.TypeByName(n); if (t != null) typeCache[n] = t; return t; }
    /// <summary>
    /// Builds the delegate once for a parameterless SemiFunc method and stores it through the ref
    /// argument. A missing type or method, or any exception, yields false, and the next call tries
    /// again.
    /// </summary>
    static bool Check(ref Func<bool> cached, string name)
    { try { if (cached == null) { var type = T("SemiFunc"); if (type == null) return false; var m = AccessTools.Method(type, name, Type.EmptyTypes); if (m == null) return false; cached = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), m); } return cached(); } catch { return false; } }
    /// <summary>
    /// True when any non-negative rule key starts with the category. Permanent rules also match the
    /// current level's "L&lt;n&gt;/" prefix; QA override keys are checked only for the bare prefix.
    /// </summary>
    bool HasCategory(string category)
    {
        var prefix = category + "/";
        if (qaOverrides != null && qaOverrides.Any(k => k.Value >= 0 && k.Key.StartsWith(prefix, StringComparison.Ordinal))) return true;
        var levelPrefix = "L" + levelNumber + "/" + prefix;
        foreach (var leaf in level) if (leaf.Value >= 0 && leaf.Key.StartsWith(prefix, StringComparison.Ordinal)) return true;
        foreach (var leaf in run) if (leaf.Value >= 0 && leaf.Key.StartsWith(prefix, StringComparison.Ordinal)) return true;
        foreach (var leaf in permanent) if (leaf.Value >= 0 && (leaf.Key.StartsWith(prefix, StringComparison.Ordinal) || leaf.Key.StartsWith(levelPrefix, StringComparison.Ordinal))) return true;
        return false;
    }
    /// <summary>
    /// Checks level, run and permanent rules for a non-negative speed percent under any prefix; QA
    /// overrides are not consulted.
    /// </summary>
    bool HasSpeedRule()
    {
        foreach (var leaf in level) if (leaf.Value >= 0 && leaf.Key.EndsWith("/speed percent", StringComparison.Ordinal)) return true;
        foreach (var leaf in run) if (leaf.Value >= 0 && leaf.Key.EndsWith("/speed percent", StringComparison.Ordinal)) return true;
        foreach (var leaf in permanent) if (leaf.Value >= 0 && leaf.Key.EndsWith("/speed percent", StringComparison.Ordinal)) return true;
        return false;
    }
    /// <summary>
    /// For Unity objects, the overloaded != also treats destroyed objects as missing, not only null
    /// references.
    /// </summary>
    static bool Exists(object o) => o != null && (!(o is UnityEngine.Object u) || u != null);
    /// <summary>
    /// Walks up the base types and takes the first match. Null results are cached too, so a missing
    /// field is not searched for again.
    /// </summary>
    static FieldInfo CachedField(Type type, string name)
    {
        var key = (type, name); if (fieldCache.TryGetValue(key, out var cached)) return cached;
        for (var t = type; t != null; t = t.BaseType) { cached = t.GetField(name, MemberFlags); if (cached != null) break; }
        fieldCache[key] = cached; return cached;
    }
}
