// Stand-in for the game's run flow: RunManager, LevelGenerator, RoundDirector, ExtractionPoint, the truck screen, run stats (StatsManager, PunManager, CurrencyUI) and SemiFunc.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, Lobby, LobbyMenu }
    public enum RunState { LobbyMenu, Lobby, Level }
    public static RunManager instance;
    public int levelsCompleted;
    public bool restarting;
    public RunState state;
    public int levelSeed, nextSeed;

    private void Awake() { instance = this; }

    /// <summary>Counts a completed level, then loads the next level, or a lobby for a failed level or a lobby type.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool completedLevel, bool levelFailed, ChangeLevelType changeLevelType)
    {
        if (restarting) return;
        if (completedLevel && !levelFailed && changeLevelType == ChangeLevelType.Normal) levelsCompleted++;
        if (levelFailed) Console.WriteLine("Game: level failed");
        Travel(changeLevelType == ChangeLevelType.LobbyMenu ? RunState.LobbyMenu : changeLevelType == ChangeLevelType.Lobby || levelFailed ? RunState.Lobby : RunState.Level, nextSeed);
    }

    /// <summary>Loads the target from a coroutine, a frame later, so no behaviour of the old scene runs after it is gone.</summary>
    public void Travel(RunState target, int seed)
    {
        restarting = true;
        StartCoroutine(Load(target, seed));
    }

    private IEnumerator Load(RunState target, int seed)
    {
        yield return null;
        Enter(target, seed);
    }

    /// <summary>Loads a lobby (the run starts over) or a level, whose LevelGenerator starts on the next frame.</summary>
    public void Enter(RunState target, int seed)
    {
        if (target != RunState.Level) { levelsCompleted = 0; StatsManager.instance.ResetRun(); }
        state = target;
        levelSeed = seed;
        nextSeed = target == RunState.Level ? seed + 1 : seed;
        RoundDirector.instance.Clear();
        SceneManager.LoadScene(target == RunState.Level ? "Level " + (levelsCompleted + 1) : target.ToString());
        if (target == RunState.Level) new GameObject("Level Generator").AddComponent<LevelGenerator>();
        else Console.WriteLine("Game: " + (target == RunState.Lobby ? "lobby" : "lobby menu") + "; the run starts over");
        restarting = false;
        PunManager.instance.SendRunState();
    }

    /// <summary>Runs frames until the scene being loaded is ready.</summary>
    public static void AwaitLevel()
    {
        for (int i = 0; i < 200 && (instance.restarting || instance.state == RunState.Level && !(LevelGenerator.Instance && LevelGenerator.Instance.Generated)); i++) Program.Frames(1);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public static readonly Vector3 TruckPosition = new Vector3(0, 0, -10);
    public bool Generated;

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { StartCoroutine(Generate()); }

    private IEnumerator Generate()
    {
        Random.InitState(RunManager.instance.levelSeed);
        yield return null;
        EnemyDirector.instance.AmountSetup();
        EnemyDirector.instance.SpawnPlan();
        yield return null;
        ValuableDirector.instance.SetupLevel();
        yield return null;
        RoundDirector.instance.Setup(2);
        var truck = new GameObject("Truck");
        truck.transform.position = TruckPosition;
        new GameObject("Truck Screen").AddComponent<TruckScreenText>().transform.SetParent(truck.transform);
        GameDirector.instance.SpawnPlayers();
        Generated = true;
        Console.WriteLine("Game: level " + (RunManager.instance.levelsCompleted + 1) + " generated (seed " + RunManager.instance.levelSeed + "): " + EnemyDirector.instance.enemiesSpawned.Count + " enemies, "
            + Object.FindObjectsOfType<ValuableObject>().Length + " valuables, " + RoundDirector.instance.extractionPoints + " extraction points, " + GameDirector.instance.PlayerList.Count + " players");
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int extractionPoints, extractionPointsCompleted;
    public bool allExtractionPointsCompleted;

    private void Awake() { instance = this; }

    public void Clear() { extractionPoints = extractionPointsCompleted = 0; allExtractionPointsCompleted = false; }

    public void Setup(int count)
    {
        extractionPoints = count;
        for (int i = 1; i <= count; i++)
        {
            var point = new GameObject("Extraction Point " + i).AddComponent<ExtractionPoint>();
            point.number = i;
            point.transform.position = new Vector3(20 * i - 30, 0, 30);
        }
    }

    public void PointCompleted() { allExtractionPointsCompleted = ++extractionPointsCompleted >= extractionPoints; }

    public static ExtractionPoint[] Points() => Object.FindObjectsOfType<ExtractionPoint>().OrderBy(p => p.number).ToArray();
}

public class ExtractionPoint : MonoBehaviour
{
    public int number;
    public bool stateStart, isShop, completed;
    /// <summary>A tax (thousands) the payout loses from currency; the haul still counts all that was extracted.</summary>
    public int taxK;
    public List<ValuableObject> contents = new List<ValuableObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateComplete() { Credit("completed"); }

    /// <summary>The round's last point pays out through this state, with the same credit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateTaxReturn() { Credit("paid out (tax return)"); }

    /// <summary>What is in the point goes to run currency (less any tax) and haul, in thousands of dollars.</summary>
    private void Credit(string how)
    {
        if (!stateStart || completed) return;
        double dollars = contents.Where(v => v).Sum(v => (double)v.dollarValueCurrent);
        int thousands = (int)Math.Round(dollars / 1000);
        SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + thousands - taxK);
        SemiFunc.StatSetRunTotalHaul(SemiFunc.StatGetRunTotalHaul() + thousands);
        stateStart = false;
        completed = true;
        RoundDirector.instance.PointCompleted();
        Console.WriteLine("Game: extraction point " + number + " " + how + ": " + contents.Count + " item(s) worth $" + dollars.ToString("0") + " -> +$" + thousands + "k" + (taxK != 0 ? ", tax $" + taxK + "k taken from currency" : ""));
        CurrencyUI.instance.FetchCurrency();
    }
}

