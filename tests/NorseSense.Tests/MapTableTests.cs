/*
 * Exercises the map table: reading markers into the player's map with its skip summary, writing
 * back, the marker manager opened with Shift + E, layout mode for moving panels, the skip-type
 * parser and the table data format. Markers are built with M and put into the table by Store,
 * which encodes a TableData into the table's ZDO; Stored reads it back and Pins reads the
 * minimap's private pin list. The UI helpers find widgets in Sim.Drawn, the drawn GUI controls,
 * and press their centres. They depend on drawing order: the first text field is the search box,
 * and each row's icon button comes just before its name field.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;
using PinType = Minimap.PinType;

namespace NorseSense.Tests
{
    public class MapTableTests : Loaded
    {
        /// <summary>
        /// Default owner id for markers, used as another player's.
        /// </summary>
        const long Other = 99L;

        /// <summary>
        /// Markers get an empty author; crossed sets Checked.
        /// </summary>
        static TableMarker M(string name, float x, float z, PinType type = PinType.Icon1, bool crossed = false, long owner = Other) =>
            new TableMarker { Owner = owner, Name = name, Pos = new Vector3(x, 0f, z), Type = type, Checked = crossed, Author = "" };

        // A table in front of the player, built by `creator`, holding these markers as the other player wrote them.
        MapTable Table(long creator, params TableMarker[] markers)
        {
            MapTable table = World.AddMapTable(new Vector3(0f, 0f, 2f));
            table.GetComponent<Piece>().SetCreator(creator);
            Store(table, markers);
            Sim.Frame();
            return table;
        }

        static void Store(MapTable table, params TableMarker[] markers)
        {
            // Parses the player's current shared map data first so the blob keeps a valid header,
            // then swaps in the markers and stores it compressed under the data key.
            TableData data = TableData.Parse(Minimap.instance.GetSharedMapData(null), Minimap.instance);
            data.Markers = markers.ToList();
            table.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_data, Utils.Compress(data.Write()));
        }

        static TableData Stored(MapTable table) => TableData.Load(table, Minimap.instance);
        static List<Minimap.PinData> Pins => Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>();
        /// <summary>
        /// Empty string when no message has been shown yet.
        /// </summary>
        string LastMessage => Regex.Replace(Messages.LastOrDefault() ?? "", "<[^>]+>", "");

        void Use(Switch part, bool shift = false)
        {
            // The first frame lets the hover pick up the aimed switch; Left Shift is released even
            // when it was not held.
            World.AimAt(Player, part.transform.position);
            Sim.Frame();
            if (shift) Sim.Hold(KeyCode.LeftShift);
            Tap(KeyCode.E);
            Sim.Release(KeyCode.LeftShift);
            Sim.Frame();
        }

        static void Press(Rect r, int button = 0)
        {
            // GUI rects count y from the top while the mouse counts from the bottom, hence
            // Screen.height minus y.
            Sim.MouseAt(r.center.x, Screen.height - r.center.y);
            Sim.MouseDown(button);
            Sim.Frame();
            Sim.MouseUp(button);
            Sim.Frame();
        }

        // A row's icon: the button drawn right before the row's name field.
        static Rect Icon(string name)
        {
            // Uses the last name field with this text, then the last button drawn before it.
            int at = Sim.Drawn.FindLastIndex(d => d.Text == name && d.Kind == "TextField");
            return Sim.Drawn.Take(at).Last(d => d.Kind == "Button").Rect;
        }

        static Rect Field(string name) => Sim.Drawn.Last(d => d.Kind == "TextField" && d.Text == name).Rect;
        // The rows' names as listed (the first text field is the search).
        static string[] Rows => Sim.Drawn.Where(d => d.Kind == "TextField").Skip(1).Select(d => d.Text).ToArray();

        static Rect After(string text, string kind)
        {
            // Finds the first control showing text, then the first control of the kind after it,
            // e.g. the search box after its label or a row's toggle after its name.
            int at = Sim.Drawn.FindIndex(d => d.Text == text);
            return Sim.Drawn.Skip(at + 1).First(d => d.Kind == kind).Rect;
        }

        [Fact]
        public void ReadingATableFiltersUpdatesAndOwnWriteKeepsAll()
        {
            Load();
            Plugin.SkipMarkerTypes.Value = "fire";
            Minimap.instance.AddPin(new Vector3(50f, 0f, 50f), PinType.Icon3, "mine", true, false);
            // Of six markers, "old" and "done" are crossed out, "camp" is Icon0 and filtered as
            // "fire", and "near mine" is 10 m from the player's own Icon3 pin "mine", a duplicate:
            // 4 skipped, 2 imported.
            var markers = new[] { M("old", 100f, 0f, crossed: true), M("done", 200f, 0f, crossed: true), M("camp", 300f, 0f, PinType.Icon0),
                M("near mine", 60f, 50f, PinType.Icon3), M("mine shaft", -100f, 0f), M("river", -200f, 0f) };
            MapTable table = Table(Other, markers);

            Use(table.m_readSwitch);
            Assert.Equal("Map table: skipped 4 markers (2 crossed out, 1 duplicates, 1 filtered types)", LastMessage);
            Assert.Equal(new[] { "mine", "mine shaft", "river" }, Pins.Select(p => p.m_name).OrderBy(n => n));

            // Same owner and position with a new name counts as an update and replaces the river
            // pin.
            markers[5] = M("ford", -200f, 0f);
            Store(table, markers);
            Use(table.m_readSwitch);
            Assert.EndsWith(", updated 1", LastMessage);
            Assert.Equal(new[] { "ford", "mine", "mine shaft" }, Pins.Select(p => p.m_name).OrderBy(n => n));

            // The write first takes the table's markers into the player's map, crossed-out ones too, with no summary.
            string before = LastMessage;
            // Writing brings in the rest of the table's markers, crossed and filtered ones too,
            // and stores 7: the six table markers plus the player's own pin.
            Use(table.m_writeSwitch);
            var names = Stored(table).Markers.Select(m => m.Name).ToList();
            Assert.Equal(7, names.Count);
            Assert.Contains("mine", names);
            Assert.Contains("camp", names);
            Assert.Equal(new[] { "camp", "done", "ford", "mine", "mine shaft", "near mine", "old" }, Pins.Select(p => p.m_name).OrderBy(n => n));
            Assert.Equal(before, LastMessage);
        }

        [Fact]
        public void ShiftUseOpensTheMarkerManagerToSearchEditAndSave()
        {
            Load();
            ZNet.instance.m_isServer = false;
            ZNet.instance.m_peers.Add(new ZNetPeer(7));
            MapTable table = Table(Player.GetPlayerID(), M("camp", 90f, 0f, PinType.Icon0, owner: 0L), M("mine", 60f, 0f), M("river", 30f, 0f), M("hut", 120f, 0f));
            World.AimAt(Player, table.m_readSwitch.transform.position);
            Sim.Frames(2);
            Assert.EndsWith("Read map\n[LeftShift + E] Manage markers", Regex.Replace(Hud.instance.m_hoverText, "<[^>]+>", ""));

            Use(table.m_readSwitch, shift: true);
            // Tab doesn't open the inventory while the manager is open.
            Tap(KeyCode.Tab);
            Assert.True(MarkerManager.IsOpen);
            Assert.False(InventoryGui.IsVisible());
            Assert.Equal(new[] { "camp", "hut", "mine", "river" }, Rows);
            // Opening the manager imports nothing.
            Assert.Empty(Pins);
            Sim.Click("Name");
            // Clicking the Name header changes the order from alphabetical to river, mine, camp,
            // hut, the order of their distances 30, 60, 90 and 120 m.
            Assert.Equal(new[] { "river", "mine", "camp", "hut" }, Rows);

            Press(After("Search", "TextField"));
            Sim.Type("camp");
            Sim.Frame();
            Assert.Equal(new[] { "camp" }, Rows);
            // Pressing camp's icon changes its type, the first unsaved change.
            Press(Icon("camp"));
            Assert.Contains("1 unsaved", Sim.DrawnText());

            Press(After("Search", "TextField"));
            // Four backspaces clear the search so all rows show again.
            Sim.Type("\b\b\b\b");
            Sim.Frame();
            Press(Field("river"));
            // Five backspaces delete "river" before the new name is typed.
            Sim.Type("\b\b\b\b\bford");
            Sim.Frame();
            // The toggle after mine crosses it out; the button after hut deletes hut.
            Press(After("mine", "Toggle"));
            Press(After("hut", "Button"));
            Sim.Click("Crossed out");
            // Only mine is crossed out; the Mine filter that follows leaves only camp, the one
            // marker whose owner isn't Other.
            Assert.Equal(new[] { "mine" }, Rows);
            Sim.Click("Crossed out");
            Sim.Click("Mine");
            Assert.Equal(new[] { "camp" }, Rows);
            Sim.Click("Mine");
            Sim.Click("Save to table");
            var saved = Stored(table).Markers;
            // hut is gone, camp's icon became Icon1 like the rest and only mine is crossed: four
            // changes in all.
            Assert.Equal(new[] { "camp", "mine", "ford" }, saved.Select(m => m.Name));
            Assert.All(saved, m => Assert.Equal(PinType.Icon1, m.Type));
            Assert.Equal(new[] { false, true, false }, saved.Select(m => m.Checked));
            Assert.Contains("Saved 4 change(s) to the table.", Sim.DrawnText());

            Press(Field("ford"));
            Sim.Type("\b\b\b\bbog");
            Sim.Frame();
            Press(After("mine", "Button"));
            Sim.Click("Undo all");
            // Undo all drops the rename and the deletion made since the save, and the distance
            // order stays.
            Assert.Equal(new[] { "ford", "mine", "camp" }, Rows);
            Assert.DoesNotContain("unsaved", Sim.DrawnText());

            Press(After("ford", "Button"));
            Tap(KeyCode.Escape);
            // Escape with a pending deletion asks before closing; discarding leaves the three
            // saved markers.
            Assert.Contains("You have unsaved changes.", Sim.DrawnText());
            Sim.Click("Discard and close");
            Assert.False(MarkerManager.IsOpen);
            Assert.Equal(3, Stored(table).Markers.Count);
        }

        [Fact]
        public void ATableUnderAnotherPlayersWardIsReadOnly()
        {
            Load();
            ZNet.instance.m_isServer = false;
            // A ward owned by Other covers the table, so the manager opens read-only.
            World.AddWard(new Vector3(3f, 0f, 3f), Other, true);
            MapTable table = Table(Player.GetPlayerID(), M("camp", 30f, 0f));
            Use(table.m_readSwitch, shift: true);
            Assert.Contains("A ward covering this table doesn't permit you.", Sim.DrawnText());
            Press(After("camp", "Button"));
            // Pressing a row's delete button changes nothing.
            Assert.DoesNotContain("(deleted)", Sim.DrawnText());
        }

        // Drags a layout panel by (dx, dy) pixels, y up.
        static void Drag(string panel, float dx, float dy)
        {
            Rect r = Sim.Drawn.First(d => d.Text == panel).Rect;
            Sim.MouseAt(r.center.x, Screen.height - r.center.y);
            Sim.MouseDown(0);
            Sim.Frame();
            // The mouse y is measured upward, so a positive dy moves up.
            Sim.MouseAt(r.center.x + dx, Screen.height - r.center.y + dy);
            Sim.Frame();
            Sim.MouseUp(0);
            Sim.Frame();
        }

        [Fact]
        public void LayoutModeMovesAndResetsPanels()
        {
            Load();
            Plugin.BuildInfoX.Value = 0.2f;
            Sim.Hold(KeyCode.LeftControl);
            Tap(KeyCode.L);
            Sim.Release(KeyCode.LeftControl);
            Sim.Frame();
            Assert.True(LayoutMode.Active);
            Assert.Contains("Drag a panel to move it", Sim.DrawnText());

            // A drag far past the screen edge stops at the 0 to 1 limits: 0 for the legend, 1 for
            // both comfort values.
            Drag("Legend", -2000f, 0f);
            Assert.Equal(0f, Plugin.LegendX.Value);
            Drag("Comfort card", 2000f, -2000f);
            Assert.Equal((1f, 1f), (Plugin.ComfortX.Value, Plugin.ComfortY.Value));

            // Right-clicking a panel resets it, moving build info from 0.2 to 0.5, 0.78.
            Press(Sim.Drawn.First(d => d.Text == "Build info").Rect, 1);
            Assert.Equal(0.5f, Plugin.BuildInfoX.Value);
            Assert.Equal(0.78f, Plugin.BuildInfoY.Value);

            Tap(KeyCode.Escape);
            Assert.False(LayoutMode.Active);
            Assert.DoesNotContain("Drag a panel", Sim.DrawnText());
            // The moved position is already in the config file when layout mode closes.
            Assert.Contains("Legend position X = 0\n", System.IO.File.ReadAllText(ConfigFile).Replace("\r", ""));
        }
    
        [Fact]
        public void EachSkippedMarkerCountsUnderTheFirstRuleItMatches()
        {
            Load();
            Plugin.SkipMarkerTypes.Value = "fire";
            long me = Player.GetPlayerID();
            Minimap.instance.AddPin(new Vector3(50f, 0f, 50f), PinType.Icon1, "mine", true, false);
            // The categories show the rule order. The player's own marker is taken even though it
            // is crossed and of a filtered type. "hut again", 10 m from "hut", is the duplicate.
            // "crossed near mine" is Icon1, so it is the crossed one. That leaves "fire crossed"
            // counted as filtered, so the type check comes before the crossed check.
            MapTable table = Table(Other, M("fire crossed", 500f, 0f, PinType.Icon0, true), M("crossed near mine", 52f, 50f, crossed: true),
                M("own fire", 600f, 0f, PinType.Icon0, true, me), M("hut", 300f, 0f), M("hut again", 310f, 0f));
            Use(table.m_readSwitch);
            Assert.Equal("Map table: skipped 3 markers (1 crossed out, 1 duplicates, 1 filtered types)", LastMessage);
            Assert.Equal(new[] { "hut", "mine", "own fire" }, Pins.Select(p => p.m_name).OrderBy(n => n));

            Plugin.MarkerImportMode.Value = MarkerImport.None;
            Use(table.m_readSwitch);
            // With import off, the read reports its skips under the single "markers off" reason.
            Assert.Equal("Map table: skipped 4 markers (4 (markers off))", LastMessage);
        }

        [Theory]
        [InlineData("fire, House;hammer dot  portal", "Icon0 Icon1 Icon2 Icon3 Icon4")]
        [InlineData("circle,RUNE,icon2,home,nonsense", "Icon1 Icon2 Icon3 Icon4")]
        [InlineData(" ,; ", "")]
        public void SkipTypesTakeShortNamesAndEnumNames(string list, string types)
        {
            // Separators may be commas, semicolons or runs of spaces. Names ignore case, enum
            // names such as icon2 are accepted and unknown words are dropped. A list of separators
            // alone gives no types.
            Assert.Equal(types, string.Join(" ", TableImportPatch.ParseTypes(list).OrderBy(t => t)));
        }

        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public void TableDataRoundTripsEachVersion(int version)
        {
            Player = World.Create();
            byte[] map = Minimap.instance.GetSharedMapData(null);
            // The first byte of the shared map data carries the format version.
            map[0] = (byte)version;
            TableData data = TableData.Parse(map, Minimap.instance);
            data.Markers.Add(new TableMarker { Owner = 5L, Name = "camp", Pos = new Vector3(10f, 2f, -30f), Type = PinType.Icon3, Checked = true, Author = "Ann" });
            // A marker with an empty name must survive the round trip too.
            data.Markers.Add(M("", -400f, 7f));

            TableData back = TableData.Parse(data.Write(), Minimap.instance);
            Assert.Equal((Version.SharedMap)version, back.Version);
            Assert.Equal(data.Header, back.Header);
            Assert.Equal(2, back.Markers.Count);
            Assert.True(back.Markers[0].SameMarker(data.Markers[0]) && back.Markers[0].SameContent(data.Markers[0]));
            // Version 2 keeps no author, so the author reads back empty.
            Assert.Equal(version >= 3 ? "Ann" : "", back.Markers[0].Author);
        }

        [Fact]
        public void ManagerGroupsDuplicatesAndKeepsOnePerGroup()
        {
            Load();
            Plugin.DuplicateMergeDistance.Value = 5f;
            long me = Player.GetPlayerID();
            // Within 5 m, a and b (4 m apart) group, while c is 8 m from a and stays out though 4
            // m from b. "other icon" differs in type. "", theirs and mine form a second group, 5
            // markers in groups in all.
            MapTable table = Table(me, M("a", 20f, 0f), M("b", 24f, 0f), M("c", 28f, 0f), M("other icon", 21f, 0f, PinType.Icon2),
                M("", 62f, 0f), M("theirs", 63f, 0f), M("mine", 60f, 0f, owner: me));
            Use(table.m_readSwitch, shift: true);
            Assert.Contains("Possible duplicates (5, within 5 m)", Sim.DrawnText());

            Sim.Click("Keep one per duplicate group");
            Assert.Contains("Marked 3 duplicate(s) for deletion.", Sim.DrawnText());
            Sim.Click("Save to table");
            // Keeping one per group deletes b, "" and theirs, and keeps the player's own "mine" in
            // its group.
            Assert.Equal(new[] { "a", "c", "other icon", "mine" }, Stored(table).Markers.Select(m => m.Name));
        }
    }
}
