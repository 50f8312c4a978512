/*
 * These tests check the rules the multiplayer protocol keeps. They cover session token parsing,
 * the instantiation data array, snapshot round trips through Photon streams, and a prefab ID that
 * another object already holds in the pool's cache. Photon streams are built and read back through
 * non-public members by reflection. The snapshot is written to one stream, its values are copied
 * out and fed to a reading stream, and then the first value is changed to test refusal.
 */
using System.Linq;
using System.Reflection;
using ExampleHost;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace TalbeNo.Tests
{
    /// <summary>The rules multiplayer rests on: tokens, instantiation data, snapshots, the pool.</summary>
    public class ProtocolTests
    {
        /// <summary>
        /// In these cases an early token also needs a fourth field that parses as an integer, while
        /// a full session needs version 3, a non-empty level and scene, and at least four fields.
        /// Extra fields do not matter to either.
        /// </summary>
        [Theory]
        [InlineData("3|Level - Depot|Main|123", true, true)]
        [InlineData("3|Level - Depot|Main|123|extra", true, true)]
        [InlineData("3|Level - Depot|Main|abc", true, false)]   // an early token ends in an integer nonce
        [InlineData("2|Level - Depot|Main|123", false, false)]  // another protocol version
        [InlineData("x|Level - Depot|Main|123", false, false)]
        [InlineData("3|Level - Depot|Main", false, false)]
        [InlineData("3||Main|123", false, false)]
        [InlineData("3|Level - Depot||123", false, false)]
        [InlineData("", false, false)]
        [InlineData(null, false, false)]
        public void SessionTokensParseOnlyWhenWellFormed(string token, bool session, bool early)
        {
            Assert.Equal(session, MiniBusMpProtocol.TryParseSession(token, out _, out string level, out string scene));
            Assert.Equal(early, MiniBusMpProtocol.TryParseEarlySession(token, out _, out _, out _));
            // Level and scene are compared only on success, since failed parses make no promise
            // about the out values.
            if (session) Assert.Equal(("Level - Depot", "Main"), (level, scene));
        }

        [Fact]
        public void InstantiationDataMustBeTheVersionAndASession()
        {
            Assert.True(MiniBusMpProtocol.TryReadInstantiationData(MiniBusMpProtocol.CreateInstantiationData("s"), out string session));
            Assert.Equal("s", session);
            // Each array breaks one rule: it is null, too short, has the wrong version number,
            // holds the version as a string, has an empty session, or has an extra element.
            foreach (object[] data in new[] { null, new object[] { 3 }, new object[] { 2, "s" }, new object[] { "3", "s" }, new object[] { 3, "" }, new object[] { 3, "s", 1 } })
                Assert.False(MiniBusMpProtocol.TryReadInstantiationData(data, out _));
        }

        /// <summary>
        /// This calls the first non-public instance constructor with the writing flag and the
        /// values, so it depends on that constructor's parameter order.
        /// </summary>
        private static PhotonStream Stream(bool writing, object[] values) =>
            (PhotonStream)typeof(PhotonStream).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)[0].Invoke(new object[] { writing, values });

        [Fact]
        public void SnapshotOfAnotherWireVersionIsReadButRefused()
        {
            PhotonStream written = Stream(true, null);
            MiniBusNetworkSnapshot sent = MiniBusNetworkSnapshot.Default(MiniBusMpProtocol.Version, 7);
            sent.Phase = 8;
            MiniBusNetworkSnapshot.Write(written, sent);
            // The non-public ToArray method returns what was written, so the same values can be
            // fed into a reading stream.
            object[] values = (object[])typeof(PhotonStream).GetMethod("ToArray", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(written, null);

            Assert.True(MiniBusNetworkSnapshot.Read(Stream(false, values), out MiniBusNetworkSnapshot same));
            // HeadlightTarget comes back as Vector3.forward even though only Phase was changed, so
            // Default must set it that way.
            Assert.Equal((7, (byte)8, Vector3.forward), (same.Sequence, same.Phase, same.HeadlightTarget));
            // The first value, written as a byte, is replaced with 2 to stand for another wire
            // version.
            values[0] = (byte)2;
            Assert.False(MiniBusNetworkSnapshot.Read(Stream(false, values), out MiniBusNetworkSnapshot other));
            // Read returns false but still fills the snapshot, so the data is read first and
            // refused afterwards.
            Assert.Equal(7, other.Sequence);
        }

        [Fact]
        public void PrefabIdTakenByAnotherObjectFailsClosed()
        {
            using var world = new World(World.NoBusSeed, menu: false, multiplayer: true);
            GameObject other = EngineHost.CreateAsset("Someone else's prefab");
            ((MultiplayerPool)PhotonNetwork.PrefabPool).ResourceCache[MiniBusMpProtocol.PrefabId] = other;
            ExampleWorld.StartLevel();
            world.Run(0.5f);
            Assert.Contains("MP prefab ID collision id=TalbeNo.MiniBus.Patrol.v3; keeping the existing object and failing closed", world.Log);
            // Assert.Same shows the existing object was kept rather than replaced.
            Assert.Same(other, ((MultiplayerPool)PhotonNetwork.PrefabPool).ResourceCache[MiniBusMpProtocol.PrefabId]);
            Assert.DoesNotContain("MP prefab registered", world.Log);
        }
    }
}
