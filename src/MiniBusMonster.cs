/*
 * Runs an enemy vehicle that drives on the navmesh. It patrols, follows loud noises, aims its
 * headlights at a player and charges, and tows large carts into other rooms. It can also be
 * carried or knocked over, and it takes engine damage until it dies and drops an orb. Update runs
 * the per-frame state machine (UpdateBehavior) and the visual chassis. FixedUpdate runs the
 * physical movers: windup, charge, cart alignment, reversing, trailer steering, doors and grab
 * checks. Everything keys off the shared _state and absolute Time.time deadlines. Spawn or
 * AttachNetwork must build the object and call Init first; in multiplayer the host runs combat
 * only, and replicas just replay snapshots sent by the host.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace TalbeNo
{
    /// <summary>
    /// Runs after default-order scripts each frame. Heading is set by hand (the agent has
    /// updateRotation off), and position comes from the NavMeshAgent only while updatePosition is
    /// true. Every manual mover switches updatePosition off first, and ResumePatrol re-syncs the
    /// agent afterwards.
    /// </summary>
    [DefaultExecutionOrder(100)]
    internal sealed class MiniBusMonster : MonoBehaviour
    {
        /// <summary>
        /// The ordinal of each value is sent as a byte in WriteNetworkSnapshot, and
        /// ReadNetworkSnapshot accepts only Patrol..Dead. Reordering or inserting values changes
        /// what replicas decode.
        /// </summary>
        private enum DriveState { Patrol, Investigate, ApproachCart, AlignCart, ReverseToCart, TowCart, LeaveCart,
            Aim, Charge, Braking, Recovering, Stunned, Carried, Landing, Dead }
        /// <summary>
        /// Sight, beam and glare checks all use this 10 m reach.
        /// </summary>
        private const float SightRange = 10f;
        /// <summary>
        /// Aiming lasts 1.2 s before the charge. During it the bus backs up to 0.5 m at 1.2 m/s,
        /// which takes about 0.42 s and so ends before the flash at 0.57 s cuts it off.
        /// </summary>
        private const float AimTime = 1.2f, AimLockTime = 0.35f, WindupDistance = 0.5f, WindupSpeed = 1.2f;
        /// <summary>
        /// At FlashTime the headlight ramp reaches full and the target is staggered; the glare on
        /// the local camera starts 0.3 s into the aim.
        /// </summary>
        private const float FlashTime = 0.57f, GlareStartTime = 0.3f;
        /// <summary>
        /// While driven kinematically, pitch and roll stay frozen so only yaw can change; carried
        /// and knocked-over states clear all constraints.
        /// </summary>
        private const RigidbodyConstraints DrivingConstraints = RigidbodyConstraints.FreezeRotationX |
            RigidbodyConstraints.FreezeRotationZ;
        /// <summary>
        /// ClearDistance casts this much farther than asked and then subtracts it, so the hull
        /// stops 4 cm short of an obstacle.
        /// </summary>
        private const float CollisionSkin = 0.04f;
        /// <summary>
        /// These delegates read non-public game fields by name through Harmony's AccessTools, once
        /// per type, instead of reflecting on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerDisabled =
            AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
        private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> PlayerTumbleBody =
            AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");
        private static readonly AccessTools.FieldRef<PhysGrabber, float> GrabStrengthOverride =
            AccessTools.FieldRefAccess<PhysGrabber, float>("overrideGrabStrength");
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerTumbling =
            AccessTools.FieldRefAccess<PlayerAvatar, bool>("isTumbling");
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerDead =
            AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
        /// <summary>
        /// FloorMask finds ground under the hull. WallMask adds hinges and player-only collision
        /// for blocking casts. PlayerHitMask finds players during a charge, and LooseObjectMask
        /// finds thrown props.
        /// </summary>
        private static readonly int FloorMask = LayerMask.GetMask("Default", "StaticGrabObject");
        private static readonly int WallMask = FloorMask | LayerMask.GetMask("PhysGrabObjectHinge", "PlayerOnlyCollision");
        private static readonly int PlayerHitMask = LayerMask.GetMask("Player", "PhysGrabObject", "PlayerOnlyCollision");
        private static readonly int LooseObjectMask = LayerMask.GetMask("PhysGrabObject");
        /// <summary>
        /// Visual pose of one wheel mesh, recomputed each frame from the hull's travel and turn. It
        /// never affects physics.
        /// </summary>
        private sealed class WheelVisual
        {
            /// <summary>
            /// Centre of the wheel mesh in body-local space: x gives the side (sign) and the
            /// turning lever, z marks front or rear.
            /// </summary>
            public readonly Vector3 Hub;
            public bool IsFront;
            private readonly Transform _wheel;
            /// <summary>
            /// _rest is the captured local rotation. Steering and spin are applied relative to it,
            /// so the mesh's authored orientation is kept.
            /// </summary>
            private readonly Quaternion _rest;
            private readonly Vector3 _axle;
            private readonly float _radius;
            /// <summary>
            /// _meshCentre is the mesh bounds centre scaled into parent units. _hubInParent is
            /// where that centre sits in the parent at rest; Pose keeps it there while rotating.
            /// </summary>
            private readonly Vector3 _meshCentre;
            private readonly Vector3 _hubInParent;
            /// <summary>
            /// Accumulated roll in degrees, wrapped to [0, 360).
            /// </summary>
            private float _spin;

            public WheelVisual(Transform wheel, Transform body, Vector3 axle, float radius)
            {
                _wheel = wheel;
                _rest = wheel.localRotation;
                // Orient the axle with the body's right at capture, robust to mirroring.
                _axle = Vector3.Dot(wheel.TransformVector(axle), body.right) >= 0f ? axle : -axle;
                _radius = radius;
                var mesh = wheel.GetComponent<MeshFilter>()?.sharedMesh;
                var centre = mesh != null ? mesh.bounds.center : Vector3.zero;
                // Local rotation acts after local scale, so the offset is scaled here to rotate
                // about the true mesh centre in parent space.
                _meshCentre = Vector3.Scale(wheel.localScale, centre);
                _hubInParent = wheel.localPosition + _rest * _meshCentre;
                // Goes through world space so any transforms between the wheel and the body are
                // folded into the body-local hub.
                Hub = body.InverseTransformPoint(wheel.TransformPoint(centre));
            }

            /// <summary>
            /// travel is the signed forward distance this frame in metres, turnRadians is the
            /// hull's yaw change this frame, and steer is the smoothed steering angle in degrees.
            /// </summary>
            public void Pose(Transform body, float travel, float turnRadians, float steer)
            {
                if (_wheel == null) return;
                var parent = _wheel.parent;
                // A near-zero radius would blow up the spin division, so such wheels keep their
                // current spin.
                if (_radius > 0.001f)
                {
                    // A turning wheel rolls through a circular arc of radius |Hub.x| about the
                    // pivot at (Hub.x, 0, 0); the yaw share is capped by the distance travelled.
                    var chord = Mathf.Abs(travel) * 0.65f;
                    // Example: a wheel at Hub.x = 0.6 during a 0.05 rad turn would add -0.03 m.
                    // With travel 0.02 the cap is 0.013, so only -0.013 m is added. A turn on the
                    // spot therefore barely spins the wheels.
                    var yawTravel = Mathf.Clamp(-turnRadians * Hub.x, -chord, chord);
                    // Arc length over radius gives radians. For example, 0.05 m on a 0.25 m wheel
                    // gives 0.2 rad, about 11.5 degrees added.
                    _spin = Mathf.Repeat(_spin + ((travel + yawTravel) / _radius) * Mathf.Rad2Deg, MaxWheelSpinDeg);
                }
                var yaw = Quaternion.identity;
                if (IsFront)
                {
                    // The outer and inner wheels take slightly different angles at full lock.
                    var fraction = steer / 22f;
                    var bias = 1f + Mathf.Sign(Hub.x) * fraction * 0.14f;
                    // The steering axis is the body's up expressed in the wheel parent's space, so
                    // the wheel yaws about the hull's vertical even when its parent is tilted.
                    yaw = Quaternion.AngleAxis(steer * bias, parent.InverseTransformDirection(body.up));
                }
                // The order matters: steer yaw in parent space, then the rest pose, then spin
                // about the axle in wheel space.
                var local = yaw * _rest * Quaternion.AngleAxis(_spin, _axle);
                var bodyHub = body.localPosition + body.localRotation * Hub;
                // When the body is raised or lowered relative to its holder, the wheel moves 65%
                // of the way back toward its rest height, limited to 7 cm. Example: a body 0.1 m
                // high gives a correction of -0.065 m, so the wheels stay near the ground.
                var correction = Mathf.Clamp((Hub.y - bodyHub.y) * 0.65f, -0.07f, 0.07f);
                var correctionInWheel = parent.InverseTransformVector(body.parent.up * correction);
                // Subtracting the rotated mesh centre makes the rotation pivot about the hub
                // rather than the transform origin.
                _wheel.SetLocalPositionAndRotation(_hubInParent + correctionInWheel - local * _meshCentre, local);
            }
        }

        /// <summary>
        /// Shared result buffers for the non-alloc physics queries. Line-of-sight helpers treat a
        /// completely full buffer as blocked, because some hits may have been dropped.
        /// </summary>
        private readonly RaycastHit[] _worldHits = new RaycastHit[24];
        private readonly Collider[] _overlaps = new Collider[48];
        /// <summary>
        /// Players already hit in the current charge. It is cleared when an aim starts and again
        /// when the charge starts, so each player takes at most one hit per charge.
        /// </summary>
        private readonly HashSet<PlayerAvatar> _chargeHits = new HashSet<PlayerAvatar>();
        /// <summary>
        /// Tumbles this bus caused, each with an expiry 1.5 s after the tumble. IsOwnTumbleImpact
        /// prunes entries as it reads them.
        /// </summary>
        private readonly Dictionary<PlayerTumble, float> _ownTumbleUntil = new Dictionary<PlayerTumble, float>();
        private ManualLogSource _log;
        private NavMeshAgent _agent;
        private Transform _body;
        private BoxCollider _bodyCollider;
        private WheelVisual[] _wheels;
        private int _frontWheelCount;
        /// <summary>
        /// Level path points copied once in Init; PickTarget samples them at random.
        /// </summary>
        private Vector3[] _patrolPoints;
        private Vector3 _spawnPosition;
        /// <summary>
        /// Hull position from the previous chassis update. UpdateChassis uses it for motion and
        /// steering; CheckNavigationCartContact uses it to find the last contact-free point.
        /// </summary>
        private Vector3 _lastPosition;
        /// <summary>
        /// Position at the last stuck check; UpdatePatrol compares against it every 1.5 s.
        /// </summary>
        private Vector3 _stuckAnchor;
        /// <summary>
        /// Changed through SetState, except on replicas, which copy the phase from snapshots.
        /// </summary>
        private DriveState _state;
        private Rigidbody _rigidbody;
        private PhysGrabObject _grab;
        private MiniBusEffects _effects;
        private PlayerAvatar _attackTarget;
        /// <summary>
        /// Flat heading locked in by the aim; windup, charge, flash push and door probing all use
        /// it.
        /// </summary>
        private Vector3 _chargeDirection;
        private Vector3 _headlightTarget;
        /// <summary>
        /// Last known good driving position; landing falls back to it when no floor is found.
        /// </summary>
        private Vector3 _lastDrivenPosition;
        private float _aimElapsed;
        private float _windupRemaining;
        private float _chargeSpeed;
        private float _chargeRemaining;
        /// <summary>
        /// These timers hold absolute Time.time deadlines, not durations.
        /// </summary>
        private float _recoveryUntil;
        private float _stunnedUntil;
        private float _repairUntil;
        private float _nextAttack;
        private float _landingStarted;
        private float _grabPullTime;
        private float _nextPerception;
        private float _nextImpactStun;
        /// <summary>
        /// Ensures the headlight stagger fires once per aim.
        /// </summary>
        private bool _flashHitPlayer;
        private bool _knockedOver;
        /// <summary>
        /// A knockover's horizontal push. UpdateLanding consumes it on its first frame and zeroes
        /// it.
        /// </summary>
        private Vector3 _knockoverPush;
        /// <summary>
        /// Engine hit points. Smoke starts at a quarter (30) and death at zero.
        /// </summary>
        private int _engineHealth = 120;
        private const int EngineMaxHealth = 120;
        private const float DeathEffectTime = 1.3f;
        private const float InvestigationRange = 14f;
        private const float InvestigationTravelTime = 9f;
        private const float InvestigationScanTime = 2.4f;
        /// <summary>
        /// _deathStarted guards DestroyEngine against re-entry. _deathDespawned stops the delayed
        /// despawn and ends IsDeathAnimating.
        /// </summary>
        private bool _deathStarted;
        private bool _deathDespawned;
        private bool _orbDropped;
        private string _levelName = "?";
        /// <summary>
        /// The level generator alive at death. A despawn after a level change is skipped by
        /// comparing against it.
        /// </summary>
        private LevelGenerator _deathGenerator;
        private float _investigateUntil;
        private float _scanStarted;
        private Quaternion _scanFacing;
        private Vector3 _investigateTarget;
        /// <summary>
        /// Earliest time a new noise can be taken, 0.8 s after the last accepted one.
        /// </summary>
        private float _nextNoise;
        private float _stuckTimer;
        /// <summary>
        /// Grows every patrol frame; a new target may be picked only after it passes 0.5 s.
        /// </summary>
        private float _repathCooldown;
        /// <summary>
        /// Distance accumulated from plausible per-frame motion, used in the stall and move
        /// diagnostics.
        /// </summary>
        private float _travelled;
        /// <summary>
        /// One-shot flags that keep each diagnostic log to a single line per bus.
        /// </summary>
        private bool _moveLogged;
        private bool _navWarned;
        private bool _targetWarned;
        private bool _stallWarned;
        private bool _steerLogged;
        /// <summary>
        /// Grows for as long as the bus patrols; the stall warning fires once it passes 15 s with
        /// under 0.5 m travelled.
        /// </summary>
        private float _idleTimer;
        /// <summary>
        /// Exponentially smoothed steering angle in degrees, shared by wheel poses and the body
        /// tilt.
        /// </summary>
        private float _steer;
        private float _lastHeading;
        private const float MoveFactDistance = 2f;
        /// <summary>
        /// TrudgeGrabForce (21) is the threshold both for the summed pull that starts a carry and
        /// for the summed capacity that keeps it going; the pull must last TrudgeGrabTime (0.5 s).
        /// </summary>
        private const float TrudgeMass = 3f;
        private const float TrudgeGrabForce = 21f;
        private const float TrudgeGrabTime = 0.5f;
        /// <summary>
        /// The charge reaches 8 m/s at 18 m/s² over at most 12 m. Stopping from 8 m/s needs 64 / 36
        /// ≈ 1.78 m, so braking at 2.1 m left fits inside the distance.
        /// </summary>
        private const float ChargeSpeed = 8f;
        private const float ChargeAcceleration = 18f;
        private const float ChargeDistance = 12f;
        private const float ChargeBrakeDistance = 2.1f;
        private const float BrakeRecovery = 1.6f;
        /// <summary>
        /// A charge deals 20 damage, hitting a wall stuns for 5 s, and a new attack waits 3 s after
        /// a stun or recovery ends.
        /// </summary>
        private const int ChargeDamage = 20;
        private const float ChargeReach = 0.5f;
        private const float WallStunTime = 5f;
        private const float AttackCooldown = 3f;
        /// <summary>
        /// The steer limit is 22 degrees and the body roll limit is 7 degrees. SteerResponse is the
        /// exponential rate at which _steer chases its target.
        /// </summary>
        private const float MaxSteerDeg = 22f;
        private const float MaxRollDeg = 7f;
        private const float SteerResponse = 6f;
        /// <summary>
        /// Wheels whose hub lies within 0.2 m of the foremost hub along z count as steering front
        /// wheels.
        /// </summary>
        private const float FrontAxleTolerance = 0.2f;
        private const float MaxWheelSpinDeg = 360f;
        /// <summary>
        /// Doors are probed every 0.1 s in a box reaching 0.85 m ahead. A pushed door is topped up
        /// to 4.5 rad/s about its hinge.
        /// </summary>
        private const float DoorProbeInterval = 0.1f;
        private const float DoorCastDistance = 0.85f;
        private const float DoorAngularSpeed = 4.5f;
        private const float PatrolSpeed = 2.2f;
        /// <summary>
        /// Carts are noticed within 10 m. After a release a cart is skipped for 10 s if it was
        /// hitched (3 s otherwise), or 45 s after a finished tow or death.
        /// </summary>
        private const float CartSightRange = 10f;
        private const float CartRetryDelay = 10f;
        private const float CartRecoveryDelay = 45f;
        /// <summary>
        /// A player detaches a towed cart by pulling with capacity and strength of at least 18 for
        /// 0.35 s.
        /// </summary>
        private const float CartDetachForce = 18f;
        private const float CartDetachTime = 0.35f;
        /// <summary>
        /// The bus leaves a released cart for up to 9 s; no progress for 4 s counts as a stuck
        /// cart.
        /// </summary>
        private const float CartDepartureTime = 9f;
        private const float CartStuckTime = 4f;
        /// <summary>
        /// ReverseSpeed is the backing speed onto the hitch. The CartTurn values limit the cart's
        /// yaw rate (rad/s) and yaw acceleration while aligning.
        /// </summary>
        private const float ReverseSpeed = 1.15f;
        private const float CartTurnSpeed = 3.4f;
        private const float CartTurnAcceleration = 24f;
        /// <summary>
        /// Tow speed drops from 1.65 toward 0.35 m/s as the hitch gap grows. Traction pauses at a
        /// 0.9 m gap and resumes at 0.65 m, and a gap over 1.2 m for 0.15 s ends the tow.
        /// </summary>
        private const float TowSpeed = 1.65f;
        private const float TowCatchUpSpeed = 0.35f;
        private const float TowPauseGap = 0.9f;
        private const float TowResumeGap = 0.65f;
        private const float TowGapLimit = 1.2f;
        private const float TowGapGrace = 0.15f;
        /// <summary>
        /// After a local tow stage arrives, the cart must settle at least 0.5 s, and at most 2 s,
        /// before a longer route is tried.
        /// </summary>
        private const float LocalArrivalSettleMin = 0.5f;
        private const float LocalArrivalSettleTimeout = 2f;
        /// <summary>
        /// Room routes shorter than 10 m are rejected. Relaxed clearance shrinks the swept box to
        /// 85%.
        /// </summary>
        private const float MinTowRouteLength = 10f;
        private const float RelaxedRouteClearance = 0.85f;
        /// <summary>
        /// The hitch ball sits 0.23 m behind the rear face. Separately, a stage is looked for
        /// beyond each dock at the three listed distances.
        /// </summary>
        private const float HitchReach = 0.23f;
        private const float CartStageOffset = 0.95f;
        /// <summary>
        /// A cart slower than 0.35 m/s counts as parked.
        /// </summary>
        private const float ParkSpeed = 0.35f;
        /// <summary>
        /// Path points farther than 50 m from the player are shuffled among themselves first when
        /// picking a tow room.
        /// </summary>
        private const float HiddenPreferredDistance = 50f;
        /// <summary>
        /// The cart's current grab displacement, read as the direction and strength of a player's
        /// pull on it.
        /// </summary>
        private static readonly AccessTools.FieldRef<PhysGrabObject, Vector3> CartPull =
            AccessTools.FieldRefAccess<PhysGrabObject, Vector3>("grabDisplacementCurrent");
        private static readonly int RoomMask = LayerMask.GetMask("RoomVolume");
        private static readonly int TowRouteMask = LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge");
        /// <summary>
        /// Arcs around the cart, from straight out to directly opposite. Each gets a small score
        /// penalty per degree, so nearer arcs win ties.
        /// </summary>
        private static readonly float[] CartStageAngles = { 0f, -38f, 38f, -75f, 75f, -120f, 120f, 180f };
        private static readonly float[] CartStageDistances = { 0.95f, 0.52f, 1.35f };
        /// <summary>
        /// Local stage distances run longest first, and the first fitting candidate is returned, so
        /// the longest workable pull wins. Angles alternate left and right around straight ahead.
        /// </summary>
        private static readonly float[] LocalTowDistances = { 6f, 4.5f, 3.5f, 2.5f, 1.6f };
        private static readonly float[] LocalTowAngles = { 0f, -25f, 25f, -50f, 50f, -65f, 65f };
        private static readonly int CartLayer = LayerMask.GetMask("PhysGrabObjectCart");
        /// <summary>
        /// Loose props are included only so the cast can reach cart parts; non-cart hits are
        /// filtered out through CartBody.
        /// </summary>
        private static readonly int CartQueryMask = CartLayer | LooseObjectMask;
        /// <summary>
        /// Everything that can hide a player from the hull or a camera from the lights, players
        /// excluded by PlayerForCollider.
        /// </summary>
        private static readonly int BodyCoverMask = LayerMask.GetMask("Default", "PhysGrabObject",
            "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");

        /// <summary>
        /// Result of TryCartApproach: the cart centre when planned, the stage point beyond the
        /// dock, and the agent path to it.
        /// </summary>
        private struct CartApproach
        {
            public Vector3 Center;
            public Vector3 Stage;
            public NavMeshPath Path;
        }
        private static readonly int DoorQueryMask = LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge");
        /// <summary>
        /// Doors already torqued in the current probe, so each door is pushed once per 0.1 s tick.
        /// </summary>
        private readonly HashSet<DirtFinderMapDoor> _pushedDoors = new HashSet<DirtFinderMapDoor>();
        /// <summary>
        /// Collider pairs this bus set to ignore each other. Only these are restored, so ignores
        /// made elsewhere are left alone.
        /// </summary>
        private readonly List<(Collider Body, Collider Panel)> _doorPassages = new List<(Collider, Collider)>();
        private PhysGrabCart _cart;
        private PhysGrabObject _cartGrab;
        private Collider[] _cartColliders;
        private Transform _cartHandle;
        /// <summary>
        /// The joint on the cart that ties its handle to the bus; non-null means a tow is in
        /// progress.
        /// </summary>
        private ConfigurableJoint _hitch;
        private Vector3 _cartStage;
        private Vector3 _cartApproachCenter;
        private Vector3 _cartAlignmentStart;
        private Vector3 _cartAlignmentHeading;
        /// <summary>
        /// Sign (+1 or -1) of the preferred cart yaw during alignment; it may flip once per
        /// alignment.
        /// </summary>
        private float _cartRotationDirection;
        private float _cartLastYaw;
        private float _cartLastTurnProgress;
        private bool _cartTriedOtherTurn;
        private Vector3 _cartProgressPosition;
        private Vector3 _cartTowStart;
        private float _nextCartScan;
        private float _cartLastProgress;
        private float _cartStageStarted;
        private float _nextReverseBeep;
        private float _cartDetachPullTime;
        private float _cartDepartureUntil;
        private float _cartNextReplan;
        /// <summary>
        /// Room or local replans left in this tow; set to 2 at hitching.
        /// </summary>
        private int _towReroutesLeft;
        /// <summary>
        /// Target room of the current tow; null while on a local pull stage.
        /// </summary>
        private RoomVolume _towRoom;
        private bool _towLocalStage;
        private bool _towUsedLocalStage;
        private bool _towRouteRelaxed;
        private float _towRouteLength;
        private int _towRouteTurns;
        private float _towLocalArrivalAt;
        private float _towLocalArrivalGap;
        private bool _towTractionPaused;
        private float _towGapOverTime;
        /// <summary>
        /// Per-cart time before which TryStartCartTask ignores it, keyed by instance ID.
        /// </summary>
        private readonly Dictionary<int, float> _cartRetryAfter = new Dictionary<int, float>();
        /// <summary>
        /// Stage points that failed for the current cart. Later plans avoid points within 0.8 m of
        /// them, and three failures end the task.
        /// </summary>
        private readonly List<Vector3> _failedCartStages = new List<Vector3>();
        /// <summary>
        /// States in which the agent moves the hull and the heading follows its desired velocity.
        /// </summary>
        private bool UsesPathHeading => _state == DriveState.Patrol || _state == DriveState.Investigate ||
                                       _state == DriveState.ApproachCart || _state == DriveState.TowCart ||
                                       _state == DriveState.LeaveCart;

        /// <summary>
        /// Returns true only when Update should run patrol logic afterwards. The order of the
        /// checks sets priority: death, carry and landing, stun, network combat, attack phases,
        /// cart work, cart sighting, player sighting, investigation.
        /// </summary>
        private bool UpdateBehavior()
        {
            if (_state == DriveState.Dead) return false;
            // Smoke shows while carried, knocked over, stunned outside the repair window, or at 30
            // hit points or fewer (120 / 4).
            _effects.SetSmoke(_state == DriveState.Carried || _knockedOver ||
                              (Time.time < _stunnedUntil && Time.time >= _repairUntil) ||
                              _engineHealth <= EngineMaxHealth / 4);
            // Carry and landing are handled entirely by physics in FixedUpdate.
            if (_state == DriveState.Carried || _state == DriveState.Landing) return false;
            // Every state from here on drives kinematically, so a leftover dynamic body is
            // switched back.
            if (!_rigidbody.isKinematic) SetPhysicsDriven(false);
            if (_state == DriveState.Stunned)
            {
                if (Time.time >= _stunnedUntil)
                {
                    _effects.SetSmoke(false);
                    if (_networkHost) _log.LogInfo("[TalbeNo] MP FX host repair finished");
                    ResumePatrol("stun expired");
                }
                return false;
            }
            // A networked bus hunts only: it tows no carts and follows no noises.
            if (_networkCombatOnly) return UpdateNetworkCombat();
            if (_state == DriveState.Aim)
            {
                UpdateAim();
                return false;
            }
            // Charge and braking move in FixedUpdate; nothing is decided here until they end.
            if (_state == DriveState.Charge || _state == DriveState.Braking) return false;
            if (_state == DriveState.Recovering)
            {
                if (Time.time >= _recoveryUntil) ResumePatrol("recovered after braking");
                return false;
            }
            if (_state == DriveState.LeaveCart)
            {
                UpdateCartDeparture();
                return false;
            }
            if (IsCartTask)
            {
                UpdateCartTask();
                return false;
            }
            // Returning true lets Update try to warp the agent back near the spawn point.
            if (!_agent.isOnNavMesh) return true;
            // A cart plan is checked before sight in the same frame, so starting a tow wins over a
            // player seen that tick. The scan itself runs only every 0.75 s.
            if (TryStartCartTask())
            {
                _effects.SetHeadlights(0f);
                return false;
            }

            if (Time.time >= _nextPerception)
            {
                // Sight is sampled every 0.1 s.
                _nextPerception = Time.time + 0.1f;
                // _nextAttack holds sighting back during cooldowns set by recovery, stuns and
                // broken aims.
                if (Time.time >= _nextAttack && TryFindVisibleTarget(out var target, out var point))
                {
                    StartAim(target, point);
                    return false;
                }
            }
            if (_state == DriveState.Investigate)
            {
                UpdateInvestigation();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Multiplayer host loop. Only patrol and the attack states run here; any other state, such
        /// as an investigation, is dropped back to patrol on the next frame.
        /// </summary>
        private bool UpdateNetworkCombat()
        {
            UpdateHostNetworkVisuals();
            if (_state == DriveState.Aim)
            {
                UpdateAim();
                return false;
            }
            if (_state == DriveState.Charge || _state == DriveState.Braking) return false;
            if (_state == DriveState.Recovering)
            {
                if (Time.time >= _recoveryUntil) ResumePatrol("recovered after braking");
                return false;
            }
            if (_state != DriveState.Patrol)
            {
                ResumePatrol("network combat: non-patrol state reset");
                return true;
            }
            if (!_agent.isOnNavMesh) return true;
            if (Time.time >= _nextPerception)
            {
                _nextPerception = Time.time + 0.1f;
                if (Time.time >= _nextAttack && TryFindVisibleTarget(out var target, out var point))
                {
                    StartAim(target, point);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Single player always considers the local player. In multiplayer only the master client
        /// chooses, taking the nearest visible active player by squared distance.
        /// </summary>
        private bool TryFindVisibleTarget(out PlayerAvatar target, out Vector3 point)
        {
            target = null;
            point = default;
            if (!SemiFunc.IsMultiplayer())
            {
                target = LocalPlayer();
                return CanSeePlayer(target, out point);
            }
            // Non-master clients never pick targets.
            if (!SemiFunc.IsMasterClient()) return false;
            var players = SemiFunc.PlayerGetList();
            if (players == null) return false;
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (!IsActiveTarget(player)) continue;
                if (!CanSeePlayer(player, out var candidatePoint)) continue;
                float distance = (player.transform.position - transform.position).sqrMagnitude;
                if (distance >= nearest) continue;
                nearest = distance;
                target = player;
                point = candidatePoint;
            }
            return target != null;
        }

        /// <summary>
        /// A target needs a live, enabled avatar with a vision transform to aim at.
        /// </summary>
        private static bool IsActiveTarget(PlayerAvatar player)
        {
            return player != null && !PlayerDisabled(player) && !PlayerDead(player) &&
                   player.PlayerVisionTarget != null && player.PlayerVisionTarget.VisionTransform != null;
        }

        /// <summary>
        /// Remote players are aimed and hit half a metre above their root position.
        /// </summary>
        private static Vector3 NetworkPlayerPoint(PlayerAvatar player)
        {
            return player.transform.position + Vector3.up * 0.5f;
        }

        /// <summary>
        /// Physics-step work in priority order. Doors are probed before any move so passages exist
        /// this step. A carry or release returns early, and landing skips the attack and cart
        /// movers. Replicas do none of this.
        /// </summary>
        private void FixedUpdate()
        {
            if (_agent == null || _state == DriveState.Dead || _networkReplica) return;
            if (HostGenerationBlocked()) { return; }
            UpdateDoors();
            if (UpdateGrab()) return;
            if (_state == DriveState.Landing) { UpdateLanding(); return; }
            CheckLooseObjectImpact();
            if (_state == DriveState.Aim)
            {
                MoveWindup();
            }
            if (_state == DriveState.Charge || _state == DriveState.Braking) MoveCharge();
            if (_state == DriveState.AlignCart) AlignCart();
            if (_state == DriveState.ReverseToCart) MoveReverse();
            // A cart pulled off the hitch this step is not steered.
            if (_state == DriveState.TowCart && !TryDetachCart()) SteerTrailer();
        }

        /// <summary>
        /// Clears every side effect that outlives the component: the hitch, ignored door collisions
        /// and looping effects. Setting _deathDespawned also stops a pending DeathDespawn from
        /// acting.
        /// </summary>
        private void OnDisable()
        {
            _deathDespawned = true;
            ReleaseCart(0f, true);
            RestoreDoorCollisions(true);
            _grabPullTime = 0f;
            _effects?.SetHeadlights(0f);
            _effects?.StopHeadlightGlare();
            _effects?.SetSmoke(false);
            _effects?.StopEngine();
            _effects?.StopDriveLoop();
        }

        /// <summary>
        /// A carry cancels any cart and attack, hands the body to physics, and remembers where it
        /// was driving in case the landing finds no floor.
        /// </summary>
        private void BeginCarry()
        {
            _knockoverPush = Vector3.zero;
            _lastDrivenPosition = transform.position;
            ReleaseCart(0f, true);
            EndAttack();
            SuspendNavigation(true);
            SetPhysicsDriven(true);
            SetState(DriveState.Carried, "grabbed");
            _effects.SetSmoke(true);
        }

        /// <summary>
        /// Landing has to see the body settle on floor that lies on the navmesh, else it times out.
        /// A knockover first launches the bus: 0.1 m up, velocity push × 1.75 + 2.3 up, and a spin
        /// about the horizontal axis across the push at 5.5 rad/s.
        /// </summary>
        private void UpdateLanding()
        {
            if (_knockoverPush.sqrMagnitude > 0f)
            {
                _rigidbody.WakeUp();
                _rigidbody.position += Vector3.up * 0.1f;
                _rigidbody.linearVelocity = _knockoverPush * 1.75f + Vector3.up * 2.3f;
                _rigidbody.angularVelocity = Vector3.Cross(Vector3.up, _knockoverPush) * 5.5f;
                _knockoverPush = Vector3.zero;
            }
            float elapsed = Time.time - _landingStarted;
            Vector3 position = _rigidbody.position;
            // A knocked-over bus waits 0.9 s and searches 0.95 m down; a dropped bus waits 0.18 s
            // and searches 0.2 m.
            float settleDelay = _knockedOver ? 0.9f : 0.18f;
            if (elapsed < settleDelay) return;
            if (TryFloor(position, _knockedOver ? 0.95f : 0.2f, out float floorHeight))
            {
                // A near-zero vertical speed means it has come to rest. A knocked-over bus still
                // lying there after 2.5 s is accepted anyway.
                if (Mathf.Abs(_rigidbody.linearVelocity.y) < 0.5f || (_knockedOver && elapsed > 2.5f))
                    if (NavMesh.SamplePosition(new Vector3(position.x, floorHeight, position.z),
                             out var snapped, 0.55f, NavMesh.AllAreas))
                    {
                        FinishLanding(snapped.position);
                        return;
                    }
            }
            // Falling 8 m below the last driving point, or running past 3 s (knocked over) or 6 s
            // (dropped), snaps back to that point.
            if (position.y < _lastDrivenPosition.y - 8f || elapsed > (_knockedOver ? 3f : 6f))
                FinishLanding(_lastDrivenPosition);
        }

        /// <summary>
        /// Stands the hull upright, keeping only its yaw, and returns it to kinematic driving. The
        /// agent is re-enabled and warped if a knockover turned it off. A stun still running
        /// continues as Stunned.
        /// </summary>
        private void FinishLanding(Vector3 position)
        {
            SetPhysicsDriven(false);
            _rigidbody.position = position;
            transform.position = position;
            var rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            _rigidbody.rotation = rotation;
            transform.rotation = rotation;
            _knockedOver = false;
            _knockoverPush = Vector3.zero;
            if (!_agent.enabled)
            {
                _agent.enabled = true;
                _agent.Warp(position);
            }
            if (Time.time < _stunnedUntil) SetState(DriveState.Stunned, "landed while stunned");
            else ResumePatrol("landed");
        }

        /// <summary>
        /// true gives the body free physics (used for carry and knockover); false makes it a
        /// kinematic driven hull. Velocities are cleared while the body is still dynamic, before
        /// isKinematic is set.
        /// </summary>
        private void SetPhysicsDriven(bool dynamic)
        {
            if (!dynamic && !_rigidbody.isKinematic)
            {
                _rigidbody.linearVelocity = Vector3.zero;
                _rigidbody.angularVelocity = Vector3.zero;
            }
            _rigidbody.constraints = dynamic ? RigidbodyConstraints.None : DrivingConstraints;
            _rigidbody.isKinematic = !dynamic;
            _rigidbody.useGravity = dynamic;
            _rigidbody.collisionDetectionMode = dynamic ?
                CollisionDetectionMode.ContinuousDynamic : CollisionDetectionMode.ContinuousSpeculative;
            _rigidbody.interpolation = dynamic ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;
        }

        /// <summary>
        /// Extends, never shortens, the stun, and pushes the next attack to 3 s after it. Example:
        /// stunned until t=10, Stun(2) at t=9 gives 11 and the next attack at 14. A bus hit while
        /// aiming is knocked over instead of stopping in place.
        /// </summary>
        internal void Stun(float duration, string reason, Vector3? impactSource = null)
        {
            if (_networkReplica) return;
            if (!isActiveAndEnabled || _state == DriveState.Dead || !float.IsFinite(duration) || duration <= 0f)
                return;
            _stunnedUntil = Mathf.Max(_stunnedUntil, Time.time + duration);
            _nextAttack = Mathf.Max(_nextAttack, _stunnedUntil + AttackCooldown);
            bool aiming = _state == DriveState.Aim && impactSource.HasValue;
            ReleaseCart(0f, true);
            EndAttack();
            // Carried or landing buses keep their state; FinishLanding turns an unexpired stun
            // into Stunned.
            if (aiming) KnockOver(impactSource.Value, reason);
            else if (_state != DriveState.Carried && _state != DriveState.Landing)
            {
                // Only states that move the hull by hand need updatePosition off, so that
                // ResumePatrol later re-samples the navmesh.
                SuspendNavigation(_state == DriveState.Charge || _state == DriveState.Braking ||
                                  _state == DriveState.ReverseToCart);
                SetState(DriveState.Stunned, reason);
            }
            _effects.SetSmoke(true);
        }

        /// <summary>
        /// The push points horizontally away from the source. If the source lies at the centre of
        /// mass, the bus is pushed toward its right instead.
        /// </summary>
        private void KnockOver(Vector3 source, string reason)
        {
            var push = Flat(_rigidbody.worldCenterOfMass - source).normalized;
            if (push.sqrMagnitude < 0.01f) push = transform.right;
            SuspendNavigation(true);
            // The agent is disabled so it cannot pin the falling body; FinishLanding turns it back
            // on.
            _agent.enabled = false;
            _lastDrivenPosition = transform.position;
            _landingStarted = Time.time;
            _knockedOver = true;
            SetPhysicsDriven(true);
            _knockoverPush = push;
            SetState(DriveState.Landing, "knocked over: " + reason);
        }

        /// <summary>
        /// Checked at most every 0.6 s. The hull box is grown by 8 cm per side. A grabbable,
        /// non-kinematic prop of at least 0.5 kg (not a player or cart) must close in at 4.5 m/s or
        /// more. Damage is mass × speed clamped to 4..40; for example 2 kg at 6 m/s gives 12, which
        /// DamageEngine halves to 6 unless the bus is stunned.
        /// </summary>
        private void CheckLooseObjectImpact()
        {
            if (Time.time < _nextImpactStun) return;
            var center = _bodyCollider.transform.TransformPoint(_bodyCollider.center);
            int count = Physics.OverlapBoxNonAlloc(center, _bodyCollider.size * 0.5f +
                Vector3.one * 0.08f, _overlaps, transform.rotation, LooseObjectMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var rigidbody = _overlaps[i].attachedRigidbody;
                if (rigidbody == null || rigidbody == _rigidbody || rigidbody.isKinematic ||
                    rigidbody.mass < 0.5f || rigidbody.GetComponent<PlayerTumble>() != null ||
                    rigidbody.GetComponent<PhysGrabCart>() != null || rigidbody.GetComponent<PhysGrabObject>() == null)
                    continue;
                var closest = _bodyCollider.ClosestPoint(rigidbody.worldCenterOfMass);
                var direction = closest - rigidbody.worldCenterOfMass;
                // When the prop's centre is inside the hull, the direction from it to the hull
                // centre is used instead.
                if (direction.sqrMagnitude < 0.0001f) direction = center - rigidbody.worldCenterOfMass;
                if (Vector3.Dot(rigidbody.linearVelocity, direction.normalized) < 4.5f) continue;
                _nextImpactStun = Time.time + 0.6f;
                int damage = Mathf.Clamp(Mathf.RoundToInt(rigidbody.mass * rigidbody.linearVelocity.magnitude), 4, 40);
                DamageEngine(damage, 2f, "thrown object", rigidbody.worldCenterOfMass);
                // Only the first qualifying prop per check counts.
                return;
            }
        }

        private static PlayerAvatar LocalPlayer()
        {
            return PlayerController.instance != null ? PlayerController.instance.playerAvatarScript : null;
        }

        private static bool IsGrabbed(PhysGrabObject grab)
        {
            return grab != null && (grab.grabbedLocal || grab.playerGrabbing.Count > 0);
        }

        /// <summary>
        /// Capacity adds forceMax × strength over every valid grabber; pull adds each grabber's
        /// stretch × 10, capped at forceMax, times strength. A carry continues while capacity is at
        /// least 21, else the bus lands. A free bus starts a carry after 0.5 s of continuous pull
        /// of 21 or more. Example: two grabbers with forceMax 12 stretching 1.5 m give min(15, 12)
        /// × 2 = 24. Returning true skips the rest of FixedUpdate.
        /// </summary>
        private bool UpdateGrab()
        {
            bool strongEnoughToCarry = false;
            float pullForce = 0f;
            float grabCapacity = 0f;
            foreach (var grabber in _grab.playerGrabbing)
            {
                float capacity = GrabCapacity(grabber);
                if (capacity <= 0f) continue;
                grabCapacity += capacity;
                float gripStrength = EffectiveGrabStrength(grabber);
                var distance = Vector3.Distance(grabber.physGrabPointPullerPosition, grabber.physGrabPoint.position);
                pullForce += Mathf.Min(distance * 10f, grabber.forceMax) * gripStrength;
            }
            // True when the combined capacity of all grabbers reaches 21.
            strongEnoughToCarry = grabCapacity >= TrudgeGrabForce;
            if (_state == DriveState.Carried)
            {
                if (strongEnoughToCarry) return true;
                _landingStarted = Time.time;
                SetState(DriveState.Landing, "released");
                return false;
            }
            // The pull timer resets on any weaker step and during landing, so the 0.5 s must be
            // continuous.
            _grabPullTime = _state == DriveState.Landing || pullForce < TrudgeGrabForce
                ? 0f : _grabPullTime + Time.fixedDeltaTime;
            if (_grabPullTime < TrudgeGrabTime) return false;
            _grabPullTime = 0f;
            BeginCarry();
            return true;
        }

        /// <summary>
        /// A non-negative override wins outright. A tumbling grabber counts at strength 1.
        /// </summary>
        private static float EffectiveGrabStrength(PhysGrabber grabber)
        {
            float overridden = GrabStrengthOverride(grabber);
            if (overridden >= 0f) return overridden;
            return PlayerTumbling(grabber.playerAvatar) ? 1f : grabber.grabStrength;
        }

        /// <summary>
        /// Grabbers with missing parts, disabled forces or a disabled avatar add nothing.
        /// </summary>
        private static float GrabCapacity(PhysGrabber grabber)
        {
            if (grabber == null || grabber.playerAvatar == null || grabber.physGrabPoint == null ||
                grabber.physGrabForcesDisabledTimer > 0f || PlayerDisabled(grabber.playerAvatar)) return 0f;
            return grabber.forceMax * EffectiveGrabStrength(grabber);
        }

        /// <summary>
        /// The point must be inside the headlight beam within 10 m and unobstructed from the light
        /// origin.
        /// </summary>
        private bool CanSeePlayer(PlayerAvatar player, out Vector3 point)
        {
            point = default;
            if (player == null || PlayerDisabled(player) || PlayerDead(player) || player.PlayerVisionTarget == null ||
                player.PlayerVisionTarget.VisionTransform == null) return false;
            point = player.PlayerVisionTarget.VisionTransform.position;
            return _effects.IsInBeam(point, SightRange) && HasLineOfSight(_effects.SightOrigin, point, player.transform, player);
        }

        /// <summary>
        /// Hits on the bus itself or under the target transform are skipped. When a player is
        /// given, that player's colliders are skipped too; any other hit blocks the view.
        /// </summary>
        private bool HasLineOfSight(Vector3 origin, Vector3 point, Transform target, PlayerAvatar player = null)
        {
            Vector3 delta = point - origin;
            int count = Physics.RaycastNonAlloc(origin, delta.normalized, _worldHits, delta.magnitude,
                (int)SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            if (count == _worldHits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                Collider collider = _worldHits[i].collider;
                if (collider.attachedRigidbody == _rigidbody || collider.transform.IsChildOf(target)) continue;
                if (player == null || PlayerForCollider(collider) != player) return false;
            }
            return true;
        }

        /// <summary>
        /// Starts the attack: drops any cart, stops the agent, turns toward the target, lights the
        /// headlights at 30% and revs.
        /// </summary>
        private void StartAim(PlayerAvatar player, Vector3 point)
        {
            ReleaseCart(0f, true);
            SuspendNavigation(true);
            _attackTarget = player;
            _aimElapsed = 0f;
            _windupRemaining = WindupDistance;
            _flashHitPlayer = false;
            _chargeHits.Clear();
            _chargeDirection = transform.forward;
            AimAt(point);
            _effects.SetHeadlights(0.3f);
            NetworkRev();
            SetState(DriveState.Aim, "player sighted");
        }

        /// <summary>
        /// For the first 0.85 s the heading tracks the target, and losing sight then ends the
        /// attack with a 0.75 s cooldown; after that the heading is locked. The lights ramp from
        /// 30% to full by 0.57 s, a still-visible target is staggered once, and at 1.2 s the charge
        /// begins with the agent's position hands-off.
        /// </summary>
        private void UpdateAim()
        {
            if (_aimElapsed < 0.85f)
            {
                if (!CanSeePlayer(_attackTarget, out Vector3 p))
                {
                    EndAttack();
                    _nextAttack = Time.time + 0.75f;
                    ResumePatrol("player broke line of sight");
                    return;
                }
                AimAt(p);
            }
            _aimElapsed += Time.deltaTime;
            _effects.SetHeadlights(Mathf.Lerp(0.3f, 1f, _aimElapsed / FlashTime));
            if (!_flashHitPlayer && _aimElapsed >= FlashTime &&
                CanSeePlayer(_attackTarget, out Vector3 flashPoint))
            {
                _flashHitPlayer = true;
                TumblePlayer(_attackTarget, _chargeDirection * 2f + Vector3.up * 0.4f, 0.36f);
                _log.LogInfo("[TalbeNo] FLASH player staggered");
            }
            if (_aimElapsed < AimTime) return;
            _effects.StopHeadlightGlare();
            _agent.updatePosition = false;
            _chargeSpeed = 0f;
            _chargeRemaining = ChargeDistance;
            _chargeHits.Clear();
            SetState(DriveState.Charge, "aim complete");
        }

        /// <summary>
        /// Backs the hull along the reverse of the charge heading until 0.5 m are done or the flash
        /// time passes. At a 0.02 s step each move is at most 0.024 m. Any block or missing floor
        /// ends the windup for this aim.
        /// </summary>
        private void MoveWindup()
        {
            if (_windupRemaining <= 0f || _aimElapsed >= FlashTime) return;
            Vector3 reverse = -_chargeDirection;
            float desired = Mathf.Min(_windupRemaining, WindupSpeed * Time.fixedDeltaTime);
            float clear = ClearDistance(transform.position, reverse, desired, out RaycastHit blocker, false);
            if (clear <= 0.001f || !HasDrivingSurface(transform.position + reverse * clear, reverse, out Vector3 grounded))
            {
                _windupRemaining = 0f;
                return;
            }
            _rigidbody.MovePosition(grounded);
            _windupRemaining = clear < desired ? 0f : _windupRemaining - clear;
        }

        /// <summary>
        /// Turns at most 320 degrees per second. The charge direction is read back from the result,
        /// so a turn refused by the cart check keeps the old heading.
        /// </summary>
        private void AimAt(Vector3 point)
        {
            _headlightTarget = point;
            Vector3 aim = Flat(point - transform.position);
            if (aim.sqrMagnitude < 0.01f) return;
            Quaternion desired = Quaternion.LookRotation(aim);
            Quaternion target = Quaternion.RotateTowards(transform.rotation, desired, 320f * Time.deltaTime);
            if (_networkReplica) transform.rotation = target;
            else TurnWithoutClippingCart(target);
            _chargeDirection = transform.forward;
        }

        /// <summary>
        /// Non-host glare for the local camera. In network combat it shows only when the local
        /// player is the target, and it waits 0.3 s into the aim.
        /// </summary>
        private void UpdateAttackLighting()
        {
            if (_state != DriveState.Aim) return;
            _effects.AimHeadlight(_headlightTarget);
            if (_networkCombatOnly && _attackTarget != LocalPlayer()) return;
            if (_aimElapsed < GlareStartTime || _attackTarget == null || PlayerDisabled(_attackTarget)) return;
            Camera camera = CameraUtils.Instance != null ? CameraUtils.Instance.MainCamera : null;
            if (camera == null || PostProcessing.Instance == null || RenderTextureMain.instance == null ||
                !_effects.IsInBeam(camera.transform.position, SightRange)) return;
            _effects.UpdateHeadlightGlare(HasLineOfSight(_effects.SightOrigin, camera.transform.position, _attackTarget.transform, _attackTarget));
        }

        /// <summary>
        /// Braking begins 2.1 m before the end. The braking target speed is sqrt(2 × 18 ×
        /// remaining), so the bus decelerates at 18 m/s² to reach zero at the end; for example 1 m
        /// remaining gives 6 m/s. MoveTowards caps each change of speed at 18 × dt.
        /// </summary>
        private void MoveCharge()
        {
            if (_chargeRemaining <= ChargeBrakeDistance && _state == DriveState.Charge)
            {
                SetState(DriveState.Braking, "charge distance limit");
                NetworkBrakes();
            }
            float targetSpeed = _state == DriveState.Braking
                ? Mathf.Sqrt(2f * ChargeAcceleration * Mathf.Max(_chargeRemaining, 0f))
                : ChargeSpeed;
            _chargeSpeed = Mathf.MoveTowards(_chargeSpeed, targetSpeed, ChargeAcceleration * Time.fixedDeltaTime);
            float requested = Mathf.Min(_chargeRemaining, _chargeSpeed * Time.fixedDeltaTime);
            float allowed = ClearDistance(transform.position, _chargeDirection, requested, out RaycastHit blocker, false);
            bool blocked = allowed < requested;
            Vector3 next = transform.position + _chargeDirection * allowed;
            // A missing floor ahead stops the charge into recovery rather than driving off an
            // edge.
            if (!blocked && !HasDrivingSurface(next, _chargeDirection, out next))
            {
                if (_state == DriveState.Charge) NetworkBrakes();
                RecoverFromCharge("braked at floor edge");
                return;
            }
            // Players are checked before the blocked branch, so a player pinned against a wall is
            // still hit.
            HitPlayerAlongCharge(allowed);
            if (blocked)
            {
                transform.position = next;
                Collider obstacle = blocker.collider;
                // A cast that starts in contact has no usable hit point, so the impact is placed
                // on the front face at body-centre height.
                Vector3 contact = blocker.distance > 0.001f ? blocker.point :
                    next + _chargeDirection * (_bodyCollider.size.z * 0.5f) +
                    Vector3.up * _bodyCollider.center.y;
                if (_networkReplica) RecoverFromCharge("replica charge ignored");
                else if (CartBody(obstacle) != null)
                {
                    // A cart absorbs the charge: it is shoved at 2.5 m/s with a 0.65 lift and the
                    // bus only recovers. Anything else counts as a wall and stuns it.
                    PushCart(obstacle, _chargeDirection, 2.5f, 0.65f);
                    NetworkImpact(contact, false);
                    RecoverFromCharge("charge stopped by C.A.R.T.");
                }
                else
                {
                    NetworkImpact(contact, true);
                    // The repair window drives the repair visuals and is sent to replicas in
                    // snapshots.
                    _repairUntil = Time.time + WallStunTime;
                    if (_networkHost) _log.LogInfo("[TalbeNo] MP FX host wall repair=" +
                        WallStunTime.ToString("F1") + " point=" + MiniBusTemplate.Fmt(contact));
                    Stun(WallStunTime, "wall impact: " + obstacle.name);
                }
                return;
            }
            _rigidbody.MovePosition(next);
            _chargeRemaining -= allowed;
            if (_chargeRemaining <= 0.01f)
                RecoverFromCharge("reached charge distance limit");
        }

        /// <summary>
        /// After a charge ends, attacks wait 1.6 s of recovery plus the 3 s cooldown, 4.6 s in all.
        /// </summary>
        private void RecoverFromCharge(string reason)
        {
            EndAttack();
            _recoveryUntil = Time.time + BrakeRecovery;
            _nextAttack = _recoveryUntil + AttackCooldown;
            SetState(DriveState.Recovering, reason);
        }

        /// <summary>
        /// Single player hits the local player once per charge. The master client checks each
        /// active player once per charge. A player inside the swept hull counts as hit when nothing
        /// but the bus and players lies between them. A player only in the slab just ahead of the
        /// nose also needs a clear path from the nose.
        /// </summary>
        private void HitPlayerAlongCharge(float step)
        {
            if (!SemiFunc.IsMultiplayer())
            {
                if (_chargeHits.Count > 0) return;   // One hit per charge.
                var player = LocalPlayer();
                if (player == null || PlayerDisabled(player)) return;
                var body = _bodyCollider.size * 0.5f;
                var origin = transform.TransformPoint(_bodyCollider.center);
                var nose = origin + _chargeDirection * (body.z + step);
                // The box is centred half a step forward; with its half depth grown by half a
                // step, it runs from the rear face to the nose plus this step. Example: half depth
                // 1 and step 0.16 cover -1 to +1.16.
                var span = origin + _chargeDirection * (step * 0.5f);
                body.z += step * 0.5f;   // The box must cover last frame's nose position too.
                bool blocked = PlayerOverlapsCharge(player, span, body);
                if (!blocked)
                {
                    // A slab 0.25 m in half depth centred 0.25 m ahead of the nose covers the half
                    // metre in front of it.
                    body.z = 0.25f;
                    if (!PlayerOverlapsCharge(player, nose + _chargeDirection * body.z, body) ||
                        !ChargeReachClear(player, nose))
                        return;
                }
                _chargeHits.Add(player);
                player.playerHealth.Hurt(ChargeDamage, true);
                TumblePlayer(player, _chargeDirection * 16f + Vector3.up * 3f, 1f);
                _log.LogInfo("[TalbeNo] HIT player damage=" + ChargeDamage);
                return;
            }
            if (!SemiFunc.IsMasterClient()) return;
            var sweepHalf = _bodyCollider.size * 0.5f;
            var hullCenter = transform.TransformPoint(_bodyCollider.center);
            var front = hullCenter + _chargeDirection * (sweepHalf.z + step);
            var sweepCenter = hullCenter + _chargeDirection * (step * 0.5f);
            sweepHalf.z += step * 0.5f;
            var slab = _bodyCollider.size * 0.5f;
            slab.z = 0.25f;
            var players = SemiFunc.PlayerGetList();
            if (players == null) return;
            for (int i = 0; i < players.Count; i++)
            {
                var candidate = players[i];
                if (!IsActiveTarget(candidate) || _chargeHits.Contains(candidate)) continue;
                bool blocked = PlayerOverlapsCharge(candidate, sweepCenter, sweepHalf);
                // slab holds the half extents of the box ahead of the nose: hull width and
                // height, 0.25 m deep.
                if (!blocked && !PlayerOverlapsCharge(candidate, front + _chargeDirection * slab.z, slab)) continue;
                var point = NetworkPlayerPoint(candidate);
                if (blocked)
                {
                    // A prop between the vehicle and the target absorbs the hit.
                    if (!HasBodyCover(candidate)) continue;
                }
                else if (!HasLineOfSight(front, point, candidate.transform, candidate)) continue;
                _chargeHits.Add(candidate);
                ApplyNetworkChargeHit(candidate, point);
            }
        }

        /// <summary>
        /// The owning client applies damage directly; a remote player receives it through HurtOther
        /// at the hit point. The tumble push is the same in both cases.
        /// </summary>
        private void ApplyNetworkChargeHit(PlayerAvatar player, Vector3 point)
        {
            bool local = player.photonView != null && player.photonView.IsMine;
            if (local) player.playerHealth.Hurt(ChargeDamage, true);
            else player.playerHealth.HurtOther(ChargeDamage, point, true);
            TumblePlayer(player, _chargeDirection * 16f + Vector3.up * 3f, 1f);
            _log.LogInfo("[TalbeNo] MP HIT player view=" + (player.photonView != null ?
                player.photonView.ViewID : 0) + " damage=" + ChargeDamage + " local=" + local +
                " point=" + MiniBusTemplate.Fmt(point));
        }

        /// <summary>
        /// Triggers are included so player trigger volumes also register.
        /// </summary>
        private bool PlayerOverlapsCharge(PlayerAvatar player, Vector3 center, Vector3 half)
        {
            int count = Physics.OverlapBoxNonAlloc(center, half, _overlaps, transform.rotation,
                PlayerHitMask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
                if (PlayerForCollider(_overlaps[i]) == player) return true;
            return false;
        }

        /// <summary>
        /// Checks that no wall stands between the nose and the player at one fixed height.
        /// </summary>
        private bool ChargeReachClear(PlayerAvatar player, Vector3 nose)
        {
            nose += Vector3.up * 0.24f - _chargeDirection * 0.04f;   // Chest height; clear of the hull skin.
            var target = player.transform.position;
            target.y = nose.y;
            return !Physics.Linecast(nose, target, WallMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Returns true when the ray from the hull centre to the player hits nothing but the bus
        /// and player colliders; a full buffer returns false.
        /// </summary>
        private bool HasBodyCover(PlayerAvatar player)
        {
            var origin = transform.TransformPoint(_bodyCollider.center);
            var toPlayer = NetworkPlayerPoint(player) - origin;
            float distance = toPlayer.magnitude;
            if (distance < 0.001f) return true;
            int count = Physics.RaycastNonAlloc(origin, toPlayer / distance, _worldHits, distance,
                BodyCoverMask, QueryTriggerInteraction.Ignore);
            if (count == _worldHits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                var other = _worldHits[i].collider;
                if (other.attachedRigidbody == _rigidbody || PlayerForCollider(other) != null) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Records which tumble this bus caused for 1.5 s, so damage from the resulting tumble can
        /// be recognised later.
        /// </summary>
        private void TumblePlayer(PlayerAvatar player, Vector3 force, float duration)
        {
            var tumble = PlayerTumbleBody(player);
            if (tumble == null || PlayerDisabled(player)) return;
            _ownTumbleUntil[tumble] = Time.time + 1.5f;
            tumble.TumbleRequest(true, false);
            tumble.TumbleStunTime(duration);
            tumble.TumbleForce(force);
        }

        /// <summary>
        /// True when the source is the hurt collider of an unexpired tumble this bus caused, or
        /// lies under that tumble's transform. Expired and destroyed entries are collected first
        /// and removed afterwards, because a dictionary cannot change while it is enumerated.
        /// </summary>
        internal bool IsOwnTumbleImpact(HurtCollider source)
        {
            if (source == null) return false;
            List<PlayerTumble> expired = null;
            bool owned = false;
            foreach (var pair in _ownTumbleUntil)
            {
                var tumble = pair.Key;
                if (tumble == null || Time.time >= pair.Value)
                {
                    (expired ?? (expired = new List<PlayerTumble>())).Add(tumble);
                    continue;
                }
                if (source == tumble.hurtCollider || source.transform.IsChildOf(tumble.transform))
                    owned = true;
            }
            if (expired != null)
                foreach (var tumble in expired)
                    _ownTumbleUntil.Remove(tumble);
            return owned;
        }

        internal bool IsAiming => _state == DriveState.Aim;

        /// <summary>
        /// Looks for a tumble on the collider, then a tumble, avatar or controller among its
        /// parents, in that order.
        /// </summary>
        private static PlayerAvatar PlayerForCollider(Collider collider)
        {
            if (collider.TryGetComponent(out PlayerTumble tumble)) return tumble.playerAvatar;
            tumble = collider.GetComponentInParent<PlayerTumble>();
            if (tumble != null) return tumble.playerAvatar;
            var avatar = collider.GetComponentInParent<PlayerAvatar>();
            if (avatar != null) return avatar;
            var controller = collider.GetComponentInParent<PlayerController>();
            return controller != null ? controller.playerAvatarScript : null;
        }

        /// <summary>
        /// Runs only while the agent drives the hull. Per-frame moves outside 0.0001 m to 1.5 m are
        /// ignored, since larger ones are warps. A cart in the way stops the hull at the contact
        /// point and is nudged at 1.15 m/s, unless it is the cart being approached.
        /// </summary>
        private void CheckNavigationCartContact()
        {
            if (!UsesPathHeading || !_agent.isOnNavMesh || !_agent.updatePosition) return;
            var position = transform.position;
            var movement = Flat(position - _lastPosition);
            float distance = movement.magnitude;
            if (distance < 0.0001f || distance >= 1.5f) return;
            var direction = movement / distance;
            float allowed = ClearDistance(_lastPosition, direction, distance, out RaycastHit blocker, true);
            if (allowed >= distance) return;
            var contact = Vector3.Lerp(_lastPosition, position, allowed / distance);
            _agent.nextPosition = contact;
            transform.position = contact;
            if (_state != DriveState.ApproachCart || CartBody(blocker.collider) != _cart)
                PushCart(blocker.collider, direction, 1.15f);
        }

        /// <summary>
        /// Heading is presentation, so it must not push the hull into a cart.
        /// A turn that deepens the penetration into any cart is refused.
        /// </summary>
        private bool TurnWithoutClippingCart(Quaternion rotation)
        {
            // The hull box is tested at the new rotation against carts. A turn is refused only if
            // it sinks deeper into a cart than the current rotation does, so a hull already
            // touching a cart can still turn out of it.
            var halfSize = _bodyCollider.size * 0.5f;
            int count = Physics.OverlapBoxNonAlloc(
                transform.position + rotation * _bodyCollider.center, halfSize,
                _overlaps, rotation, CartQueryMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var other = _overlaps[i];
                if (CartBody(other) == null) continue;
                if (!CartPenetration(rotation, other, out float turnedDepth)) continue;
                CartPenetration(transform.rotation, other, out float currentDepth);
                // The 2 mm tolerance keeps float noise from blocking turns.
                if (turnedDepth > currentDepth + 0.002f) return false;
            }
            transform.rotation = rotation;
            return true;
        }

        /// <summary>
        /// Penetration is measured at the current position with the given rotation.
        /// </summary>
        private bool CartPenetration(Quaternion rotation, Collider other, out float depth)
        {
            return Physics.ComputePenetration(_bodyCollider, transform.position, rotation,
                other, other.transform.position, other.transform.rotation, out _, out depth);
        }

        /// <summary>
        /// A collider counts as a cart when its rigidbody carries PhysGrabCart.
        /// </summary>
        private static PhysGrabCart CartBody(Collider other)
        {
            return other.attachedRigidbody != null &&
                   other.attachedRigidbody.TryGetComponent(out PhysGrabCart cart) ? cart : null;
        }

        /// <summary>
        /// Tops the cart's velocity along the direction up to the requested speed without ever
        /// slowing it. Example: a cart already moving 1 m/s along the push gets 1.5 more for speed
        /// 2.5. The hitched cart and carts that are held or otherwise unavailable are left alone.
        /// </summary>
        private void PushCart(Collider other, Vector3 direction, float speed, float lift = 0f)
        {
            var cart = CartBody(other);
            if (cart == null || (_hitch != null && cart == _cart) ||
                !cart.TryGetComponent(out PhysGrabObject grab) || !CartAvailable(cart, grab)) return;
            float add = Mathf.Clamp(speed - Vector3.Dot(grab.rb.linearVelocity, direction), 0f, speed);
            grab.EnemyInteractTimeSet();
            grab.rb.AddForce(direction * add + Vector3.up * lift, ForceMode.VelocityChange);
        }

        /// <summary>
        /// Sweeps the hull box from position along direction and returns how far it can go, less
        /// the 4 cm skin. Example: a wall hit at 0.30 m allows 0.26. The box is narrowed by 4 cm
        /// each side and lowered by 14 cm at the top and bottom, never below 0.1 m.
        /// </summary>
        private float ClearDistance(Vector3 position, Vector3 direction, float distance,
            out RaycastHit blocker, bool cartsOnly = false)
        {
            blocker = default;
            var halfSize = _bodyCollider.size * 0.5f;
            halfSize.x = Mathf.Max(0.1f, halfSize.x - 0.04f);
            halfSize.y = Mathf.Max(0.1f, halfSize.y - 0.14f);   // Leave the terrain contact unchanged.
            var center = position + transform.rotation * _bodyCollider.center;
            int mask = cartsOnly ? CartQueryMask : WallMask | CartQueryMask;
            int count = Physics.BoxCastNonAlloc(center, halfSize, direction, _worldHits,
                transform.rotation, distance + CollisionSkin, mask, QueryTriggerInteraction.Ignore);
            float allowed = distance;
            for (int i = 0; i < count; i++)
            {
                var hit = _worldHits[i];
                if (hit.collider.attachedRigidbody == _rigidbody) continue;
                // Doors are skipped because UpdateDoors opens them and ignores their collision
                // ahead of the hull.
                if (!cartsOnly && RoomDoor(hit.collider) != null) continue;   // Doors are pushed open, not driven into.
                // In carts-only mode only carts block; otherwise loose props outside WallMask are
                // skipped unless they are carts.
                if ((cartsOnly || (WallMask & (1 << hit.collider.gameObject.layer)) == 0) &&
                    CartBody(hit.collider) == null) continue;
                var normal = hit.normal;
                // A distance-zero hit carries no usable normal: take the separating direction
                // from the penetration instead. The 0.55 limit rejects floors and ramps.
                bool zeroDistanceContact = hit.distance < 0.001f;
                if (zeroDistanceContact && !Physics.ComputePenetration(_bodyCollider, position, transform.rotation,
                        hit.collider, hit.collider.transform.position, hit.collider.transform.rotation,
                        out normal, out _))
                    continue;
                // Floor-like normals (|y| > 0.55) and surfaces not facing against the motion (dot
                // above -0.12) are ignored, so grazing contact does not stop the hull.
                if (Mathf.Abs(normal.y) > 0.55f || Vector3.Dot(normal, direction) > -0.12f) continue;
                float clear = Mathf.Max(0f, hit.distance - CollisionSkin);
                if (clear < allowed) { allowed = clear; blocker = hit; }
            }
            return allowed;
        }

        /// <summary>
        /// Requires floor under both the front face and the centre; the grounded point takes the
        /// centre's floor height.
        /// </summary>
        private bool HasDrivingSurface(Vector3 next, Vector3 direction, out Vector3 grounded)
        {
            grounded = next;
            if (!TryFloor(next + direction * (_bodyCollider.size.z * 0.5f), 0.65f, out _) ||
                !TryFloor(next, 0.65f, out float centerHeight)) return false;
            grounded.y = centerHeight;
            return true;
        }

        /// <summary>
        /// The ray starts 0.32 m above and reaches maxDrop below. Only upward-facing hits with
        /// normal.y over 0.55 (slopes up to about 56 degrees) count, and the height stays at the
        /// input when nothing is found.
        /// </summary>
        private static bool TryFloor(Vector3 position, float maxDrop, out float height)
        {
            bool found = Physics.Raycast(position + Vector3.up * 0.32f,
                Vector3.down, out RaycastHit hit, maxDrop + 0.32f, FloorMask, QueryTriggerInteraction.Ignore) &&
                hit.normal.y > 0.55f;
            height = found ? hit.point.y : position.y;
            return found;
        }

        /// <summary>
        /// Callers end the attack before changing state, because the engine stops only while the
        /// state is still one of the attack states.
        /// </summary>
        private void EndAttack()
        {
            _attackTarget = null;
            _effects.SetHeadlights(0f);
            if (_state == DriveState.Aim || _state == DriveState.Charge || _state == DriveState.Braking)
                _effects.StopEngine();
        }

        /// <summary>
        /// With manualPosition the agent stops writing the transform, so the code can move the hull
        /// freely.
        /// </summary>
        private void SuspendNavigation(bool manualPosition)
        {
            if (_agent.isOnNavMesh)
            {
                _agent.ResetPath();
                _agent.isStopped = true;
            }
            if (manualPosition) _agent.updatePosition = false;
        }

        private void ResumePatrol(string reason)
        {
            if (!_agent.updatePosition)
            {
                // The hull may have been moved off the navmesh while driven manually:
                // never trust the injected position.
                if ((NavMesh.SamplePosition(transform.position, out var on, 0.65f, NavMesh.AllAreas) &&
                     Mathf.Abs(transform.position.y - on.position.y) <= 0.65f) ||
                    NavMesh.SamplePosition(_spawnPosition, out on, 2f, NavMesh.AllAreas))
                    _agent.Warp(on.position);
                // updatePosition is switched back on even when no navmesh was found; the off-mesh
                // check in Update then keeps trying the spawn point.
                _agent.updatePosition = true;
            }
            _effects.SetHeadlights(0f);
            _agent.speed = PatrolSpeed;
            _stuckTimer = 0f;
            _stuckAnchor = transform.position;
            SetState(DriveState.Patrol, reason);
            if (!_agent.isOnNavMesh) return;
            _agent.isStopped = false;
            // ResumePatrol is the one common exit from every other task and always asks for a
            // fresh patrol target when on the navmesh.
            PickTarget();
        }

        /// <summary>
        /// A repeated state is neither logged nor reassigned.
        /// </summary>
        private void SetState(DriveState state, string reason)
        {
            if (_state == state) return;
            _log.LogInfo("[TalbeNo] STATE " + _state + " -> " + state + " (" + reason + ")");
            _state = state;
        }

        private static Vector3 Flat(Vector3 vector) { vector.y = 0f; return vector; }

        /// <summary>
        /// Full damage lands while the bus is recovering or stunned, or carried or landing with a
        /// stun still running; otherwise it is halved, with a minimum of 1. Lethal damage removes
        /// all remaining health. Example: 20 damage to a driving bus costs 10. The source is passed
        /// on to Stun, so a bus hit while aiming is knocked over.
        /// </summary>
        internal void DamageEngine(int damage, float stun, string reason, Vector3 source, bool lethal = false)
        {
            if (_networkReplica || HostGenerationBlocked() || _deathStarted) return;
            if (!isActiveAndEnabled || _state == DriveState.Dead) return;
            if (damage > 0 || lethal)
            {
                bool direct = _state == DriveState.Recovering || _state == DriveState.Stunned ||
                              (Time.time < _stunnedUntil && (_state == DriveState.Landing || _state == DriveState.Carried));
                int applied = lethal ? _engineHealth : (direct ? damage : Mathf.Max(1, damage / 2));
                _engineHealth = Mathf.Max(0, _engineHealth - applied);
                _log.LogInfo("[TalbeNo] engine hit damage=" + applied + " hp=" + _engineHealth + " (" + reason + ")");
                if (_engineHealth == 0) DestroyEngine();
            }
            if (stun > 0f) Stun(stun, reason, source);
        }

        /// <summary>
        /// Runs once per bus. Death drops any cart with a 45 s retry and frees every door. In
        /// multiplayer it releases current grabbers and disables grabbing for 1.8 s; in single
        /// player it marks the grab object dead. The body collider goes off, effects fire, and the
        /// orb spawns. The object is destroyed after 1.3 s.
        /// </summary>
        private void DestroyEngine()
        {
            if (_networkReplica || _deathStarted) return;
            _deathStarted = true;
            // Anchor this death to the level that is alive right now. By the time the
            // animation finishes, the next level may already be generating, whose
            // generator is a different instance.
            _deathGenerator = LevelGenerator.Instance;
            if (_networkHost && SemiFunc.IsMultiplayer())
                MiniBusMultiplayer.Current?.SuppressForLevel(_deathGenerator);
            ReleaseCart(CartRecoveryDelay, true);
            RestoreDoorCollisions(true);
            if (_grab != null)
            {
                if (SemiFunc.IsMultiplayer())
                {
                    int viewID = NetworkView != null ? NetworkView.ViewID : 0;
                    var grabbers = new List<PhysGrabber>(_grab.playerGrabbing);
                    if (viewID != 0)
                        foreach (var grabber in grabbers)
                            if (grabber != null)
                                grabber.OverrideGrabRelease(viewID, 0.5f);
                    _grab.OverrideGrabDisable(1.8f);
                }
                else _grab.dead = true;
            }
            EndAttack();
            SuspendNavigation(true);
            SetPhysicsDriven(false);
            _bodyCollider.enabled = false;
            // The repair window outlasts the death effect by 0.35 s so the visuals cover the whole
            // animation.
            _repairUntil = Time.time + DeathEffectTime + 0.35f;
            _effects.SetSmoke(true);
            _effects.StopDriveLoop();
            NetworkImpact(_rigidbody.worldCenterOfMass, true, true);
            SetState(DriveState.Dead, "engine destroyed");
            _log.LogInfo("[TalbeNo] death view=" + (NetworkView != null ? NetworkView.ViewID : 0) +
                " level=" + ((_deathGenerator != null && _deathGenerator.Level != null) ? _deathGenerator.Level.name : "?") +
                " host=" + _networkHost + " mode=" + (SemiFunc.IsMultiplayer() ? "MP" : "SP"));
            SpawnDeathOrb();
            if (!SemiFunc.IsMultiplayer()) Destroy(gameObject, DeathEffectTime);
            else StartCoroutine(DeathDespawn());
        }

        /// <summary>
        /// Multiplayer despawn after the death effect. It does nothing if the component went away
        /// or was disabled, if this client is not the master client in a room, or if a different
        /// level generator has taken over since death.
        /// </summary>
        private System.Collections.IEnumerator DeathDespawn()
        {
            yield return new WaitForSeconds(DeathEffectTime);
            if (!this || !isActiveAndEnabled || _deathDespawned) yield break;
            _deathDespawned = true;
            if (SemiFunc.IsMultiplayer())
            {
                // Only the Master Client may destroy; Photon removes the view for everyone.
                if (!SemiFunc.IsMasterClient() || !PhotonNetwork.InRoom)
                {
                    _log.LogWarning("[TalbeNo] MP death destruction skipped: no master/room; the Photon room cleanup owns the object");
                    yield break;
                }
                if (_deathGenerator != null && LevelGenerator.Instance != _deathGenerator)
                {
                    _log.LogInfo("[TalbeNo] MP death destruction skipped: level changed during death animation");
                    yield break;
                }
                int viewID = NetworkView != null ? NetworkView.ViewID : 0;
                _log.LogInfo("[TalbeNo] MP death destroy via PhotonNetwork.Destroy view=" + viewID);
                try { PhotonNetwork.Destroy(gameObject); }
                catch (Exception exception)
                {
                    _log.LogWarning("[TalbeNo] MP death destroy threw " + exception.GetType().Name + ": " +
                        exception.Message + "; the room cleanup remains authoritative");
                }
                yield break;
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Drops one orb per bus, 0.65 m above the first navmesh point found near the bus, near its
        /// last driving position, or near its spawn. Single player skips without navmesh;
        /// multiplayer then uses the bus's own position. In multiplayer only the host that is also
        /// master client in a room spawns it, as a room object so it outlives this client.
        /// </summary>
        private void SpawnDeathOrb()
        {
            if (_orbDropped) return;
            _orbDropped = true;
            if (!_networkHost && SemiFunc.IsMultiplayer())
            {
                _log.LogWarning("[TalbeNo] MP orb spawn skipped on a replica");
                return;
            }
            var assets = AssetManager.instance;
            var prefab = assets != null ? assets.enemyValuableMedium : null;
            if (prefab == null)
            {
                _log.LogWarning("[TalbeNo] orb spawn skipped: AssetManager.enemyValuableMedium is unavailable");
                return;
            }
            var position = transform.position + Vector3.up * 0.65f;
            if (NavMesh.SamplePosition(transform.position, out var floor, 1.6f, NavMesh.AllAreas) ||
                NavMesh.SamplePosition(_lastDrivenPosition, out floor, 1.6f, NavMesh.AllAreas) ||
                NavMesh.SamplePosition(_spawnPosition, out floor, 1.6f, NavMesh.AllAreas))
                position = floor.position + Vector3.up * 0.65f;   // Clear the vehicle's physics box.
            else if (!SemiFunc.IsMultiplayer())
            {
                _log.LogWarning("[TalbeNo] orb spawn skipped in SP: no NavMesh fallback");
                return;
            }

            if (SemiFunc.IsMultiplayer())
            {
                if (!SemiFunc.IsMasterClient() || !PhotonNetwork.InRoom)
                { _log.LogWarning("[TalbeNo] MP orb spawn skipped: no master/room"); return; }
                string resourcePath = "Valuables/" + prefab.name;
                GameObject orb = null;
                try
                {
                    orb = PhotonNetwork.InstantiateRoomObject(resourcePath, position, Quaternion.identity, 0, null);
                }
                catch (Exception exception)
                {
                    _log.LogWarning("[TalbeNo] MP orb spawn threw " + exception.GetType().Name + ": " +
                        exception.Message + " id=" + resourcePath);
                    return;
                }
                if (orb == null) { _log.LogWarning("[TalbeNo] MP orb spawn failed id=" + resourcePath); return; }
                var view = orb.GetComponent<PhotonView>();
                _log.LogInfo("[TalbeNo] MP death orb id=" + resourcePath + " view=" +
                    (view != null ? view.ViewID : 0) + " pos=" + MiniBusTemplate.Fmt(position));
                return;
            }
            Instantiate(prefab, position, Quaternion.identity);
            _log.LogInfo("[TalbeNo] dropped medium soul orb pos=" + MiniBusTemplate.Fmt(position));
        }

        /// <summary>
        /// Takes noises only while patrolling or investigating, at most every 0.8 s. The noise must
        /// have a radius of at least 3, be 1.6 m to min(1.4 × radius, 14) m away, and lie at least
        /// 2 m from the current investigation target. Example: radius 5 allows 7 m straight-line
        /// and an 11.9 m path.
        /// </summary>
        internal void InvestigateNoise(Vector3 position, float radius)
        {
            if (_networkReplica || HostGenerationBlocked()) return;
            if (!isActiveAndEnabled || _agent == null || !_agent.isOnNavMesh ||
                (_state != DriveState.Patrol && _state != DriveState.Investigate) || Time.time < _nextNoise) return;
            float preferred = Mathf.Min(radius * 1.4f, InvestigationRange);
            float soundDistance = Vector3.Distance(position, transform.position);
            if (radius < 3f || soundDistance < 1.6f || soundDistance > preferred ||
                (_state == DriveState.Investigate && (position - _investigateTarget).sqrMagnitude < 4f) ||
                !NavMesh.SamplePosition(position, out var target, 2f, NavMesh.AllAreas)) return;
            var path = new NavMeshPath();
            // A noise through a wall must not pass as radial distance: cap route length too.
            if (!_agent.CalculatePath(target.position, path) || path.status != NavMeshPathStatus.PathComplete ||
                PathLength(path.corners) > preferred * 1.7f || !_agent.SetPath(path)) return;
            _agent.isStopped = false;
            _agent.speed = PatrolSpeed;
            _investigateTarget = position;
            _investigateUntil = Time.time + InvestigationTravelTime;
            _scanStarted = 0f;
            _nextNoise = Time.time + 0.8f;
            // Inspect a noise with the lights rather than a replayed drive rev.
            _effects.SetHeadlights(0.38f);
            SetState(DriveState.Investigate, "heard a loud noise");
        }

        /// <summary>
        /// Drives toward the noise for up to 9 s. Once there, it stops and sweeps the heading ±48
        /// degrees through one sine cycle over 2.4 s before resuming patrol.
        /// </summary>
        private void UpdateInvestigation()
        {
            if (_scanStarted == 0f)
            {
                if (Time.time >= _investigateUntil) { ResumePatrol("noise search timed out"); return; }
                // The scan starts only after the agent arrives within 0.7 m or has no path left.
                if (_agent.pathPending || (_agent.hasPath && _agent.remainingDistance > 0.7f)) return;
                _agent.isStopped = true;
                _scanStarted = Time.time;
                _scanFacing = transform.rotation;
            }
            float scanProgress = Time.time - _scanStarted;
            if (scanProgress >= InvestigationScanTime) { ResumePatrol("finished scanning the noise"); return; }
            float degrees = Mathf.Sin(scanProgress / InvestigationScanTime * Mathf.PI * 2f) * 48f;
            TurnWithoutClippingCart(_scanFacing * Quaternion.Euler(0f, degrees, 0f));
        }

        internal bool IsNetworkCombatOnly => _networkCombatOnly;
        internal bool IsNetworkHost => _networkHost;
        internal bool IsNetworkReplica => _networkReplica;
        internal bool IsDeathAnimating => _deathStarted && !_deathDespawned;

        /// <summary>
        /// Builds a single-player bus at the chosen pose, or on the first path point that has
        /// navmesh within 2 m. Returns null when there are no path points, no navmesh near any of
        /// them, or the visual fails to instantiate.
        /// </summary>
        public static MiniBusMonster Spawn(MiniBusTemplate template, ManualLogSource log,
            (Vector3 position, Quaternion rotation)? selectedPose)
        {
            if (template == null || template.Visual == null) return null;
            var points = CollectPatrolPoints();
            if (points.Count == 0)
            {
                log.LogWarning("[TalbeNo] SPAWN ABORTED: LevelGenerator.LevelPathPoints is empty. Nothing spawned.");
                return null;
            }

            Vector3 spawn = selectedPose?.position ?? Vector3.zero;
            bool ready = selectedPose.HasValue;
            for (int i = 0; i < points.Count && !ready; i++)
            {
                if (!NavMesh.SamplePosition(points[i], out var hit, 2f, NavMesh.AllAreas)) continue;
                spawn = hit.position;
                ready = true;
            }
            if (!ready)
            {
                log.LogWarning("[TalbeNo] SPAWN ABORTED: none of " + points.Count +
                    " path point(s) has navmesh within 2 m. Nothing spawned.");
                return null;
            }

            var root = new GameObject("TalbeNo.MiniBus");
            // The root stays inactive while components are added, so none of them wakes until
            // everything is in place.
            root.SetActive(false);
            root.transform.SetPositionAndRotation(spawn, selectedPose?.rotation ?? Quaternion.identity);

            var agent = root.AddComponent<NavMeshAgent>();
            agent.radius = 0.55f;
            agent.height = 1.6f;
            agent.speed = PatrolSpeed;
            agent.acceleration = 12f;
            agent.angularSpeed = 0f;
            agent.stoppingDistance = 0.4f;
            agent.autoBraking = true;
            agent.autoRepath = true;
            agent.updateRotation = false; // AI movement should be decoupled from the hull's heading

            var bodyHolder = new GameObject("Body").transform;
            bodyHolder.SetParent(root.transform, false);
            var body = UnityEngine.Object.Instantiate(template.Visual, bodyHolder, false);
            if (body == null)
            {
                log.LogWarning("[TalbeNo] SPAWN ABORTED: could not instantiate the captured visual template. Nothing spawned.");
                UnityEngine.Object.Destroy(root);
                return null;
            }
            body.gameObject.SetActive(true);
            ClearHideFlags(body.gameObject);

            // Each box axis is at least 0.6 m, and the box bottom sits on the root origin.
            var finalSize = template.FinalSize;
            float height = Mathf.Max(0.6f, finalSize.y);
            var box = root.AddComponent<BoxCollider>();
            box.size = new Vector3(Mathf.Max(0.6f, finalSize.x), height, Mathf.Max(0.6f, finalSize.z));
            box.center = new Vector3(0f, height * 0.5f, 0f);
            var rigidbody = root.AddComponent<Rigidbody>();
            rigidbody.isKinematic = true;
            rigidbody.useGravity = false;
            rigidbody.interpolation = RigidbodyInterpolation.None;
            rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            rigidbody.mass = TrudgeMass;
            rigidbody.constraints = DrivingConstraints;
            // The hull ignores loose props and hinged doors but always collides with carts,
            // whatever the layer matrix says.
            int physGrabOverlaps = 0;
            physGrabOverlaps |= LayerBit("PhysGrabObject");
            physGrabOverlaps |= LayerBit("PhysGrabObjectHinge");
            if (physGrabOverlaps != 0) box.excludeLayers = physGrabOverlaps;
            box.includeLayers = CartLayer;
            box.layerOverridePriority = 1;
            root.layer = LayerMask.NameToLayer("PhysGrabObject");
            root.tag = "Phys Grab Object";
            root.AddComponent<PhotonView>();
            root.AddComponent<PhotonTransformView>();
            root.AddComponent<PhysGrabObjectCollider>();
            var grab = root.AddComponent<PhysGrabObject>();
            grab.massOriginal = TrudgeMass;
            // The impact detector is kept off, so props do not hurt the bus through it; thrown
            // props are handled by CheckLooseObjectImpact instead.
            var detector = root.AddComponent<PhysGrabObjectImpactDetector>();
            detector.destroyDisable = true;
            detector.playerHurtDisable = true;
            detector.particleDisable = true;
            detector.canHurtLogic = false;
            detector.enabled = false;
            var monster = root.AddComponent<MiniBusMonster>();
            root.SetActive(true);
            // Warp needs the enabled agent, so it comes after activation.
            if (!agent.Warp(spawn))
                log.LogWarning("[TalbeNo] SPAWN: NavMeshAgent.Warp returned false at " +
                    MiniBusTemplate.Fmt(spawn) + "; movement may stall.");
            monster.Init(template, agent, spawn, points, body, bodyHolder, box, rigidbody, grab, log);
            return monster;
        }

        /// <summary>
        /// Returns 0 for a layer that does not exist, so the mask simply omits it.
        /// </summary>
        private static int LayerBit(string name)
        {
            int layer = LayerMask.NameToLayer(name);
            return layer < 0 ? 0 : 1 << layer;
        }

        /// <summary>
        /// Stores references and builds the wheel visuals. Wheel hubs are moved down to their
        /// contact height (hub.y - radius + 0.06, at least 0.05) for the effects. Example: hubs at
        /// z 1.1, 1.1, -1.0, -1.0 give two steering wheels. The first patrol target is picked
        /// unless the host is still waiting for level generation.
        /// </summary>
        private void Init(MiniBusTemplate template, NavMeshAgent agent, Vector3 spawn, List<Vector3> points,
            Transform visual, Transform body, BoxCollider box, Rigidbody rigidbody, PhysGrabObject grab, ManualLogSource log, bool multiplayer = false)
        {
            _log = log;
            _agent = agent;
            _body = body;
            _bodyCollider = box;
            _rigidbody = rigidbody;
            _grab = grab;
            _spawnPosition = spawn;
            _lastDrivenPosition = spawn;
            _lastPosition = spawn;
            _stuckAnchor = spawn;
            _lastHeading = transform.eulerAngles.y;
            _patrolPoints = points.ToArray();
            _levelName = ResolveLevelName();
            int wheelCount = template.Wheels.Length;
            var wheels = new List<WheelVisual>(wheelCount);
            var hubs = new List<Vector3>(wheelCount);
            float frontZ = float.MinValue;
            for (int i = 0; i < wheelCount; i++)
            {
                var info = template.Wheels[i];
                var wheel = Resolve(visual, info.Path);
                // A template wheel whose child path no longer resolves is skipped.
                if (wheel == null) continue;
                var visualWheel = new WheelVisual(wheel, body, info.Axis, info.Radius);
                wheels.Add(visualWheel);
                frontZ = Mathf.Max(frontZ, visualWheel.Hub.z);
                var hub = visualWheel.Hub;
                hub.y = Mathf.Max(0.05f, hub.y - info.Radius + 0.06f);
                hubs.Add(hub);
            }
            foreach (var visualWheel in wheels)
            {
                visualWheel.IsFront = frontZ - visualWheel.Hub.z <= FrontAxleTolerance;
                if (visualWheel.IsFront) _frontWheelCount++;
            }
            _wheels = wheels.ToArray();
            _effects = new MiniBusEffects(body, visual, box, template, hubs);
            _log.LogInfo("[TalbeNo] SPAWN level=" + _levelName + " scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name +
                " size=" + MiniBusTemplate.Fmt(template.FinalSize) + " height=" + box.size.y.ToString("F2") +
                " body=" + MiniBusTemplate.Fmt(box.size) + " steerWheels=" + _frontWheelCount + "/" + _wheels.Length +
                " scale=" + template.ScaleFactor.ToString("F3") + " position=" + MiniBusTemplate.Fmt(spawn) +
                " patrolPoints=" + _patrolPoints.Length + " renderers=" + template.RendererCount + " multiplayer=" + multiplayer);
            if (!HostGenerationBlocked()) PickTarget();
        }

        /// <summary>
        /// Per-frame entry. Replicas only animate the chassis and replay snapshot effects. The host
        /// waits for level generation. Patrol runs only when UpdateBehavior allows it and the agent
        /// is on the navmesh; otherwise a warp near the spawn point is tried.
        /// </summary>
        private void Update()
        {
            if (_effects == null) return;
            if (_networkReplica) { UpdateChassis(); UpdateNetworkVisuals(); return; }
            if (HostGenerationBlocked() || _agent == null) return;
            if (_networkHost) LogHostPhysicsOnce();
            // Path headings can enter a tracked cart after the navmesh recorded clear space.
            // Stop from the displacement just covered and let a cart receive the contact.
            if (!_networkReplica) CheckNavigationCartContact();
            bool freeToPatrol = UpdateBehavior();
            UpdateChassis();
            // The host glare check runs on every host frame, whatever the current state.
            if (_networkHost) UpdateNetworkGlare(_state, _aimElapsed, _headlightTarget);
            else UpdateAttackLighting();
            if (!freeToPatrol) return;
            if (!_agent.isOnNavMesh)
            {
                if (!_navWarned)
                {
                    _navWarned = true;
                    _log.LogWarning("[TalbeNo] DIAGNOSIS: agent is not on a NavMesh at " +
                        MiniBusTemplate.Fmt(transform.position) +
                        " (level=" + _levelName + "). Trying to warp back to the spawn point.");
                }
                if (NavMesh.SamplePosition(_spawnPosition, out NavMeshHit hit, 4f, NavMesh.AllAreas))
                    _agent.Warp(hit.position);
                return;
            }
            UpdatePatrol();
        }

        /// <summary>
        /// Only a network host waits for a finished level; single-player buses are never blocked.
        /// </summary>
        private bool HostGenerationBlocked()
        {
            if (!_networkHost) return false;
            var generator = LevelGenerator.Instance;
            return generator == null || !generator.Generated;
        }

        /// <summary>
        /// Turns the hull toward the path at up to 155 degrees per second, then feeds frame motion
        /// into the body animation and wheel poses. Steering aims at 0.22 degrees per
        /// degree-per-second of yaw, so 60 deg/s gives 13.2 degrees.
        /// </summary>
        private void UpdateChassis()
        {
            // Movement's heading and the visual chassis's heading are decoupled. The agent may
            // desire an instant snap toward a waypoint; the body will never copy that snap.
            if (UsesPathHeading && _agent != null && _agent.isOnNavMesh)
            {
                var desired = Flat(_agent.desiredVelocity);
                if (desired.sqrMagnitude > 0.04f)
                {
                    var desiredRotation = Quaternion.LookRotation(desired, Vector3.up);
                    const float maxYawDegreesPerSecond = 155f;
                    var turned = Quaternion.RotateTowards(
                        transform.rotation, desiredRotation,
                        maxYawDegreesPerSecond * Time.deltaTime);
                    if (_networkReplica) transform.rotation = turned;
                    else TurnWithoutClippingCart(turned);
                }
            }

            var motion = transform.position - _lastPosition;
            float speed = motion.magnitude;
            float longitudinal = Vector3.Dot(motion, transform.forward);
            // A teleport is not motion.
            _lastPosition = transform.position;
            // Motion above 1.5 m per frame, or while carried or landing, does not count as
            // driving.
            bool moved = speed > 0.0005f && speed < 1.5f &&
                         _state != DriveState.Carried && _state != DriveState.Landing;
            if (moved) _travelled += speed;

            float heading = transform.eulerAngles.y;
            float headingChange = Mathf.DeltaAngle(_lastHeading, heading);
            float turnRate = headingChange / Mathf.Max(Time.deltaTime, 0.001f); // deg/s
            _lastHeading = heading;

            float desiredSteer = Mathf.Clamp(turnRate * 0.22f, -MaxSteerDeg, MaxSteerDeg);
            // Exponential smoothing that is independent of frame rate; at 60 fps each frame closes
            // about 9.5% of the gap.
            float blendFactor = 1f - Mathf.Exp(-SteerResponse * Time.deltaTime);
            _steer = Mathf.Lerp(_steer, desiredSteer, blendFactor);

            bool driving = _state != DriveState.Carried && _state != DriveState.Landing &&
                           _state != DriveState.Stunned && _state != DriveState.Dead;
            // The speed sent to the body is signed by the forward component of the motion, so
            // reversing plays backwards.
            float drivingSpeed = speed < 1.5f && driving ? speed / Mathf.Max(Time.deltaTime, 0.001f) : 0f;
            _effects.UpdateBody(drivingSpeed * (longitudinal < 0f ? -1f : 1f),
                driving ? _steer : 0f, MaxRollDeg, driving,
                driving && _state == DriveState.Charge && _chargeSpeed < 6.5f,
                _repairUntil - Time.time);

            // Wheels roll by the signed forward distance only, never by sideways motion.
            float wheelTravel = moved ? Vector3.Dot(Flat(motion), Flat(transform.forward).normalized) : 0f;
            float turnRadians = headingChange * Mathf.Deg2Rad;
            float steerAngle = driving ? _steer : 0f;
            foreach (var wheel in _wheels)
                wheel.Pose(_body, wheelTravel, turnRadians, steerAngle);

            if (!_steerLogged && Mathf.Abs(_steer) >= 3f)
            {
                _steerLogged = true;
                _log.LogInfo("[TalbeNo] STEER deg=" + _steer.ToString("F1") +
                             " frontWheels=" + _frontWheelCount + " turnRate=" + turnRate.ToString("F1") + "deg/s");
            }

            float spawnDistance = Vector3.Distance(_spawnPosition, transform.position);
            if (!_moveLogged && spawnDistance >= MoveFactDistance && _agent != null && _agent.isOnNavMesh)
            {
                _moveLogged = true;
                _log.LogInfo("[TalbeNo] MOVE moved=" + spawnDistance.ToString("F2") + "m onNavMesh=" +
                             _agent.isOnNavMesh + " hasPath=" + _agent.hasPath + " travelled=" + _travelled.ToString("F2") +
                             "m level=" + _levelName + " from=" + MiniBusTemplate.Fmt(_spawnPosition) +
                             " to=" + MiniBusTemplate.Fmt(transform.position));
            }
        }

        /// <summary>
        /// A target counts as reached when the agent has no complete path or is within 0.6 m. Every
        /// 1.5 s, moving less than 0.2 m also counts as arriving, so a stuck bus picks a new
        /// target. Picks are spaced at least 0.5 s apart.
        /// </summary>
        private void UpdatePatrol()
        {
            _repathCooldown += Time.deltaTime;
            _stuckTimer += Time.deltaTime;
            _idleTimer += Time.deltaTime;

            if (!_moveLogged && !_stallWarned && _idleTimer > 15f && _travelled < 0.5f)
            {
                _stallWarned = true;
                _log.LogWarning("[TalbeNo] DIAGNOSIS: no real movement after 15 s (travelled=" +
                    _travelled.ToString("F2") + "m hasPath=" + _agent.hasPath + " pathStatus=" + _agent.pathStatus +
                    " remaining=" + _agent.remainingDistance.ToString("F1") + " speed=" + _agent.speed.ToString("F1") +
                    " isStopped=" + _agent.isStopped + " level=" + _levelName +
                    "). Check patrol targets and NavMesh around the spawn point.");
            }
            bool atDestination = !_agent.pathPending &&
                                 (!_agent.hasPath || _agent.pathStatus != NavMeshPathStatus.PathComplete ||
                                  _agent.remainingDistance <= 0.6f);
            if (_stuckTimer >= 1.5f)
            {
                if (Vector3.Distance(_stuckAnchor, transform.position) < 0.2f) atDestination = true;
                _stuckAnchor = transform.position;
                _stuckTimer = 0f;
            }
            if (atDestination && _repathCooldown > 0.5f)
            {
                _repathCooldown = 0f;
                PickTarget();
            }
        }

        private bool _networkReplica;
        private bool _networkCombatOnly;
        private bool _networkHost;
        private float _nextDoorProbe;
        /// <summary>
        /// A replica drops its mirrored state when no snapshot arrives within 0.75 s of unscaled
        /// time.
        /// </summary>
        private const float NetworkSnapshotTimeout = 0.75f;
        /// <summary>
        /// Cumulative event counters. Replicas replay a sound or impact when a received counter
        /// differs from the last one seen.
        /// </summary>
        private int _revEventCounter;
        private int _brakeEventCounter;
        private int _impactEventCounter;
        private Vector3 _impactEventPoint;
        private bool _impactEventHeavy;
        private bool _networkSmoke;
        private bool _remoteSnapshotValid;
        private float _remoteSnapshotAt;
        private bool _remoteInitialized;
        private DriveState _remotePhase;
        private float _remoteAimElapsed;
        private bool _remoteSmoke;
        private float _remoteRepairRemaining;
        private int _remoteRevSeen;
        private int _remoteBrakeSeen;
        private int _remoteImpactSeen;
        private Vector3 _remoteImpactPoint;
        private bool _remoteImpactHeavy;
        private bool _glareLogged;
        private bool _loggedHostDynamic;
        private bool _loggedReplicaKinematic;
        private float _nextSnapshotLog;
        /// <summary>
        /// 255 matches no phase, so the first snapshot always logs.
        /// </summary>
        private byte _lastTxPhase = 255;
        /// <summary>
        /// Starts at the lowest int so the first packet's sequence is always accepted.
        /// </summary>
        private int _remoteSequence = int.MinValue;
        private Vector3 _remoteHeadlightTarget = Vector3.forward;

        /// <summary>
        /// Every 0.1 s, released door pairs are restored and doors ahead are probed again. The
        /// probe direction follows the state: backwards when reversing or winding up, along the
        /// charge heading, or along the agent's path. Doors near a towed cart are opened toward the
        /// bus as well.
        /// </summary>
        private void UpdateDoors()
        {
            if (Time.time < _nextDoorProbe) return;
            _nextDoorProbe = Time.time + DoorProbeInterval;
            RestoreDoorCollisions();
            _pushedDoors.Clear();
            Vector3 travel = _state == DriveState.ReverseToCart ? -transform.forward :
                (_state == DriveState.Aim && _windupRemaining > 0f && _aimElapsed < FlashTime ? -_chargeDirection :
                 (_state == DriveState.Charge || _state == DriveState.Braking) ? _chargeDirection :
                 (UsesPathHeading && _agent.isOnNavMesh && !_agent.isStopped ? Flat(_agent.desiredVelocity) : Vector3.zero));
            if (travel.sqrMagnitude > 0.01f)
            {
                travel.Normalize();
                // Half extents are half the hull width, 40% of its height and 0.675 deep. The
                // probe is centred half a hull length plus 0.425 m ahead. Example: a 2 m hull
                // probes from 0.25 m inside its front face to 1.1 m beyond it.
                var probeSize = new Vector3(_bodyCollider.size.x * 0.5f, _bodyCollider.size.y * 0.4f, 0.675f);
                float lead = _bodyCollider.size.z * 0.5f + DoorCastDistance * 0.5f;
                var center = transform.position + Vector3.up * _bodyCollider.center.y + travel * lead;
                int count = Physics.OverlapBoxNonAlloc(center, probeSize, _overlaps,
                    Quaternion.LookRotation(travel), DoorQueryMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    var panel = _overlaps[i];
                    var door = RoomDoor(panel);
                    if (door == null) continue;
                    AllowDoorPassage(panel);
                    PushDoor(door, panel, panel.ClosestPoint(center), travel);
                }
            }

            if (_hitch == null || _cartGrab == null) return;
            var rigidbody = _cartGrab.rb;
            // The sphere reaches half the cart's larger horizontal bound plus 0.35 m.
            float cartRadius = Mathf.Max(_cartGrab.boundingBox.x, _cartGrab.boundingBox.z) * 0.5f + 0.35f;
            int cartCount = Physics.OverlapSphereNonAlloc(rigidbody.worldCenterOfMass, cartRadius, _overlaps,
                DoorQueryMask, QueryTriggerInteraction.Ignore);
            // Doors around the towed cart are pushed in the direction of the bus.
            var toHitch = Flat(transform.position - rigidbody.position);
            var cartTravel = toHitch.normalized;
            for (int i = 0; i < cartCount; i++)
            {
                var panel = _overlaps[i];
                var door = RoomDoor(panel);
                if (door == null) continue;
                AllowDoorPassage(panel);
                PushDoor(door, panel, panel.bounds.center, cartTravel);
            }
        }

        private static DirtFinderMapDoor RoomDoor(Collider panel)
        {
            return panel.GetComponentInParent<DirtFinderMapDoor>();
        }

        /// <summary>
        /// Applies a velocity change about the hinge axis whose sign comes from which side of the
        /// pivot the contact lies on, relative to the travel direction. If contact near the axis
        /// gives under 0.12 of lever, the panel centre is used; under 0.1 even then, the door is
        /// left alone. Angular speed along the swing is topped up to 4.5 rad/s, never reduced.
        /// </summary>
        private void PushDoor(DirtFinderMapDoor door, Collider panel, Vector3 point, Vector3 travel)
        {
            var rigidbody = panel.attachedRigidbody;
            if (rigidbody == null || rigidbody.isKinematic || _pushedDoors.Contains(door) ||
                !door.TryGetComponent(out HingeJoint hinge)) return;
            var pivot = rigidbody.transform.TransformPoint(hinge.anchor);
            var axis = rigidbody.transform.TransformDirection(hinge.axis).normalized;
            float turning = Vector3.Dot(Vector3.Cross(point - pivot, travel), axis);
            // Centered contact leaves no lever arm. Use the panel centre instead.
            if (Mathf.Abs(turning) < 0.12f)
                turning = Vector3.Dot(Vector3.Cross(panel.bounds.center - pivot, travel), axis);
            if (Mathf.Abs(turning) < 0.1f) return;
            _pushedDoors.Add(door);
            var swing = axis * Mathf.Sign(turning);
            float add = Mathf.Clamp(DoorAngularSpeed - Vector3.Dot(rigidbody.angularVelocity, swing), 0f, DoorAngularSpeed);
            rigidbody.AddTorque(swing * add, ForceMode.VelocityChange);
        }

        private void AllowDoorPassage(Collider panel)
        {
            IgnoreDoorCollision(_bodyCollider, panel);
            if (_hitch == null || _cartColliders == null || _cartGrab == null) return;
            // Only colliders on the cart's own rigid body pass through.
            foreach (var body in _cartColliders)
                if (body != null && body.enabled && !body.isTrigger && body.attachedRigidbody == _cartGrab.rb)
                    IgnoreDoorCollision(body, panel);
        }

        /// <summary>
        /// Records only pairs it newly ignores, so restoring cannot undo ignores that were set
        /// elsewhere.
        /// </summary>
        private void IgnoreDoorCollision(Collider body, Collider panel)
        {
            if (Physics.GetIgnoreCollision(body, panel)) return;
            Physics.IgnoreCollision(body, panel);
            _doorPassages.Add((body, panel));
        }

        /// <summary>
        /// Pairs whose panel still lies within 4 m of the hull (or of the towed cart) stay ignored,
        /// as long as their body is the hull or a tow is in progress. all = true restores every
        /// pair. The loop runs backwards so removals keep indices valid.
        /// </summary>
        private void RestoreDoorCollisions(bool all = false)
        {
            if (_doorPassages.Count == 0) return;
            var span = _bodyCollider.bounds;
            if (_hitch != null && _cartGrab != null) span.Encapsulate(_cartGrab.rb.worldCenterOfMass);
            span.Expand(4f);
            for (int i = _doorPassages.Count - 1; i >= 0; i--)
            {
                var (body, panel) = _doorPassages[i];
                if (!all && body != null && panel != null &&
                    (body == _bodyCollider || _hitch != null) && span.Intersects(panel.bounds)) continue;
                if (body != null && panel != null) Physics.IgnoreCollision(body, panel, false);
                _doorPassages.RemoveAt(i);
            }
        }

        /// <summary>
        /// Tries up to 16 random path points that sample onto the navmesh within 2 m, lie at least
        /// 3 m away, and have a complete path. If all fail, the bus idles and a single warning is
        /// logged.
        /// </summary>
        private void PickTarget()
        {
            if (_agent == null || !_agent.isOnNavMesh) return;
            var path = new NavMeshPath();
            for (int attempt = 0; attempt < 16; attempt++)
            {
                var point = _patrolPoints[UnityEngine.Random.Range(0, _patrolPoints.Length)];
                if (!NavMesh.SamplePosition(point, out NavMeshHit hit, 2f, NavMesh.AllAreas)) continue;
                if (Vector3.Distance(hit.position, transform.position) < 3f) continue;
                if (!NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, path) ||
                    path.status != NavMeshPathStatus.PathComplete) continue;
                _agent.SetDestination(hit.position);
                return;
            }
            if (!_targetWarned)
            {
                _targetWarned = true;
                _log.LogWarning("[TalbeNo] DIAGNOSIS: no reachable patrol target among " + _patrolPoints.Length +
                    " path point(s) from " + MiniBusTemplate.Fmt(transform.position) +
                    " (level=" + _levelName + "). The bus will idle until a target becomes reachable.");
            }
        }

        /// <summary>
        /// Picks the path point whose distance from the player is closest to 25 m, never nearer
        /// than 12 m, outside the start room, truck and extraction rooms. A point in front of the
        /// player (within about 56 degrees) that can be seen from eye height is rejected. The pose
        /// needs a clear box, navmesh to both sides, and 3 m of navmesh along one direction.
        /// Example: nodes at 20 m and 28 m miss 25 m by 5 and 3, so 28 m wins.
        /// </summary>
        internal static bool TryFindSpawn(LevelGenerator generator, Vector3 bodySize, out (Vector3 position, Quaternion rotation) pose)
        {
            pose = default;
            var local = LocalPlayer();
            if (local == null || PlayerDisabled(local) || generator.LevelPathPoints == null) return false;
            var playerPosition = local.transform.position;
            var eyePosition = playerPosition + Vector3.up * 1.4f;
            var playerForward = Flat(local.transform.forward).normalized;

            float best = float.PositiveInfinity;
            var halfSize = new Vector3(bodySize.x * 0.5f + 0.12f, Mathf.Max(0.5f, bodySize.y) * 0.45f,
                bodySize.z * 0.5f + 0.1f);
            var startNodes = new HashSet<LevelPoint>(SemiFunc.LevelPointsGetInStartRoom());
            foreach (var node in generator.LevelPathPoints)
            {
                if (node == null || node.Room == null || startNodes.Contains(node) ||
                    node.Truck || node.Room.Truck || node.Room.Extraction ||
                    !NavMesh.SamplePosition(node.transform.position, out NavMeshHit hit, 0.8f, NavMesh.AllAreas))
                    continue;
                var floor = hit.position;
                var toBus = floor - playerPosition;
                float distance = toBus.magnitude;
                float distanceNeed = Mathf.Abs(distance - 25f);
                // best only improves when a valid pose is found, so a node with no clear pose does
                // not block a worse one.
                if (distance < 12f || distanceNeed >= best) continue;

                var center = floor + Vector3.up * (halfSize.y + 0.12f);
                if (Vector3.Dot(playerForward, Flat(toBus).normalized) >= 0.55f &&
                    !Physics.Linecast(eyePosition, center, WallMask, QueryTriggerInteraction.Ignore))
                    continue;
                // 0, 45, 90 and 135 degrees are enough, since checks are symmetric front to back.
                for (int angle = 0; angle < 180; angle += 45)
                {
                    var rotation = Quaternion.Euler(0f, angle, 0f);
                    var forward = rotation * Vector3.forward;
                    var side = rotation * Vector3.right * (halfSize.x + 0.2f);
                    // The pose needs free space and navmesh on both sides and along one direction.
                    if (!Physics.CheckBox(center, halfSize, rotation, WallMask | CartQueryMask,
                            QueryTriggerInteraction.Ignore) &&
                        !NavMesh.Raycast(floor, floor + side, out _, NavMesh.AllAreas) &&
                        !NavMesh.Raycast(floor, floor - side, out _, NavMesh.AllAreas) &&
                        (!NavMesh.Raycast(floor, floor + forward * 3f, out _, NavMesh.AllAreas) ||
                         !NavMesh.Raycast(floor, floor - forward * 3f, out _, NavMesh.AllAreas)))
                    {
                        best = distanceNeed;
                        pose = (floor, rotation);
                        break;
                    }
                }
            }
            return best < float.PositiveInfinity;
        }

        /// <summary>
        /// Returns an empty list when there is no generator or it has no path points; Spawn and
        /// AttachNetwork treat that as a failure.
        /// </summary>
        internal static List<Vector3> CollectPatrolPoints()
        {
            var points = new List<Vector3>();
            var generator = LevelGenerator.Instance;
            if (generator == null || generator.LevelPathPoints == null) return points;
            for (int i = 0; i < generator.LevelPathPoints.Count; i++)
            {
                var point = generator.LevelPathPoints[i];
                if (point == null) continue;
                points.Add(point.transform.position);
            }
            return points;
        }

        private static string ResolveLevelName()
        {
            var generator = LevelGenerator.Instance;
            return (generator != null && generator.Level != null) ? generator.Level.name : "?";
        }

        /// <summary>
        /// Walks child indices from the root; an index past the child count returns null.
        /// </summary>
        internal static Transform Resolve(Transform root, int[] path)
        {
            if (root == null || path == null) return null;
            Transform current = root;
            for (int i = 0; i < path.Length; i++)
            {
                if (current == null || path[i] >= current.childCount) return null;
                current = current.GetChild(path[i]);
            }
            return current;
        }

        /// <summary>
        /// Clears the flags on every object in the hierarchy, depth first.
        /// </summary>
        private static void ClearHideFlags(GameObject go)
        {
            go.hideFlags = HideFlags.None;
            var transform = go.transform;
            for (int i = 0; i < transform.childCount; i++) ClearHideFlags(transform.GetChild(i).gameObject);
        }

        /// <summary>Attaches the mini bus to a TalbeNo PUN prefab instance.</summary>
        internal static MiniBusMonster AttachNetwork(GameObject root, MiniBusTemplate template, bool host, ManualLogSource log)
        {
            // Fits the bus onto a pre-spawned network prefab. Only the host gets a NavMeshAgent
            // and patrol points; a replica has its agent destroyed and only shows visuals. Either
            // side aborts when a needed component is missing.
            if (root == null || template == null || template.Visual == null)
            {
                log?.LogWarning("[TalbeNo] MP attach aborted: missing root/template");
                return null;
            }
            if (root.GetComponent<PhotonView>() == null || root.GetComponent<PhotonTransformView>() == null)
            {
                log?.LogWarning("[TalbeNo] MP attach aborted: base prefab has no PhotonView/PhotonTransformView");
                return null;
            }
            // Reuses the prefab's Body holder when present, so the visual is added beneath it.
            var holder = root.transform.Find("Body");
            if (holder == null)
            {
                holder = new GameObject("Body").transform;
                holder.SetParent(root.transform, false);
            }
            var body = UnityEngine.Object.Instantiate(template.Visual, holder, false);
            if (body == null)
            {
                log?.LogWarning("[TalbeNo] MP attach aborted: could not instantiate the local visual");
                return null;
            }
            body.gameObject.SetActive(true);
            ClearHideFlags(body.gameObject);

            var finalSize = template.FinalSize;
            float height = Mathf.Max(0.6f, finalSize.y);
            var box = root.GetComponent<BoxCollider>();
            if (box == null) box = root.AddComponent<BoxCollider>();
            box.size = new Vector3(Mathf.Max(0.6f, finalSize.x), height, Mathf.Max(0.6f, finalSize.z));
            box.center = new Vector3(0f, height * 0.5f, 0f);
            int physGrabOverlaps = LayerBit("PhysGrabObject") | LayerBit("PhysGrabObjectHinge");
            if (physGrabOverlaps != 0) box.excludeLayers = physGrabOverlaps;
            box.includeLayers = CartLayer;
            box.layerOverridePriority = 1;
            box.enabled = true;

            var grab = root.GetComponent<PhysGrabObject>();
            if (grab == null) { log?.LogWarning("[TalbeNo] MP attach aborted: prefab has no PhysGrabObject"); return null; }
            var rigidbody = root.GetComponent<Rigidbody>();
            if (rigidbody == null) rigidbody = root.AddComponent<Rigidbody>();
            rigidbody.isKinematic = true;
            rigidbody.useGravity = false;
            rigidbody.interpolation = RigidbodyInterpolation.None;
            rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            rigidbody.mass = TrudgeMass;
            rigidbody.constraints = DrivingConstraints;
            if (host)
            {
                var transformView = root.GetComponent<PhotonTransformView>();
                // The host calls KinematicClientForce with the largest float value.
                if (transformView != null) transformView.KinematicClientForce(float.MaxValue);
            }

            NavMeshAgent agent = null;
            if (host)
            {
                agent = root.GetComponent<NavMeshAgent>();
                if (agent == null) agent = root.AddComponent<NavMeshAgent>();
                agent.radius = 0.55f; agent.height = 1.6f; agent.speed = PatrolSpeed;
                agent.acceleration = 12f;
                agent.angularSpeed = 0f;
                agent.stoppingDistance = 0.4f; agent.autoBraking = true; agent.autoRepath = true;
                agent.updateRotation = false;
            }
            else
            {
                // A leftover agent on a replica is disabled and destroyed, so it cannot move the
                // transform.
                var migrated = root.GetComponent<NavMeshAgent>();
                if (migrated != null) { migrated.enabled = false; UnityEngine.Object.Destroy(migrated); }
            }

            // Replicas get no patrol points; they never call PickTarget.
            var points = host ? CollectPatrolPoints() : new List<Vector3>();
            if (host && points.Count == 0)
            {
                log?.LogWarning("[TalbeNo] MP attach aborted: no LevelPathPoints on the master");
                return null;
            }

            var monster = root.AddComponent<MiniBusMonster>();
            // Authority is fixed by the instantiating client: combat decisions must never
            // move to the Master Client merely because ownership follows it.
            monster._networkReplica = !host;
            monster._networkHost = host;
            monster._networkCombatOnly = true;
            // Only a host with an agent warps; a false result is logged and the attach still goes
            // ahead.
            if (host && agent != null && !agent.Warp(root.transform.position))
                log?.LogWarning("[TalbeNo] MP attach: NavMeshAgent.Warp returned false at " +
                    MiniBusTemplate.Fmt(root.transform.position) + "; host patrol may stall");
            var spawn = root.transform.position;
            monster.Init(template, agent, spawn, points, body, holder, box, rigidbody, grab, log, multiplayer: true);
            return monster;
        }

        private PhotonView _networkView;
        /// <summary>
        /// Looked up once and cached on first use.
        /// </summary>
        private PhotonView NetworkView => _networkView != null ? _networkView : (_networkView = GetComponent<PhotonView>());

        /// <summary>
        /// Each effect plays locally and bumps its counter; replicas replay it when the counter
        /// changes.
        /// </summary>
        private void NetworkRev()
        {
            _effects.RevEngine();
            _revEventCounter++;
            if (_networkCombatOnly) _log.LogInfo("[TalbeNo] MP FX host REV");
        }

        private void NetworkBrakes()
        {
            _effects.PlayBrakes();
            _brakeEventCounter++;
            if (_networkCombatOnly) _log.LogInfo("[TalbeNo] MP FX host BRAKE");
        }

        private void NetworkImpact(Vector3 point, bool heavy, bool engineDestroyed = false)
        {
            _effects.PlayImpact(point, heavy, engineDestroyed);
            _impactEventCounter++;
            _impactEventPoint = point;
            _impactEventHeavy = heavy;
            if (_networkCombatOnly)
                _log.LogInfo("[TalbeNo] MP FX host IMPACT heavy=" + heavy + " point=" + MiniBusTemplate.Fmt(point));
        }

        /// <summary>
        /// Sends the state ordinal, smoke flag, aim progress, light target, remaining repair time
        /// and the cumulative event counters. The remaining repair time is sent rather than a
        /// timestamp because clocks differ between clients.
        /// </summary>
        internal void WriteNetworkSnapshot(PhotonStream stream, int sequence)
        {
            var phase = (byte)_state;
            if (phase != _lastTxPhase)
            {
                _lastTxPhase = phase;
                _log.LogInfo("[TalbeNo] MP FX TX phase=" + _state + " aim=" + _aimElapsed.ToString("F2") +
                             " target=" + MiniBusTemplate.Fmt(_headlightTarget) +
                             " repair=" + Mathf.Max(0f, _repairUntil - Time.time).ToString("F2") +
                             " smoke=" + (_effects != null && _effects.IsSmoke) +
                             " rev=" + _revEventCounter + " brake=" + _brakeEventCounter + " impact=" + _impactEventCounter);
            }
            MiniBusNetworkSnapshot snapshot = new MiniBusNetworkSnapshot
            {
                Version = MiniBusMpProtocol.Version,
                Sequence = sequence,
                Phase = phase,
                Flags = _effects != null && _effects.IsSmoke ? (byte)1 : (byte)0,
                AimElapsed = _aimElapsed,
                HeadlightTarget = _headlightTarget,
                RepairRemaining = Mathf.Max(0f, _repairUntil - Time.time),
                RevCounter = _revEventCounter,
                BrakeCounter = _brakeEventCounter,
                ImpactCounter = _impactEventCounter,
                ImpactPoint = _impactEventPoint,
                ImpactHeavy = _impactEventHeavy,
            };
            MiniBusNetworkSnapshot.Write(stream, snapshot);
        }

        internal void ReadNetworkSnapshot(MiniBusNetworkSnapshot snapshot)
        {
            if (!_networkReplica) return;
            // Out-of-order or repeated packets are dropped by sequence number.
            if (snapshot.Sequence <= _remoteSequence) return;
            if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null)
            {
                ResetNetworkVisuals("no authoritative room state");
                return;   // Sequence is intentionally not consumed: old packets must not revive later.
            }
            _remoteSequence = snapshot.Sequence;
            _remoteSnapshotValid = true;
            _remoteSnapshotAt = Time.unscaledTime;
            var phase = (DriveState)snapshot.Phase;
            if (phase < DriveState.Patrol || phase > DriveState.Dead)
            {
                ResetNetworkVisuals("unknown phase " + snapshot.Phase);
                return;
            }
            var previousPhase = _remotePhase;
            _remotePhase = phase;
            _remoteAimElapsed = snapshot.AimElapsed;
            _remoteHeadlightTarget = snapshot.HeadlightTarget;
            _remoteSmoke = snapshot.Smoke;
            _remoteRepairRemaining = Mathf.Max(0f, snapshot.RepairRemaining);
            // The repair deadline is rebuilt against this client's own clock.
            _repairUntil = _remoteRepairRemaining > 0f ? Time.time + _remoteRepairRemaining : 0f;

            // Seed counters on the first packet; replay only newer cumulative counters.
            if (!_remoteInitialized)
            {
                _remoteInitialized = true;
                _remoteRevSeen = snapshot.RevCounter;
                _remoteBrakeSeen = snapshot.BrakeCounter;
                _remoteImpactSeen = snapshot.ImpactCounter;
                _remoteImpactPoint = snapshot.ImpactPoint;
                _remoteImpactHeavy = snapshot.ImpactHeavy;
                _log.LogInfo("[TalbeNo] MP FX snapshot init view=" +
                    (NetworkView != null ? NetworkView.ViewID : 0) + " phase=" + phase +
                    " aim=" + _remoteAimElapsed.ToString("F2") + " target=" + MiniBusTemplate.Fmt(_remoteHeadlightTarget) +
                    " repair=" + _remoteRepairRemaining.ToString("F2") +
                    " smoke=" + _remoteSmoke +
                    " counters(rev/brake/impact)=" + snapshot.RevCounter + "/" + snapshot.BrakeCounter + "/" + snapshot.ImpactCounter);
            }
            else
            {
                if (previousPhase != phase)
                    _log.LogInfo("[TalbeNo] MP FX phase " + previousPhase + " -> " + phase + " aim=" + _remoteAimElapsed.ToString("F2"));
                // Compared by inequality: a jump from 3 to 5 between packets replays the event
                // once, not twice.
                if (snapshot.RevCounter != _remoteRevSeen)
                {
                    _remoteRevSeen = snapshot.RevCounter;
                    _effects.RevEngine();
                    _log.LogInfo("[TalbeNo] MP FX REV view=" + (NetworkView != null ? NetworkView.ViewID : 0));
                }
                if (snapshot.BrakeCounter != _remoteBrakeSeen)
                {
                    _remoteBrakeSeen = snapshot.BrakeCounter;
                    _effects.PlayBrakes();
                    _log.LogInfo("[TalbeNo] MP FX BRAKE view=" + (NetworkView != null ? NetworkView.ViewID : 0));
                }
                if (snapshot.ImpactCounter != _remoteImpactSeen)
                {
                    _remoteImpactSeen = snapshot.ImpactCounter;
                    _remoteImpactPoint = snapshot.ImpactPoint;
                    _remoteImpactHeavy = snapshot.ImpactHeavy;
                    _effects.PlayImpact(_remoteImpactPoint, _remoteImpactHeavy, phase == DriveState.Dead);
                    _log.LogInfo("[TalbeNo] MP FX IMPACT heavy=" + _remoteImpactHeavy + " point=" + MiniBusTemplate.Fmt(_remoteImpactPoint));
                }
            }
        }

        internal void NetworkSnapshotInvalid(string reason)
        {
            if (_networkReplica) ResetNetworkVisuals(reason);
        }

        /// <summary>
        /// Mirrors the host phase into _state, so UpdateChassis treats the replica like the host.
        /// Headlights follow the phase: the aim ramp while aiming, full while charging or braking,
        /// 38% while investigating, and off otherwise.
        /// </summary>
        private void UpdateNetworkVisuals()
        {
            if (!_remoteSnapshotValid || !PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null ||
                Time.unscaledTime - _remoteSnapshotAt > NetworkSnapshotTimeout)
            {
                ResetNetworkVisuals("snapshot timeout/authority lost");
                return;
            }
            if (!_loggedReplicaKinematic)
            {
                _loggedReplicaKinematic = true;
                _log.LogInfo("[TalbeNo] MP replica physics kinematic=" + (_rigidbody != null && _rigidbody.isKinematic) +
                    " physGrab=" + (_grab != null));
            }
            _state = _remotePhase;
            if (Time.time >= _nextSnapshotLog)
            {
                _nextSnapshotLog = Time.time + 2f;
                _log.LogInfo("[TalbeNo] MP FX snapshot view=" + (NetworkView != null ? NetworkView.ViewID : 0) +
                    " seq=" + _remoteSequence + " phase=" + _remotePhase + " aim=" + _remoteAimElapsed.ToString("F2") +
                    " target=" + MiniBusTemplate.Fmt(_remoteHeadlightTarget) +
                    " repair=" + _remoteRepairRemaining.ToString("F2") + " smoke=" + _remoteSmoke);
            }
            if (_remotePhase == DriveState.Aim)
            {
                _effects.AimHeadlight(_remoteHeadlightTarget);
                _effects.SetHeadlights(Mathf.Lerp(0.3f, 1f, _remoteAimElapsed / FlashTime));
                UpdateNetworkGlare(_remotePhase, _remoteAimElapsed, _remoteHeadlightTarget);
            }
            else
            {
                float headlight = _remotePhase == DriveState.Charge || _remotePhase == DriveState.Braking ? 1f :
                    (_remotePhase == DriveState.Investigate ? 0.38f : 0f);
                _effects.SetHeadlights(headlight);
                _effects.StopHeadlightGlare();
            }
            _effects.SetSmoke(_remoteSmoke);
            _repairUntil = _remoteRepairRemaining > 0f ? Time.time + _remoteRepairRemaining : 0f;
        }

        private void LogHostPhysicsOnce()
        {
            if (_loggedHostDynamic || _rigidbody == null || _rigidbody.isKinematic) return;
            _loggedHostDynamic = true;
            _log.LogInfo("[TalbeNo] MP host physics dynamic grabbers=" + (_grab != null ? _grab.playerGrabbing.Count : 0));
        }

        /// <summary>
        /// Runs on the network host each frame of network combat.
        /// </summary>
        private void UpdateHostNetworkVisuals()
        {
            // Stop replaying network smoke once the repair timer has run out.
            if (_networkSmoke && Time.time >= _repairUntil)
            {
                _networkSmoke = false;
                _effects.SetSmoke(false);
                _log.LogInfo("[TalbeNo] MP FX host repair finished");
            }
        }

        /// <summary>
        /// Glare on this client's own camera, used by the host and by replicas. Unlike
        /// UpdateAttackLighting, it shows to any local player inside the beam, not only to the
        /// target.
        /// </summary>
        private void UpdateNetworkGlare(DriveState phase, float aimElapsed, Vector3 target)
        {
            if (phase != DriveState.Aim)
            {
                SetNetworkGlare(false);
                return;
            }
            _effects.AimHeadlight(target);
            if (aimElapsed < GlareStartTime)
            {
                SetNetworkGlare(false);
                return;
            }
            if (PlayerController.instance == null || PlayerController.instance.playerAvatarScript == null)
            {
                SetNetworkGlare(false);
                return;
            }
            Camera camera = CameraUtils.Instance != null ? CameraUtils.Instance.MainCamera : null;
            if (camera == null || PostProcessing.Instance == null || RenderTextureMain.instance == null ||
                !_effects.IsInBeam(camera.transform.position, SightRange))
            {
                SetNetworkGlare(false);
                return;
            }
            bool lineOfSight = HasGlareCover(_effects.SightOrigin, camera.transform.position);
            SetNetworkGlare(lineOfSight);
        }

        /// <summary>
        /// Like HasBodyCover but toward any point: true when only the bus and player colliders lie
        /// between; a full buffer counts as covered-not.
        /// </summary>
        private bool HasGlareCover(Vector3 origin, Vector3 point)
        {
            Vector3 delta = point - origin;
            float distance = delta.magnitude;
            if (distance < 0.001f) return true;
            int count = Physics.RaycastNonAlloc(origin, delta / distance, _worldHits, distance,
                BodyCoverMask, QueryTriggerInteraction.Ignore);
            if (count == _worldHits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                var other = _worldHits[i].collider;
                if (other.attachedRigidbody == _rigidbody || PlayerForCollider(other) != null) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs only when the blinding state actually changes.
        /// </summary>
        private void SetNetworkGlare(bool lineOfSight)
        {
            if (lineOfSight) _effects.UpdateHeadlightGlare(true);
            else _effects.StopHeadlightGlare();
            bool active = _effects.IsBlinding;
            if (active == _glareLogged) return;
            _glareLogged = active;
            _log.LogInfo("[TalbeNo] MP FX GLARE " + (active ? "on" : "off") +
                " role=" + (_networkReplica ? "replica" : "host"));
        }

        /// <summary>
        /// Drops all mirrored state and effects; logs only if something had been received before.
        /// </summary>
        private void ResetNetworkVisuals(string reason)
        {
            bool hadState = _remoteSnapshotValid || _remoteInitialized;
            _remoteSnapshotValid = false;
            _remoteInitialized = false;
            _remotePhase = DriveState.Patrol;
            if (_networkReplica) _state = DriveState.Patrol;
            _remoteAimElapsed = 0f;
            _remoteSmoke = false;
            _remoteRepairRemaining = 0f;
            _repairUntil = 0f;
            if (_effects != null)
            {
                _effects.SetSmoke(false);
                _effects.SetHeadlights(0f);
                _effects.StopHeadlightGlare();
            }
            if (hadState) _log.LogInfo("[TalbeNo] MP FX reset reason=" + reason);
        }

        /// <summary>
        /// States that carry a cart task: approaching, aligning, reversing and towing. LeaveCart is
        /// excluded.
        /// </summary>
        private bool IsCartTask => _state == DriveState.ApproachCart || _state == DriveState.AlignCart ||
                                   _state == DriveState.ReverseToCart || _state == DriveState.TowCart;

        /// <summary>
        /// Every 0.75 s, looks for the nearest large, free cart within 10 m whose handle can be
        /// seen from the lights and which is past its retry time. The cart must also have a
        /// workable approach. Fields are overwritten by each better candidate, so the last write is
        /// the nearest.
        /// </summary>
        private bool TryStartCartTask()
        {
            if (Time.time < _nextCartScan) return false;
            _nextCartScan = Time.time + 0.75f;
            var carts = FindObjectsByType<PhysGrabCart>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            // Starts at the cart sight range squared, then tracks the best distance so far.
            float best = CartSightRange * CartSightRange;
            CartApproach plan = default;
            var local = LocalPlayer();
            foreach (var cart in carts)
            {
                if (cart.isSmallCart || !cart.TryGetComponent(out PhysGrabObject grab) || !CartAvailable(cart, grab)) continue;
                if (_cartRetryAfter.TryGetValue(cart.GetInstanceID(), out float retryAfter) && Time.time < retryAfter) continue;
                Transform handle = cart.cartGrabPoint != null ? cart.cartGrabPoint : cart.handlePoint;
                if (handle == null) continue;
                float distanceSq = (handle.position - transform.position).sqrMagnitude;
                if (distanceSq >= best ||
                    !HasLineOfSight(_effects.SightOrigin, handle.position, cart.transform, local) ||
                    !TryCartApproach(cart, grab, handle, out CartApproach candidate)) continue;
                _cart = cart;
                _cartGrab = grab;
                _cartHandle = handle;
                plan = candidate;
                best = distanceSq;
            }
            // A null path means no cart qualified.
            if (plan.Path == null) return false;
            _agent.isStopped = false;
            // The small stopping distance lets the agent reach the stage itself rather than stop
            // 0.4 m short.
            _agent.stoppingDistance = 0.12f;
            if (!SetCartApproach(plan))
            {
                ReleaseCart(0f, true);
                return false;
            }
            _cartStageStarted = Time.time;
            SetState(DriveState.ApproachCart, "large C.A.R.T. sighted");
            return true;
        }

        /// <summary>
        /// Chooses a reachable stage behind the cart handle, preferring the shortest route
        /// and a stage with room to pull the cart away.
        /// </summary>
        private bool TryCartApproach(PhysGrabCart cart, PhysGrabObject grab, Transform handle, out CartApproach plan)
        {
            // Tries 8 arcs × 3 stage distances around the cart. Score is path length plus 0.007
            // per degree of arc, plus 8 when there is no room to pull out. Example: a 6 m path at
            // 0 degrees with no exit scores 14, while a 9 m path at 75 degrees with an exit scores
            // 9.525 and wins.
            plan = default;
            var center = cart.transform.position;
            var toHandle = Flat(handle.position - center);
            float handleDistance = toHandle.magnitude;
            // The dock is where the bus centre stands when its hitch ball meets the handle: handle
            // offset, plus half the hull, plus 0.23.
            float dockDistance = handleDistance + _bodyCollider.size.z * 0.5f + 0.23f;
            var outward = Flat(transform.position - center).normalized;
            if (outward.sqrMagnitude < 0.5f) outward = CartForward(cart, handle);
            float best = float.PositiveInfinity;
            var candidatePath = new NavMeshPath();
            float clearWidth, clearHeight;
            GetTowClearance(grab, out clearWidth, out clearHeight);
            foreach (float arc in CartStageAngles)
                foreach (float shortening in CartStageDistances)
                {
                    var arcDirection = Quaternion.Euler(0f, arc, 0f) * outward;
                    var dock = center + arcDirection * dockDistance;
                    // The dock takes the floor height within 1.3 m, or else 0.55 m below the cart
                    // centre.
                    dock.y = TryFloor(dock, 1.3f, out float dockFloor) ? dockFloor : center.y - 0.55f;
                    // The dock itself must lie on the navmesh, not over a gap beside it.
                    if (!NavMesh.SamplePosition(dock, out NavMeshHit dockHit, 0.55f, NavMesh.AllAreas) ||
                        Flat(dock - dockHit.position).sqrMagnitude > 0.09f ||
                        !NavMesh.SamplePosition(dock + arcDirection * shortening, out NavMeshHit stage, 0.6f, NavMesh.AllAreas) ||
                        NavMesh.Raycast(stage.position, dockHit.position, out _, NavMesh.AllAreas) ||
                        _failedCartStages.Exists(failed => Flat(stage.position - failed).sqrMagnitude < 0.64f))
                        continue;
                    // The stage must lie at least 0.44 m past the dock, within about 35 degrees of
                    // the arc (cos 0.82), with a clear route that avoids the target cart.
                    var last = Flat(stage.position - dock);
                    if (last.sqrMagnitude < 0.44f * 0.44f ||
                        Vector3.Dot(last.normalized, arcDirection) < 0.82f ||
                        !_agent.CalculatePath(stage.position, candidatePath) ||
                        !CartApproachClear(candidatePath, cart)) continue;
                    float score = PathLength(candidatePath.corners) + Mathf.Abs(arc) * 0.007f;
                    // Prefer a dock with room for the final pull, without ruling out the others.
                    if (!HasTowExit(dockHit.position, arcDirection, clearWidth, clearHeight))
                        score += 8f;
                    if (score >= best) continue;
                    best = score;
                    plan = new CartApproach { Center = center, Stage = stage.position, Path = candidatePath };
                    // A fresh path object is needed because the plan keeps a reference to the one
                    // it stored.
                    candidatePath = new NavMeshPath();
                }
            return plan.Path != null;
        }

        /// <summary>
        /// Sweeps a hull box, shortened to 65% in z and 14 cm lower, along each leg of the path
        /// against the target cart only. Other carts are ignored here.
        /// </summary>
        private bool CartApproachClear(NavMeshPath path, PhysGrabCart cart)
        {
            if (path.status != NavMeshPathStatus.PathComplete) return false;
            var corners = path.corners;
            var checkSize = _bodyCollider.size * 0.5f;
            checkSize.y -= 0.14f;
            checkSize.z *= 0.65f;
            for (int i = 1; i < corners.Length; i++)
            {
                var piece = Flat(corners[i] - corners[i - 1]);
                if (piece.sqrMagnitude < 0.0001f) continue;
                var direction = piece.normalized;
                var center = corners[i - 1] + _bodyCollider.center;
                int count = Physics.BoxCastNonAlloc(center, checkSize, direction, _worldHits,
                    Quaternion.LookRotation(direction), piece.magnitude, CartQueryMask, QueryTriggerInteraction.Ignore);
                for (int h = 0; h < count; h++)
                {
                    var hit = _worldHits[h];
                    if (CartBody(hit.collider) != cart) continue;
                    // The target cart may already touch the body at the first corner; that is
                    // fine while the route leads away from it.
                    if (i == 1 && hit.distance < 0.001f &&
                        Vector3.Dot(direction, Flat(center - cart.transform.position).normalized) > 0.15f)
                        continue;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sum of straight legs between path corners.
        /// </summary>
        private static float PathLength(Vector3[] corners)
        {
            float total = 0f;
            for (int i = 1; i < corners.Length; i++) total += Vector3.Distance(corners[i - 1], corners[i]);
            return total;
        }

        /// <summary>
        /// Stored only for the tow logs.
        /// </summary>
        private void RememberTowRoute(NavMeshPath path)
        {
            var corners = path != null ? path.corners : null;
            _towRouteLength = corners != null ? PathLength(corners) : 0f;
            _towRouteTurns = corners != null ? CountTowTurns(corners) : 0;
        }

        /// <summary>
        /// A corner counts as a turn when the flat heading changes by 25 degrees or more.
        /// </summary>
        private static int CountTowTurns(Vector3[] corners)
        {
            int turns = 0;
            for (int i = 2; i < corners.Length; i++)
            {
                var before = Flat(corners[i - 1] - corners[i - 2]);
                var after = Flat(corners[i] - corners[i - 1]);
                if (before.sqrMagnitude < 0.0001f || after.sqrMagnitude < 0.0001f) continue;
                if (Mathf.Abs(Vector3.SignedAngle(before, after, Vector3.up)) >= 25f) turns++;
            }
            return turns;
        }

        private void LogTowRoute(string stage, NavMeshPath path, RoomVolume room)
        {
            if (path == null)
            {
                _log?.LogInfo("[TalbeNo] TOW " + stage + " kind=none length=0.0m");
                return;
            }
            string destination = room != null && room.Module != null ? room.Module.name : "none";
            _log?.LogInfo("[TalbeNo] TOW " + stage +
                " kind=" + (room != null ? "room" : "local") +
                " length=" + _towRouteLength.ToString("F1") + "m" +
                " turns=" + _towRouteTurns +
                " relaxed=" + _towRouteRelaxed +
                " room=" + destination);
        }

        /// <summary>
        /// A rejected path leaves the previous plan in place. On success, the progress watch
        /// restarts and the next replan is allowed after 0.45 s.
        /// </summary>
        private bool SetCartApproach(CartApproach plan)
        {
            if (!_agent.SetPath(plan.Path)) return false;
            _cartStage = plan.Stage;
            _cartApproachCenter = plan.Center;
            _cartProgressPosition = transform.position;
            _cartLastProgress = Time.time;
            _cartNextReplan = Time.time + 0.45f;
            return true;
        }

        /// <summary>
        /// Points from the cart centre toward the handle. When the handle lies within about 0.22 m
        /// of the centre, the cart's own forward is used instead.
        /// </summary>
        private static Vector3 CartForward(PhysGrabCart cart, Transform handle)
        {
            var outward = Flat(handle.position - cart.transform.position);
            return outward.sqrMagnitude > 0.05f ? outward.normalized : Flat(cart.transform.forward).normalized;
        }

        private static bool CartAvailable(PhysGrabCart cart, PhysGrabObject grab, bool allowHeld = false)
        {
            // A held cart counts as available only when the caller allows it, e.g. while towing.
            return cart != null && cart.isActiveAndEnabled && grab != null && !grab.dead &&
                   grab.rb != null && !grab.rb.isKinematic && (allowHeld || !IsGrabbed(grab));
        }

        /// <summary>
        /// The bus centre sits half a hull length plus the hitch reach beyond the handle.
        /// </summary>
        private Vector3 DockPosition(Transform handle, Vector3 outward)
        {
            return handle.position + outward * (_bodyCollider.size.z * 0.5f + HitchReach);
        }

        /// <summary>
        /// Towing has its own check; reversing and aligning run in FixedUpdate. An approach gives
        /// up after 22 s. It replans at most every 0.45 s when the cart moves more than 0.32 m or
        /// the bus makes no 0.18 m progress in 2.5 s. After 4.5 s without progress it gives up.
        /// </summary>
        private void UpdateCartTask()
        {
            if (_cart == null || _cartHandle == null || _cartGrab == null || _cartGrab.dead)
            {
                EndCartTask("cart unavailable");
                return;
            }
            if (_state == DriveState.TowCart)
            {
                if (!CartAvailable(_cart, _cartGrab, true)) { EndCartTask("cart unavailable during tow"); return; }
                UpdateTow();
                return;
            }
            if (!CartAvailable(_cart, _cartGrab)) { EndCartTask("cart moved or grabbed"); return; }
            if (_state == DriveState.ReverseToCart || _state == DriveState.AlignCart) return;
            if (!_agent.isOnNavMesh || Time.time >= _cartStageStarted + 22f) { EndCartTask("approach timed out"); return; }

            bool cartMoved = Flat(_cart.transform.position - _cartApproachCenter).sqrMagnitude > 0.32f * 0.32f;
            bool blocked = !TrackCartProgress(transform.position, 0.18f, 2.5f);
            if (Time.time >= _cartNextReplan && (cartMoved || blocked))
            {
                _cartNextReplan = Time.time + 0.45f;
                if (TryCartApproach(_cart, _cartGrab, _cartHandle, out CartApproach refreshed) &&
                    SetCartApproach(refreshed)) return;
                if (Time.time >= _cartLastProgress + 4.5f)
                {
                    EndCartTask("approach blocked");
                    return;
                }
            }

            // Once on the stage, stop and turn the cart handle toward the rear hitch.
            bool canAlign = !cartMoved &&
                            Flat(transform.position - _cartStage).sqrMagnitude <= 0.23f * 0.23f;
            if (!canAlign) return;
            SuspendNavigation(true);
            _cartStageStarted = Time.time;
            _cartAlignmentStart = _cart.transform.position;
            _cartAlignmentHeading = CartForward(_cart, _cartHandle);
            // The first turn direction is the side of the handle heading on which the bus stands.
            _cartRotationDirection = Mathf.Sign(Vector3.SignedAngle(_cartAlignmentHeading, Flat(transform.position - _cartAlignmentStart), Vector3.up));
            _cartLastYaw = _cart.transform.eulerAngles.y;
            _cartLastTurnProgress = Time.time;
            _cartTriedOtherTurn = false;
            SetState(DriveState.AlignCart, "turning C.A.R.T. handle toward the rear hitch");
        }

        /// <summary>
        /// Spins the cart until its handle points at the bus while the bus turns to face it. It
        /// aborts after 8 s, after 0.95 m of drift, or when the bus is on top of the cart.
        /// Alignment is reached when the error is under 7 degrees, the cart's yaw rate is under 0.3
        /// rad/s, and the bus faces within 5 degrees; reversing then starts.
        /// </summary>
        private void AlignCart()
        {
            if (!CartAvailable(_cart, _cartGrab) || _cartHandle == null)
            {
                EndCartTask("cart unavailable during alignment");
                return;
            }
            var rigidbody = _cartGrab.rb;
            var facing = Flat(transform.position - rigidbody.position).normalized;
            var drift = Flat(rigidbody.position - _cartAlignmentStart);
            var commandedForward = CartForward(_cart, _cartHandle);
            // Signed angle from the handle direction to the direction toward the bus.
            float error = Vector3.SignedAngle(commandedForward, facing, Vector3.up);
            // Both the rotation budget and lateral drift guard stay active until commit.
            if (facing.sqrMagnitude < 0.5f || Time.time >= _cartStageStarted + 8f || drift.sqrMagnitude > 0.95f * 0.95f)
            {
                RetryCartApproach($"C.A.R.T. alignment blocked after {(Time.time - _cartStageStarted):F1}s " +
                                  $"(handle error {error:F0}°, drift {drift.magnitude:F2} m)");
                return;
            }
            var desired = Quaternion.LookRotation(facing);
            TurnWithoutClippingCart(Quaternion.RotateTowards(transform.rotation, desired, 155f * Time.fixedDeltaTime));
            bool stable = Mathf.Abs(error) < 7f && Mathf.Abs(rigidbody.angularVelocity.y) < 0.3f &&
                          Quaternion.Angle(transform.rotation, desired) < 5f;
            if (stable)
            {
                _cartStageStarted = Time.time;
                float turned = Vector3.Angle(_cartAlignmentHeading, commandedForward);
                _nextReverseBeep = Time.time;
                SetState(DriveState.ReverseToCart, $"cart handle aligned after {turned:F0}° turn");
                return;
            }

            // Measure progress in the C.A.R.T.'s own yaw, not the bus's body axis. This
            // separates "the bus is moving around" from "the handle is not turning".
            float cartYaw = _cart.transform.eulerAngles.y;
            if (Mathf.Abs(Mathf.DeltaAngle(_cartLastYaw, cartYaw)) >= 4f)
            {
                _cartLastYaw = cartYaw;
                _cartLastTurnProgress = Time.time;
            }
            else if (!_cartTriedOtherTurn && Mathf.Abs(error) > 15f && Time.time > _cartLastTurnProgress + 0.85f)
            {
                _cartRotationDirection = -_cartRotationDirection;
                _cartTriedOtherTurn = true;
            }

            // Near alignment the error is used directly; otherwise the turn keeps the chosen direction.
            float rawAngle = Mathf.Abs(error) < 16f ? error : Mathf.Repeat(error * _cartRotationDirection, 360f) * _cartRotationDirection;
            _cartGrab.EnemyInteractTimeSet();
            if (_cart.physMaterialSlippery != null) _cartGrab.OverrideMaterial(_cart.physMaterialSlippery, 0.1f);
            // Target yaw rate is 4.8 × the angle in radians, capped at 3.4 rad/s; 10 degrees gives
            // about 0.84 rad/s. It is approached at 24 rad/s².
            float targetYaw = Mathf.Clamp(rawAngle * Mathf.Deg2Rad * 4.8f, -CartTurnSpeed, CartTurnSpeed);
            var torque = rigidbody.angularVelocity;
            torque.y = Mathf.MoveTowards(torque.y, targetYaw, CartTurnAcceleration * Time.fixedDeltaTime);
            rigidbody.angularVelocity = torque;
            // Damp drift without coercing the cart's heading to the bus.
            var holdVelocity = -drift * 12f - Flat(rigidbody.linearVelocity) * 5f;
            rigidbody.AddForce(Vector3.ClampMagnitude(holdVelocity, 7f), ForceMode.Acceleration);
        }

        /// <summary>
        /// Backs onto the dock while beeping every 0.55 s. It first turns (160 degrees per second)
        /// until within 3 degrees of the line to the dock, then moves. The hitch is made when
        /// within 0.15 m. A path more than about 41 degrees off the handle (cos 0.75), a 6 s
        /// timeout, a block or a floor edge retries from another side.
        /// </summary>
        private void MoveReverse()
        {
            if (!CartAvailable(_cart, _cartGrab) || _cartHandle == null)
            {
                EndCartTask("cart unavailable during reverse");
                return;
            }
            if (Time.time >= _nextReverseBeep)
            {
                _nextReverseBeep = Time.time + 0.55f;
                _effects.PlayReverseBeep();
            }
            var handleForward = CartForward(_cart, _cartHandle);
            var toDock = Flat(DockPosition(_cartHandle, handleForward) - transform.position);
            float gap = toDock.magnitude;
            var direction = gap > 0.15f ? -toDock.normalized : handleForward;
            if (Vector3.Dot(direction, handleForward) < 0.75f)
            {
                RetryCartApproach("hitch angle blocked");
                return;
            }
            var desired = Quaternion.LookRotation(direction);
            if (Time.time >= _cartStageStarted + 6f)
            {
                RetryCartApproach($"reverse timed out at {gap:F2}m, yaw error={Quaternion.Angle(transform.rotation, desired):F1}");
                return;
            }
            var aligned = Quaternion.RotateTowards(transform.rotation, desired, Time.fixedDeltaTime * 160f);
            if (!TurnWithoutClippingCart(aligned)) return;
            if (Quaternion.Angle(aligned, desired) > 3f) return;
            if (gap <= 0.15f)
            {
                AttachCart();
                return;
            }
            // 1.15 m/s, and never past the dock.
            float requested = Mathf.Min(gap, ReverseSpeed * Time.fixedDeltaTime);
            var travel = -transform.forward;
            float allowed = ClearDistance(transform.position, travel, requested, out RaycastHit blocker, false);
            if (allowed < requested)
            {
                RetryCartApproach("reverse blocked by " + blocker.collider.name);
                return;
            }
            var next = transform.position + travel * requested;
            if (!TryFloor(next, 0.45f, out float floor))
            {
                RetryCartApproach("reverse reached a floor edge");
                return;
            }
            next.y = floor;
            // The rigidbody and transform are both set, because the agent no longer writes the
            // position.
            _rigidbody.position = next;
            transform.position = next;
        }

        /// <summary>
        /// Warps onto the navmesh, plans a room route or else a local stage, and checks that the
        /// ball is within 0.24 m of the handle. It then joins the cart with spring drives of 1000
        /// spring, 110 damper and 700 force, pulling the handle to the ball. Motion stays free, so
        /// the cart trails rather than locking, and the bus and cart still collide. Two replans are
        /// allowed per tow.
        /// </summary>
        private void AttachCart()
        {
            if (_hitch != null) return;
            // Return to the navmesh pose before trusting the navmesh route.
            if (!NavMesh.SamplePosition(transform.position, out NavMeshHit rearFloor, 0.5f, NavMesh.AllAreas) ||
                !_agent.Warp(rearFloor.position))
            {
                RetryCartApproach("invalid hitch position");
                return;
            }
            _agent.updatePosition = true;
            var destinationPath = FindTowPath(_cartGrab, _cartHandle, out _towRoom);
            bool localStage = destinationPath == null;
            if (localStage) destinationPath = FindLocalTowPath();
            if (destinationPath == null || !_agent.SetPath(destinationPath))
            {
                RetryCartApproach("no space to pull C.A.R.T.");
                return;
            }
            _towLocalStage = localStage;
            _towUsedLocalStage = localStage;
            _towLocalArrivalAt = 0f;
            _towLocalArrivalGap = 0f;
            _towTractionPaused = false;
            _towGapOverTime = 0f;
            RememberTowRoute(destinationPath);
            LogTowRoute("attach", destinationPath, _towRoom);
            // The ball sits behind the rear face at the handle's current height relative to the
            // bus.
            var ballPosition = new Vector3(0f, _cartHandle.position.y - transform.position.y,
                -(_bodyCollider.size.z * 0.5f + HitchReach));
            if (Vector3.Distance(transform.TransformPoint(ballPosition), _cartHandle.position) > 0.24f)
            {
                RetryCartApproach("hitch out of reach");
                return;
            }

            _cartColliders = _cart.GetComponentsInChildren<Collider>();
            _hitch = _cart.gameObject.AddComponent<ConfigurableJoint>();
            _hitch.enableCollision = true;
            _hitch.autoConfigureConnectedAnchor = false;
            _hitch.connectedBody = _rigidbody;
            _hitch.anchor = _cart.transform.InverseTransformPoint(_cartHandle.position);
            _hitch.connectedAnchor = ballPosition;
            _hitch.xMotion = _hitch.yMotion = _hitch.zMotion = ConfigurableJointMotion.Free;
            _hitch.angularXMotion = _hitch.angularYMotion = _hitch.angularZMotion = ConfigurableJointMotion.Free;
            var drive = new JointDrive
            {
                positionSpring = 1000f,
                positionDamper = 110f,
                maximumForce = 700f,
            };
            _hitch.xDrive = drive;
            _hitch.yDrive = drive;
            _hitch.zDrive = drive;
            _cartGrab.rb.WakeUp();

            _agent.speed = TowSpeed;
            _agent.stoppingDistance = 0.28f;
            _agent.isStopped = false;
            _cartProgressPosition = _cart.transform.position;
            _cartTowStart = _cartProgressPosition;
            _cartLastProgress = Time.time;
            _towReroutesLeft = 2;
            _effects.PlayCoupler();
            SetState(DriveState.TowCart, _towRoom != null ? "cart hitched, route away from player" : "cart hitched, local pull stage");
        }

        /// <summary>
        /// Half the wider of bus and cart plus 7 cm, and half the taller of the two.
        /// </summary>
        private void GetTowClearance(PhysGrabObject cart, out float halfWidth, out float halfHeight)
        {
            halfWidth = Mathf.Max(_bodyCollider.size.x, cart.boundingBox.x) * 0.5f + 0.07f;
            halfHeight = Mathf.Max(_bodyCollider.size.y, cart.boundingBox.y) * 0.5f;
        }

        /// <summary>
        /// True when some straight 1.8 m leg in one of the local angles stays on the navmesh and
        /// passes the cart clearance sweep.
        /// </summary>
        private bool HasTowExit(Vector3 dock, Vector3 outward, float halfWidth, float halfHeight)
        {
            var route = new[] { dock, dock };
            foreach (float angle in LocalTowAngles)
            {
                var direction = Quaternion.Euler(0f, angle, 0f) * outward;
                if (NavMesh.SamplePosition(dock + direction * 1.8f, out NavMeshHit target, 0.25f, NavMesh.AllAreas) &&
                    !NavMesh.Raycast(dock, target.position, out _, NavMesh.AllAreas))
                {
                    route[1] = target.position;
                    if (RouteFitsCart(route, halfWidth, halfHeight)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries longest distances first and, for each candidate, full clearance and then relaxed
        /// clearance. A long route that only fits relaxed therefore beats a shorter one that fits
        /// fully. The route's first leg must not point back against the handle direction.
        /// </summary>
        private NavMeshPath FindLocalTowPath()
        {
            _towRouteRelaxed = false;
            var origin = transform.position;
            var forward = CartForward(_cart, _cartHandle);
            var candidatePath = new NavMeshPath();
            float halfWidth, halfHeight;
            GetTowClearance(_cartGrab, out halfWidth, out halfHeight);
            foreach (float distance in LocalTowDistances)
                foreach (float angle in LocalTowAngles)
                {
                    var direction = Quaternion.Euler(0f, angle, 0f) * forward;
                    if (!NavMesh.SamplePosition(origin + direction * distance, out NavMeshHit hit, 0.35f, NavMesh.AllAreas) ||
                        !_agent.CalculatePath(hit.position, candidatePath) || candidatePath.status != NavMeshPathStatus.PathComplete) continue;
                    var corners = candidatePath.corners;
                    if (!StartsForward(corners, forward)) continue;
                    if (RouteFitsCart(corners, halfWidth, halfHeight)) { _towRouteRelaxed = false; return candidatePath; }
                    // A route that only fits with relaxed clearance is still used, but marked as relaxed.
                    if (RouteFitsCart(corners, halfWidth, halfHeight, RelaxedRouteClearance))
                    { _towRouteRelaxed = true; return candidatePath; }
                }
            return null;
        }

        /// <summary>
        /// With threshold 0 the first leg may deviate up to 90 degrees from the given direction.
        /// </summary>
        private static bool StartsForward(Vector3[] corners, Vector3 outward, float threshold = 0f)
        {
            return corners.Length >= 2 && Vector3.Dot(Flat(corners[1] - corners[0]).normalized, outward) >= threshold;
        }

        /// <summary>
        /// Points are sorted farthest from the player first. Those beyond 50 m come before the
        /// first nearer one and are shuffled among themselves; if none lies within 50 m, all are
        /// shuffled. A route must start in another room and module than the cart, lie within 1.3 m
        /// height, be at least 3 m off and 10 m long, and set off toward the handle side (or have a
        /// first leg of 1.2 m or less).
        /// </summary>
        private NavMeshPath FindTowPath(PhysGrabObject cart, Transform handle, out RoomVolume destination)
        {
            destination = null;
            _towRouteRelaxed = false;
            var local = LocalPlayer();
            if (local == null || PlayerDisabled(local)) return null;
            var playerPosition = local.transform.position;

            // Prefer points far from the player, shuffled so the same room is not always chosen.
            var nodes = SemiFunc.LevelPointsGetPlayerDistance(transform.position, 0f, 999f, false);
            nodes.Sort((left, right) => ((right.transform.position - playerPosition).sqrMagnitude)
                                      .CompareTo((left.transform.position - playerPosition).sqrMagnitude));
            int hiddenCount = nodes.FindIndex(point => (point.transform.position - playerPosition).sqrMagnitude <= HiddenPreferredDistance * HiddenPreferredDistance);
            if (hiddenCount < 0) hiddenCount = nodes.Count;
            for (int i = 0; i + 1 < hiddenCount; i++)
            {
                // Partial Fisher-Yates shuffle that leaves every node within 50 m in sorted order
                // after the shuffled ones.
                int selected = UnityEngine.Random.Range(i, hiddenCount);
                (nodes[i], nodes[selected]) = (nodes[selected], nodes[i]);
            }

            var cartRoom = FindCartRoom(cart.transform.position);
            var cartOutward = Flat(handle.position - cart.transform.position).normalized;
            // The distance back from the end of the route at which the cart will stand: hull half,
            // hitch gap, handle offset, and 0.65 m spare.
            float dockDistance = _bodyCollider.size.z * 0.5f + 0.23f + Flat(handle.position - cart.transform.position).magnitude + 0.65f;
            float clearWidth, clearHeight;
            GetTowClearance(cart, out clearWidth, out clearHeight);
            foreach (LevelPoint point in nodes)
            {
                if (point == null || point.Room == null || point.Room == cartRoom ||
                    point.Truck || point.Room.Truck || point.Room.Extraction) continue;
                // Rooms of the cart's own module do not count as another room.
                if (cartRoom != null && cartRoom.Module != null && point.Room.Module == cartRoom.Module) continue;
                if (Mathf.Abs(point.transform.position.y - transform.position.y) > 1.3f) continue;
                // A point right next to the bus is not a tow route.
                if ((point.transform.position - transform.position).sqrMagnitude < 9f) continue;
                if (!NavMesh.SamplePosition(point.transform.position, out NavMeshHit hit, 0.65f, NavMesh.AllAreas)) continue;
                var candidatePath = new NavMeshPath();
                if (!_agent.CalculatePath(hit.position, candidatePath) || candidatePath.status != NavMeshPathStatus.PathComplete) continue;
                // The route must be long enough, fit the cart, and leave the whole rig inside the target room.
                var corners = candidatePath.corners;
                if (corners.Length < 2 || PathLength(corners) < MinTowRouteLength ||
                    (!StartsForward(corners, cartOutward) && Flat(corners[1] - corners[0]).magnitude > 1.2f)) continue;
                bool relaxedRoute = false;
                if (!RouteFitsCart(corners, clearWidth, clearHeight))
                {
                    relaxedRoute = RouteFitsCart(corners, clearWidth, clearHeight, RelaxedRouteClearance);
                    if (!relaxedRoute) continue;
                }
                var pullStage = PointBeforeEnd(corners, dockDistance);
                // The point that far back from the end must also be inside the target room, so the
                // whole rig parks in it.
                if (!RoomContains(point.Room, pullStage)) continue;
                destination = point.Room;
                _towRouteRelaxed = relaxedRoute;
                return candidatePath;
            }
            return null;
        }

        /// <summary>
        /// Walks back along the path by the given distance. Example: corners (0,0), (4,0), (4,3)
        /// with distance 2 give (4,1). A path shorter than the distance returns its start.
        /// </summary>
        private static Vector3 PointBeforeEnd(Vector3[] corners, float distance)
        {
            for (int i = corners.Length - 1; i > 0; i--)
            {
                float segment = Vector3.Distance(corners[i], corners[i - 1]);
                if (distance < segment) return Vector3.Lerp(corners[i], corners[i - 1], distance / segment);
                distance -= segment;
            }
            return corners[0];
        }

        /// <summary>
        /// Takes the nearest path point whose room volume contains the point just above the floor
        /// there (0.4 down, then 0.45 up in RoomContains, net 5 cm up).
        /// </summary>
        private RoomVolume FindCartRoom(Vector3 position)
        {
            RoomVolume best = null;
            float bestSq = float.PositiveInfinity;
            foreach (LevelPoint point in LevelGenerator.Instance.LevelPathPoints)
            {
                if (point == null || point.Room == null) continue;
                float dSq = (point.transform.position - position).sqrMagnitude;
                if (dSq >= bestSq || !RoomContains(point.Room, position - Vector3.up * 0.4f)) continue;
                bestSq = dSq;
                best = point.Room;
            }
            return best;
        }

        /// <summary>
        /// A small trigger-inclusive sphere 0.45 m above the floor point must touch a collider
        /// under the room.
        /// </summary>
        private bool RoomContains(RoomVolume room, Vector3 floorPoint)
        {
            int count = Physics.OverlapSphereNonAlloc(floorPoint + Vector3.up * 0.45f, 0.15f,
                _overlaps, RoomMask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
                if (_overlaps[i].transform.IsChildOf(room.transform)) return true;
            return false;
        }

        /// <summary>
        /// Sweeps a thin (0.12 m deep) box, scaled by clearance, along each leg at half the rig
        /// height. Example: half width 0.6 at 0.85 becomes 0.51. Floors, surfaces not facing
        /// against the leg, and doors do not count as blocking.
        /// </summary>
        private bool RouteFitsCart(Vector3[] corners, float halfWidth, float halfHeight, float clearance = 1f)
        {
            // A small skin above the floor avoids false touches while rejecting openings narrower than the C.A.R.T.
            var size = new Vector3(halfWidth * clearance, (halfHeight - 0.14f) * clearance, 0.12f);
            for (int i = 1; i < corners.Length; i++)
            {
                var piece = Flat(corners[i] - corners[i - 1]);
                if (piece.sqrMagnitude < 0.01f) continue;
                var center = corners[i - 1] + Vector3.up * halfHeight;
                int count = Physics.BoxCastNonAlloc(center, size, piece.normalized, _worldHits,
                    Quaternion.LookRotation(piece), piece.magnitude, TowRouteMask, QueryTriggerInteraction.Ignore);
                for (int h = 0; h < count; h++)
                {
                    var normal = _worldHits[h].normal;
                    if (Mathf.Abs(normal.y) > 0.55f || Vector3.Dot(normal, piece.normalized) > -0.12f) continue;
                    if (RoomDoor(_worldHits[h].collider) != null) continue;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Ends the tow when the ball-to-handle gap stays above 1.2 m for 0.15 s. On a room route
        /// it parks once the cart is inside the room and slower than 0.35 m/s. On a local stage it
        /// waits for the cart to settle, then asks for a longer route. While moving, traction
        /// pauses and resumes with the gap. If the cart does not move 0.22 m within 4 s, a reroute
        /// is tried.
        /// </summary>
        private void UpdateTow()
        {
            if (_hitch == null || !_agent.isOnNavMesh) { EndCartTask("hitch blocked"); return; }
            float gap = Vector3.Distance(transform.TransformPoint(_hitch.connectedAnchor), _cartHandle.position);
            if (gap > TowGapLimit)
            {
                // A brief gap is tolerated; only a sustained one ends the job.
                _towGapOverTime += Time.deltaTime;
                if (_towGapOverTime >= TowGapGrace)
                {
                    EndCartTask($"hitch blocked at {gap:F2} m for {_towGapOverTime:F2}s");
                    return;
                }
            }
            else
            {
                _towGapOverTime = 0f;
            }
            if (!_agent.pathPending && _agent.remainingDistance <= 0.55f)
            {
                _agent.isStopped = true;
                // Arrived on a room route but not yet parked: the bus stays stopped and the
                // progress check below can still reroute.
                if (_towRoom != null)
                {
                    if (RoomContains(_towRoom, _cart.transform.position - Vector3.up * 0.4f) &&
                        _cartGrab.rb.linearVelocity.sqrMagnitude < ParkSpeed * ParkSpeed)
                    {
                        float towed = Flat(_cart.transform.position - _cartTowStart).magnitude;
                        _log?.LogInfo($"[TalbeNo] TOW parked route=" + _towRouteLength.ToString("F1") +
                            "m turns=" + _towRouteTurns + " towed=" + towed.ToString("F2") + "m");
                        LeaveCart($"cart parked in {_towRoom.Module?.name}, towed {towed:F2} m");
                        return;
                    }
                }
                else
                {
                    float towed = Flat(_cart.transform.position - _cartTowStart).magnitude;
                    // Only a local stage may continue to a longer route.
                    if (!_towLocalStage)
                    {
                        _log?.LogInfo($"[TalbeNo] TOW local pull ended towed=" + towed.ToString("F1") + "m; releasing");
                        LeaveCart("local pull ended");
                        return;
                    }
                    if (_towLocalArrivalAt <= 0f)
                    {
                        _towLocalArrivalAt = Time.time;
                        _towLocalArrivalGap = gap;
                        _log?.LogInfo("[TalbeNo] TOW local arrival settling speed=" +
                            _cartGrab.rb.linearVelocity.magnitude.ToString("F2") + "m/s gap=" + gap.ToString("F2") + "m");
                    }
                    float settling = Time.time - _towLocalArrivalAt;
                    bool slowEnough = _cartGrab.rb.linearVelocity.sqrMagnitude <= ParkSpeed * ParkSpeed;
                    bool gapStable = Mathf.Abs(gap - _towLocalArrivalGap) <= 0.04f;
                    // Waits at least 0.5 s, and up to 2 s for the cart to slow and the gap to hold
                    // within 4 cm.
                    if (settling < LocalArrivalSettleMin ||
                        !slowEnough && settling < LocalArrivalSettleTimeout ||
                        !gapStable && settling < LocalArrivalSettleTimeout)
                        return;   // Settle before the one permitted long route.
                    _towLocalArrivalAt = 0f;
                    _towLocalArrivalGap = 0f;
                    if (TryRerouteTow())
                    {
                        _agent.isStopped = false;   // Only the planned long drag may move on.
                        return;
                    }
                    _log?.LogInfo($"[TalbeNo] TOW local stage exhausted towed=" + towed.ToString("F1") +
                        "m route=" + _towRouteLength.ToString("F1") + "m; releasing instead of parking");
                    LeaveCart("local tow exhausted; no long room route");
                    return;
                }
            }
            else
            {
                // Pause traction while the load lags too far behind; resume once it has closed in.
                bool trail = _towTractionPaused;
                if (!trail && gap >= TowPauseGap) { trail = true; _log?.LogInfo($"[TalbeNo] TOW traction pause gap=" + gap.ToString("F2") + "m"); }
                else if (trail && gap <= TowResumeGap) { trail = false; _log?.LogInfo($"[TalbeNo] TOW traction resume gap=" + gap.ToString("F2") + "m"); }
                _towTractionPaused = trail;
                // Throttle back as the gap opens.
                _agent.speed = Mathf.Lerp(TowSpeed, TowCatchUpSpeed, Mathf.InverseLerp(0.25f, TowPauseGap, gap));
                _agent.isStopped = trail;
            }
            if (!TrackCartProgress(_cart.transform.position, 0.22f, CartStuckTime))
            {
                if (!TryRerouteTow()) EndCartTask("cart stuck");
            }
        }

        /// <summary>
        /// Tries another room route, or one local stage, while keeping the cart hitched.
        /// </summary>
        private bool TryRerouteTow()
        {
            // Uses one of the two replans. A room route is preferred; without one, a single local
            // stage is allowed per tow. Progress tracking restarts on success.
            if (_towReroutesLeft <= 0) return false;
            _towReroutesLeft--;
            var path = FindTowPath(_cartGrab, _cartHandle, out RoomVolume room);
            bool localStage = path == null;
            if (localStage)
            {
                // Without a room route, allow one local stage per tow.
                if (_towUsedLocalStage) { _log?.LogInfo("[TalbeNo] TOW replan stopped: no room route, local stage already used"); return false; }
                path = FindLocalTowPath();
                if (path == null) { _log?.LogInfo("[TalbeNo] TOW replan stopped: no room or local path"); return false; }
                _towUsedLocalStage = true;
                room = null;
            }
            if (!_agent.SetPath(path)) { _log?.LogInfo("[TalbeNo] TOW replan stopped: NavMeshAgent rejected path"); return false; }
            _towRoom = room;
            _towLocalStage = localStage;
            _towLocalArrivalAt = 0f;
            _towLocalArrivalGap = 0f;
            _towTractionPaused = false;
            _towGapOverTime = 0f;
            RememberTowRoute(path);
            LogTowRoute("replan", path, room);
            _agent.isStopped = false;
            _cartProgressPosition = _cart.transform.position;
            _cartLastProgress = Time.time;
            return true;
        }

        private bool TryDetachCart()
        {
            // Counts only while the cart is held. The strongest single grabber must reach 18, the
            // pull must be at least 18, and it must point mostly outward from the bus (25% of its
            // strength along the hitch) or upward (35%). This must hold for 0.35 s in a row.
            if (_hitch == null || _cartGrab == null || !IsGrabbed(_cartGrab)) { _cartDetachPullTime = 0f; return false; }
            float pullerStrength = 0f;
            foreach (var grabber in _cartGrab.playerGrabbing) pullerStrength = Mathf.Max(pullerStrength, GrabCapacity(grabber));
            var hitchDirection = Flat(_cartHandle.position - transform.position).normalized;
            var pull = CartPull(_cartGrab);
            float strength = pull.magnitude;
            bool outwardPull = Vector3.Dot(pull, hitchDirection) >= strength * 0.25f || pull.y >= strength * 0.35f;
            _cartDetachPullTime = pullerStrength >= CartDetachForce && strength >= CartDetachForce && outwardPull ?
                _cartDetachPullTime + Time.fixedDeltaTime : 0f;
            if (_cartDetachPullTime < CartDetachTime) return false;
            LeaveCart("player pulled C.A.R.T. off the hitch");
            return true;
        }

        /// <summary>
        /// Releases with a 45 s retry, then drives to a path point 3 to 16 m from the cart within a
        /// 19 m path. Points in another room get 20 extra score, and the highest score wins. The
        /// cart position and room are captured first, because ReleaseCart clears _cart. It falls
        /// back to a local departure and then to a random patrol target.
        /// </summary>
        private void LeaveCart(string reason)
        {
            var departedCart = _cart.transform.position;
            var departedRoom = FindCartRoom(departedCart);
            ReleaseCart(CartRecoveryDelay, true);
            if (!_agent.isOnNavMesh) { ResumePatrol(reason); return; }
            var path = new NavMeshPath();
            NavMeshPath best = null;
            float bestScore = 0f;
            foreach (LevelPoint point in LevelGenerator.Instance.LevelPathPoints)
            {
                if (point == null || point.Room == null || point.Room.Truck || point.Room.Extraction) continue;
                bool sameRoom = departedRoom != null && (point.Room == departedRoom ||
                    (departedRoom.Module != null && point.Room.Module == departedRoom.Module));
                if (!NavMesh.SamplePosition(point.transform.position, out NavMeshHit hit,
                        0.6f, NavMesh.AllAreas)) continue;
                float distance = Flat(hit.position - departedCart).magnitude;
                if (distance < 3f || distance > 16f ||
                    !_agent.CalculatePath(hit.position, path) ||
                    path.status != NavMeshPathStatus.PathComplete || PathLength(path.corners) > 19f) continue;
                // Prefer leaving the room, but remain bounded when that room is a dead end.
                float score = distance + (sameRoom ? 0f : 20f);
                if (score > bestScore) { best = path; bestScore = score; path = new NavMeshPath(); }
            }
            _cartDepartureUntil = Time.time + CartDepartureTime;
            // Cart scanning is delayed until the departure window ends.
            _nextCartScan = Mathf.Max(_nextCartScan, _cartDepartureUntil);
            _agent.speed = PatrolSpeed;
            _agent.isStopped = false;
            SetState(DriveState.LeaveCart, reason);
            if (best == null) best = FindLocalDeparture(departedCart);
            if (best == null || !_agent.SetPath(best)) PickTarget();
        }

        /// <summary>
        /// Returns the first navmesh point, longest distances first, that ends at least 2.2 m
        /// farther from the cart than the bus is now and whose route sets off away from it.
        /// </summary>
        private NavMeshPath FindLocalDeparture(Vector3 cartPosition)
        {
            var busPosition = transform.position;
            var away = Flat(busPosition - cartPosition).normalized;
            if (away.sqrMagnitude < 0.1f) away = transform.forward;
            float startDistance = Flat(busPosition - cartPosition).magnitude;
            var path = new NavMeshPath();
            foreach (float distance in LocalTowDistances)
                foreach (float angle in LocalTowAngles)
                {
                    var direction = Quaternion.Euler(0f, angle, 0f) * away;
                    // The end must be at least 2.2 m farther from the cart than the bus is now, and
                    // the route must start away from it.
                    if (!NavMesh.SamplePosition(busPosition + direction * distance, out NavMeshHit hit, 0.45f, NavMesh.AllAreas) ||
                        Flat(hit.position - cartPosition).magnitude < startDistance + 2.2f ||
                        !_agent.CalculatePath(hit.position, path) || path.status != NavMeshPathStatus.PathComplete ||
                        !StartsForward(path.corners, away)) continue;
                    return path;
                }
            return null;
        }

        /// <summary>
        /// Departure ends on timeout, arrival, a lost path, or leaving the navmesh.
        /// </summary>
        private void UpdateCartDeparture()
        {
            if (!_agent.isOnNavMesh || Time.time >= _cartDepartureUntil || (!_agent.pathPending &&
                (!_agent.hasPath || _agent.remainingDistance <= 0.55f))) ResumePatrol("left the cart behind");
        }

        /// <summary>
        /// Turns the towed cart toward a point 0.9 m ahead of the ball, leaning 70% toward the
        /// agent's path when that path roughly agrees with the cart (dot above 0.55). Yaw rate is
        /// 2.7 × the angle in radians, capped at 0.75 rad/s and changed by 5 rad/s² at most.
        /// Example: 20 degrees gives 0.94, capped to 0.75.
        /// </summary>
        private void SteerTrailer()
        {
            if (_hitch == null || _cartHandle == null || !CartAvailable(_cart, _cartGrab, true)) return;
            var rigidbody = _cartGrab.rb;
            var ball = transform.TransformPoint(_hitch.connectedAnchor);
            var tail = Flat(ball + transform.forward * 0.9f - rigidbody.position).normalized;
            // Bias steering a little toward the planned path without letting the bus heading
            // override the hitch. At a corner the cart is pulled by its tether, not forced yaw.
            var cartForward = CartForward(_cart, _cartHandle);
            var pathDirection = Flat(_agent.desiredVelocity);
            if (pathDirection.sqrMagnitude < 0.01f) pathDirection = Flat(_agent.velocity);
            if (pathDirection.sqrMagnitude < 0.01f) pathDirection = Flat(transform.forward);
            pathDirection.Normalize();
            if (Vector3.Dot(pathDirection, cartForward) > 0.55f) tail = Vector3.Lerp(tail, pathDirection, 0.7f);
            float angle = Vector3.SignedAngle(cartForward, tail, Vector3.up);
            float targetYaw = Mathf.Clamp(angle * Mathf.Deg2Rad * 2.7f, -0.75f, 0.75f);
            var torque = rigidbody.angularVelocity;
            torque.y = Mathf.MoveTowards(torque.y, targetYaw, 5f * Time.fixedDeltaTime);
            rigidbody.angularVelocity = torque;
        }

        /// <summary>
        /// Moving at least minimum re-anchors and counts as progress. Otherwise it reports progress
        /// until timeout seconds have passed since the last anchor.
        /// </summary>
        private bool TrackCartProgress(Vector3 position, float minimum, float timeout)
        {
            if ((position - _cartProgressPosition).sqrMagnitude >= minimum * minimum)
            {
                _cartProgressPosition = position;
                _cartLastProgress = Time.time;
                return true;
            }
            return Time.time < _cartLastProgress + timeout;
        }

        /// <summary>
        /// The failed stage is remembered. The task ends on the third failure, or if the bus cannot
        /// be put back on the navmesh and replanned; otherwise the approach restarts toward a
        /// different stage.
        /// </summary>
        private void RetryCartApproach(string reason)
        {
            _failedCartStages.Add(_cartStage);
            if (_failedCartStages.Count >= 3 ||
                !NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 0.5f, NavMesh.AllAreas) ||
                !_agent.Warp(hit.position) ||
                !TryCartApproach(_cart, _cartGrab, _cartHandle, out CartApproach plan) || !SetCartApproach(plan))
            {
                EndCartTask(reason);
                return;
            }
            _agent.updatePosition = true;
            _agent.isStopped = false;
            _cartStageStarted = Time.time;
            SetState(DriveState.ApproachCart, reason + "; trying another side");
        }

        private void EndCartTask(string reason)
        {
            ReleaseCart(0f, true);
            ResumePatrol(reason);
        }

        /// <summary>
        /// Host-only cleanup when a player leaves: drops their grabbers so the existing
        /// release logic can return the bus to patrol.
        /// </summary>
        internal void NetworkHostPlayerLeft(int actorNumber)
        {
            // Runs only on the network host that is also master client.
            if (!_networkHost || !SemiFunc.IsMultiplayer() || !SemiFunc.IsMasterClient()) return;
            if (_hitch != null) ReleaseCart(0f, true);
            int removed = 0;
            if (_grab != null)
                removed = _grab.playerGrabbing.RemoveAll(p => p == null || p.playerAvatar == null ||
                    p.photonView == null || p.photonView.OwnerActorNr == actorNumber);
            if (_state == DriveState.Carried)
            {
                _landingStarted = Time.time;
                _knockoverPush = Vector3.zero;
                SetState(DriveState.Landing, "grabber left the room");
            }
            _log.LogInfo("[TalbeNo] MP host player left actor=" + actorNumber +
                " hitchReleased=" + (_hitch == null) + " grabbersRemoved=" + removed);
        }

        /// <summary>
        /// Sets the cart's retry time: the given delay, but at least 10 s when hitched or 3 s
        /// otherwise. Example: a finished tow passes 45, which wins. All tow state is reset.
        /// </summary>
        private void ReleaseCart(float retryDelay = 0f, bool allCollisions = false)
        {
            if (_agent != null) _agent.stoppingDistance = 0.4f;
            if (_cart != null) _cartRetryAfter[_cart.GetInstanceID()] = Time.time + Mathf.Max(retryDelay,
                _hitch != null ? CartRetryDelay : 3f);
            _cartDetachPullTime = 0f;
            if (_hitch != null)
            {
                // Destroy takes effect later in the frame, so the drives are zeroed first to stop
                // the spring pulling in the meantime.
                _hitch.xDrive = default;
                _hitch.yDrive = default;
                _hitch.zDrive = default;
                UnityEngine.Object.Destroy(_hitch);
            }
            _hitch = null;
            // With _hitch already null, a partial restore frees every cart collider pair and keeps
            // only hull pairs near doors.
            RestoreDoorCollisions(allCollisions);
            _cartColliders = null;
            _cart = null;
            _cartGrab = null;
            _cartHandle = null;
            _towRoom = null;
            _towLocalStage = false;
            _towUsedLocalStage = false;
            _towLocalArrivalAt = 0f;
            _towLocalArrivalGap = 0f;
            _towTractionPaused = false;
            _towGapOverTime = 0f;
            _towRouteRelaxed = false;
            _towRouteLength = 0f;
            _towRouteTurns = 0;
            _failedCartStages.Clear();
        }
    }
}
