// Stand-in for the Photon server: a room relayed over TCP on 127.0.0.1 by the hosting process, one JSON message a line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Realtime;

namespace Photon.Pun
{
    internal sealed class Loopback
    {
        /// <summary>Messages for this process, handled by PhotonNetwork.Service on the main thread.</summary>
        internal readonly ConcurrentQueue<JObject> Incoming = new ConcurrentQueue<JObject>();
        /// <summary>Guards every write and the host's table of joined actors.</summary>
        private readonly object gate = new object();
        private readonly Dictionary<int, Link> joined = new Dictionary<int, Link>();
        private TcpListener listener;
        private Link server;
        private string hostName;
        private int nextActor = 2;
        /// <summary>The running sync round and how many pongs of it came back.</summary>
        private int round, answers;
        private bool closed;
        /// <summary>Client: set once the host's connection is gone and "closed" is queued.</summary>
        private volatile bool ended;
        /// <summary>The room as this process entered it; "you" names its actor number.</summary>
        internal JObject Welcome;

        internal bool Connected => !closed && (listener != null || server.Open);

        internal static Loopback Host(int port, string name)
        {
            var room = new Loopback { listener = new TcpListener(IPAddress.Loopback, port), hostName = name };
            room.listener.Start();
            room.Welcome = new JObject(room.RoomMessage()) { ["you"] = 1 };
            Run(() => { while (true) room.Serve(new Link(room.listener.AcceptTcpClient())); });
            return room;
        }

        /// <summary>Says hello with the nickname and waits up to 5 s for the room message that names this actor.</summary>
        internal static Loopback Join(int port, string name)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            var room = new Loopback { server = new Link(client) };
            room.server.Write(new JObject { ["t"] = "hello", ["name"] = name });
            room.server.Flush();
            client.ReceiveTimeout = 5000;
            room.Welcome = room.server.Read() ?? throw new IOException("The room closed the connection");
            client.ReceiveTimeout = 0;
            Run(() => { while (room.server.Read() is JObject message) room.Receive(room.server, message); }, () => { room.server.Close(); room.Incoming.Enqueue(new JObject { ["t"] = "closed" }); room.ended = true; });
            return room;
        }

        /// <summary>Host: a joined player's thread; actors are numbered in join order, their events relayed at once.</summary>
        private void Serve(Link link) => Run(() =>
        {
            if (link.Read() is not JObject hello) return;
            lock (gate)
            {
                if (closed) return;
                link.Actor = nextActor++;
                link.Name = (string)hello["name"];
                joined[link.Actor] = link;
                Announce(link.Actor);
            }
            while (link.Read() is JObject message) Receive(link, message);
        }, () => { link.Close(); lock (gate) if (joined.Remove(link.Actor) && !closed) Announce(0); });

        /// <summary>Host: sends the room (the host, actor 1, is master) to all; the joiner's copy names its actor.</summary>
        private void Announce(int joiner)
        {
            var message = RoomMessage();
            Incoming.Enqueue(message);
            foreach (var link in joined.Values) { link.Write(link.Actor == joiner ? new JObject(message) { ["you"] = joiner } : message); link.Flush(); }
        }

        private JObject RoomMessage()
        {
            var players = new JArray { new JArray(1, hostName) };
            foreach (var link in joined.Values) players.Add(new JArray(link.Actor, link.Name));
            return new JObject { ["t"] = "room", ["master"] = 1, ["players"] = players };
        }

        /// <summary>Host: delivers an event to TargetActors when given, else to Others or All.</summary>
        private void Route(JObject message)
        {
            int sender = (int)message["sender"];
            var group = (ReceiverGroup)(int)message["group"];
            int[] targets = message["to"]?.ToObject<int[]>();
            foreach (int actor in joined.Keys.Prepend(1).ToList())
            {
                bool receives = targets != null ? targets.Contains(actor) : group == ReceiverGroup.All || actor != sender;
                if (!receives) continue;
                if (actor == 1) Incoming.Enqueue(message);
                else joined[actor].Write(message);
            }
        }

