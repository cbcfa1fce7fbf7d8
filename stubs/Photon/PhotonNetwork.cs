// Stand-in for PUN's PhotonNetwork and PhotonView, over a loopback room (see Loopback.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Newtonsoft.Json.Linq;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static Loopback session;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        /// <summary>Actor -1 outside a room; 1 for the host, 2, 3... for those who join.</summary>
        public static Player LocalPlayer { get; } = new Player { ActorNumber = -1, IsLocal = true, NickName = "Player" };
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsConnected => session != null && session.Connected;
        public static bool IsMasterClient => !InRoom || CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : new[] { LocalPlayer };
        /// <summary>Game side: raised on the main thread when the room, its players or its master change.</summary>
        public static event Action RoomChanged;

        /// <summary>Host side: opens a room on 127.0.0.1:port; this process is actor 1, master and relay.</summary>
        public static void HostRoom(int port) => Enter(() => Loopback.Host(port, NickName), port);
        /// <summary>Host side: joins the room on 127.0.0.1:port as the next actor number.</summary>
        public static void JoinRoom(int port) => Enter(() => Loopback.Join(port, NickName), port);

        public static void LeaveRoom()
        {
            if (session == null) return;
            session.Close();
            session = null;
            CurrentRoom = null;
            LocalPlayer.ActorNumber = -1;
            RoomChanged?.Invoke();
        }

        /// <summary>Queues the event; it goes out at the next Service or SendAllOutgoingCommands. False when not connected.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!IsConnected) return false;
            var message = new JObject { ["t"] = "event", ["code"] = eventCode, ["sender"] = LocalPlayer.ActorNumber, ["group"] = (int)(raiseEventOptions?.Receivers ?? ReceiverGroup.Others), ["data"] = Loopback.Encode(eventContent) };
            if (raiseEventOptions?.TargetActors != null) message["to"] = new JArray(raiseEventOptions.TargetActors);
            return session.Send(message);
        }

        public static void SendAllOutgoingCommands() => session?.Flush();

        /// <summary>Host side: sends what is queued and waits (up to 5 s) until everything the others sent before is here; the next Service delivers it.</summary>
        public static bool Sync() => session != null && session.Sync(5000);

        /// <summary>Called by the game once per frame: sends queued events, then applies room changes and delivers events.</summary>
        public static void Service()
        {
            Loopback current = session;
            if (current == null) return;
            current.Flush();
            while (session == current && current.Incoming.TryDequeue(out JObject message))
            {
                switch ((string)message["t"])
                {
                    case "room": ApplyRoom(message); break;
                    case "closed":
                        // The host (the relay) is gone: the lowest remaining actor becomes master; no event reaches this process any more.
                        Player[] remaining = CurrentRoom.Players.Values.Where(p => p.ActorNumber != CurrentRoom.MasterClientId).ToArray();
                        Apply(remaining, remaining.Min(p => p.ActorNumber));
                        break;
                    case "event":
                        try { NetworkingClient.Deliver(new EventData { Code = (byte)message["code"], Sender = (int)message["sender"], CustomData = Loopback.Decode(message["data"]) }); }
                        catch (Exception e) { Debug.LogException(e); }
                        break;
                }
            }
        }

        private static void Enter(Func<Loopback> open, int port)
        {
            if (InRoom) throw new InvalidOperationException("Already in a room");
            session = open();
            LocalPlayer.ActorNumber = (int)session.Welcome["you"];
            CurrentRoom = new Room();
            ApplyRoom(session.Welcome);
        }

        private static void ApplyRoom(JObject message) => Apply(message["players"].Select(p => CurrentRoom.Players.GetValueOrDefault((int)p[0])
            ?? ((int)p[0] == LocalPlayer.ActorNumber ? LocalPlayer : new Player { ActorNumber = (int)p[0], NickName = (string)p[1] })).ToArray(), (int)message["master"]);

        /// <summary>Replaces the room's players, keeping the Player objects of those who stay.</summary>
        private static void Apply(Player[] players, int master)
        {
            bool changed = CurrentRoom.Players.Count == 0 || master != CurrentRoom.MasterClientId || !players.Select(p => p.ActorNumber).OrderBy(a => a).SequenceEqual(CurrentRoom.Players.Keys.OrderBy(a => a));
            CurrentRoom.Players.Clear();
            foreach (Player player in players) CurrentRoom.Players[player.ActorNumber] = player;
            CurrentRoom.MasterClientId = master;
            if (changed) RoomChanged?.Invoke();
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        /// <summary>ViewID / 1000 is the owner's actor; 0 is a scene object, owned by the master. Offline the local player owns all.</summary>
        public Player Owner
        {
            get
            {
                if (!PhotonNetwork.InRoom) return PhotonNetwork.LocalPlayer;
                int actor = ViewID / 1000 == 0 ? PhotonNetwork.CurrentRoom.MasterClientId : ViewID / 1000;
                return PhotonNetwork.CurrentRoom.Players.TryGetValue(actor, out Player owner) ? owner : null;
            }
        }
        public bool IsMine => Owner?.IsLocal == true;
    }
}
