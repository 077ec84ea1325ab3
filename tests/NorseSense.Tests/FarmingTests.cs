/*
 * Drives the plugin's area planting, terrain levelling and harvest-and-replant with the cultivator
 * and hoe. Farm loads a world, registers the carrot seed and crop items in ObjectDB, puts the seed
 * piece on the cultivator's table, tills a wide circle around the origin and resets the AreaTools
 * and MassFarming statics. A test then brings a tool out with Out, which holds Left Ctrl while
 * scrolling to choose an area size, and clicks or picks with Alt+E. The assertions read the drawn
 * text, the last message, the live plants found by Planted and the LineRenderer rings drawn around
 * cells and ghosts.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NorseSense.Tests
{
    public class FarmingTests : Loaded
    {
        /// <summary>
        /// Both fields are set by Farm: Seed is read when a test places seeds by hand, and Crop is
        /// the prefab that Field copies.
        /// </summary>
        Plant Seed;
        Pickable Crop;

        // Carrots (seed item, crop, the seed piece on the cultivator), seeds carried, the meadow cultivated around the origin.
        void Farm(int seeds)
        {
            Load();
            Localization.instance.AddWord("piece_sapling_carrot", "Carrot");
            Localization.instance.AddWord("piece_woodroof", "wood roof");
            GameObject carrot = World.ItemPrefab("Carrot", "$item_carrot");
            GameObject seedItem = World.ItemPrefab("CarrotSeeds", "$item_carrotseeds");
            seedItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 100;
            carrot.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 100;
            ObjectDB.instance.m_items.Add(carrot);
            ObjectDB.instance.m_items.Add(seedItem);
            Crop = World.CropPrefab("Pickable_Carrot", carrot);
            Seed = World.SeedPrefab("sapling_carrot", "$piece_sapling_carrot", seedItem, Crop.gameObject);
            Table("Cultivator").m_pieces.Add(Seed.gameObject);
            if (seeds > 0) World.GiveItem(Player, "CarrotSeeds", seeds);
            // A 20 m radius covers every spot used here; the farthest, (8, 0, 2), is about 8.2 m
            // from the origin.
            Heightmap.FindHeightmap(Vector3.zero).SetMark(Vector3.zero, 20f, Heightmap.Mark.Cultivated, true);
            // The plugin keeps the chosen size and the seed table for the session; a new world starts them afresh.
            AccessTools.StaticFieldRefAccess<int>(typeof(AreaTools), "_plantShape") = 0;
            AccessTools.StaticFieldRefAccess<int>(typeof(AreaTools), "_terrainShape") = 0;
            AccessTools.StaticFieldRefAccess<float>(typeof(AreaTools), "_scrollReadyAt") = 0f;
            AccessTools.StaticFieldRefAccess<Dictionary<string, Piece>>(typeof(MassFarming), "_seedFor") = null;
        }

        /// <summary>
        /// Looks the tool up in ObjectDB and returns the piece table of its item data.
        /// </summary>
        static PieceTable Table(string tool) => ObjectDB.instance.GetItemPrefab(tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        // The tool out, aimed at the point, Left Ctrl held for the wheel notches.
        void Out(string tool, Vector3 aim, int notches = 0)
        {
            World.Equip(Player, tool);
            World.AimAt(Player, aim);
            Sim.Frame();
            Sim.Hold(KeyCode.LeftControl);
            for (int i = 0; i < notches; i++) { Sim.Scroll(1f); Sim.Frames(6); }
            Sim.Release(KeyCode.LeftControl);
            Sim.Frames(8);
        }

        /// <summary>
        /// The button goes down in one frame and comes up in the next.
        /// </summary>
        static void Click() { Sim.MouseDown(0); Sim.Frame(); Sim.MouseUp(0); Sim.Frame(); }

        /// <summary>
        /// Placement ghosts carry a Plant too, so they are filtered out and only placed plants are
        /// counted.
        /// </summary>
        static List<Plant> Planted() => Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Where(p => !Piece.IsGhost(p.gameObject)).ToList();
        /// <summary>
        /// Only active rings count, so rings that are hidden but still exist are left out.
        /// </summary>
        static List<LineRenderer> Rings(string name) => Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None).Where(l => l.name == name && l.gameObject.activeInHierarchy).ToList();

        [Fact]
        public void CtrlScrollPlantsAGridOfSeedsEachChargedLikeOne()
        {
            Farm(10);
            // A fire's base area reaches over the grid and hinders nothing.
            World.AddFire(new Vector3(4f, 0f, 4f), 5f);
            Out("Cultivator", new Vector3(0f, 0f, 4f), notches: 3);
            Assert.Contains("3 × 3, 9 of 9 can grow", Sim.DrawnText());
            Assert.Equal(8, Rings("AreaCell").Count);

            Click();
            // Nine seeds are planted and each is charged as one would be: the seeds drop from 10
            // to 1, and durability and stamina move by the matching totals.
            Assert.Equal(9, Planted().Count);
            Assert.Equal(1, Player.GetInventory().CountItems("$item_carrotseeds"));
            Assert.InRange(Player.GetStamina(), 10f, 11f);
            Assert.Equal(91f, Player.GetCurrentWeapon().m_durability);
            // Farming skill shows 0.09, which is 9 × 0.01.
            Assert.Equal(0.09f, Player.GetSkillFactor(Skills.SkillType.Farming), 3);
        }

        [Fact]
        public void ShortOfSeedsTheNearestCellsArePlanted()
        {
            Farm(4);
            Out("Cultivator", new Vector3(0f, 0f, 4f), notches: 3);
            Vector3 centre = Player.m_placementGhost.transform.position;
            Click();
            // With 4 seeds and 9 cells, planting stops at 4 and the message names the missing
            // materials.
            Assert.Contains("placed 4 of 9, out of materials", Messages.Last());
            Assert.Equal(4, Planted().Count);
            // The 1.1 m bound around the grid's centre admits only the cells nearest to it and
            // leaves out the far ones.
            Assert.All(Planted(), p => Assert.InRange(Utils.DistanceXZ(p.transform.position, centre), 0f, 1.1f));
        }

        [Fact]
        public void RaisedHoeAreaIsLevelledToOneHeight()
        {
            Farm(0);
            // The ground slopes 0.25 m per metre along x, so the tiles start at different heights.
            Heightmap.FindHeightmap(Vector3.zero).SetHeights((x, z) => 0.25f * x);
            Table("Hoe").m_pieces.Add(World.TerrainPrefab("raise", "$piece_raise", new TerrainOp.Settings { m_raise = true, m_raiseRadius = 1f, m_raiseDelta = 0.5f }).gameObject);
            Table("Hoe").m_pieces.Add(World.TerrainPrefab("mud_road", "$piece_level", new TerrainOp.Settings { m_level = true, m_levelRadius = 1f }).gameObject);
            Out("Hoe", new Vector3(0f, 0f, 4f), notches: 2);
            Assert.Contains("2 × 2, 4 tiles", Sim.DrawnText());
            Vector3 c = Player.m_placementGhost.transform.position;

            Click();
            Sim.Frames(2);
            // Samples the four tile corners at dx and dz of 0 and 1 from the ghost, covering the 2
            // × 2 area.
            var heights = new[] { 0f, 1f }.SelectMany(dx => new[] { 0f, 1f }.Select(dz =>
                { Heightmap.GetHeight(c + new Vector3(dx, 0f, dz), out float h); return h; })).ToList();
            // All four samples end at the ghost height plus the raise delta of 0.5, so the slope
            // of 0.25 between neighbours is gone.
            Assert.All(heights, h => Assert.Equal(c.y + 0.5f, h, 3));
        }

        /// <summary>
        /// With a lower maximum, fewer notches reach the largest allowed shape, and extra notches
        /// stay on it: for the cultivator at max 3, both 2 and 4 notches give 3 × 3.
        /// </summary>
        [Theory]
        [InlineData("Cultivator", 3, 4, "3 × 3, 9 of 9")]
        [InlineData("Cultivator", 4, 4, "3 × 3, 9 of 9")]
        [InlineData("Hoe", 2, 4, "2 × 2, 4 tiles")]
        [InlineData("Cultivator", 3, 2, "3 × 3, 9 of 9")]
        [InlineData("Hoe", 2, 1, "2 × 2, 4 tiles")]
        public void AreaStopsAtTheMaximumSide(string tool, int max, int notches, string shown)
        {
            Farm(0);
            Plugin.MaxPlantGrid.Value = max;
            Plugin.MaxHoeSize.Value = max;
            Table("Hoe").m_pieces.Add(World.TerrainPrefab("cultivate", "$piece_cultivate", new TerrainOp.Settings { m_paintCleared = true }).gameObject);
            Out(tool, new Vector3(0f, 0f, 4f), notches);
            Assert.Contains(shown, Sim.DrawnText());
        }

        [Fact]
        public void ALoweredLimitShrinksAChosenLineToOneThatFits()
        {
            Farm(0);
            Out("Cultivator", new Vector3(0f, 0f, 4f), notches: 2);
            Assert.Contains("Row of 5", Sim.DrawnText());
            Plugin.MaxPlantGrid.Value = 3;
            Sim.Frames(2);
            // Lowering the limit shrinks the chosen shape within two frames, without another
            // scroll.
            Assert.Contains("Row of 3", Sim.DrawnText());
        }

        // Five ripe carrots within 5 m of the first, one 8 m away.
        List<Pickable> Field()
        {
            // Distances from the first spot are 2, 2, 4 and √18 ≈ 4.24 m for the next four, and 8
            // m for the last.
            var spots = new[] { new Vector3(0f, 0f, 2f), new Vector3(2f, 0f, 2f), new Vector3(-2f, 0f, 2f), new Vector3(0f, 0f, 6f), new Vector3(3f, 0f, 5f), new Vector3(8f, 0f, 2f) };
            return spots.Select(p => { GameObject go = Object.Instantiate(Crop.gameObject, p, Quaternion.identity); go.SetActive(true); return go.GetComponent<Pickable>(); }).ToList();
        }

        void AltPick()
        {
            // Aims at the first carrot, just above the ground.
            World.AimAt(Player, new Vector3(0f, 0.1f, 2f));
            Sim.Hold(KeyCode.LeftAlt);
            Tap(KeyCode.E);
            Sim.Release(KeyCode.LeftAlt);
        }

        [Fact]
        public void AltPickHarvestsTheCropsAroundAndReplantsThem()
        {
            Farm(10);
            List<Pickable> field = Field();
            AltPick();
            // The five nearby crops are destroyed, while the one 8 m away stays.
            Assert.Equal(5, field.Count(c => c == null));
            Assert.NotNull(field[5]);
            Assert.Equal(5, Player.GetInventory().CountItems("$item_carrot"));
            // Right after the pick nothing is replanted yet.
            Assert.Empty(Planted());

            Sim.Seconds(0.45f);
            List<Plant> planted = Planted();
            Assert.Equal(5, planted.Count);
            foreach (Vector3 spot in new[] { new Vector3(0f, 0f, 2f), new Vector3(2f, 0f, 2f), new Vector3(-2f, 0f, 2f), new Vector3(0f, 0f, 6f), new Vector3(3f, 0f, 5f) })
                Assert.Contains(planted, p => Utils.DistanceXZ(p.transform.position, spot) < 0.01f);
            // Five seeds are replanted at the picked spots, leaving 10 − 5 = 5 seeds.
            Assert.Equal(5, Player.GetInventory().CountItems("$item_carrotseeds"));
        }

        [Theory]
        [InlineData(2, 100f, 100f, "2 of 5, out of seeds")]
        [InlineData(10, 25f, 100f, "2 of 5, out of stamina")]
        [InlineData(10, 100f, 0f, "0 of 5, cultivator broken")]
        public void ReplantStopsWhenSomethingRunsOut(int seeds, float stamina, float durability, string told)
        {
            Farm(seeds);
            Field();
            // Sets the durability of the carried cultivator.
            Player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_cultivator").m_durability = durability;
            AltPick();
            // Stamina is set after the pick but before the 0.45 s wait, so the lower value bears
            // on the replanting rather than on the harvest.
            Player.m_stamina = stamina;
            Sim.Seconds(0.45f);
            Assert.Contains("Replant", Messages.Last());
            Assert.Contains(told, Messages.Last());
        }

        [Fact]
        public void SeedGhostTellsWhetherItGrowsAndTheCultivatorChecksTheFarm()
        {
            Farm(10);
            World.AddPiece("wood_roof", "$piece_woodroof", new Vector3(0f, 2f, 5f), new Vector3(2f, 0.2f, 2f));
            Out("Cultivator", new Vector3(0f, 0f, 5f));
            Assert.Contains("Won't grow, no open sky (wood roof above)", Sim.DrawnText());
            // Only the red channel is compared, to tell the bad colour from the good one.
            Assert.Equal(Ui.BadColor.r, Rings("PlantGhostRing").Single().startColor.r, 2);

            // The roof spans z 4 to 6, so z 2.5 has open sky and tilled ground.
            World.AimAt(Player, new Vector3(0f, 0f, 2.5f));
            Sim.Frames(20);
            Assert.Contains("Carrot will grow here", Sim.DrawnText());
            Assert.Equal(Ui.GoodColor.r, Rings("PlantGhostRing").Single().startColor.r, 2);

            // Untilled ground: the ghost is red and a click plants nothing.
            Heightmap.FindHeightmap(Vector3.zero).SetMark(new Vector3(-3f, 0f, 3f), 1.5f, Heightmap.Mark.Cultivated, false);
            // This spot was un-marked just above, so the ground there is no longer cultivated.
            World.AimAt(Player, new Vector3(-3f, 0f, 3f));
            Sim.Frames(20);
            Assert.Contains("ground isn't cultivated", Sim.DrawnText());
            Assert.Equal(Ui.BadColor.r, Rings("PlantGhostRing").Single().startColor.r, 2);
            Click();
            Assert.Empty(Planted());

            Player.PlacePiece(Seed.GetComponent<Piece>(), new Vector3(3f, 0f, 3f), Quaternion.identity, false, false);
            Sim.Frame();
            // The second seed is placed 0.3 m from the first, close enough to be crowded.
            Player.PlacePiece(Seed.GetComponent<Piece>(), new Vector3(3.3f, 0f, 3f), Quaternion.identity, false, false);
            Sim.Frames(20);
            Assert.Equal(2, Rings("PlantRing").Count);
            Plant crowded = Planted().Single(p => p.GetStatus() == Plant.Status.NotEnoughSpace);
            Assert.Equal(3.3f, crowded.transform.position.x, 3);
            // Screen x and GUI x agree (only y flips), so the raw screen x can be compared with
            // the label's centre.
            Vector3 over = Camera.main.WorldToScreenPoint(crowded.transform.position + Vector3.up * 0.3f);
            // A precision of 0 compares the two values rounded to whole pixels.
            Assert.Equal(over.x, Sim.Drawn.Single(d => d.Kind == "Label" && d.Text.Contains("too close")).Rect.center.x, 0);
        }
    }
}
