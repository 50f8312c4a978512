// Stand-in for Photon Realtime's Player and Room: the local view of the one room the relay keeps.
// Property changes are sent to the relay and applied here when it echoes them back.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actorNumber, bool isLocal, Hashtable properties)
        {
            ActorNumber = actorNumber;
            IsLocal = isLocal;
            CustomProperties = properties ?? new Hashtable();
        }

        public int ActorNumber { get; }
        public bool IsLocal { get; }

        // The relay keeps no player time-to-live: a player who drops is removed, never kept inactive.
        public bool IsInactive => false;

        public Hashtable CustomProperties { get; }

        /// <summary>True when the change was sent; it applies locally once the relay echoes it.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (propertiesToSet == null || room == null
                || !room.Players.TryGetValue(ActorNumber, out Player current) || !ReferenceEquals(current, this)) return false;
            return PhotonNetwork.Send(Wire.PlayerProps, ActorNumber, propertiesToSet);
        }
    }

    public class Room
    {
        private bool _isOpen;

        internal Room(string name, bool isOpen, Hashtable properties)
        {
            Name = name;
            _isOpen = isOpen;
            CustomProperties = properties ?? new Hashtable();
        }

        public string Name { get; }

        /// <summary>Only the master may change it; the change applies once the relay echoes it.</summary>
        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                if (!ReferenceEquals(PhotonNetwork.CurrentRoom, this) || !PhotonNetwork.IsMasterClient)
                {
                    Debug.LogWarning("Room.IsOpen can only be changed by the master client in the room.");
                    return;
                }
                PhotonNetwork.Send(Wire.SetOpen, value);
            }
        }

        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public Hashtable CustomProperties { get; }

        internal int MasterActor { get; set; }

        /// <summary>True when the change was sent; it applies locally once the relay echoes it.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null || !ReferenceEquals(PhotonNetwork.CurrentRoom, this)) return false;
            return PhotonNetwork.Send(Wire.RoomProps, propertiesToSet);
        }

        internal void ApplyOpen(bool isOpen) => _isOpen = isOpen;
    }
}
