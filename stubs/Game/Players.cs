// Stand-in for the game's players: GameDirector's player list, PlayerAvatar, PlayerHealth and PlayerDeathHead.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    /// <summary>Offline crew members added with addplayer; each level gives them an avatar.</summary>
    public List<string> crew = new List<string>();

    private void Awake() { instance = this; }

    /// <summary>One avatar per player of the room (or the local player alone), then one per offline crew member.</summary>
    public void SpawnPlayers()
    {
        PlayerList.Clear();
        foreach (Player player in PhotonNetwork.PlayerList) Spawn(player.NickName, player.IsLocal, Math.Max(0, player.ActorNumber) * 1000 + 1);
        foreach (string name in crew) Spawn(name, false, 0);
    }

    /// <summary>A view ID of actor * 1000 + 1 makes that actor the owner; 0 makes it a scene object of the master.</summary>
    public PlayerAvatar Spawn(string name, bool local, int viewId)
    {
        var go = new GameObject("Player " + name);
        go.transform.position = LevelGenerator.TruckPosition + new Vector3(2 * PlayerList.Count + 2, 0, 0);
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = name;
        avatar.isLocal = local;
        avatar.photonView = go.AddComponent<PhotonView>();
        avatar.photonView.ViewID = viewId;
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        var headObject = new GameObject("Head " + name);
        headObject.SetActive(false);
        var head = headObject.AddComponent<PlayerDeathHead>();
        head.playerAvatar = avatar;
        head.roomVolumeCheck = headObject.AddComponent<RoomVolumeCheck>();
        avatar.playerDeathHead = head;
        PlayerList.Add(avatar);
        return avatar;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public string playerName;
    public bool isLocal;
    public bool isDisabled;
    public PlayerHealth playerHealth;
    public PlayerDeathHead playerDeathHead;

    /// <summary>The avatar is disabled and its head drops where it died, in the level (not in the truck).</summary>
    public void PlayerDeath()
    {
        isDisabled = true;
        var head = playerDeathHead;
        head.transform.position = transform.position;
        head.triggered = true;
        head.inTruck = false;
        head.gameObject.SetActive(true);
        head.roomVolumeCheck.inTruck = false;
        Console.WriteLine("Game: " + playerName + " died; head " + head.GetInstanceID() + " dropped at " + head.transform.position);
    }
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool triggered;
    public bool inTruck;
    public RoomVolumeCheck roomVolumeCheck;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
    public PlayerAvatar playerAvatar;

    /// <summary>Damage to another player's avatar goes to its owner as an RPC; offline the owner is this process.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool overrideGodMode)
    {
        if (!NetworkSync.HurtOwner(playerAvatar, damage, savingGrace, enemyIndex, overrideGodMode)) HurtOtherRPC(damage, hurtPosition, savingGrace, enemyIndex, overrideGodMode, PhotonNetwork.LocalPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtOtherRPC(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool overrideGodMode, Player sender)
    {
        Hurt(damage, savingGrace, enemyIndex, overrideGodMode);
    }

    /// <summary>Saving grace leaves 1 health instead of a killing blow; overrideGodMode is kept for the game's signature.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex, bool overrideGodMode)
    {
        if (playerAvatar.isDisabled || damage <= 0) return;
        health = savingGrace && damage >= health && health > 1 ? 1 : Math.Max(0, health - damage);
        string source = "";
        var enemy = SemiFunc.EnemyGetFromIndex(enemyIndex);
        if (enemy && enemy.EnemyParent) source = " from " + enemy.EnemyParent.enemyName + " (enemy #" + enemyIndex + ")";
        Console.WriteLine("Game: " + playerAvatar.playerName + " takes " + damage + " damage" + source + "; health " + health + "/" + maxHealth);
        if (health == 0) playerAvatar.PlayerDeath();
    }
}

public static class PlayerCommands
{
    public static PlayerAvatar Find(string nameOrId)
    {
        var players = GameDirector.instance.PlayerList.Where(p => p);
        return players.FirstOrDefault(p => p.playerName.Equals(nameOrId, StringComparison.OrdinalIgnoreCase))
            ?? players.FirstOrDefault(p => p.GetInstanceID().ToString() == nameOrId || p.playerDeathHead.GetInstanceID().ToString() == nameOrId)
            ?? throw new ArgumentException("No player " + nameOrId + " in this level");
    }

    public static void PrintPlayers()
    {
        var players = GameDirector.instance.PlayerList.Where(p => p).ToList();
        foreach (var p in players)
        {
            var head = p.playerDeathHead;
            string state = !p.isDisabled ? "alive, health " + p.playerHealth.health + "/" + p.playerHealth.maxHealth
                : "dead, head " + head.GetInstanceID() + (head.inTruck || head.roomVolumeCheck.inTruck ? " in the truck" : " in the level at " + head.transform.position);
            Console.WriteLine("Player " + p.playerName + (p.isLocal ? " (local)" : "") + " id " + p.GetInstanceID() + (PhotonNetwork.InRoom ? ", actor " + (p.photonView.Owner?.ActorNumber ?? 0) : "") + ": " + state);
        }
        if (players.Count == 0) Console.WriteLine("No players outside a level; crew: " + string.Join(", ", GameDirector.instance.crew.DefaultIfEmpty("none")));
    }

    [Command("players", "players — lists the players, their health and heads")]
    private static void Players(string[] args) { PrintPlayers(); }

    [Command("addplayer", "addplayer <name> — adds an offline crew member (an avatar from now on, in every level)")]
    private static void AddPlayer(string[] args)
    {
        GameDirector.instance.crew.Add(args[0]);
        if (SemiFunc.RunIsLevel() && LevelGenerator.Instance && LevelGenerator.Instance.Generated) GameDirector.instance.Spawn(args[0], false, 0);
        Console.WriteLine("Game: " + args[0] + " joins the crew");
        Program.Frames(1);
    }

    [Command("hurtplayer", "hurtplayer <player> <damage> [enemy#] — hurts a player; with an enemy index, that enemy hits (HurtOther for others, Hurt for the local player)")]
    private static void HurtPlayer(string[] args)
    {
        var player = Find(args[0]);
        int damage = int.Parse(args[1]), enemyIndex = args.Length > 2 ? int.Parse(args[2]) : -1;
        if (enemyIndex >= 0 && !SemiFunc.EnemyGetFromIndex(enemyIndex)) throw new ArgumentException("No enemy #" + enemyIndex);
        if (enemyIndex >= 0 && !player.isLocal) player.playerHealth.HurtOther(damage, player.transform.position, false, enemyIndex, false);
        else player.playerHealth.Hurt(damage, false, enemyIndex, false);
        Program.Frames(1);
    }

    [Command("killplayer", "killplayer <player> — takes all of a player's health")]
    private static void KillPlayer(string[] args)
    {
        var player = Find(args[0]);
        player.playerHealth.Hurt(player.playerHealth.health, false, -1, false);
        Program.Frames(1);
    }
}