public class TruckScreenText : MonoBehaviour
{
    /// <summary>The truck leaves for the next level once every extraction point is done.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GotoNextLevel()
    {
        var round = RoundDirector.instance;
        if (!round.allExtractionPointsCompleted) { Console.WriteLine("Truck screen: complete every extraction point first (" + round.extractionPointsCompleted + "/" + round.extractionPoints + ")"); return; }
        Console.WriteLine("Truck screen: departing");
        RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> runStats = new Dictionary<string, int>();

    private void Awake() { instance = this; ResetRun(); }

    public void ResetRun() { runStats["currency"] = runStats["totalHaul"] = 0; }
}

/// <summary>Sets run stats; in a room the host sends the stats (event 2) and the run state (event 1) to the others.</summary>
public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    private const byte StateEvent = 1, StatEvent = 2;

    private void Awake()
    {
        instance = this;
        PhotonNetwork.NetworkingClient.EventReceived += Receive;
        PhotonNetwork.RoomChanged += () => { SendRunState(); foreach (var stat in StatsManager.instance.runStats) Send(StatEvent, stat.Key, stat.Value); };
    }

    public void SetRunStat(string key, int value)
    {
        StatsManager.instance.runStats[key] = value;
        Send(StatEvent, key, value);
    }

    public void SendRunState() { Send(StateEvent, (int)RunManager.instance.state, RunManager.instance.levelSeed, RunManager.instance.levelsCompleted); }

