// Stand-in for the game: items, inventories, the object database, piece tables, skills and status effects.
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;

        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public ItemData Clone() { ItemData c = (ItemData)MemberwiseClone(); return c; }

        public partial class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public Attack m_attack = new Attack();
            public int m_toolTier;
            public bool m_teleportable = true;
            public GameObject m_spawnOnHitTerrain;
        }
    }
}

public partial class Attack
{
    public float m_attackStamina = 10f;
}

public partial class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_name == name) n += item.m_stack;
        return n;
    }

    // Stacks onto an item of the same name when it has room, else adds it.
    public bool AddItem(ItemDrop.ItemData item)
    {
        // Every item is taken and true is always returned, since no space limit is checked, unlike
        // the game's inventory, which can refuse an item and return false when it is full.
        foreach (ItemDrop.ItemData have in m_inventory)
            if (have != item && have.m_shared.m_name == item.m_shared.m_name && have.m_stack + item.m_stack <= have.m_shared.m_maxStackSize)
            {
                have.m_stack += item.m_stack;
                return true;
            }
        m_inventory.Add(item);
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash);

    public GameObject GetItemPrefab(string name) => m_items.Find(g => g != null && g.name == name);
}

public partial class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public Skills.SkillType m_skill;
    public int m_selected;

    public Piece GetSelectedPiece() =>
        m_selected >= 0 && m_selected < m_pieces.Count && m_pieces[m_selected] != null ? m_pieces[m_selected].GetComponent<Piece>() : null;
}

public partial class Skills
{
    public enum SkillType { None, Farming }

    public Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillFactor(SkillType skill) => m_levels.TryGetValue(skill, out float l) ? Mathf.Clamp01(l / 100f) : 0f;

    public void RaiseSkill(SkillType skill, float value)
    {
        if (skill == SkillType.None) return;
        m_levels.TryGetValue(skill, out float l);
        m_levels[skill] = Mathf.Min(100f, l + value);
    }
}

public partial class StatusEffect
{
    public string m_name = "";
    public Sprite m_icon;
    public int NameHash() => m_name.GetStableHashCode();
}

public partial class SE_Rested : StatusEffect
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    // 1 without shelter; sheltered: 2, plus the best comfort of each group (or name) of comfort pieces near.
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        if (!inShelter) return 1;
        List<Piece> pieces = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(position, 10f, pieces);
        Dictionary<string, int> best = new Dictionary<string, int>();
        foreach (Piece p in pieces)
        {
            string key = p.m_comfortGroup != Piece.ComfortGroup.None ? "#" + p.m_comfortGroup : p.m_name;
            int v = p.GetComfort();
            if (!best.TryGetValue(key, out int b) || v > b) best[key] = v;
        }
        int level = 2;
        foreach (int v in best.Values) level += v;
        return level;
    }
}

public partial class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectShelter = "Shelter".GetStableHashCode();
}

public enum GlobalKeys { NoWorkbench, TeleportAll, NoBuildCost }

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}
