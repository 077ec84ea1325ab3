/*
 * Drives the build panel that the plugin draws while the hammer is out, and reads it back as the
 * text that Sim records as drawn. Most tests call Load, build a small scene with World helpers (a
 * floor prefab with snap points, a hut, fires, a bed), and then bring the hammer out through
 * Hammer. Hammer and Aim both run frames before anything is asserted, so the assertions see the
 * panel's settled rows in Box and the latest entry in Messages. Some tests clear private plugin
 * statics through Harmony's AccessTools before Load. Two tests call plugin code directly: the
 * private InfoBox.Fold by reflection, and ShelterInfo.Describe.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NorseSense.Tests
{
    public class BuildPanelTests : Loaded
    {
        /// <summary>
        /// A property, so every read calls Sim.DrawnText again and reflects the frames run since
        /// the last read.
        /// </summary>
        static string Box => Sim.DrawnText();

        // The hammer out with these pieces in its table (the first selected), the camera zoomed in, aiming at the point.
        void Hammer(Vector3 aim, params Piece[] pieces)
        {
            BuildHelpers.RotationShownUntil = BuildHelpers.FineOffset = 0f; // the plugin's statics outlive a test's world
            Sim.Scroll(4);
            Sim.Frame();
            World.Equip(Player, "Hammer").m_shared.m_buildPieces.m_pieces.AddRange(pieces.Select(p => p.gameObject));
            Aim(aim);
        }

        // Where a world point shows in GUI coordinates (y down).
        static Vector2 OnScreen(Vector3 p)
        {
            Vector3 s = Camera.main.WorldToScreenPoint(p);
            // Screen y counts up from the bottom and GUI y counts down from the top, so the value
            // is flipped: with Screen.height 1080, a screen y of 1000 becomes 80.
            return new Vector2(s.x, Screen.height - s.y);
        }

        void Aim(Vector3 point)
        {
            World.AimAt(Player, point);
            // Every aim is followed by 30 simulated frames, so callers assert only after the scene
            // has run that long.
            Sim.Frames(30);
        }

        // A 2 x 2 m floor with a mesh and a snap point at each corner.
        static Piece Floor()
        {
            Piece floor = World.PiecePrefab("wood_floor", "$piece_woodfloor", new Vector3(2f, 0.2f, 2f));
            // Only the two opposite corners are given, and RecalculateBounds spans them into a box
            // from (-1, 0, -1) to (1, 0.2, 1), which matches the piece's 2 x 0.2 x 2 size.
            var mesh = new Mesh { vertices = new[] { new Vector3(-1f, 0f, -1f), new Vector3(1f, 0.2f, 1f) } };
            mesh.RecalculateBounds();
            floor.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            floor.gameObject.AddComponent<MeshRenderer>();
            for (int i = 0; i < 4; i++)
            {
                var point = new GameObject("_snappoint");
                point.transform.SetParent(floor.transform, false);
                // Integer division places the points: i = 0 gives (-1, 0, -1), 1 gives (1, 0, -1),
                // 2 gives (-1, 0, 1) and 3 gives (1, 0, 1).
                point.transform.localPosition = new Vector3(i % 2 * 2 - 1, 0f, i / 2 * 2 - 1);
            }
            return floor;
        }

        // A roofed 4 x 4 m hut, 3 m high, the origin 1 m inside its front wall (walls at z -3 and 1, x -2 and 2); returns the front wall.
        static Piece Hut()
        {
            World.AddPiece("wall", "$piece_wall", new Vector3(0f, 0f, -3f), new Vector3(4.2f, 3f, 0.2f));
            World.AddPiece("wall", "$piece_wall", new Vector3(-2f, 0f, -1f), new Vector3(0.2f, 3f, 4.2f));
            World.AddPiece("wall", "$piece_wall", new Vector3(2f, 0f, -1f), new Vector3(0.2f, 3f, 4.2f));
            World.AddPiece("roof", "$piece_roof", new Vector3(0f, 3f, -1f), new Vector3(4.4f, 0.2f, 4.4f));
            // The front wall is added last and returned, so a test can remove it and open one side
            // of the hut.
            return World.AddPiece("wall", "$piece_wall", new Vector3(0f, 0f, 1f), new Vector3(4.2f, 3f, 0.2f));
        }

        [Fact]
        public void PanelShowsKeyTipsTheFirstTimeAndF8HidesIt()
        {
            // The private flag is cleared before Load, so this run counts as the first time and
            // the key tips appear.
            AccessTools.StaticFieldRefAccess<bool>(typeof(BuildHelpers), "_tipShown") = false;
            Load();
            Hammer(new Vector3(0f, 0f, 3f), Floor());
            foreach (var tip in new[] { "F10", "Freecam", "Lock removal", "Base view", "Hide this" })
                Assert.Contains(tip, Box);

            // F8 toggles the tips: the first press hides them and reports it in a message, and the
            // second brings them back.
            Tap(KeyCode.F8);
            Assert.DoesNotContain("Hide this", Box);
            Assert.Contains("hidden", Messages.Last());
            Tap(KeyCode.F8);
            Assert.Contains("Hide this", Box);

            // After eight simulated seconds the tips are gone, and putting the hammer away and out
            // again does not bring them back.
            Sim.Seconds(8f);
            Assert.DoesNotContain("Lock removal", Box);
            World.Equip(Player, null);
            Sim.Frame();
            World.Equip(Player, "Hammer");
            Sim.Frames(5);
            Assert.DoesNotContain("Lock removal", Box);
        }

        [Fact]
        public void AltScrollTurnsByTheFineStepAndAltTMatchesTheAimedPiece()
        {
            Load();
            Hammer(new Vector3(0f, 0f, 3f), Floor());
            GameObject ghost = Player.m_placementGhost;

            Sim.Hold(KeyCode.LeftAlt);
            Sim.Scroll(1f);
            Sim.Frames(2);
            // With Alt held, one wheel notch turns the ghost by the fine step of 5°.
            Assert.Equal(5f, ghost.transform.eulerAngles.y, 2);
            Assert.Contains("Rotation\n5°", Box);
            Sim.Release(KeyCode.LeftAlt);
            Sim.Scroll(1f);
            Sim.Frames(2);
            // Without Alt, the same notch adds a normal step on top of the fine offset: 5 + 22.5 =
            // 27.5°.
            Assert.Equal(27.5f, ghost.transform.eulerAngles.y, 2);

            // Copying a placed floor (middle button) takes its yaw; the fine offset goes.
            World.AddPiece("wood_floor", "$piece_woodfloor", new Vector3(2f, 0f, 3f), new Vector3(2f, 0.2f, 2f), 45f);
            Aim(new Vector3(2f, 0.2f, 3f));
            Tap(KeyCode.Mouse2);
            Sim.Frame();
            // The result is exactly 45, so the earlier 27.5° and its fine 5° were both replaced by
            // the copied floor's yaw.
            Assert.Equal(45f, Player.m_placementGhost.transform.eulerAngles.y, 2);

            World.AddPiece("wall", "$piece_wall", new Vector3(0f, 0f, 4f), new Vector3(2f, 2f, 0.2f), 50f);
            Aim(new Vector3(0f, 1f, 4f));
            Sim.Hold(KeyCode.LeftAlt);
            // Alt is still held from the line above, so T runs the match against the wall aimed
            // at, which was placed at 50°.
            Tap(KeyCode.T);
            Assert.Contains("Rotation</color>: <color=#9be07a>matched, 50°", Messages.Last());
            Sim.Frame();
            Assert.Equal(50f, Player.m_placementGhost.transform.eulerAngles.y, 2);
            Assert.Contains("50°", Box);

            // The aim now points into the sky with Alt still held, so there is no piece to match
            // and T only clears the fine steps.
            Aim(new Vector3(0f, 30f, 10f));
            Tap(KeyCode.T);
            Assert.Contains("fine steps reset", Messages.Last());
        }

        [Fact]
        public void ABedInAHutWithAFireRaisesComfortAndASecondBedGivesNoGain()
        {
            Load();
            Localization.instance.AddWord("piece_bed", "Bed");
            Hut();
            World.AddFire(new Vector3(-1f, 0f, -2f), 5f);
            Piece bed = World.PiecePrefab("bed", "$piece_bed", new Vector3(1f, 0.5f, 2f));
            bed.m_comfort = 1;
            bed.m_comfortGroup = Piece.ComfortGroup.Bed;
            Hammer(new Vector3(1f, 0f, -1.5f), bed);
            // The row shows the current comfort and the comfort after placing; they differ by the
            // bed's m_comfort of 1.
            Assert.Contains("Comfort\n3 » 4", Box);

            Tap(KeyCode.Mouse0);
            Sim.Frames(20);
            Assert.Contains("Comfort\n4, no gain", Box);
            // After the bed is placed, a second bed at the same spot gains nothing; either of the
            // two wordings is accepted.
            Assert.Matches("Bed (\\(\\+1\\) already counts as your bed|nearby already gives the same)", Box);
        }

        [Fact]
        public void ShelterRowSaysYesInAClosedHutAndOpenWhenAWallIsGone()
        {
            Load();
            Piece front = Hut();
            // The point z = 0.8 lies just inside the front wall at z = 1, so the ghost stands
            // within the closed hut.
            Hammer(new Vector3(0f, 0f, 0.8f), Floor());
            // Without Alt held, the panel has no Shelter row.
            Assert.DoesNotContain("Shelter", Box);
            Sim.Hold(KeyCode.LeftAlt);
            Sim.Frames(30);
            Assert.Contains("Shelter\nYes\n100% covered, needs 80%", Box);

            Sim.Release(KeyCode.LeftAlt);
            Object.Destroy(front.gameObject);
            Sim.Seconds(1.2f);
            // With the front wall gone, the cover read after the wait falls from 100% to 65%,
            // below the 80% needed.
            Assert.Contains("Shelter\nOpen\n65% covered, needs 80%", Box);
        }

        [Fact]
        public void AWeaklySupportedPieceShowsItsSupportAndWhereItBreaks()
        {
            Load();
            Localization.instance.AddWord("piece_wall", "Wood wall");
            // The wall's support is set directly to 15, so the aimed piece is weak while still
            // standing.
            World.AddPiece("wall", "$piece_wall", new Vector3(0f, 0f, 4f), new Vector3(2f, 2f, 0.2f)).GetComponent<WearNTear>().m_support = 15f;
            Hammer(new Vector3(0f, 1f, 3.9f), Floor());
            Assert.Contains("Support\n15 / 100\nWood wall, wood falls below 10", Box);
        }

        [Fact]
        public void FineModifierShowsSnapAndHeightOfTheGhost()
        {
            Load();
            Piece floor = Floor();
            // A placed copy of the floor 2 m beyond the aim point gives the ghost snap points to
            // meet.
            GameObject placed = Object.Instantiate(floor.gameObject, new Vector3(0f, 0f, 5f), Quaternion.identity);
            placed.SetActive(true);
            Hammer(new Vector3(0f, 0f, 3f), floor);
            Assert.DoesNotContain("Snap", Box);
            Sim.Hold(KeyCode.LeftAlt);
            Sim.Frames(30);
            Assert.Contains("Snap\nSnapped\n4 snap points on this piece", Box);
            Assert.Contains("Height\nOn the ground", Box);
            // A dot on each snap point of the ghost and the placed floor, the snapped pair drawn larger.
            var dots = Sim.Drawn.Where(d => d.Image != null && d.Image.name == "NorseSense_SnapDot").ToList();
            var points = placed.GetComponentsInChildren<Transform>().Concat(Player.m_placementGhost.GetComponentsInChildren<Transform>()).Where(t => t.name == "_snappoint").ToList();
            // There are eight points: four on the placed floor and four on the ghost.
            Assert.Equal(8, points.Count);
            // Every snap point has an 8 px dot centred within half a pixel of its GUI position;
            // OnScreen flips y so that the two can be compared.
            Assert.All(points, t => Assert.Contains(dots, d => d.Rect.width == 8f && Vector2.Distance(d.Rect.center, OnScreen(t.position)) < 0.5f));
            // Exactly two 13 px dots sit on snap points: the pair that snapped together.
            Assert.Equal(2, dots.Count(d => d.Rect.width == 13f && points.Any(t => Vector2.Distance(d.Rect.center, OnScreen(t.position)) < 0.5f)));

            World.AddPiece("wall", "$piece_wall", new Vector3(0f, 0f, 8f), new Vector3(4f, 3f, 0.2f));
            // The aim hits the wall's face 1.5 m up, so the ghost floats free of any snap at that
            // height.
            Aim(new Vector3(0f, 1.5f, 7.9f));
            Assert.Contains("Snap\nFree", Box);
            Assert.Contains("Height\n1.50 m above the ground", Box);
            Assert.DoesNotContain(Sim.Drawn, d => d.Image != null && d.Image.name == "NorseSense_SnapDot" && d.Rect.width == 13f);
        }

        [Fact]
        public void AimingAtACarrotUnderARoofOrALitFireSaysHowItGrowsOrBurns()
        {
            Load();
            Localization.instance.AddWord("piece_carrot", "Carrot");
            Localization.instance.AddWord("piece_firepit", "Campfire");
            var spot = new Vector3(1f, 0f, 3f);
            // Only a 1 m circle around the carrot's spot is marked cultivated.
            Heightmap.FindHeightmap(spot).SetMark(spot, 1f, Heightmap.Mark.Cultivated, true);
            GameObject carrot = Object.Instantiate(World.SeedPrefab("sapling_carrot", "$piece_carrot", null, null, 3000f).gameObject, spot, Quaternion.identity);
            carrot.SetActive(true);
            // The small roof sits 2 m above the carrot, which gives the panel's "no open sky" row.
            World.AddPiece("roof", "$piece_roof", new Vector3(1f, 2f, 3f), new Vector3(1.5f, 0.2f, 1.5f));
            World.AddFire(new Vector3(-1.5f, 0f, 3f), 3f).m_secPerFuel = 5000f;

            Hammer(new Vector3(1f, 0.15f, 3f), Floor());
            Assert.Contains("Carrot\nNot growing, no open sky\nwaits until fixed", Box);
            Aim(new Vector3(-1.5f, 0.3f, 3f));
            // With m_secPerFuel set so high, the fuel count still reads 3 of 10 after the frames
            // run.
            Assert.Contains("Campfire\nBurning\nfuel 3 / 10", Box);
        }

        [Fact]
        public void GameArtInTheWorldDressesThePanels()
        {
            // These statics are cleared so that Load looks for game art again instead of reusing
            // the last test's result.
            AccessTools.StaticFieldRefAccess<bool>(typeof(Ui), "_artReady") = false;
            AccessTools.StaticFieldRefAccess<bool>(typeof(Ui), "_ready") = false;
            AccessTools.StaticFieldRefAccess<bool>(typeof(BuildHelpers), "_tipShown") = false; // the box shows its key tips
            // Sets the private _sprites field on the static GameArt class to null.
            AccessTools.Field(typeof(GameArt), "_sprites").SetValue(null, null);
            Texture2D border = null;
            foreach (var name in new[] { "panel_border_128", "panel_bkg_256", "button", "button_highlight", "button_pressed" })
            {
                var tex = new Texture2D(64, 64);
                // Red rises across each row, and blue depends on the name's length: 16 / 20 = 0.8
                // for panel_border_128 and 6 / 20 = 0.3 for button.
                tex.SetPixels(Enumerable.Range(0, 64 * 64).Select(i => new Color(i % 64 / 64f, 0.5f, name.Length / 20f, 1f)).ToArray());
                Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f)).name = name;
                if (name == "panel_border_128") border = tex;
            }
            Load();
            Assert.Contains(Sim.Log, l => l.Contains("UI art: game panels, game window, game buttons."));

            // The build box is framed with a copy of the game's panel border.
            Hammer(new Vector3(0f, 0f, 3f), Floor());
            // Single requires that exactly one frame image is drawn.
            Drawn frame = Sim.Drawn.Single(d => d.Image != null && d.Image.name == "NorseSense_panel_border_128");
            Assert.Contains(Sim.Drawn, d => d.Kind == "Label" && frame.Rect.Contains(d.Rect.center));
            // Equal pixels with the source texture show that the frame is a copy of the game
            // border.
            Assert.Equal(border.GetPixels(), ((Texture2D)frame.Image).GetPixels());
        }

        [Fact]
        public void FoldKeepsSixRowsByToneAndNamesTheRest()
        {
            var tones = new[] { Tone.None, Tone.Bad, Tone.Good, Tone.Warn, Tone.None, Tone.Bad, Tone.None, Tone.Good, Tone.None };
            var lines = new InfoLines();
            for (int i = 0; i < tones.Length; i++) lines.Add(null, ((char)('A' + i)).ToString(), "v", null, tones[i]);
            var fold = AccessTools.Method(typeof(InfoBox), "Fold");
            // The method is static, so the invoke target is null.
            fold.Invoke(null, new object[] { lines }); // private: Draw runs it before measuring
            Assert.Equal("A B C D F H More", string.Join(" ", lines.Rows.Select(r => r.Label)));
            Assert.Contains("E, G, I", lines.Rows.Last().Value);

            lines.Clear();
            for (int i = 0; i < 7; i++) lines.Add(null, "R" + i, "v");
            fold.Invoke(null, new object[] { lines });
            // Seven untoned rows are left as they are, with no More row added.
            Assert.Equal(7, lines.Count);
            Assert.DoesNotContain(lines.Rows, r => r.Label == "More");
        }

        [Fact]
        public void ShelterNamesTheOpenSidesFromWhereTheCameraLooks()
        {
            Load();
            Piece front = Hut();
            // DestroyImmediate is used because Describe is called with no frame run in between, so
            // the wall must be gone at once.
            Object.DestroyImmediate(front.gameObject);
            World.AimAt(Player, new Vector3(0f, 0f, 5f));
            InfoRow row = ShelterInfo.Describe(Player, true);
            Assert.Equal("Open", row.Value);
            Assert.Equal("open on 3 sides", ShelterInfo.Summary);
            // The open +z side shows as bits 7, 0 and 1 while looking toward +z.
            Assert.Equal(1 << 0 | 1 << 1 | 1 << 7, row.Compass);

            World.AimAt(Player, new Vector3(5f, 0f, 0f));
            // After turning a quarter to look along +x, the same open side shows as bits 5, 6 and
            // 7, a shift of two.
            Assert.Equal(1 << 5 | 1 << 6 | 1 << 7, ShelterInfo.Describe(Player, true).Compass);

            foreach (var roof in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(p => p.m_name == "$piece_roof"))
                Object.DestroyImmediate(roof.gameObject);
            Assert.Equal("No roof above", ShelterInfo.Describe(Player, true).Value);
            // With false as its second argument, Describe gives no row at all.
            Assert.Null(ShelterInfo.Describe(Player, false));
        }
    }
}
