// Plain stand-in of Photon (PUN 2 / Realtime) for running the plug-in off the game.
// This file: Photon.Pun (PhotonNetwork, PhotonView, MonoBehaviourPun, RpcTarget, PunRPC,
// IPunPrefabPool/DefaultPool). The room is relayed between game instances by RoomPeer (Relay.cs)
// over 127.0.0.1 only.
//
// Host API (stand-in only, not Photon API):
//   PhotonNetwork.ConnectOffline(string nickName, string userId = null)
//       A room alone, as the game does offline: InRoom, IsMasterClient, LocalPlayer is actor 1,
//       CurrentRoom.Players holds just it. OnCreatedRoom then OnJoinedRoom are raised at once,
//       to the callback targets registered at that time.
//   int PhotonNetwork.HostRoom(int port, string nickName, string userId = null)
//       As ConnectOffline, and listens on 127.0.0.1:port for joiners (port 0 picks a free one).
//       Returns the port. Throws SocketException when the port is taken.
//   bool PhotonNetwork.JoinRoom(int port, string nickName, string userId = null, int timeoutMs = 5000)
//       Connects to 127.0.0.1:port, waits for the master's welcome (actor number and player list).
//       True: InRoom, not master, OnJoinedRoom raised at once (before JoinRoom returns).
//       False: not in a room, OnJoinRoomFailed(32758 "game does not exist", message) raised.
//   PhotonNetwork.Service()
//       Dispatches everything received since the last call, on the caller's thread: player list
//       changes (OnPlayerEnteredRoom / OnPlayerLeftRoom), events (OnEvent), RPCs (invoked on the
//       view's behaviours), network instantiations, a master switch (OnPlayerLeftRoom(old master)
//       then OnMasterClientSwitched(new master)), the room closing (OnLeftRoom). Call it
//       once per frame. Raised events reach their receivers only here, this instance included.
//   PhotonNetwork.Disconnect()
//       Closes the sockets; InRoom false; destroys the objects this instance network-instantiated
//       or received (as PUN cleans up on leaving); raises OnLeftRoom.
//   PhotonNetwork.Reset()
//       Drops everything (room and sockets, callback targets, view registry, prefab pool) so a
//       test starts clean. Destroys no GameObject (Engine.Reset does that).
//   PhotonNetwork.RegisterPrefab(string prefabId, GameObject prefab)
//       Adds a prefab to the default pool (PhotonNetwork.PrefabPool, a DefaultPool whose
//       ResourceCache can also be filled directly). Item prefabs go under "0_Items/" + name, as
//       InstantiateItemRoom looks them up there. Keep pooled prefabs inactive: clones then get
//       their ViewIDs before Awake, and are activated after.
//   PhotonView.Find(int viewId)   the live view with that ViewID, or null.
//   Photon.Realtime.RoomPeer      a raw room member for tests (see Relay.cs).
//
// Behaviour notes: PhotonNetwork.LocalPlayer is never null; outside a room it is actor -1.
// ViewIDs made here are actor * 100000 + n. RPC methods are found by name and argument types on
// every MonoBehaviour of the view's GameObject ([PunRPC] is accepted but not required).
// All/AllBuffered RPCs, and MasterClient ones on the master, run locally at once; the others
// (and *ViaServer) go through the relay. A player who leaves takes the objects it instantiated
// (not room objects) with it on every instance. When the master goes away (quit, Disconnect) the
// room lives on, as on Photon's cloud: the remaining player with the lowest actor number becomes
// master and takes over the relay on the same port (see Relay.cs); the room closes only when
// no one can take over.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>Who runs an RPC. Values as PUN's.</summary>
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    /// <summary>Marks a method as callable by RPC (accepted, not required, by this stand-in).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    /// <summary>Where network instantiation gets its objects.</summary>
    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    /// <summary>The pool PUN uses by default: prefabs by id, cloned with Object.Instantiate.</summary>
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            GameObject prefab;
            if (prefabId == null || !ResourceCache.TryGetValue(prefabId, out prefab) || prefab == null)
            {
                Debug.LogError("DefaultPool failed to load \"" + prefabId + "\": it is not in the pool.");
                return null;
            }
            return UnityEngine.Object.Instantiate(prefab, position, rotation);
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>Identifies a networked object across instances by ViewID.</summary>
    public class PhotonView : MonoBehaviour
    {
        int _viewId;

        /// <summary>The room-wide id. Setting it registers the view so RPCs from other instances find it.</summary>
        public int ViewID
        {
            get { return _viewId; }
            set
            {
                PhotonNetwork.RegisterView(this, _viewId, value);
                _viewId = value;
            }
        }

        /// <summary>The owner's actor number; 0 for a scene view (owned by the master).</summary>
        public int OwnerActorNr { get; set; }

        /// <summary>The owning player (the master for a scene view); null outside a room.</summary>
        public Player Owner
        {
            get
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null)
                    return null;
                return room.GetPlayer(OwnerActorNr != 0 ? OwnerActorNr : room.MasterClientId);
            }
        }

        public bool IsMine
        {
            get
            {
                return OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber
                    || (OwnerActorNr == 0 && PhotonNetwork.IsMasterClient);
            }
        }

        /// <summary>Runs methodName on this GameObject's behaviours where target says (see Pun.cs top).</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.SendRpc(this, methodName, target, parameters);
        }

        public static PhotonView Find(int viewID) => PhotonNetwork.FindView(viewID);

        void OnDestroy() => PhotonNetwork.RegisterView(this, _viewId, 0);
    }

    /// <summary>A MonoBehaviour with a cached photonView (the PhotonView on the same GameObject).</summary>
    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView _photonView;

        public PhotonView photonView
        {
            get
            {
                if (_photonView == null)
                    _photonView = GetComponent<PhotonView>();
                return _photonView;
            }
        }
    }

    public static class PhotonNetwork
    {
        /// <summary>Photon's ErrorCode.GameDoesNotExist, given to OnJoinRoomFailed.</summary>
        const short GameDoesNotExist = 32758;

        sealed class Spawned
        {
            public GameObject Object;
            public int Creator;
            public bool RoomObject;
        }

        static RoomPeer _peer;
        static Player _idle = new Player(-1, string.Empty, null, true);
        static readonly List<object> _targets = new List<object>();
        static readonly Dictionary<int, PhotonView> _views = new Dictionary<int, PhotonView>();
        static readonly List<Spawned> _spawned = new List<Spawned>();

        /// <summary>Where Instantiate/InstantiateItemRoom take prefabs from (on every instance).</summary>
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        public static bool InRoom => _peer != null && _peer.InRoom;
        public static bool IsMasterClient => InRoom && _peer.IsMaster;
        public static Player LocalPlayer => InRoom ? _peer.LocalPlayer : _idle;
        public static Room CurrentRoom => InRoom ? _peer.Room : null;

        public static void AddCallbackTarget(object target)
        {
            if (target != null && !_targets.Contains(target))
                _targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => _targets.Remove(target);

        /// <summary>Sends an event to the receivers options say (TargetActors wins over Receivers; default
        /// Others). Delivered in the receivers' Service(). False when not in a room. Throws
        /// ArgumentException for content of a type Photon cannot send.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                Debug.LogWarning("RaiseEvent(" + eventCode + ") failed: not in a room.");
                return false;
            }
            return _peer.RaiseEvent(eventCode, eventContent, raiseEventOptions);
        }

        /// <summary>Clones prefabName from the pool at position/rotation, owned by this player, on every
        /// instance in the room. Null (and an error logged) when not in a room or the prefab is unknown.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
        {
            return NetInstantiate(prefabName, position, rotation, false);
        }

        /// <summary>The game's item-room instantiation: clones "0_Items/" + prefabName as a room object
        /// (owned by the master) on every instance. Master only, as PUN's room objects; null otherwise.
        /// The bool is accepted and not used by this stand-in.</summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool flag)
        {
            if (InRoom && !IsMasterClient)
            {
                Debug.LogError("Failed to InstantiateItemRoom \"" + prefabName + "\": only the master client can make room objects.");
                return null;
            }
            return NetInstantiate("0_Items/" + prefabName, position, rotation, true);
        }

        // ------------------------------------------------------------ host API (see top of file)

        public static void ConnectOffline(string nickName, string userId = null)
        {
            var peer = NewPeer();
            peer.StartOffline(nickName, userId);
            Enter(peer, true);
        }

        public static int HostRoom(int port, string nickName, string userId = null)
        {
            var peer = NewPeer();
            int bound = peer.Host(port, nickName, userId);
            Enter(peer, true);
            return bound;
        }

        public static bool JoinRoom(int port, string nickName, string userId = null, int timeoutMs = 5000)
        {
            var peer = NewPeer();
            if (!peer.Join(port, nickName, userId, timeoutMs))
            {
                _idle = new Player(-1, nickName, userId, true);
                string message = "No room answered on 127.0.0.1:" + port + " within " + timeoutMs + " ms.";
                Each<IMatchmakingCallbacks>(t => t.OnJoinRoomFailed(GameDoesNotExist, message));
                return false;
            }
            Enter(peer, false);
            return true;
        }

        public static void Service() => _peer?.Service();

        public static void Disconnect()
        {
            if (_peer == null)
                return;
            bool was = _peer.InRoom;
            RoomPeer peer = _peer;
            _peer = null;
            peer.Close();
            if (was)
                Left(peer);
        }

        public static void Reset()
        {
            _peer?.Close();
            _peer = null;
            _idle = new Player(-1, string.Empty, null, true);
            _targets.Clear();
            _views.Clear();
            _spawned.Clear();
            PrefabPool = new DefaultPool();
        }

        public static void RegisterPrefab(string prefabId, GameObject prefab)
        {
            var pool = PrefabPool as DefaultPool;
            if (pool == null)
                throw new InvalidOperationException("PhotonNetwork.PrefabPool is not a DefaultPool; fill your own pool.");
            pool.ResourceCache[prefabId] = prefab;
        }

        // ------------------------------------------------------------ internals

        static RoomPeer NewPeer()
        {
            if (InRoom)
                throw new InvalidOperationException("Already in a room; call PhotonNetwork.Disconnect() first.");
            _peer?.Close();
            _peer = null;
            return new RoomPeer { Collect = false };
        }

        static void Enter(RoomPeer peer, bool created)
        {
            _peer = peer;
            peer.PlayerEntered += p => Each<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(p));
            peer.PlayerLeft += p =>
            {
                DestroySpawned(s => s.Creator == p.ActorNumber && !s.RoomObject);
                Each<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(p));
            };
            peer.MasterClientSwitched += p => Each<IInRoomCallbacks>(t => t.OnMasterClientSwitched(p));
            peer.EventReceived += e => Each<IOnEventCallback>(t => t.OnEvent(e));
            peer.RpcReceived += OnRemoteRpc;
            peer.InstantiateReceived += OnRemoteInstantiate;
            peer.RoomClosed += () =>
            {
                if (_peer == peer)
                    Left(peer);
            };
            if (created)
                Each<IMatchmakingCallbacks>(t => t.OnCreatedRoom());
            Each<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
        }

        static void Left(RoomPeer peer)
        {
            _idle = new Player(-1, peer.LocalPlayer?.NickName, peer.LocalPlayer?.UserId, true);
            DestroySpawned(s => true);
            Each<IMatchmakingCallbacks>(t => t.OnLeftRoom());
        }

        // Calls every live callback target of type T; a throwing target is logged and the rest still run.
        static void Each<T>(Action<T> call) where T : class
        {
            foreach (object o in _targets.ToArray())
            {
                var t = o as T;
                if (t == null || (o is UnityEngine.Object uo && uo == null) || !_targets.Contains(o))
                    continue;
                try { call(t); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void RegisterView(PhotonView view, int oldId, int newId)
        {
            PhotonView known;
            if (oldId != 0 && _views.TryGetValue(oldId, out known) && ReferenceEquals(known, view))
                _views.Remove(oldId);
            if (newId == 0)
                return;
            if (_views.TryGetValue(newId, out known) && !ReferenceEquals(known, view) && known != null)
                Debug.LogError("PhotonView ID " + newId + " is already used by " + known.gameObject.name + "; it now goes to " + view.gameObject.name + ".");
            _views[newId] = view;
        }

        internal static PhotonView FindView(int viewId)
        {
            PhotonView v;
            if (!_views.TryGetValue(viewId, out v))
                return null;
            if (v == null)   // destroyed
            {
                _views.Remove(viewId);
                return null;
            }
            return v;
        }

        static GameObject NetInstantiate(string prefabId, Vector3 position, Quaternion rotation, bool roomObject)
        {
            if (!InRoom)
            {
                Debug.LogError("Failed to Instantiate \"" + prefabId + "\": client should be in a room.");
                return null;
            }
            GameObject go = PrefabPool.Instantiate(prefabId, position, rotation);
            if (go == null)
            {
                Debug.LogError("Failed to network-Instantiate \"" + prefabId + "\".");
                return null;
            }
            int owner = roomObject ? _peer.Room.MasterClientId : _peer.LocalActor;
            int count = go.GetComponentsInChildren<PhotonView>(true).Length;
            int first = _peer.AllocateViewIds(count);
            try
            {
                _peer.SendInstantiate(prefabId, first, owner, position, rotation, roomObject);
            }
            catch (Exception)
            {
                UnityEngine.Object.Destroy(go);
                throw;
            }
            SetUp(go, first, owner, _peer.LocalActor, roomObject);
            return go;
        }

        static void OnRemoteInstantiate(InstantiateCall c)
        {
            GameObject go = PrefabPool.Instantiate(c.PrefabName, c.Position, c.Rotation);
            if (go == null)
            {
                Debug.LogError("Cannot make #" + c.Sender + "'s \"" + c.PrefabName + "\" (view " + c.ViewID + "): not in this instance's prefab pool.");
                return;
            }
            SetUp(go, c.ViewID, c.OwnerActorNr, c.Sender, c.IsRoomObject);
        }

        static void SetUp(GameObject go, int firstViewId, int owner, int creator, bool roomObject)
        {
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            for (int i = 0; i < views.Length; i++)
            {
                views[i].OwnerActorNr = owner;
                views[i].ViewID = firstViewId + i;
            }
            _spawned.Add(new Spawned { Object = go, Creator = creator, RoomObject = roomObject });
            if (!go.activeSelf)
                go.SetActive(true);
        }

        static void DestroySpawned(Func<Spawned, bool> which)
        {
            foreach (Spawned s in _spawned.Where(which).ToList())
            {
                _spawned.Remove(s);
                if (s.Object != null)
                    PrefabPool.Destroy(s.Object);
            }
        }

        internal static void SendRpc(PhotonView view, string methodName, RpcTarget target, object[] parameters)
        {
            object[] args = parameters ?? new object[0];
            bool local = target == RpcTarget.All || target == RpcTarget.AllBuffered
                || (target == RpcTarget.MasterClient && (IsMasterClient || !InRoom));
            if (!InRoom)
            {
                Debug.LogWarning("RPC \"" + methodName + "\" is not sent: not in a room. It runs locally only, if at all.");
                if (local || target == RpcTarget.AllViaServer || target == RpcTarget.AllBufferedViaServer)
                    Invoke(view, methodName, args);
                return;
            }
            if (view.ViewID == 0)
            {
                Debug.LogError("RPC \"" + methodName + "\" on " + view.gameObject.name + " is not sent: its PhotonView has no ViewID.");
                return;
            }
            switch (target)
            {
                case RpcTarget.All:
                case RpcTarget.Others: _peer.SendRpc(view.ViewID, methodName, ReceiverGroup.Others, false, args); break;
                case RpcTarget.AllBuffered:
                case RpcTarget.OthersBuffered: _peer.SendRpc(view.ViewID, methodName, ReceiverGroup.Others, true, args); break;
                case RpcTarget.MasterClient: if (!local) _peer.SendRpc(view.ViewID, methodName, ReceiverGroup.MasterClient, false, args); break;
                case RpcTarget.AllViaServer: _peer.SendRpc(view.ViewID, methodName, ReceiverGroup.All, false, args); break;
                case RpcTarget.AllBufferedViaServer: _peer.SendRpc(view.ViewID, methodName, ReceiverGroup.All, true, args); break;
            }
            if (local)
                Invoke(view, methodName, args);
        }

        static void OnRemoteRpc(RpcCall call)
        {
            PhotonView view = FindView(call.ViewID);
            if (view == null)
            {
                Debug.LogWarning("Received RPC \"" + call.MethodName + "\" from #" + call.Sender + " for view " + call.ViewID + ", which does not exist here.");
                return;
            }
            Invoke(view, call.MethodName, call.Parameters ?? new object[0]);
        }

        // Runs the method on every MonoBehaviour of the view's GameObject that has one taking these arguments.
        static void Invoke(PhotonView view, string methodName, object[] args)
        {
            bool found = false;
            foreach (MonoBehaviour mb in view.GetComponents<MonoBehaviour>())
            {
                if (mb == null)
                    continue;
                MethodInfo m = FindMethod(mb.GetType(), methodName, args);
                if (m == null)
                    continue;
                found = true;
                try { m.Invoke(mb, args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
            if (!found)
            {
                string types = string.Join(", ", args.Select(a => a == null ? "null" : a.GetType().Name));
                Debug.LogError("PhotonView " + view.ViewID + " (" + view.gameObject.name + ") has no RPC method \"" + methodName + "\" taking (" + types + ").");
            }
        }

        static MethodInfo FindMethod(Type type, string name, object[] args)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name)
                        continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != args.Length)
                        continue;
                    bool fits = true;
                    for (int i = 0; i < ps.Length && fits; i++)
                    {
                        Type pt = ps[i].ParameterType;
                        fits = args[i] == null
                            ? !pt.IsValueType || Nullable.GetUnderlyingType(pt) != null
                            : pt.IsInstanceOfType(args[i]);
                    }
                    if (fits)
                        return m;
                }
            }
            return null;
        }
    }
}
