/*
 * Drives the repair and comfort views through a simulated world and checks what they paint and
 * print. Each test builds pieces with small helpers, calls Load, and switches the view through the
 * plugin's settings or by keyboard. It then lets frames run before reading material colour
 * overrides, the drawn text with tags stripped, the generated grid mesh and line renderers. Two
 * tests call ComfortInfo directly to pin down the comfort sum and the rested-time conversion.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace NorseSense.Tests
{
    public class RepairComfortTests : Loaded
    {
        /// <summary>
        /// Property ids are resolved once and shared by every test. Value reads overrides for them
        /// from MaterialMan, not from the renderer's material.
        /// </summary>
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// These are the exact tints the repair view is expected to set, compared with
        /// Assert.Equal, so any change to them must be mirrored here.
        /// </summary>
        static readonly Color Bad = new Color(0.62f, 0.03f, 0.03f), Worn = new Color(1f, 0.92f, 0.12f), Wet = new Color(0.35f, 0.62f, 1f);

        // What the screen shows, rich-text tags left out.
        static string Shown() => Regex.Replace(Sim.DrawnText(), "<[^>]+>", "");

        /// <summary>
        /// Null means MaterialMan holds no override for that object and property, which is how the
        /// tests tell an untinted piece from a tinted one.
        /// </summary>
        static Color? Value(Component c, int id) => MaterialMan.instance.TryGetValue(c.gameObject, id, out var v) ? v : (Color?)null;

        // A wooden piece costing 2 wood, at the health given (of 100).
        static WearNTear Wood(Vector3 pos, Vector3 size, float health = 100f, bool roofWear = true)
        {
            var piece = World.AddPiece("wood_wall", "$piece_woodwall", pos, size);
            // Each piece costs 2 Wood, so the repair test's five pieces give 5 × 2 = 10, the
            // figure its text check expects.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = World.ItemPrefab("Wood", "$item_wood").GetComponent<ItemDrop>(), m_amount = 2 } };
            var wnt = piece.GetComponent<WearNTear>();
            wnt.m_healthNow = health;
            // The roofWear argument is stored in m_noRoofWear as given. The repair test passes
            // false for the damaged pieces and leaves it true for the wet and covered ones.
            wnt.m_noRoofWear = roofWear;
            return wnt;
        }

        static Piece Comfort(string name, Piece.ComfortGroup group, int comfort, Vector3 pos)
        {
            var piece = World.AddPiece(name, name, pos, new Vector3(1f, 0.5f, 2f));
            piece.m_comfort = comfort;
            piece.m_comfortGroup = group;
            return piece;
        }

        // A closed 12 x 12 m hut round the origin, 3.5 m high, with a bed, a fire and a chair at (0, 0, 1.5).
        static Chair Hut()
        {
            foreach (var side in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                World.AddPiece("wall", "$piece_wall", side * 6f, side.x != 0 ? new Vector3(0.2f, 3.5f, 12.2f) : new Vector3(12.2f, 3.5f, 0.2f));
            World.AddPiece("roof", "$piece_roof", new Vector3(0, 3.5f, 0), new Vector3(12.4f, 0.2f, 12.4f));
            Comfort("$piece_bed", Piece.ComfortGroup.Bed, 1, new Vector3(-4, 0, 4));
            World.AddFire(new Vector3(3, 0, -3), 5f);
            return World.AddChair(new Vector3(0, 0, 1.5f));
        }

        // The player walks up, aims at the chair and presses the use key.
        void SitOn(Chair chair)
        {
            // Standing 2.5 m toward -z from the seat puts the player on the open side of the
            // gazebo in the sitting test.
            Player.transform.position = chair.transform.position + new Vector3(0, 0, -2.5f);
            World.AimAt(Player, chair.transform.position + Vector3.up * 0.8f);
            Tap(KeyCode.E);
            // Fails here, before any card is read, if the use key did not seat the player.
            Assert.True(Player.IsSitting());
            Sim.Frames(3);
        }

        [Fact]
        public void RepairViewTintsWornAndWetPieces()
        {
            Player = World.Create();
            Localization.instance.AddWord("item_wood", "Wood");
            // Wet weather is forced so the uncovered piece gets the wet tint and the text reports
            // rain.
            EnvMan.instance.m_wet = true;
            // Health 30 and 80 of 100 make these the two pieces below full, which gives "2 of 5"
            // with the lowest at 30%.
            var bad = Wood(new Vector3(3, 0, 2), new Vector3(2, 2, 0.4f), 30f, false);
            var worn = Wood(new Vector3(-3, 0, 0), new Vector3(2, 2, 0.2f), 80f, false);
            var wet = Wood(new Vector3(0, 0, 6), new Vector3(2, 2, 0.2f));
            // Same as the wet piece except for the flat piece 3 m above it. That cover is what
            // must leave this one untinted.
            var under = Wood(new Vector3(0, 0, -6), new Vector3(2, 2, 0.2f));
            // The cover is itself a wood piece and is the fifth in the "of 5" total.
            Wood(new Vector3(0, 3, -6), new Vector3(3, 0.2f, 3), roofWear: false);
            Load();

            // The mode is set directly rather than cycled with the key; three frames let the tints
            // apply.
            Plugin.BaseViewMode.Value = ViewMode.Repairs;
            Sim.Frames(3);

            Assert.Equal(Bad, Value(bad, ColorId));
            Assert.Equal(Worn, Value(worn, ColorId));
            Assert.Equal(Wet, Value(wet, ColorId));
            Assert.Null(Value(under, ColorId));
            var text = Shown();
            Assert.Contains("2 of 5 need repair (lowest 30%)", text);
            Assert.Contains("Rain or water wears it down (to half, 1)", text);
            Assert.Contains("Raining now", text);
            Assert.Contains("10 Wood", text);

            // The hammer's aim lights the piece up; when the highlight ends the tint is back at once.
            World.Equip(Player, "Hammer");
            World.AimAt(Player, bad.transform.position + Vector3.up);
            Sim.Frames(5);
            // While the hammer aims at it, the emission must differ from the resting glow, which
            // is the bad tint times 0.55.
            Assert.NotEqual(Bad * 0.55f, Value(bad, EmissionId));
            World.AimAt(Player, new Vector3(0, 0, 30));
            // Every frame after the aim moves away must still carry an emission override, so the
            // piece is never left bare between highlight and tint.
            for (int i = 0; i < 30; i++)
            {
                Sim.Frame();
                Assert.NotNull(Value(bad, EmissionId));
            }
            Assert.Equal(Bad * 0.55f, Value(bad, EmissionId));
            Assert.Equal(Bad, Value(bad, ColorId));

            // Turning the view off removes the colour override within one frame.
            Plugin.BaseViewMode.Value = ViewMode.Off;
            Sim.Frame();
            Assert.Null(Value(bad, ColorId));
        }

        [Fact]
        public void ComfortViewShadesTheShelteredFloor()
        {
            Player = World.Create();
            Hut();
            Load();
            Player.transform.position = new Vector3(0, 0, -1);

            Plugin.BaseViewMode.Value = ViewMode.Comfort;
            // Fifteen frames let the comfort grid mesh be built before it is read.
            Sim.Frames(15);

            Assert.Contains("Here 5, best 5 (Rested 9 min)", Shown());
            // The grid is found by its mesh name; Single fails if there is none or more than one.
            var mesh = Resources.FindObjectsOfTypeAll<MeshFilter>().Single(m => m.sharedMesh != null && m.sharedMesh.name == "NorseSense_ComfortGrid").sharedMesh;
            var verts = mesh.vertices;
            // Cells are quads of four vertices, so cell c starts at vertex c × 4. The alpha of
            // that vertex's colour says whether the cell is shaded.
            var shaded = Enumerable.Range(0, verts.Length / 4).Where(c => mesh.colors[c * 4].a > 0f).ToList();
            Assert.True(shaded.Count > 50, "shaded cells: " + shaded.Count);
            // Every shaded cell must lie inside the walls at ±6 m, so floor outside the hut is
            // never shaded.
            Assert.All(shaded, c => Assert.True(Mathf.Abs(verts[c * 4].x) < 6f && Mathf.Abs(verts[c * 4].z) < 6f));
            var ring = Resources.FindObjectsOfTypeAll<LineRenderer>().Single(l => l.name == "Best");
            Assert.True(ring.gameObject.activeInHierarchy);
            Assert.InRange(ring.GetPosition(0).x, -6f, 6f);

            // At 60 m the player is far from the hut, and the text must drop the best value.
            Player.transform.position = new Vector3(60, 0, 0);
            Sim.Frames(15);
            Assert.Contains("No sheltered floor nearby", Shown());
            Assert.DoesNotContain("best", Shown());
        }

        [Fact]
        public void ComfortCardShowsWhileSitting()
        {
            Player = World.Create();
            var chair = Hut();
            // A second chair inside the hut, for the card's line about a nearby piece that does
            // not count.
            World.AddChair(new Vector3(3, 0, 3));
            // A lean-to far off: a roof and one wall on the left.
            World.AddPiece("roof", "$piece_roof", new Vector3(40, 3, 0), new Vector3(4, 0.2f, 4));
            World.AddPiece("wall", "$piece_wall", new Vector3(38, 0, 0), new Vector3(0.2f, 3, 5));
            var outside = World.AddChair(new Vector3(40, 0, 0));
            // A gazebo: a roof on thin pillars round the seat (none on the side the player comes from), which block the
            // plugin's level rays but not the game's.
            var gazebo = new Vector3(0, 0, 40);
            World.AddPiece("roof", "$piece_roof", gazebo + new Vector3(0, 3, 0), new Vector3(4, 0.2f, 4));
            for (int i = 0; i < 8; i++)
                if (i != 4) World.AddPiece("pillar", "$piece_pillar", gazebo + Quaternion.Euler(0, i * 45, 0) * Vector3.forward * 1.5f, new Vector3(0.2f, 3, 0.2f));
            var open = World.AddChair(gazebo);
            Load();

            SitOn(chair);
            var text = Shown();
            Assert.Contains("Comfort 5", text);
            Assert.Contains("Rested 9 min", text);
            Assert.Equal(4, Sim.Drawn.Count(d => d.Text == "+1"));
            Assert.Contains("1 more nearby don't count (same kind)", text);

            // Moving forward stands the player up, and one frame later the card is gone.
            Tap(KeyCode.W);
            Assert.False(Player.IsSitting());
            Sim.Frame();
            Assert.DoesNotContain("Comfort 5", Shown());

            SitOn(outside);
            text = Shown();
            Assert.Contains("Comfort 1", text);
            Assert.Contains("not sheltered", text);
            // The lean-to has only a roof and one wall, and the card counts its open sides.
            Assert.Contains("Open on 5 sides", text);

            // The game finds no shelter there, the plugin's rays do: the card gives no reason, and not the last one.
            Tap(KeyCode.W);
            SitOn(open);
            text = Shown();
            Assert.Contains("not sheltered", text);
            Assert.DoesNotContain("Open", text);
        }

        [Fact]
        public void CalculateCountsTheBestOfEachKindAndTheGhost()
        {
            Player = World.Create();
            var at = new Vector3(20, 0, 0);
            Comfort("Stool", Piece.ComfortGroup.Chair, 1, at);
            Comfort("Throne", Piece.ComfortGroup.Chair, 2, at + Vector3.right);
            Comfort("Trophy", Piece.ComfortGroup.None, 1, at + Vector3.left);
            Comfort("Trophy", Piece.ComfortGroup.None, 1, at + Vector3.back);
            Comfort("Bed", Piece.ComfortGroup.Bed, 1, at + Vector3.forward);
            Comfort("Rug", Piece.ComfortGroup.Carpet, 1, at + Vector3.right * 11f);
            var entries = new List<ComfortInfo.Entry>();

            Assert.Equal(1, ComfortInfo.Calculate(false, at, null, entries));
            Assert.Empty(entries);

            // With true, Throne and Stool share the Chair group, so only Throne, the higher, is
            // listed, with Stool as skipped. The two Trophies in group None share a name, so one
            // is skipped. The Rug, 11 m away, is never listed.
            Assert.Equal(6, ComfortInfo.Calculate(true, at, null, entries));
            Assert.Equal(new[] { "Bed", "Throne", "Trophy" }, entries.Select(e => e.Piece.m_name).OrderBy(n => n));
            Assert.Equal(new[] { "Stool" }, entries.Single(e => e.Piece.m_name == "Throne").Skipped);
            Assert.Equal(new[] { "Trophy" }, entries.Single(e => e.Piece.m_name == "Trophy").Skipped);

            // A better bed about to be placed counts instead of the built one.
            var ghost = World.PiecePrefab("bed2", "Fine bed", Vector3.one).GetComponent<Piece>();
            ghost.m_comfort = 3;
            ghost.m_comfortGroup = Piece.ComfortGroup.Bed;
            // The ghost bed's comfort 3 replaces the built bed's 1, so the total moves from 6 to
            // 8, and the built bed becomes the ghost's skipped entry.
            Assert.Equal(8, ComfortInfo.Calculate(true, at, ghost, entries));
            Assert.Equal(new[] { "Bed" }, entries.Single(e => e.Piece == ghost).Skipped);
        }

        [Fact]
        public void RestedMinutesFollowTheRestedEffect()
        {
            Player = World.Create();
            // The rested effect's timings are set on the ObjectDB instance so that RestedMinutes
            // reads them.
            var rested = (SE_Rested)ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested);
            rested.m_baseTTL = 480f;
            rested.m_TTLPerComfortLevel = 120f;
            // 12 = (480 + 120 × 2) / 60: comfort 3 adds two levels above the first to the base
            // time.
            Assert.Equal(12f, ComfortInfo.RestedMinutes(3));
            // With ObjectDB destroyed, RestedMinutes must answer without the effect; for comfort 3
            // it then gives 7.
            Object.DestroyImmediate(ObjectDB.instance);
            Assert.Equal(7f, ComfortInfo.RestedMinutes(3));
        }
    }
}
