/*
 * Runs two real peer processes through scripted multiplayer scenarios and then checks behaviour
 * only by searching the text each process logged. TwoPeerRoom starts a host and a client on one
 * port, removes the host's cart, closes the room and hands both peers to a subclass script. The
 * script drives each side with commands and waits for log lines that mark each step.
 * MultiplayerTests receives both rooms as class fixtures, so each scenario plays once and every
 * test reads the same two logs.
 */
using System;
using Xunit;

namespace TalbeNo.Tests
{
    /// <summary>A room of two processes: the host, which closes the room at once (its level has no
    /// cart, so the bus patrols), and a client; the log of each is kept.</summary>
    public abstract class TwoPeerRoom
    {
        /// <summary>
        /// Everything the host process logged, copied once the script has ended; tests only search
        /// it.
        /// </summary>
        public readonly string Host;
        public readonly string Client;

        /// <summary>
        /// hostOptions go only to the host's command line; the client always starts with "--seed
        /// 2".
        /// </summary>
        protected TwoPeerRoom(string hostOptions)
        {
            // Both peers get this port, so the client joins the host's room.
            int port = Peer.FreePort();
            using Peer host = Peer.Host(port, hostOptions);
            using Peer client = Peer.Client(port, "--seed 2");
            // The using declarations dispose both peers only at the end of the constructor, so the
            // finally block copies the logs first, even when Play throws.
            try
            {
                // The cart goes before the room closes, so the bus patrols from its first frame
                // instead of meeting the cart.
                host.Send("remove-cart");
                // Closing the room lets a forced bus spawn; opening it again later despawns the
                // bus with reason "room is open".
                host.Send("close");
                Play(host, client);
            }
            finally
            {
                Host = host.Log;
                Client = client.Log;
            }
        }

        /// <summary>
        /// Runs with the room already closed and the cart gone; both peers are disposed after it
        /// returns.
        /// </summary>
        protected abstract void Play(Peer host, Peer client);
    }

    /// <summary>
    /// A room of two processes with the forced bus. The client sends two bus copies of its own,
    /// walks into the beam; the host kills the bus and moves on a level; both players hold up the
    /// new bus and the client drops out; the host moves on again, puts the cart in front of the bus
    /// and reopens the room.
    /// </summary>
    public sealed class ForcedRoom : TwoPeerRoom
    {
        /// <summary>
        /// The force flag makes the host spawn the bus without the director choosing it.
        /// </summary>
        public ForcedRoom() : base("--seed 1 --talbeno-force-spawn") { }

        protected override void Play(Peer host, Peer client)
        {
            // The client's first snapshot must name the view the host spawned, 500, before the
            // rogue copies are sent.
            host.WaitFor("MP SPAWN view=500", 20);
            client.WaitFor("MP FX snapshot init view=500", 10);
            // Two rogue copies are sent: "stale" is refused as view 2002 for its stale room or
            // session, and "good" as 2003 because its creator is not the master.
            client.Send("rogue stale");
            client.Send("rogue good");
            // Waiting for the host to refuse 2003 shows the rogue copy reached the host before the
            // bus goes after the player.
            host.WaitFor("MP replica disabled view=2003", 5);

            // The client steps in front of its copy of the bus until the host's bus sees it.
            for (int i = 0; i < 6 && host.TryWaitFor("(player sighted)", 2) == null; i++) client.Send("face-bus 5");
            // The hit on the client's player, view 2001, does 20 damage, so the client logs health
            // 80.
            host.WaitFor("MP HIT player view=2001", 8);
            client.WaitFor("health 80", 5);
            host.WaitFor("(recovered after braking)", 5);

            // After the bus dies, the host's death guard must block a respawn in the same level.
            host.Send("weapon 1 kill");
            client.WaitFor("MP replica destroyed view=500", 5);
            host.WaitFor("MP spawn blocked: this bus already died in the current level", 5);

            host.Send("change-level");
            host.WaitFor("MP SPAWN view=", 25);
            // The new level has a cart again, so it is removed before the bus can meet it.
            host.Send("remove-cart");
            client.WaitFor("MP attach view=", 10);
            client.WaitFor("MP FX snapshot init", 5);
            // Both players grab the bus, so the host counts two grabbers; killing the client then
            // removes one grabber and releases its hitch.
            host.Send("grab 1 2.5");
            client.Send("grab 1 2.5");
            host.WaitFor("-> Carried (grabbed)", 5);
            client.Kill();
            host.WaitFor("MP host player left actor=2", 5);
            // The bus lands only after the host, the last grabber, lets go.
            host.Send("release");
            host.WaitFor("(landed)", 8);

            host.Send("change-level");
            host.WaitFor("MP SPAWN view=", 25);
            // The cart stands in front of the bus, which leaves it alone in a room.
            for (int i = 0; i < 3 && host.TryWaitFor("C.A.R.T. sighted", 2) == null; i++) host.Send("cart-ahead 4");
            // Reopening the room must despawn the bus even though the cart was sighted.
            host.Send("open");
            host.WaitFor("MP DESPAWN view=", 5);
        }
    }

