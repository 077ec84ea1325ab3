/*
 * Checks two aids for the hammer's removal. Holding Left Alt while aiming at a piece tints red the
 * pieces that would fall with it, and F6 locks the local player's removal. Pieces are added in a
 * row at z = 5 with WearNTear materials, and Falling reads the tint through MaterialMan to list
 * the red pieces by name. The support tests show which pieces count as grounded, which are
 * carried, and which fall anyway.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace NorseSense.Tests
{
    public class RemovalTests : Loaded
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");
        const WearNTear.MaterialType Stone = WearNTear.MaterialType.Stone;

        // The lock and its message time are process-wide; each test starts unlocked.
        public RemovalTests()
        {
            RemovalLockPatch.Locked = false;
            // Setting -10 puts the last message well in the past, so the first refusal in a test
            // is shown.
            HarmonyLib.AccessTools.StaticFieldRefAccess<float>(typeof(RemovalLockPatch), "_lastMessage") = -10f;
        }

        static Piece Add(string name, float x, float y, Vector3 size, WearNTear.MaterialType material = WearNTear.MaterialType.Wood) =>
            World.AddPiece(name, name, new Vector3(x, y, 5f), size, 0f, material);

        static bool Red(Piece piece) =>
            MaterialMan.instance.TryGetValue(piece.gameObject, ColorId, out Color c) && c.r > 0.9f && c.g < 0.2f;

        // Hammer out, aiming at the middle of the piece.
        void AimAt(Piece piece)
        {
            // The hammer is equipped only when it isn't already out, so repeated aims keep the
            // same tool.
            if (!Player.InPlaceMode()) World.Equip(Player, "Hammer");
            World.AimAt(Player, piece.GetComponent<Collider>().bounds.center);
            Sim.Frame();
        }

        // The pieces tinted red while Left Alt is held aiming at the piece.
        List<string> Falling(Piece aimed)
        {
            AimAt(aimed);
            Sim.Hold(KeyCode.LeftAlt);
            // Left Alt stays held after return, and a test that needs the tint gone releases it.
            // Names are sorted so the lists compare in order.
            Sim.Frame();
            return WearNTear.GetAllInstances().Select(w => w.GetComponent<Piece>()).Where(Red).Select(p => p.name).OrderBy(n => n).ToList();
        }

        void RemoveButton()
        {
            Sim.MouseDown(1);
            Sim.Frame();
            Sim.MouseUp(1);
            Sim.Frame();
        }

        [Fact]
        public void FineModifierShowsWhatWouldFallWithTheAimedPiece()
        {
            Load();
            Add("stone_floor", 0f, 0f, new Vector3(4f, 0.5f, 4f), Stone);
            Piece beam = Add("wood_beam", 0f, 0.5f, new Vector3(0.3f, 2f, 0.3f));
            Piece floor = Add("wood_floor", 0f, 2.5f, new Vector3(2f, 0.2f, 2f));
            Piece wall = Add("wood_wall", 0.35f, 1f, new Vector3(0.2f, 1.5f, 2f));

            Assert.Equal(new[] { "wood_floor", "wood_wall" }, Falling(beam));
            Assert.Contains("Removing", Sim.DrawnText());
            Assert.Contains("2 pieces would fall", Sim.DrawnText());
            Assert.Contains("tinted red", Sim.DrawnText());

            // Removing the wall brings nothing down, so neither the list nor the count line
            // appears.
            Assert.Empty(Falling(wall));
            Assert.DoesNotContain("would fall", Sim.DrawnText());

            Falling(beam);
            Assert.True(Red(floor));
            Sim.Release(KeyCode.LeftAlt);
            Sim.Frame();
            // Releasing Alt clears both the tint and the line.
            Assert.False(Red(floor) || Red(wall));
            Assert.DoesNotContain("would fall", Sim.DrawnText());
        }

        [Fact]
        public void LockKeyRefusesTheLocalPlayersRemoval()
        {
            Load();
            Piece beam = Add("wood_beam", 0f, 0f, new Vector3(0.3f, 2f, 0.3f));
            AimAt(beam);

            Tap(KeyCode.F6);
            Assert.Contains("Piece removal", Messages.Last());
            Assert.Contains(">locked<", Messages.Last());
            Sim.Frame();
            Assert.Contains("Removal\nLocked", Sim.DrawnText());

            int before = Messages.Count;
            RemoveButton();
            RemoveButton();
            Assert.True(beam != null);
            // Two quick refusals give one message. After 1.2 s a third refusal gives another.
            Assert.Single(Messages.Skip(before), m => m.Contains("locked, F6 to unlock"));
            Sim.Seconds(1.2f);
            RemoveButton();
            Assert.Equal(2, Messages.Skip(before).Count(m => m.Contains("locked, F6 to unlock")));

            // Another player's removal (by its own aim) goes ahead while the local player is locked.
            World.AimAt(Player, new Vector3(-5f, 0f, 0f));
            Player other = new GameObject("Other").AddComponent<Player>();
            other.transform.position = new Vector3(0f, 0f, 2f);
            other.EquipItem(Player.m_rightItem);
            other.m_lookDir = (beam.GetComponent<Collider>().bounds.center - other.GetEyePoint()).normalized;
            Assert.True(other.RemovePiece());
            Sim.Frame();
            Assert.True(beam == null);

            Piece wall = Add("wood_wall", 0f, 0f, new Vector3(2f, 2f, 0.2f));
            Tap(KeyCode.F6);
            // F6 again unlocks. Removal then works and the Locked row is gone.
            Assert.Contains(">unlocked<", Messages.Last());
            AimAt(wall);
            RemoveButton();
            Assert.True(wall == null);
            Assert.DoesNotContain("Locked", Sim.DrawnText());
        }

        // A post standing on the ground or on a rock keeps the floor up when the other post goes; one hanging in the air does not.
        [Theory]
        [InlineData("terrain", 0)]
        [InlineData("rock", 0)]
        [InlineData("air", 2)]
        public void GroundOrRockGroundsAPiece(string under, int falling)
        {
            Load();
            Add("stone_pedestal", 0f, 0f, new Vector3(1f, 0.5f, 1f), Stone);
            Piece post = Add("post_a", 0f, 0.5f, new Vector3(0.3f, 2f, 0.3f));
            Add("wood_floor", 0.9f, 2.5f, new Vector3(2.2f, 0.2f, 1f));
            if (under == "rock")
            {
                GameObject rock = new GameObject("rock") { layer = LayerMask.NameToLayer("static_solid") };
                rock.transform.position = new Vector3(1.8f, 0.25f, 5f);
                rock.AddComponent<BoxCollider>().size = new Vector3(1f, 0.5f, 1f);
            }
            // post_b's bottom is at 0, on a rock at 0.5, or in the air at 1, and its height 2.5 -
            // bottom always reaches the floor at 2.5. In the air, it and the floor both fall, the
            // expected 2.
            float bottom = under == "terrain" ? 0f : under == "rock" ? 0.5f : 1f;
            Add("post_b", 1.8f, bottom, new Vector3(0.3f, 2.5f - bottom, 0.3f));

            Assert.Equal(falling, Falling(post).Count);
        }

        // A stone beam too long to hang from one pillar rests on two at its ends: it falls with either.
        [Fact]
        public void TwoSupportsOnOppositeSidesCarryAPiece()
        {
            Load();
            Piece left = Add("pillar_left", -2f, 0f, new Vector3(0.5f, 3f, 0.5f), Stone);
            Add("pillar_right", 2f, 0f, new Vector3(0.5f, 3f, 0.5f), Stone);
            Add("stone_beam", 0f, 3f, new Vector3(4.6f, 0.3f, 0.5f), Stone);

            // The 4.6 m beam spans pillars 4 m apart and falls when the left pillar goes; nothing
            // else does.
            Assert.Equal(new[] { "stone_beam" }, Falling(left));
        }

        // A stone block on a wood floor is too heavy anyway: only the floor is blamed on the beam.
        [Fact]
        public void APieceThatFallsAnywayIsNotBlamed()
        {
            Load();
            Add("stone_floor", 0f, 0f, new Vector3(4f, 0.5f, 4f), Stone);
            Piece beam = Add("wood_beam", 0f, 0.5f, new Vector3(0.3f, 2f, 0.3f));
            Add("wood_floor", 0f, 2.5f, new Vector3(2f, 0.2f, 2f));
            Add("stone_block", 0.5f, 2.7f, new Vector3(0.5f, 0.5f, 0.5f), Stone);

            // The block falls anyway, so it is left out of the list and the count line says one
            // piece.
            Assert.Equal(new[] { "wood_floor" }, Falling(beam));
            Assert.Contains("1 piece would fall", Sim.DrawnText());
        }
    }
}
