// The example host: boots the stand-in engine with the game's world, loads the plug-in like the
// mod loader, shows the main menu, starts a level and runs frames.
//   dotnet run --project example/Host -- [--talbeno-force-spawn] [--seconds N] [--seed N]
//       [--host-room PORT | --join-room 127.0.0.1:PORT]
using System;
using System.Globalization;
using System.Threading;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ExampleHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            float seconds = 30f;
            int seed = Environment.TickCount;
            int hostPort = 0;
            string join = null;
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--seconds": seconds = float.Parse(next, CultureInfo.InvariantCulture); i++; break;
                    case "--seed": seed = int.Parse(next, CultureInfo.InvariantCulture); i++; break;
                    case "--host-room": hostPort = int.Parse(next, CultureInfo.InvariantCulture); i++; break;
                    case "--join-room": join = next; i++; break;
                }
            }
            bool multiplayer = hostPort > 0 || join != null;
            ExampleWorld.Boot(seed, multiplayer);
            ExampleWorld.LoadPlugins();
            ExampleWorld.ShowMainMenu();
            ExampleWorld.Run(1.5f);
            if (multiplayer && !JoinRoom(hostPort, join)) return 1;
            ExampleWorld.StartLevel();
            RunFrames(seconds, multiplayer);
            EngineHost.Reset();
            if (multiplayer) RoomRelay.Stop();
            return 0;
        }

        /// <summary>The first process hosts the room relay; the others join it at the given address.</summary>
        private static bool JoinRoom(int hostPort, string join)
        {
            if (hostPort > 0)
            {
                RoomRelay.Start(hostPort);
                PhotonNetwork.PhotonServerSettings.AppSettings.Server = "127.0.0.1";
                PhotonNetwork.PhotonServerSettings.AppSettings.Port = hostPort;
            }
            else
            {
                string[] parts = join.Split(':');
                PhotonNetwork.PhotonServerSettings.AppSettings.Server = parts[0];
                PhotonNetwork.PhotonServerSettings.AppSettings.Port = int.Parse(parts[1], CultureInfo.InvariantCulture);
            }
            PhotonNetwork.ConnectUsingSettings();
            for (int i = 0; i < 600 && !PhotonNetwork.InRoom; i++) RunPaced();
            if (!PhotonNetwork.InRoom)
            {
                Console.Error.WriteLine("could not join the room");
                return false;
            }
            return true;
        }

        /// <summary>In a room, frames keep pace with the clock so the processes stay together.</summary>
        private static void RunPaced()
        {
            EngineHost.RunFrame(ExampleWorld.FrameTime);
            Thread.Sleep((int)(ExampleWorld.FrameTime * 1000f));
        }

        private static void RunFrames(float seconds, bool multiplayer)
        {
            for (float t = 0f; t < seconds; t += ExampleWorld.FrameTime)
            {
                if (multiplayer) RunPaced();
                else EngineHost.RunFrame(ExampleWorld.FrameTime);
            }
        }
    }
}
