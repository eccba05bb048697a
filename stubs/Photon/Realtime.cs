// Plain stand-in of Photon (PUN 2 / Realtime) for running the plug-in off the game.
// This file: the Photon.Realtime room model (Player, Room), event options and the callback
// interfaces, declared with exactly the members the plug-in uses or implements.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    /// <summary>One player in the room. ActorNumber is the room-wide id (master is 1).</summary>
    public class Player
    {
        internal Room RoomReference;

        public Player(int actorNumber, string nickName, string userId, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName ?? string.Empty;
            UserId = userId;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; internal set; }
        public string NickName { get; internal set; }
        /// <summary>As given to ConnectOffline/HostRoom/JoinRoom; null when none was given.</summary>
        public string UserId { get; internal set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => RoomReference != null && RoomReference.MasterClientId == ActorNumber;

        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }

    /// <summary>The room this instance is in.</summary>
    public class Room
    {
        internal Room(string name, int masterClientId)
        {
            Name = name;
            MasterClientId = masterClientId;
        }

        public string Name { get; }
        public int MasterClientId { get; internal set; }
        /// <summary>Actor number to player, this instance's player included.</summary>
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;

        public Player GetPlayer(int actorNumber)
        {
            Player p;
            return Players.TryGetValue(actorNumber, out p) ? p : null;
        }

        internal void Add(Player p)
        {
            p.RoomReference = this;
            Players[p.ActorNumber] = p;
        }

        public override string ToString() => "Room '" + Name + "' (" + PlayerCount + " players, master #" + MasterClientId + ")";
    }

    /// <summary>Who receives a raised event when no TargetActors are given. Values as Photon's.</summary>
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    /// <summary>Where a raised event goes. TargetActors, when set, wins over Receivers.</summary>
    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    /// <summary>A friend entry (friend lists are not kept by this stand-in; the type exists for the callback).</summary>
    public class FriendInfo
    {
        public string UserId { get; internal set; }
        public bool IsOnline { get; internal set; }
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }
}
