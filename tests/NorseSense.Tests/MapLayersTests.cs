using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NorseSense.Tests
{
    public class MapLayersTests : Loaded
    {
        // The scene's ward and workbench prefabs, two wards of the player's (one off), one of another player,
        // a workbench, portals "home" and "home" (paired by the server) and "mine".
        void BuildWorld()
        {
            Load();
            World.PiecePrefab("guard_stone", "$piece_guardstone", Vector3.one).gameObject.AddComponent<PrivateArea>();
            World.PiecePrefab("piece_workbench", "$piece_workbench", Vector3.one).gameObject.AddComponent<CraftingStation>();
            long me = Player.GetPlayerID();
            World.AddWard(new Vector3(-60f, 0f, 0f), me, true);
            World.AddWard(new Vector3(60f, 0f, 0f), me + 1, true);
            World.AddWard(new Vector3(0f, 0f, 60f), me, false);
            World.AddStation("piece_workbench", "$piece_workbench", new Vector3(0f, 0f, -40f));
            World.AddPortal(new Vector3(-30f, 0f, -30f), "home");
            World.AddPortal(new Vector3(30f, 0f, 30f), "home");
            World.AddPortal(new Vector3(40f, 0f, -60f), "mine");
            Sim.Seconds(1.1f);
        }

        static List<RawImage> Marks() => Minimap.instance.m_mapImageLarge.GetComponentsInChildren<RawImage>()
            .Where(i => i.name == "NorseSense_MapMark").ToList();

        [Fact]
        public void Explore()
        {
            BuildWorld();
            Tap(KeyCode.M);
            Sim.Frames(5);
            foreach (var m in Marks())
                System.Console.WriteLine($"{m.texture?.name} {m.texture?.width} {m.color} {m.rectTransform.anchoredPosition} {m.rectTransform.sizeDelta}");
            foreach (var t in Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
                System.Console.WriteLine($"T {t.name} '{t.text}' {t.gameObject.activeInHierarchy} {((RectTransform)t.transform.parent).anchoredPosition}");
            System.Console.WriteLine(string.Join("\n", Sim.Log));
        }
    }
}