    /// <summary>
    /// A room of two processes without the flag, where the host's director gives the level's
    /// medium slot to the bus. Then the host goes silent for a moment, and then leaves.
    /// </summary>
    public sealed class OrdinaryRoom : TwoPeerRoom
    {
        /// <summary>
        /// No force flag here: the director gives the medium enemy slot to the bus, which the host
        /// logs as an ordinary spawn.
        /// </summary>
        public OrdinaryRoom() : base("--seed " + World.BusSeed) { }

        protected override void Play(Peer host, Peer client)
        {
            host.WaitFor("MP ordinary SPAWN view=500", 20);
            client.WaitFor("MP FX snapshot init view=500", 10);
            host.WaitFor("MP session start", 10);
            // A two-second host silence makes the client reset its effects on snapshot timeout,
            // then start them again from the next snapshot, so the client logs two inits for view
            // 500.
            host.Send("pause 2");
            client.WaitFor("MP FX reset reason=snapshot timeout/authority lost", 5);
            client.WaitFor("MP FX snapshot init view=500", 5);
            // The host leaving hands the master role to the client, which resets what it had
            // published as the old role.
            host.Send("leave");
            client.WaitFor("MP master changed; local session reset", 5);
        }
    }

    /// <summary>The multiplayer behaviour, each part read from the logs of the two rooms.</summary>
    public class MultiplayerTests : IClassFixture<ForcedRoom>, IClassFixture<OrdinaryRoom>
    {
        private readonly ForcedRoom _forced;
        private readonly OrdinaryRoom _ordinary;

        /// <summary>
        /// xUnit builds each fixture once for this class, so both two-process scenarios run once,
        /// before the first test.
        /// </summary>
        public MultiplayerTests(ForcedRoom forced, OrdinaryRoom ordinary)
        {
            _forced = forced;
            _ordinary = ordinary;
        }

        [Fact]
        public void LevelStartRegistersTheBusPrefabInThePool()
        {
            Assert.Contains("MP prefab registered id=TalbeNo.MiniBus.Patrol.v3 cache=1 scene=Main", _forced.Host);
            Assert.Contains("MP prefab registered id=TalbeNo.MiniBus.Patrol.v3 cache=1 scene=Main", _forced.Client);
        }

        [Fact]
        public void MasterPublishesTheSessionAndEveryPlayerReportsReady()
        {
            Assert.Contains("MP session start level=Level - Depot scene=Main protocol=3", _forced.Host);
            Assert.Contains("MP ready=yes actor=1 role=host session=3|Level - Depot|Main|", _forced.Host);
            Assert.Contains("MP ready=yes actor=2 role=client session=3|Level - Depot|Main|", _forced.Client);
            Assert.Contains("MP ready=yes actor=2 role=client session=3|Level - Yard|Main|", _forced.Client);
            // A master change drops what the old role had published.
            Assert.Contains("MP master changed; local session reset", _ordinary.Client);
        }

        [Fact]
        public void ForcedBusSpawnsOnceAllAreReadyAndGoesWhenTheRoomOpens()
        {
            Assert.Contains("MP host waiting: room is open; room object spawns only after the lobby closes", _forced.Host);
            Assert.Contains("MP SPAWN view=500 prefab=TalbeNo.MiniBus.Patrol.v3 level=Level - Depot scene=Main players=2", _forced.Host);
            Assert.Contains("MP attach view=500 role=host owner=0 mine=True observed=2", _forced.Host);
            Assert.Contains("reason=room is open", _forced.Host);
            Assert.DoesNotContain("C.A.R.T. sighted", _forced.Host);
        }

