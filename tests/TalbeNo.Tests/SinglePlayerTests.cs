/*
 * These tests drive the example world through single-player levels and check the bus's behaviour
 * from its log lines and scene state. The areas covered are the director's medium slot, spawn
 * aborts, patrolling, recovery when stuck or off the navmesh, charges at the player that end
 * against a wall, a floor edge or a cart, investigating noises, and pushing doors. Each test owns
 * a World in a using block so it is disposed afterwards. Time only advances through Run, RunUntil
 * or RunUntilLog. World.Bus is static and is read after the level has run.
 */
using System.Linq;
using ExampleHost;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace TalbeNo.Tests
{
    /// <summary>The bus in a single-player level of the example's world.</summary>
    public class SinglePlayerTests
    {
        /// <summary>
        /// This searches the bus's children, inactive ones included, and takes the first component
        /// whose object has the given name. First throws if none matches, so a renamed part fails
        /// the test here.
        /// </summary>
        private static T Part<T>(string name) where T : Component =>
            World.Bus.GetComponentsInChildren<T>(true).First(c => c.name == name);

        [Fact]
        public void DirectorSlotSpawnsTheBusAwayFromThePlayer()
        {
            using var world = new World();
            GameObject bus = world.StartLevelWithBus();
            Assert.Contains("medium enemy slot taken by the mini bus level=Level - Depot", world.Log);
            EnemyDirector director = EnemyDirector.instance;
            // Right after the spawn the enemy list holds no difficulty-2 enemy, because the bus
            // took that slot.
            Assert.DoesNotContain(director.enemyList, director.enemiesDifficulty2.Contains);
            Assert.InRange(Vector3.Distance(bus.transform.position, ExampleWorld.PlayerStart), 12f, 40f);
            Assert.True(bus.GetComponent<NavMeshAgent>().isOnNavMesh);

            // One roll per level: the next medium pick is the game's own.
            director.PickEnemies(director.enemiesDifficulty2);
            Assert.Contains(director.enemyList, director.enemiesDifficulty2.Contains);
            // The slot message appears exactly once, so the second pick did not roll for the bus
            // again.
            Assert.Equal(1, world.Count("medium enemy slot"));
        }

        [Fact]
        public void WithoutTheSlotNoBusSpawns()
        {
            // With NoBusSeed the slot is left to the game, so no spawn is attempted at all.
            using var world = new World(World.NoBusSeed);
            ExampleWorld.StartLevel();
            world.Run(3f);
            Assert.Contains("medium enemy slot left to the game", world.Log);
            Assert.DoesNotContain("SPAWN", world.Log);
            Assert.Null(World.Bus);
        }

        [Theory]
        [InlineData("points", "SPAWN ABORTED: LevelGenerator.LevelPathPoints is empty. Nothing spawned.")]
        [InlineData("navmesh", "SPAWN ABORTED: none of 15 path point(s) has navmesh within 2 m. Nothing spawned.")]
        public void SpawnAbortsWithoutPathPointsOrNavmesh(string removed, string expected)
        {
            using var world = new World();
            ExampleWorld.StartLevel();
            // "points" destroys every LevelPoint, inactive ones too, which leaves the path point
            // list empty. Any other value removes all navmesh data instead, so the 15 points
            // remain but none has navmesh within 2 m.
            if (removed == "points")
                foreach (LevelPoint point in Object.FindObjectsByType<LevelPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    Object.DestroyImmediate(point.gameObject);
            else NavMesh.RemoveAllNavMeshData();
            world.Run(3f);
            Assert.Contains(expected, world.Log);
            Assert.Null(World.Bus);
        }

        [Fact]
        public void BusPatrolsWithSteeringWheelsDustAndEngine()
        {
            using var world = new World();
            GameObject bus = world.StartLevelWithBus();
            // The cart is removed so it cannot stop or block the bus during the test.
            World.RemoveCart();
            Transform wheel = Part<Transform>("Wheel BL");
            Quaternion rest = wheel.localRotation;
            // The move log is awaited before the steer log, and the wheel is compared against the
            // rotation captured before any movement.
            world.RunUntilLog("[TalbeNo] MOVE moved=", 5f);
            world.RunUntilLog("[TalbeNo] STEER deg=", 10f);
            Assert.Contains("onNavMesh=True hasPath=True", world.Log);
            // A turn of more than 1 degree counts as steering.
            Assert.True(Quaternion.Angle(rest, wheel.localRotation) > 1f);
            Assert.True(Part<AudioSource>("Driving loop").isPlaying);
            Assert.Contains(bus.GetComponentsInChildren<ParticleSystem>(), p => p.name.StartsWith("Wheel dust") && p.isEmitting);
        }

        [Fact]
        public void StuckBusPicksAnotherPatrolTarget()
        {
            using var world = new World();
            GameObject bus = world.StartLevelWithBus();
            World.RemoveCart();
            world.RunUntilLog("[TalbeNo] MOVE moved=", 5f);
            NavMeshAgent agent = bus.GetComponent<NavMeshAgent>();
            // Something holds the bus where it is: it makes no progress toward its target.
            agent.isStopped = true;
            // The remaining distance is captured at the moment of stopping, so a later change
            // shows that a new target was chosen.
            float remaining = agent.remainingDistance;
            // Progress is checked every 1.5 s; each check without any picks a new random target.
            world.Run(6.1f);
            Assert.True(agent.hasPath);
            // The values are compared to 2 decimal places, so the distance must really change.
            Assert.NotEqual(remaining, agent.remainingDistance, 2);
        }

        [Fact]
        public void BusOffTheNavmeshWarpsBackToItsSpawn()
        {
            using var world = new World();
            GameObject bus = world.StartLevelWithBus();
            Vector3 spawn = bus.transform.position;
            world.Run(1f);
            // The bus is moved to a point this test expects to be off the navmesh, which triggers
            // the diagnosis.
            bus.transform.position = new Vector3(9f, 0f, 20f);
            world.RunUntilLog("DIAGNOSIS: agent is not on a NavMesh", 1f);
            // One more tenth of a second lets the warp take place before the position is checked.
            world.Run(0.1f);
            Assert.True(bus.GetComponent<NavMeshAgent>().isOnNavMesh);
            // The warp must land within 1 m of the recorded spawn point.
            Assert.InRange(Vector3.Distance(bus.transform.position, spawn), 0f, 1f);
        }

        [Fact]
        public void PlayerInTheBeamIsAimedAtFlashedChargedAndHitOnce()
        {
            using var world = new World();
            world.StartLevelWithBus();
            World.RemoveCart();
            World.FaceOff(0f, 7.5f, 13.5f);
            // The expected order is: sighted with the headlight on, then the flash with bloom
            // blinding, then the aim completes, then recovering with blinding off, then recovered.
            world.RunUntilLog("(player sighted)", 1f);
            Light headlight = Part<Light>("Headlight");
            Assert.True(headlight.enabled);
            world.RunUntilLog("FLASH player staggered", 1f);
            Assert.True(PostProcessing.Instance.bloomBlinding);
            world.RunUntilLog("(aim complete)", 1f);
            world.RunUntilLog("-> Recovering", 3f);
            Assert.False(PostProcessing.Instance.bloomBlinding);
            world.RunUntilLog("(recovered after braking)", 3f);
            // Across the whole charge the player is hit exactly once for 20 damage, leaving 80
            // health, and the bus is never stunned.
            Assert.Equal(1, world.Count("HIT player damage=20"));
            Assert.Equal(80, World.Player.playerHealth.health);
            Assert.DoesNotContain("Stunned", world.Log);
        }

        [Fact]
        public void ChargeIntoAWallStunsTheBusWithRepairFlamesForFiveSeconds()
        {
            using var world = new World();
            world.StartLevelWithBus();
            World.RemoveCart();
            World.FaceOff(3f, 12f, 18f);
            world.RunUntilLog("-> Stunned (wall impact: Wall)", 4f);
            // The stun start time is recorded so the 5 s duration can be measured.
            float stunnedAt = Time.time;
            // Some active AudioSource must be playing the "Impact Big" clip at the moment of the
            // stun.
            Assert.Contains(Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None),
                s => s.clip != null && s.clip.name == "Impact Big" && s.isPlaying);
            world.Run(0.5f);
            Assert.True(Part<ParticleSystem>("Window repair flame left").isEmitting);
            world.RunUntilLog("(stun expired)", 6f);
            // The window of 4.9 to 5.2 s allows for the frame steps of RunUntilLog.
            Assert.InRange(Time.time - stunnedAt, 4.9f, 5.2f);
            Assert.False(Part<ParticleSystem>("Window repair flame left").isEmitting);
        }

        [Fact]
        public void FloorEdgeEndsAChargeWithoutAStun()
        {
            using var world = new World();
            world.StartLevelWithBus();
            World.RemoveCart();
            // The hall's floor now ends at z = 14; the walkable surface still goes on.
            BoxCollider floor = GameObject.Find("Module - Hall").transform.Find("Floor").GetComponent<BoxCollider>();
            // A box 8 deep and 0.5 high, centred at z 10 and y -0.25, spans z 6 to 14 with its top
            // at y 0.
            floor.size = new Vector3(12f, 0.5f, 8f);
            floor.transform.position = new Vector3(0f, -0.25f, 10f);
            World.FaceOff(0f, 7.5f, 12.5f);
            world.RunUntilLog("-> Recovering (braked at floor edge)", 4f);
            Assert.DoesNotContain("Stunned", world.Log);
            // The bus position plus 1.125 must not pass 14.1, which is 0.1 beyond where the floor
            // ends.
            Assert.True(World.Bus.transform.position.z + 1.125f <= 14.1f);
        }

        [Fact]
        public void ChargeIntoACartPushesIt()
        {
            using var world = new World();
            world.StartLevelWithBus();
            PhysGrabCart cart = ExampleWorld.Level.Cart;
            cart.isSmallCart = true;
            cart.transform.SetPositionAndRotation(new Vector3(0f, 0f, 12f), Quaternion.identity);
            // The cart sits at z 12, in the charge's path.
            World.FaceOff(0f, 7.5f, 15f);
            world.RunUntilLog("-> Recovering (charge stopped by C.A.R.T.)", 4f);
            // The cart must move forward along +z faster than 1 m/s, and the charge must end
            // without a stun.
            Assert.True(cart.GetComponent<Rigidbody>().linearVelocity.z > 1f);
            Assert.DoesNotContain("Stunned", world.Log);
        }

        [Fact]
        public void LoudNoiseSendsTheBusToScanIt()
        {
            using var world = new World();
            world.StartLevelWithBus();
            World.RemoveCart();
            World.PlaceBus(new Vector3(0f, 0f, 12f), 0f);
            // The noise is at (3, 0, 17) with radius 5, while the bus stands at (0, 0, 12).
            EnemyDirector.instance.SetInvestigate(new Vector3(3f, 0f, 17f), 5f);
            world.RunUntilLog("(heard a loud noise)", 0.1f);
            Assert.True(Part<Light>("Headlight").enabled);
            world.RunUntilLog("(finished scanning the noise)", 8f);
            // Scanning ends with the bus within 1 m of the noise.
            Assert.InRange(Vector3.Distance(World.Bus.transform.position, new Vector3(3f, 0f, 17f)), 0f, 1f);
        }

        [Theory]
        [InlineData(4f, 12f, 2f)]   // too small a noise
        [InlineData(4f, 9f, 5f)]    // too near
        [InlineData(4f, 16f, 5f)]   // beyond 1.4 times its radius
        [InlineData(4f, 4.5f, 3f)]  // behind a wall: the route through the doorway is too long
        [InlineData(9f, 8f, 10f)]   // off the walkable surface
        public void NoisesTheBusCannotUseAreIgnored(float x, float z, float radius)
        {
            using var world = new World();
            world.StartLevelWithBus();
            World.RemoveCart();
            // Every case uses this same bus position, at (4, 0, 8), for its distance and route
            // checks.
            World.PlaceBus(new Vector3(4f, 0f, 8f), 0f);
            world.Run(0.05f);
            EnemyDirector.instance.SetInvestigate(new Vector3(x, 0f, z), radius);
            world.Run(0.5f);
            // Half a second is enough for an accepted noise to log Investigate, so its absence
            // means the noise was ignored.
            Assert.DoesNotContain("Investigate", world.Log);
        }

        [Fact]
        public void BusPushesTheHingedDoorOpenAndRestoresItsCollision()
        {
            using var world = new World();
            world.StartLevelWithBus();
            World.RemoveCart();
            Rigidbody door = ExampleWorld.Level.Door;
            Collider panel = door.GetComponent<Collider>();
            Collider hull = World.Bus.GetComponent<BoxCollider>();
            World.PlaceBus(new Vector3(0f, 0f, 17f), 0f);
            EnemyDirector.instance.SetInvestigate(new Vector3(0f, 0f, 27f), 8f);
            // While the bus pushes the door, collision between the hull and the door panel is
            // ignored.
            world.RunUntil(() => Physics.GetIgnoreCollision(hull, panel), 3f, "the door's collision to be ignored");
            world.RunUntil(() => World.Bus.transform.position.z > 24f, 6f, "the bus to pass the door");
            // The door must swing more than 30 degrees from its closed rotation.
            Assert.True(Quaternion.Angle(Quaternion.identity, door.rotation) > 30f);
            world.RunUntilLog("(finished scanning the noise)", 6f);
            EnemyDirector.instance.SetInvestigate(new Vector3(3f, 0f, 31f), 8f);
            // After a second noise sends the bus on past the door, the ignored collision must be
            // restored within 6 s.
            world.RunUntil(() => !Physics.GetIgnoreCollision(hull, panel), 6f, "the door's collision to be restored");
        }
    }
}