        /// <summary>
        /// A message from the other end: a ping is answered at once (after what this end wrote before it), a pong
        /// of the running sync round is counted, an event goes to Incoming (client) or is relayed (host).
        /// </summary>
        private void Receive(Link link, JObject message)
        {
            lock (gate)
                switch ((string)message["t"])
                {
                    case "ping": link.Write(new JObject { ["t"] = "pong", ["id"] = message["id"] }); link.Flush(); break;
                    case "pong": if ((int)message["id"] == round) answers++; break;
                    default:
                        if (listener == null) { Incoming.Enqueue(message); break; }
                        message["sender"] = link.Actor;
                        Route(message);
                        Flush();
                        break;
                }
        }

        /// <summary>
        /// Pings every other end (the host, or each joined player) and waits up to the timeout for their pongs: each
        /// end answers after what it wrote before, so then everything sent to this process so far is in Incoming.
        /// </summary>
        internal bool Sync(int milliseconds)
        {
            Link[] links;
            lock (gate)
            {
                // A client waits for its host even when the connection is going: then "closed" is queued before it returns.
                links = server != null ? new[] { server } : joined.Values.Where(l => l.Open).ToArray();
                round++;
                answers = 0;
                foreach (var link in links) { link.Write(new JObject { ["t"] = "ping", ["id"] = round }); link.Flush(); }
            }
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!closed && !ended && clock.ElapsedMilliseconds < milliseconds) { lock (gate) if (answers >= links.Length) return true; Thread.Sleep(5); }
            return false;
        }

        internal bool Send(JObject message)
        {
            lock (gate)
            {
                if (listener != null) Route(message);
                else server.Write(message);
                return server == null || server.Open;
            }
        }

        internal void Flush()
        {
            lock (gate) foreach (var link in server != null ? new[] { server } : joined.Values.ToArray()) link.Flush();
        }

        /// <summary>Sends what is queued, then closes every connection.</summary>
        internal void Close()
        {
            lock (gate)
            {
                Flush();
                closed = true;
                listener?.Stop();
                server?.Close();
                foreach (var link in joined.Values) link.Close();
                joined.Clear();
            }
        }

        /// <summary>Runs work on a background thread; any error (a lost or garbled connection) ends it, then runs after.</summary>
        private static void Run(Action work, Action then = null) => new Thread(() =>
        {
            try { work(); }
            catch (Exception) { }
            finally { then?.Invoke(); }
        }) { IsBackground = true }.Start();

        private static readonly Type[] kinds = { typeof(string), typeof(int), typeof(long), typeof(bool), typeof(float), typeof(double), typeof(byte), typeof(string[]), typeof(object[]) };

        /// <summary>Event content: null, or [type name, value]; an object[]'s items are encoded in turn.</summary>
        internal static JToken Encode(object value)
        {
            if (value == null) return JValue.CreateNull();
            Type type = value.GetType();
            if (!kinds.Contains(type)) throw new ArgumentException("Cannot send " + type);
            return new JArray(type.Name, type == typeof(object[]) ? new JArray(((object[])value).Select(Encode)) : JToken.FromObject(value));
        }

        internal static object Decode(JToken token)
        {
            if (token.Type == JTokenType.Null) return null;
            Type type = kinds.First(k => k.Name == (string)token[0]);
            return type == typeof(object[]) ? token[1].Select(Decode).ToArray() : token[1].ToObject(type);
        }

        private sealed class Link
        {
            private readonly TcpClient client;
            private readonly StreamReader reader;
            private readonly StreamWriter writer;
            internal int Actor;
            internal string Name;
            internal bool Open = true;

            internal Link(TcpClient client)
            {
                this.client = client;
                client.NoDelay = true;
                reader = new StreamReader(client.GetStream());
                writer = new StreamWriter(client.GetStream());
            }

            /// <summary>The next message, or null once closed. Strings stay strings (no date parsing).</summary>
            internal JObject Read()
            {
                string line = reader.ReadLine();
                if (line == null) { Open = false; return null; }
                return JObject.Load(new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None });
            }

            internal void Write(JObject message) { if (Open) Try(() => writer.WriteLine(message.ToString(Formatting.None))); }
            internal void Flush() { if (Open) Try(writer.Flush); }
            internal void Close() { Open = false; client.Close(); }
            private void Try(Action io) { try { io(); } catch (Exception e) when (e is IOException || e is ObjectDisposedException) { Open = false; } }
        }
    }
}
