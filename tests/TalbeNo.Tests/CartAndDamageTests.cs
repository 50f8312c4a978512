/*
 * Drives a simulated level through World. Each test builds its own World in a using block and
 * starts a level with the bus. It then moves time with Run, RunUntil or RunUntilLog and asserts on
 * the log text and on component state. Grabber, Weapon and Pull are the shared levers: Grabber
 * finds the player's PhysGrabber, Weapon drops a damaging trigger above the bus, and Pull keeps a
 * grab pulling frame by frame. The tests cover towing and parking the cart, unhitching it by hand,
 * carts that are skipped or given up, lifting and landing the bus, engine damage from weapons and
 * thrown objects, and death.
 */
using System.Linq;
using ExampleHost;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace TalbeNo.Tests
{
    /// <summary>Cart towing, carrying, engine damage and death.</summary>
    public class CartAndDamageTests
    {
        /// <summary>
        /// This is read again on every use rather than cached, so each call finds the PhysGrabber
        /// under whatever World.Player is at that moment; Pull reads it several times per frame.
        /// </summary>
        private static PhysGrabber Grabber => World.Player.GetComponentInChildren<PhysGrabber>();

        /// <summary>A weapon swing: a damaging volume put over the bus for one moment.</summary>
        private static HurtCollider Weapon(int damage, bool kill = false, bool stun = false)
        {
            var weapon = new GameObject("Weapon");
            // The weapon is placed 0.7 m above where the bus is when this runs. It is not
            // parented, so it stays put if the bus moves away.
            weapon.transform.position = World.Bus.transform.position + Vector3.up * 0.7f;
            weapon.AddComponent<BoxCollider>().isTrigger = true;
            HurtCollider hurt = weapon.AddComponent<HurtCollider>();
            hurt.enemyDamage = damage;
            hurt.enemyKill = kill;
            hurt.enemyStun = stun;
            // The tests' logs show the engine starting at 120 hp and weapon damage halved outside
            // the vulnerable states. For damage 30, the first hit logs 15 (hp 105), and a second
            // full 30 (hp 75) lands once the bus is stunned, within the 1.2 s the test allows
            // after this 1 s cooldown.
            hurt.enemyDamageCooldown = 1f;
            return hurt;
        }

        /// <summary>Holds the grab and pulls it toward a point that keeps the same offset from it.</summary>
        private static void Pull(World world, Vector3 offset, float seconds)
        {
            // Runs one frame per FrameTime step until the summed time reaches seconds, so the
            // frame count is seconds / FrameTime rounded up, and float sums can add one more
            // frame.
            for (float t = 0f; t < seconds; t += ExampleWorld.FrameTime)
            {
                // The target is rebuilt from the grab point every frame, so it moves with the
                // object and the pull never settles. If the grab has been lost, the frame still
                // runs with the puller left where it was.
                if (Grabber.physGrabPoint != null) Grabber.physGrabPointPullerPosition = Grabber.physGrabPoint.position + offset;
                world.Run(ExampleWorld.FrameTime);
            }
        }

        [Fact]
        public void BusTowsTheCartToAnotherRoomAndParksIt()
        {
            using var world = new World();
            GameObject bus = world.StartLevelWithBus();
            PhysGrabCart cart = ExampleWorld.Level.Cart;
            // Each stage of the tow has to appear in the log within its own time limit, given as
            // the second argument.
            world.RunUntilLog("-> ApproachCart (large C.A.R.T. sighted)", 5f);
            world.RunUntilLog("-> AlignCart", 10f);
            world.RunUntilLog("-> ReverseToCart", 10f);
            // First throws if the bus has no child AudioSource named "Reverse beep", so a missing
            // source fails the test rather than timing out.
            world.RunUntil(() => bus.GetComponentsInChildren<AudioSource>().First(s => s.name == "Reverse beep").isPlaying, 2f, "the reverse beep");
            world.RunUntilLog("-> TowCart (cart hitched, route away from player)", 10f);
            // Hitching shows up as a ConfigurableJoint added to the cart.
            Assert.NotNull(cart.GetComponent<ConfigurableJoint>());
            Assert.True(bus.GetComponentsInChildren<AudioSource>().First(s => s.name == "Coupler").isPlaying);
            world.RunUntilLog("-> LeaveCart (cart parked in Module - Storage", 20f);
            // Checks that the parked cart lies past the ZMin edge of the room at index 2.
            Assert.True(cart.transform.position.z > ExampleWorld.Rooms[2].ZMin);
            // One more tenth of a second runs before checking that the joint is gone, so its
            // removal need not happen in the same frame as the log line.
            world.Run(0.1f);
            Assert.Null(cart.GetComponent<ConfigurableJoint>());
            world.RunUntilLog("(left the cart behind)", 10f);
        }

        [Fact]
        public void PlayerPullingTheTowedCartHardTakesItOffTheHitch()
        {
            using var world = new World();
            GameObject bus = world.StartLevelWithBus();
            PhysGrabCart cart = ExampleWorld.Level.Cart;
            world.RunUntilLog("-> TowCart", 30f);
            // The tow runs for half a second before the player grabs the cart's handle, and
            // StartGrab must accept the grab or the test stops.
            world.Run(0.5f);
            Assert.True(Grabber.StartGrab(cart.GetComponent<PhysGrabObject>(), cart.handlePoint.position));
            // The pull direction is bus-to-handle flattened onto the ground. Because y is zeroed
            // before normalising, a handle at (2, 1, -3) from the bus gives a pull along (2, 0,
            // -3)/√13, set 3 m out.
            Vector3 outward = cart.handlePoint.position - bus.transform.position;
            outward.y = 0f;
            Pull(world, outward.normalized * 3f, 1f);
            Assert.Contains("-> LeaveCart (player pulled C.A.R.T. off the hitch)", world.Log);
            world.Run(0.1f);
            Assert.Null(cart.GetComponent<ConfigurableJoint>());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SmallOrHeldCartsAreNeverTowed(bool small)
        {
            using var world = new World();
            world.StartLevelWithBus();
            PhysGrabCart cart = ExampleWorld.Level.Cart;
            // There are two ways to rule the cart out: marking it small, or having the player
            // already hold it. In neither case may the bus start approaching within 15 s.
            if (small) cart.isSmallCart = true;
            else Grabber.StartGrab(cart.GetComponent<PhysGrabObject>(), cart.handlePoint.position);
            world.Run(15f);
            Assert.DoesNotContain("ApproachCart", world.Log);
        }

        [Fact]
        public void CartThatCannotTurnIsGivenUpAfterThreeStages()
        {
            using var world = new World();
            world.StartLevelWithBus();
            // Such heavy angular damping keeps the cart from turning, so every alignment attempt
            // fails. The wait ends only when the log holds exactly two retries plus the give-up to
            // Patrol: the three stages of the test's name.
            ExampleWorld.Level.Cart.GetComponent<Rigidbody>().angularDamping = 10000f;
            world.RunUntil(() => world.Count("trying another side") == 2 && world.Log.Contains("-> Patrol (C.A.R.T. alignment blocked"), 60f,
                "two retries and a give-up");
            Assert.DoesNotContain("TowCart", world.Log);
        }

        [Fact]
        public void StrongGrabLiftsTheBusAndLettingGoLandsIt()
        {
            using var world = new World();
            GameObject bus = world.StartLevelWithBus();
            World.RemoveCart();
            World.PlaceBus(new Vector3(3f, 0f, 15f), 0f);
            World.PlacePlayer(new Vector3(0f, 0f, 15f), 90f);
            // Grip strength 1.2 is what lets this grab lift the bus.
            // GrabUnderTheCarryCapacityNeverLiftsTheBus pulls with the default strength for 2 s
            // and never reaches Carried.
            Grabber.grabStrength = 1.2f;
            Assert.True(Grabber.StartGrab(bus.GetComponent<PhysGrabObject>(), bus.transform.position + Vector3.up * 1.4f));
            // The lift is not instant: after 0.45 s of pulling the bus is still not Carried, and
            // after 0.65 s in all it is.
            Pull(world, Vector3.up * 2.5f, 0.45f);
            Assert.DoesNotContain("Carried", world.Log);
            Pull(world, Vector3.up * 2.5f, 0.2f);
            Assert.Contains("-> Carried (grabbed)", world.Log);
            Pull(world, Vector3.up * 2.5f, 1f);
            Rigidbody body = bus.GetComponent<Rigidbody>();
            // While carried, the body is dynamic. After landing it is kinematic again, back on the
            // NavMesh and within 5 cm of the floor.
            Assert.False(body.isKinematic);
            Assert.True(bus.transform.position.y > 0.5f);
            Assert.True(bus.GetComponentsInChildren<ParticleSystem>().First(p => p.name == "Window smoke").isEmitting);

            // Letting go must start Landing within half a second and reach Patrol within five
            // seconds more.
            Grabber.ReleaseObject();
            world.RunUntilLog("-> Landing (released)", 0.5f);
            world.RunUntilLog("-> Patrol (landed)", 5f);
            Assert.True(body.isKinematic);
            Assert.True(bus.GetComponent<NavMeshAgent>().isOnNavMesh);
            Assert.InRange(bus.transform.position.y, -0.05f, 0.05f);
        }

        [Fact]
        public void GrabUnderTheCarryCapacityNeverLiftsTheBus()
        {
            using var world = new World();
            GameObject bus = world.StartLevelWithBus();
            World.PlaceBus(new Vector3(3f, 0f, 15f), 0f);
            Grabber.StartGrab(bus.GetComponent<PhysGrabObject>(), bus.transform.position + Vector3.up * 1.4f);
            Pull(world, Vector3.up * 2.5f, 2f);
            Assert.DoesNotContain("Carried", world.Log);
            // The body is still kinematic, so the bus was never switched over to physics.
            Assert.True(bus.GetComponent<Rigidbody>().isKinematic);
        }

        [Fact]
        public void HitWhileAimingKnocksTheBusOver()
        {
            using var world = new World();
            world.StartLevelWithBus();
            World.RemoveCart();
            World.FaceOff(0f, 7.5f, 13.5f);
            // The swing comes only after the bus has sighted the player, so it hits while aiming.
            // Weapon damage 10 logs as 5 (hp 120 to 115), halved outside the vulnerable states,
            // and the hit knocks the bus over.
            world.RunUntilLog("(player sighted)", 1f);
            Weapon(10);
            world.RunUntilLog("-> Landing (knocked over: weapon hit: Weapon)", 0.2f);
            Assert.Contains("engine hit damage=5 hp=115", world.Log);
            world.RunUntilLog("(landed", 5f);
            Assert.True(World.Bus.GetComponent<NavMeshAgent>().isOnNavMesh);
        }

        [Fact]
        public void WeaponHitsDamageHalfOutsideAndFullInsideTheVulnerableStates()
        {
            using var world = new World();
            world.StartLevelWithBus();
            // Only the stun flag is set. The first hit must be logged within 0.2 s, and the change
            // to Stunned within a tenth of a second after that.
            HurtCollider weapon = Weapon(30, stun: true);
            world.RunUntilLog("engine hit damage=15 hp=105 (weapon hit: Weapon)", 0.2f);
            world.RunUntilLog("-> Stunned (weapon hit: Weapon)", 0.1f);
            // Stunned is vulnerable: the next swing lands in full.
            world.RunUntilLog("engine hit damage=30 hp=75 (weapon hit: Weapon)", 1.2f);
            Object.Destroy(weapon.gameObject);
        }

        [Theory]
        [InlineData(6f, true)]
        [InlineData(3f, false)]
        public void ThrownObjectsDamageTheEngineOnlyWhenFast(float speed, bool hits)
        {
            using var world = new World();
            world.StartLevelWithBus();
            World.RemoveCart();
            World.PlaceBus(new Vector3(0f, 0f, 15f), 90f);
            world.Run(0.05f);
            GameObject thrown = Object.Instantiate(AssetManager.instance.enemyValuableMedium, new Vector3(-2.5f, 0.8f, 15f), Quaternion.identity);
            Rigidbody body = thrown.GetComponent<Rigidbody>();
            // With gravity off, the object flies level along +X from 2.5 m left of the bus's
            // centre.
            body.useGravity = false;
            body.linearVelocity = new Vector3(speed, 0f, 0f);
            // At 3 m/s the object covers the 2.5 m in about 0.83 s, inside this 1 s run, so the
            // no-hit case comes down to speed, not distance. At 6 m/s the log shows damage 3,
            // taking hp from 120 to 117.
            world.Run(1f);
            Assert.Equal(hits, world.Log.Contains("(thrown object)"));
            // The whole log is the failure message, so a mismatch shows what was logged instead.
            if (hits) Assert.True(world.Log.Contains("engine hit damage=3 hp=117 (thrown object)"), world.Log);
        }

        [Fact]
        public void KillFlagDestroysTheEngineDropsOneOrbAndRemovesTheBus()
        {
            using var world = new World();
            world.StartLevelWithBus();
            // The kill flag overrides the 1 point of damage: the log shows 120 damage, emptying
            // the 120 hp.
            Weapon(1, kill: true);
            world.RunUntilLog("-> Dead (engine destroyed)", 0.2f);
            Assert.Contains("engine hit damage=120 hp=0", world.Log);
            Assert.Contains("death view=0 level=Level - Depot host=False mode=SP", world.Log);
            Assert.Contains("dropped medium soul orb pos=", world.Log);
            // Counts orb clones by name, active ones only. Exactly one must exist, resting between
            // 0.6 and 0.7 m high.
            PhysGrabObject[] orbs = Object.FindObjectsByType<PhysGrabObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(o => o.name == "Valuable Orb Medium(Clone)").ToArray();
            Assert.Single(orbs);
            Assert.InRange(orbs[0].transform.position.y, 0.6f, 0.7f);
            // A second kill swing comes after death. The bus is still there 1 s later and gone by
            // 1.35 s, and the orb count staying at 1 shows there was no second drop.
            Weapon(1, kill: true);
            world.Run(1f);
            Assert.NotNull(World.Bus);
            world.Run(0.35f);
            Assert.Null(World.Bus);
            Assert.Equal(1, world.Count("dropped medium soul orb"));
        }
    }
}
