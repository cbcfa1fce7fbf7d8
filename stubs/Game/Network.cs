// Stand-in for the game's networked state in a Photon room: the master's level state by view ID, each player's own avatar, damage sent to an avatar's owner, and the sync command.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The master sends the level's state (enemies, valuables and orbs by view ID, avatars with their heads, extraction
/// points) and every player the avatars it owns, in the frame after a change and every 2 s. A receiver keeps the
/// latest of each and applies it in its next Update once it is on the same level (same seed and levels completed).
/// </summary>
[DefaultExecutionOrder(-50)]
public class NetworkSync : MonoBehaviour
{
    private const byte LevelEvent = 3, AvatarEvent = 4, HurtEvent = 5;
    private const float Period = 2f;
    private float sendAt;
    private string levelKey, avatarsKey;
    private readonly Dictionary<(byte Code, int Sender), object[]> received = new Dictionary<(byte, int), object[]>();

    private class LevelState
    {
        public List<EnemyState> Enemies = new List<EnemyState>();
        public List<ItemState> Items = new List<ItemState>();
        public List<AvatarState> Avatars = new List<AvatarState>();
        public List<bool> Points = new List<bool>();
    }

    /// <summary>View 0 marks an empty place of the enemy list, which keeps the enemy indexes alike.</summary>
    private class EnemyState { public int View; public string Name; public bool Spawned; public int Health, HealthCurrent, Drops; public float Timer; }
    private class ItemState { public int View; public string Name, DroppedBy; public bool Orb, InTruck; public float Value, Original, X, Y, Z; }
    private class AvatarState { public int View; public string Name; public int Health, MaxHealth; public bool Disabled, Head, HeadInTruck; public float X, Y, Z; }

    private void Awake()
    {
        PhotonNetwork.NetworkingClient.EventReceived += Receive;
        PhotonNetwork.RoomChanged += () => { MatchAvatars(); levelKey = avatarsKey = null; };
    }

    private static bool LevelReady() => SemiFunc.RunIsLevel() && !RunManager.instance.restarting && LevelGenerator.Instance && LevelGenerator.Instance.Generated;

    private void Update()
    {
        if (!PhotonNetwork.InRoom) { received.Clear(); return; }
        if (!LevelReady()) return;
        foreach (var message in received.ToList())
        {
            received.Remove(message.Key);
            var content = message.Value;
            if ((int)content[0] != RunManager.instance.levelSeed || (int)content[1] != RunManager.instance.levelsCompleted) continue;
            if (message.Key.Code == LevelEvent) { if (message.Key.Sender == PhotonNetwork.CurrentRoom.MasterClientId) ApplyLevel(JsonConvert.DeserializeObject<LevelState>((string)content[2])); }
            else ApplyAvatars(message.Key.Sender, JsonConvert.DeserializeObject<List<AvatarState>>((string)content[2]), false);
        }
        var run = RunManager.instance;
        string level = run.levelSeed + "/" + run.levelsCompleted + "/";
        bool due = Time.time >= sendAt;
        if (due) sendAt = Time.time + Period;
        if (PhotonNetwork.IsMasterClient)
        {
            LevelState state = ObserveLevel();
            string json = JsonConvert.SerializeObject(state);
            // Respawn timers run down every frame: they go out with the rest, but alone they are no change.
            state.Enemies.ForEach(e => e.Timer = 0);
            string key = level + JsonConvert.SerializeObject(state);
            if (due || key != levelKey) { Send(LevelEvent, json); levelKey = key; }
        }
        string avatars = JsonConvert.SerializeObject(GameDirector.instance.PlayerList.Where(p => p && p.photonView.IsMine).Select(Observe).ToList());
        if (due || level + avatars != avatarsKey) { Send(AvatarEvent, avatars); avatarsKey = level + avatars; }
    }

