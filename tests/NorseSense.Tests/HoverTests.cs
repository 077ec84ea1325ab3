/*
 * Checks the lines the plugin adds to hover text for fires, portals and crafting stations, and the
 * wording of PortalInfo.Describe and StationInfo.Describe called directly. Hover aims the player
 * at a point, waits two frames for the HUD to refresh and returns the hover text without colour
 * tags. Plain does the same stripping for the describe methods. Workbench builds a bench with four
 * extension kinds registered in the hammer's piece table, three of them learned, so station text
 * can tell pieces not built from pieces not discovered.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace NorseSense.Tests
{
    public class HoverTests : Loaded
    {
        // The hover text the player sees when aiming at the point, colour tags left out.
        string Hover(Vector3 point)
        {
            World.AimAt(Player, point);
            Sim.Frames(2);
            return Plain(Hud.instance.m_hoverText);
        }

        /// <summary>
        /// Null passes through as null instead of reaching Regex.Replace, which throws on null
        /// input.
        /// </summary>
        static string Plain(string text) => text == null ? null : Regex.Replace(text, "<[^>]+>", "");

        // A workbench at (0,0,3) whose four extension kinds are in the hammer's table; all known but the tool shelf.
        CraftingStation Workbench()
        {
            CraftingStation bench = World.AddStation("piece_workbench", "$piece_workbench", new Vector3(0f, 0f, 3f));
            // Each row pairs a piece name with the display name used for recipes and in the
            // expected text.
            string[,] kinds = { { "piece_chopping", "Chopping block" }, { "piece_tanning", "Tanning rack" }, { "piece_adze", "Adze" }, { "piece_shelf", "Tool shelf" } };
            for (int i = 0; i < kinds.GetLength(0); i++)
            {
                Piece prefab = World.PiecePrefab(kinds[i, 0], kinds[i, 1], Vector3.one);
                // The extension component tied to bench is what makes each prefab an extension
                // kind of this bench.
                prefab.gameObject.AddComponent<StationExtension>().m_craftingStation = bench;
                ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(prefab.gameObject);
                // Recipes are learned by display name for the first three only, leaving the tool
                // shelf undiscovered, which the text reports as "1 not discovered yet".
                if (i < 3) Player.m_knownRecipes.Add(kinds[i, 1]);
            }
            return bench;
        }

        [Fact]
        public void FireHoverSaysWhyItIsNotBurning()
        {
            Load();
            World.AddFire(new Vector3(0f, 0f, 2f), 5f);
            // A plank 0.5 m over the fire is what blocks the smoke.
            World.AddPiece("wood_plank", "Plank", new Vector3(0f, 0.5f, 2f), new Vector3(0.6f, 0.1f, 0.6f));
            Assert.EndsWith("\nNot burning: something is too close above the flames, the smoke can't get out", Hover(new Vector3(0f, 0.2f, 2f)));

            // Wet weather with no roof over the second fire gives the rain reason.
            EnvMan.instance.m_wet = true;
            World.AddFire(new Vector3(2f, 0f, 0f), 5f);
            Assert.EndsWith("\nGoes out: rain and no roof above", Hover(new Vector3(2f, 0.2f, 0f)));

            // With zero fuel the hover ends on the plain use prompt, with no reason line.
            World.AddFire(new Vector3(-2f, 0f, 0f), 0f);
            string empty = Hover(new Vector3(-2f, 0.2f, 0f));
            Assert.EndsWith("$piece_use", empty);
        }

        [Fact]
        public void PortalHoverSaysWhereItLeadsAndWhatCantPass()
        {
            Load();
            TeleportWorld home = World.AddPortal(new Vector3(0f, 0f, 3f), "home");
            // From the first portal at (0, 0, 3) this is 872.6 m east and 872.6 m north, about
            // 1234 m diagonally, shown as 1.2 km north-east.
            Vector3 far = new Vector3(872.6f, 0f, 875.6f);
            World.AddHeightmap(far, 16, 1f, Heightmap.Biome.Meadows);
            World.AddPortal(far, "home");
            ObjectDB.instance.m_items.Add(World.ItemPrefab("Wood", "$item_wood"));
            World.GiveItem(Player, "Wood", 30);
            Sim.Seconds(1.6f);

            string text = Hover(new Vector3(0f, 1f, 3f));
            Assert.Contains("\nLeads to: 1.2 km north-east, Meadows", text);
            // Thirty wood is teleportable, so nothing is listed as blocked.
            Assert.EndsWith("\nYour items can teleport", text);

            Localization.instance.AddWord("item_copperore", "Copper ore");
            GameObject ore = World.ItemPrefab("CopperOre", "$item_copperore");
            ore.GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = false;
            ObjectDB.instance.m_items.Add(ore);
            World.GiveItem(Player, "CopperOre", 20);
            // Twenty non-teleportable ore are named with their count.
            Assert.EndsWith("\nCan't teleport: Copper ore x20", Hover(new Vector3(0f, 1f, 3f)));

            // A world where every item may teleport.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.TeleportAll);
            Assert.EndsWith("\nYour items can teleport", Hover(new Vector3(0f, 1f, 3f)));
        }

        [Fact]
        public void StationHoverCountsLevelsAndSaysWhyItCantCraft()
        {
            Load();
            CraftingStation bench = Workbench();
            World.AddExtension("piece_chopping", "Chopping block", new Vector3(2f, 0f, 3f), bench);
            string text = Hover(new Vector3(0f, 0.5f, 3f));
            // One extension built on the bench gives level 2 of 5. The tanning rack and adze are
            // known but not built, the shelf is counted as undiscovered, and the bench has no
            // roof.
            Assert.Contains("\nLevel 2 of 5\nChopping block\nNot built: Tanning rack, Adze, 1 not discovered yet\nCan't craft: no roof above", text);

            CraftingStation forge = World.AddStation("forge", "$piece_forge", new Vector3(-3f, 0f, 0f));
            // The forge needs no roof but does need a fire, so only the fire reason is shown.
            forge.m_craftRequireRoof = false;
            forge.m_craftRequireFire = true;
            Assert.EndsWith("\nCan't craft: needs a fire nearby", Hover(new Vector3(-3f, 0.5f, 0f)));
        }

        [Fact]
        public void DistanceAndHeadingWording()
        {
            Load();
            // The second and third cases are both 100 m out, at about 22.0 and 23.0 degrees east
            // of north, so the split between north and north-east lies between them; 0.3 m rounds
            // to 0 m and gets no heading.
            var cases = new (float x, float z, string said)[]
            {
                (-872.6f, 872.6f, "1.2 km north-west"),
                (37.46f, 92.72f, "100 m north,"), (39.07f, 92.05f, "100 m north-east"), (0.3f, 0f, "0 m,"),
            };
            for (int i = 0; i < cases.Length; i++)
            {
                TeleportWorld from = World.AddPortal(new Vector3(0f, 0f, 0f), "t" + i);
                // The far portal stands 5 m higher, yet 0.3 m across reads as 0 m, so height
                // doesn't count toward the distance.
                World.AddPortal(new Vector3(cases[i].x, 5f, cases[i].z), "t" + i);
                // Pairs the portals so Describe sees the link.
                ZDOMan.instance.ConnectPortals();
                Assert.StartsWith("Leads to: " + cases[i].said, Plain(PortalInfo.Describe(from)));
            }
        }

        [Fact]
        public void PairingReasons()
        {
            Load();
            TeleportWorld lone = World.AddPortal(Vector3.zero, "solo");
            // Three portals share "trio" and are connected once; "pair" is added after that, so
            // its two portals are a free match not yet linked.
            TeleportWorld[] three = { World.AddPortal(Vector3.one, "trio"), World.AddPortal(Vector3.one * 2f, "trio"), World.AddPortal(Vector3.one * 3f, "trio") };
            ZDOMan.instance.ConnectPortals();
            TeleportWorld waiting = World.AddPortal(Vector3.one * 4f, "pair");
            World.AddPortal(Vector3.one * 5f, "pair");

            Assert.Equal("No other portal has this tag. Build one with the same tag.", Plain(PortalInfo.Describe(lone)));
            Assert.Equal("A free match exists, the server pairs it within a few seconds.", Plain(PortalInfo.Describe(waiting)));
            string unpaired = Plain(PortalInfo.Describe(three[2]));
            // The third trio portal is the one left without a partner.
            Assert.Equal("Every other portal with this tag is already paired.\n3 portals share this tag, only two can pair. Give each pair its own tag.", unpaired);
            // A paired trio portal still gets the shared-tag warning.
            Assert.EndsWith("\n3 portals share this tag, only two can pair. Give each pair its own tag.", Plain(PortalInfo.Describe(three[0])));

            // As a client, after 0.6 s, the wording turns general: the lone portal needs exactly
            // one other and the tag count reads "3+".
            ZNet.instance.m_isServer = false;
            Sim.Seconds(0.6f);
            Assert.Equal("Needs exactly one other portal with this tag.", Plain(PortalInfo.Describe(lone)));
            Assert.StartsWith("Every other portal with this tag is already paired.\n3+ portals", Plain(PortalInfo.Describe(three[2])));
        }

        [Fact]
        public void SecondCopiesOfAKindDontCount()
        {
            Load();
            CraftingStation bench = Workbench();
            World.AddExtension("piece_chopping", "Chopping block", new Vector3(2f, 0f, 3f), bench);
            World.AddExtension("piece_chopping", "Chopping block", new Vector3(-2f, 0f, 3f), bench);
            World.AddExtension("piece_chopping", "Chopping block", new Vector3(0f, 0f, 6f), bench);
            StationExtension banner = World.AddExtension("piece_banner", "Banner", new Vector3(2f, 0f, 2f), bench);
            // Stacking banners each count, so two banners add two levels.
            banner.m_stack = true;
            World.AddExtension("piece_banner", "Banner", new Vector3(-2f, 0f, 2f), bench).m_stack = true;
            World.AddExtension("piece_bellows", "Bellows", new Vector3(1f, 0f, 1f), World.AddStation("forge", "$piece_forge", new Vector3(5f, 0f, 5f)));

            string text = Plain(StationInfo.Describe(bench));
            // Level 4 is 1 for the bench, 1 for the chopping block counted once and 2 for the
            // banners; the bellows belongs to the forge and isn't listed.
            Assert.StartsWith("Level 4 of 5\nChopping block, Banner, Banner\n", text);
            Assert.Contains("\nDoesn't count: second Chopping block (each kind counts once)", text);
            Assert.DoesNotContain("Bellows", text);
        }
    }
}
