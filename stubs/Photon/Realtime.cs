// Stand-in for Photon Realtime's Player, Room, LoadBalancingClient and event options, and ExitGames' EventData and SendOptions.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        /// <summary>Always false: a player who leaves is removed at once.</summary>
        public bool IsInactive { get; protected internal set; }
        public bool IsLocal { get; internal set; }
    }

    public class Room
    {
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }
    }

    public class LoadBalancingClient
    {
        /// <summary>Raised on the main thread, from PhotonNetwork.Service.</summary>
        public event Action<EventData> EventReceived;
        internal void Deliver(EventData data) => EventReceived?.Invoke(data);
    }

    public enum ReceiverGroup { Others, All }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        /// <summary>When set, only these actors receive the event.</summary>
        public int[] TargetActors;
    }
}

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender { get; internal set; }
        public object CustomData { get; internal set; }
    }

    /// <summary>Over TCP every event is delivered reliably and in order.</summary>
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}
