// Stand-in for PUN's PhotonNetwork and its settings: connecting to the room relay named in the
// settings, the room state, network instantiation and destruction, and the update loop (a
// PhotonHandler on a kept object) that applies relay messages and serializes observed views.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class AppSettings
    {
        /// <summary>The room relay's address (127.0.0.1) and port.</summary>
        public string Server;
        public int Port;
    }

    public class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings();
    }

    public static class PhotonNetwork
    {
        private const int SerializationRate = 10;
        // Room objects are numbered from here; scene views the host numbers stay below it.
        private const int FirstRoomViewId = 500;
        // Player objects are numbered actorNumber * this + n.
        private const int ViewIdsPerActor = 1000;

        private static readonly List<MonoBehaviourPunCallbacks> _callbackTargets = new List<MonoBehaviourPunCallbacks>();
        private static Connection _connection;
        private static PhotonHandler _handler;
        private static Room _room;
        private static Player _localPlayer;
        private static int _serverTimeOffset;
        private static int _highestRoomViewId = FirstRoomViewId - 1;
        private static int _playerViewCount;
        private static float _nextSerializeTime;

        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();

        public static IPunPrefabPool PrefabPool { get; set; }

        public static bool InRoom => _room != null;
        public static Room CurrentRoom => _room;
        public static Player LocalPlayer => _localPlayer;
        public static Player MasterClient => _room != null && _room.Players.TryGetValue(_room.MasterActor, out Player master) ? master : null;
        public static bool IsMasterClient => _room != null && _room.MasterActor == _localPlayer.ActorNumber;

        /// <summary>The relay's clock in milliseconds (its Environment.TickCount).</summary>
        public static int ServerTimestamp => unchecked(Environment.TickCount + _serverTimeOffset);

        /// <summary>Connects to the relay at AppSettings.Server:Port; joining the room completes when
        /// its welcome arrives in a later frame (InRoom turns true).</summary>
        public static bool ConnectUsingSettings()
        {
            // Reaching the relay is enough to enter its one room; in PUN this call only reaches
            // the master server, and a room is entered by a separate JoinRoom, JoinRandomRoom or
            // CreateRoom call.
            if (_connection != null)
            {
                Debug.LogWarning("PhotonNetwork.ConnectUsingSettings: already connected.");
                return false;
            }
            AppSettings settings = PhotonServerSettings.AppSettings;
            var client = new TcpClient { NoDelay = true };
            try { client.Connect(settings.Server, settings.Port); }
            catch (Exception e) when (e is SocketException || e is ArgumentException)
            {
                client.Dispose();
                Debug.LogError("PhotonNetwork could not reach the room relay at " + settings.Server + ":" + settings.Port + ": " + e.Message);
                return false;
            }
            if (_handler == null)
            {
                var go = new GameObject("PhotonMono");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _handler = go.AddComponent<PhotonHandler>();
            }
            _connection = new Connection(client);
            return true;
        }

        /// <summary>Leaves the room; network-instantiated objects are removed and all state cleared.</summary>
        public static void Disconnect()
        {
            Connection connection = _connection;
            _connection = null;
            connection?.Close();
            foreach (PhotonView view in PhotonView.Registered())
            {
                if (!view.NetworkInstantiated) continue;
                view.Unregister();
                if (view.IsInstantiationRoot) PrefabPool.Destroy(view.gameObject);
            }
            // No OnDisconnected callback goes to the registered targets here, unlike PUN.
            _room = null;
            _localPlayer = null;
            _serverTimeOffset = 0;
            _highestRoomViewId = FirstRoomViewId - 1;
            _playerViewCount = 0;
            _nextSerializeTime = 0f;
        }

        /// <summary>Creates a room object, owned by whoever is master. Master client only. Interest
        /// groups are not kept: everyone in the room gets every object.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient)
            {
                Debug.LogError("PhotonNetwork.InstantiateRoomObject(" + prefabName + ") needs the master client in a room.");
                return null;
            }
            return InstantiateOwned(prefabName, position, rotation, data, 0);
        }

        /// <summary>Creates an object owned by the local player.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom)
            {
                Debug.LogError("PhotonNetwork.Instantiate(" + prefabName + ") needs a room.");
                return null;
            }
            return InstantiateOwned(prefabName, position, rotation, data, _localPlayer.ActorNumber);
        }

        /// <summary>Removes a network object here and for everyone; by its owner (the master for
        /// room objects).</summary>
        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            PhotonView view = targetGo.GetComponent<PhotonView>();
            if (view == null || view.ViewID == 0)
            {
                Debug.LogError("PhotonNetwork.Destroy(" + targetGo.name + "): no numbered PhotonView on it.");
                return;
            }
            if (!view.IsMine)
            {
                Debug.LogError("PhotonNetwork.Destroy(" + targetGo.name + "): view " + view.ViewID + " is not ours to destroy.");
                return;
            }
            Send(Wire.Destroy, view.ViewID);
            RemoveLocal(targetGo);
        }

        private static GameObject InstantiateOwned(string prefabName, Vector3 position, Quaternion rotation, object[] data, int owner)
        {
            GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
            PhotonView[] views = ViewsOf(go, prefabName);
            if (views == null) return null;
            var ids = new int[views.Length];
            for (int i = 0; i < ids.Length; i++)
                ids[i] = owner == 0 ? ++_highestRoomViewId : owner * ViewIdsPerActor + ++_playerViewCount;
            // Sent before the callbacks run, so a destroy they trigger reaches the relay after it.
            Send(Wire.Instantiate, prefabName, position, rotation, ids, owner, data);
            Activate(go, views, ids, owner, data, _localPlayer);
            return go;
        }

        private static PhotonView[] ViewsOf(GameObject go, string prefabName)
        {
            if (go == null)
            {
                Debug.LogError("The prefab pool returned nothing for '" + prefabName + "'.");
                return null;
            }
            if (go.GetComponent<PhotonView>() == null)
            {
                Debug.LogError("Prefab '" + prefabName + "' has no PhotonView on its root.");
                PrefabPool.Destroy(go);
                return null;
            }
            // Copies of one prefab list their views in the same order in every process.
            return go.GetComponentsInChildren<PhotonView>(true);
        }

        private static void Activate(GameObject go, PhotonView[] views, int[] ids, int owner, object[] data, Player sender)
        {
            for (int i = 0; i < views.Length; i++) views[i].SetIdentity(ids[i], owner, data, ids[0]);
            go.SetActive(true);
            var info = new PhotonMessageInfo(sender, views[0]);
            foreach (IPunInstantiateMagicCallback callback in go.GetComponents<IPunInstantiateMagicCallback>())
            {
                try { callback.OnPhotonInstantiate(info); }
                catch (Exception e) { Debug.LogError(e); }
            }
        }

        private static void RemoveLocal(GameObject go)
        {
            bool instantiated = go.GetComponent<PhotonView>().NetworkInstantiated;
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true)) view.Unregister();
            // Network-instantiated objects go back through the pool that made them.
            if (instantiated) PrefabPool.Destroy(go);
            else UnityEngine.Object.Destroy(go);
        }

        internal static bool Send(byte op, params object[] values)
        {
            if (_connection == null) return false;
            var message = new object[values.Length + 1];
            message[0] = op;
            values.CopyTo(message, 1);
            return _connection.Send(message);
        }

        internal static void AddCallbackTarget(MonoBehaviourPunCallbacks target)
        {
            if (!_callbackTargets.Contains(target)) _callbackTargets.Add(target);
        }

        internal static void RemoveCallbackTarget(MonoBehaviourPunCallbacks target) => _callbackTargets.Remove(target);

        private static void Notify(Action<MonoBehaviourPunCallbacks> call)
        {
            foreach (MonoBehaviourPunCallbacks target in _callbackTargets.ToArray())
            {
                if (target == null) continue;
                try { call(target); }
                catch (Exception e) { Debug.LogError(e); }
            }
        }

        // ---- update loop (main thread) ----

        internal static void Update()
        {
            Connection connection = _connection;
            while (connection != null && ReferenceEquals(connection, _connection) && connection.Inbox.TryDequeue(out object[] message))
            {
                try { Dispatch(message); }
                catch (Exception e) { Debug.LogError("Photon message " + message[0] + " failed: " + e); }
            }
            if (InRoom && Time.unscaledTime >= _nextSerializeTime)
            {
                _nextSerializeTime = Time.unscaledTime + 1f / SerializationRate;
                SerializeViews();
            }
        }

        internal static void HandlerDestroyed(PhotonHandler handler)
        {
            if (!ReferenceEquals(handler, _handler)) return;
            _handler = null;
            // Nothing would apply the relay's messages any more.
            if (_connection != null) Disconnect();
        }

        private static void Dispatch(object[] m)
        {
            byte op = (byte)m[0];
            if (op == Wire.Welcome)
            {
                Welcome(m);
                return;
            }
            if (op == Wire.Closed)
            {
                Debug.LogWarning("The connection to the room relay closed.");
                Disconnect();
                return;
            }
            if (_room == null) return;
            switch (op)
            {
                case Wire.PlayerJoined:
                {
                    // No OnPlayerEnteredRoom callback runs for the newcomer, unlike PUN.
                    var player = new Player((int)m[1], false, (Hashtable)m[2]);
                    _room.Players[player.ActorNumber] = player;
                    break;
                }
                case Wire.PlayerLeft:
                    PlayerLeft((int)m[1], (int)m[2]);
                    break;
                case Wire.RoomProps:
                    // Merged without the OnRoomPropertiesUpdate callback that PUN raises.
                    _room.CustomProperties.Merge((Hashtable)m[1]);
                    break;
                case Wire.PlayerProps:
                    // No OnPlayerPropertiesUpdate callback either, unlike PUN.
                    if (_room.Players.TryGetValue((int)m[1], out Player target)) target.CustomProperties.Merge((Hashtable)m[2]);
                    break;
                case Wire.SetOpen:
                    _room.ApplyOpen((bool)m[1]);
                    break;
                case Wire.Instantiate:
                    ReceiveInstantiate(m);
                    break;
                case Wire.Destroy:
                {
                    PhotonView view = PhotonView.Find((int)m[1]);
                    if (view != null) RemoveLocal(view.gameObject);
                    break;
                }
                case Wire.Serialize:
                    ReceiveSerialize(PlayerOf((int)m[1]), (int)m[2], (object[])m[3]);
                    break;
                case Wire.Rpc:
                {
                    PhotonView view = PhotonView.Find((int)m[2]);
                    if (view == null) Debug.LogWarning("RPC " + m[3] + " for unknown PhotonView " + m[2] + " dropped.");
                    else view.ExecuteRpc((string)m[3], (object[])m[4], PlayerOf((int)m[1]));
                    break;
                }
            }
        }

        private static void Welcome(object[] m)
        {
            int actor = (int)m[1];
            // Entering the room raises no OnJoinedRoom callback, unlike PUN; callers have to poll
            // InRoom.
            _room = new Room((string)m[2], (bool)m[3], (Hashtable)m[4]) { MasterActor = (int)m[6] };
            foreach (object[] entry in (object[])m[5])
            {
                int number = (int)entry[0];
                _room.Players[number] = new Player(number, number == actor, (Hashtable)entry[1]);
            }
            _localPlayer = _room.Players[actor];
            _serverTimeOffset = (int)m[7];
        }

        private static void PlayerLeft(int actor, int master)
        {
            if (!_room.Players.TryGetValue(actor, out Player left)) return;
            _room.Players.Remove(actor);
            // A change of master raises no OnMasterClientSwitched here, unlike PUN; only
            // OnPlayerLeftRoom is sent.
            _room.MasterActor = master;
            Notify(t => t.OnPlayerLeftRoom(left));
        }

        private static Player PlayerOf(int actor) => _room != null && _room.Players.TryGetValue(actor, out Player player) ? player : null;

        private static void ReceiveInstantiate(object[] m)
        {
            // [op, creator, prefab, position, rotation, ids, owner, data]
            string prefabName = (string)m[2];
            var ids = (int[])m[5];
            int owner = (int)m[6];
            // A new master continues numbering room objects above every id it has seen.
            if (owner == 0)
                foreach (int id in ids) _highestRoomViewId = Math.Max(_highestRoomViewId, id);
            GameObject go = PrefabPool.Instantiate(prefabName, (Vector3)m[3], (Quaternion)m[4]);
            PhotonView[] views = ViewsOf(go, prefabName);
            if (views == null) return;
            if (views.Length != ids.Length)
            {
                Debug.LogError("Prefab '" + prefabName + "' has " + views.Length + " PhotonViews here but " + ids.Length + " at its creator.");
                PrefabPool.Destroy(go);
                return;
            }
            Activate(go, views, ids, owner, (object[])m[7], PlayerOf((int)m[1]));
        }

        private static void SerializeViews()
        {
            foreach (PhotonView view in PhotonView.Registered())
            {
                if (!view.IsMine || view.Synchronization == ViewSynchronization.Off || !view.gameObject.activeInHierarchy
                    || view.ObservedComponents == null || view.ObservedComponents.Count == 0) continue;
                var stream = new PhotonStream(true, null);
                var info = new PhotonMessageInfo(_localPlayer, view);
                try
                {
                    foreach (Component component in view.ObservedComponents)
                        if (component != null && component is IPunObservable observable) observable.OnPhotonSerializeView(stream, info);
                    Send(Wire.Serialize, view.ViewID, stream.ToArray());
                }
                catch (Exception e) { Debug.LogError("Serializing PhotonView " + view.ViewID + " failed: " + e); }
            }
        }

        private static void ReceiveSerialize(Player sender, int viewId, object[] values)
        {
            PhotonView view = PhotonView.Find(viewId);
            if (view == null || view.IsMine || view.ObservedComponents == null) return;
            var stream = new PhotonStream(false, values);
            var info = new PhotonMessageInfo(sender, view);
            foreach (Component component in view.ObservedComponents)
                if (component != null && component is IPunObservable observable) observable.OnPhotonSerializeView(stream, info);
        }

        /// <summary>The socket to the relay: a reader thread queues decoded messages for the main
        /// thread; writes are locked.</summary>
        private sealed class Connection
        {
            private readonly TcpClient _client;
            private readonly NetworkStream _stream;
            private readonly object _writeLock = new object();

            internal readonly ConcurrentQueue<object[]> Inbox = new ConcurrentQueue<object[]>();

            internal Connection(TcpClient client)
            {
                _client = client;
                _stream = client.GetStream();
                new Thread(ReadLoop) { IsBackground = true, Name = "Photon reader" }.Start();
            }

            private void ReadLoop()
            {
                try
                {
                    var reader = new BinaryReader(_stream);
                    while (true)
                    {
                        object[] message = Wire.ReadFrame(reader);
                        // The clock offset is taken as the welcome arrives, not when it is applied.
                        if ((byte)message[0] == Wire.Welcome) message[7] = unchecked((int)message[7] - Environment.TickCount);
                        Inbox.Enqueue(message);
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                catch (Exception e) { Debug.LogError("Photon reader stopped: " + e); }
                Inbox.Enqueue(new object[] { Wire.Closed });
            }

            /// <summary>False when the connection is gone; the reader then reports the close.</summary>
            internal bool Send(object[] message)
            {
                byte[] frame = Wire.Frame(message);
                lock (_writeLock)
                {
                    try
                    {
                        _stream.Write(frame, 0, frame.Length);
                        return true;
                    }
                    catch (IOException) { return false; }
                    catch (ObjectDisposedException) { return false; }
                }
            }

            internal void Close() => _client.Close();
        }
    }

    /// <summary>Runs PhotonNetwork's update loop each frame, on a kept object created on connect.</summary>
    internal sealed class PhotonHandler : MonoBehaviour
    {
        private void Update() => PhotonNetwork.Update();
        private void OnDestroy() => PhotonNetwork.HandlerDestroyed(this);
    }
}