        [Fact]
        public void DirectorSlotSpawnsAnOrdinaryBusOnceEveryPlayerIsEarlyReady()
        {
            Assert.Contains("medium enemy slot taken by the mini bus level=Level - Depot", _ordinary.Host);
            Assert.Contains("MP early session armed level=Level - Depot scene=Main", _ordinary.Host);
            Assert.Contains("MP ordinary SPAWN view=500 slot=medium level=Level - Depot", _ordinary.Host);
            Assert.Contains("MP attach view=500 role=replica", _ordinary.Client);
            Assert.DoesNotContain("MP SPAWN view=", _ordinary.Host);
            Assert.DoesNotContain("medium enemy slot", _ordinary.Client);
        }

        [Fact]
        public void ClientsAttachReplicasAndRefuseCopiesNotFromTheMaster()
        {
            Assert.Contains("MP attach view=500 role=replica owner=0 mine=False observed=2 physGrab=True box=True rbKinematic=True", _forced.Client);
            Assert.Contains("MP replica disabled view=2002 reason=stale/unknown room/early session", _forced.Client);
            Assert.Contains("MP replica disabled view=2003 reason=creator is not the master client", _forced.Client);
            Assert.Contains("MP replica disabled view=2003 reason=creator is not the master client", _forced.Host);
            // The rogue copies must not attach, so exactly one attach line names view 500.
            Assert.Equal(1, Count(_forced.Client, "MP attach view=500"));
        }

        [Fact]
        public void ReplicasMirrorTheHostsPhasesAndSoundsAndResetWhenItFallsSilent()
        {
            Assert.Contains("MP FX snapshot init view=500 phase=Patrol", _forced.Client);
            Assert.Contains("MP FX phase Patrol -> Aim", _forced.Client);
            Assert.Contains("MP FX REV view=500", _forced.Client);
            Assert.Contains("MP FX GLARE on role=replica", _forced.Client);
            Assert.Contains("MP FX phase Aim -> Charge", _forced.Client);
            Assert.Contains("MP FX BRAKE view=500", _forced.Client);
            Assert.Contains("MP FX IMPACT heavy=True", _forced.Client);
            Assert.Contains("MP HIT player view=2001 damage=20 local=False", _forced.Host);
            Assert.Contains("PlayerHealth: PlayerAvatar(Clone) hurt 20, health 80", _forced.Client);
            Assert.Contains("MP FX reset reason=snapshot timeout/authority lost", _ordinary.Client);
            Assert.Equal(2, Count(_ordinary.Client, "MP FX snapshot init view=500"));
        }

        [Fact]
        public void LeavingPlayerLosesItsGrabAndTheCarriedBusLands()
        {
            Assert.Contains("MP host physics dynamic grabbers=2", _forced.Host);
            Assert.Contains("-> Landing (grabber left the room)", _forced.Host);
            Assert.Contains("MP host player left actor=2 hitchReleased=True grabbersRemoved=1", _forced.Host);
        }

        [Fact]
        public void LevelChangeDespawnsTheBusAndClearsTheSession()
        {
            Assert.Contains("MP session cleared reason=level handoff token=3|Level - Depot|Main|", _forced.Host);
            // The despawn reason is looked for only after the "DESPAWN view=502" line; if that
            // line is missing, IndexOf gives -1 and Substring throws, which fails the test.
            Assert.Contains("reason=level handoff", _forced.Host.Substring(_forced.Host.IndexOf("MP DESPAWN view=502", StringComparison.Ordinal)));
            Assert.Contains("MP session cleared reason=level handoff token=3|Level - Yard|Main|", _forced.Host);
            Assert.Contains("MP death guard reset for new LevelGenerator=", _forced.Host);
        }

        [Fact]
        public void DeadBusDropsItsOrbThroughThePoolAndIsNotRespawnedInThatLevel()
        {
            Assert.Contains("MP death guard armed level=Level - Depot", _forced.Host);
            Assert.Contains("MP death orb id=Valuables/Valuable Orb Medium view=501", _forced.Host);
            Assert.Contains("MP death destroy via PhotonNetwork.Destroy view=500", _forced.Host);
            Assert.Contains("MP replica destroyed view=500", _forced.Client);
            Assert.Contains("MP spawn blocked: this bus already died in the current level", _forced.Host);
        }

        /// <summary>
        /// Counts matches that do not overlap: "a|b|a" split on "a" gives three parts, so the count
        /// is 2.
        /// </summary>
        private static int Count(string log, string text) => log.Split(text).Length - 1;
    }
}
