// The example's world: the game's layers, assets and managers, the main menu with its truck, and
// a level of three rooms, built on the stand-ins the way the game would have them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace ExampleHost
{
    /// <summary>
    /// State here is static and shared, and the steps need an order: Boot (layers, assets, scene
    /// handler, kept managers), then LoadPlugins and the scene loads, and SpawnLocalPlayer only
    /// once the level exists.
    /// </summary>
    public static class ExampleWorld
    {
        /// <summary>
        /// Given to SetBuildScenes and matched by the sceneLoaded handler in Boot; a scene loaded
        /// under any other name gets nothing built.
        /// </summary>
        public const string MenuScene = "Main Menu";
        public const string LevelScene = "Main";
        public const float FrameTime = 1f / 60f;
        public static readonly string[] LevelNames = { "Level - Depot", "Level - Yard" };
        /// <summary>Rooms along +Z: name, first and last z. All are 12 m wide (x from -6 to 6).</summary>
        public static readonly (string Name, float ZMin, float ZMax)[] Rooms =
        {
            ("Start Room", -6f, 6f), ("Hall", 6f, 22f), ("Storage", 22f, 34f)
        };
        public const float HalfWidth = 6f;
        /// <summary>
        /// The doorway spans x −1.2 to 1.2; BuildLevel derives the wall segments, the doorway nav
        /// patch and the 2.3 m door from it.
        /// </summary>
        public const float DoorwayHalfWidth = 1.2f;
        /// <summary>
        /// 3 m into the start room; in a room, SpawnLocalPlayer adds 1.5 m to x for each actor
        /// number above 1.
        /// </summary>
        public static readonly Vector3 PlayerStart = new Vector3(0f, 0f, -3f);
        public static readonly Vector3 CartStart = new Vector3(3f, 0f, 15f);

        /// <summary>
        /// Made once by RegisterAssets and shared by every box and smoke system, so nothing can be
        /// built before Boot.
        /// </summary>
        private static Mesh s_Cube;
        private static Material s_Paint;
        private static Material s_Smoke;
        private static GameObject s_Avatar;
        private static GameObject s_Orb;
        /// <summary>
        /// Started when the class initializes and, like s_Frames, never reset, so RunPaced keeps
        /// pace over the whole process rather than one Boot.
        /// </summary>
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static long s_Frames;

        public static bool Multiplayer { get; private set; }
        public static GameObject PluginHost { get; private set; }
        public static LevelObjects Level { get; private set; }

        /// <summary>What the level builder made, for a host that acts in the level.</summary>
        public sealed class LevelObjects
        {
            /// <summary>
            /// Set by SpawnLocalPlayer, which in multiplayer may run after the build (from
            /// JoinRoom), so it can be null in the meantime.
            /// </summary>
            public PlayerAvatar Player;
            public Rigidbody Door;
            public PhysGrabCart Cart;
            public readonly List<RoomVolume> Rooms = new List<RoomVolume>();
        }

        /// <summary>Starts the engine over: layers, scenes, the game's assets and its kept managers.</summary>
        public static void Boot(int seed, bool multiplayer)
        {
            EngineHost.Reset();
            UnityEngine.Random.InitState(seed);
            Multiplayer = multiplayer;
            string[] layers = { "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject", "RoomVolume", "PlayerOnlyCollision" };
            // The custom layers take indices 8 to 14 in this order (Player 8, RoomVolume 13);
            // RegisterAssets and the builders look them up by name.
            for (int i = 0; i < layers.Length; i++) EngineHost.DefineLayer(8 + i, layers[i]);
            EngineHost.SetBuildScenes(MenuScene, LevelScene);
            RegisterAssets();
            // Scenes start empty: this handler builds the menu or the level from code whenever one
            // loads.
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (scene.name == MenuScene) BuildMenu();
                else if (scene.name == LevelScene) BuildLevel();
            };

            var managers = new GameObject("Managers");
            Object.DontDestroyOnLoad(managers);
            managers.AddComponent<GameManager>().gameMode = multiplayer ? 1 : 0;
            // ViewID 1 is fixed below 500, where PhotonNetwork starts numbering room objects, and
            // below the per-actor ranges of 1000, so ids handed out at run time never collide with
            // it.
            managers.AddComponent<PhotonView>().ViewID = 1;
            RunManager run = managers.AddComponent<RunManager>();
            foreach (string levelName in LevelNames) run.levels.Add(new Level { name = levelName });
            run.levelCurrent = run.levels[0];
            managers.AddComponent<AssetManager>().enemyValuableMedium = s_Orb;
            managers.AddComponent<NetworkManager>();
        }

        /// <summary>Loads the plug-ins like the mod loader: every [BepInPlugin] class in the
        /// plug-in's file, each added to one kept object.</summary>
        public static void LoadPlugins()
        {
            PluginHost = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(PluginHost);
            // Assembly.LoadFrom throws if the file beside the host is missing or is not an
            // assembly.
            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "TalbeNo.dll"));
            // A type is added only if it has [BepInPlugin] and derives from BaseUnityPlugin; a
            // type with just one of the two is skipped.
            foreach (Type type in plugin.GetTypes())
                if (type.GetCustomAttribute<BepInPlugin>() != null && typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    PluginHost.AddComponent(type);
        }

        public static void Run(float seconds)
        {
            // Steps frames back to back with no waiting: 1.5 s gives 90 frames, or 91 if float
            // rounding leaves the sum just under 1.5.
            for (float t = 0f; t < seconds; t += FrameTime) EngineHost.RunFrame(FrameTime);
        }

        /// <summary>Runs one frame, then waits until the clock has caught up, so processes that
        /// share a room run at the same pace.</summary>
        public static void RunPaced()
        {
            EngineHost.RunFrame(FrameTime);
            // Frames stepped by Run are not counted, although their time is on the clock, so after
            // a Run this lags and runs without sleeping until the count catches up.
            s_Frames++;
            // ahead is how many milliseconds the frames lead real time: 120 frames stand for 2000
            // ms, so with 1990 ms elapsed it sleeps 10. When behind, it skips the sleep and the
            // next frames run back to back.
            int ahead = (int)(s_Frames * FrameTime * 1000f - s_Clock.ElapsedMilliseconds);
            if (ahead > 0) Thread.Sleep(ahead);
        }

        /// <summary>The first process hosts the room relay on 127.0.0.1; the others join it at the
        /// address they are given. Returns once in the room, with the local avatar spawned.</summary>
        public static bool JoinRoom(int hostPort, string address)
        {
            // A positive hostPort makes this process the host, which connects to its own relay and
            // ignores the address argument.
            if (hostPort > 0)
            {
                RoomRelay.Start(hostPort);
                address = "127.0.0.1:" + hostPort;
            }
            // address must be host:port: without a ':' there is no parts[1] and this throws, as
            // int.Parse does on a port that is not a number.
            string[] parts = address.Split(':');
            PhotonNetwork.PhotonServerSettings.AppSettings.Server = parts[0];
            PhotonNetwork.PhotonServerSettings.AppSettings.Port = int.Parse(parts[1], CultureInfo.InvariantCulture);
            // Its result is not checked: an unreachable relay leaves InRoom false, so the wait
            // below runs out and the method returns false.
            PhotonNetwork.ConnectUsingSettings();
            // Waits up to 600 paced frames, about 10 s; the welcome that sets InRoom is only
            // applied while frames run.
            for (int i = 0; i < 600 && !PhotonNetwork.InRoom; i++) RunPaced();
            if (!PhotonNetwork.InRoom) return false;
            // A LevelGenerator here means the level was built while this process was not yet in
            // the room, so BuildLevel skipped the avatar and it spawns now; with no level yet,
            // BuildLevel spawns it when the level loads.
            if (LevelGenerator.Instance != null) SpawnLocalPlayer();
            return true;
        }

        /// <summary>The master closes the room once the expected players are in, as the game does
        /// when a run leaves the lobby.</summary>
        public static void CloseRoomWhenFull(int players)
        {
            Room room = PhotonNetwork.CurrentRoom;
            // Only the master acts, and >= also closes a room that holds more than the expected
            // players; with players = 2, the first call after the second join closes it, and later
            // calls find it already closed.
            if (PhotonNetwork.IsMasterClient && room != null && room.IsOpen && room.Players.Count >= players) room.IsOpen = false;
        }

        public static void ShowMainMenu() => SceneManager.LoadScene(MenuScene);

        /// <summary>What the game does from launch to a run: the mod loader loads the plug-ins, the
        /// main menu shows for a moment, then the run's first level loads.</summary>
        public static void StartRun(int seed, bool multiplayer)
        {
            // Boot goes first because everything after it relies on its layers, assets and scene
            // handler; the plug-ins are in place before the menu loads.
            Boot(seed, multiplayer);
            LoadPlugins();
            ShowMainMenu();
            Run(1.5f);
            StartLevel();
        }

        /// <summary>
        /// LoadScene's default single mode unloads the menu; only DontDestroyOnLoad objects, such
        /// as the managers and the plug-in host, carry over.
        /// </summary>
        public static void StartLevel() => SceneManager.LoadScene(LevelScene);

        // ---- assets ----

        private static AudioClip Clip(string name, float seconds, float pitch)
        {
            const int rate = 22050;
            // A mono sine at 22050 samples a second with a peak of 0.5: sample i is
            // 0.5·sin(2π·pitch·i/22050); 0.2 s truncates to 4410 samples.
            var data = new float[(int)(rate * seconds)];
            for (int i = 0; i < data.Length; i++) data[i] = Mathf.Sin(2f * Mathf.PI * pitch * i / rate) * 0.5f;
            AudioClip clip = AudioClip.Create(name, data.Length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static Sound Sound(string name, float seconds, float pitch) =>
            new Sound { Sounds = new[] { Clip(name, seconds, pitch) } };

        private static void RegisterAssets()
        {
            // Only bounds are set, a 1 m cube about the origin, which Box stretches through
            // localScale.
            s_Cube = new Mesh { name = "Cube", bounds = new Bounds(Vector3.zero, Vector3.one) };
            s_Paint = new Material(Shader.Find("Standard")) { name = "Truck Paint" };
            s_Smoke = new Material(Shader.Find("Particles/Standard Unlit")) { name = "Smoke" };

            GameObject scooter = EngineHost.CreateAsset("Item Vehicle Semiscooter");
            ItemVehicle vehicle = scooter.AddComponent<ItemVehicle>();
            vehicle.backingUpBeepSound = Sound("Backing Up Beep", 0.2f, 1000f);
            vehicle.impactSoundBig = Sound("Impact Big", 0.6f, 80f);
            vehicle.impactSoundMedium = Sound("Impact Medium", 0.4f, 140f);
            EngineHost.RegisterResource("Items/Item Vehicle Semiscooter", scooter);

            s_Orb = EngineHost.CreateAsset("Valuable Orb Medium");
            s_Orb.layer = LayerMask.NameToLayer("PhysGrabObject");
            s_Orb.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
            s_Orb.AddComponent<Rigidbody>().mass = 1f;
            s_Orb.AddComponent<PhotonView>();
            s_Orb.AddComponent<PhysGrabObject>();
            EngineHost.RegisterResource("Valuables/" + s_Orb.name, s_Orb);

            s_Avatar = EngineHost.CreateAsset("PlayerAvatar");
            s_Avatar.layer = LayerMask.NameToLayer("Player");
            BoxCollider body = s_Avatar.AddComponent<BoxCollider>();
            body.size = new Vector3(0.6f, 1.8f, 0.6f);
            body.center = new Vector3(0f, 0.9f, 0f);
            Rigidbody rb = s_Avatar.AddComponent<Rigidbody>();
            // Kinematic and without gravity, the avatar holds its place;
            // PlayerTumble.TumbleRequest makes it a dynamic body with gravity only while tumbling.
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.mass = 4f;
            rb.linearDamping = 1f;
            PhotonView view = s_Avatar.AddComponent<PhotonView>();
            // The transform view is the only observed component, so it is all PhotonNetwork
            // serializes for an avatar this process owns.
            view.ObservedComponents = new List<Component> { s_Avatar.AddComponent<PhotonTransformView>() };
            s_Avatar.AddComponent<PlayerHealth>();
            Transform vision = Child("Vision", s_Avatar.transform, Vector3.zero);
            vision.gameObject.AddComponent<PlayerVisionTarget>().VisionTransform = Child("Vision Point", vision, new Vector3(0f, 1.5f, 0f));
            Transform tumble = Child("Tumble", s_Avatar.transform, Vector3.zero);
            Transform tumbleHurt = Child("Tumble Hurt", tumble, new Vector3(0f, 0.9f, 0f));
            // Starts inactive: TumbleRequest switches this hurt trigger on only while tumbling,
            // through the hurtCollider link set below.
            tumbleHurt.gameObject.SetActive(false);
            tumbleHurt.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            HurtCollider hurt = tumbleHurt.gameObject.AddComponent<HurtCollider>();
            hurt.enemyDamage = 5;
            hurt.enemyDamageCooldown = 1f;
            tumble.gameObject.AddComponent<PlayerTumble>().hurtCollider = hurt;
            s_Avatar.AddComponent<PhysGrabber>();
            Transform eye = Child("Camera", s_Avatar.transform, new Vector3(0f, 1.6f, 0f));
            eye.gameObject.AddComponent<Camera>();
            // Added after the view, health, vision target and tumble exist, because PlayerAvatar's
            // Awake looks up all four.
            s_Avatar.AddComponent<PlayerAvatar>();
            EngineHost.RegisterResource("PlayerAvatar", s_Avatar);
        }

        private static Transform Child(string name, Transform parent, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }

        private static Transform Box(string name, Transform parent, Vector3 localPosition, Vector3 size)
        {
            Transform box = Child(name, parent, localPosition);
            // Scale sets the box's size, so anything parented under a box would inherit it; every
            // box shares one mesh and the truck paint, so editing either changes them all.
            box.localScale = size;
            box.gameObject.AddComponent<MeshFilter>().sharedMesh = s_Cube;
            box.gameObject.AddComponent<MeshRenderer>().sharedMaterial = s_Paint;
            return box;
        }

        // ---- main menu ----

        /// <summary>The menu truck: 4.5 m long with its front toward its own +X, three shells,
        /// antennas, a dish, side windows, four wheels thin along their axle, two smoke systems.</summary>
        private static void BuildMenu()
        {
            var menu = new GameObject("Main Menu");
            // Placed 8 m along +Z and turned 30° about Y, so the front (local +X) points to about
            // (0.87, 0, −0.5).
            Transform root = Child("Menu Truck", menu.transform, new Vector3(0f, 0f, 8f));
            root.localRotation = Quaternion.Euler(0f, 30f, 0f);
            // Shells 1.5 m long at x 1.5, 0 and −1.5 make the body run from x −2.25 to 2.25, which
            // is the 4.5 m length.
            Transform front = Child("[FRONT SHELL]", root, new Vector3(1.5f, 1.1f, 0f));
            Box("Cabin", front, Vector3.zero, new Vector3(1.5f, 1.6f, 2f));
            // At x 0.8, just past the cabin's 0.75 m half-length, so the panel sits on the front
            // face.
            Transform panel = Box("Front Panel", front, new Vector3(0.8f, 0f, 0f), new Vector3(0.1f, 1.2f, 1.8f));
            Transform middle = Child("[MIDDLE SHELL]", root, new Vector3(0f, 1.2f, 0f));
            Box("Body Middle", middle, Vector3.zero, new Vector3(1.5f, 1.8f, 2f));
            Transform antennaMiddle = Box("Antenna Middle", middle, new Vector3(0f, 1.2f, 0f), new Vector3(0.05f, 0.6f, 0.05f));
            Transform dish = Box("Dish", middle, new Vector3(0.3f, 0.95f, 0.5f), new Vector3(0.4f, 0.1f, 0.4f));
            Transform windowLeft = Box("Window Left", middle, new Vector3(0f, 0.3f, 1.02f), new Vector3(0.8f, 0.5f, 0.04f));
            Transform windowRight = Box("Window Right", middle, new Vector3(0f, 0.3f, -1.02f), new Vector3(0.8f, 0.5f, 0.04f));
            Transform back = Child("[BACK SHELL]", root, new Vector3(-1.5f, 1.2f, 0f));
            Box("Body Back", back, Vector3.zero, new Vector3(1.5f, 1.8f, 2f));
            Transform antennaBack = Box("Antenna Back", back, new Vector3(-0.5f, 1.3f, 0f), new Vector3(0.05f, 0.8f, 0.05f));
            // Each wheel is 0.8 m across and 0.3 m thin along Z, the axle; centred 0.4 m up, it
            // touches y 0.
            foreach ((string name, float x, float z) in new[] { ("Wheel FL", 1.4f, 1f), ("Wheel FR", 1.4f, -1f), ("Wheel BL", -1.4f, 1f), ("Wheel BR", -1.4f, -1f) })
                Box(name, root, new Vector3(x, 0.4f, z), new Vector3(0.8f, 0.8f, 0.3f));

            TruckMenuAnimated truck = root.gameObject.AddComponent<TruckMenuAnimated>();
            truck.frontPanelTransform = panel;
            truck.antennaMiddleTransform = antennaMiddle;
            truck.antennaBackTransform = antennaBack;
            truck.dishTransform = dish;
            truck.windowLeftTransform = windowLeft;
            truck.windowRightTransform = windowRight;
            // Both smoke points are 2 m behind the centre and 2.2 m up, just above the back
            // shell's 2.1 m top, 0.5 m to either side of the centre line.
            truck.particleSkeletonSmokeFirst = Smoke("Smoke First", root, new Vector3(-2f, 2.2f, 0.5f));
            truck.particleSkeletonSmokeLast = Smoke("Smoke Last", root, new Vector3(-2f, 2.2f, -0.5f));
            truck.soundSpeedUp = Sound("Truck Speed Up", 1f, 220f);
            truck.soundLoop = Sound("Truck Loop", 2f, 110f);
            truck.soundLoop.Source = root.gameObject.AddComponent<AudioSource>();
            truck.soundBodyRustleShort01 = Sound("Truck Rustle 01", 0.3f, 600f);
            truck.soundBodyRustleShort02 = Sound("Truck Rustle 02", 0.3f, 500f);
            truck.soundSwerveFast01 = Sound("Truck Swerve", 0.5f, 900f);
            truck.soundSlowDown = Sound("Truck Slow Down", 0.8f, 180f);
            truck.soundSkeletonHit = Sound("Truck Hit", 0.4f, 90f);
        }

        private static ParticleSystem Smoke(string name, Transform parent, Vector3 localPosition)
        {
            ParticleSystem smoke = Child(name, parent, localPosition).gameObject.AddComponent<ParticleSystem>();
            smoke.GetComponent<ParticleSystemRenderer>().sharedMaterial = s_Smoke;
            return smoke;
        }

        // ---- level ----

        private static BoxCollider Solid(string name, Transform parent, Vector3 center, Vector3 size, string layer = "Default")
        {
            // A collider only, with no mesh; scale stays at 1, so size is in metres. The layer
            // must be Default or one that Boot defined.
            Transform t = Child(name, parent, center);
            t.gameObject.layer = LayerMask.NameToLayer(layer);
            BoxCollider box = t.gameObject.AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }

        private static void BuildLevel()
        {
            Level = new LevelObjects();
            UnityEngine.AI.NavMesh.RemoveAllNavMeshData();
            var level = new GameObject("Level");
            level.AddComponent<GameDirector>();
            EnemyDirector director = level.AddComponent<EnemyDirector>();
            foreach (string enemy in new[] { "Enemy - Gnome", "Enemy - Duck" }) director.enemiesDifficulty1.Add(new EnemySetup { name = enemy });
            foreach (string enemy in new[] { "Enemy - Hunter", "Enemy - Robe" }) director.enemiesDifficulty2.Add(new EnemySetup { name = enemy });
            foreach (string enemy in new[] { "Enemy - Head" }) director.enemiesDifficulty3.Add(new EnemySetup { name = enemy });
            level.AddComponent<PlayerController>();
            level.AddComponent<CameraUtils>();
            level.AddComponent<PostProcessing>();
            level.AddComponent<RenderTextureMain>();

            // The outer walls need the rooms in order and touching end to end: zStart −6 and zEnd
            // 34 give 40 m centred at z 14.
            float zStart = Rooms[0].ZMin, zEnd = Rooms[Rooms.Length - 1].ZMax;
            float length = zEnd - zStart, middle = (zStart + zEnd) * 0.5f;
            // Walls are 0.3 m thick and centred 0.15 m outside the edge, so the inner face lies on
            // the edge (x −6 here). At 3 m tall and centred at 1.5, they stand on y 0, and the
            // extra 0.6 m covers the end walls.
            Solid("Wall West", level.transform, new Vector3(-HalfWidth - 0.15f, 1.5f, middle), new Vector3(0.3f, 3f, length + 0.6f));
            Solid("Wall East", level.transform, new Vector3(HalfWidth + 0.15f, 1.5f, middle), new Vector3(0.3f, 3f, length + 0.6f));
            Solid("Wall South", level.transform, new Vector3(0f, 1.5f, zStart - 0.15f), new Vector3(2f * HalfWidth, 3f, 0.3f));
            Solid("Wall North", level.transform, new Vector3(0f, 1.5f, zEnd + 0.15f), new Vector3(2f * HalfWidth, 3f, 0.3f));

            for (int r = 0; r < Rooms.Length; r++)
            {
                (string name, float zMin, float zMax) = Rooms[r];
                float zc = (zMin + zMax) * 0.5f, len = zMax - zMin;
                var module = new GameObject("Module - " + name);
                Module moduleComponent = module.AddComponent<Module>();
                // Centred 0.25 m down and 0.5 m thick, so the floor's top is at y 0.
                Solid("Floor", module.transform, new Vector3(0f, -0.25f, zc), new Vector3(2f * HalfWidth, 0.5f, len));
                BoxCollider volume = Solid("Room Volume", module.transform, new Vector3(0f, 1.5f, zc), new Vector3(2f * HalfWidth, 3f, len), "RoomVolume");
                volume.isTrigger = true;
                RoomVolume room = volume.gameObject.AddComponent<RoomVolume>();
                room.Module = moduleComponent;
                // Rooms are added in order, so Level.Rooms matches Rooms by index. The nav surface
                // below leaves 0.6 m on each side, which is 10.8 by 14.8 m for the hall.
                Level.Rooms.Add(room);
                // The walkable surface keeps an agent's radius off the walls.
                EngineHost.AddNavMeshSurface(new Vector3(0f, 0f, zc), 2f * HalfWidth - 1.2f, len - 1.2f);
                // Five points per room: the centre, and x ±3.5 at a quarter and at three quarters
                // of the length; in the hall these are z 14, 10 and 18.
                foreach ((float x, float fz) in new[] { (0f, 0.5f), (-3.5f, 0.25f), (3.5f, 0.25f), (-3.5f, 0.75f), (3.5f, 0.75f) })
                {
                    LevelPoint point = Child("Level Point", module.transform, new Vector3(x, 0f, zMin + len * fz)).gameObject.AddComponent<LevelPoint>();
                    point.Room = room;
                    point.inStartRoom = r == 0;
                }
                if (r == 0) continue;
                // The wall toward the previous room, with a doorway in its middle.
                float halfSegment = (HalfWidth - DoorwayHalfWidth) * 0.5f;
                // halfSegment is (6 − 1.2) / 2 = 2.4, so each segment is 4.8 m wide and centred at
                // x ±3.6, covering ±1.2 to ±6 and leaving the doorway open.
                Solid("Wall", module.transform, new Vector3(-HalfWidth + halfSegment, 1.5f, zMin), new Vector3(2f * halfSegment, 3f, 0.3f));
                Solid("Wall", module.transform, new Vector3(HalfWidth - halfSegment, 1.5f, zMin), new Vector3(2f * halfSegment, 3f, 0.3f));
                // A 1.3 by 1.4 m patch across the doorway: the room surfaces stop 0.6 m short of
                // the boundary, so the patch's 0.7 m half-depth overlaps each by 0.1 m and joins
                // them.
                EngineHost.AddNavMeshSurface(new Vector3(0f, 0f, zMin), 2f * DoorwayHalfWidth - 1.1f, 1.4f);
            }

            // The hinged door between the hall and the storage room.
            Transform door = Solid("Door", Level.Rooms[2].transform.parent, new Vector3(0f, 1.1f, Rooms[2].ZMin), new Vector3(2f * DoorwayHalfWidth - 0.1f, 2.2f, 0.08f), "PhysGrabObjectHinge").transform;
            // The door above is a 2.3 m by 2.2 m slab in the doorway at z 22, parented to the
            // storage module with scale 1. Gravity is off, so only pushes turn it.
            Rigidbody doorBody = door.gameObject.AddComponent<Rigidbody>();
            doorBody.useGravity = false;
            doorBody.mass = 2f;
            doorBody.angularDamping = 2f;
            HingeJoint hinge = door.gameObject.AddComponent<HingeJoint>();
            // x −1.15 is the door's west edge (half of 2.3 m), so the door swings about that edge.
            hinge.anchor = new Vector3(-DoorwayHalfWidth + 0.05f, 0f, 0f);
            hinge.axis = Vector3.up;
            door.gameObject.AddComponent<DirtFinderMapDoor>();
            Level.Door = doorBody;

            Level.Cart = BuildCart(level.transform);
            // Added last; JoinRoom checks LevelGenerator.Instance to tell whether the level is
            // already built.
            level.AddComponent<LevelGenerator>();
            // In multiplayer the avatar waits for the room, which hands out its network id.
            if (!Multiplayer || PhotonNetwork.InRoom) SpawnLocalPlayer();
        }

        private static PhysGrabCart BuildCart(Transform parent)
        {
            Transform cart = Child("C.A.R.T.", parent, CartStart);
            // Turned 180°, so the handle at local z −1 lands 1 m toward +Z, at world z 16.
            cart.localRotation = Quaternion.Euler(0f, 180f, 0f);
            cart.gameObject.layer = LayerMask.NameToLayer("PhysGrabObjectCart");
            BoxCollider box = cart.gameObject.AddComponent<BoxCollider>();
            box.size = new Vector3(1.2f, 0.9f, 1.8f);
            box.center = new Vector3(0f, 0.45f, 0f);
            Rigidbody rb = cart.gameObject.AddComponent<Rigidbody>();
            rb.mass = 4f;
            rb.linearDamping = 0.5f;
            rb.angularDamping = 2f;
            PhotonView view = cart.gameObject.AddComponent<PhotonView>();
            // Fixed at 2, so every process gives the scene cart the same id, below 500 and apart
            // from the managers' 1.
            view.ViewID = 2;
            view.ObservedComponents = new List<Component> { cart.gameObject.AddComponent<PhotonTransformView>() };
            cart.gameObject.AddComponent<PhysGrabObject>();
            PhysGrabCart grabCart = cart.gameObject.AddComponent<PhysGrabCart>();
            grabCart.handlePoint = Child("Handle", cart, new Vector3(0f, 0.9f, -1f));
            grabCart.cartGrabPoint = grabCart.handlePoint;
            grabCart.physMaterialSlippery = new PhysicsMaterial { name = "Slippery", dynamicFriction = 0f };
            return grabCart;
        }

        public static void SpawnLocalPlayer()
        {
            Vector3 start = PlayerStart;
            GameObject avatar;
            if (Multiplayer && PhotonNetwork.InRoom)
            {
                // Each player spawns its own avatar; the room gives every process a copy.
                start.x += 1.5f * (PhotonNetwork.LocalPlayer.ActorNumber - 1);
                // With the 1.5 m shift, actor 1 starts at x 0, actor 2 at 1.5 and actor 3 at 3, so
                // avatars do not overlap.
                avatar = PhotonNetwork.Instantiate("PlayerAvatar", start, Quaternion.identity, 0, null);
            }
            else avatar = Object.Instantiate(s_Avatar, start, Quaternion.identity);
            // Needs a built level, since CameraUtils.Instance and Level come from BuildLevel; this
            // is why JoinRoom calls it only once a LevelGenerator exists.
            CameraUtils.Instance.MainCamera = avatar.GetComponentInChildren<Camera>();
            Level.Player = avatar.GetComponent<PlayerAvatar>();
        }
    }
}
