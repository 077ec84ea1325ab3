using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NorseSense.Tests
{
    public class MapLayersTests : Loaded
    {
        static readonly Vector3 Mine = new Vector3(-60f, 0f, 0f), Theirs = new Vector3(60f, 0f, 0f), Off = new Vector3(0f, 0f, 60f);
        static readonly Vector3 Bench = new Vector3(0f, 0f, -40f), Home1 = new Vector3(-30f, 0f, -30f), Home2 = new Vector3(30f, 0f, 30f);
        static readonly Vector3 Lone = new Vector3(40f, 0f, -60f);

        // An enabled ward of the player's, one of another player, one switched off,
        // a workbench (build range 20), two portals "home" (paired by the server) and one "mine".
        void BuildWorld()
        {
            Load();
            long me = Player.GetPlayerID();
            World.AddWard(Mine, me, true);
            World.AddWard(Theirs, me + 1, true);
            World.AddWard(Off, me, false);
            World.AddStation("piece_workbench", "$piece_workbench", Bench);
            World.AddPortal(Home1, "home");
            World.AddPortal(Home2, "home");
            World.AddPortal(Lone, "mine");
            Sim.Seconds(1.1f);
        }

        static RawImage Large => Minimap.instance.m_mapImageLarge;
        static float PxPerMetre => Large.rectTransform.rect.width / (Large.uvRect.width * Minimap.instance.m_textureSize * Minimap.instance.m_pixelSize);
        // Where a world point lies on the large map centred on the player at the origin (origin bottom-left).
        static Vector2 At(Vector3 p) => new Vector2(Large.rectTransform.rect.width / 2f, Large.rectTransform.rect.height / 2f) + new Vector2(p.x, p.z) * PxPerMetre;

        // What a mark shows: a line (plain bar), a filled disc (fill or dot) or a ring (clear centre).
        static string Kind(RawImage m) => m.texture == Texture2D.whiteTexture ? "line"
            : ((Texture2D)m.texture).GetPixel(m.texture.width / 2, m.texture.height / 2).a < 0.5f ? "ring" : m.rectTransform.sizeDelta.x > 10f ? "fill" : "dot";

        static RawImage[] Shown(string kind) => Large.GetComponentsInChildren<RawImage>().Where(i => i.name == "NorseSense_MapMark" && Kind(i) == kind).ToArray();
        static RawImage Shown(string kind, Vector3 p) => Shown(kind).Single(m => (m.rectTransform.anchoredPosition - At(p)).magnitude < 0.5f);
        static Toggle MapToggle(string label) =>
            Large.GetComponentsInChildren<Toggle>().Single(t => t.GetComponentInChildren<TMP_Text>().text == label);

        void Click(Toggle toggle)
        {
            var c = new Vector3[4];
            ((RectTransform)toggle.transform).GetWorldCorners(c);
            Sim.MouseAt((c[0].x + c[2].x) / 2f, (c[0].y + c[2].y) / 2f);
            Sim.MouseDown(0);
            Sim.Frame();
            Sim.MouseUp(0);
            Sim.Frame();
        }

        [Fact]
        public void LargeMapShowsWardsStationsAndPortalsWithItsToggles()
        {
            BuildWorld();
            Tap(KeyCode.M);
            Sim.Frames(3);
            Transform layer = Large.transform.Find("NorseSense_MapLayers");
            Assert.True(layer.gameObject.activeInHierarchy);

            Color mine = Shown("ring", Mine).color, theirs = Shown("ring", Theirs).color, off = Shown("ring", Off).color;
            Assert.True(mine.g > mine.r && mine.g > mine.b && Shown("fill", Mine).color.g > Shown("fill", Mine).color.r);
            Assert.True(theirs.r > theirs.g && theirs.r > theirs.b && Shown("fill", Theirs).color.r > Shown("fill", Theirs).color.g);
            Assert.True(off.r == off.g && off.g == off.b && off.r < 1f);
            Assert.Equal(2, Shown("fill").Length);
            RawImage bench = Shown("ring", Bench);
            Assert.True(bench.color.r > 0.8f && bench.color.g > 0.6f && bench.color.b < 0.6f);
            Assert.Equal(40f * PxPerMetre, bench.rectTransform.sizeDelta.x, 2);

            RawImage line = Assert.Single(Shown("line"));
            Assert.Equal((At(Home2) - At(Home1)).magnitude, line.rectTransform.sizeDelta.x, 2);
            Assert.Equal(3, Shown("dot").Length);
            foreach (Color home in new[] { Shown("dot", Home1).color, Shown("dot", Home2).color })
                Assert.True(home.r == 1f && home.g == 1f && home.b == 1f);
            Color lone = Shown("dot", Lone).color;
            Assert.True(lone.r > 0.9f && lone.g > 0.5f && lone.g < 0.9f && lone.b < 0.4f);

            // Tags show once zoomed in past the pin names' zoom, under their portals.
            TMP_Text Tag() => layer.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.text == "mine");
            Assert.Null(Tag());
            for (int i = 0; i < 4; i++) { Sim.Scroll(1f); Sim.Frame(); }
            Sim.Frame();
            Assert.True((At(Lone) + new Vector2(0f, -12f) - Tag().rectTransform.anchoredPosition).magnitude < 0.5f);

            // Two toggles stacked above the public position checkbox.
            Toggle wards = MapToggle("Wards and stations"), portals = MapToggle("Portals");
            float y0 = ((RectTransform)Minimap.instance.m_publicPosition.transform).anchoredPosition.y;
            Assert.True(wards.isOn && portals.isOn && y0 < ((RectTransform)wards.transform).anchoredPosition.y
                && ((RectTransform)wards.transform).anchoredPosition.y < ((RectTransform)portals.transform).anchoredPosition.y);

            Click(portals);
            Assert.False(Plugin.MapPortals.Value);
            Assert.Contains("Map: portals = false", File.ReadAllText(ConfigFile));
            Assert.Empty(Shown("line"));
            Assert.Empty(Shown("dot"));
            Assert.Equal(4, Shown("ring").Length);

            // The setting turned on again ticks the toggle without it notifying (and so writing back).
            int notified = 0;
            portals.onValueChanged.AddListener(v => notified++);
            Plugin.MapPortals.Value = true;
            Sim.Frames(3);
            Assert.True(portals.isOn);
            Assert.Equal(0, notified);
            Assert.Single(Shown("line"));

            Tap(KeyCode.M);
            Assert.False(layer.gameObject.activeSelf);
            Tap(KeyCode.M);
            Assert.Equal("Portals", portals.GetComponentInChildren<TMP_Text>().text);
        }

        static object Call(string name, params object[] args) =>
            typeof(MapLayers).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        // World x / z to the visible part of the map the uvRect selects, in the map image's pixels from its bottom-left.
        [Fact]
        public void WorldPointsLandOnTheMapsVisiblePart()
        {
            var p = (Vector2)Call("ToLocal", new Vector3(0f, 0f, 2000f), new Rect(0.45f, 0.4f, 0.1f, 0.2f), new Rect(0f, 0f, 1000f, 500f), 20000f);
            Assert.Equal(500f, p.x, 2);
            Assert.Equal(500f, p.y, 2);
        }

        // A ring is drawn while the square around it overlaps the map, so one whose edge reaches in over a corner is;
        // a line whose ends are both off the map only when its bounding box overlaps it.
        [Fact]
        public void RingsAndLinesAtTheMapsEdge()
        {
            var map = new Rect(0f, 0f, 1000f, 500f);
            bool Ring(float x, float y, float r) => (bool)Call("Visible", new Vector2(x, y), r, map);
            bool Line(float ax, float ay, float bx, float by) => (bool)Call("Crosses", new Vector2(ax, ay), new Vector2(bx, by), map);
            Assert.True(Ring(1040f, 530f, 60f));   // 50 px from the corner (1000, 500)
            Assert.False(Ring(-50f, 250f, 40f));
            Assert.True(Line(-100f, 250f, 1100f, 250f));
            Assert.False(Line(-100f, 600f, 1100f, 700f));
        }
    }
}
