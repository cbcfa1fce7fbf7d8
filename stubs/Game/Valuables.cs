// Stand-in for the game's valuables: ValuableDirector (level loot), PrefabRef, ValuableVolume (a slot), ValuableObject, PhysGrabObject, PhysGrabObjectImpactDetector, RoomVolumeCheck, and the valuable commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>A reference to a valuable prefab, as the director's volume lists hold them.</summary>
public class PrefabRef
{
    public GameObject Prefab;
    public string PrefabName;
}

public class ValuableDirector : MonoBehaviour
{
    public enum Volume { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }

    public static ValuableDirector instance;
    public List<PrefabRef> tinyValuables = new List<PrefabRef>(), smallValuables = new List<PrefabRef>(), mediumValuables = new List<PrefabRef>(),
        bigValuables = new List<PrefabRef>(), wideValuables = new List<PrefabRef>(), tallValuables = new List<PrefabRef>(), veryTallValuables = new List<PrefabRef>();
    /// <summary>The level's valuable slots, and how many of them got a valuable so far.</summary>
    public int totalMaxAmount;
    public int valuableTargetAmount;

    /// <summary>How often a slot of each volume (in Volume order) comes up in a level.</summary>
    private static readonly int[] SlotWeights = { 4, 4, 3, 2, 1, 1, 1 };
    private static readonly (string Name, Volume Volume, float ValueMin, float ValueMax, float Mass, float Durability, float Fragility, bool Indestructible)[] Catalogue =
    {
        ("Pocket Watch", Volume.Tiny, 150, 400, 0.2f, 30, 90, false),
        ("Silver Ring", Volume.Tiny, 200, 500, 0.1f, 80, 20, false),
        ("Porcelain Cup", Volume.Small, 300, 800, 0.5f, 20, 100, false),
        ("Brass Lamp", Volume.Small, 400, 900, 1.5f, 60, 40, false),
        ("Crystal Vase", Volume.Medium, 1000, 2500, 2f, 25, 100, false),
        ("Mantel Clock", Volume.Medium, 1500, 3000, 4f, 50, 60, false),
        ("Bronze Statue", Volume.Big, 3000, 6000, 12f, 90, 30, false),
        ("Iron Safe", Volume.Big, 4000, 8000, 20f, 100, 10, true),
        ("Oil Painting", Volume.Wide, 2000, 5000, 3f, 30, 70, false),
        ("Floor Lamp", Volume.Tall, 1500, 3500, 5f, 45, 60, false),
        ("Grandfather Clock", Volume.VeryTall, 5000, 10000, 15f, 60, 80, false),
    };

    internal List<PrefabRef>[] Lists() => new[] { tinyValuables, smallValuables, mediumValuables, bigValuables, wideValuables, tallValuables, veryTallValuables };

    private void Awake()
    {
        instance = this;
        foreach (var kind in Catalogue)
            Lists()[(int)kind.Volume].Add(new PrefabRef { PrefabName = kind.Name, Prefab = MakePrefab<ValuableObject>(kind.Name, kind.ValueMin, kind.ValueMax, kind.Mass, kind.Durability, kind.Fragility, kind.Indestructible) });
    }

    /// <summary>A valuable prefab: the valuable, its body and grab object, its impact detector, its room check and its view.</summary>
    public static GameObject MakePrefab<T>(string name, float valueMin, float valueMax, float mass, float durability, float fragility, bool indestructible) where T : ValuableObject
    {
        var prefab = EngineLoop.Asset(name);
        var valuable = prefab.AddComponent<T>();
        valuable.valueMin = valueMin;
        valuable.valueMax = valueMax;
        prefab.AddComponent<Rigidbody>().mass = mass;
        prefab.AddComponent<PhysGrabObject>().massOriginal = mass;
        var impact = prefab.AddComponent<PhysGrabObjectImpactDetector>();
        impact.durability = durability;
        impact.fragility = fragility;
        impact.isIndestructible = indestructible;
        prefab.AddComponent<RoomVolumeCheck>();
        prefab.AddComponent<PhotonView>();
        return prefab;
    }

