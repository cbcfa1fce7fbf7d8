/*
 * Reshapes the game's generated enemy and valuable plans to fit configured limits, checks the
 * results afterwards, counts removed valuables, blocks game input while the overlay is open, and
 * runs live self-tests for valuable spawning and orb drops. AdjustEnemyPlan and AdjustLootSlot
 * edit the caller's lists, dictionary and args array in place rather than returning new ones.
 * BeforeTrackedRemoval and AfterTrackedRemoval pass a RemovalProbe through Harmony's __state, and
 * removedLoot makes sure each item is counted only once. Every input hook asks OverlayOwnsInput,
 * which stays true for a few frames after release. The QA coroutines set temporary overrides,
 * compare against qaGeneration to detect map changes, and restore their flags in finally blocks.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Torvora.Toolkit;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Returns true if it changed the plan. It has up to three phases: an optional weighted rebuild
    /// of every chosen group, a trim down to the target count, and a fill that adds groups until
    /// the target and any per-name minimums are met or nothing is eligible.
    /// </summary>
    bool AdjustEnemyPlan(object director, List<object> chosen, Dictionary<string, int> assigned, ref int count, int originalGroups)
    {
        bool changed = false;
        // A negative value means the setting is unused. If all four settings are unused, the plan
        // is left alone.
        int countPercent = R("enemy", "*", "count percent"), growth = R("enemy", "*", "count growth percent");
        bool weights = AnyField("enemy", "spawn weight"), mins = AnyField("enemy", "min assigned");
        if (countPercent < 0 && growth < 0 && !weights && !mins)
            return false;

        var options = tiers.SelectMany(t => Items(Get(director, t)));
        // Each group appears once even if several tiers list it. Groups with no members are
        // dropped, because choosing one could not change any count.
        var setups = options.Distinct().Select(x => new { Setup = x, Names = Members(x).ToArray() }).Where(x => x.Names.Length > 0).ToArray();
        if (setups.Length == 0)
            return false;

        if (weights)
        {
            var rebuilt = new List<object>();
            var used = new Dictionary<string, int>(StringComparer.Ordinal);
            int total = 0;
            foreach (var old in chosen)
            {
                // The replacement is drawn from the same tier as the group it replaces. If that
                // group is in no tier, any setup can take its place.
                string tier = tiers.FirstOrDefault(t => Items(Get(director, t)).Contains(old));
                var candidates = (tier == null ? setups : setups.Where(x => Items(Get(director, tier)).Contains(x.Setup)).ToArray())
                    .Where(x => GroupAllowed(x.Names, used, total));
                // A group's weight is the highest value among its members. One heavily weighted
                // member makes the whole group likely.
                var selected = Weighted(candidates, x => x.Names.Max(n => R("enemy", n, "spawn weight", 100)));
                // If no candidate fits, the slot is dropped, so the rebuilt plan can be shorter
                // than the old one.
                if (selected != null)
                {
                    rebuilt.Add(selected.Setup);
                    foreach (string n in selected.Names)
                        Inc(used, n);
                    total += selected.Names.Length;
                }
            }
            // The existing list and dictionary objects are refilled rather than replaced, so the
            // caller's references see the new plan. count becomes the number of enemies, not the
            // number of groups.
            chosen.Clear(); chosen.AddRange(rebuilt);
            assigned.Clear();
            foreach (var kv in used) assigned[kv.Key] = kv.Value;
            count = total;
            changed = true;
        }

        int limit = chosen.Count;
        if (countPercent >= 0 || growth >= 0)
        {
            // Example: 10 original groups, count percent 150 and growth 20 at level 3 give 10 ×
            // 1.5 = 15, then × (1 + 0.2 × 2) = 21. On level 1 the growth factor is 1.
            double target = originalGroups * (countPercent < 0 ? 1 : countPercent / 100.0);
            if (growth >= 0) target *= 1 + growth / 100.0 * Math.Max(0, levelNumber - 1);
            // The limit is never above 500, the same hard ceiling the fill loop uses.
            limit = Math.Min(500, ClampMoney(target));
            // Groups are removed from the end. Each member's assigned count goes down by one but
            // never below zero, and count goes down by one per member.
            while (chosen.Count > limit)
            {
                object old = chosen[^1];
                chosen.RemoveAt(chosen.Count - 1);
                foreach (string n in Members(old)) { assigned[n] = Math.Max(0, ReadCount(assigned, n) - 1); count--; }
                changed = true;
            }
        }

        // The fill keeps going past limit while some minimum is still unmet. The 500-group ceiling
        // bounds the loop either way.
        while (chosen.Count < 500)
        {
            // A group qualifies when it fits the assigned caps as a whole and all its members are
            // allowed (GroupAllowed), and at least one of its members is already in the plan.
            var eligible = setups.Where(x => GroupAllowed(x.Names, assigned, assigned.Values.Sum()) && x.Names.Any(n => R("enemy", n, "allow") == 0 || ReadCount(assigned, n) < ReadCount(assigned, n) + R("enemy", n, "max count", ReadCount(assigned, n)))).ToArray();
            // When minimums are switched off, needed is an empty array, so only eligible groups
            // are drawn and the loop stops once limit is reached.
            var needed = mins ? eligible.Where(x => x.Names.Any(n => ReadCount(assigned, n) < R("enemy", n, "min assigned", 0))).ToArray() : eligible.Take(0).ToArray();
            if (chosen.Count >= limit && needed.Length == 0) break;
            var choice = Weighted(needed.Length > 0 ? needed : eligible, x => x.Names.Max(n => R("enemy", n, "spawn weight", 100)));
            // With nothing to pick, the loop ends early, so both the target and the minimums can
            // stay unmet.
            if (choice == null) break;
            chosen.Add(choice.Setup);
            foreach (string n in choice.Names) Inc(assigned, n);
            count += choice.Names.Length;
            changed = true;
        }
        // Unmet minimums are only logged here. The plan keeps whatever the caps allowed.
        if (mins)
            foreach (string n in setups.SelectMany(x => x.Names).Distinct())
            {
                int min = R("enemy", n, "min assigned");
                if (min >= 0 && ReadCount(assigned, n) < min)
                    Log($"Generation target not met for {n}: {ReadCount(assigned, n)} / {min}; caps or available groups took precedence.");
            }
        return changed;
    }

    /// <summary>
    /// Swaps the item in args[0] for another item from the first loot list that contains an item
    /// named like the original. Items below their minimum count are preferred; otherwise any
    /// allowed item is drawn by weight.
    /// </summary>
    void AdjustLootSlot(object director, object[] args, string original)
    {
        bool mins = AnyField("loot", "min count"), weights = AnyField("loot", "spawn weight");
        if (!mins && !weights) return;
        foreach (string list in lootLists)
        {
            var candidates = Items(Get(director, list)).ToArray();
            // Names are compared ordinally, so a difference in case does not match.
            if (!candidates.Any(x => String.Equals(LootName(x), original, StringComparison.Ordinal))) continue;
            var valid = candidates.Where(x => LootAllowed(LootName(x))).ToArray();
            // If nothing in the matching list is allowed, args is left unchanged and no later list
            // is tried.
            if (valid.Length == 0) return;
            var needed = mins ? valid.Where(x => ReadCount(lootCounts, LootName(x)) < R("loot", LootName(x), "min count", 0)).ToArray() : Array.Empty<object>();
            // When only minimums are set and all are met, the original item stays.
            if (needed.Length == 0 && !weights) return;
            object choice = Weighted(needed.Length > 0 ? needed : valid, x => R("loot", LootName(x), "spawn weight", 100));
            if (choice != null) args[0] = choice;
            return;
        }
    }

    /// <summary>
    /// Runs once, on the host, after the level reports that it has been generated.
    /// generationAuditDone is set before any check so that later calls return at once.
    /// </summary>
    void AuditGeneration()
    {
        if (generationAuditDone || !Host() || !InLevel() || !B(S("LevelGenerator"), "Generated")) return;
        generationAuditDone = true;
        int totalMin = R("loot", "*", "min total value");
        // A shortfall in total value is only logged, while a shortfall in a per-name count goes to
        // Block.
        if (totalMin >= 0 && generatedLootDollars < totalMin)
            Log($"Minimum loot target not met: ${generatedLootDollars} / ${totalMin}; native slots or other caps took precedence.");
        if (AnyField("loot", "min count"))
            foreach (string name in lootNames)
            {
                int min = R("loot", name, "min count");
                if (min >= 0 && ReadCount(lootCounts, name) < min) Block($"Minimum valuable count not met: {name} ({ReadCount(lootCounts, name)} / {min})");
            }
    }

    /// <summary>
    /// Captures the item before the patched removal runs. A null __state tells AfterTrackedRemoval
    /// not to count anything.
    /// </summary>
    static void BeforeTrackedRemoval(object __instance, bool __1, out RemovalProbe __state)
    {
        __state = null;
        if (!P || !Host() || !InLevel()) return;
        try
        {
            // __1 is the patched method's second argument. When destroyDisable is set and that
            // argument is false, the call is not tracked.
            if (B(__instance, "destroyDisable") && !__1) return;
            object value = Get(__instance, "valuableObject"), grab = Get(__instance, "physGrabObject");
            if (!Exists(value) || !Exists(grab) || B(grab, "dead")) return;
            // Whether the item is an orb and whether it was committed to extraction are read here,
            // while the object still exists, because the postfix may find it destroyed.
            __state = new RemovalProbe { Id = ID(value), Grab = grab, Value = value, Orb = IsOrb(value), Extracted = B(value, "committedToExtraction") };
        }
        catch (Exception e) { P.Error("Removal audit", e); }
    }

    static void AfterTrackedRemoval(RemovalProbe __state)
    {
        if (!P || __state == null || !Host()) return;
        // If the grab object is still alive and the valuable still exists, the removal did not
        // happen and nothing is counted.
        if (Exists(__state.Grab) && !B(__state.Grab, "dead") && Exists(__state.Value)) return;
        // The ID set keeps repeated removal calls for the same item from being counted twice.
        if (!P.removedLoot.Add(__state.Id)) return;
        if (__state.Orb) { if (__state.Extracted) P.extractedOrbs++; else P.destroyedOrbs++; }
        else { if (__state.Extracted) P.extractedLoot++; else P.destroyedLoot++; }
    }

    /// <summary>
    /// With excess false, removes valuables that are disallowed or outside their level range. With
    /// excess true, removes those beyond the global cap and then beyond each per-name cap. Orbs and
    /// valuables committed to extraction are never touched.
    /// </summary>
    void RemoveValuables(bool excess)
    {
        if (!InLevel()) throw new Exception("Enter a gameplay map first");
        // Sorting by ID decides which items survive the caps: the lowest IDs are kept.
        var loot = Find("ValuableObject").Where(x => !IsOrb(x) && !B(x, "committedToExtraction")).OrderBy(ID).ToArray();
        var destroy = new HashSet<object>();
        if (!excess)
            foreach (object o in loot)
            {
                string name = LootName(o);
                int min = R("loot", name, "min level"), max = R("loot", name, "max level");
                if (R("loot", name, "allow") == 0 || (min >= 0 && levelNumber < min) || (max >= 0 && levelNumber > max)) destroy.Add(o);
            }
        else
        {
            int total = R("loot", "*", "max count");
            // Example: with a global max count of 3 and five valuables, the two with the highest
            // IDs are marked.
            if (total >= 0) foreach (object o in loot.Skip(total)) destroy.Add(o);
            foreach (var group in loot.GroupBy(LootName))
            {
                int max = R("loot", group.Key, "max count");
                // The per-name caps are applied after the global cap. The HashSet absorbs items
                // that both passes mark.
                if (max >= 0) foreach (object o in group.Skip(max)) destroy.Add(o);
            }
        }
        int n = 0;
        // Items whose impact detector or physGrabObject is missing are skipped and are not counted
        // in n.
        foreach (object value in destroy)
        {
            object detector = QaImpactDetector(value);
            if (Exists(detector) && Exists(Get(detector, "physGrabObject")))
            {
                Call(detector, "DestroyObject", false, true);
                n++;
            }
        }
        Log($"Explicit valuable cleanup requested for {n} objects; generation counters were not refunded.");
    }

    // -------------------- Input isolation and live valuable tests --------------------
    void BeginInputRelease()
    {
        // The overlay keeps control of input for two more frames, so the click that closed it does
        // not reach the game.
        inputReleasePending = true;
        inputReleaseAfterFrame = Time.frameCount + 2;
    }

    void UpdateInputRelease()
    {
        if (!inputReleasePending) return;
        // While any mouse button is held, the window keeps moving forward. Example: released at
        // frame 100, the deadline is 102 and pending clears at frame 103 if no button is down.
        if (Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2))
        {
            inputReleaseAfterFrame = Time.frameCount + 2;
            return;
        }
        if (Time.frameCount > inputReleaseAfterFrame) inputReleasePending = false;
    }

    /// <summary>
    /// Every input prefix below calls this. P can be null before the plugin instance exists, and in
    /// that case input passes through.
    /// </summary>
    static bool OverlayOwnsInput()
    {
        Plugin p = P;
        return p != null && (p.open || p.inputReleasePending);
    }

    /// <summary>
    /// These are Harmony prefixes. Returning false skips the game method, and __result supplies a
    /// neutral value: false, 0 or Vector2.zero.
    /// </summary>
    static bool BlockGameAction(ref bool __result)
    {
        if (!OverlayOwnsInput()) return true;
        __result = false;
        return false;
    }

    static bool BlockGameAxis(ref float __result)
    {
        if (!OverlayOwnsInput()) return true;
        __result = 0f;
        return false;
    }

    static bool BlockGameVector(ref Vector2 __result)
    {
        if (!OverlayOwnsInput()) return true;
        __result = Vector2.zero;
        return false;
    }

    static bool BlockNativeUiAction()
    {
        return !OverlayOwnsInput();
    }

    /// <summary>
    /// Besides skipping Process, it resets the UI pointers. After the first failure the reset is
    /// not tried again, so the warning is logged once rather than every frame.
    /// </summary>
    static bool BlockInputSystemUi(object __instance)
    {
        if (!OverlayOwnsInput()) return true;
        Plugin p = P;
        if (resetUiPointers != null && !p.pointerResetFailed)
        {
            try { resetUiPointers.Invoke(__instance, null); }
            catch (Exception e) { p.pointerResetFailed = true; p.Logger.LogWarning("UI pointer reset failed: " + e.Message); }
        }
        return false;
    }

    /// <summary>
    /// Each hook routes to the prefix that matches the hooked method's return type: bool, float,
    /// Vector2, or none.
    /// </summary>
    void InstallInputIsolation()
    {
        foreach (string method in new[] { "KeyDown", "KeyUp", "KeyHold" })
            Hook("InputManager", method, 2, "BlockGameAction");
        foreach (string method in new[] { "IsUIClickFromMouseThisFrame", "IsUIClickFromKeyboardThisFrame" })
            Hook("InputManager", method, 0, "BlockGameAction");
        foreach (string method in new[] { "GetMovementX", "GetMovementY", "GetScrollY" })
            Hook("InputManager", method, 1, "BlockGameAxis");
        foreach (string method in new[] { "GetMouseX", "GetMouseY", "KeyPullAndPush", "GetUINavigateMovementX" })
            Hook("InputManager", method, 0, "BlockGameAxis");
        foreach (string method in new[] { "GetMovement", "GetUINavigate", "GetMenuMouseDelta" })
            Hook("InputManager", method, 0, "BlockGameVector");
        Hook("SemiFunc", "InputUIClick", 0, "BlockGameAction");
        Hook("MenuButton", "OnSelect", 0, "BlockNativeUiAction");
        Hook("UnityEngine.UI.Button", "Press", 0, "BlockNativeUiAction");
        // The InputSystem UI module may not be loaded. In that case only the pointer reset and its
        // hook are skipped.
        Type inputUi = T("UnityEngine.InputSystem.UI.InputSystemUIInputModule");
        if (inputUi != null)
        {
            resetUiPointers = AccessTools.Method(inputUi, "ResetPointers", Type.EmptyTypes);
            Hook("UnityEngine.InputSystem.UI.InputSystemUIInputModule", "Process", 0, "BlockInputSystemUi");
        }
        else Logger.LogWarning("InputSystem UI module unavailable; native button and game input guards remain active.");
        // The legacy StandaloneInputModule is hooked whether or not the InputSystem module exists.
        Hook("UnityEngine.EventSystems.StandaloneInputModule", "Process", 0, "BlockNativeUiAction");
    }

    void RunLiveLootTests()
    {
        if (qaBusy) return;
        RunQuickDiagnostics(false);
        qaSuite = "live-valuables";
        string blocker = LiveTestBlockReason();
        if (blocker != null) { Qa("SKIP", "Live valuable suite", blocker); ExportQa(); return; }
        Type lib = T("REPOLib.Modules.Valuables");
        // The suite needs both the REPOLib type and an installed SpawnValuable patch, because the
        // counters under test are driven through that route.
        if (lib == null || !patches.Contains("REPOLib.Modules.Valuables.SpawnValuable : installed"))
        { Qa("SKIP", "Live valuable suite", "REPOLib valuable integration is unavailable"); ExportQa(); return; }

        string requested = selectedLoot;
        // With no selection, or the wildcard, the first registered regular valuable is tested.
        if (string.IsNullOrEmpty(requested) || requested == "*")
            requested = lootRefs.Keys.FirstOrDefault(k => IsRegularValuable(Get(lootRefs[k], "Prefab") as GameObject));
        if (string.IsNullOrEmpty(requested) || !lootRefs.TryGetValue(requested, out object prefabRef) || !IsRegularValuable(Get(prefabRef, "Prefab") as GameObject))
        { Qa("SKIP", "Live valuable suite", "Select a registered regular valuable from Valuables or use All valuables"); ExportQa(); return; }

        qaBusy = true; qaCancel = false;
        qaProgress = "Preparing valuable tests";
        // The current qaGeneration is captured so the coroutine can notice a map change while it
        // runs.
        StartCoroutine(DriveLootQa(lib, prefabRef, requested, qaGeneration));
    }

    IEnumerator DriveLootQa(Type lib, object prefab, string name, int generation)
    {
        List<GameObject> created = new();
        bool priorBypass = bypass;
        try
        {
            // Waits one frame before starting, then rechecks cancellation and the map before any
            // override is set.
            yield return null;
            if (qaCancel || generation != qaGeneration || !LiveAllowed()) { Qa("SKIP", "Live valuable suite", "Cancelled or map changed before starting"); yield break; }

            try
            {
                bypass = false;
                qaOverrides = new();
                // Each listed attribute is overridden to -2, both for the wildcard and for this
                // name. The checks below then depend only on the overrides set next.
                foreach (string attribute in new[] { "max count", "min level", "max level", "min value", "max value", "scale mode", "scale percent per level", "min total value", "max total value", "min count", "spawn weight" })
                { Override("loot", "*", attribute, -2); Override("loot", name, attribute, -2); }
                Override("loot", name, "spawn chance percent", 100);
                // This fixed value of 4321 is what the value-initialization assertion later
                // expects.
                Override("loot", name, "fixed value", 4321);
                Override("loot", name, "value percent", 100);

                // Disabled through its exact name must be blocked without incrementing loot counters.
                Override("loot", name, "allow", 0);
                LootAttempt(lib, prefab, created, "External disabled valuable", false);

                // Existing count n means max n prevents n+1 while leaving allow enabled.
                Override("loot", name, "allow", 1);
                Override("loot", name, "max count", ReadCount(lootCounts, name));
                LootAttempt(lib, prefab, created, "External per-type valuable cap", false);

                // Global cap must refuse before native valuable spawning.
                Override("loot", name, "max count", -2);
                // Setting the global cap to the current totalLoot means the very next spawn must
                // be refused.
                Override("loot", "*", "max count", totalLoot);
                LootAttempt(lib, prefab, created, "External global valuable cap", false);
                Override("loot", "*", "max count", -2);

                GameObject spawned = LootAttempt(lib, prefab, created, "External permitted valuable", true);
                if (spawned != null)
                {
                    Component valuable = spawned.GetComponentInChildren(T("ValuableObject"), true);
                    if (!Exists(valuable)) throw new Exception("Spawned object is not a ValuableObject");
                    Call(valuable, "DollarValueSetLogic");
                    AssertQa("Native valuable value initialization",
                        B(valuable, "dollarValueSet") && Math.Abs(F(valuable, "dollarValueOriginal", 0) - 4321) < 0.5f,
                        "Expected $4321, observed $" + F(valuable, "dollarValueOriginal", 0).ToString("0"));

                    // The cap allows exactly $1000 more. Example: $5000 already generated gives a
                    // cap of $6000, so the $4321 item should be clamped to $1000, leaving
                    // generatedLootDollars at 6000 and the next attempt refused.
                    int valueCap = ClampMoney(generatedLootDollars + 1000d);
                    Override("loot", "*", "max total value", valueCap);
                    GameObject budgeted = LootAttempt(lib, prefab, created, "External permitted within value budget", true);
                    if (budgeted != null)
                    {
                        Component budgetedValuable = budgeted.GetComponentInChildren(T("ValuableObject"), true);
                        if (!Exists(budgetedValuable)) throw new Exception("Budget test object missing valuable component");
                        Call(budgetedValuable, "DollarValueSetLogic");
                        AssertQa("Global generated loot budget clamps actual value",
                            Math.Abs(F(budgetedValuable, "dollarValueOriginal", 0) - 1000) < 0.5f && generatedLootDollars == valueCap,
                            "Expected $1000 and exhausted budget, observed $" + F(budgetedValuable, "dollarValueOriginal", 0).ToString("0"));
                        LootAttempt(lib, prefab, created, "External global value budget exhausted", false);
                    }
                    Override("loot", "*", "max total value", -2);
                }

                Qa("SKIP", "Native map loot generation and multiplayer value synchronization", "External API route only; this offline test does not exercise all map generation paths");
            }
            catch (Exception e) { Qa("FAIL", "Live valuable suite", (e.InnerException ?? e).Message); }

            // Cleanup waits up to five real-time seconds per object for its impact detector to be
            // ready before destroying the object.
            qaProgress = "Waiting for native valuable initialization";
            foreach (GameObject go in created)
            {
                if (go == null) continue;
                Component valuable = go.GetComponentInChildren(T("ValuableObject"), true);
                float wait = Time.realtimeSinceStartup + 5f;
                while (Exists(valuable) && !QaDestroyReady(valuable) && Time.realtimeSinceStartup < wait && generation == qaGeneration && LiveAllowed() && !qaCancel) yield return null;
                if (generation != qaGeneration || !LiveAllowed()) { Qa("SKIP", "Valuable cleanup", "Map or host changed"); yield break; }
                if (!Exists(valuable)) { Qa("WARN", "Valuable cleanup", "Test object disappeared before cleanup"); continue; }
                if (!QaDestroyReady(valuable)) { Qa("WARN", "Valuable cleanup", "Native impact detector did not initialize; discard the test save"); continue; }
                try
                {
                    // Only the first object created gets the physical checks.
                    if (go == created.FirstOrDefault()) QaPhysical(valuable, name);
                    DestroyQaOrb(valuable);
                }
                catch (Exception e) { Qa("WARN", "Valuable cleanup", (e.InnerException ?? e).Message); continue; }
                // After destruction is requested, it waits up to five more seconds for the object
                // to disappear before reporting PASS or WARN.
                float done = Time.realtimeSinceStartup + 5f;
                while (Exists(valuable) && Time.realtimeSinceStartup < done && generation == qaGeneration && LiveAllowed()) yield return null;
                Qa(!Exists(valuable) ? "PASS" : "WARN", "Valuable cleanup", !Exists(valuable) ? "Test object removed through native destruction" : "Native destruction did not remove the test object; discard the test save");
            }
        }
        finally
        {
            // Overrides are always cleared. bypass and physics are restored only if no newer
            // generation has started.
            qaOverrides = null;
            if (generation == qaGeneration)
            {
                bypass = priorBypass;
                try { RefreshPhysics(); } catch (Exception e) { Qa("WARN", "Restore physics", e.Message); }
            }
            qaBusy = qaCancel = false;
            qaProgress = "Finished";
            ExportQa();
        }
    }

    /// <summary>
    /// Passes when whether an object appeared matches expected and totalLoot moved by exactly one
    /// for a spawn or zero for a refusal. Any spawned object is added to created for cleanup, even
    /// when it was not expected.
    /// </summary>
    GameObject LootAttempt(Type lib, object prefab, List<GameObject> created, string title, bool expected)
    {
        int before = totalLoot;
        GameObject spawned = Call(lib, "SpawnValuable", prefab, TestPosition(), Quaternion.identity) as GameObject;
        if (spawned != null) created.Add(spawned);
        int delta = totalLoot - before;
        AssertQa(title, (spawned != null) == expected && delta == (expected ? 1 : 0), "Expected " + (expected ? "object and +1 counter" : "no object and +0 counter") + "; observed " + (spawned != null ? "object" : "no object") + ", +" + delta + " counter");
        return spawned;
    }

    void StartOrbQa()
    {
        if (qaBusy) return;
        RunQuickDiagnostics(false);
        qaSuite = "live-orb";
        string blocker = LiveTestBlockReason();
        if (blocker != null) { Qa("SKIP", "Live orb suite", blocker); ExportQa(); return; }
        // The suite requires a damageable subject, no Soul Orbs on the map, and a subject with no
        // drops yet this level, because counters are never reset for the test.
        object candidate = QaSubject(true);
        if (!Exists(candidate))
        { Qa("SKIP", "Live orb suite", "No initialized damageable instance of the selected monster. Select All monsters or spawn a suitable monster first."); ExportQa(); return; }
        if (PresentOrbs() != 0)
        { Qa("SKIP", "Live orb suite", "Start with no existing Soul Orbs on the map. Extract or clear them before running this suite."); ExportQa(); return; }
        if (State(candidate).Drops != 0)
        { Qa("SKIP", "Live orb suite", "Choose a monster instance which has not dropped an orb this level. No counters are reset automatically."); ExportQa(); return; }

        qaBusy = true; qaCancel = false; qaProgress = "Preparing controlled test";
        StartCoroutine(DriveOrbQa(candidate, qaGeneration));
    }

    /// <summary>
    /// OrbSteps is advanced by hand because C# does not allow yield return inside a try block that
    /// has a catch clause. Calling MoveNext inside try/catch lets a failing step be reported as
    /// FAIL.
    /// </summary>
    IEnumerator DriveOrbQa(object p, int generation)
    {
        bool priorPause = paused, priorBypass = bypass;
        List<object> testOrbs = new();
        IEnumerator steps = null;
        try
        {
            yield return null;
            steps = OrbSteps(p, testOrbs);
            while (true)
            {
                if (qaCancel || generation != qaGeneration || !LiveAllowed() || !Exists(p))
                { Qa("SKIP", "Live orb suite interrupted", "Cancelled, host/map changed, game disabled or subject disappeared"); break; }
                bool more;
                try { more = steps.MoveNext(); }
                catch (Exception e) { Qa("FAIL", "Live orb suite", (e.InnerException ?? e).Message); break; }
                if (!more) break;
                yield return steps.Current;
            }
        }
        finally
        {
            (steps as IDisposable)?.Dispose();
            // Test orbs and the subject are cleaned up, and pause and bypass restored, only while
            // the same generation is live. Disposing steps first runs any finally blocks inside
            // OrbSteps.
            if (generation == qaGeneration && LiveAllowed())
            {
                try
                {
                    foreach (object orb in testOrbs.Where(Exists).ToArray()) DestroyQaOrb(orb);
                    if (Exists(p) && Active(p)) Despawn(p);
                }
                catch (Exception e) { Qa("WARN", "Live orb cleanup", e.Message); }
                paused = priorPause;
                bypass = priorBypass;
            }
            // These fields are reset in every case, so a cancelled or failed run still frees
            // qaBusy for the next suite.
            qaProbe = null; qaOverrides = null; qaBusy = qaCancel = false; capParentsFrame = -1; qaProgress = "Finished";
            ExportQa();
        }
    }

    object[] QaOrbObjects() => Find("ValuableObject").Where(IsOrb).ToArray();

    /// <summary>
    /// Prefers the item's impactDetector field. Otherwise it searches the component itself, then
    /// its children including inactive ones, then its parents.
    /// </summary>
    object QaImpactDetector(object item)
    {
        if (!Exists(item)) return null;
        object detector = Get(item, "impactDetector");
        if (!Exists(detector) && item is Component c)
        {
            Type t = T("PhysGrabObjectImpactDetector");
            if (t != null) detector = (c.GetComponent(t) ?? c.GetComponentInChildren(t, true)) ?? c.GetComponentInParent(t);
        }
        return detector;
    }

    bool QaDestroyReady(object item)
    {
        object detector = QaImpactDetector(item);
        return Exists(detector) && Exists(Get(detector, "physGrabObject"));
    }

    /// <summary>
    /// Also used for valuables. It throws instead of skipping when the detector is not ready, and
    /// the callers catch that and report it as a warning.
    /// </summary>
    void DestroyQaOrb(object orb)
    {
        if (!Exists(orb)) return;
        object detector = QaImpactDetector(orb);
        if (!Exists(detector) || !Exists(Get(detector, "physGrabObject"))) throw new Exception("Native impact detector not initialized");
        Call(detector, "DestroyObject", false, true);
    }
    Color Ink => new Color32(232, 237, 239, 255);
    Color Muted => new Color32(158, 174, 183, 255);
    Color Accent => new Color32(255, 176, 73, 255);
    bool Advanced => advancedMode.Value;

    /// <summary>
    /// Creates a 1×1 texture of a single color for GUI backgrounds. It is kept in menuTextures, and
    /// HideAndDontSave keeps it from being unloaded with scenes.
    /// </summary>
    Texture2D Solid(Color c)
    {
        var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        t.SetPixel(0, 0, c); t.Apply(); t.hideFlags = HideFlags.HideAndDontSave;
        menuTextures.Add(t);
        return t;
    }

    void StateStyle(GUIStyleState state, Texture2D bg, Color color)
    {
        state.background = bg;
        state.textColor = color;
    }
}
