// Test helper: one peer of a multiplayer room. It plays the example's world like the example host
// does (same boot, plug-in load, menu, level and room join) and then takes commands, one per line
// on standard input, for the host's part that a test needs: players, carts, weapons, grabs, level change.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using ExampleHost;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
    private static Vector3 s_Pull;

    public static int Main(string[] args)
    {
        int hostPort = args.Contains("--host-room") ? int.Parse(args[Array.IndexOf(args, "--host-room") + 1], CultureInfo.InvariantCulture) : 0;
        string join = args.Contains("--join-room") ? args[Array.IndexOf(args, "--join-room") + 1] : null;
        int seed = args.Contains("--seed") ? int.Parse(args[Array.IndexOf(args, "--seed") + 1], CultureInfo.InvariantCulture) : 1;
        var commands = new BlockingCollection<string>();
        new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) commands.Add(line); commands.Add("quit"); }) { IsBackground = true }.Start();

        ExampleWorld.StartRun(seed, true);
        if (!ExampleWorld.JoinRoom(hostPort, join)) return 1;
        Say("in room actor=" + PhotonNetwork.LocalPlayer.ActorNumber);
        for (int frame = 0; frame < 60 * 180; frame++)
        {
            while (commands.TryTake(out string command))
            {
                if (command == "quit") return Quit(hostPort);
                Run(command.Split(' '));
                Say("done " + command);
            }
            PhysGrabber grabber = Grabber;
            if (grabber != null && grabber.physGrabPoint != null) grabber.physGrabPointPullerPosition = grabber.physGrabPoint.position + s_Pull;
            ExampleWorld.RunPaced();
        }
        return Quit(hostPort);
    }

    private static void Say(string line)
    {
        lock (Console.Out) Console.Out.WriteLine("peer: " + line);
    }

    private static int Quit(int hostPort)
    {
        EngineHost.Reset();
        if (hostPort > 0) RoomRelay.Stop();
        return 0;
    }

    private static GameObject Bus => GameObject.Find("TalbeNo.MiniBus");
    private static PhysGrabber Grabber => ExampleWorld.Level?.Player != null ? ExampleWorld.Level.Player.GetComponent<PhysGrabber>() : null;
    private static float Number(string[] words, int index) => float.Parse(words[index], CultureInfo.InvariantCulture);

    private static void Run(string[] words)
    {
        switch (words[0])
        {
            case "close":
                PhotonNetwork.CurrentRoom.IsOpen = false;
                break;
            case "open":
                PhotonNetwork.CurrentRoom.IsOpen = true;
                break;
            case "face-bus":
            {
                // The local player steps in front of the bus, facing it.
                Transform bus = Bus.transform;
                Vector3 forward = bus.forward;
                forward.y = 0f;
                ExampleWorld.Level.Player.transform.SetPositionAndRotation(bus.position + forward.normalized * Number(words, 1),
                    Quaternion.LookRotation(-forward));
                break;
            }
            case "cart-ahead":
            {
                // The cart stands in front of the bus, its handle toward the bus.
                Vector3 ahead = Bus.transform.forward;
                ahead.y = 0f;
                ExampleWorld.Level.Cart.transform.SetPositionAndRotation(Bus.transform.position + ahead.normalized * Number(words, 1),
                    Quaternion.LookRotation(ahead));
                break;
            }
            case "weapon":
            {
                var weapon = new GameObject("Weapon");
                weapon.transform.position = Bus.transform.position + Vector3.up * 0.7f;
                weapon.AddComponent<BoxCollider>().isTrigger = true;
                HurtCollider hurt = weapon.AddComponent<HurtCollider>();
                hurt.enemyDamage = (int)Number(words, 1);
                hurt.enemyKill = words.Contains("kill");
                hurt.enemyDamageCooldown = 1f;
                Object.Destroy(weapon, 0.5f);
                break;
            }
            case "grab":
                Grabber.grabStrength = Number(words, 1);
                Grabber.StartGrab(Bus.GetComponent<PhysGrabObject>(), Bus.transform.position + Vector3.up * 1.4f);
                s_Pull = Vector3.up * Number(words, 2);
                break;
            case "remove-cart":
                Object.Destroy(ExampleWorld.Level.Cart.gameObject);
                break;
            case "rogue":
            {
                // A bus copy made by a player who is not the master, with the room's session or a stale one.
                string session = words[1] == "stale" ? "3|Level - Depot|Main|1" : (string)PhotonNetwork.CurrentRoom.CustomProperties["TalbeNo.MPSession.v3"];
                PhotonNetwork.Instantiate("TalbeNo.MiniBus.Patrol.v3", new Vector3(0f, 0f, 3f), Quaternion.identity, 0, new object[] { 3, session });
                break;
            }
            case "pause":
                // No frames, so nothing is sent for a while: a silent master.
                Thread.Sleep((int)(Number(words, 1) * 1000f));
                break;
            case "leave":
                PhotonNetwork.Disconnect();
                break;
            case "release":
                Grabber.ReleaseObject();
                break;
            case "change-level":
                RunManager.instance.ChangeLevel(true, false);
                break;
            case "health":
                Say("health " + ExampleWorld.Level.Player.playerHealth.health);
                break;
        }
    }
}