    /// <summary>Sends the state's JSON to the others with the level it is for: the seed and the levels completed.</summary>
    private static void Send(byte code, string json)
    {
        var run = RunManager.instance;
        PhotonNetwork.RaiseEvent(code, new object[] { run.levelSeed, run.levelsCompleted, json }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    /// <summary>Keeps the latest level and avatar state of each sender; damage for an avatar of this process is taken at once.</summary>
    private void Receive(EventData data)
    {
        if (!(data.CustomData is object[] content)) return;
        if (data.Code == LevelEvent || data.Code == AvatarEvent) received[(data.Code, data.Sender)] = content;
        if (data.Code != HurtEvent || !LevelReady()) return;
        var avatar = GameDirector.instance.PlayerList.FirstOrDefault(p => p && p.photonView.ViewID == (int)content[0] && p.playerName == (string)content[1] && p.photonView.IsMine);
        if (avatar) avatar.playerHealth.HurtOtherRPC((int)content[2], avatar.transform.position, (bool)content[3], (int)content[4], (bool)content[5], PhotonNetwork.CurrentRoom.Players.GetValueOrDefault(data.Sender));
    }

    /// <summary>Game side, for PlayerHealth.HurtOther: in a room, damage to an avatar another player owns goes to that player. False when the avatar is this process's own.</summary>
    public static bool HurtOwner(PlayerAvatar avatar, int damage, bool savingGrace, int enemyIndex, bool overrideGodMode)
    {
        Player owner = PhotonNetwork.InRoom ? avatar.photonView.Owner : null;
        if (owner == null || owner.IsLocal) return false;
        PhotonNetwork.RaiseEvent(HurtEvent, new object[] { avatar.photonView.ViewID, avatar.playerName, damage, savingGrace, enemyIndex, overrideGodMode }, new RaiseEventOptions { TargetActors = new[] { owner.ActorNumber } }, SendOptions.SendReliable);
        return true;
    }

    private static LevelState ObserveLevel()
    {
        var state = new LevelState();
        foreach (var p in EnemyDirector.instance.enemiesSpawned)
        {
            var health = p ? p.Enemy.Health : null;
            state.Enemies.Add(p && p.photonView.ViewID > 0 ? new EnemyState { View = p.photonView.ViewID, Name = p.enemyName, Spawned = p.Spawned, Health = health.health, HealthCurrent = health.healthCurrent, Drops = health.spawnValuableCurrent, Timer = p.DespawnedTimer } : new EnemyState());
        }
        foreach (var v in ValuableObject.Listed().Where(v => v.photonView.ViewID > 0))
        {
            var at = v.transform.position;
            state.Items.Add(new ItemState { View = v.photonView.ViewID, Name = PrefabName(v), Orb = v is EnemyValuable, InTruck = v.roomVolumeCheck.inTruck, DroppedBy = (v as EnemyValuable)?.droppedBy, Value = v.dollarValueCurrent, Original = v.dollarValueOriginal, X = at.x, Y = at.y, Z = at.z });
        }
        state.Avatars = GameDirector.instance.PlayerList.Where(p => p).Select(Observe).ToList();
        state.Points = RoundDirector.Points().Select(p => p.completed).ToList();
        return state;
    }

    private static string PrefabName(Component c) => c.gameObject.name.Replace("(Clone)", "");

    private static AvatarState Observe(PlayerAvatar p)
    {
        var head = p.playerDeathHead;
        var at = head.transform.position;
        return new AvatarState { View = p.photonView.ViewID, Name = p.playerName, Health = p.playerHealth.health, MaxHealth = p.playerHealth.maxHealth, Disabled = p.isDisabled, Head = head.gameObject.activeSelf, HeadInTruck = head.inTruck, X = at.x, Y = at.y, Z = at.z };
    }

    /// <summary>Makes this copy of the level match the master's: the same objects under the same view IDs, with the master's values.</summary>
    private static void ApplyLevel(LevelState state)
    {
        var director = EnemyDirector.instance;
        var enemies = director.enemiesSpawned.Where(p => p && p.photonView.ViewID > 0).GroupBy(p => p.photonView.ViewID).ToDictionary(g => g.Key, g => g.First());
        var order = new List<EnemyParent>();
        foreach (var e in state.Enemies)
        {
            if (e.View == 0) { order.Add(null); continue; }
            if (!enemies.Remove(e.View, out var p) || p.enemyName != e.Name)
            {
                if (p) Object.Destroy(p.gameObject);
                var prefab = director.Tiers().SelectMany(t => t).SelectMany(s => s.spawnObjects).FirstOrDefault(o => o.GetComponent<EnemyParent>().enemyName == e.Name);
                if (prefab == null) { order.Add(null); continue; }
                p = Object.Instantiate(prefab, new Vector3(20f + 4f * order.Count, 0f, 30f), Quaternion.identity).GetComponent<EnemyParent>();
                p.photonView.ViewID = e.View;
            }
            var health = p.Enemy.Health;
            if (e.Spawned && !p.Spawned) p.SpawnRPC(p.transform.position);
            if (!e.Spawned && p.Spawned) { p.Spawned = false; p.Enemy.gameObject.SetActive(false); }
            health.health = e.Health;
            health.healthCurrent = e.HealthCurrent;
            health.spawnValuableCurrent = e.Drops;
            p.DespawnedTimer = e.Timer;
            order.Add(p);
        }
        foreach (var extra in enemies.Values) Object.Destroy(extra.gameObject);
        director.enemiesSpawned.Clear();
        director.enemiesSpawned.AddRange(order);

        var items = ValuableObject.Listed().Where(v => v.photonView.ViewID > 0).GroupBy(v => v.photonView.ViewID).ToDictionary(g => g.Key, g => g.First());
        foreach (var i in state.Items)
        {
            if (!items.Remove(i.View, out var v) || PrefabName(v) != i.Name)
            {
                if (v) Object.Destroy(v.gameObject);
                var prefab = i.Orb ? Enum.TryParse(i.Name.Replace("Soul Orb ", ""), out OrbSize size) ? EnemyValuable.Prefab(size) : null
                    : ValuableDirector.instance.Lists().SelectMany(l => l).FirstOrDefault(r => r.PrefabName == i.Name)?.Prefab;
                if (prefab == null) continue;
                v = Object.Instantiate(prefab, new Vector3(i.X, i.Y, i.Z), Quaternion.identity).GetComponent<ValuableObject>();
                v.photonView.ViewID = i.View;
                v.dollarValueSet = true;
                if (v is EnemyValuable orb) orb.droppedBy = i.DroppedBy;
            }
            v.dollarValueCurrent = i.Value;
            v.dollarValueOriginal = i.Original;
            v.transform.position = new Vector3(i.X, i.Y, i.Z);
            v.roomVolumeCheck.inTruck = i.InTruck;
        }
        foreach (var gone in items.Values) Object.Destroy(gone.gameObject);

        foreach (var a in state.Avatars.Where(a => a.View == 0 && !GameDirector.instance.PlayerList.Any(p => p && p.photonView.ViewID == 0 && p.playerName == a.Name)))
            GameDirector.instance.Spawn(a.Name, false, 0);
        ApplyAvatars(PhotonNetwork.CurrentRoom.MasterClientId, state.Avatars, true);

        var points = RoundDirector.Points();
        for (int n = 0; n < points.Length && n < state.Points.Count; n++) points[n].completed = state.Points[n];
        var round = RoundDirector.instance;
        round.extractionPointsCompleted = points.Count(p => p.completed);
        round.allExtractionPointsCompleted = round.extractionPoints > 0 && round.extractionPointsCompleted >= round.extractionPoints;
    }

    /// <summary>
    /// Health and death of the avatars the sender owns (an avatar does not come back to life through the room);
    /// with heads, the master's heads that have dropped, where they lie and whether they are in the truck.
    /// </summary>
    private static void ApplyAvatars(int sender, List<AvatarState> avatars, bool heads)
    {
        foreach (var a in avatars)
        {
            var p = GameDirector.instance.PlayerList.FirstOrDefault(x => x && x.photonView.ViewID == a.View && x.playerName == a.Name);
            if (!p) continue;
            if (p.photonView.Owner?.ActorNumber == sender && !p.photonView.IsMine && !p.isDisabled)
            {
                p.playerHealth.maxHealth = a.MaxHealth;
                p.playerHealth.health = a.Health;
                if (a.Disabled) p.PlayerDeath();
            }
            if (!heads || !a.Head) continue;
            var head = p.playerDeathHead;
            head.gameObject.SetActive(true);
            head.triggered = true;
            head.transform.position = new Vector3(a.X, a.Y, a.Z);
            head.inTruck = head.roomVolumeCheck.inTruck = a.HeadInTruck;
        }
    }

    /// <summary>
    /// On a room change during a level: this process's avatar takes its actor's view ID, a player of the room
    /// without an avatar gets one, and the avatar of a player who left is removed with its head.
    /// </summary>
    private static void MatchAvatars()
    {
        if (!PhotonNetwork.InRoom || !LevelReady()) return;
        var list = GameDirector.instance.PlayerList;
        foreach (var p in list.Where(p => p && p.isLocal)) p.photonView.ViewID = PhotonNetwork.LocalPlayer.ActorNumber * 1000 + 1;
        foreach (var p in list.Where(p => p && p.photonView.ViewID >= 1000 && !PhotonNetwork.CurrentRoom.Players.ContainsKey(p.photonView.ViewID / 1000)).ToList())
        {
            list.Remove(p);
            Object.Destroy(p.playerDeathHead.gameObject);
            Object.Destroy(p.gameObject);
        }
        foreach (Player player in PhotonNetwork.PlayerList.Where(r => !list.Any(p => p && p.photonView.ViewID == r.ActorNumber * 1000 + 1)))
            GameDirector.instance.Spawn(player.NickName, player.IsLocal, player.ActorNumber * 1000 + 1);
    }

    [Command("sync", "sync — waits (up to 5 s) for what the others in the room sent so far, then runs frames to take it in (and to load the host's level)")]
    private static void Sync(string[] args)
    {
        if (!PhotonNetwork.InRoom) throw new InvalidOperationException("Not in a room (host <port> or join <port>)");
        if (!PhotonNetwork.Sync()) Console.WriteLine("Game: no answer from the room");
        Program.Frames(1);
        RunManager.AwaitLevel();
        Program.Frames(1);
    }
}
