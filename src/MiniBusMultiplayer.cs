/*
 * Coordinates one networked bus room object across Photon clients during multiplayer levels. Two
 * handshakes run side by side, each based on a token the master writes into a room property that
 * clients echo into their own player properties. The early session gates an ordinary spawn, which
 * goes through TryArmEarlySelection and then TrySpawnOrdinaryBus. The host session gates the
 * forced test spawn made by UpdateHost and Spawn, and it also keeps an ordinary bus alive. Tick
 * runs the readiness and host logic at most every PollInterval but checks the spawned bus on every
 * call. A per-LevelGenerator death guard stops a second spawn in the same level.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using System.Collections;

namespace TalbeNo
{
    internal sealed class MiniBusMultiplayer
    {
        /// <summary>
        /// TickCore runs at most once per 0.25 s of unscaled time. CheckSpawnedBus is not bound by
        /// this interval.
        /// </summary>
        private const float PollInterval = 0.25f;
        /// <summary>
        /// Minimum gap between forced Spawn attempts, so a spawn that keeps failing (for example
        /// with no navmesh near any point) is retried every 2 s rather than on every poll.
        /// </summary>
        private const float SpawnRetryInterval = 2.0f;
        /// <summary>
        /// Shared by LogThrottled and ReportReadiness: the same message is held back for 10 s,
        /// while a message with a different key or content logs at once.
        /// </summary>
        private const float WaitLogInterval = 10.0f;
        /// <summary>
        /// Every 5 s the host rewrites the room session if it has drifted, and the local ready
        /// property is rewritten with force even when it has not changed.
        /// </summary>
        private const float ReassertInterval = 5.0f;
        /// <summary>
        /// Time allowed after an ordinary bus's level reports Generated for every player to show
        /// host-session readiness before the bus is despawned.
        /// </summary>
        private const float OrdinaryReadyGraceSeconds = 8.0f;

        /// <summary>
        /// Resolved once by reflection, covering both public and non-public instance properties. If
        /// the lookup finds nothing, IsLocalSetupReady returns false for every generator, so early
        /// readiness can never become true.
        /// </summary>
        private static readonly PropertyInfo LocalSetupReadyProperty =
            typeof(LevelGenerator).GetProperty("LocalSetupReady",
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic);

        /// <summary>
        /// Set by each constructor to the newest instance. Shutdown clears it only while it still
        /// points at that instance.
        /// </summary>
        internal static MiniBusMultiplayer Current { get; private set; }

        private readonly BepInEx.Logging.ManualLogSource _log;
        private readonly bool _forceTestSpawn;
        /// <summary>
        /// Death guard state. SuppressForLevel arms it for one generator, and IsSuppressedFor
        /// disarms it as soon as a different generator is queried.
        /// </summary>
        private LevelGenerator _suppressedGenerator;
        private bool _suppressedActive;

        /// <summary>
        /// Master side: the last early token written to the room, and the generator it was created
        /// for. EnsureEarlySession reuses the token only while both still match.
        /// </summary>
        private string _earlySession;
        private LevelGenerator _earlyGenerator;
        /// <summary>
        /// The early token this client last published. For the master it is the armed token, which
        /// is never written to its own player property.
        /// </summary>
        private string _localEarlySession;
        /// <summary>
        /// Static counter, so tokens from successive instances and calls still differ when they are
        /// created within the same tick count.
        /// </summary>
        private static int _earlyNonce;

        private GameObject _bus;
        private MiniBusNetworkMember _busMember;

        /// <summary>
        /// The token the master wrote under the room SessionKey. It is null whenever no host
        /// session is active.
        /// </summary>
        private string _hostSession;
        /// <summary>
        /// The last value successfully written to this player's ReadyKey, where "" means not ready.
        /// Null means unknown, which makes the next SetLocalReady("") call actually write.
        /// </summary>
        private string _localReadySession;
        /// <summary>
        /// The host session a forced bus was spawned under. An ordinary bus adopts the host session
        /// here once one exists.
        /// </summary>
        private string _spawnSession;
        private float _nextPoll;
        private float _nextSpawnAttempt;
        private string _lastReadyLog;
        private float _nextReadyLog;
        private float _nextReadyReassert;
        private float _nextSessionReassert;
        private string _lastThrottleKey;
        private float _nextThrottleLog;
        private bool _wasInRoom;
        private bool _wasMaster;
        /// <summary>
        /// Ordinary-bus tracking: the generator it belongs to, whether all players have been seen
        /// ready for it, and the deadline for that. A deadline of 0 means not started yet.
        /// </summary>
        private bool _ordinaryBus;
        private bool _ordinaryReadySeen;
        private LevelGenerator _ordinaryGenerator;
        private float _ordinaryReadyDeadline;
        /// <summary>
        /// Makes the force-idle message log once per idle stretch. It is reset when the flag
        /// condition passes or a new room or scene starts.
        /// </summary>
        private bool _forceIdleLogged;

        private static bool IsLocalSetupReady(LevelGenerator generator)
        {
            // A missing generator or property, an exception from the getter, or a non-bool value
            // all count as not ready.
            if (generator == null || LocalSetupReadyProperty == null)
                return false;
            try
            {
                object value = LocalSetupReadyProperty.GetValue(generator);
                return value is bool ready && ready;
            }
            catch
            {
                return false;
            }
        }

        internal MiniBusMultiplayer(BepInEx.Logging.ManualLogSource log, bool forceTestSpawn)
        {
            _log = log;
            _forceTestSpawn = forceTestSpawn;
            Current = this;
        }

        internal void SuppressForLevel(LevelGenerator generator)
        {
            // Only arms in multiplayer. Arming again for the same generator is a no-op, so the log
            // line appears once per level.
            if (!SemiFunc.IsMultiplayer())
                return;
            if (_suppressedActive && ReferenceEquals(_suppressedGenerator, generator))
                return;
            _suppressedActive = true;
            _suppressedGenerator = generator;
            _log.LogInfo("[TalbeNo] MP death guard armed level=" +
                (generator != null && generator.Level != null ? generator.Level.name : "?") +
                " generator=" + (generator != null ? generator.GetInstanceID().ToString() : "null"));
        }

        private bool IsSuppressedFor(LevelGenerator generator)
        {
            // Returns true only while the guard is armed and the queried generator is the stored
            // one. A null query while armed also counts as suppressed.
            if (!_suppressedActive)
                return false;
            if (generator == null)
                return true;
            // These two checks tell a real null reference apart from a destroyed Unity object. A
            // destroyed object compares equal to null through Unity's operator but is not a C#
            // null.
            bool storedNull = ReferenceEquals(_suppressedGenerator, null);
            bool storedDestroyed = !storedNull && _suppressedGenerator == null;
            // A null, destroyed or different stored generator disarms the guard and allows a
            // spawn. That is how a new level clears the guard without an explicit reset.
            if (storedNull || storedDestroyed ||
                !ReferenceEquals(_suppressedGenerator, generator))
            {
                _suppressedActive = false;
                _suppressedGenerator = null;
                // The generator is non-null here because of the early return above.
                _log.LogInfo("[TalbeNo] MP death guard reset for new LevelGenerator=" + generator.GetInstanceID() +
                    " level=" + (generator.Level != null ? generator.Level.name : "?") +
                    " storedActualNull=" + storedNull + " storedDestroyed=" + storedDestroyed);
                return false;
            }
            return true;
        }

        internal void Tick()
        {
            // The bus object was destroyed by something else, for example a network destroy. Only
            // the references are dropped, because there is nothing left to destroy.
            if (!ReferenceEquals(_bus, null) && !_bus)
                ClearBusRefs();

            // Runs on every Tick call, before the poll gate, so the bus reacts to room, master and
            // readiness changes without waiting for the next poll.
            if (_bus != null)
                CheckSpawnedBus();

            if (Time.unscaledTime < _nextPoll)
                return;
            // The next poll time is advanced before TickCore runs, so a throwing TickCore is
            // retried no sooner than one interval later.
            _nextPoll = Time.unscaledTime + PollInterval;

            try
            {
                // Exceptions are logged and swallowed so a single failure does not stop later
                // polls.
                TickCore();
            }
            catch (Exception e)
            {
                _log.LogError("[TalbeNo] MP tick failed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Order matters: leaving the room and master changes are handled first, then the mode
        /// check, then early readiness, local readiness and finally the host step. On the master,
        /// UpdateLocalReadiness sees the host session left by the previous poll.
        /// </summary>
        private void TickCore()
        {
            // Outside a room every session and timer is reset and the bus references are dropped
            // without destroying anything. _wasInRoom makes the leave message log once.
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                if (_wasInRoom)
                {
                    _wasInRoom = false;
                    _log.LogInfo("[TalbeNo] MP left room; local references released");
                }
                _hostSession = null;
                _localReadySession = null;
                _spawnSession = null;
                _lastReadyLog = null;
                _nextReadyReassert = 0f;
                _nextSessionReassert = 0f;
                ClearBusRefs();
                return;
            }

            bool master = PhotonNetwork.IsMasterClient;
            // First poll in a room: tokens are cleared so values from a previous room are never
            // compared against this one.
            if (!_wasInRoom)
            {
                _wasInRoom = true;
                _wasMaster = master;
                _hostSession = null;
                _localReadySession = null;
                _spawnSession = null;
                _lastReadyLog = null;
                _nextReadyReassert = 0f;
                _nextSessionReassert = 0f;
                _forceIdleLogged = false;
                _log.LogInfo("[TalbeNo] MP joined room room=" +
                    PhotonNetwork.CurrentRoom.Name +
                    " master=" + master +
                    " protocol=" + MiniBusMpProtocol.Version);
            }
            else if (master != _wasMaster)
            {
                _wasMaster = master;
                _hostSession = null;
                _localReadySession = null;
                _nextReadyReassert = 0f;
                _nextSessionReassert = 0f;
                ClearBusRefs();
                MiniBusNetworkMember localMember = MiniBusNetworkMember.Current;
                if (master && localMember != null)
                {
                    if (localMember.GetComponent<PhotonView>() != null)
                        PhotonNetwork.Destroy(localMember.gameObject);
                    else
                        UnityEngine.Object.Destroy(localMember.gameObject);
                    MiniBusNetworkMember.ClearCurrent(localMember);
                }
                _log.LogWarning("[TalbeNo] MP master changed; local session reset");
            }

            // Not in multiplayer, or no GameManager: the host clears its room session and this
            // player publishes "not ready".
            if (GameManager.instance == null || !SemiFunc.IsMultiplayer())
            {
                if (_hostSession != null)
                    ClearHostSession("game mode is not multiplayer");
                SetLocalReady("", "game mode is not multiplayer");
                return;
            }

            // Registration is checked once per poll and passed down, so the early, local and host
            // steps all act on the same result.
            bool registered = MiniBusNetworkRuntime.EnsureRegistered();
            UpdateEarlyReadiness(registered);
            UpdateLocalReadiness(registered);
            if (master)
                UpdateHost(registered);
            else if (_bus != null)
                DespawnBus("non-master local reference", true);
        }

        private void UpdateEarlyReadiness(bool registered)
        {
            // Outside a room the published early token is forgotten locally without writing
            // anything.
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                _localEarlySession = null;
                return;
            }
            // The master never echoes into its own player property. It only records whether a
            // token is armed, because AllPlayersEarlyReady checks the master's readiness directly.
            if (PhotonNetwork.IsMasterClient)
            {
                LevelGenerator generator = LevelGenerator.Instance;
                _localEarlySession = EnsureEarlySession(generator) ? _earlySession : null;
                return;
            }
            // Client: echo the room's early token only if it parses and the local level and scene
            // match it. Any other case publishes "".
            string session = ReadRoomEarlySession();
            if (string.IsNullOrEmpty(session) ||
                !MiniBusMpProtocol.TryParseEarlySession(session, out int protocol, out string levelName, out string sceneName) ||
                !EarlyLocalReady(levelName, sceneName, registered))
            {
                SetEarlyReady("");
                return;
            }
            SetEarlyReady(session);
        }

        internal bool EnsureEarlySession(LevelGenerator generator)
        {
            // Returns true when a token matching this generator's level and the active scene is in
            // the room, creating one if needed. It requires multiplayer, master, a closed room and
            // a generator with a level.
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return false;
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || room.IsOpen || generator == null || generator.Level == null)
                return false;
            string levelName;
            string sceneName;
            int oldProtocol;
            // Reuse the current token while the generator is the same object and the parsed level
            // and scene names still match. This avoids issuing a new token every poll, which would
            // keep invalidating client echoes.
            if (_earlySession != null && ReferenceEquals(_earlyGenerator, generator) &&
                MiniBusMpProtocol.TryParseEarlySession(_earlySession, out oldProtocol, out levelName, out sceneName) &&
                levelName == generator.Level.name &&
                sceneName == UnityEngine.SceneManagement.SceneManager.GetActiveScene().name)
                return true;
            bool registered = MiniBusNetworkRuntime.EnsureRegistered();
            if (!EarlyLocalReady(generator.Level.name,
                    UnityEngine.SceneManagement.SceneManager.GetActiveScene().name, registered))
                return false;

            // The nonce is (counter × 397) XOR the tick count, because multiplication binds
            // tighter than ^. It is only there to make each new token differ.
            string session = MiniBusMpProtocol.CreateEarlySession(
                generator.Level.name,
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                (++_earlyNonce) * 397 ^ Environment.TickCount);
            // If the room write fails, the fields stay unchanged, so the next call tries to create
            // a token again.
            if (!SetRoomEarlySession(session))
                return false;
            _earlySession = session;
            _earlyGenerator = generator;
            _localEarlySession = session;
            _log.LogInfo("[TalbeNo] MP early session armed level=" + generator.Level.name +
                " scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name +
                " token=" + MiniBusMpProtocol.Short(session));
            return true;
        }

        internal bool TryArmEarlySelection(out string session)
        {
            // Master-side gate for an ordinary spawn. On success it returns the token that must be
            // passed to TrySpawnOrdinaryBus as earlySession.
            session = null;
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return false;
            var room = PhotonNetwork.CurrentRoom;
            LevelGenerator generator = LevelGenerator.Instance;
            if (room == null || room.IsOpen || generator == null || generator.Level == null)
                return false;
            if (!MiniBusNetworkRuntime.EnsureRegistered() || MiniBusNetworkRuntime.Template == null)
                return false;
            if (!EnsureEarlySession(generator))
                return false;
            if (!AllPlayersEarlyReady(_earlySession))
                return false;
            session = _earlySession;
            return true;
        }

        internal bool EarlySessionStillReady(string session)
        {
            // Rejects a token that has since been replaced by a newer _earlySession, then checks
            // the room is still closed, this client is still master, the template exists and every
            // player still echoes the token.
            if (string.IsNullOrEmpty(session) || session != _earlySession)
                return false;
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || room.IsOpen || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return false;
            if (!MiniBusNetworkRuntime.EnsureRegistered() || MiniBusNetworkRuntime.Template == null)
                return false;
            return AllPlayersEarlyReady(session);
        }

        private bool AllPlayersEarlyReady(string session)
        {
            // The token must be the current one and must parse. The local player is then judged by
            // EarlyLocalReady rather than by a player property.
            if (string.IsNullOrEmpty(session) || session != _earlySession)
                return false;
            string levelName;
            string sceneName;
            int protocol;
            if (!MiniBusMpProtocol.TryParseEarlySession(session, out protocol, out levelName, out sceneName))
                return false;
            if (!EarlyLocalReady(levelName, sceneName, MiniBusNetworkRuntime.EnsureRegistered()))
                return false;
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || room.Players == null)
                return false;
            // Inactive players and the local player are skipped. Every other player's
            // EarlyReadyKey must equal the token exactly, so one client showing "" blocks
            // readiness. With no other players, local readiness alone is enough.
            foreach (var player in room.Players.Values)
            {
                if (player == null || player.IsInactive || player.IsLocal)
                    continue;
                string actorSession = null;
                if (player.CustomProperties != null &&
                    player.CustomProperties.TryGetValue(MiniBusMpProtocol.EarlyReadyKey, out object value))
                    actorSession = value as string;
                if (actorSession != session)
                    return false;
            }
            return true;
        }

        private bool EarlyLocalReady(string levelName, string sceneName, bool registered)
        {
            return IsLocalEarlyReadyFor(levelName, sceneName, registered);
        }

        /// <summary>
        /// Static entry point that checks registration itself, for callers without an instance.
        /// </summary>
        internal static bool IsLocalEarlyReady(string levelName, string sceneName)
        {
            return IsLocalEarlyReadyFor(levelName, sceneName, MiniBusNetworkRuntime.EnsureRegistered());
        }

        private static bool IsLocalEarlyReadyFor(string levelName, string sceneName, bool registered)
        {

            // Every condition must hold: multiplayer, GameManager, registration, template,
            // matching level and scene names, the level being RunManager's current level,
            // LocalSetupReady, RunIsLevel, and a closed room.
            if (!SemiFunc.IsMultiplayer() || GameManager.instance == null || !registered ||
                MiniBusNetworkRuntime.Template == null)
                return false;
            LevelGenerator generator = LevelGenerator.Instance;
            if (generator == null || generator.Level == null || generator.Level.name != levelName)
                return false;
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != sceneName)
                return false;
            if (RunManager.instance == null || generator.Level != RunManager.instance.levelCurrent)
                return false;
            if (!IsLocalSetupReady(generator) || !SemiFunc.RunIsLevel(generator.Level))
                return false;
            var room = PhotonNetwork.CurrentRoom;
            return room != null && !room.IsOpen;
        }

        private bool SetEarlyReady(string session)
        {
            // Writes only on change. "" and a null or empty local value count as equal, so
            // clearing an already clear property sends nothing.
            string value = session ?? "";
            if (value == _localEarlySession)
                return true;
            if (value.Length == 0 && string.IsNullOrEmpty(_localEarlySession))
                return true;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null ||
                PhotonNetwork.LocalPlayer == null)
                return false;
            bool written;
            try
            {
                written = PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                {
                    { MiniBusMpProtocol.EarlyReadyKey, value }
                });
            }
            catch (Exception e)
            {
                _log.LogWarning("[TalbeNo] MP early ready write threw " + e.GetType().Name + ": " + e.Message);
                return false;
            }
            // On a failed or throwing write, _localEarlySession keeps its old value, so the next
            // poll sees a difference and tries again.
            if (!written)
            {
                LogThrottled("early-ready-write-failed", "[TalbeNo] MP early ready write failed; will retry");
                return false;
            }
            _localEarlySession = value;
            return true;
        }

        private static string ReadRoomEarlySession()
        {
            var room = PhotonNetwork.CurrentRoom;
            // Missing, non-string or empty values all read as null, so a cleared property means no
            // early session.
            if (room == null || room.CustomProperties == null ||
                !room.CustomProperties.TryGetValue(MiniBusMpProtocol.EarlySessionKey, out object value))
                return null;
            string text = value as string;
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private bool SetRoomEarlySession(string session)
        {
            var room = PhotonNetwork.CurrentRoom;
            if (!PhotonNetwork.InRoom || room == null)
                return false;
            try
            {
                // Null is written as "". ReadRoomEarlySession reads that back as null.
                return room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                {
                    { MiniBusMpProtocol.EarlySessionKey, session ?? "" }
                });
            }
            catch (Exception e)
            {
                _log.LogWarning("[TalbeNo] MP early session write threw " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        private void UpdateLocalReadiness(bool registered)
        {
            // A master with an active host session uses its own token, because the room property
            // can lag behind. Everyone else reads the room's SessionKey.
            string session = PhotonNetwork.IsMasterClient && _hostSession != null
                ? _hostSession
                : ReadRoomSession();
            // Checks run in order and the first failure publishes "not ready" with its reason. The
            // throttled log key differs per reason, so a change of reason logs at once.
            if (session == null)
            {
                SetLocalReady("", "no room session");
                LogThrottled("no-session", "[TalbeNo] MP client waiting: no host room session yet");
                return;
            }
            if (!MiniBusMpProtocol.TryParseSession(session, out int protocol, out string levelName, out string sceneName))
            {
                SetLocalReady("", "protocol session mismatch");
                LogThrottled("bad-session", "[TalbeNo] MP client waiting: room session protocol mismatch");
                return;
            }
            if (!registered)
            {
                SetLocalReady("", "prefab pool not ready");
                LogThrottled("no-prefab", "[TalbeNo] MP client waiting: prefab is not registered in MultiplayerPool");
                return;
            }
            if (MiniBusNetworkRuntime.Template == null)
            {
                SetLocalReady("", "visual template not captured");
                LogThrottled("no-template", "[TalbeNo] MP client waiting: menu bus template is not captured");
                return;
            }
            if (!TalbeNoPlugin.IsReady(out string monsterReason, true))
            {
                SetLocalReady("", monsterReason);
                LogThrottled("level:" + monsterReason, "[TalbeNo] MP client waiting: " + monsterReason);
                return;
            }
            var generator = LevelGenerator.Instance;
            if (generator == null || generator.Level == null || generator.Level.name != levelName)
            {
                SetLocalReady("", "level mismatch");
                LogThrottled("level-mismatch", "[TalbeNo] MP client waiting: level mismatch local=" +
                    (generator?.Level != null ? generator.Level.name : "<none>") + " network=" + levelName);
                return;
            }
            string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            if (scene != sceneName)
            {
                SetLocalReady("", "scene mismatch");
                LogThrottled("scene-mismatch", "[TalbeNo] MP client waiting: scene mismatch local=" + scene + " network=" + sceneName);
                return;
            }
            // Force is evaluated before the reassert timer moves. After any reset the timer is 0,
            // so the first ready write is forced, and after that one forced rewrite happens every
            // 5 s.
            SetLocalReady(session, "ready level=" + levelName + " scene=" + sceneName +
                " protocol=" + protocol, force: Time.unscaledTime >= _nextReadyReassert);
            if (Time.unscaledTime >= _nextReadyReassert)
                _nextReadyReassert = Time.unscaledTime + ReassertInterval;
        }

        private void UpdateHost(bool registered)
        {
            // Any failed gate on the host clears the room session, so clients stop echoing a stale
            // token.
            if (!TalbeNoPlugin.IsReady(out string monsterReason, true))
            {
                if (_hostSession != null)
                    ClearHostSession("level not live: " + monsterReason);
                SetLocalReady("", monsterReason);
                return;
            }
            // Without the force flag, a host session is kept only while an ordinary bus is
            // tracked. CheckSpawnedBus needs that session to judge the ordinary bus's readiness,
            // and it waits while no session exists.
            if (!_forceTestSpawn && !_ordinaryBus)
            {
                if (_hostSession != null)
                    ClearHostSession("--talbeno-force-spawn missing");
                if (_bus != null)
                    DespawnBus("--talbeno-force-spawn missing");
                SetLocalReady("", "--talbeno-force-spawn missing");
                if (!_forceIdleLogged)
                {
                    _forceIdleLogged = true;
                    _log.LogInfo("[TalbeNo] MP force test idle: host requires --talbeno-force-spawn; the production 22% slot is director-driven");
                }
                return;
            }
            _forceIdleLogged = false;

            // The reason chosen here is used for clearing the session, for the ready property and
            // for the log key.
            if (!registered || MiniBusNetworkRuntime.Template == null)
            {
                if (_hostSession != null)
                    ClearHostSession(!registered ? "prefab not registered" : "visual template not captured");
                SetLocalReady("", !registered ? "prefab not registered" : "visual template not captured");
                LogThrottled(!registered ? "host-no-prefab" : "host-no-template",
                    !registered
                        ? "[TalbeNo] MP host waiting: prefab is not registered in MultiplayerPool"
                        : "[TalbeNo] MP host waiting: menu bus template is not captured");
                return;
            }

            // A new session is adopted only after the room write succeeds. The method returns
            // right after, so spawning is considered on a later poll at the earliest.
            if (_hostSession == null)
            {
                var generator = LevelGenerator.Instance;
                if (generator == null || generator.Level == null)
                {
                    LogThrottled("host-no-level", "[TalbeNo] MP host waiting: LevelGenerator.Level is null");
                    return;
                }
                string session = MiniBusMpProtocol.CreateSession(generator.Level.name,
                    UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                if (!SetRoomSession(session))
                {
                    LogThrottled("host-session-write", "[TalbeNo] MP host waiting: could not write room session");
                    return;
                }
                _hostSession = session;
                _spawnSession = null;
                _lastReadyLog = null;
                _nextSessionReassert = Time.unscaledTime + ReassertInterval;
                _nextReadyReassert = Time.unscaledTime + ReassertInterval;
                _log.LogInfo("[TalbeNo] MP session start level=" + generator.Level.name +
                    " scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name +
                    " protocol=" + MiniBusMpProtocol.Version +
                    " token=" + MiniBusMpProtocol.Short(session));
                _localReadySession = null;
                SetLocalReady(session, "host session start");
                return;
            }

            // Every 5 s the room property is compared and rewritten if it has drifted from the
            // host's token.
            if (Time.unscaledTime >= _nextSessionReassert)
            {
                _nextSessionReassert = Time.unscaledTime + ReassertInterval;
                if (ReadRoomSession() != _hostSession)
                    SetRoomSession(_hostSession);
            }
            // The host publishes its own readiness. AllPlayersReady counts the local player
            // through _localReadySession.
            if (_localReadySession != _hostSession)
                SetLocalReady(_hostSession, "host session acknowledgement");

            var room = PhotonNetwork.CurrentRoom;
            // A bus is only allowed while the lobby is closed. A bus in its death animation is
            // left alone so the animation can finish.
            if (room == null || room.IsOpen)
            {
                if (_bus != null && !IsDyingBus())
                    DespawnBus("room is open");
                LogThrottled("host-room-open", "[TalbeNo] MP host waiting: room is open; room object spawns only after the lobby closes");
                return;
            }

            // Only one bus is managed at a time. Its upkeep is handled by CheckSpawnedBus.
            if (_bus != null)
                return;

            // Spawning needs every active player to echo this session. Otherwise progress is
            // logged, throttled by ReportReadiness.
            if (!AllPlayersReady(_hostSession, out int ready, out int total, out string waiting))
            {
                ReportReadiness(_hostSession, ready, total, waiting);
                return;
            }
            // The retry timer moves before Spawn, so a failed attempt waits 2 s.
            if (Time.unscaledTime < _nextSpawnAttempt)
                return;
            _nextSpawnAttempt = Time.unscaledTime + SpawnRetryInterval;
            Spawn(_hostSession);
        }

        private void Spawn(string session)
        {
            // Repeats the room and master checks, because the state may have changed since
            // UpdateHost's gates.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return;
            if (PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.IsOpen)
            {
                LogThrottled("spawn-room-open", "[TalbeNo] MP spawn skipped: room is open");
                return;
            }
            var generator = LevelGenerator.Instance;
            var template = MiniBusNetworkRuntime.Template;
            if (generator == null || generator.Level == null || template == null)
            {
                LogThrottled("spawn-not-ready", "[TalbeNo] MP spawn skipped: level/template not ready");
                return;
            }
            // Once the bus has died in this generator's level, no forced respawn happens until the
            // generator changes.
            if (IsSuppressedFor(generator))
            {
                LogThrottled("spawn-dead-level", "[TalbeNo] MP spawn blocked: this bus already died in the current level");
                return;
            }
            var pts = MiniBusMonster.CollectPatrolPoints();
            if (pts.Count == 0)
            {
                LogThrottled("spawn-no-points", "[TalbeNo] MP spawn aborted: LevelGenerator.LevelPathPoints is empty");
                return;
            }
            // First choice is TryFindSpawn sized by the template. The fallback takes the first
            // patrol point, in list order, that has navmesh within 2 m, with identity rotation.
            bool found = MiniBusMonster.TryFindSpawn(generator, template.FinalSize, out var spawn);
            if (!found)
            {
                for (int i = 0; i < pts.Count; i++)
                {
                    if (NavMesh.SamplePosition(pts[i], out NavMeshHit hit, 2.0f, NavMesh.AllAreas))
                    {
                        spawn = (hit.position, Quaternion.identity);
                        found = true;
                        break;
                    }
                }
            }
            if (!found)
            {
                LogThrottled("spawn-no-navmesh", "[TalbeNo] MP spawn aborted: no patrol point has navmesh within 2 m");
                return;
            }
            GameObject obj;
            try
            {
                // A room object carrying the session as instantiation data. It belongs to the room
                // rather than to this player.
                obj = PhotonNetwork.InstantiateRoomObject(
                    MiniBusMpProtocol.PrefabId,
                    spawn.position,
                    spawn.rotation,
                    0,
                    MiniBusMpProtocol.CreateInstantiationData(session));
            }
            catch (Exception e)
            {
                _log.LogError("[TalbeNo] MP spawn threw " + e.GetType().Name + ": " + e.Message);
                return;
            }
            if (obj == null)
            {
                _log.LogWarning("[TalbeNo] MP spawn failed: PhotonNetwork.InstantiateRoomObject returned null id=TalbeNo.MiniBus.Patrol.v3");
                return;
            }
            var view = obj.GetComponent<PhotonView>();
            var member = obj.GetComponent<MiniBusNetworkMember>();
            // A spawned object without a PhotonView, a member or a Monster is destroyed over the
            // network right away and not tracked.
            if (view == null || member == null || member.Monster == null)
            {
                int viewId = view != null ? view.ViewID : 0;
                _log.LogError("[TalbeNo] MP spawn attached nothing view=" + viewId +
                    "; destroying the room object");
                PhotonNetwork.Destroy(obj);
                return;
            }
            // Tracked as a forced bus. Clearing the ordinary fields keeps CheckSpawnedBus on the
            // forced path.
            _bus = obj;
            _busMember = member;
            _spawnSession = session;
            _ordinaryBus = false;
            _ordinaryReadySeen = false;
            _ordinaryGenerator = null;
            _ordinaryReadyDeadline = 0f;
            _log.LogInfo("[TalbeNo] MP SPAWN view=" + view.ViewID +
                " prefab=TalbeNo.MiniBus.Patrol.v3" +
                " level=" + generator.Level.name +
                " scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name +
                " players=" + CountActivePlayers() +
                " position=" + MiniBusTemplate.Fmt(spawn.position) +
                " session=" + MiniBusMpProtocol.Short(session));
        }

        internal bool TrySpawnOrdinaryBus(LevelGenerator generator, Vector3 position, Quaternion rotation, string earlySession)
        {
            // Ordinary spawn at a position and rotation the caller supplies. It returns true only
            // when the bus is instantiated and attached.
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return false;
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || room.IsOpen || _bus != null)
                return false;
            // The generator must be the live LevelGenerator.Instance, so a spawn requested for a
            // level that has already been replaced is rejected.
            if (generator == null || generator.Level == null || !ReferenceEquals(generator, LevelGenerator.Instance))
                return false;
            if (!MiniBusNetworkRuntime.EnsureRegistered() || MiniBusNetworkRuntime.Template == null)
                return false;
            // The death guard is checked first. The early token must still be current with every
            // player echoing it, as in TryArmEarlySelection.
            if (IsSuppressedFor(generator) || !EarlySessionStillReady(earlySession))
                return false;

            GameObject obj;
            try
            {
                obj = PhotonNetwork.InstantiateRoomObject(MiniBusMpProtocol.PrefabId,
                    position, rotation, 0,
                    MiniBusMpProtocol.CreateInstantiationData(earlySession));
            }
            catch (Exception e)
            {
                _log.LogError("[TalbeNo] MP ordinary spawn threw " + e.GetType().Name + ": " + e.Message);
                return false;
            }
            if (obj == null)
            {
                _log.LogWarning("[TalbeNo] MP ordinary spawn returned null id=TalbeNo.MiniBus.Patrol.v3");
                return false;
            }
            var view = obj.GetComponent<PhotonView>();
            var member = obj.GetComponent<MiniBusNetworkMember>();
            if (view == null || member == null || member.Monster == null)
            {
                _log.LogError("[TalbeNo] MP ordinary spawn attached nothing; destroying the room object");
                PhotonNetwork.Destroy(obj);
                return false;
            }
            // _spawnSession stays null until CheckSpawnedBus adopts the host session. The grace
            // deadline stays 0 until the level reports Generated.
            _bus = obj;
            _busMember = member;
            _spawnSession = null;
            _ordinaryBus = true;
            _ordinaryReadySeen = false;
            _ordinaryGenerator = generator;
            _ordinaryReadyDeadline = 0f;
            _log.LogInfo("[TalbeNo] MP ordinary SPAWN view=" + view.ViewID +
                " slot=medium level=" + generator.Level.name +
                " position=" + MiniBusTemplate.Fmt(position) +
                " early=" + MiniBusMpProtocol.Short(earlySession));
            return true;
        }

        private bool IsDyingBus()
        {
            // True only while the attached monster is playing its death animation.
            return _busMember != null && _busMember.Monster != null && _busMember.Monster.IsDeathAnimating;
        }

        /// <summary>
        /// Runs on every Tick call while a bus reference exists. A lost role or room leads to a
        /// local-only destroy, while a closed-room violation, lost level or lost readiness leads to
        /// a networked destroy by the master.
        /// </summary>
        private void CheckSpawnedBus()
        {
            if (_bus == null)
                return;
            if (_busMember == null || _busMember.Monster == null)
            {
                DespawnBus("local attachment lost");
                return;
            }
            // Ordinary bus: it is tied to the generator it spawned in, and nothing beyond the room
            // checks is done before that level reports Generated.
            if (_ordinaryBus)
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
                {
                    DespawnBus("ordinary bus: left the room", localOnly: true);
                    return;
                }
                if (!PhotonNetwork.IsMasterClient)
                {
                    DespawnBus("ordinary bus: master changed", localOnly: true);
                    return;
                }
                if (PhotonNetwork.CurrentRoom.IsOpen)
                {
                    DespawnBus("ordinary bus: room is open");
                    return;
                }
                var generator = LevelGenerator.Instance;
                if (generator == null || !ReferenceEquals(generator, _ordinaryGenerator) ||
                    generator.Level == null)
                {
                    DespawnBus("ordinary bus: level/generator lost");
                    return;
                }
                if (!generator.Generated)
                    return;
                // The grace deadline starts once, the first time the level is Generated. With a
                // start at t = 100 s it is 108 s.
                if (!_ordinaryReadySeen && _ordinaryReadyDeadline <= 0f)
                    _ordinaryReadyDeadline = Time.unscaledTime + OrdinaryReadyGraceSeconds;
            }
            else if (!_forceTestSpawn)
            {
                DespawnBus("--talbeno-force-spawn missing");
                return;
            }
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                DespawnBus("left the room", localOnly: true);
                return;
            }
            if (!PhotonNetwork.IsMasterClient)
            {
                DespawnBus("master changed", localOnly: true);
                return;
            }
            // An ordinary bus waits for a host session and adopts it. A forced bus is removed when
            // the host session differs from the one it spawned under.
            if (_ordinaryBus)
            {
                if (_hostSession == null)
                    return;
                _spawnSession = _hostSession;
            }
            else if (_hostSession == null || _spawnSession != _hostSession)
            {
                DespawnBus("host session changed");
                return;
            }
            // A dying bus skips the later checks so its death animation is not cut short.
            if (IsDyingBus())
                return;
            if (PhotonNetwork.CurrentRoom.IsOpen)
            {
                DespawnBus("room is open");
                return;
            }
            if (!TalbeNoPlugin.IsReady(out string monsterReason, true))
            {
                DespawnBus("level not live: " + monsterReason);
                return;
            }
            bool playersReady = AllPlayersReady(_hostSession, out int ready, out int total, out string waiting);
            // Before the first all-ready, an ordinary bus survives missing readiness until the
            // deadline. For example, if one actor still has no ready property at 108 s, it is
            // despawned with that reason. After the first all-ready, any loss despawns it at once.
            if (_ordinaryBus && !_ordinaryReadySeen)
            {
                if (!playersReady)
                {
                    if (Time.unscaledTime >= _ordinaryReadyDeadline)
                        DespawnBus("ordinary readiness grace expired: " + waiting);
                    return;
                }
                _ordinaryReadySeen = true;
            }
            else if (!playersReady)
            {
                DespawnBus("readiness lost: " + waiting);
            }
        }

        private void DespawnBus(string reason, bool localOnly = false)
        {
            // With no live bus this only resets the references.
            if (_bus == null)
            {
                ClearBusRefs();
                return;
            }
            int viewId = 0;
            PhotonView view = _bus.GetComponent<PhotonView>();
            if (view != null)
                viewId = view.ViewID;
            // The member's static Current is cleared before the destroy.
            MiniBusNetworkMember.ClearCurrent(_busMember);
            try
            {
                // A networked destroy only happens when this client is master in a room and
                // localOnly is false. Otherwise the object is destroyed only on this client.
                if (!localOnly && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                {
                    _log.LogInfo("[TalbeNo] MP DESPAWN view=" + viewId + " reason=" + reason);
                    PhotonNetwork.Destroy(_bus);
                }
                else
                {
                    _log.LogInfo("[TalbeNo] MP DESPAWN local-only view=" + viewId + " reason=" + reason);
                    UnityEngine.Object.Destroy(_bus);
                }
            }
            catch (Exception e)
            {
                _log.LogWarning("[TalbeNo] MP despawn threw " + e.GetType().Name + ": " + e.Message);
                // A failed destroy falls back to a local destroy. The references are cleared
                // either way.
                if (_bus != null)
                    UnityEngine.Object.Destroy(_bus);
            }
            ClearBusRefs();
        }

        /// <summary>
        /// Forgets the bus and all ordinary tracking without destroying anything.
        /// </summary>
        private void ClearBusRefs()
        {
            _bus = null;
            _busMember = null;
            _spawnSession = null;
            _ordinaryBus = false;
            _ordinaryReadySeen = false;
            _ordinaryGenerator = null;
            _ordinaryReadyDeadline = 0f;
        }

        private bool AllPlayersReady(string session, out int ready, out int total, out string waiting)
        {
            // Counts active players. The local player is judged by its last successful ready
            // write, the others by their ReadyKey property. waiting keeps only the first reason
            // found.
            ready = 0;
            total = 0;
            waiting = null;
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || room.Players == null)
            {
                waiting = "room missing";
                return false;
            }
            foreach (var player in room.Players.Values)
            {
                if (player == null || player.IsInactive)
                    continue;
                total++;
                if (player.IsLocal)
                {
                    if (_localReadySession == session)
                        ready++;
                    else if (waiting == null)
                        waiting = "local player not ready";
                    continue;
                }
                string value = null;
                if (player.CustomProperties != null &&
                    player.CustomProperties.TryGetValue(MiniBusMpProtocol.ReadyKey, out object stored))
                    value = stored as string;
                if (value == session)
                    ready++;
                else if (waiting == null)
                    waiting = "actor " + player.ActorNumber + " " +
                        (string.IsNullOrEmpty(value) ? "has no ready property" : "has a different session");
            }
            // With no active players this is false. For example, 3 active players with 2 matching
            // give ready 2 of 3 and false.
            return total > 0 && ready == total;
        }

        private void ReportReadiness(string session, int ready, int total, string waiting)
        {
            // The full state string is compared, so any change in counts, session or reason logs
            // at once, and an unchanged state logs every 10 s.
            string line = session + "|" + ready + "|" + total + "|" + waiting;
            if (line == _lastReadyLog && Time.unscaledTime < _nextReadyLog)
                return;
            _lastReadyLog = line;
            _nextReadyLog = Time.unscaledTime + WaitLogInterval;
            _log.LogInfo("[TalbeNo] MP readiness " + ready + "/" + total +
                " waiting=" + (waiting ?? "none") + " session=" + MiniBusMpProtocol.Short(session));
        }

        private void SetLocalReady(string session, string reason, bool force = false)
        {
            // Outside a room nothing is written and _localReadySession stays unchanged.
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null ||
                PhotonNetwork.LocalPlayer == null)
                return;
            string value = session ?? "";
            bool changed = _localReadySession != value;
            // Writes when the value changes, or when forced for the periodic reassert.
            if (!force && !changed)
                return;

            bool written;
            try
            {
                written = PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                {
                    { MiniBusMpProtocol.ReadyKey, value }
                });
            }
            catch (Exception e)
            {
                _log.LogWarning("[TalbeNo] MP ready write threw " + e.GetType().Name + ": " + e.Message);
                return;
            }
            // A failed write leaves _localReadySession unchanged, so the next call still sees a
            // change and retries.
            if (!written)
            {
                LogThrottled("ready-write-failed", "[TalbeNo] MP ready write failed; will retry");
                return;
            }
            _localReadySession = value;
            // Forced rewrites of an unchanged value are not logged.
            if (!changed)
                return;
            if (value.Length == 0)
                _log.LogInfo("[TalbeNo] MP ready=no reason=" + reason);
            else
                _log.LogInfo("[TalbeNo] MP ready=yes actor=" + PhotonNetwork.LocalPlayer.ActorNumber +
                    " role=" + (PhotonNetwork.IsMasterClient ? "host" : "client") +
                    " session=" + MiniBusMpProtocol.Short(value));
        }

        private static string ReadRoomSession()
        {
            var room = PhotonNetwork.CurrentRoom;
            // Missing, non-string or empty values read as null, which matches how a cleared
            // session is written.
            if (room == null || room.CustomProperties == null ||
                !room.CustomProperties.TryGetValue(MiniBusMpProtocol.SessionKey, out object value))
                return null;
            string text = value as string;
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private bool SetRoomSession(string session)
        {
            var room = PhotonNetwork.CurrentRoom;
            if (!PhotonNetwork.InRoom || room == null)
                return false;
            try
            {
                // Null is written as "", which ReadRoomSession reads back as null.
                return room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                {
                    { MiniBusMpProtocol.SessionKey, session ?? "" }
                });
            }
            catch (Exception e)
            {
                _log.LogWarning("[TalbeNo] MP room session write threw " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        private void ClearHostSession(string reason)
        {
            // Does nothing when no session is active. Otherwise it clears the room property and
            // this player's readiness, and resets the reassert timers.
            if (_hostSession == null)
                return;
            string old = _hostSession;
            _hostSession = null;
            _spawnSession = null;
            _localReadySession = null;
            _nextReadyReassert = 0f;
            _nextSessionReassert = 0f;
            SetRoomSession(null);
            SetLocalReady("", reason);
            _log.LogInfo("[TalbeNo] MP session cleared reason=" + reason + " token=" + MiniBusMpProtocol.Short(old));
        }

        private static int CountActivePlayers()
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || room.Players == null)
                return 0;
            int count = 0;
            foreach (var player in room.Players.Values)
            {
                if (player != null && !player.IsInactive)
                    count++;
            }
            return count;
        }

        private void LogThrottled(string key, string message)
        {
            // There is a single key slot, so two alternating keys each log every time. Only a
            // repeat of the same key within 10 s is held back.
            if (key == _lastThrottleKey && Time.unscaledTime < _nextThrottleLog)
                return;
            _lastThrottleKey = key;
            _nextThrottleLog = Time.unscaledTime + WaitLogInterval;
            _log.LogInfo(message);
        }

        /// <summary>
        /// The bus is removed before the session is cleared.
        /// </summary>
        internal void DespawnForLevelHandoff()
        {
            if (_bus != null)
                DespawnBus("level handoff");
            if (_hostSession != null)
                ClearHostSession("level handoff");
        }

        /// <summary>
        /// The host session is cleared first, while the room can still be written. The bus is
        /// destroyed over the network only if this client is master in a room. The death guard is
        /// left as it is and resets through IsSuppressedFor when the generator changes.
        /// </summary>
        internal void OnSceneLoaded()
        {
            if (_hostSession != null)
                ClearHostSession("scene loaded");
            if (_bus != null)
                DespawnBus("scene loaded fallback", localOnly: !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient);
            _localReadySession = null;
            _spawnSession = null;
            _earlySession = null;
            _earlyGenerator = null;
            _lastReadyLog = null;
            _lastThrottleKey = null;
            _forceIdleLogged = false;
            // _localEarlySession must still hold the old token here. Otherwise SetEarlyReady would
            // treat "" as unchanged and skip clearing the player property. It is nulled afterwards
            // even if the write failed.
            SetEarlyReady("");
            _localEarlySession = null;
            _nextSpawnAttempt = 0f;
            _nextReadyReassert = 0f;
            _nextSessionReassert = 0f;
        }

        internal void Shutdown()
        {
            // Best-effort removal of this player's ready property and the host's room session. Any
            // exception is logged, and the local reset below still runs.
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                {
                    if (PhotonNetwork.LocalPlayer != null && _localReadySession != null)
                        PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                        {
                            { MiniBusMpProtocol.ReadyKey, "" }
                        });
                    if (PhotonNetwork.IsMasterClient && _hostSession != null)
                        SetRoomSession(null);
                }
            }
            catch (Exception e)
            {
                _log.LogWarning("[TalbeNo] MP shutdown cleanup skipped: " + e.GetType().Name + ": " + e.Message);
            }
            _hostSession = null;
            _localReadySession = null;
            _suppressedActive = false;
            _suppressedGenerator = null;
            _earlySession = null;
            _earlyGenerator = null;
            _localEarlySession = null;
            // The bus references are dropped without destroying the object.
            ClearBusRefs();
            // Cleared only when no newer instance has replaced this one.
            if (ReferenceEquals(Current, this))
                Current = null;
        }
    }
}
