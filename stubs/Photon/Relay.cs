// Plain stand-in of Photon (PUN 2 / Realtime) for running the plug-in off the game.
// This file: RoomPeer, the stand-in of Photon's cloud. It relays the player list, events, RPCs and
// network instantiations between game instances on this machine over loopback TCP (127.0.0.1
// only), with no server program:
//   * The hosting instance (master, actor 1) listens on 127.0.0.1:port. Joiners connect, say hello
//     (nick name, user id) and get a welcome (their actor number 2, 3, ... and the player list).
//   * The master keeps the player list and sends it to everyone on every change; it routes every
//     operation (event, RPC, instantiation) to the actors it is for, itself included, and keeps
//     buffered ones (instantiations, *Buffered RPCs) to replay to later joiners.
//   * Background threads only read sockets, route on the master and queue; everything reaches
//     the caller in Service(), on the caller's thread, in arrival order.
//   * A joiner that goes away is removed from the list (everyone sees it leave). When the master
//     goes away (its socket closes), the remaining player with the lowest actor number becomes
//     master: it listens on the same port and the others reconnect to it keeping their actor
//     numbers; everyone sees the old master leave, then the master switch. Buffered operations are
//     dropped then (later joiners get only those buffered after the switch). A player that does
//     not reconnect within 6 s is removed; when no one takes over, the room closes (RoomClosed).
// Frames are a 4-byte little-endian length and a Codec value (an object[] whose first item is
// the frame kind).
//
// PhotonNetwork uses one RoomPeer internally. Tests can make their own to play "the other
// player" in the same process: new RoomPeer(), Host(port)/Join(port), RaiseEvent/Rpc/Instantiate
// as that actor, Service() each frame, then read Events (or subscribe to
// the C# events), Close() at the end. A RoomPeer serves one room; make a new one
// for the next.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace Photon.Realtime
{
    /// <summary>An RPC as received by a RoomPeer.</summary>
    public sealed class RpcCall
    {
        public int ViewID;
        public string MethodName;
        public object[] Parameters;
        public int Sender;
    }

    /// <summary>A network instantiation as received by a RoomPeer. Views get ViewID, ViewID+1, ...</summary>
    public sealed class InstantiateCall
    {
        public string PrefabName;
        public int ViewID;
        public int OwnerActorNr;
        public Vector3 Position;
        public Quaternion Rotation;
        public bool IsRoomObject;
        public int Sender;
    }

    public sealed class RoomPeer
    {
        /// <summary>ViewIDs are LocalActor * ViewIdsPerActor + n, so they never collide between instances.</summary>
        public const int ViewIdsPerActor = 100000;
        const int MasterActor = 1;
        const int MaxFrame = 64 << 20;
        const byte KHello = 1, KWelcome = 2, KPlayers = 3, KOp = 4, KClosed = 5;
        internal const byte OpEvent = 1, OpRpc = 2, OpInstantiate = 3;

        // Shared with the background threads (under _sync, or thread-safe).
        readonly object _sync = new object();
        readonly ConcurrentQueue<object[]> _inbox = new ConcurrentQueue<object[]>();
        readonly SortedDictionary<int, string[]> _roster = new SortedDictionary<int, string[]>();
        readonly Dictionary<int, Link> _links = new Dictionary<int, Link>();
        readonly List<KeyValuePair<int, byte[]>> _buffer = new List<KeyValuePair<int, byte[]>>();
        readonly ManualResetEventSlim _welcomed = new ManualResetEventSlim(false);
        volatile bool _closed;
        volatile object[] _welcome, _players;   // a joiner's welcome and latest player list
        int _master = MasterActor, _nextActor = MasterActor + 1;
        TcpListener _listener;
        volatile Link _toMaster;

        // Caller-thread state.
        bool _started;
        int _viewCounter;

        /// <summary>When true (the default), Service() also keeps the events it dispatches in Events.</summary>
        public bool Collect = true;
        public readonly List<EventData> Events = new List<EventData>();

        public event Action<EventData> EventReceived;
        public event Action<RpcCall> RpcReceived;
        public event Action<InstantiateCall> InstantiateReceived;
        public event Action<Player> PlayerEntered;
        public event Action<Player> PlayerLeft;
        /// <summary>Raised after PlayerLeft(old master) when another player became master.</summary>
        public event Action<Player> MasterClientSwitched;
        /// <summary>Raised on a joiner when the master went away and no one took over (the room is gone).</summary>
        public event Action RoomClosed;

        public bool InRoom { get; private set; }
        public Room Room { get; private set; }
        public Player LocalPlayer { get; private set; }
        public int LocalActor => LocalPlayer != null ? LocalPlayer.ActorNumber : -1;
        public bool IsMaster => InRoom && Room.MasterClientId == LocalActor;
        public Dictionary<int, Player> Players => Room?.Players;
        /// <summary>The loopback port hosted on or joined.</summary>
        public int Port { get; private set; }

        /// <summary>A room alone, without sockets (the game's offline mode). This peer is actor 1, master.</summary>
        public void StartOffline(string nickName, string userId = null)
        {
            Begin();
            OpenAsMaster("offline room", nickName, userId);
        }

        /// <summary>Listens on 127.0.0.1:port (0 picks a free port) and is the room's master, actor 1.
        /// Returns the port listened on. Throws SocketException when the port is taken.</summary>
        public int Host(int port, string nickName = "Host", string userId = null)
        {
            Begin();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            OpenAsMaster("127.0.0.1:" + Port, nickName, userId);
            StartThread(AcceptLoop, "Photon stand-in accept " + Port);
            return Port;
        }

        /// <summary>Connects to the master on 127.0.0.1:port and waits for its welcome.
        /// True when in the room; false (and closed) when nobody answered within timeoutMs.</summary>
        public bool Join(int port, string nickName = "Guest", string userId = null, int timeoutMs = 5000)
        {
            Begin();
            Port = port;
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            var client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
            try
            {
                if (!client.ConnectAsync(IPAddress.Loopback, port).Wait(timeoutMs))
                    throw new TimeoutException();
            }
            catch (Exception)
            {
                client.Close();
                Close();
                return false;
            }
            _toMaster = new Link(client);
            StartThread(() => JoinerReadLoop(_toMaster), "Photon stand-in link " + port);
            _toMaster.Send(Codec.Encode(new object[] { KHello, nickName ?? string.Empty, userId, 0 }));
            int left = Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds);
            object[] welcome = _welcomed.Wait(left) ? _welcome : null;
            if (welcome == null)
            {
                Close();
                return false;
            }
            int actor = (int)welcome[1];
            object[] players = (object[])welcome[2];
            Room = new Room("127.0.0.1:" + port, (int)players[1]);
            LocalPlayer = new Player(actor, nickName, userId, true);
            Room.Add(LocalPlayer);
            int[] actors = (int[])players[2];
            string[] nicks = (string[])players[3], ids = (string[])players[4];
            for (int i = 0; i < actors.Length; i++)
                if (actors[i] != actor)
                    Room.Add(new Player(actors[i], nicks[i], ids[i], false));
            InRoom = true;
            return true;
        }

        /// <summary>Raises an event as this actor. TargetActors, when set, wins over Receivers.
        /// Delivered in the receivers' Service() (this peer's too when it is a receiver).</summary>
        public bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options)
        {
            if (!InRoom)
                return false;
            options = options ?? new RaiseEventOptions();
            SendOp(OpEvent, options.Receivers, options.TargetActors, false, eventCode, eventContent);
            return true;
        }

        /// <summary>Sends an RPC for a view as this actor. A raw peer has no views, so targets that
        /// include it (All...) come back to it through the relay (as RpcTarget.AllViaServer does).</summary>
        public void Rpc(int viewId, string methodName, RpcTarget target, params object[] parameters)
        {
            ReceiverGroup group;
            bool buffered;
            switch (target)
            {
                case RpcTarget.Others: group = ReceiverGroup.Others; buffered = false; break;
                case RpcTarget.OthersBuffered: group = ReceiverGroup.Others; buffered = true; break;
                case RpcTarget.MasterClient: group = ReceiverGroup.MasterClient; buffered = false; break;
                case RpcTarget.AllBuffered:
                case RpcTarget.AllBufferedViaServer: group = ReceiverGroup.All; buffered = true; break;
                default: group = ReceiverGroup.All; buffered = false; break;
            }
            SendRpc(viewId, methodName, group, buffered, parameters);
        }

        /// <summary>Tells the others to clone prefabName (from their prefab pool) with views numbered
        /// from the returned ViewID, owned by this actor. Buffered for later joiners.</summary>
        public int Instantiate(string prefabName, Vector3 position, Quaternion rotation, int viewCount = 1)
        {
            int first = AllocateViewIds(viewCount);
            SendInstantiate(prefabName, first, LocalActor, position, rotation, false);
            return first;
        }

        /// <summary>Dispatches everything received since the last call, on the caller's thread.</summary>
        public void Service()
        {
            object[] f;
            while (!_closed && _inbox.TryDequeue(out f))
            {
                try { Dispatch(f); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Leaves: closes the listener and sockets. When the master leaves, another player takes over.</summary>
        public void Close()
        {
            Link[] links;
            lock (_sync)
            {
                if (_closed)
                    return;
                _closed = true;
                links = _links.Values.ToArray();
                _links.Clear();
                _roster.Clear();
                _buffer.Clear();
            }
            try { _listener?.Stop(); } catch (Exception) { }
            foreach (Link l in links) l.Close();
            _toMaster?.Close();
            _welcomed.Set();
            InRoom = false;
            Room = null;
            object[] drop;
            while (_inbox.TryDequeue(out drop)) { }
        }

        // ------------------------------------------------------------ used by PhotonNetwork

        internal int AllocateViewIds(int count)
        {
            int first = LocalActor * ViewIdsPerActor + _viewCounter + 1;
            _viewCounter += Math.Max(1, count);
            return first;
        }

        internal void SendRpc(int viewId, string methodName, ReceiverGroup group, bool buffered, object[] parameters)
        {
            SendOp(OpRpc, group, null, buffered, viewId, methodName ?? string.Empty, parameters ?? new object[0]);
        }

        internal void SendInstantiate(string prefabName, int firstViewId, int owner, Vector3 position, Quaternion rotation, bool roomObject)
        {
            SendOp(OpInstantiate, ReceiverGroup.Others, null, true, prefabName, firstViewId, owner, position, rotation, roomObject);
        }

        // ------------------------------------------------------------ internals

        void Begin()
        {
            if (_started)
                throw new InvalidOperationException("A RoomPeer serves one room; make a new RoomPeer.");
            _started = true;
        }

        void OpenAsMaster(string roomName, string nickName, string userId)
        {
            lock (_sync) _roster[MasterActor] = new[] { nickName ?? string.Empty, userId };
            Room = new Room(roomName, MasterActor);
            LocalPlayer = new Player(MasterActor, nickName, userId, true);
            Room.Add(LocalPlayer);
            InRoom = true;
        }

        static void StartThread(ThreadStart body, string name)
        {
            new Thread(body) { IsBackground = true, Name = name }.Start();
        }

        void SendOp(byte op, ReceiverGroup group, int[] targets, bool buffered, params object[] body)
        {
            if (!InRoom)
                throw new InvalidOperationException("Not in a room.");
            var f = new object[6 + body.Length];
            f[0] = KOp; f[1] = op; f[2] = LocalActor; f[3] = (byte)group; f[4] = targets; f[5] = buffered;
            Array.Copy(body, 0, f, 6, body.Length);
            Link master = _toMaster;
            if (master != null)
                master.Send(Codec.Encode(f));   // encoding throws here, on the caller, for an unknown type
            else
                lock (_sync) Route(f);
        }

        // Master only, under _sync: deliver an operation frame to the actors it is for.
        void Route(object[] f)
        {
            if (_closed)
                return;
            byte[] data = Codec.Encode(f);
            int sender = (int)f[2];
            var group = (ReceiverGroup)(byte)f[3];
            IEnumerable<int> to = f[4] as int[];
            if (to == null)
            {
                if (group == ReceiverGroup.MasterClient) to = new[] { _master };
                else if (group == ReceiverGroup.All) to = _roster.Keys.ToArray();
                else to = _roster.Keys.Where(a => a != sender).ToArray();
            }
            foreach (int actor in to.Distinct())
            {
                Link link;
                if (actor == _master)
                    _inbox.Enqueue((object[])Codec.Decode(data));
                else if (_links.TryGetValue(actor, out link))
                    link.Send(data);
            }
            if ((bool)f[5])
            {
                bool roomObject = (byte)f[1] == OpInstantiate && (bool)f[11];
                _buffer.Add(new KeyValuePair<int, byte[]>(roomObject ? 0 : sender, data));
            }
        }

        // Master only, under _sync.
        object[] PlayersFrame()
        {
            int[] actors = _roster.Keys.ToArray();
            return new object[]
            {
                KPlayers, _master, actors,
                actors.Select(a => _roster[a][0]).ToArray(),
                actors.Select(a => _roster[a][1]).ToArray()
            };
        }

        // Master only, under _sync: the list changed; tell every joiner and this instance.
        void PublishPlayers()
        {
            object[] pf = PlayersFrame();
            byte[] data = Codec.Encode(pf);
            foreach (Link l in _links.Values) l.Send(data);
            _inbox.Enqueue(pf);
        }

        void AcceptLoop()
        {
            while (!_closed)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                client.NoDelay = true;
                var link = new Link(client);
                StartThread(() => MasterReadLoop(link), "Photon stand-in link " + Port);
            }
        }

        void MasterReadLoop(Link link)
        {
            int actor = 0;
            try
            {
                object[] hello = link.Read();
                if (hello == null || !(hello[0] is byte) || (byte)hello[0] != KHello)
                    return;
                lock (_sync)
                {
                    if (_closed)
                        return;
                    int again = (int)hello[3];   // a joiner reconnecting after a master switch
                    actor = again != 0 && again != _master && _roster.ContainsKey(again) && !_links.ContainsKey(again) ? again : _nextActor++;
                    _roster[actor] = new[] { hello[1] as string ?? string.Empty, hello[2] as string };
                    link.Send(Codec.Encode(new object[] { KWelcome, actor, PlayersFrame() }));
                    foreach (KeyValuePair<int, byte[]> b in _buffer) link.Send(b.Value);
                    PublishPlayers();
                    _links[actor] = link;
                }
                while (true)
                {
                    object[] f = link.Read();
                    if (f == null)
                        break;
                    if (f[0] is byte && (byte)f[0] == KOp)
                    {
                        f[2] = actor;   // the relay, not the sender, says who sent it
                        lock (_sync) Route(f);
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                link.Close();
                if (actor != 0)
                {
                    lock (_sync)
                    {
                        if (!_closed && _links.Remove(actor))
                        {
                            _roster.Remove(actor);
                            _buffer.RemoveAll(b => b.Key == actor);
                            PublishPlayers();
                        }
                    }
                }
            }
        }

        void JoinerReadLoop(Link link)
        {
            while (link != null)
            {
                try
                {
                    while (true)
                    {
                        object[] f = link.Read();
                        if (f == null)
                            break;
                        if (f[0] is byte && (byte)f[0] == KWelcome)
                        {
                            _players = (object[])f[2];
                            _welcome = f;
                            _welcomed.Set();
                        }
                        else
                        {
                            if (f[0] is byte && (byte)f[0] == KPlayers)
                                _players = f;
                            _inbox.Enqueue(f);
                        }
                    }
                }
                catch (Exception) { }
                link.Close();
                _welcomed.Set();
                link = _closed || _welcome == null ? null : SwitchMaster();
            }
            if (!_closed && _toMaster != null)
                _inbox.Enqueue(new object[] { KClosed });
        }

        // Joiner, on its reader thread, when the master's socket closed: the lowest remaining actor
        // listens on the port as master (_toMaster null then); the others reconnect to it as the
        // same actors. Returns the new link to the master, or null (master now, or the room is gone).
        Link SwitchMaster()
        {
            object[] pf = _players;
            int me = (int)_welcome[1], old = (int)pf[1];
            int[] actors = (int[])pf[2];
            string[] nicks = (string[])pf[3], ids = (string[])pf[4];
            int next = actors.Where(a => a != old).Min();
            int i = Array.IndexOf(actors, me);
            for (DateTime until = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < until && !_closed; Thread.Sleep(50))
            {
                TcpClient client = null;
                try
                {
                    if (next == me)
                    {
                        var listener = new TcpListener(IPAddress.Loopback, Port);
                        listener.Start();
                        lock (_sync)
                        {
                            _listener = listener;
                            if (_closed)
                            {
                                listener.Stop();
                                break;
                            }
                            _master = me;
                            _nextActor = actors.Max() + 1;
                            for (int k = 0; k < actors.Length; k++)
                                if (actors[k] != old)
                                    _roster[actors[k]] = new[] { nicks[k], ids[k] };
                            _toMaster = null;
                            _inbox.Enqueue(PlayersFrame());
                        }
                        StartThread(AcceptLoop, "Photon stand-in accept " + Port);
                        StartThread(DropMissing, "Photon stand-in switch " + Port);
                        return null;
                    }
                    client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
                    client.Connect(IPAddress.Loopback, Port);
                    var link = new Link(client);
                    link.Send(Codec.Encode(new object[] { KHello, nicks[i], ids[i], me }));
                    object[] w = link.Read();
                    if (w == null || (byte)w[0] != KWelcome || (int)w[1] != me)
                    {
                        link.Close();
                        break;
                    }
                    _toMaster = link;
                    _inbox.Enqueue(_players = (object[])w[2]);
                    return link;
                }
                catch (Exception) { client?.Close(); }
            }
            return null;
        }

        // New master: players that did not reconnect after the switch have left.
        void DropMissing()
        {
            Thread.Sleep(6000);
            lock (_sync)
            {
                if (_closed || _roster.Keys.All(a => a == _master || _links.ContainsKey(a)))
                    return;
                foreach (int a in _roster.Keys.Where(a => a != _master && !_links.ContainsKey(a)).ToList())
                    _roster.Remove(a);
                PublishPlayers();
            }
        }

        void Dispatch(object[] f)
        {
            switch ((byte)f[0])
            {
                case KPlayers: ApplyPlayers(f); break;
                case KClosed:
                    Close();
                    RoomClosed?.Invoke();
                    break;
                case KOp:
                    int sender = (int)f[2];
                    switch ((byte)f[1])
                    {
                        case OpEvent:
                            var e = new EventData { Code = (byte)f[6], CustomData = f[7], Sender = sender };
                            if (Collect) Events.Add(e);
                            EventReceived?.Invoke(e);
                            break;
                        case OpRpc:
                            var r = new RpcCall { ViewID = (int)f[6], MethodName = (string)f[7], Parameters = (object[])f[8], Sender = sender };
                            RpcReceived?.Invoke(r);
                            break;
                        case OpInstantiate:
                            var c = new InstantiateCall
                            {
                                PrefabName = (string)f[6], ViewID = (int)f[7], OwnerActorNr = (int)f[8],
                                Position = (Vector3)f[9], Rotation = (Quaternion)f[10], IsRoomObject = (bool)f[11], Sender = sender
                            };
                            InstantiateReceived?.Invoke(c);
                            break;
                    }
                    break;
            }
        }

        void ApplyPlayers(object[] f)
        {
            if (Room == null)
                return;
            int oldMaster = Room.MasterClientId;
            Room.MasterClientId = (int)f[1];
            int[] actors = (int[])f[2];
            string[] nicks = (string[])f[3], ids = (string[])f[4];
            var gone = Room.Players.Values.Where(p => Array.IndexOf(actors, p.ActorNumber) < 0).ToList();
            var come = new List<Player>();
            foreach (Player p in gone)
                Room.Players.Remove(p.ActorNumber);
            for (int i = 0; i < actors.Length; i++)
            {
                if (Room.Players.ContainsKey(actors[i]))
                    continue;
                var p = new Player(actors[i], nicks[i], ids[i], actors[i] == LocalActor);
                Room.Add(p);
                come.Add(p);
            }
            foreach (Player p in gone)
                PlayerLeft?.Invoke(p);
            if (Room.MasterClientId != oldMaster)
                MasterClientSwitched?.Invoke(Room.GetPlayer(Room.MasterClientId));
            foreach (Player p in come)
                PlayerEntered?.Invoke(p);
        }

        sealed class Link
        {
            readonly TcpClient _client;
            readonly NetworkStream _stream;
            readonly object _write = new object();

            public Link(TcpClient client)
            {
                _client = client;
                _stream = client.GetStream();
            }

            public void Send(byte[] data)
            {
                var frame = new byte[4 + data.Length];
                BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(frame, 0, 4), data.Length);
                Buffer.BlockCopy(data, 0, frame, 4, data.Length);
                lock (_write)
                {
                    try { _stream.Write(frame, 0, frame.Length); }
                    catch (Exception) { Close(); }   // the reader sees the closed socket and cleans up
                }
            }

            /// <summary>The next frame, or null at the end of the stream.</summary>
            public object[] Read()
            {
                byte[] head = ReadExact(4);
                if (head == null)
                    return null;
                int n = BinaryPrimitives.ReadInt32LittleEndian(head);
                if (n < 0 || n > MaxFrame)
                    throw new InvalidOperationException("Photon stand-in: bad frame length " + n);
                byte[] body = ReadExact(n);
                return body == null ? null : Codec.Decode(body) as object[];
            }

            byte[] ReadExact(int n)
            {
                var b = new byte[n];
                int got = 0;
                while (got < n)
                {
                    int k = _stream.Read(b, got, n - got);
                    if (k <= 0)
                        return null;
                    got += k;
                }
                return b;
            }

            public void Close()
            {
                try { _client.Close(); } catch (Exception) { }
            }
        }
    }
}
