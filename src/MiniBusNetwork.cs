/*
 * Replicates one MiniBus object over Photon. A runtime builds an inactive base prefab (kinematic
 * rigidbody, PhotonView, transform view and grab components) and registers it in the game's
 * MultiplayerPool cache under a versioned id. When the master client instantiates it, each peer's
 * MiniBusNetworkMember checks the instantiation data, the room session strings, the creator, the
 * local level and scene, and a captured visual template before attaching a MiniBusMonster; any
 * failed check disables that copy instead. After attach, the owner streams MiniBusNetworkSnapshot
 * records, and receivers accept only version-matched records sent by the master. Harmony patches
 * register the prefab after level start, forward player-leave events, and turn weapon hits on the
 * bus into engine damage.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TalbeNo
{
    /// <summary>
    /// Fixed-order wire record: PhotonStream values are read by position, so Write and Read must
    /// list the same fields in the same order and with the same types.
    /// </summary>
    internal struct MiniBusNetworkSnapshot
    {
        internal byte Version;
        internal int Sequence;
        internal byte Phase;
        internal byte Flags;            // bit 0 = Smoke
        internal float AimElapsed;
        internal Vector3 HeadlightTarget;
        internal float RepairRemaining;
        internal int RevCounter;
        internal int BrakeCounter;
        internal int ImpactCounter;
        internal Vector3 ImpactPoint;
        internal bool ImpactHeavy;

        /// <summary>
        /// Only bit 0 is decoded here; any other Flags bits travel unchanged but have no meaning in
        /// this code.
        /// </summary>
        internal bool Smoke => (Flags & 1) != 0;

        /// <summary>
        /// Used when there is no Monster, so the stream still carries a complete record of the
        /// usual shape. HeadlightTarget becomes Vector3.forward instead of the zero vector, and
        /// every other field stays zero or false.
        /// </summary>
        internal static MiniBusNetworkSnapshot Default(int version, int sequence) =>
            new MiniBusNetworkSnapshot
            {
                Version = (byte)version,
                Sequence = sequence,
                Phase = 0,
                Flags = 0,
                HeadlightTarget = Vector3.forward,
            };

        /// <summary>
        /// Sends twelve values; adding or moving one here requires the same change in Read.
        /// </summary>
        internal static void Write(PhotonStream stream, MiniBusNetworkSnapshot snapshot)
        {
            stream.SendNext(snapshot.Version);
            stream.SendNext(snapshot.Sequence);
            stream.SendNext(snapshot.Phase);
            stream.SendNext(snapshot.Flags);
            stream.SendNext(snapshot.AimElapsed);
            stream.SendNext(snapshot.HeadlightTarget);
            stream.SendNext(snapshot.RepairRemaining);
            stream.SendNext(snapshot.RevCounter);
            stream.SendNext(snapshot.BrakeCounter);
            stream.SendNext(snapshot.ImpactCounter);
            stream.SendNext(snapshot.ImpactPoint);
            stream.SendNext(snapshot.ImpactHeavy);
        }

        /// <summary>
        /// Each cast throws if the stream entry at that position has a different type. A version
        /// mismatch still fills the snapshot but returns false, so the caller decides what to do
        /// with it.
        /// </summary>
        internal static bool Read(PhotonStream stream, out MiniBusNetworkSnapshot snapshot)
        {
            snapshot = new MiniBusNetworkSnapshot
            {
                Version = (byte)stream.ReceiveNext(),
                Sequence = (int)stream.ReceiveNext(),
                Phase = (byte)stream.ReceiveNext(),
                Flags = (byte)stream.ReceiveNext(),
                AimElapsed = (float)stream.ReceiveNext(),
                HeadlightTarget = (Vector3)stream.ReceiveNext(),
                RepairRemaining = (float)stream.ReceiveNext(),
                RevCounter = (int)stream.ReceiveNext(),
                BrakeCounter = (int)stream.ReceiveNext(),
                ImpactCounter = (int)stream.ReceiveNext(),
                ImpactPoint = (Vector3)stream.ReceiveNext(),
                ImpactHeavy = (bool)stream.ReceiveNext(),
            };
            // The byte Version is widened and compared with the int constant, so 3 matches and any
            // other value fails.
            return snapshot.Version == MiniBusMpProtocol.Version;
        }
    }

    internal static class MiniBusMpProtocol
    {
        /// <summary>
        /// Written into session tokens, instantiation data and snapshots; every parser here rejects
        /// a different value.
        /// </summary>
        internal const int Version = 3;
        /// <summary>
        /// Key into the pool's ResourceCache; EnsureRegistered refuses to overwrite another object
        /// stored under it.
        /// </summary>
        internal const string PrefabId = "TalbeNo.MiniBus.Patrol.v3";
        internal const string ObjectName = "TalbeNo.MiniBus";
        /// <summary>
        /// Room custom-property keys; the runtime reads the session and early-session keys, and a
        /// replica compares them with the token in its instantiation data.
        /// </summary>
        internal const string SessionKey = "TalbeNo.MPSession.v3";
        internal const string ReadyKey = "TalbeNo.MPReady.v3";
        internal const string EarlySessionKey = "TalbeNo.MPEarly.v1";
        internal const string EarlyReadyKey = "TalbeNo.MPEarlyReady.v1";
        /// <summary>
        /// Parsing uses Split on this character, so a level or scene name containing '|' would
        /// shift every later field.
        /// </summary>
        private const char Sep = '|';

        /// <summary>
        /// Example: level "A", scene "B", timestamp 1234 gives "3|A|B|1234". The timestamp field
        /// makes tokens from separate calls usually differ, so a replica can tell a current token
        /// from an old one.
        /// </summary>
        internal static string CreateSession(string levelName, string sceneName)
        {
            return Version.ToString() + Sep + levelName + Sep + sceneName + Sep + PhotonNetwork.ServerTimestamp;
        }

        /// <summary>
        /// Requires at least four fields, version 3 and non-empty level and scene. The fourth field
        /// is not checked and extra fields are ignored. For "2|A|B|9" it returns false with version
        /// left at 2; for "3|A|B|9" it yields A and B.
        /// </summary>
        internal static bool TryParseSession(string session, out int version, out string levelName, out string sceneName)
        {
            version = 0;
            levelName = null;
            sceneName = null;
            if (string.IsNullOrEmpty(session)) return false;
            string[] parts = session.Split(Sep);
            // If the first field is not an integer, version stays 0.
            if (parts.Length < 4 || !int.TryParse(parts[0], out version)) return false;
            if (version != Version) return false;
            if (string.IsNullOrEmpty(parts[1]) || string.IsNullOrEmpty(parts[2])) return false;
            levelName = parts[1];
            sceneName = parts[2];
            return true;
        }

        /// <summary>
        /// Two-element payload: a boxed int version, then the session string;
        /// TryReadInstantiationData expects exactly this shape.
        /// </summary>
        internal static object[] CreateInstantiationData(string session)
        {
            return new object[] { Version, session };
        }

        /// <summary>
        /// Same four-field shape as CreateSession, with a caller-supplied nonce instead of the
        /// server timestamp.
        /// </summary>
        internal static string CreateEarlySession(string levelName, string sceneName, int nonce)
        {
            return Version.ToString() + Sep + levelName + Sep + sceneName + Sep + nonce;
        }

        /// <summary>
        /// Differs from TryParseSession only by requiring an integer fourth field. A regular
        /// session token also passes, because its timestamp field is an integer too.
        /// </summary>
        internal static bool TryParseEarlySession(string token, out int version, out string levelName, out string sceneName)
        {
            version = 0;
            levelName = null;
            sceneName = null;
            if (string.IsNullOrEmpty(token)) return false;
            string[] parts = token.Split(Sep);
            if (parts.Length < 4 || !int.TryParse(parts[0], out version)) return false;
            if (version != Version) return false;
            if (string.IsNullOrEmpty(parts[1]) || string.IsNullOrEmpty(parts[2])) return false;
            if (!int.TryParse(parts[3], out _)) return false;
            levelName = parts[1];
            sceneName = parts[2];
            return true;
        }

        internal static bool TryReadInstantiationData(object[] data, out string session)
        {
            session = null;
            // Rejects null, any length other than two, and a first entry that is not a boxed int
            // equal to Version.
            if (data == null || data.Length != 2 || !(data[0] is int protocol) || protocol != Version) return false;
            if (!(data[1] is string token) || string.IsNullOrEmpty(token)) return false;
            session = token;
            return true;
        }

        /// <summary>
        /// For logging only: tokens longer than 56 characters are cut to their first 56 plus "...".
        /// </summary>
        internal static string Short(string session) =>
            string.IsNullOrEmpty(session) ? "<none>" : (session.Length > 56 ? session.Substring(0, 56) + "..." : session);
    }

    /// <summary>
    /// Owns the shared base prefab and the pool it was registered in; Template is assigned
    /// elsewhere and is read both here and when a copy attaches.
    /// </summary>
    internal static class MiniBusNetworkRuntime
    {
        internal static ManualLogSource Log;
        internal static MiniBusTemplate Template;

        /// <summary>
        /// Survives scene loads through DontDestroyOnLoad until Dispose destroys it.
        /// </summary>
        static GameObject _prefab;
        /// <summary>
        /// Remembers the last pool seen, so the ready message is logged once per pool instance and
        /// Dispose knows where to unregister.
        /// </summary>
        static MultiplayerPool _registeredPool;

        /// <summary>
        /// Idempotent: the first call builds the prefab and later calls return true at once. The
        /// root starts inactive, so Unity runs no Awake or Start on the template's own components.
        /// </summary>
        internal static bool EnsurePrefab()
        {
            if (_prefab != null) return true;
            GameObject root = new GameObject("TalbeNo.MiniBus.Prefab");
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            Rigidbody rb = root.AddComponent<Rigidbody>();
            // Kinematic and gravity-free, so the base does not simulate itself; motion comes from
            // the attached behaviour or the transform view.
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.None;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            // Only yaw can change; pitch and roll are frozen.
            rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            PhotonView pv = root.AddComponent<PhotonView>();
            pv.Synchronization = ViewSynchronization.UnreliableOnChange;
            // Fixed ownership keeps the creating client as owner, and manual search means only the
            // list assigned below is serialized.
            pv.OwnershipTransfer = OwnershipOption.Fixed;
            pv.observableSearch = PhotonView.ObservableSearch.Manual;
            PhotonTransformView tv = root.AddComponent<PhotonTransformView>();
            MiniBusNetworkMember member = root.AddComponent<MiniBusNetworkMember>();
            // Order matters for serialization: the transform view first, then this member's
            // snapshot.
            pv.ObservedComponents = new List<Component> { tv, member };
            // Falls back to a default size if no template was captured. Each box axis is at least
            // 0.6; for example FinalSize (1.0, 0.4, 2.0) gives a box of (1.0, 0.6, 2.0) with
            // center y 0.3.
            Vector3 size = Template != null ? Template.FinalSize : new Vector3(1.3f, 1.6f, 2.25f);
            float height = Mathf.Max(0.6f, size.y);
            BoxCollider box = root.AddComponent<BoxCollider>();
            box.size = new Vector3(Mathf.Max(0.6f, size.x), height, Mathf.Max(0.6f, size.z));
            // Half the height up, so the box bottom sits at the object's pivot.
            box.center = new Vector3(0f, height * 0.5f, 0f);
            box.enabled = true;
            // NameToLayer returns -1 for an unknown name; the layer is then left at its default.
            int layer = LayerMask.NameToLayer("PhysGrabObject");
            if (layer >= 0) root.layer = layer;
            root.tag = "Phys Grab Object";
            PhysGrabObject physGrab = root.AddComponent<PhysGrabObject>();
            physGrab.massOriginal = 3f;
            root.AddComponent<PhysGrabObjectCollider>();
            // The impact detector is configured not to destroy, hurt players or spawn particles,
            // and it starts disabled.
            PhysGrabObjectImpactDetector impact = root.AddComponent<PhysGrabObjectImpactDetector>();
            impact.destroyDisable = true;
            impact.playerHurtDisable = true;
            impact.particleDisable = true;
            impact.canHurtLogic = false;
            impact.enabled = false;
            _prefab = root;
            Log?.LogInfo("[TalbeNo] MP prefab created id=" + MiniBusMpProtocol.PrefabId
                + " (base only; visual attached locally per peer)");
            return true;
        }

        /// <summary>
        /// Returns false if the prefab can't be built, if the active PrefabPool is not a
        /// MultiplayerPool, or if another object already holds the prefab id. Repeated calls with
        /// the same prefab already cached just return true.
        /// </summary>
        internal static bool EnsureRegistered()
        {
            if (!EnsurePrefab()) return false;
            MultiplayerPool pool = PhotonNetwork.PrefabPool as MultiplayerPool;
            if (pool == null) return false;
            if (!ReferenceEquals(_registeredPool, pool))
            {
                _registeredPool = pool;
                Log?.LogInfo("[TalbeNo] MP pool ready type=" + pool.GetType().Name
                    + " cache=" + pool.ResourceCache.Count
                    + " scene=" + SceneManager.GetActiveScene().name);
            }
            // A cached entry that is our own prefab is fine; any other object under the same id is
            // left in place and registration fails.
            if (pool.ResourceCache.TryGetValue(MiniBusMpProtocol.PrefabId, out GameObject existing) && existing != null)
            {
                if (!ReferenceEquals(existing, _prefab))
                {
                    Log?.LogWarning("[TalbeNo] MP prefab ID collision id="
                        + MiniBusMpProtocol.PrefabId + "; keeping the existing object and failing closed");
                    return false;
                }
            }
            else
            {
                pool.ResourceCache[MiniBusMpProtocol.PrefabId] = _prefab;
                Log?.LogInfo("[TalbeNo] MP prefab registered id=" + MiniBusMpProtocol.PrefabId
                    + " cache=" + pool.ResourceCache.Count
                    + " scene=" + SceneManager.GetActiveScene().name);
            }
            return true;
        }

        /// <summary>
        /// Removes the cache entry only if it still points at our prefab, then clears Template and
        /// destroys the prefab; the next EnsurePrefab builds a new one.
        /// </summary>
        internal static void Dispose()
        {
            if (_registeredPool != null && _prefab != null
                && _registeredPool.ResourceCache.TryGetValue(MiniBusMpProtocol.PrefabId, out GameObject existing)
                && ReferenceEquals(existing, _prefab))
            {
                _registeredPool.ResourceCache.Remove(MiniBusMpProtocol.PrefabId);
            }
            _registeredPool = null;
            Template = null;
            if (_prefab != null)
            {
                UnityEngine.Object.Destroy(_prefab);
                _prefab = null;
            }
        }

        /// <summary>
        /// Returns null when not in a room, when the property is missing or not a string, or when
        /// it is empty, so comparing the result with a real token is false in all those cases.
        /// </summary>
        internal static string ReadRoomSession()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return null;
            if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(MiniBusMpProtocol.SessionKey, out object value)) return null;
            string session = value as string;
            return string.IsNullOrEmpty(session) ? null : session;
        }

        internal static string ReadRoomEarlySession()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return null;
            if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(MiniBusMpProtocol.EarlySessionKey, out object value)) return null;
            string session = value as string;
            return string.IsNullOrEmpty(session) ? null : session;
        }
    }

    /// <summary>
    /// Present on every networked copy. At most one copy per peer becomes Current, and only after a
    /// successful attach.
    /// </summary>
    internal sealed class MiniBusNetworkMember : MonoBehaviourPun, IPunInstantiateMagicCallback, IPunObservable
    {
        /// <summary>
        /// Per-instance write counter; the first record sent carries sequence 1.
        /// </summary>
        int _sequence;
        internal static MiniBusNetworkMember Current { get; private set; }

        internal static void ClearCurrent(MiniBusNetworkMember member)
        {
            if (ReferenceEquals(Current, member)) Current = null;
        }

        internal MiniBusMonster Monster { get; private set; }
        internal bool IsHost { get; private set; }

        /// <summary>
        /// Catches any exception from the setup path so it disables this copy instead of escaping
        /// into Photon's instantiate handling.
        /// </summary>
        public void OnPhotonInstantiate(PhotonMessageInfo info)
        {
            try
            {
                OnPhotonInstantiateCore(info);
            }
            catch (Exception ex)
            {
                ManualLogSource log = MiniBusNetworkRuntime.Log;
                log?.LogError("[TalbeNo] MP instantiate threw: " + ex.GetType().Name + ": " + ex.Message);
                FailClosed(log, photonView != null ? photonView.ViewID : 0, "instantiate exception");
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, which calls FailClosed and leaves
        /// Current unchanged.
        /// </summary>
        void OnPhotonInstantiateCore(PhotonMessageInfo info)
        {
            ManualLogSource log = MiniBusNetworkRuntime.Log;
            PhotonView view = photonView;
            if (view == null)
            {
                log?.LogError("[TalbeNo] MP instantiate without PhotonView; display disabled");
                return;
            }
            if (!MiniBusMpProtocol.TryReadInstantiationData(view.InstantiationData, out string session)
                || !MiniBusMpProtocol.TryParseSession(session, out int protocol, out string levelName, out string sceneName))
            {
                FailClosed(log, view.ViewID, "protocol/data mismatch");
                return;
            }
            // The master skips the session checks. Any other peer accepts a token equal to the
            // room's session property. Otherwise, only while the room is closed and the token
            // parses as an early session, it accepts a token equal to the room's early-session
            // property when this peer is locally early-ready for that level and scene.
            bool viaEarlySession = false;
            if (!PhotonNetwork.IsMasterClient)
            {
                bool viaRoomSession = MiniBusNetworkRuntime.ReadRoomSession() == session;
                if (!viaRoomSession && PhotonNetwork.CurrentRoom != null
                    && !PhotonNetwork.CurrentRoom.IsOpen
                    && MiniBusMpProtocol.TryParseEarlySession(session, out _, out _, out _))
                {
                    viaEarlySession = MiniBusNetworkRuntime.ReadRoomEarlySession() == session
                        && MiniBusMultiplayer.IsLocalEarlyReady(levelName, sceneName);
                }
                if (!viaRoomSession && !viaEarlySession)
                {
                    FailClosed(log, view.ViewID, "stale/unknown room/early session");
                    return;
                }
            }
            // Applies on the master as well: the copy must have been created by the current master
            // client.
            if (info.Sender == null || PhotonNetwork.MasterClient == null
                || info.Sender.ActorNumber != PhotonNetwork.MasterClient.ActorNumber)
            {
                FailClosed(log, view.ViewID, "creator is not the master client");
                return;
            }
            LevelGenerator generator = LevelGenerator.Instance;
            if (generator == null || generator.Level == null)
            {
                FailClosed(log, view.ViewID, "local LevelGenerator is not ready");
                return;
            }
            string localLevel = generator.Level.name;
            string localScene = SceneManager.GetActiveScene().name;
            // Exact string comparison against the level and scene encoded in the token.
            if (localLevel != levelName || localScene != sceneName)
            {
                FailClosed(log, view.ViewID,
                    "level/scene mismatch local=" + localLevel + "/" + localScene
                    + " network=" + levelName + "/" + sceneName);
                return;
            }
            MiniBusTemplate template = MiniBusNetworkRuntime.Template;
            if (template == null)
            {
                FailClosed(log, view.ViewID, "visual template is not captured on this peer");
                return;
            }
            // Unity's overloaded != treats a destroyed Current as null, so only a live earlier
            // instance causes a rejection.
            if (Current != null && Current != this)
            {
                FailClosed(log, view.ViewID, "duplicate MiniBus network instance");
                return;
            }

            // Rebuilds the manual observed list from this copy's own components: the transform
            // view first, then this member if it is found.
            PhotonTransformView transformView = GetComponent<PhotonTransformView>();
            if (transformView != null)
            {
                view.observableSearch = PhotonView.ObservableSearch.Manual;
                var observed = new List<Component> { transformView };
                MiniBusNetworkMember self = GetComponent<MiniBusNetworkMember>();
                if (self != null) observed.Add(self);
                view.ObservedComponents = observed;
            }
            // The role is captured once here and not recomputed later.
            IsHost = PhotonNetwork.IsMasterClient;
            gameObject.name = MiniBusMpProtocol.ObjectName;
            // An exception from AttachNetwork is logged and handled like a null result.
            try { Monster = MiniBusMonster.AttachNetwork(gameObject, template, IsHost, log); }
            catch (Exception ex)
            {
                log?.LogError("[TalbeNo] MP attach threw view=" + view.ViewID + ": " + ex.GetType().Name + ": " + ex.Message);
                Monster = null;
            }
            if (Monster == null)
            {
                FailClosed(log, view.ViewID, "local attachment failed");
                return;
            }
            // Set only after Monster is non-null, so Current always has an attached monster.
            Current = this;
            PhysGrabObject physGrabState = GetComponent<PhysGrabObject>();
            BoxCollider box = GetComponent<BoxCollider>();
            Rigidbody rb = GetComponent<Rigidbody>();
            log?.LogInfo("[TalbeNo] MP attach view=" + view.ViewID
                + " role=" + (IsHost ? "host" : "replica")
                + " owner=" + view.OwnerActorNr + " mine=" + view.IsMine
                + " observed=" + (view.ObservedComponents != null ? view.ObservedComponents.Count : 0)
                + " physGrab=" + (physGrabState != null)
                + " box=" + (box != null && box.enabled)
                + " rbKinematic=" + (rb != null && rb.isKinematic)
                + " layer=" + gameObject.layer + " tag=" + gameObject.tag
                + " level=" + localLevel + " scene=" + localScene
                + " protocol=" + protocol
                + " session=" + MiniBusMpProtocol.Short(session));
        }

        /// <summary>
        /// The writer is the owner, the master that created it under fixed ownership. With no
        /// Monster it sends a Default record, so the stream shape never changes.
        /// </summary>
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            if (stream.IsWriting)
            {
                int sequence = ++_sequence;
                if (Monster != null) Monster.WriteNetworkSnapshot(stream, sequence);
                else MiniBusNetworkSnapshot.Write(stream, MiniBusNetworkSnapshot.Default(MiniBusMpProtocol.Version, sequence));
                return;
            }
            // The record is taken off the stream before any check. When both checks fail, the
            // sender reason is reported rather than the version reason.
            bool read = MiniBusNetworkSnapshot.Read(stream, out MiniBusNetworkSnapshot snapshot);
            if (info.Sender == null || PhotonNetwork.MasterClient == null
                || info.Sender.ActorNumber != PhotonNetwork.MasterClient.ActorNumber)
            {
                Monster?.NetworkSnapshotInvalid("snapshot sender is not the master client");
                return;
            }
            if (!read)
            {
                Monster?.NetworkSnapshotInvalid("snapshot wire version mismatch");
                return;
            }
            // With no Monster, for example after a failed attach, the snapshot is dropped.
            Monster?.ReadNetworkSnapshot(snapshot);
        }

        /// <summary>
        /// Disables a copy without destroying it: empties the observed list, turns off the
        /// transform view, hides the child named "Body" and makes the rigidbody inert. Current is
        /// not touched.
        /// </summary>
        void FailClosed(ManualLogSource log, int viewId, string why)
        {
            log?.LogWarning("[TalbeNo] MP replica disabled view=" + viewId + " reason=" + why);
            PhotonView view = GetComponent<PhotonView>();
            if (view != null) view.ObservedComponents = new List<Component>();
            PhotonTransformView transformView = GetComponent<PhotonTransformView>();
            if (transformView != null) transformView.enabled = false;
            Transform body = transform.Find("Body");
            if (body != null) body.gameObject.SetActive(false);
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = true;
                rb.useGravity = false;
            }
        }

        /// <summary>
        /// Only the copy registered as Current clears it; other copies are ignored. Only replicas
        /// log their destruction.
        /// </summary>
        void OnDestroy()
        {
            if (ReferenceEquals(Current, this))
            {
                if (!IsHost)
                {
                    PhotonView view = photonView;
                    MiniBusNetworkRuntime.Log?.LogInfo("[TalbeNo] MP replica destroyed view=" + (view != null ? view.ViewID : 0));
                }
                Current = null;
            }
        }
    }

    [HarmonyPatch(typeof(NetworkManager), "OnPlayerLeftRoom")]
    internal static class MiniBusPlayerLeavePatch
    {
        /// <summary>
        /// Runs after the game's player-left handler and passes the leaving actor number to the
        /// current monster, if there is one.
        /// </summary>
        static void Postfix(Player otherPlayer)
        {
            if (otherPlayer == null) return;
            MiniBusNetworkMember.Current?.Monster?.NetworkHostPlayerLeft(otherPlayer.ActorNumber);
        }
    }

    [HarmonyPatch(typeof(LevelGenerator), "Start")]
    internal static class MiniBusPoolPatch
    {
        /// <summary>
        /// Registers the prefab after level generation starts, but only when a GameManager exists
        /// and the game is multiplayer or in a room. The result of EnsureRegistered is ignored, and
        /// exceptions are only logged.
        /// </summary>
        static void Postfix()
        {
            try
            {
                if (GameManager.instance == null) return;
                if (!SemiFunc.IsMultiplayer() && !PhotonNetwork.InRoom) return;
                MiniBusNetworkRuntime.EnsureRegistered();
            }
            catch (Exception ex)
            {
                MiniBusNetworkRuntime.Log?.LogWarning("[TalbeNo] MP prefab registration hook failed: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(HurtCollider), "EnemyHurtRigidbody")]
    internal static class MiniBusStunPatch
    {
        /// <summary>
        /// Delegate to the private CanHit method, resolved once when the patch class is
        /// initialized.
        /// </summary>
        private delegate bool CanHitTarget(HurtCollider collider, GameObject target, float cooldown,
            bool raycast, Vector3 position, HurtCollider.HitType type);
        private static readonly CanHitTarget CanHit = AccessTools.MethodDelegate<CanHitTarget>(
            AccessTools.Method(typeof(HurtCollider), "CanHit"));

        /// <summary>
        /// Harmony binds __1 to the patched method's second argument, the rigidbody owner being
        /// hit.
        /// </summary>
        static void Prefix(HurtCollider __instance, PhysGrabObject __1)
        {
            // Only objects carrying a MiniBusMonster are handled, and replicas return early, so
            // damage is applied only on the non-replica side.
            if (__1 == null || !__1.TryGetComponent<MiniBusMonster>(out MiniBusMonster monster)) return;
            if (monster.IsNetworkReplica) return;
            // Nothing to apply if the collider neither stuns, damages, kills nor is a death pit.
            if (!__instance.enemyStun && __instance.enemyDamage <= 0 && !__instance.enemyKill
                && !__instance.deathPit) return;
            if (__instance.enemyDamageCooldown <= 0f) return;
            if (monster.IsOwnTumbleImpact(__instance)) return;
            // CanHit applies the collider's cooldown and optional raycast from the bus's center of
            // mass; a refused hit applies nothing.
            if (!CanHit(__instance, monster.gameObject, __instance.enemyDamageCooldown, __instance.enemyRayCast,
                __1.rb.worldCenterOfMass, HurtCollider.HitType.Enemy)) return;
            // Example: with enemyStun set and enemyStunTime 2, stun is 2. Without enemyStun, an
            // aiming monster gets 1.5 and any other gets 0. The kill flag is true for enemyKill or
            // deathPit.
            float stun = __instance.enemyStun ? __instance.enemyStunTime
                : (monster.IsAiming ? 1.5f : 0f);
            monster.DamageEngine(__instance.enemyDamage, stun, "weapon hit: " + __instance.name,
                __instance.transform.position, __instance.enemyKill || __instance.deathPit);
        }
    }
}