    private static void Send(byte code, params object[] content)
    {
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) PhotonNetwork.RaiseEvent(code, content, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    private void Receive(EventData data)
    {
        if (PhotonNetwork.IsMasterClient || data.Sender != PhotonNetwork.CurrentRoom.MasterClientId || !(data.CustomData is object[] content)) return;
        if (data.Code == StatEvent) StatsManager.instance.runStats[(string)content[0]] = (int)content[1];
        var run = RunManager.instance;
        if (data.Code != StateEvent || (int)content[0] == (int)run.state && (int)content[1] == run.levelSeed && (int)content[2] == run.levelsCompleted) return;
        run.levelsCompleted = (int)content[2];
        run.Travel((RunManager.RunState)(int)content[0], (int)content[1]);
    }
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    /// <summary>
    /// This stub returns PhotonNetwork.IsMasterClient alone, with no separate singleplayer case,
    /// whereas the game also returns true when it is not in multiplayer.
    /// </summary>
    public static bool IsMasterClientOrSingleplayer() => PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => RunManager.instance.state == RunManager.RunState.Level;
    public static bool RunIsLobby() => RunManager.instance.state == RunManager.RunState.Lobby;
    public static bool RunIsLobbyMenu() => RunManager.instance.state == RunManager.RunState.LobbyMenu;
    public static int StatGetRunCurrency() => StatsManager.instance.runStats["currency"];
    public static void StatSetRunCurrency(int value) => PunManager.instance.SetRunStat("currency", value);
    public static int StatGetRunTotalHaul() => StatsManager.instance.runStats["totalHaul"];
    public static void StatSetRunTotalHaul(int value) => PunManager.instance.SetRunStat("totalHaul", value);

    public static Enemy EnemyGetFromIndex(int index)
    {
        var spawned = EnemyDirector.instance.enemiesSpawned;
        return index >= 0 && index < spawned.Count && spawned[index] ? spawned[index].Enemy : null;
    }

    /// <summary>The game's UI confirm: a left click or the confirm key this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InputUIClick() => InputManager.instance.IsUIClickFromMouseThisFrame() || InputManager.instance.IsUIClickFromKeyboardThisFrame();
}

public class CurrencyUI : MonoBehaviour
{
    public static CurrencyUI instance;

    private void Awake() { instance = this; }

    public void FetchCurrency() { Console.WriteLine("Game UI: balance $" + SemiFunc.StatGetRunCurrency() + "k"); }
}

public static class RunCommands
{
    private static void RequireLevel()
    {
        if (!SemiFunc.RunIsLevel() || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated) throw new InvalidOperationException("Start a level first (level [seed])");
    }

    /// <summary>A valuable or orb by its number in the valuables/orbs lists, or by its instance ID.</summary>
    private static ValuableObject Valuable(string key)
    {
        var all = ValuableObject.Listed();
        int n = int.Parse(key);
        return n >= 0 && n < all.Count ? all[n] : all.FirstOrDefault(v => v.GetInstanceID() == n) ?? throw new ArgumentException("No valuable or orb " + key + " (see valuables, orbs)");
    }

    [Command("lobby", "lobby — ends the run and returns to the lobby")]
    private static void Lobby(string[] args)
    {
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Lobby);
        RunManager.AwaitLevel();
        Program.Frames(1);
    }

