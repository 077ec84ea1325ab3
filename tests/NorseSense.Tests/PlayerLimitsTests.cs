/*
 * Checks the plugin's limits on the local player in a simulated world: the stamina cost of
 * building and sowing, reach for placing and picking up, and the caps a server hands its clients.
 * It also checks the warnings about other plugins that overlap. Caps travel as ZPackages over
 * routed RPCs. A client sends a hello, the server answers with a package laid out like Package,
 * and ServerLimits combines each served value with the local setting. JoinServer makes the local
 * game a client whose server peer records what it receives, so tests can both inject packages and
 * read what was sent.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NorseSense.Tests
{
    public class PlayerLimitsTests : Loaded
    {
        const long ServerId = 1_000_001, ClientId = 1_000_002;
        const string Hello = "NorseSense_Hello", LimitsRpc = "NorseSense_Limits";
        Piece Stake;

        // The world with the plugin, a stake on the hammer's and the cultivator's tables, no stamina regained while testing.
        void LoadBuilding()
        {
            AccessTools.StaticFieldRefAccess<bool>(typeof(Freecam), "_hasLast") = false; // no view to resume from an earlier world
            Load();
            // With no regeneration, the stamina read after a placement shows its cost alone.
            Player.m_staminaRegen = 0f;
            Stake = World.PiecePrefab("stake", "$piece_stake", new Vector3(0.4f, 1f, 0.4f));
            foreach (string tool in new[] { "Hammer", "Cultivator" })
                ObjectDB.instance.GetItemPrefab(tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(Stake.gameObject);
        }

        /// <summary>
        /// Ghosts carry a Piece too, so they are left out and only placed stakes count.
        /// </summary>
        int Placed() => Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Count(p => p.name == "stake" && !Piece.IsGhost(p.gameObject));

        // The tool out with the stake selected, aimed at the point, one click of the place button; whether a stake was placed.
        bool Place(string tool, Vector3 at)
        {
            World.Equip(Player, tool).m_shared.m_buildPieces.m_selected = 0;
            World.AimAt(Player, at);
            // A few frames let the ghost settle on the new aim before the click.
            Sim.Frames(3);
            int before = Placed();
            Sim.MouseDown(0);
            Sim.Frame();
            Sim.MouseUp(0);
            Sim.Frame();
            // A refused click leaves the count unchanged, so false means nothing was placed.
            return Placed() > before;
        }

        static float BuildStamina(Player p) => (float)AccessTools.Method(typeof(Player), "GetBuildStamina").Invoke(p, null);

        static string Key(ConfigEntryBase e) => e.Definition.Section + "/" + e.Definition.Key;

        // A limits package as a server sends it: format 1, the count, then key and value of each.
        static ZPackage Package(params string[] pairs)
        {
            var pkg = new ZPackage();
            // Format 1 comes first, then the entry count. Strings follow as key then value, so
            // four strings give a count of 2.
            pkg.Write(1);
            pkg.Write(pairs.Length / 2);
            foreach (string s in pairs) pkg.Write(s);
            return pkg;
        }

        /// <summary>
        /// Only the first parameter of the latest limits RPC the peer received is read; earlier
        /// ones are ignored.
        /// </summary>
        static ZPackage LastTo(ZRoutedRpc peer) => (ZPackage)peer.m_received.Last(r => r.m_method == LimitsRpc).m_parameters[0];

        // The local game turned into a client of a server peer that stands by.
        ZRoutedRpc JoinServer()
        {
            // Clearing m_isServer and adding a peer with the server's id makes the local game a
            // client. The test then expects the hello after the next frame.
            ZNet.instance.m_isServer = false;
            ZNet.instance.m_peers.Add(new ZNetPeer(ServerId));
            var server = new ZRoutedRpc(ServerId);
            Sim.Frame();
            return server;
        }

        [Fact]
        public void BuildingAndSowingCostTheirMultipliersShareOfStamina()
        {
            LoadBuilding();
            Plugin.BuildStaminaMultiplier.Value = 0.5f;
            Assert.True(Place("Hammer", new Vector3(0f, 0f, 4f)));
            // The game's build cost is 10, as the axe check below shows. Half of it taken from a
            // full 100 leaves 95.
            Assert.Equal(95f, Player.m_stamina, 3);

            Plugin.BuildStaminaMultiplier.Value = 0f;
            Player.m_stamina = 0f;
            // With multiplier 0, building costs nothing, so even empty stamina places the stake.
            Assert.True(Place("Hammer", new Vector3(1f, 0f, 4f)));

            Plugin.SowStaminaMultiplier.Value = 0.25f;
            Player.m_stamina = 100f;
            Assert.True(Place("Cultivator", new Vector3(-1f, 0f, 4f)));
            // 10 × 0.25 = 2.5, taken from 100.
            Assert.Equal(97.5f, Player.m_stamina, 3);

            // An axe in hand, or another player's hammer, costs what the game says.
            GameObject axe = World.ItemPrefab("AxeStone", "$item_axe_stone");
            ObjectDB.instance.m_items.Add(axe);
            World.GiveItem(Player, "AxeStone", 1);
            World.Equip(Player, "AxeStone");
            // The multiplier applies only to the local player's own building. The axe and the
            // other player's hammer keep the game's 10.
            Assert.Equal(10f, BuildStamina(Player));
            Player other = new GameObject("Other").AddComponent<Player>();
            World.GiveItem(other, "Hammer", 1);
            World.Equip(other, "Hammer");
            Assert.Equal(10f, BuildStamina(other));
        }

        [Fact]
        public void BuildDistanceAndPickupRangeSetTheReachAndZeroGivesTheGamesBack()
        {
            LoadBuilding();
            var far = new Vector3(0f, 0f, 10.8f); // 10.9 m from the eyes
            Assert.False(Place("Hammer", far));
            // Beyond the game's reach, the placement fails with the game's own message.
            Assert.Contains("Invalid placement", Messages.Last());
            Plugin.BuildDistance.Value = 12f;
            Assert.True(Place("Hammer", far));
            // Zero gives back the game's 8 m, which 10 m is beyond.
            Plugin.BuildDistance.Value = 0f;
            Assert.False(Place("Hammer", new Vector3(0f, 0f, 10f)));
            Assert.Equal(8f, Player.m_maxPlaceDistance);

            GameObject resin = World.ItemPrefab("Resin", "$item_resin");
            bool PickedAt5m()
            {
                GameObject drop = Object.Instantiate(resin, new Vector3(5f, 0f, 0f), Quaternion.identity);
                drop.SetActive(true);
                Sim.Frame();
                // Unity reports a destroyed object as null, so true means the drop was picked up
                // within the frame.
                return drop == null;
            }
            Plugin.PickupRange.Value = 6f;
            Assert.Equal(6f, Player.m_autoPickupRange);
            Assert.True(PickedAt5m());
            Assert.Equal(1, Player.GetInventory().CountItems("$item_resin"));
            Plugin.PickupRange.Value = 0f;
            // Zero restores 2 m, short of the 5 m drop.
            Assert.Equal(2f, Player.m_autoPickupRange);
            Assert.False(PickedAt5m());
        }

        [Fact]
        public void ServerAnswersAHelloWithItsCapsAndTheClientHoldsToThemUntilItLeaves()
        {
            LoadBuilding();
            // As the host: limits on, freecam 10 m, building at half stamina, reach 6 m; a client says hello.
            Plugin.LimitPlayers.Value = true;
            Plugin.FreecamRange.Value = 10f;
            Plugin.BuildStaminaMultiplier.Value = 0.5f;
            Plugin.BuildDistance.Value = 6f;
            var client = new ZRoutedRpc(ClientId);
            client.InvokeRoutedRPC(ZNet.instance.GetUID(), Hello, Package());
            // The hello is answered at once. The capped package is kept to replay later as the
            // server's answer.
            ZPackage capped = LastTo(client);
            Plugin.FreecamAllowed.Value = false;
            // Forbidding freecam while hosting sends the client a fresh package, kept for the step
            // where freecam must shut.
            ZPackage forbidden = LastTo(client);

            // Then a client of such a host, its own settings wider.
            Plugin.FreecamAllowed.Value = true;
            Plugin.FreecamRange.Value = 25f;
            Plugin.BuildStaminaMultiplier.Value = 0f;
            Plugin.BuildDistance.Value = 12f;
            ZRoutedRpc server = JoinServer();
            Assert.Contains(server.m_received, r => r.m_method == Hello);
            // Until the server answers, the client keeps its own 12 m.
            Assert.Equal(12f, Player.m_maxPlaceDistance);

            server.InvokeRoutedRPC(ZNet.instance.GetUID(), LimitsRpc, capped);
            Assert.Contains("Server limits</color>: <color=#b9ad98>active", Messages.Last());
            // The served 6 m is stricter than the local 12 and wins. The served multiplier of 0.5
            // makes the stake cost 5, leaving 95.
            Assert.Equal(6f, Player.m_maxPlaceDistance);
            Assert.True(Place("Hammer", new Vector3(0f, 0f, 4f)));
            Assert.Equal(95f, Player.m_stamina, 3);

            Tap(KeyCode.F10);
            Assert.True(Freecam.Active);
            Sim.Hold(KeyCode.W);
            Sim.Seconds(4f);
            Sim.Release(KeyCode.W);
            Sim.Frame();
            // Four seconds of flying forward would go past 10 m, so the camera must stop between 9
            // and just over 10 m from the player.
            Assert.InRange(Vector3.Distance(GameCamera.instance.transform.position, Player.GetCenterPoint()), 9f, 10.01f);
            Assert.Contains("max 10 m", Sim.DrawnText());

            server.InvokeRoutedRPC(ZNet.instance.GetUID(), LimitsRpc, forbidden);
            Assert.False(Freecam.Active);
            Assert.Contains(Messages, m => m.Contains("off, not allowed on this server"));

            Object.Destroy(ZNet.instance); // leaving the world
            Sim.Frame();
            // With the server gone, the local settings apply again: reach 12 m and freecam 25 m.
            Assert.Equal(12f, Player.m_maxPlaceDistance);
            Assert.Equal(25f, ServerLimits.Max(Plugin.FreecamRange));
        }

        [Fact]
        public void OverlappingPluginsTurnFineRotationOffAndMarkTheSpawnLegend()
        {
            // The two registered ids, and a patch made under the second one, give the
            // compatibility check something to find.
            Chainloader.Add("mod.rotation.gizmo", "Gizmo Rotation");
            Chainloader.Add("mod.spawntweaker", "Spawn Tweaker");
            var other = new Harmony("mod.spawntweaker");
            other.Patch(AccessTools.Method(typeof(SpawnSystem), "IsSpawnPointGood"), postfix: new HarmonyMethod(typeof(PlayerLimitsTests), nameof(SpawnPointPostfix)));
            Compat.Checked = false; // the check runs once a session; this test's session starts here
            try
            {
                LoadBuilding();
                Assert.Contains(ManualLogSource.Lines, l => l.StartsWith("[Warning") && l.Contains("Fine rotation is off because Gizmo Rotation handles piece rotation."));
                Assert.Contains(ManualLogSource.Lines, l => l.Contains("Spawn Tweaker changes spawn rules"));
                Assert.Contains(Messages, m => m.Contains("Fine rotation is off because Gizmo Rotation"));

                Place("Hammer", new Vector3(0f, 0f, 3f));
                float yaw = Player.m_placementGhost.transform.eulerAngles.y;
                Sim.Hold(KeyCode.LeftAlt);
                Sim.Scroll(1f);
                Sim.Frames(2);
                Sim.Release(KeyCode.LeftAlt);
                // With fine rotation off, Alt plus one scroll turns the ghost a whole 22.5° step.
                Assert.Equal(22.5f, Mathf.DeltaAngle(yaw, Player.m_placementGhost.transform.eulerAngles.y), 2);

                Tap(KeyCode.F7);
                Sim.Frames(3);
                Assert.Contains("Spawn rules changed by Spawn Tweaker: may be off", Sim.DrawnText());
            }
            finally
            {
                // The patch and the Compat statics outlive the test, so they are undone even when
                // an assertion fails.
                other.UnpatchSelf();
                Compat.FineRotationDisabled = false;
                Compat.SpawnRulesChangedBy = null;
            }
        }

        /// <summary>
        /// Empty on purpose: it only gives IsSpawnPointGood a patch owned by another id.
        /// </summary>
        static void SpawnPointPostfix() { }

        [Fact]
        public void CapsTakeTheStricterSideOfClientAndServer()
        {
            LoadBuilding();
            ZRoutedRpc server = JoinServer();
            void Serve(params string[] pairs) => server.InvokeRoutedRPC(ZNet.instance.GetUID(), LimitsRpc, Package(pairs));

            Plugin.FreecamRange.Value = 25f;
            Plugin.MaxPlantGrid.Value = 2;
            Plugin.BuildStaminaMultiplier.Value = 0f;
            // Local against served: freecam 25 and 10 give 10, grid 2 and 3 give 2, and build
            // stamina 0 and 0.5 give 0.5, the dearer one. A switch counts as allowed only when
            // both sides allow it.
            Serve(Key(Plugin.FreecamRange), "10", Key(Plugin.MaxPlantGrid), "3", Key(Plugin.BuildStaminaMultiplier), "0.5",
                Key(Plugin.FreecamAllowed), "false", Key(Plugin.Replant), "true");
            Assert.Equal(10f, ServerLimits.Max(Plugin.FreecamRange));
            Assert.Equal(2, ServerLimits.Max(Plugin.MaxPlantGrid));
            Assert.Equal(0.5f, ServerLimits.Min(Plugin.BuildStaminaMultiplier));
            Assert.False(ServerLimits.Allowed(Plugin.FreecamAllowed));
            Assert.True(ServerLimits.Allowed(Plugin.Replant));
            Assert.True(ServerLimits.Allowed(Plugin.HarvestArea)); // not sent: the local choice
            Plugin.Replant.Value = false;
            // A served true allows nothing once the local Replant is off.
            Assert.False(ServerLimits.Allowed(Plugin.Replant));

            // A value that does not parse leaves the local setting.
            Serve(Key(Plugin.FreecamRange), "far", Key(Plugin.FreecamAllowed), "maybe");
            // Both unparsed values fall back to the local 25 and true.
            Assert.Equal(25f, ServerLimits.Max(Plugin.FreecamRange));
            Assert.True(ServerLimits.Allowed(Plugin.FreecamAllowed));
        }

        [Theory]
        [InlineData(12f, "6", 6f)]
        [InlineData(12f, "0", 0f)]
        [InlineData(0f, "6", 0f)]
        [InlineData(12f, null, 12f)]
        public void ZeroForTheGamesValueWinsOnEitherSide(float local, string served, float expected)
        {
            LoadBuilding();
            ZRoutedRpc server = JoinServer();
            Plugin.BuildDistance.Value = local;
            server.InvokeRoutedRPC(ZNet.instance.GetUID(), LimitsRpc,
                served == null ? Package(Key(Plugin.PickupRange), "3") : Package(Key(Plugin.BuildDistance), served));
            Assert.Equal(expected, ServerLimits.MaxOrVanilla(Plugin.BuildDistance));
        }
    }
}