    /// <summary>Fills the level's slots, more of them on later levels; each slot draws a volume, then a valuable of that volume.</summary>
    public void SetupLevel()
    {
        int completed = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
        totalMaxAmount = 10 + Math.Min(completed, 5);
        valuableTargetAmount = 0;
        var lists = Lists();
        for (int slot = 0; slot < totalMaxAmount; slot++)
        {
            int pick = Random.Range(0, SlotWeights.Sum()), volume = 0;
            while (pick >= SlotWeights[volume]) pick -= SlotWeights[volume++];
            if (lists[volume].Count == 0) continue;
            var place = new GameObject("Valuable Volume " + slot).AddComponent<ValuableVolume>();
            place.transform.position = new Vector3(3f * slot, 0f, 10f + volume);
            SpawnValuable(lists[volume][Random.Range(0, lists[volume].Count)], place);
        }
    }

    /// <summary>Makes the valuable in the slot's volume, numbers its view and sets its value while the slot is being filled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ValuableObject SpawnValuable(PrefabRef valuable, ValuableVolume volume)
    {
        var item = Object.Instantiate(valuable.Prefab, volume.transform.position, Quaternion.identity).GetComponent<ValuableObject>();
        item.photonView.ViewID = EnemyDirector.NextSceneViewID();
        item.DollarValueSetLogic();
        valuableTargetAmount++;
        return item;
    }
}

/// <summary>A slot of the level: the place where the director puts one valuable.</summary>
public class ValuableVolume : MonoBehaviour
{
}

public class ValuableObject : MonoBehaviour
{
    /// <summary>The prefab's value range.</summary>
    public float valueMin, valueMax;
    public float dollarValueOriginal, dollarValueCurrent;
    public bool dollarValueSet, committedToExtraction;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public PhysGrabObjectImpactDetector impactDetector;
    public PhotonView photonView;
    public RoomVolumeCheck roomVolumeCheck;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        physGrabObject = GetComponent<PhysGrabObject>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        photonView = GetComponent<PhotonView>();
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
    }

    /// <summary>A valuable made outside the director's slots gets its value on its first frame.</summary>
    private void Start() => DollarValueSetLogic();

    /// <summary>Draws the value once, in whole dollars, from the prefab's range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DollarValueSetLogic()
    {
        if (dollarValueSet) return;
        dollarValueOriginal = (float)Math.Round(Random.Range(valueMin, valueMax));
        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
    }

    /// <summary>Every live valuable and orb, by view ID, so that each process of a room numbers them alike.</summary>
    public static List<ValuableObject> Listed() => FindObjectsOfType<ValuableObject>().OrderBy(v => v.photonView != null ? v.photonView.ViewID : 0).ThenBy(v => v.GetInstanceID()).ToList();
}

public class PhysGrabObject : MonoBehaviour
{
    public float massOriginal;
    public bool dead;
}

/// <summary>Whether the object stands in the truck; set by whatever moves it.</summary>
public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public ValuableObject valuableObject;
    public PhysGrabObject physGrabObject;
    public float durability, fragility;
    public bool isIndestructible, destroyDisable;

    private void Awake()
    {
        valuableObject = GetComponent<ValuableObject>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    /// <summary>
    /// A hit at the given speed: impact = force × mass × fragility ÷ durability (durability at least 1).
    /// Below 1 nothing breaks; otherwise the object loses impact percent of its original value (at most
    /// all of it), at break level 1, 2 (from 15) or 3 (from 50). Returns the loss asked for.
    /// </summary>
    public float Impact(float force, Vector3 contactPoint)
    {
        if (isIndestructible || physGrabObject.dead) return 0f;
        float impact = force * valuableObject.rb.mass * fragility / Mathf.Max(1f, durability);
        if (impact < 1f) return 0f;
        float loss = valuableObject.dollarValueOriginal * Mathf.Min(1f, impact / 100f);
        Break(loss, contactPoint, impact >= 50f ? 3 : impact >= 15f ? 2 : 1, true);
        return loss;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float valueLost, Vector3 contactPoint, int breakLevel, bool loseValue)
    {
        if (!loseValue || physGrabObject.dead) return;
        valuableObject.dollarValueCurrent = Mathf.Max(0f, valuableObject.dollarValueCurrent - valueLost);
        if (valuableObject.dollarValueCurrent <= 0f) DestroyObject(true, false);
    }

    /// <summary>Destroys the object unless destroyDisable holds and the call is not forced.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject(bool effects, bool force)
    {
        if (destroyDisable && !force) return;
        physGrabObject.dead = true;
        if (effects) Debug.Log(name.Replace("(Clone)", "") + " breaks apart");
        Destroy(gameObject);
    }
}

