// Stand-in for the game's enemies: EnemyDirector (level plan), EnemySetup, EnemyParent, Enemy, EnemyHealth, EnemyNavMeshAgent, the Soul Orb (EnemyValuable) and the enemy commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public enum OrbSize { Small, Medium, Big }

/// <summary>One entry of a difficulty tier: the enemy prefabs spawned together (a group holds several).</summary>
public class EnemySetup : ScriptableObject
{
    public List<GameObject> spawnObjects = new List<GameObject>();
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
    /// <summary>The level's plan, the part of it still to spawn, and how far spawning got.</summary>
    public List<EnemySetup> enemyList = new List<EnemySetup>(), enemyListCurrent = new List<EnemySetup>();
    public int totalAmount;
    public int enemyListIndex;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    private static int sceneViews;

    private static readonly (string Name, int Tier, int Group, int Health, float Speed, int Damage, OrbSize Orb, int Orbs)[] Catalogue =
    {
        ("Gnasher", 1, 1, 100, 3f, 10, OrbSize.Small, 3),
        ("Mite", 1, 3, 40, 4.5f, 5, OrbSize.Small, 1),
        ("Stalker", 2, 1, 200, 4f, 25, OrbSize.Medium, 3),
        ("Shade", 2, 1, 150, 5f, 20, OrbSize.Medium, 3),
        ("Brute", 3, 1, 500, 2.5f, 50, OrbSize.Big, 3),
        ("Howler", 3, 1, 350, 3.5f, 40, OrbSize.Big, 3),
    };

    internal List<EnemySetup>[] Tiers() => new[] { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 };

    private void Awake()
    {
        instance = this;
        foreach (var kind in Catalogue)
        {
            var setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.name = "Enemy - " + kind.Name + (kind.Group > 1 ? " x" + kind.Group : "");
            var prefab = MakePrefab(kind.Name, kind.Health, kind.Speed, kind.Damage, kind.Orb, kind.Orbs);
            for (int i = 0; i < kind.Group; i++) setup.spawnObjects.Add(prefab);
            Tiers()[kind.Tier - 1].Add(setup);
        }
    }

    /// <summary>An enemy prefab: the parent with its view, and the dormant enemy body with health and agent under it.</summary>
    private static GameObject MakePrefab(string name, int health, float speed, int damage, OrbSize orb, int orbs)
    {
        var root = EngineLoop.Asset(name);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = name;
        parent.orbSize = orb;
        parent.photonView = root.AddComponent<PhotonView>();
        var body = new GameObject("Enemy");
        body.transform.SetParent(root.transform);
        body.SetActive(false);
        parent.Enemy = body.AddComponent<Enemy>();
        parent.Enemy.EnemyParent = parent;
        parent.Enemy.attackDamage = damage;
        parent.Enemy.Health = body.AddComponent<EnemyHealth>();
        parent.Enemy.Health.enemy = parent.Enemy;
        parent.Enemy.Health.health = parent.Enemy.Health.healthCurrent = health;
        parent.Enemy.Health.spawnValuable = true;
        parent.Enemy.Health.spawnValuableMax = orbs;
        parent.Enemy.NavMeshAgent = body.AddComponent<EnemyNavMeshAgent>();
        parent.Enemy.NavMeshAgent.defaultSpeed = speed;
        parent.Enemy.NavMeshAgent.defaultAcceleration = 2f * speed;
        return root;
    }

    /// <summary>
    /// Scene view IDs (below 1000, so the master owns them) of the level's enemies, valuables and orbs,
    /// counted from the start of the level's generation so every process of a room numbers them alike.
    /// </summary>
    public static int NextSceneViewID() => ++sceneViews;

