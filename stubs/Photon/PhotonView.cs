// Stand-in for PUN's PhotonView and what travels with it: view ids and ownership, observed
// components, RPCs, PhotonStream, PhotonMessageInfo, the observe and instantiate callbacks and the
// enums the callers set.
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>
    /// PUN also has ReliableDeltaCompressed and Unreliable synchronization; only these two modes
    /// exist in this stub.
    /// </summary>
    public enum ViewSynchronization { Off, UnreliableOnChange }

    // Ownership never moves in this stand-in; the option is kept for the callers that set it.
    public enum OwnershipOption { Fixed }

    /// <summary>
    /// PUN also has the buffered and via-server targets (AllBuffered, OthersBuffered, AllViaServer,
    /// AllBufferedViaServer); this stub offers only these three.
    /// </summary>
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public interface IPunInstantiateMagicCallback
    {
        void OnPhotonInstantiate(PhotonMessageInfo info);
    }

    /// <summary>
    /// Carries only the sender and the view, while PUN's PhotonMessageInfo also gives the server
    /// time at which the message was sent.
    /// </summary>
    public struct PhotonMessageInfo
    {
        internal PhotonMessageInfo(Player sender, PhotonView view)
        {
            Sender = sender;
            photonView = view;
        }

        public Player Sender { get; }
        public PhotonView photonView { get; }
    }

    /// <summary>The values one view sends per update; read back in the order they were written.</summary>
    public class PhotonStream
    {
        private readonly List<object> _values;
        private int _readIndex;

        internal PhotonStream(bool isWriting, object[] values)
        {
            IsWriting = isWriting;
            _values = values != null ? new List<object>(values) : new List<object>();
        }

        public bool IsWriting { get; }

        public void SendNext(object obj)
        {
            // Writing to a reading stream throws in this stub; PUN logs an error and drops the
            // value instead.
            if (!IsWriting) throw new InvalidOperationException("SendNext on a reading PhotonStream.");
            _values.Add(obj);
        }

        public object ReceiveNext()
        {
            // Reading from a writing stream throws in this stub; PUN logs an error and returns
            // null instead.
            if (IsWriting) throw new InvalidOperationException("ReceiveNext on a writing PhotonStream.");
            if (_readIndex >= _values.Count) throw new InvalidOperationException("ReceiveNext past the last value sent.");
            return _values[_readIndex++];
        }

        internal object[] ToArray() => _values.ToArray();
    }

    public class PhotonView : MonoBehaviour
    {
        /// <summary>
        /// PUN also offers AutoFindActive and AutoFindAll, which gather the observed components by
        /// themselves; here the list must always be filled by hand.
        /// </summary>
        public enum ObservableSearch { Manual }

        // Registered views: scene views the host numbered and views of network-instantiated objects.
        private static readonly Dictionary<int, PhotonView> _views = new Dictionary<int, PhotonView>();
        private static readonly Dictionary<(Type, string), List<MethodInfo>> _rpcMethods = new Dictionary<(Type, string), List<MethodInfo>>();

        public ObservableSearch observableSearch = ObservableSearch.Manual;
        // Serialized so a copy of a prefab keeps its settings and observes its own components.
        [SerializeField] private List<Component> _observedComponents = new List<Component>();
        [SerializeField] private ViewSynchronization _synchronization = ViewSynchronization.UnreliableOnChange;
        [SerializeField] private OwnershipOption _ownershipTransfer = OwnershipOption.Fixed;
        // Identity is per copy: a copy starts unnumbered until the network gives it an id.
        private int _viewId;
        private int _ownerActorNr;
        private object[] _instantiationData;
        // The first view id of the network instantiation this view came from; 0 for scene views.
        private int _instantiationId;

        /// <summary>Setting it (the host, for scene views below 500) registers a room-owned view.</summary>
        public int ViewID
        {
            get => _viewId;
            set => SetIdentity(value, 0, null, 0);
        }

        /// <summary>Room and scene views belong to the master; player views to their creator.</summary>
        public bool IsMine
        {
            get
            {
                if (!PhotonNetwork.InRoom) return false;
                return _ownerActorNr == 0 ? PhotonNetwork.IsMasterClient : _ownerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
            }
        }

        /// <summary>0 for room and scene views.</summary>
        public int OwnerActorNr => _ownerActorNr;

        public object[] InstantiationData => _instantiationData;

        public List<Component> ObservedComponents
        {
            get => _observedComponents;
            set => _observedComponents = value;
        }

        public ViewSynchronization Synchronization
        {
            get => _synchronization;
            set => _synchronization = value;
        }

        public OwnershipOption OwnershipTransfer
        {
            get => _ownershipTransfer;
            set => _ownershipTransfer = value;
        }

        public static PhotonView Find(int viewID) =>
            _views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (!CanSendRpc(methodName)) return;
            switch (target)
            {
                case RpcTarget.All:
                    PhotonNetwork.Send(Wire.Rpc, _viewId, methodName, parameters, Wire.TargetOthers);
                    ExecuteRpc(methodName, parameters, PhotonNetwork.LocalPlayer);
                    break;
                case RpcTarget.Others:
                    PhotonNetwork.Send(Wire.Rpc, _viewId, methodName, parameters, Wire.TargetOthers);
                    break;
                case RpcTarget.MasterClient:
                    if (PhotonNetwork.IsMasterClient) ExecuteRpc(methodName, parameters, PhotonNetwork.LocalPlayer);
                    else PhotonNetwork.Send(Wire.Rpc, _viewId, methodName, parameters, Wire.TargetMaster);
                    break;
            }
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (!CanSendRpc(methodName) || targetPlayer == null) return;
            if (targetPlayer.IsLocal) ExecuteRpc(methodName, parameters, PhotonNetwork.LocalPlayer);
            else PhotonNetwork.Send(Wire.Rpc, _viewId, methodName, parameters, targetPlayer.ActorNumber);
        }

        private bool CanSendRpc(string methodName)
        {
            if (PhotonNetwork.InRoom && _viewId != 0) return true;
            Debug.LogError("RPC " + methodName + " needs a room and a numbered PhotonView (view " + _viewId + ").");
            return false;
        }

        /// <summary>Calls every [PunRPC] method of that name on this object's behaviours whose
        /// parameters fit, with an optional trailing PhotonMessageInfo.</summary>
        internal void ExecuteRpc(string methodName, object[] parameters, Player sender)
        {
            parameters = parameters ?? Array.Empty<object>();
            bool found = false;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo method in RpcMethods(behaviour.GetType(), methodName))
                {
                    ParameterInfo[] declared = method.GetParameters();
                    object[] args;
                    if (declared.Length == parameters.Length) args = parameters;
                    else if (declared.Length == parameters.Length + 1 && declared[declared.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                    {
                        args = new object[declared.Length];
                        parameters.CopyTo(args, 0);
                        args[parameters.Length] = new PhotonMessageInfo(sender, this);
                    }
                    else continue;
                    found = true;
                    try { method.Invoke(behaviour, args); }
                    catch (TargetInvocationException e) { Debug.LogError(e.InnerException ?? e); }
                    catch (ArgumentException e) { Debug.LogError("RPC " + methodName + " argument mismatch: " + e.Message); }
                }
            }
            if (!found) Debug.LogError("PhotonView " + _viewId + " has no [PunRPC] method " + methodName + " taking " + parameters.Length + " arguments.");
        }

        private static List<MethodInfo> RpcMethods(Type type, string methodName)
        {
            if (_rpcMethods.TryGetValue((type, methodName), out List<MethodInfo> methods)) return methods;
            methods = new List<MethodInfo>();
            // An override and the method it overrides count once: the most derived is met first.
            var seen = new HashSet<MethodInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (method.Name == methodName && method.IsDefined(typeof(PunRPC), true) && seen.Add(method.GetBaseDefinition()))
                        methods.Add(method);
            _rpcMethods[(type, methodName)] = methods;
            return methods;
        }

        internal bool NetworkInstantiated => _instantiationId != 0;
        internal bool IsInstantiationRoot => _instantiationId != 0 && _instantiationId == _viewId;

        internal void SetIdentity(int viewId, int ownerActorNr, object[] instantiationData, int instantiationId)
        {
            Unregister();
            _viewId = viewId;
            _ownerActorNr = ownerActorNr;
            _instantiationData = instantiationData;
            _instantiationId = instantiationId;
            if (viewId == 0) return;
            if (_views.TryGetValue(viewId, out PhotonView other) && other != null && !ReferenceEquals(other, this))
                Debug.LogWarning("PhotonView id " + viewId + " was already used by " + other.name + "; " + name + " takes it over.");
            _views[viewId] = this;
        }

        internal void Unregister()
        {
            if (_viewId != 0 && _views.TryGetValue(_viewId, out PhotonView current) && ReferenceEquals(current, this))
                _views.Remove(_viewId);
        }

        /// <summary>The live registered views, in id order.</summary>
        internal static List<PhotonView> Registered()
        {
            var live = new List<PhotonView>();
            var dead = new List<int>();
            foreach (KeyValuePair<int, PhotonView> pair in _views)
            {
                if (pair.Value != null) live.Add(pair.Value);
                else dead.Add(pair.Key);
            }
            foreach (int id in dead) _views.Remove(id);
            live.Sort((a, b) => a._viewId.CompareTo(b._viewId));
            return live;
        }

        private void OnDestroy() => Unregister();
    }
}