public static class ValuableCommands
{
    private static ValuableObject Pick(string index)
    {
        var all = ValuableObject.Listed();
        int i = int.Parse(index);
        if (i < 0 || i >= all.Count) throw new ArgumentException("No valuable #" + index + " (see valuables / orbs)");
        return all[i];
    }

    private static string Name(ValuableObject v) => v.gameObject.name.Replace("(Clone)", "");

    [Command("valuables", "valuables — lists the valuables: #, name, value, mass, durability, fragility, unbreakable")]
    private static void List(string[] args)
    {
        var all = ValuableObject.Listed();
        for (int i = 0; i < all.Count; i++)
        {
            var v = all[i];
            if (v is EnemyValuable) continue;
            var impact = v.impactDetector;
            Console.WriteLine("#" + i + " " + Name(v) + " (id " + v.GetInstanceID() + ")  $" + v.dollarValueCurrent.ToString("0") + " / $" + v.dollarValueOriginal.ToString("0") + "  mass " + v.rb.mass.ToString("0.##")
                + "  durability " + impact.durability.ToString("0.##") + "  fragility " + impact.fragility.ToString("0.##") + (impact.isIndestructible ? "  unbreakable" : "")
                + (v.roomVolumeCheck.inTruck ? "  in truck" : "") + (v.committedToExtraction ? "  extracting" : ""));
        }
        if (all.All(v => v is EnemyValuable)) Console.WriteLine("No valuables.");
    }

    [Command("orbs", "orbs — lists the Soul Orbs: #, size, enemy, value, in truck")]
    private static void Orbs(string[] args)
    {
        var all = ValuableObject.Listed();
        for (int i = 0; i < all.Count; i++)
            if (all[i] is EnemyValuable orb)
                Console.WriteLine("#" + i + " " + Name(orb) + " (id " + orb.GetInstanceID() + ") from " + orb.droppedBy + "  $" + orb.dollarValueCurrent.ToString("0") + "  inTruck " + (orb.roomVolumeCheck.inTruck ? "yes" : "no") + (orb.committedToExtraction ? "  extracting" : ""));
        if (!all.Any(v => v is EnemyValuable)) Console.WriteLine("No Soul Orbs.");
    }

    [Command("hit", "hit <valuable#> <force> — hits a valuable or orb at that speed; the loss uses its mass, durability and fragility")]
    private static void Hit(string[] args)
    {
        var v = Pick(args[0]);
        string name = Name(v);
        float before = v.dollarValueCurrent, force = float.Parse(args[1], CultureInfo.InvariantCulture);
        if (v.impactDetector.isIndestructible) { Console.WriteLine(name + " is unbreakable: no damage."); return; }
        float loss = v.impactDetector.Impact(force, v.transform.position);
        Console.WriteLine(name + " hit at " + force.ToString("0.##") + ": breaks for $" + loss.ToString("0") + " before rules; value $" + before.ToString("0") + " -> "
            + (v != null ? "$" + v.dollarValueCurrent.ToString("0") : "destroyed"));
    }

    [Command("destroy", "destroy <valuable#> — destroys a valuable or orb (DestroyObject)")]
    private static void DestroyValuable(string[] args)
    {
        var v = Pick(args[0]);
        string name = Name(v);
        v.impactDetector.DestroyObject(true, true);
        Console.WriteLine(name + " destroyed.");
    }
}
