// Stand-in for the optional mutation mod (RepoMutantEnemies): its catalog, the selection and application of a mutation to an enemy, and the mutant orb callback.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Matsu.MutantEnemies.Core
{
    [BepInPlugin(Guid, "RepoMutantEnemies", Version)]
    public class MutantEnemiesPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.matsu.repomutations";
#if OTHER_VERSION
        public const string Version = "2.1.0";
#else
        public const string Version = "2.0.8";
#endif
        internal static MutantEnemiesPlugin Instance;
        private static ConfigEntry<int> naturalChance;
        /// <summary>The mutation whose orb is being made; it raises the orb's first value.</summary>
        private static MutationDefinition orbMutation;

        private void Awake()
        {
            Instance = this;
            naturalChance = Config.Bind("General", "NaturalChancePercent", 30, "Chance that an enemy rolls a mutation when it first spawns");
            var harmony = new Harmony(Guid);
            harmony.Patch(AccessTools.Method(typeof(EnemyParent), nameof(EnemyParent.SpawnRPC)), postfix: Patch(nameof(AfterSpawn)));
            harmony.Patch(AccessTools.Method(typeof(EnemyParent), nameof(EnemyParent.Despawn)), Patch(nameof(BeforeDespawn)), Patch(nameof(AfterDespawn)));
            harmony.Patch(AccessTools.Method(typeof(ValuableObject), nameof(ValuableObject.DollarValueSetLogic)), Patch(nameof(BeforeValue)), Patch(nameof(AfterValue)));
            Logger.LogInfo("RepoMutantEnemies " + Version + " loaded; " + MutationCatalog.Definitions.Count + " mutations.");
        }

        private static HarmonyMethod Patch(string name) => new HarmonyMethod(typeof(MutantEnemiesPlugin), name);
        internal static void Log(string text) => Instance.Logger.LogInfo(text);

        /// <summary>On the host, an enemy's first spawn may roll a mutation that fits it; a published choice is applied.</summary>
        private static void AfterSpawn(EnemyParent __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || __instance.GetComponent<MutationSelection>() != null) return;
            var selection = __instance.gameObject.AddComponent<MutationSelection>();
            var fits = MutationCatalog.Matches(__instance).Cast<MutationDefinition>().ToList();
            if (fits.Count == 0 || Random.Range(0, 100) >= naturalChance.Value) return;
            selection.Publish(fits[Random.Range(0, fits.Count)].Id, false);
            if (selection.ChoiceId > 0) selection.Apply(selection.ChoiceId, false);
        }

        /// <summary>A dead mutant's orb replaces the game's own drop, which is held off until Despawn is done.</summary>
        private static void BeforeDespawn(EnemyParent __instance, out bool __state)
        {
            var selection = __instance.GetComponent<MutationSelection>();
            var health = __instance.Enemy.Health;
            __state = selection != null && selection.ChoiceId > 0 && __instance.Spawned && health.healthCurrent <= 0 && health.spawnValuable && health.spawnValuableCurrent < health.spawnValuableMax && SemiFunc.IsMasterClientOrSingleplayer();
            if (!__state) return;
            health.spawnValuable = false;
            if (MutantOrbSpawnPatch.SpawnFor(__instance, choice => MakeOrb(__instance, choice)) != null) health.spawnValuableCurrent++;
        }

        private static void AfterDespawn(EnemyParent __instance, bool __state) { if (__state) __instance.Enemy.Health.spawnValuable = true; }

        private static GameObject MakeOrb(EnemyParent parent, int choice)
        {
            orbMutation = MutationCatalog.Find(choice);
            try { var orb = parent.DropOrb(); return orb != null ? orb.gameObject : null; }
            finally { orbMutation = null; }
        }

        private static void BeforeValue(ValuableObject __instance, out bool __state) => __state = !__instance.dollarValueSet;

        private static void AfterValue(ValuableObject __instance, bool __state)
        {
            if (!__state || orbMutation == null || !(__instance is EnemyValuable) || !__instance.dollarValueSet) return;
            __instance.dollarValueOriginal = __instance.dollarValueCurrent = (float)Math.Round(__instance.dollarValueCurrent * orbMutation.OrbFactor);
        }

        [Command("mutate", "mutate <enemy#> <mutation id> — forces a mutation on an enemy (the mod's forced path); mutate alone lists them")]
        private static void Mutate(string[] args)
        {
            if (args.Length < 2) { foreach (var definition in MutationCatalog.Definitions) Console.WriteLine("  " + definition.Id + " " + definition.Name); return; }
            if (!SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) throw new InvalidOperationException("Only the host mutates, in a level");
            var parent = EnemyDirector.instance.enemiesSpawned.ElementAtOrDefault(int.Parse(args[0])) ?? throw new ArgumentException("No enemy #" + args[0]);
            var selection = parent.GetComponent<MutationSelection>() ?? parent.gameObject.AddComponent<MutationSelection>();
            if (selection.ChoiceId > 0) { Console.WriteLine(parent.enemyName + " is already mutated."); return; }
            selection.Publish(int.Parse(args[1]), true);
            selection.Apply(selection.ChoiceId, true);
            Console.WriteLine(selection.ChoiceId > 0 ? "Mutated: " + parent.enemyName : "No mutation applied.");
        }
    }

    public class MutationDefinition
    {
        public int Id;
        public string Name;
        /// <summary>The component marking the mutation on the enemy; null for a legacy one (stats and name only).</summary>
        public Type MutationType;
        public Func<EnemyParent, bool> Fits;
        public float HealthFactor = 1f, SpeedFactor = 1f, DamageFactor = 1f, OrbFactor = 1f;
    }

    public static class MutationCatalog
    {
        public static List<MutationDefinition> Definitions = new List<MutationDefinition>
        {
            new MutationDefinition { Id = 1, Name = "Armored", MutationType = typeof(ArmoredMutation), Fits = parent => parent.Enemy.Health.health is >= 100 and <= 250, HealthFactor = 2f, OrbFactor = 1.25f },
            new MutationDefinition { Id = 2, Name = "Swift", MutationType = typeof(SwiftMutation), Fits = parent => parent.Enemy.NavMeshAgent.defaultSpeed <= 3.5f, SpeedFactor = 1.5f, OrbFactor = 1.25f },
            new MutationDefinition { Id = 3, Name = "Colossal", MutationType = typeof(ColossalMutation), Fits = parent => parent.Enemy.Health.health >= 300, HealthFactor = 1.5f, SpeedFactor = 0.8f, DamageFactor = 1.5f, OrbFactor = 1.5f },
            new MutationDefinition { Id = 4, Name = "Feral", Fits = parent => parent.Enemy.attackDamage >= 40, DamageFactor = 2f },
        };

        public static MutationDefinition Find(int id) => Definitions.FirstOrDefault(definition => definition.Id == id);

        /// <summary>The mutations that can apply to this enemy, judged from its health, speed and damage.</summary>
        public static IEnumerable Matches(EnemyParent parent) => Definitions.Where(definition => definition.Fits(parent)).ToList();
    }

    public class ArmoredMutation : MonoBehaviour { }
    public class SwiftMutation : MonoBehaviour { }
    public class ColossalMutation : MonoBehaviour { }

    /// <summary>The mutation chosen for an enemy (on its parent object); once applied it stays for later lives.</summary>
    public class MutationSelection : MonoBehaviour
    {
        private int _choice;
        private MutationDefinition applied;

        public int ChoiceId => _choice;
        public bool HasLegacyMutation => applied != null && applied.MutationType == null;

        /// <summary>Records the choice (forced: a command or summon rather than the natural roll).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Publish(int choice, bool forced)
        {
            _choice = applied != null ? applied.Id : choice;
            if (_choice > 0) MutantEnemiesPlugin.Log(GetComponent<EnemyParent>().enemyName + " selected mutation " + _choice + (forced ? " (forced)" : ""));
        }

        /// <summary>Applies the published mutation: its marker, its health, speed and damage factors, its name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(int choice, bool forced)
        {
            var definition = MutationCatalog.Find(choice);
            if (definition == null || applied != null || choice != _choice) return;
            applied = definition;
            if (definition.MutationType != null) gameObject.AddComponent(definition.MutationType);
            var parent = GetComponent<EnemyParent>();
            var enemy = parent.Enemy;
            enemy.Health.health = Mathf.RoundToInt(enemy.Health.health * definition.HealthFactor);
            enemy.Health.healthCurrent = Mathf.RoundToInt(enemy.Health.healthCurrent * definition.HealthFactor);
            enemy.NavMeshAgent.defaultSpeed *= definition.SpeedFactor;
            enemy.NavMeshAgent.defaultAcceleration *= definition.SpeedFactor;
            enemy.attackDamage = Mathf.RoundToInt(enemy.attackDamage * definition.DamageFactor);
            parent.enemyName = definition.Name + " " + parent.enemyName;
            MutantEnemiesPlugin.Log(parent.enemyName + " mutated" + (forced ? " (forced)" : ""));
        }
    }

    public static class MutantOrbSpawnPatch
    {
        /// <summary>Makes a dead mutant's orb through the callback, given the enemy's mutation.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject SpawnFor(EnemyParent parent, Func<int, GameObject> spawn)
        {
            var selection = parent != null ? parent.GetComponent<MutationSelection>() : null;
            return selection != null && selection.ChoiceId > 0 && spawn != null ? spawn(selection.ChoiceId) : null;
        }
    }
}
