/*
 * Checks the spawn view, its map overlay and the cell classifier against one prepared world.
 * BuildWorld shapes the terrain and adds a workbench base, a nest, a creature spawner, a single
 * monster spawn rule and a raid. It returns that rule so a test can change it. Helpers read the
 * result back: CellAt finds a cell's colour in the grid mesh, Lines gathers active line renderers
 * by name, and MapPixel maps a world point onto the overlay texture. The view tests call
 * BuildWorld before Load, so the plugin starts on the finished world.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NorseSense.Tests
{
    public class SpawnViewTests : Loaded
    {
        /// <summary>
        /// Fixed positions shared by the world builder and the assertions; moving one means moving
        /// every check that uses it.
        /// </summary>
        static readonly Vector3 Bench = new Vector3(-18f, 0f, 0f), Pond = new Vector3(15f, 0f, -15f);
        static readonly Vector3 Nest = new Vector3(5f, 0f, -28f), Spawner = new Vector3(-18f, 0f, 8f);

        // Meadow ground with a slope north of z 18 (56 degrees), a pond 2 m under the water, a workbench (base radius 20),
        // a nest, a creature spawner in the base, a meadow monster's spawn rule and one raid unlocked.
        SpawnSystem.SpawnData BuildWorld(RandomEvent raid = null)
        {
            Player = World.Create();
            Heightmap ground = Heightmap.FindHeightmap(Vector3.zero);
            float water = ZoneSystem.instance.m_waterLevel;
            // Ground within 6 m of the pond centre lies 2 m under water. Elsewhere the height is
            // (z − 18) × 1.5, clamped to 0..20, so z = 23 is 7.5 m up the slope and z = 5 is flat
            // at 0.
            ground.SetHeights((x, z) => new Vector2(x - Pond.x, z - Pond.z).magnitude < 6f ? water - 2f : Mathf.Clamp((z - 18f) * 1.5f, 0f, 20f));
            // The workbench's area has radius 20. Bench + (5, 0, −5) is about 7 m from it, while
            // (10, 0, 5) is about 28 m away.
            World.AddArea(World.AddPiece("piece_workbench", "$piece_workbench", Bench, new Vector3(2f, 1f, 1f)).gameObject, 20f);
            new GameObject("Nest").AddComponent<SpawnArea>().transform.position = Nest;
            new GameObject("Spawner").AddComponent<CreatureSpawner>().transform.position = Spawner;
            GameObject monster = new GameObject("Greyling");
            monster.SetActive(false);
            monster.AddComponent<MonsterAI>();
            var rule = new SpawnSystem.SpawnData { m_name = "Greyling", m_prefab = monster };
            var list = new SpawnSystemList();
            list.m_spawners.Add(rule);
            new GameObject("_ZoneSpawns").AddComponent<SpawnSystem>().m_spawnLists.Add(list);
            // The default raid carries only a name; the Classify test passes its own raid with a
            // spawn rule instead.
            RandEventSystem.instance.m_events.Add(raid ?? new RandomEvent { m_name = "army_eikthyr" });
            return rule;
        }

        static Color CellAt(Mesh mesh, Vector3 p)
        {
            // Cells are quads of four vertices, with v[i] the low corner and v[i + 2] the high
            // one. A point matches on [low, high) in x and z, so a point on a shared edge belongs
            // to the cell that starts there. Throws when no cell covers the point.
            Vector3[] v = mesh.vertices;
            for (int i = 0; i < v.Length; i += 4)
                if (p.x >= v[i].x && p.x < v[i + 2].x && p.z >= v[i].z && p.z < v[i + 2].z) return mesh.colors[i];
            throw new System.InvalidOperationException("no cell at " + p);
        }

        static List<LineRenderer> Lines(string name) =>
            Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None).Where(l => l.name == name && l.gameObject.activeInHierarchy).ToList();

        // The overlay's pixel under a world point, read through the overlay image's anchors on that map image.
        Color MapPixel(RawImage map, Vector3 p)
        {
            RawImage overlay = map.GetComponentsInChildren<RawImage>(true).Single(i => i.name == "NorseSense_SpawnOverlay");
            Assert.True(overlay.enabled);
            var tex = (Texture2D)overlay.texture;
            // The side length of the square world that the minimap texture covers, in metres.
            float world = Minimap.instance.m_textureSize * Minimap.instance.m_pixelSize;
            Rect uv = map.uvRect;
            RectTransform rt = overlay.rectTransform;
            // The world position becomes a 0..1 fraction of the map texture, with the origin at
            // its centre, and then a fraction of the visible uvRect. For example, x = 0 with a
            // uvRect x of 0.25 and width of 0.5 gives 0.5.
            float ax = ((p.x / world + 0.5f) - uv.x) / uv.width, az = ((p.z / world + 0.5f) - uv.y) / uv.height;
            // The overlay covers only its anchor span of the map image, so the fraction is taken
            // again within anchorMin..anchorMax before the texel is picked.
            float fx = (ax - rt.anchorMin.x) / (rt.anchorMax.x - rt.anchorMin.x), fz = (az - rt.anchorMin.y) / (rt.anchorMax.y - rt.anchorMin.y);
            return tex.GetPixel(Mathf.FloorToInt(fx * tex.width), Mathf.FloorToInt(fz * tex.height));
        }

        [Fact]
        public void SpawnViewTintsTheGroundAndDrawsRingsAndLegend()
        {
            BuildWorld();
            Load();
            // With the map off, the ground grid is what is under test. One F7 tap from Off turns
            // on Spawns, matching the cycle order checked in StartTests.
            Plugin.ShowOnMap.Value = false;
            Tap(KeyCode.F7);
            Sim.Frames(10);

            Mesh mesh = Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None).Single(f => f.name == "Grid").sharedMesh;
            Assert.Equal(SpawnRules.ProtectedColor, CellAt(mesh, Bench + new Vector3(5f, 0f, -5f)));
            Assert.Equal(SpawnRules.ExposedColor, CellAt(mesh, new Vector3(10f, 0f, 5f)));
            // (10, 0, 23) sits 7.5 m up the slope, which rises 1.5 m per metre.
            Assert.Equal(SpawnRules.SteepColor, CellAt(mesh, new Vector3(10f, 0f, 23f)));
            Assert.Equal(SpawnRules.WaterColor, CellAt(mesh, Pond));

            List<LineRenderer> outline = Lines("BaseOutline");
            Assert.NotEmpty(outline);
            var points = outline.SelectMany(l => Enumerable.Range(0, l.positionCount).Select(l.GetPosition)).ToList();
            // Every outline point lies at the workbench's 20 m radius, within 0.1 m.
            Assert.All(points, p => Assert.InRange(Utils.DistanceXZ(p, Bench), 19.9f, 20.1f));
            Assert.Single(Lines("Trigger"));
            Assert.Single(Lines("Spawn"));
            LineRenderer disc = Lines("Spawner").Single();
            // The creature spawner stands inside the base, and its disc is expected in the good
            // colour at 0.8.
            Assert.Equal(Ui.Alpha(Ui.GoodColor, .8f), disc.startColor);

            string legend = Sim.DrawnText();
            Assert.Matches(@"\n\d+% safe\n", legend);
            Assert.Contains("Monsters can spawn", legend);
            // Only the workbench is built so far, short of the three base pieces the text asks
            // for.
            Assert.Contains("Raids won't come here (needs 3+ base pieces like fires and beds)", legend);
            Assert.DoesNotContain("Safe once placed", legend);

            // A workbench ghost outside the base previews the ground it would protect.
            Piece prefab = World.PiecePrefab("piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f));
            World.AddArea(prefab.gameObject, 20f);
            // Adding the prefab to the hammer's build pieces gives the player a workbench to
            // place.
            Player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "$item_hammer").m_shared.m_buildPieces.m_pieces.Add(prefab.gameObject);
            World.Equip(Player, "Hammer");
            // Aiming at (5, 0, 0), 23 m from the bench, puts the ghost outside the base, and (10,
            // 0, 5) lies about 7 m from it, inside the ghost's 20 m radius.
            World.AimAt(Player, new Vector3(5f, 0f, 0f));
            Sim.Seconds(1.6f);
            Assert.Contains("Safe once placed", Sim.DrawnText());
            Assert.Single(Lines("GhostRing"));
            // The ghost's own area isn't built base: the outline is still the workbench's alone.
            Assert.All(Lines("BaseOutline").SelectMany(l => Enumerable.Range(0, l.positionCount).Select(l.GetPosition)),
                p => Assert.InRange(Utils.DistanceXZ(p, Bench), 19.9f, 20.1f));
            Color ghostCell = CellAt(mesh, new Vector3(10f, 0f, 5f));
            // The preview colour, its alpha pulsing between 0.2 and 1 times the preview's.
            Color preview = SpawnRules.PreviewColor;
            Assert.Equal(new[] { preview.r, preview.g, preview.b }, new[] { ghostCell.r, ghostCell.g, ghostCell.b });
            // The 1e-4 margin absorbs float error at both ends of the pulse.
            Assert.InRange(ghostCell.a, SpawnRules.PreviewColor.a * 0.2f - 1e-4f, SpawnRules.PreviewColor.a + 1e-4f);

            // Two fires by the player make three base pieces: raids can come.
            World.AddFire(new Vector3(2f, 0f, -3f), 5f);
            World.AddFire(new Vector3(-3f, 0f, -3f), 5f);
            Sim.Seconds(2f);
            Assert.Contains("Raids can come here", Sim.DrawnText());

            // A raid that starts at the base draws its ring.
            Assert.Empty(Lines("RaidRing"));
            // The first raid in the list is started centred on the bench, and its ring is expected
            // at 60 m, within 0.1 m.
            RandEventSystem.instance.SetRandomEvent(RandEventSystem.instance.m_events[0], Bench);
            Sim.Seconds(2f);
            LineRenderer ring = Lines("RaidRing").Single();
            Assert.All(Enumerable.Range(0, ring.positionCount).Select(ring.GetPosition), p => Assert.InRange(Utils.DistanceXZ(p, Bench), 59.9f, 60.1f));
        }

        [Fact]
        public void MapOverlayPaintsTheVerdictsOnBothMaps()
        {
            BuildWorld();
            Load();
            Plugin.BaseViewMode.Value = ViewMode.Spawns;
            Sim.Frames(15);

            // Expected pixels are compared as Color32, so the float colours only need to match
            // after conversion to bytes.
            Color32 green = (Color32)Ui.Alpha(Ui.GoodColor, 0.5f), red = (Color32)Ui.Alpha(Ui.BadColor, 0.65f);
            foreach (RawImage map in new[] { Minimap.instance.m_mapImageSmall, Minimap.instance.m_mapImageLarge })
            {
                // The large map opens only after M; the small one is already showing.
                if (map == Minimap.instance.m_mapImageLarge) Tap(KeyCode.M);
                Assert.True(map.gameObject.activeInHierarchy);
                Assert.Equal(green, (Color32)MapPixel(map, Bench + new Vector3(5f, 0f, 5f)));
                // (30, 0, −40) is about 62 m from the bench and on flat ground away from the pond,
                // so the overlay paints it red.
                Assert.Equal(red, (Color32)MapPixel(map, new Vector3(30f, 0f, -40f)));
            }

            // At (100, 0, 100) the overlay paints nothing: every texel ends fully transparent.
            Player.transform.position = new Vector3(100f, 0f, 100f);
            Sim.Frames(15);
            var tex = (Texture2D)Minimap.instance.m_mapImageSmall.GetComponentsInChildren<RawImage>(true).Single(i => i.name == "NorseSense_SpawnOverlay").texture;
            Assert.All(tex.GetPixels(), c => Assert.Equal(0f, c.a));
        }

        [Fact]
        public void ClassifyRanksBlockedAndBaseFirstThenWaterRulesThenSlope()
        {
            // The raid's rule allows altitude down to −10, while the monster rule keeps its
            // default. With the pond floor 2 m under water, that difference is what separates
            // RaidOnly from Water.
            var raidRule = new SpawnSystem.SpawnData { m_minAltitude = -10f };
            // The collection initializer adds raidRule to the m_spawn list the new event already
            // has.
            var raid = new RandomEvent { m_name = "army", m_spawn = { raidRule } };
            SpawnSystem.SpawnData rule = BuildWorld(raid);
            // The raid spawns the same monster prefab as the zone rule.
            raidRule.m_prefab = rule.m_prefab;
            var raids = new List<RandomEvent> { raid };
            World.AddPiece("wood_wall", "$piece_woodwall", new Vector3(40f, 0f, 0f), new Vector3(2f, 2f, 2f));

            // Classify takes the point by ref and may move it. The local function passes its own
            // parameter, so the test's vectors stay unchanged.
            SpawnCell At(Vector3 p, List<RandomEvent> r) => SpawnRules.Classify(ref p, r);
            Assert.Equal(SpawnCell.Blocked, At(new Vector3(40f, 5f, 0f), raids));
            Assert.Equal(SpawnCell.Protected, At(Bench + new Vector3(5f, 0f, 0f), raids));
            Assert.Equal(SpawnCell.RaidOnly, At(Pond, raids));
            // Without raids the pond is plain Water.
            Assert.Equal(SpawnCell.Water, At(Pond, null));
            Assert.Equal(SpawnCell.Steep, At(new Vector3(10f, 0f, 23f), raids));
            Assert.Equal(SpawnCell.Exposed, At(new Vector3(10f, 0f, 5f), raids));
            // Once the monster rule also reaches −10 m, the pond becomes an ordinary exposed cell.
            rule.m_minAltitude = -10f;
            Assert.Equal(SpawnCell.Exposed, At(Pond, raids));
        }
    }
}
