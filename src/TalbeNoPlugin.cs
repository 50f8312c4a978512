using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TalbeNo
{
    /// <summary>
    /// Start of the mod: captures the menu truck as the bus template, ticks the multiplayer
    /// controller, and spawns the bus when the enemy director gives it the level's medium slot
    /// (or when --talbeno-force-spawn is given).
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class TalbeNoPlugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "talbeno.minibus";
        internal const string PluginName = "TalbeNo";
        internal const string PluginVersion = "3.0.0";
        internal const string ForceSpawnFlag = "--talbeno-force-spawn";
        private const float MediumSlotChance = 0.22f;
        private const float CaptureRetryInterval = 1f;

        private static TalbeNoPlugin _instance;
        private Harmony _harmony;
        private MiniBusMultiplayer _multiplayer;
        private bool _forceSpawn;
        private bool _captureFailed;
        private float _nextCapture;
        /// <summary>The level whose medium slot was rolled, and whether the bus won it.</summary>
        private LevelGenerator _slotLevel;
        private bool _slotWon;
        /// <summary>The level a single-player bus was spawned in; one per level.</summary>
        private LevelGenerator _spawnedLevel;
        private MiniBusMonster _bus;

        private void Awake()
        {
            _instance = this;
            _forceSpawn = Environment.GetCommandLineArgs().Contains(ForceSpawnFlag);
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(TalbeNoPlugin).Assembly);
            _multiplayer = new MiniBusMultiplayer(Logger, _forceSpawn);
            MiniBusNetworkRuntime.Log = Logger;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Logger.LogInfo("[TalbeNo] loaded v" + PluginVersion + " forceSpawn=" + _forceSpawn
                + " patchedMethods=" + _harmony.GetPatchedMethods().Count());
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode) => _multiplayer?.OnSceneLoaded();

        private void Update()
        {
            if (MiniBusNetworkRuntime.Template == null && Time.unscaledTime >= _nextCapture)
            {
                _nextCapture = Time.unscaledTime + CaptureRetryInterval;
                // The diagnostics are dumped for the first failure only; later tries stay quiet.
                MiniBusTemplate template = MiniBusTemplate.TryCapture(Logger, !_captureFailed, out _);
                if (template != null) MiniBusNetworkRuntime.Template = template;
                else _captureFailed = true;
            }
            _multiplayer?.Tick();
            UpdatePendingSpawn();
        }

        private void UpdatePendingSpawn()
        {
            LevelGenerator level = LevelGenerator.Instance;
            MiniBusTemplate template = MiniBusNetworkRuntime.Template;
            if (level == null || template == null) return;
            if (SemiFunc.IsMultiplayer())
            {
                // A forced bus is the multiplayer controller's job; the director's slot spawns an
                // ordinary bus from the master once every player is early-ready.
                if (!_slotWon || !ReferenceEquals(_slotLevel, level) || !PhotonNetwork.IsMasterClient) return;
                if (!_multiplayer.TryArmEarlySelection(out string session)) return;
                if (!MiniBusMonster.TryFindSpawn(level, template.FinalSize, out var pose)) return;
                if (_multiplayer.TrySpawnOrdinaryBus(level, pose.position, pose.rotation, session)) _slotWon = false;
                return;
            }
            if (ReferenceEquals(_spawnedLevel, level)) return;
            if (!_forceSpawn && !(_slotWon && ReferenceEquals(_slotLevel, level))) return;
            if (!IsReady(out _, false)) return;
            _spawnedLevel = level;
            (Vector3 position, Quaternion rotation)? selected = null;
            if (MiniBusMonster.TryFindSpawn(level, template.FinalSize, out var hidden)) selected = hidden;
            _bus = MiniBusMonster.Spawn(template, Logger, selected);
        }

        /// <summary>
        /// Whether the level is live for the bus: template captured, level generated and part of
        /// the run, game running, local player present, and the game mode as asked.
        /// </summary>
        internal static bool IsReady(out string reason, bool multiplayer)
        {
            LevelGenerator generator = LevelGenerator.Instance;
            if (MiniBusNetworkRuntime.Template == null) reason = "menu bus template is not captured";
            else if (generator == null) reason = "no LevelGenerator";
            else if (!generator.Generated) reason = "level is still generating";
            else if (generator.Level == null || !SemiFunc.RunIsLevel(generator.Level)) reason = "not a run level";
            else if (GameDirector.instance == null || GameDirector.instance.currentState != gameState.Main) reason = "game state is not Main";
            else if (PlayerController.instance == null || PlayerController.instance.playerAvatarScript == null) reason = "no local player";
            else if (SemiFunc.IsMultiplayer() != multiplayer) reason = multiplayer ? "game is single player" : "game is multiplayer";
            else reason = null;
            return reason == null;
        }

        /// <summary>One roll per level: the first medium pick of a level may go to the bus.</summary>
        private bool TakeMediumSlot(EnemyDirector director, List<EnemySetup> enemies)
        {
            LevelGenerator level = LevelGenerator.Instance;
            if (enemies == null || enemies != director.enemiesDifficulty2 || level == null || ReferenceEquals(level, _slotLevel)
                || (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient))
                return false;
            _slotLevel = level;
            _slotWon = UnityEngine.Random.value < MediumSlotChance;
            Logger.LogInfo("[TalbeNo] medium enemy slot " + (_slotWon ? "taken by the mini bus" : "left to the game")
                + " level=" + (level.Level != null ? level.Level.name : "?"));
            return _slotWon;
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            _multiplayer?.Shutdown();
            // The template's container survives scene loads, so its owner removes it.
            if (MiniBusNetworkRuntime.Template != null) Destroy(MiniBusNetworkRuntime.Template.Container);
            MiniBusNetworkRuntime.Dispose();
            _harmony?.UnpatchAll(PluginGuid);
            if (ReferenceEquals(_instance, this)) _instance = null;
        }

        [HarmonyPatch(typeof(EnemyDirector), "PickEnemies")]
        private static class MediumSlotPatch
        {
            static bool Prefix(EnemyDirector __instance, List<EnemySetup> _enemiesList) =>
                _instance == null || !_instance.TakeMediumSlot(__instance, _enemiesList);
        }

        [HarmonyPatch(typeof(EnemyDirector), "SetInvestigate")]
        private static class InvestigatePatch
        {
            static void Postfix(Vector3 position, float radius)
            {
                MiniBusMonster monster = _instance != null ? _instance._bus : null;
                if (monster == null)
                {
                    // In multiplayer only the host's bus decides where to drive.
                    MiniBusMonster network = MiniBusNetworkMember.Current != null ? MiniBusNetworkMember.Current.Monster : null;
                    if (network != null && network.IsNetworkHost) monster = network;
                }
                if (monster != null) monster.InvestigateNoise(position, radius);
            }
        }

        [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
        private static class LevelHandoffPatch
        {
            static void Prefix() => MiniBusMultiplayer.Current?.DespawnForLevelHandoff();
        }
    }
}
