// The example host: boots the stand-in engine with the game's world, loads the plug-in like the
// mod loader, shows the main menu, then plays levels.
//   dotnet run --project example/Host -- [--talbeno-force-spawn] [--seconds N] [--levels N]
//       [--seed N] [--host-room PORT | --join-room 127.0.0.1:PORT]
using System;
using System.Globalization;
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
            int levels = 1;
            int seed = Environment.TickCount;
            int hostPort = 0;
            string join = null;
            for (int i = 0; i < args.Length - 1; i++)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--seconds": seconds = float.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--levels": levels = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--seed": seed = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--host-room": hostPort = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--join-room": join = value; break;
                }
            }
            bool multiplayer = hostPort > 0 || join != null;
            ExampleWorld.StartRun(seed, multiplayer);
            if (multiplayer && !ExampleWorld.JoinRoom(hostPort, join))
            {
                Console.Error.WriteLine("could not join the room");
                return 1;
            }
            // Each level runs for the given time; then the master (or the single player) finishes
            // it and the run moves on to the next one.
            for (int level = 0; level < levels; level++)
            {
                for (float t = 0f; t < seconds; t += ExampleWorld.FrameTime)
                {
                    if (!multiplayer) EngineHost.RunFrame(ExampleWorld.FrameTime);
                    else
                    {
                        ExampleWorld.CloseRoomWhenFull(2);
                        ExampleWorld.RunPaced();
                    }
                }
                if (level + 1 < levels && (!multiplayer || PhotonNetwork.IsMasterClient)) RunManager.instance.ChangeLevel(true, false);
            }
            EngineHost.Reset();
            if (hostPort > 0) RoomRelay.Stop();
            return 0;
        }
    }
}
