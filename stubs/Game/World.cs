// Stand-in for the game: builds a small world (singletons, flat meadow ground, the local player with its tools).
using UnityEngine;

public static partial class World
{
    // The words the stand-in's localization knows.
    static readonly string[,] Words =
    {
        { "item_hammer", "Hammer" }, { "item_hoe", "Hoe" }, { "item_cultivator", "Cultivator" },
        { "msg_invalidplacement", "Invalid placement" }, { "msg_missingrequirement", "Missing requirements" },
        { "msg_staminarequired", "Not enough stamina" }, { "biome_meadows", "Meadows" }, { "biome_ocean", "Ocean" },
        { "msg_extensionmissingstation", "Needs a station nearby" }, { "msg_needspace", "Needs more space" },
        { "biome_swamp", "Swamp" }, { "biome_mountain", "Mountain" }, { "biome_blackforest", "Black Forest" }, { "biome_plains", "Plains" },
        { "biome_ashlands", "Ashlands" }, { "biome_deepnorth", "Deep North" }, { "biome_mistlands", "Mistlands" },
    };

    // The world: the game's singletons, flat ground at height 0 and the local player at the origin, out of the intro,
    // with a hammer, a hoe and a cultivator in its inventory (none in hand).
    public static Player Create()
    {
        Player.s_introTimer = 0f;
        for (int i = 0; i < Words.GetLength(0); i++) Localization.instance.AddWord(Words[i, 0], Words[i, 1]);

        GameObject main = new GameObject("_GameMain");
        main.AddComponent<Game>();
        ObjectDB db = main.AddComponent<ObjectDB>();
        CreateSystems(main);

        GameObject gui = new GameObject("_GameGui");
        gui.AddComponent<RectTransform>();
        gui.AddComponent<Canvas>();
        Hud hud = gui.AddComponent<Hud>();
        hud.m_buildHud = UiChild(gui, "BuildHud").gameObject;
        hud.m_statusEffectListRoot = UiChild(gui, "StatusEffects");
        gui.AddComponent<KeyHints>().m_buildHints = UiChild(gui, "BuildHints").gameObject;
        gui.AddComponent<MessageHud>();
        gui.AddComponent<Chat>();
        gui.AddComponent<Console>();
        gui.AddComponent<Menu>();
        gui.AddComponent<TextInput>();
        gui.AddComponent<InventoryGui>();

        GameObject cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();

        CreateGround(main);

        db.m_StatusEffects.Add(new SE_Rested { m_name = "Rested" });
        db.m_StatusEffects.Add(new StatusEffect { m_name = "Shelter" });
        db.m_items.Add(Tool("Hammer", "$item_hammer", Skills.SkillType.None));
        db.m_items.Add(Tool("Hoe", "$item_hoe", Skills.SkillType.None));
        db.m_items.Add(Tool("Cultivator", "$item_cultivator", Skills.SkillType.Farming));

        GameObject body = new GameObject("Player");
        Player player = body.AddComponent<Player>();
        Player.m_localPlayer = player;
        foreach (string name in new[] { "Hammer", "Hoe", "Cultivator" }) GiveItem(player, name, 1);
        GameCamera.instance.Follow(player);
        return player;
    }

    public static void Destroy() => Sim.Reset();

    // A copy of the named item prefab (from ObjectDB) into the player's inventory.
    public static ItemDrop.ItemData GiveItem(Player player, string prefabName, int stack)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        item.m_dropPrefab = prefab;
        player.GetInventory().AddItem(item);
        return item;
    }

    // The carried item of that prefab (e.g. "Hammer") taken in hand; build tools enter build mode.
    public static ItemDrop.ItemData Equip(Player player, string prefabName)
    {
        ItemDrop.ItemData item = player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName);
        player.EquipItem(item);
        return item;
    }

    // Turns the player's (and the camera's) aim to the point.
    public static void AimAt(Player player, Vector3 point)
    {
        player.m_lookDir = (point - player.GetEyePoint()).normalized;
        if (GameCamera.instance != null) GameCamera.instance.Follow(player);
    }

    // An inactive item prefab (kept out of the world) for ObjectDB.
    public static GameObject ItemPrefab(string prefabName, string itemName)
    {
        GameObject go = new GameObject(prefabName);
        go.SetActive(false);
        go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = itemName;
        return go;
    }

    // The network session (server) and scene, the map; the world's systems.
    static void CreateSystems(GameObject main)
    {
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        new GameObject("_Minimap").AddComponent<Minimap>();
    }

    // An empty UI rect under the HUD's canvas.
    static RectTransform UiChild(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent.transform, false);
        return rt;
    }

    static GameObject Tool(string prefabName, string itemName, Skills.SkillType skill)
    {
        GameObject go = ItemPrefab(prefabName, itemName);
        ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_buildPieces = new PieceTable { m_skill = skill };
        shared.m_useDurability = true;
        return go;
    }
}
