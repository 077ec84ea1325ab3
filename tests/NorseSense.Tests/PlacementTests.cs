/*
 * Drives the placement ghost through a simulated world and checks the text it draws. It covers the
 * reasons a placement is refused, the station level an extension would give, and how far the
 * ground under a terrain tool has moved. Each test builds pieces with World, puts one on a tool's
 * build table through Aim, lets half a second pass and reads what Sim drew. Two tests call the
 * description methods directly instead. The constructor registers display words so that a prefab's
 * "$" token reads as a plain name in the expected strings.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace NorseSense.Tests
{
    public class PlacementTests : Loaded
    {
        public PlacementTests()
        {
            Load();
            // The keys are the names given to Prefab and World.AddPiece. Their "$" tokens then
            // read as these words in the asserted text, e.g. "$piece_woodwall" becomes "Overlaps
            // wood wall".
            foreach (var (key, word) in new[] { ("piece_woodwall", "wood wall"), ("piece_woodfloor", "wood floor"),
                         ("piece_workbench", "Workbench"), ("piece_choppingblock", "Chopping block"), ("piece_tanningrack", "Tanning rack"), ("piece_firepit", "Fire pit") })
                Localization.instance.AddWord(key, word);
        }

        // The piece in hand (added to the tool's table) aimed at the point, a moment later; the text of the drawn boxes.
        private string Aim(string tool, Component prefab, Vector3 at)
        {
            var table = World.Equip(Player, tool).m_shared.m_buildPieces;
            // A test may aim the same prefab more than once, so it is added only once and the
            // selection below finds that one entry.
            if (!table.m_pieces.Contains(prefab.gameObject)) table.m_pieces.Add(prefab.gameObject);
            table.m_selected = table.m_pieces.IndexOf(prefab.gameObject);
            World.AimAt(Player, at);
            // Half a second lets the ghost follow the new aim before the drawn text is read. Aim
            // returns everything drawn, so callers test with Contains.
            Sim.Seconds(0.5f);
            return Sim.DrawnText();
        }

        /// <summary>
        /// The display name is the name with "$" in front, so only names registered in the
        /// constructor show as words.
        /// </summary>
        private static Piece Prefab(string name, Vector3 size) => World.PiecePrefab(name, "$" + name, size);

        private static StationExtension Extension(string name, CraftingStation station, bool stack = false)
        {
            // Every extension is a one-metre cube piece. m_stack marks a kind that still raises
            // the level when one of it is already there.
            var ext = Prefab(name, Vector3.one).gameObject.AddComponent<StationExtension>();
            ext.m_craftingStation = station;
            ext.m_stack = stack;
            return ext;
        }

        /// <summary>
        /// A negative by lowers the ground, as the theory's -7.5 and -8 do.
        /// </summary>
        private static void Raise(Vector3 at, float by, float radius) =>
            Object.Instantiate(World.TerrainPrefab("raise", "raise", Settings(by, radius)).gameObject, at, Quaternion.identity).SetActive(true);

        private static TerrainOp.Settings Settings(float by, float radius) =>
            new TerrainOp.Settings { m_raise = true, m_raiseDelta = by, m_raiseRadius = radius };

        /// <summary>
        /// One frame of W moves the player a little, and later aims are taken from the player's new
        /// position.
        /// </summary>
        private void Step()
        {
            Sim.Hold(KeyCode.W);
            Sim.Frame();
            Sim.Release(KeyCode.W);
            Sim.Frame();
        }

        [Fact]
        public void InvalidGhostSaysWhy()
        {
            // The existing wall runs 4 m along z and the ghost 4 m along x, so aiming at (1, 0, 3)
            // makes them cross. m_noClipping turns that crossing into a reason.
            World.AddPiece("wood_wall", "$piece_woodwall", new Vector3(0f, 0f, 4f), new Vector3(0.5f, 2f, 4f));
            var wall = Prefab("piece_woodwall", new Vector3(4f, 2f, 0.5f));
            wall.m_noClipping = true;
            Assert.Contains("Overlaps wood wall", Aim("Hammer", wall, new Vector3(1f, 0f, 3f)));

            World.AddPiece("wood_floor", "$piece_woodfloor", new Vector3(-4f, 0f, 3f), new Vector3(3f, 0.2f, 3f));
            var stakes = Prefab("stakes", Vector3.one);
            stakes.m_groundOnly = true;
            // The floor's top is at 0.2 m, so this aim puts the stakes on wood. The next aim, at
            // open ground, must show no Placement row at all.
            Assert.Contains("Must stand on the ground", Aim("Hammer", stakes, new Vector3(-4f, 0.2f, 3f)));
            Assert.DoesNotContain("Placement", Aim("Hammer", stakes, new Vector3(2f, 0f, 3f)));

            // Ground rises 1 m for each metre past z = -2, so at z = -4 the height is 2, hence the
            // aim at y = 2. A slope of 1 in 1 is the 45° in the message.
            Heightmap.FindHeightmap(Vector3.zero).SetHeights((x, z) => z < -2f ? -2f - z : 0f);
            var table = Prefab("table", Vector3.one);
            table.m_notOnTiltingSurface = true;
            Assert.Contains("Surface too steep (45°, max 37°)", Aim("Hammer", table, new Vector3(0f, 2f, -4f)));
            Assert.DoesNotContain("Placement", Aim("Hammer", table, new Vector3(2f, 0f, 3f)));

            var fire = World.AddPiece("fire_pit", "$piece_firepit", new Vector3(6f, 0f, 6f), Vector3.one);
            var hearth = Prefab("hearth", Vector3.one);
            hearth.m_blockRadius = 4f;
            hearth.m_blockingPieces.Add(fire);
            // The aim point is 3 m from the fire pit, inside the 4 m block radius.
            Assert.Contains("Too close to Fire pit, needs 4 m", Aim("Hammer", hearth, new Vector3(6f, 0f, 3f)));

            // The ward's owner is a different player id. The aim point is about 1.8 m from its
            // centre, inside the 3 m given.
            World.AddWard(new Vector3(-5f, 0f, 7f), Player.GetPlayerID() + 1, true, 3f);
            Assert.Contains("Inside a ward you aren't permitted on", Aim("Hammer", table, new Vector3(-4f, 0f, 5.5f)));

            // A lake: its bed at -3 m, the water's surface at -1 m.
            Heightmap.FindHeightmap(Vector3.zero).SetHeights((x, z) => x > 1f && x < 6f && z > -6f && z < -1f ? -3f : 0f);
            var lake = new GameObject("Lake");
            lake.transform.position = new Vector3(3.5f, -1f, -3.5f);
            var water = lake.AddComponent<BoxCollider>();
            water.size = new Vector3(5f, 4f, 5f);
            water.isTrigger = true;
            lake.AddComponent<WaterVolume>();
            var raft = Prefab("raft", Vector3.one);
            raft.m_waterPiece = true;
            // Aimed at the bed at -3, the water piece is expected at -1, the lake object's height,
            // with no placement reason.
            Assert.DoesNotContain("Placement", Aim("Hammer", raft, new Vector3(3.5f, -3f, -3.5f)));
            Assert.Equal(-1f, Player.m_placementGhost.transform.position.y, 3);
            var chest = Prefab("chest", Vector3.one);
            chest.m_noInWater = true;
            Assert.Contains("Can't go in water", Aim("Hammer", chest, new Vector3(3.5f, -3f, -3.5f)));
        }

        [Fact]
        public void ExtensionGhostTellsTheStationLevel()
        {
            // The bench is 9 m from (-3, 0, 3), the distance the first message reports, and 3 m
            // from (3, 0, 3), where the level preview shows.
            var bench = World.AddStation("piece_workbench", "$piece_workbench", new Vector3(6f, 0f, 3f));
            var block = Extension("piece_choppingblock", bench);

            string far = Aim("Hammer", block, new Vector3(-3f, 0f, 3f));
            Assert.Contains("None within 5 m", far);
            Assert.Contains("nearest is 9.0 m away", far);
            Assert.Contains("Workbench\nLevel 1 » 2", Aim("Hammer", block, new Vector3(3f, 0f, 3f)));

            // Placing the block gives the bench its chopping block, so a second ghost nearby must
            // report no further level.
            Tap(KeyCode.Mouse0);
            Assert.Contains("Already has a Chopping block, stays level 2", Aim("Hammer", block, new Vector3(4f, 0f, 2f)));
        }

        [Fact]
        public void TerrainToolsShowHowFarTheGroundMoved()
        {
            var raise = World.TerrainPrefab("raise", "$piece_raise", Settings(3f, 6f));
            Assert.Contains("Untouched", Aim("Hoe", raise, new Vector3(0f, 0f, 3f)));
            Tap(KeyCode.Mouse0);
            Step();
            // After one 3 m raise, the ±8 m limit leaves 8 + 3 = 11 m to dig and 8 - 3 = 5 m to
            // raise.
            string raised = Aim("Hoe", raise, Player.transform.position + new Vector3(0f, 0f, 3f));
            Assert.Contains("3.0 m above original", raised);
            Assert.Contains("can dig 11.0 m, raise 5.0 m", raised);
            // Two more raises would take the ground to 9 m, past 8, so the row must report the
            // limit instead of a height.
            for (int i = 0; i < 2; i++)
            {
                Tap(KeyCode.Mouse0);
                Step();
                Aim("Hoe", raise, Player.transform.position + new Vector3(0f, 0f, 3f));
            }
            Assert.Contains("At the raise limit", Aim("Hoe", raise, Player.transform.position + new Vector3(0f, 0f, 3f)));

            // Away from the raised ground, a pickaxe whose hit spawns a 1 m dig checks the same
            // row for an item rather than a build piece.
            Player.transform.position = new Vector3(20f, 0f, 0f);
            var pickaxe = World.ItemPrefab("Pickaxe", "$item_pickaxe");
            pickaxe.GetComponent<ItemDrop>().m_itemData.m_shared.m_spawnOnHitTerrain = World.TerrainPrefab("dig", "dig", Settings(-1f, 1f)).gameObject;
            ObjectDB.instance.m_items.Add(pickaxe);
            World.GiveItem(Player, "Pickaxe", 1);
            World.Equip(Player, "Pickaxe");
            World.AimAt(Player, new Vector3(20f, 0f, 3f));
            Tap(KeyCode.Mouse0);
            Sim.Seconds(0.5f);
            // The row has a panel of its own: the only labels drawn on it are the ground row's.
            var ground = Sim.Drawn.Single(d => d.Text == "Ground");
            // The panel is the first texture containing the Ground label's centre. Every label
            // centred inside it is counted.
            var panel = Sim.Drawn.First(d => d.Kind == "Texture" && d.Rect.Contains(ground.Rect.center));
            var onPanel = Sim.Drawn.Where(d => d.Kind == "Label" && panel.Rect.Contains(d.Rect.center)).Select(d => d.Text).ToList();
            Assert.Equal(3, onPanel.Count);
            Assert.Equal("Ground", onPanel[0]);
            Assert.EndsWith("m below original", onPanel[1]);
            Assert.StartsWith("can dig", onPanel[2]);
        }

        [Fact]
        public void ReasonsComeInTheGameOrder()
        {
            World.AddPiece("wood_floor", "$piece_woodfloor", new Vector3(0f, 0f, 3f), new Vector3(4f, 0.2f, 4f));
            World.AddPiece("wood_wall", "$piece_woodwall", new Vector3(1.5f, 0f, 3f), new Vector3(0.5f, 2f, 4f));
            var piece = Prefab("brazier", new Vector3(1.5f, 1f, 1.5f));
            // All four restrictions fail at once. The line lists them comma-joined in a fixed
            // order, with only the first capitalised.
            piece.m_groundOnly = piece.m_notOnWood = piece.m_notOnFloor = piece.m_noClipping = true;
            Aim("Hammer", piece, new Vector3(1f, 0.2f, 3f));
            Assert.Equal(Player.PlacementStatus.Invalid, Player.GetPlacementStatus());
            Assert.Equal("Must stand on the ground, can't stand on wood, can't stand on a floor, overlaps wood wall", PlacementInfo.Line.Value);

            // The biome is judged before the piece's own restrictions.
            var reed = Prefab("reed_bed", new Vector3(1.5f, 1f, 1.5f));
            reed.m_groundOnly = true;
            // The spot lies in neither biome, so the status is WrongBiome and only the biome
            // reason shows, not the ground rule also set.
            reed.m_onlyInBiome = Heightmap.Biome.Swamp | Heightmap.Biome.Mistlands;
            Aim("Hammer", reed, new Vector3(1f, 0.2f, 3f));
            Assert.Equal(Player.PlacementStatus.WrongBiome, Player.GetPlacementStatus());
            Assert.Equal("Only in Swamp, Mistlands", PlacementInfo.Line.Value);
        }

        [Theory]
        [InlineData(-7.5f, "7.5 m below original", "can dig 0.5 m, raise 15.5 m", "Warn")]
        [InlineData(-8f, "At the dig limit", "8.0 m below original, limit is ±8 m", "Bad")]
        public void GroundRowKeepsToTheEightMetreLimit(float by, string value, string detail, string tone)
        {
            Raise(new Vector3(10f, 0f, 10f), by, 2f);
            Sim.Frame();
            // Describe is private and static, so it is reached through reflection at the point
            // just lowered.
            var row = (InfoRow)typeof(TerrainInfo).GetMethod("Describe", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new Vector3(10f, 0f, 10f) });
            Assert.Equal((value, detail, tone), (row.Value, row.Detail, row.Tone.ToString()));
        }

        [Fact]
        public void StationLevelCountsEachKindOnce()
        {
            // Two chopping blocks and one stacking extension make level 3: the base 1, plus 1 for
            // the chopping kind counted once, plus 1 for the stacking piece.
            var bench = World.AddStation("piece_workbench", "$piece_workbench", new Vector3(0f, 0f, 10f));
            var block = Extension("piece_choppingblock", bench);
            var rack = Extension("piece_tanningrack", bench);
            var stacking = Extension("piece_stack", bench, stack: true);
            foreach (var ext in new[] { block, stacking })
                World.AddExtension(ext.name, ext.GetComponent<Piece>().m_name, new Vector3(2f, 0f, 10f), bench).m_stack = ext.m_stack;
            World.AddExtension("piece_choppingblock", "$piece_choppingblock", new Vector3(-2f, 0f, 10f), bench);
            var pos = new Vector3(0f, 0f, 12f);

            // A tanning rack is a new kind and lifts the level to 4. The stacking ghost does the
            // same though one is already placed, while another chopping block does not.
            Assert.Equal("Level 3 » <b>4</b>", StationInfo.DescribeGhost(rack, pos).Value);
            Assert.Equal("Level 3 » <b>4</b>", StationInfo.DescribeGhost(stacking, pos).Value);
            Assert.Equal("Already has a Chopping block, stays level 3", StationInfo.DescribeGhost(block, pos).Value);

            // A second bench 5 m further on is also in reach of the ghost at 12.5. Only it lacks a
            // chopping block, hence 1 of 2.
            World.AddStation("piece_workbench", "$piece_workbench", new Vector3(0f, 0f, 15f));
            Assert.Equal("upgrades 1 of 2 Workbenchs in reach", StationInfo.DescribeGhost(block, new Vector3(0f, 0f, 12.5f)).Detail);
        }
    }
}