    /// <summary>
    /// Draws the level's plan: 2 + completed/2 groups of tier 1, 1 + completed/3 of tier 2 and
    /// completed/2 of tier 3 (completed = levels completed this run), each uniform within its tier.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        sceneViews = 0;
        enemiesSpawned.Clear();
        enemyList.Clear();
        int completed = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
        int[] amounts = { 2 + completed / 2, 1 + completed / 3, completed / 2 };
        var tiers = Tiers();
        for (int tier = 0; tier < tiers.Length; tier++)
            for (int i = 0; i < amounts[tier] && tiers[tier].Count > 0; i++)
                enemyList.Add(tiers[tier][Random.Range(0, tiers[tier].Count)]);
        enemyListCurrent.Clear();
        enemyListCurrent.AddRange(enemyList);
        enemyListIndex = 0;
        totalAmount = enemyList.Count;
    }

    /// <summary>Makes a dormant enemy for each prefab of each planned setup; each wakes after 2–6 s.</summary>
    public void SpawnPlan()
    {
        for (; enemyListIndex < Math.Min(totalAmount, enemyListCurrent.Count); enemyListIndex++)
            foreach (var prefab in enemyListCurrent[enemyListIndex].spawnObjects)
            {
                var parent = Instantiate(prefab, new Vector3(20f + 4f * enemiesSpawned.Count, 0f, 30f), Quaternion.identity).GetComponent<EnemyParent>();
                parent.photonView.ViewID = NextSceneViewID();
                parent.DespawnedTimer = Random.Range(2f, 6f);
                enemiesSpawned.Add(parent);
            }
    }
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public bool Spawned;
    public bool SetupDone;
    /// <summary>Seconds left before a dormant enemy spawns.</summary>
    public float DespawnedTimer;
    public Enemy Enemy;
    public PhotonView photonView;
    public OrbSize orbSize;

    private void Start() => SetupDone = true;

    /// <summary>The master counts a dormant enemy's timer down and spawns it at zero.</summary>
    private void Update()
    {
        if (Spawned || !SetupDone || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        DespawnedTimer -= Time.deltaTime;
        if (DespawnedTimer <= 0f) Spawn();
    }

    /// <summary>Spawns the enemy where the director placed it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        if (Spawned) return;
        DespawnedTimer = 0f;
        SpawnRPC(transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnRPC(Vector3 position)
    {
        transform.position = position;
        Spawned = true;
        Enemy.gameObject.SetActive(true);
        Enemy.Health.OnSpawn();
    }

    /// <summary>
    /// Takes the enemy out of play. A dead enemy drops a Soul Orb (on the master) while its health
    /// allows one more; the enemy comes back after 15–45 s.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        if (!Spawned) return;
        var health = Enemy.Health;
        if (health.healthCurrent <= 0 && health.spawnValuable && health.spawnValuableCurrent < health.spawnValuableMax && SemiFunc.IsMasterClientOrSingleplayer())
        {
            DropOrb();
            health.spawnValuableCurrent++;
        }
        Spawned = false;
        Enemy.gameObject.SetActive(false);
        DespawnedTimer = Random.Range(15f, 45f);
    }

    /// <summary>Makes a Soul Orb of this enemy's size where it stands and sets its value.</summary>
    public EnemyValuable DropOrb()
    {
        var orb = Instantiate(EnemyValuable.Prefab(orbSize), transform.position + Vector3.up, Quaternion.identity).GetComponent<EnemyValuable>();
        orb.droppedBy = enemyName;
        orb.photonView.ViewID = EnemyDirector.NextSceneViewID();
        orb.DollarValueSetLogic();
        return orb;
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    public EnemyNavMeshAgent NavMeshAgent;
    /// <summary>What one attack of this enemy costs a player.</summary>
    public int attackDamage;
}

public class EnemyHealth : MonoBehaviour
{
    public int health;
    public int healthCurrent;
    public bool spawnValuable;
    public int spawnValuableCurrent, spawnValuableMax;
    public Enemy enemy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn() => healthCurrent = health;

    /// <summary>Lowers an active enemy's health; at zero it dies and despawns, otherwise it charges for 2 s at twice its speed.</summary>
    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (!enemy.EnemyParent.Spawned || healthCurrent <= 0 || damage <= 0) return;
        healthCurrent = Math.Max(0, healthCurrent - damage);
        var agent = enemy.NavMeshAgent;
        if (healthCurrent == 0) enemy.EnemyParent.Despawn();
        else agent.OverrideAgent(2f * agent.defaultSpeed, 2f * agent.defaultAcceleration, 2f);
    }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float defaultSpeed, defaultAcceleration;
    /// <summary>What the agent was last given.</summary>
    public float speed, acceleration;
    private float overrideTimer;

    /// <summary>While the enemy is active its own pace is given each frame, unless an override runs.</summary>
    private void Update()
    {
        if (overrideTimer > 0f) overrideTimer -= Time.deltaTime;
        else UpdateAgent(defaultSpeed, defaultAcceleration);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAgent(float speed, float acceleration)
    {
        this.speed = speed;
        this.acceleration = acceleration;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverrideAgent(float speed, float acceleration, float time)
    {
        this.speed = speed;
        this.acceleration = acceleration;
        overrideTimer = time;
    }
}

/// <summary>A Soul Orb: a valuable dropped by a dead enemy, valued by the enemy's size.</summary>
public class EnemyValuable : ValuableObject
{
    public string droppedBy;
    private static readonly Dictionary<OrbSize, GameObject> prefabs = new Dictionary<OrbSize, GameObject>();
    private static readonly (float Min, float Max)[] Values = { (1000, 1500), (2000, 3000), (4000, 5000) };

    public static GameObject Prefab(OrbSize size)
    {
        if (!prefabs.TryGetValue(size, out var prefab))
            prefabs[size] = prefab = ValuableDirector.MakePrefab<EnemyValuable>("Soul Orb " + size, Values[(int)size].Min, Values[(int)size].Max, 1f, 40f, 80f, false);
        return prefab;
    }
}

public static class EnemyCommands
{
    private static EnemyParent Pick(string index)
    {
        var all = EnemyDirector.instance.enemiesSpawned;
        int i = int.Parse(index);
        if (i < 0 || i >= all.Count || all[i] == null) throw new ArgumentException("No enemy #" + index + " (see enemies)");
        return all[i];
    }

    private static string State(EnemyParent p) => p.Spawned ? "active" : p.Enemy.Health.healthCurrent <= 0 ? "dead" : "dormant";

    [Command("enemies", "enemies — lists the level's enemies: #, name, state, health, speed, respawn timer, orb drops")]
    private static void List(string[] args)
    {
        var all = EnemyDirector.instance.enemiesSpawned;
        for (int i = 0; i < all.Count; i++)
        {
            var p = all[i];
            if (p == null) continue;
            var health = p.Enemy.Health;
            Console.WriteLine("#" + i + " " + p.enemyName + "  " + State(p) + "  health " + health.healthCurrent + "/" + health.health + "  speed " + p.Enemy.NavMeshAgent.speed.ToString("0.##")
                + "  damage " + p.Enemy.attackDamage + "  timer " + (p.Spawned ? "-" : p.DespawnedTimer.ToString("0.0") + " s") + "  drops " + health.spawnValuableCurrent + "/" + health.spawnValuableMax + (health.spawnValuable ? "" : " (off)"));
        }
        if (all.TrueForAll(p => p == null)) Console.WriteLine("No enemies.");
    }

    [Command("spawnenemy", "spawnenemy <enemy#> — spawns a dormant enemy now (through Spawn, so rules may deny it)")]
    private static void SpawnEnemy(string[] args)
    {
        var p = Pick(args[0]);
        if (p.Spawned) { Console.WriteLine(p.enemyName + " is already active."); return; }
        p.Spawn();
        Console.WriteLine(p.enemyName + (p.Spawned ? " spawned." : " stays dormant (spawn denied)."));
    }

    [Command("hurtenemy", "hurtenemy <enemy#> <damage> — hurts an active enemy")]
    private static void HurtEnemy(string[] args)
    {
        var p = Pick(args[0]);
        if (!p.Spawned) { Console.WriteLine(p.enemyName + " is not active."); return; }
        p.Enemy.Health.Hurt(int.Parse(args[1], CultureInfo.InvariantCulture), Vector3.zero);
        Console.WriteLine(p.enemyName + " health " + p.Enemy.Health.healthCurrent + "/" + p.Enemy.Health.health + (p.Spawned ? "" : ", dead"));
    }

    [Command("killenemy", "killenemy <enemy#> — deals an active enemy its remaining health")]
    private static void KillEnemy(string[] args)
    {
        var p = Pick(args[0]);
        if (!p.Spawned) { Console.WriteLine(p.enemyName + " is not active."); return; }
        p.Enemy.Health.Hurt(p.Enemy.Health.healthCurrent, Vector3.zero);
        Console.WriteLine(p.enemyName + (p.Spawned ? " survived." : " died; drops " + p.Enemy.Health.spawnValuableCurrent + "/" + p.Enemy.Health.spawnValuableMax));
    }
}
