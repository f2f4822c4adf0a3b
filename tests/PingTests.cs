/*
 * Checks ping markers from start to finish: local quick pings, creature pings that follow their
 * target, peer pings received by RPC, the byte layout of the ping package, the per-sender limit,
 * fading and expiry, and placement at the screen edge for targets off screen. Assertions parse the
 * lines of world.Show() with the Line and Ui helpers; marker objects are named
 * PingMarker_{sender}_... and their children carry x, y and sometimes a rotation.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PingMaker.Configuration;
using PingMaker.Network;
using PingMaker.UI;
using PingMaker.Visuals;
using UnityEngine;
using Xunit;

namespace PingMaker.Tests
{
    public class PingTests
    {
        [Fact]
        public void QuickPingOnGroundShowsMarkerPinSoundAndSendsRpc()
        {
            var world = WorldFixture.NewWorld(out _);
            AudioSource.Played.Clear();
            // Press and release with no wait between them makes a quick ping at the aimed point.
            world.Run("aim 0 0 10", "press Mouse2", "release Mouse2", "wait 0.2");

            string show = world.Show();
            Assert.Contains("\"Bjorn\"", Line(show, "/PlayerText"));
            // The aimed point is 10 m away, shown as whole metres in brackets.
            Assert.Contains("\"[10m]\"", Line(show, "/DistanceText"));
            Assert.Contains("[карта] метка \"Bjorn: Пинг\" в (0, 0, 10)", show);
            Assert.Single(AudioSource.Played);
            // Exactly one world-ping RPC goes to every peer.
            Assert.Single(ZRoutedRpc.Sent, r => r.Target == 0L && r.Method == "PingMaker_WorldPing");
        }

        [Fact]
        public void CreaturePingShowsNameLevelGlowFollowsItAndEndsOnDeath()
        {
            var world = WorldFixture.NewWorld(out _);
            world.Run("creature Boar 3 0 0 10", "aim 0 0.5 10", "press Mouse2", "release Mouse2", "wait 0.2");

            string show = world.Show();
            Assert.Contains("\"Boar (★2)\"", Line(show, "/TitleText"));
            Assert.Contains("свечение", Line(show, "[мир] Boar ур.3"));
            // Stores the marker's screen x so the next step can check that it moves.
            float x = Ui(show, "Bjorn", "LaserPoint")[0];

            world.Run("move Boar 3 0 10", "wait 0.1");
            // Moving the Boar 3 units sideways shifts the marker more than 100 px, so it follows
            // the creature.
            Assert.True(Ui(world.Show(), "Bjorn", "LaserPoint")[0] > x + 100f);

            // Killing the target removes both the marker and its minimap pin.
            world.Run("kill Boar", "wait 0.1");
            Assert.DoesNotContain("PingMarker_", world.Show());
            Assert.Empty(Minimap.instance.m_pins);
        }

        [Fact]
        public void PeerPingShowsTheirColourOnThePlaceOrCreatureAndMalformedPackageIsDropped()
        {
            var world = WorldFixture.NewWorld(out _);
            world.Run("peer Astrid 5 0 5");
            var console = new StringWriter();
            // Console output is captured to catch the deserialisation error, and restored in
            // finally so a throw cannot leave later output going into the StringWriter.
            TextWriter stdout = System.Console.Out;
            System.Console.SetOut(console);
            try
            {
                world.Run("rpc Astrid PingMaker_WorldPing 0700000000", "wait 0.1");
            }
            finally
            {
                System.Console.SetOut(stdout);
            }
            // A package that fails to read creates no marker.
            Assert.DoesNotContain("PingMarker_", world.Show());
            Assert.Contains("Ошибка десериализации PingPackage", console.ToString());

            world.Run("peerping Astrid 0 0 10 FF0000");
            Assert.Contains("\"Astrid\" цвет FF0000", Line(world.Show(), "/PlayerText"));

            // Naming the Boar as the target makes the peer ping attach to the creature, with a
            // ring in the sender's colour.
            world.Run("creature Boar 3 2 0 12", "peerping Astrid 2 0 12 FF0000 Boar", "wait 0.1");
            string show = world.Show();
            Assert.Contains("\"Boar (★2)\"", Line(show, "/TitleText"));
            Assert.Contains("цвет FF0000", Line(show, "/CreatureRing"));
            Assert.Contains("свечение", Line(show, "[мир] Boar ур.3"));
        }

        [Fact]
        public void PingPackageKeepsItsWireLayoutReadsTheOlderFormAndRefusesNaNOrInfinity()
        {
            // Arguments are position, ZDOID, category, colour, sender, duration, target name and
            // level, the same order the bytes are written in.
            var data = new PingPackageData(new Vector3(1f, 2f, 3f), new ZDOID(7L, 9u), PingCategory.Creature, new Color(0.1f, 0.2f, 0.3f, 0.4f), "Astrid", 12f, "Boar", 3);
            byte[] bytes = data.ToZPackage().GetArray();
            Assert.True(PingPackageData.TryDeserialize(new ZPackage(bytes), out PingPackageData back));
            Assert.Equal(data, back);

            var read = new ZPackage(bytes);
            Assert.Equal(new Vector3(1f, 2f, 3f), read.ReadVector3());
            Assert.Equal(new ZDOID(7L, 9u), read.ReadZDOID());
            // The category is written as an int; Creature is 1.
            Assert.Equal(1, read.ReadInt());
            Assert.Equal(new[] { 0.1f, 0.2f, 0.3f, 0.4f }, new[] { read.ReadSingle(), read.ReadSingle(), read.ReadSingle(), read.ReadSingle() });
            Assert.Equal("Astrid", read.ReadString());
            Assert.Equal(12f, read.ReadSingle());
            Assert.Equal("Boar", read.ReadString());
            Assert.Equal(3, read.ReadInt());
            // After the level nothing is left to read, so the layout has no trailing fields.
            Assert.Equal(read.Size(), read.GetPos());

            // The older form ends after Duration: without "Boar" (1 + 4 bytes) and the level (4 bytes).
            Assert.True(PingPackageData.TryDeserialize(new ZPackage(bytes[..^9]), out PingPackageData old));
            // Fields the older form lacks fall back to an empty target name and level 1.
            Assert.Equal(("Astrid", 12f, "", 1), (old.SenderName, old.Duration, old.TargetName, old.TargetLevel));

            // A NaN or infinite value in any single coordinate makes TryDeserialize return false.
            foreach (var bad in new[] { new Vector3(float.NaN, 0f, 0f), new Vector3(0f, float.NaN, 0f), new Vector3(0f, 0f, float.PositiveInfinity) })
            {
                data.WorldPosition = bad;
                Assert.False(PingPackageData.TryDeserialize(new ZPackage(data.ToZPackage().GetArray()), out _));
            }
        }

        [Fact]
        public void FourthPingFromOneSenderRemovesOnlyItsOldestMarkerAndPin()
        {
            var world = WorldFixture.NewWorld(out _);
            // The assertions below rely on the default limit of three pings per sender.
            Assert.Equal(3, ModConfig.MaxActivePingsPerPlayer.Value);
            // Eirik pings first, so his pin stays at the front of the list and shows that the
            // limit counts each sender separately.
            world.Run("peer Astrid 5 0 5", "peer Eirik 0 0 5", "peerping Eirik 0 0 20 00FF00");
            world.Run("peerping Astrid 0 0 11 FF0000", "peerping Astrid 0 0 12 FF0000", "peerping Astrid 0 0 13 FF0000", "peerping Astrid 0 0 14 FF0000");

            string show = world.Show();
            Assert.Equal(3, Regex.Matches(show, "/PlayerText .*\"Astrid\"").Count);
            Assert.Contains("\"Eirik\"", show);
            // Only Astrid's oldest pin (z 11) is removed, and the rest keep their order.
            Assert.Equal(new[] { 20f, 12f, 13f, 14f }, Minimap.instance.m_pins.Select(p => p.m_pos.z));
        }

        [Fact]
        public void MarkerFadesInItsLastTwoSecondsThenExpiresWithItsPin()
        {
            var world = WorldFixture.NewWorld(out _);
            // At 17.5 s the marker has not started to fade.
            world.Run("peer Astrid 5 0 5", "peerping Astrid 0 0 10 FF0000", "wait 17.5");
            var group = PingManagerUI.Instance.GetComponentInChildren<PingMarker3D>().GetComponent<CanvasGroup>();
            Assert.Equal(1f, group.alpha);

            world.Run("wait 1");
            // 1 s later it is partly faded, not gone, and still shows its text.
            Assert.InRange(group.alpha, 0.5f, 0.99f);
            Assert.Contains("\"Astrid\"", world.Show());

            world.Run("wait 2");
            // By 20.5 s the marker and its pin are both removed.
            Assert.DoesNotContain("PingMarker_", world.Show());
            Assert.Empty(Minimap.instance.m_pins);
        }

        [Fact]
        public void OffscreenPingRidesThePaddedEdgeWithAnArrowTowardIt()
        {
            var world = WorldFixture.NewWorld(out _);
            // Astrid's ping lies far to the side of the view and Eirik's behind the camera, so
            // both must be placed at the screen edge.
            world.Run("peer Astrid 5 0 5", "peer Eirik 0 0 5", "peerping Astrid 30 0 5 FF0000", "peerping Eirik 10 0 -10 00FF00", "wait 0.1");

            string show = world.Show();
            // The edge sits 50 px, scaled by MarkerScale, in from the right side of the screen.
            float edge = Screen.width - 50f * ModConfig.MarkerScale.Value;
            float[] point = Ui(show, "Astrid", "LaserPoint");
            float[] arrow = Ui(show, "Astrid", "Arrow");
            Assert.Equal(edge, point[0], 1);
            // The arrow sits further out than the point, and its rotation stays within 225 to 315
            // degrees.
            Assert.True(arrow[0] > point[0]);
            Assert.InRange(arrow[2], 225f, 315f);

            float[] behind = Ui(show, "Eirik", "Arrow");
            // A target behind the camera with positive x is still placed on the right half of the
            // screen.
            Assert.True(behind[0] > Screen.width / 2f);
            Assert.InRange(behind[2], 225f, 315f);

            // Without the arrow, a target behind the camera still sticks to the border, not mid-screen.
            ModConfig.ShowOffscreenArrow.Value = false;
            // Ulf is not a peer, yet his ping is still shown.
            world.Run("peerping Ulf 0 0 -20 0000FF", "wait 0.1");
            show = world.Show();
            float[] below = Ui(show, "Ulf", "LaserPoint");
            // A target straight behind is held at the bottom centre, 50 scaled pixels up, rather
            // than at mid-screen.
            Assert.Equal(Screen.width / 2f, below[0], 1);
            Assert.Equal(50f * ModConfig.MarkerScale.Value, below[1], 1);
            Assert.DoesNotContain("/Arrow", show);
        }

        /// <summary>
        /// Returns the first line of the dump containing part; First throws if there is none.
        /// </summary>
        private static string Line(string show, string part) => show.Split('\n').First(l => l.Contains(part));

        private static float[] Ui(string show, string sender, string part)
        {
            // Captures x and y, plus an optional rotation, from the part line of that sender's
            // marker.
            Match m = Regex.Match(show, $@"PingMarker_{sender}_\S+/{part} \(([-\d.]+), ([-\d.]+)\).*?(?:поворот ([-\d.]+))?$", RegexOptions.Multiline);
            Assert.True(m.Success, part + " of " + sender + " not shown");
            // Parses with the invariant culture so '.' is the decimal point; a missing rotation is
            // returned as 0.
            return new[] { 1, 2, 3 }.Select(i => m.Groups[i].Success ? float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) : 0f).ToArray();
        }
    }
}
