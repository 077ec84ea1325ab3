/*
 * Drives the plugin's free camera through a simulated game and checks where the camera ends up,
 * what its on-screen box says and which message explains each stop. Every test starts with
 * LoadBuilding, which equips the hammer before F10 is tapped. Fly holds keys for a span of
 * simulated time, releases them and waits half a second. The assertions then read Cam, the game
 * camera's position, and Last, the newest message with its rich-text tags removed.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace NorseSense.Tests
{
    public class FreecamTests : Loaded
    {
        Vector3 Cam => GameCamera.instance.transform.position;
        /// <summary>
        /// Any run between angle brackets is dropped, so "&lt;b&gt;Freecam&lt;/b&gt;: off" compares
        /// as "Freecam: off".
        /// </summary>
        string Last => Regex.Replace(Messages.Last(), "<[^>]+>", "");

        // The world with the hammer out (the build camera needs build mode); no view left from an earlier game to resume.
        void LoadBuilding()
        {
            // Writes false into Freecam's private _hasLast through Harmony's static field
            // reference before the world loads.
            HarmonyLib.AccessTools.StaticFieldRefAccess<bool>(typeof(Freecam), "_hasLast") = false;
            Load();
            World.Equip(Player, "Hammer");
            Sim.Frame();
        }

        /// <summary>
        /// The optional with key is held and released together with key, e.g. Left Shift for the
        /// faster flight; KeyCode.None means a single key.
        /// </summary>
        void Fly(KeyCode key, float seconds, KeyCode with = KeyCode.None)
        {
            Sim.Hold(key);
            if (with != KeyCode.None) Sim.Hold(with);
            Sim.Seconds(seconds);
            Sim.Release(key);
            if (with != KeyCode.None) Sim.Release(with);
            Sim.Seconds(0.5f);
        }

        // Turns the view to the point (the camera turns with the player's look) and lets the aim settle.
        void LookAt(Vector3 point)
        {
            Player.m_lookDir = (point - Cam).normalized;
            Sim.Frames(2);
        }

        /// <summary>
        /// Ghost pieces are left out, so only pieces actually built are counted.
        /// </summary>
        int Count(string prefab) =>
            Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Count(p => p.name == prefab && !Piece.IsGhost(p.gameObject));

        [Fact]
        public void F10FliesTheCameraShowsItsRowsAndEndsOnTheKeyOrDamage()
        {
            LoadBuilding();
            Vector3 behind = Cam;

            // With the setting off, F10 only reports the reason and the camera never starts.
            Plugin.FreecamAllowed.Value = false;
            Tap(KeyCode.F10);
            Assert.Equal("Freecam: turned off in the settings", Last);
            Assert.False(Freecam.Active);

            Plugin.FreecamAllowed.Value = true;
            Tap(KeyCode.F10);
            Fly(KeyCode.W, 1f);
            // One second forward must cover 6.5 to 8.5 m, about 7.5 m per second.
            Assert.InRange(Cam.z - behind.z, 6.5f, 8.5f);
            // The game's Jump and Crouch buttons (Space, Left Ctrl) fly up and down; Run (Left Shift) flies 3x as fast.
            float y = Cam.y;
            Fly(KeyCode.Space, 0.5f);
            Assert.InRange(Cam.y - y, 3f, 4.5f);
            y = Cam.y;
            Fly(KeyCode.LeftControl, 0.5f);
            Assert.InRange(y - Cam.y, 3f, 4.5f);
            float x = Cam.x;
            Fly(KeyCode.D, 0.5f);
            // walked is the plain half-second strafe, the baseline for the boosted run that
            // follows.
            float walked = Cam.x - x;
            x = Cam.x;
            Fly(KeyCode.A, 0.5f, KeyCode.LeftShift);
            // The boost is checked as a ratio to the unboosted strafe, 2.5 to 3.2, so the check
            // holds whatever the base speed.
            Assert.InRange((x - Cam.x) / walked, 2.5f, 3.2f);
            // The player never moved while the camera flew.
            Assert.Equal(Vector3.zero, Player.transform.position);
            string box = Sim.DrawnText();
            // The box shows the camera-to-player-centre distance rounded to whole metres.
            Assert.Contains("Freecam\n" + Mathf.RoundToInt(Vector3.Distance(Cam, Player.GetCenterPoint())) + " m from you", box);
            Assert.Contains("W A S D\nMove", box);
            Assert.Contains("F10\nExit", box);

            Tap(KeyCode.F10);
            Assert.False(Freecam.Active);
            // Leaving puts the camera back where it was behind the player, within 1 cm.
            Assert.True(Vector3.Distance(behind, Cam) < 0.01f);

            Tap(KeyCode.F10);
            // Losing 10 health is enough; the next frame ends the flight.
            Player.m_health -= 10f;
            Sim.Frame();
            Assert.False(Freecam.Active);
            Assert.Equal("Freecam: off, you took damage", Last);
        }

        [Fact]
        public void PlacingAndRemovingStayWithinReachAndStationRange()
        {
            LoadBuilding();
            Localization.instance.AddWord("piece_workbench", "Workbench");
            CraftingStation bench = World.AddStation("piece_workbench", "$piece_workbench", new Vector3(0f, 0f, -2f));
            Piece floor = World.PiecePrefab("wood_floor", "$piece_woodfloor", new Vector3(2f, 0.2f, 2f));
            floor.m_craftingStation = bench;
            Player.m_buildPieces.m_pieces.Add(floor.gameObject);
            Piece box = World.AddPiece("wood_box", "$piece_box", new Vector3(0f, 0f, 14f), Vector3.one);
            Tap(KeyCode.F10);
            Fly(KeyCode.W, 1f);

            // After one second forward the camera is about 7.5 m out, so a point at z = 20 is
            // beyond placing reach while z = 7 is within it and places the floor.
            LookAt(new Vector3(0f, 0f, 20f));
            Tap(KeyCode.Mouse0);
            Assert.Equal(0, Count("wood_floor"));
            Assert.Equal("Invalid placement", Last);
            LookAt(new Vector3(0f, 0f, 7f));
            Tap(KeyCode.Mouse0);
            Assert.Equal(1, Count("wood_floor"));

            // The box at z = 14 is still out of reach from about 7.5 m; another second forward
            // brings the camera to about 15 m, where the same right-click removes it.
            LookAt(box.transform.position + Vector3.up * 0.5f);
            Tap(KeyCode.Mouse1);
            Assert.True(box != null);
            Fly(KeyCode.W, 1f);
            LookAt(box.transform.position + Vector3.up * 0.5f);
            Tap(KeyCode.Mouse1);
            // A destroyed Unity object only compares equal to null after the frame's destruction
            // runs, hence the extra frame.
            Sim.Frame();
            Assert.True(box == null);

            Fly(KeyCode.W, 2f);
            // Aims 2 m ahead of the camera at ground level, far past the workbench at z = -2, so
            // the floor's station requirement makes placement invalid and the text names the
            // station.
            LookAt(Cam + new Vector3(0f, -Cam.y, 2f));
            Assert.Equal(Player.PlacementStatus.Invalid, Player.m_placementStatus);
            Assert.Contains("Outside Workbench range there", Sim.DrawnText());
        }

        [Theory]
        [InlineData("you died")]
        [InlineData("left build mode")]
        [InlineData("busy")]
        [InlineData("player changed")]
        public void FlyingStopsWhenThePlayerCannotGoOn(string why)
        {
            LoadBuilding();
            Tap(KeyCode.F10);
            Assert.True(Freecam.Active);
            // Each case sets one condition; the next frame must end the flight with that reason
            // after "Freecam: off, ".
            if (why == "you died") Player.m_health = 0f;
            if (why == "left build mode") Player.EquipItem(null);
            if (why == "busy") Player.m_attached = true;
            if (why == "player changed") Player.m_localPlayer = new GameObject("Other").AddComponent<Player>();
            Sim.Frame();
            Assert.False(Freecam.Active);
            Assert.Equal("Freecam: off, " + why, Last);
            // While attached, the player can't start flying again either.
            if (why == "busy") { Tap(KeyCode.F10); Assert.False(Freecam.Active); }
        }

        [Fact]
        public void CameraStaysInRangeAndStopsAtWallsUnlessFlyingThrough()
        {
            LoadBuilding();
            // The wall is 0.4 m thick around z = 6, so its near face is at z = 5.8; three seconds
            // forward leave the camera stopped between 5 and 5.8.
            World.AddPiece("stone_wall", "$piece_stonewall", new Vector3(0f, 0f, 6f), new Vector3(10f, 8f, 0.4f));
            Tap(KeyCode.F10);
            Fly(KeyCode.W, 3f);
            Assert.InRange(Cam.z, 5f, 5.8f);
            // Moving the player 40 m away ends the flight on the next frame.
            Player.transform.position = new Vector3(0f, 0f, 40f);
            Sim.Frame();
            Assert.Equal("Freecam: off, too far from you", Last);

            Player.transform.position = Vector3.zero;
            Plugin.FreecamThroughWalls.Value = true;
            Tap(KeyCode.F10);
            Fly(KeyCode.W, 6f);
            Assert.True(Cam.z > 20f);
            // Through walls, the camera passes z = 20 but is held at 25 m from the player.
            Assert.InRange(Freecam.DistanceFromPlayer(Player), 24.9f, 25.01f);
        }

        [Fact]
        public void ComingBackResumesTheViewOnlyNearWhereThePlayerStood()
        {
            LoadBuilding();
            Tap(KeyCode.F10);
            Fly(KeyCode.D, 1f);
            Vector3 flown = Cam;
            Tap(KeyCode.F10);
            Tap(KeyCode.F10);
            // Exiting and re-entering with the player unmoved brings the flown view back.
            Assert.True(Vector3.Distance(flown, Cam) < 0.01f);

            Tap(KeyCode.F10);
            // A 3 m step is already too far to resume, so the next start uses the view behind the
            // player.
            Player.transform.position = new Vector3(0f, 0f, 3f);
            Sim.Frame();
            Vector3 behind = Cam;
            Tap(KeyCode.F10);
            Assert.True(Vector3.Distance(behind, Cam) < 0.01f);
        }
    }
}
