// Stand-in for the Photon cloud room server: a small TCP relay on the loopback interface that keeps
// one room (open flag, properties, players, master, live instantiations, a clock) and forwards what
// the clients send. Stand-in only; the host process starts it and then joins it like any other.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Photon.Realtime
{
    public static class RoomRelay
    {
        private sealed class Peer
        {
            internal int Actor;
            internal TcpClient Client;
            internal NetworkStream Stream;
            internal readonly Hashtable Properties = new Hashtable();
        }

        private sealed class CachedInstantiation
        {
            internal int RootViewId;
            internal int Owner;
            internal object[] Message;
        }

        /// <summary>
        /// Every client lands in this one room under a fixed name, whereas the Photon server hosts
        /// many rooms, each named when it is created.
        /// </summary>
        private const string RoomName = "Room";

        // One lock guards the room and every socket write, so all peers see one order of events.
        private static readonly object _lock = new object();
        private static readonly List<Peer> _peers = new List<Peer>();
        private static readonly List<CachedInstantiation> _instantiations = new List<CachedInstantiation>();
        private static Hashtable _roomProperties = new Hashtable();
        private static TcpListener _listener;
        private static bool _isOpen = true;
        private static int _lastActor;
        private static int _master;

        /// <summary>Listens on 127.0.0.1 at the given port.</summary>
        public static void Start(int port)
        {
            lock (_lock)
            {
                if (_listener != null) throw new InvalidOperationException("The room relay is already running.");
                ResetRoom();
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                _listener = listener;
                new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "Room relay" }.Start();
            }
        }

        public static void Stop()
        {
            lock (_lock)
            {
                if (_listener == null) return;
                _listener.Stop();
                _listener = null;
                foreach (Peer peer in _peers) peer.Client.Close();
                _peers.Clear();
                ResetRoom();
            }
        }

        private static void ResetRoom()
        {
            _roomProperties = new Hashtable();
            _instantiations.Clear();
            _isOpen = true;
            _lastActor = 0;
            _master = 0;
        }

        private static void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                client.NoDelay = true;
                var peer = new Peer { Client = client, Stream = client.GetStream() };
                lock (_lock)
                {
                    if (!ReferenceEquals(listener, _listener))
                    {
                        client.Close();
                        return;
                    }
                    Join(peer);
                }
                new Thread(() => ReadLoop(peer)) { IsBackground = true, Name = "Room relay peer" }.Start();
            }
        }

        private static void ReadLoop(Peer peer)
        {
            try
            {
                var reader = new BinaryReader(peer.Stream);
                while (true)
                {
                    object[] message = Wire.ReadFrame(reader);
                    lock (_lock) Handle(peer, message);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e) { Debug.LogError("Room relay dropped actor " + peer.Actor + ": " + e); }
            // A closed connection is a leave.
            lock (_lock) Leave(peer);
        }

        /// <summary>
        /// Joining ignores the open flag here, so a closed room still takes newcomers; the Photon
        /// server refuses to let a player join a room that is closed.
        /// </summary>
        private static void Join(Peer peer)
        {
            peer.Actor = ++_lastActor;
            _peers.Add(peer);
            if (_master == 0) _master = peer.Actor;
            var players = new object[_peers.Count];
            for (int i = 0; i < _peers.Count; i++) players[i] = new object[] { _peers[i].Actor, _peers[i].Properties };
            Send(peer, new object[] { Wire.Welcome, peer.Actor, RoomName, _isOpen, _roomProperties, players, _master, Environment.TickCount });
            // Live instantiations are replayed before anything else reaches the newcomer.
            foreach (CachedInstantiation cached in _instantiations) Send(peer, cached.Message);
            SendOthers(peer, new object[] { Wire.PlayerJoined, peer.Actor, peer.Properties });
        }

        private static void Leave(Peer peer)
        {
            if (!_peers.Remove(peer)) return;
            peer.Client.Close();
            if (_peers.Count == 0)
            {
                // An empty room ends, as on the real server; the next player starts a fresh one.
                ResetRoom();
                return;
            }
            // The leaver's own objects go with them; room objects stay.
            foreach (CachedInstantiation cached in _instantiations.ToArray())
            {
                if (cached.Owner != peer.Actor) continue;
                _instantiations.Remove(cached);
                SendAll(new object[] { Wire.Destroy, cached.RootViewId });
            }
            if (_master == peer.Actor)
            {
                _master = int.MaxValue;
                foreach (Peer other in _peers) _master = Math.Min(_master, other.Actor);
            }
            SendAll(new object[] { Wire.PlayerLeft, peer.Actor, _master });
        }

        private static void Handle(Peer peer, object[] m)
        {
            switch ((byte)m[0])
            {
                case Wire.RoomProps:
                    _roomProperties.Merge((Hashtable)m[1]);
                    SendAll(m);
                    break;
                case Wire.PlayerProps:
                    Peer target = Find((int)m[1]);
                    if (target == null) break;
                    target.Properties.Merge((Hashtable)m[2]);
                    SendAll(m);
                    break;
                case Wire.SetOpen:
                    // Only the master may open or close the room in this stub; on the Photon
                    // server any player in the room can change the open flag.
                    if (peer.Actor != _master) break;
                    _isOpen = (bool)m[1];
                    SendAll(m);
                    break;
                case Wire.Instantiate:
                {
                    object[] forward = WithSender(m, peer.Actor);
                    _instantiations.Add(new CachedInstantiation { RootViewId = ((int[])m[4])[0], Owner = (int)m[5], Message = forward });
                    SendOthers(peer, forward);
                    break;
                }
                case Wire.Destroy:
                    _instantiations.RemoveAll(c => c.RootViewId == (int)m[1]);
                    SendOthers(peer, m);
                    break;
                case Wire.Serialize:
                    SendOthers(peer, WithSender(m, peer.Actor));
                    break;
                case Wire.Rpc:
                {
                    var forward = new object[] { Wire.Rpc, peer.Actor, m[1], m[2], m[3] };
                    int to = (int)m[4];
                    if (to == Wire.TargetOthers) SendOthers(peer, forward);
                    else
                    {
                        Peer receiver = Find(to == Wire.TargetMaster ? _master : to);
                        if (receiver != null) Send(receiver, forward);
                    }
                    break;
                }
            }
        }

        private static object[] WithSender(object[] m, int actor)
        {
            var forward = new object[m.Length + 1];
            forward[0] = m[0];
            forward[1] = actor;
            Array.Copy(m, 1, forward, 2, m.Length - 1);
            return forward;
        }

        private static Peer Find(int actor)
        {
            foreach (Peer peer in _peers)
                if (peer.Actor == actor) return peer;
            return null;
        }

        private static void Send(Peer peer, object[] message) => Write(peer, Wire.Frame(message));

        private static void SendAll(object[] message)
        {
            byte[] frame = Wire.Frame(message);
            foreach (Peer peer in _peers.ToArray()) Write(peer, frame);
        }

        private static void SendOthers(Peer sender, object[] message)
        {
            byte[] frame = Wire.Frame(message);
            foreach (Peer peer in _peers.ToArray())
                if (peer != sender) Write(peer, frame);
        }

        private static void Write(Peer peer, byte[] frame)
        {
            // A failed write closes the socket; the peer's reader then reports the leave.
            try { peer.Stream.Write(frame, 0, frame.Length); }
            catch (IOException) { peer.Client.Close(); }
            catch (ObjectDisposedException) { }
        }
    }
}
