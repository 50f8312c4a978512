using System;
using System.IO;
using ExampleHost;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Xunit;

// The engine stand-in is one world per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalbeNo.Tests
{
    /// <summary>
    /// The example's single-player world, loaded with the plug-in the way the example host does,
    /// with the console log captured. Seeds 9 and 10 give the bus the level's medium enemy slot.
    /// </summary>
    internal sealed class World : IDisposable
    {
        public const int BusSeed = 9;
        public const int NoBusSeed = 1;
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        public World(int seed = BusSeed, bool menu = true, bool multiplayer = false)
        {
            Console.SetOut(_log);
            ExampleWorld.Boot(seed, multiplayer);
            ExampleWorld.LoadPlugins();
            if (!menu) return;
            ExampleWorld.ShowMainMenu();
            Run(1.5f);
        }

        public string Log => _log.ToString();

        public int Count(string text)
        {
            int count = 0;
            for (int i = Log.IndexOf(text, StringComparison.Ordinal); i >= 0; i = Log.IndexOf(text, i + 1, StringComparison.Ordinal)) count++;
            return count;
        }

        public void Run(float seconds) => ExampleWorld.Run(seconds);

        /// <summary>Runs frames until the condition holds; fails after the timeout.</summary>
        public void RunUntil(Func<bool> done, float timeout, string what)
        {
            for (float t = 0f; t < timeout; t += ExampleWorld.FrameTime)
            {
                if (done()) return;
                EngineHost.RunFrame(ExampleWorld.FrameTime);
            }
            Assert.Fail("timed out waiting for " + what + "\n" + Log);
        }

        public void RunUntilLog(string text, float timeout) => RunUntil(() => Log.Contains(text), timeout, "'" + text + "'");

        /// <summary>Loads the level and runs until the bus has spawned.</summary>
        public GameObject StartLevelWithBus()
        {
            ExampleWorld.StartLevel();
            RunUntilLog("[TalbeNo] SPAWN level=", 5f);
            return Bus;
        }

        public static GameObject Bus => GameObject.Find("TalbeNo.MiniBus");
        public static PlayerAvatar Player => ExampleWorld.Level.Player;

        /// <summary>Puts the bus at a pose, as the host's physics would after a teleport.</summary>
        public static void PlaceBus(Vector3 position, float yaw)
        {
            GameObject bus = Bus;
            bus.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            bus.GetComponent<NavMeshAgent>().Warp(position);
        }

        public static void PlacePlayer(Vector3 position, float yaw) =>
            Player.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));

        /// <summary>The bus facing +Z and the player ahead of it, facing it.</summary>
        public static void FaceOff(float x, float busZ, float playerZ)
        {
            PlaceBus(new Vector3(x, 0f, busZ), 0f);
            PlacePlayer(new Vector3(x, 0f, playerZ), 180f);
        }

        public static void RemoveCart() => Object.DestroyImmediate(ExampleWorld.Level.Cart.gameObject);

        public void Dispose()
        {
            EngineHost.Reset();
            Console.SetOut(_console);
        }
    }
}