    [Command("level", "level [seed] — starts a level (seed: the last one + 1) and waits until it is generated")]
    private static void Level(string[] args)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) throw new InvalidOperationException("Only the host starts levels");
        RunManager.instance.Enter(RunManager.RunState.Level, args.Length > 0 ? int.Parse(args[0]) : RunManager.instance.nextSeed);
        RunManager.AwaitLevel();
    }

    [Command("map", "map — the whole map: enemies, valuables, orbs, extraction points, heads in the truck, players, stats")]
    private static void Map(string[] args)
    {
        if (SemiFunc.RunIsLevel())
        {
            Console.WriteLine("Level " + (RunManager.instance.levelsCompleted + 1) + " (seed " + RunManager.instance.levelSeed + ")");
            foreach (string listing in new[] { "enemies", "valuables", "orbs" }) Program.Run(listing, args);
            Console.WriteLine("Extraction points: " + string.Join(", ", RoundDirector.Points().Select(p => "#" + p.number + (p.completed ? " done" : " open"))) + "; heads in the truck: "
                + string.Join(", ", Object.FindObjectsOfType<PlayerDeathHead>().Where(h => h.inTruck).Select(h => h.playerAvatar.playerName).DefaultIfEmpty("none")));
        }
        else Console.WriteLine(SemiFunc.RunIsLobby() ? "Lobby" : "Lobby menu");
        PlayerCommands.PrintPlayers();
        Stats(args);
    }

    [Command("stats", "stats — run currency and total haul (thousands)")]
    private static void Stats(string[] args)
    {
        Console.WriteLine("Currency $" + SemiFunc.StatGetRunCurrency() + "k, haul $" + SemiFunc.StatGetRunTotalHaul() + "k, levels completed " + RunManager.instance.levelsCompleted);
    }

    [Command("setcurrency", "setcurrency <k> — sets run currency (thousands), not haul")]
    private static void SetCurrency(string[] args)
    {
        SemiFunc.StatSetRunCurrency(int.Parse(args[0]));
        CurrencyUI.instance.FetchCurrency();
        Program.Frames(1);
    }

    [Command("extract", "extract [valuable#...|all] [tax <k>] — puts valuables/orbs (# of valuables/orbs, or instance id) into the next open extraction point and completes it; a tax is taken from currency only")]
    private static void Extract(string[] args)
    {
        RequireLevel();
        var point = RoundDirector.Points().FirstOrDefault(p => !p.completed) ?? throw new InvalidOperationException("Every extraction point is completed");
        int tax = Array.IndexOf(args, "tax");
        if (tax >= 0) { point.taxK = int.Parse(args[tax + 1]); args = args.Take(tax).ToArray(); }
        var loot = args.Length == 1 && args[0] == "all" ? ValuableObject.Listed().Where(v => !v.committedToExtraction).ToList() : args.Select(Valuable).Distinct().ToList();
        foreach (var valuable in loot) valuable.committedToExtraction = true;
        point.contents = loot;
        point.stateStart = true;
        if (point.number == RoundDirector.instance.extractionPoints) point.StateTaxReturn();
        else point.StateComplete();
        // Extracted loot goes the way the game removes it: a forced DestroyObject while committed to extraction.
        foreach (var valuable in loot.Where(v => v)) valuable.impactDetector.DestroyObject(false, true);
        Program.Frames(1);
    }

    [Command("truck", "truck <orb|head> <orb#|player> — moves a Soul Orb (# of orbs, or instance id) or a player's head into the truck")]
    private static void Truck(string[] args)
    {
        RequireLevel();
        Component moved = args[0] == "orb" ? Valuable(args[1]) as EnemyValuable ?? throw new ArgumentException(args[1] + " is not a Soul Orb")
            : args[0] == "head" ? PlayerCommands.Find(args[1]).playerDeathHead : throw new ArgumentException("truck orb <orb#> or truck head <player>");
        if (!moved.gameObject.activeInHierarchy) throw new InvalidOperationException(args[1] + " has no head in the level");
        moved.transform.position = LevelGenerator.TruckPosition;
        moved.GetComponent<RoomVolumeCheck>().inTruck = true;
        if (moved is PlayerDeathHead head) head.inTruck = true;
        Console.WriteLine("Game: " + (moved is PlayerDeathHead h ? "head of " + h.playerAvatar.playerName : "orb " + moved.GetInstanceID()) + " is in the truck");
        Program.Frames(1);
    }

    [Command("depart", "depart — the truck screen's GotoNextLevel: on to the next level once every extraction point is done")]
    private static void Depart(string[] args)
    {
        RequireLevel();
        int level = RunManager.instance.levelsCompleted;
        Object.FindObjectOfType<TruckScreenText>().GotoNextLevel();
        Program.Frames(1);
        RunManager.AwaitLevel();
        if (RunManager.instance.levelsCompleted == level) Console.WriteLine("Game: the truck did not leave (still on level " + (level + 1) + ")");
    }

    [Command("host", "host <port> — hosts a Photon room on 127.0.0.1:port")]
    private static void Host(string[] args) { PhotonNetwork.HostRoom(int.Parse(args[0])); Console.WriteLine("Game: hosting on port " + args[0]); Program.Frames(2); }

    [Command("join", "join <port> — joins the room on 127.0.0.1:port; the host's next frames bring its level")]
    private static void Join(string[] args) { PhotonNetwork.JoinRoom(int.Parse(args[0])); Console.WriteLine("Game: joined as actor " + PhotonNetwork.LocalPlayer.ActorNumber); Program.Frames(2); }

    [Command("leave", "leave — leaves the Photon room")]
    private static void Leave(string[] args) { PhotonNetwork.LeaveRoom(); Console.WriteLine("Game: left the room"); Program.Frames(1); }
}
