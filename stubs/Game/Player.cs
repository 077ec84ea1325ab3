// Stand-in for the game: characters, humanoids and the player (health, stamina, items, sitting, comfort).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction { Players }

    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public bool m_attached;
    public bool m_attachedToShip;
    public bool m_teleporting;

    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsDead() => m_health <= 0f;
    public bool IsAttached() => m_attached;
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;
    public bool IsTeleporting() => m_teleporting;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 0.9f;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.7f;

    // A message to this character: only the local player's messages reach the screen.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public partial class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    protected Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    // Takes the item in the right hand (null empties it); a tool with a piece table puts the player in build mode.
    public virtual void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    // Intro time left (seconds): InIntro while it runs; World.Create starts out of the intro.
    public static float s_introTimer;

    public long m_playerID = 1;
    public string m_playerName = "Player";
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 5f;
    public bool m_inCutscene;
    public bool m_sitting;
    public bool m_noPlacementCost;
    public float m_autoPickupRange = 2f;
    public List<string> m_readyEvents = new List<string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public Skills m_skills = new Skills();
    // Where the player looks (the camera follows it); the body turns to its yaw.
    public Vector3 m_lookDir = new Vector3(0f, -0.5f, 1f).normalized;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public Vector3 m_moveDir;
    public bool m_run, m_crouch;

    public float m_maxInteractDistance = 5f;
    public int m_interactMask;
    GameObject m_hovering;

    public enum RequirementMode { CanBuild }

    protected virtual void Awake()
    {
        s_players.Add(this);
        if (m_localPlayer == null) m_localPlayer = this;
        m_interactMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        InitBuild();
    }

    protected virtual void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool InIntro() => s_introTimer > 0f;
    public bool InCutscene() => m_inCutscene;
    public bool IsSitting() => m_sitting;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool PlacementCostDisabled => m_noPlacementCost;

    public float GetStamina() => m_stamina;
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;

    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    // Shelter: most rays from the body hit cover and one straight up hits a roof.
    public bool InShelter()
    {
        Cover.GetCoverForPoint(GetCenterPoint(), out float cover, out bool roof, 0.5f);
        return roof && cover >= 0.8f;
    }

    public int GetComfortLevel() => SE_Rested.CalculateComfortLevel(InShelter(), transform.position);
    public int GetBaseValue() => EffectArea.GetBaseValue(transform.position, 20f);

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_resources == null) return true;
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }

    /// <summary>
    /// The quality level and item quality are ignored here, so each requirement always removes its
    /// m_amount times the multiplier; in the game the amount taken depends on the quality level
    /// being built or upgraded.
    /// </summary>
    public void ConsumeResources(IEnumerable<Piece.Requirement> requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        if (requirements == null) return;
        foreach (Piece.Requirement req in requirements)
            if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount * multiplier);
    }

    protected virtual void Update()
    {
        if (this != m_localPlayer) return;
        if (s_introTimer > 0f) s_introTimer -= Time.deltaTime;
        bool input = TakeInput();
        Vector3 move = Vector3.zero;
        if (input)
        {
            if (ZInput.GetButton("Forward")) move.z += 1f;
            if (ZInput.GetButton("Backward")) move.z -= 1f;
            if (ZInput.GetButton("Left")) move.x -= 1f;
            if (ZInput.GetButton("Right")) move.x += 1f;
        }
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat.normalized);
        SetControls(transform.rotation * move, input && ZInput.GetButton("Jump"), input && ZInput.GetButton("Crouch"),
            input && ZInput.GetButton("Run"), false, false);
        if (IsAttached() && (m_moveDir.sqrMagnitude > 0.0001f || (input && ZInput.GetButtonDown("Jump")))) AttachStop(); // stands up
        UpdateMove(Time.deltaTime);
        UpdateHover();
        if (input && m_hovering != null && ZInput.GetButtonDown("Use"))
        {
            Interactable target = m_hovering.GetComponentInParent<Interactable>();
            if (target != null) target.Interact(this, false, ZInput.GetButton("AltPlace"));
        }
        UpdatePlacement(input, Time.deltaTime);
        UpdateTerrainTool(input);
        AutoPickup();
        if (m_stamina < m_maxStamina) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * Time.deltaTime);
    }

    // The game's input is off while something takes the keys (chat, console, text input, menu, inventory).
    public static bool TakeInput() =>
        !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible()
        && !Menu.IsVisible() && !InventoryGui.IsVisible();

    /// <summary>
    /// Only the move direction, run and crouch are kept; jump, autoRun and dodge are dropped in
    /// this stub, while the game's player jumps, toggles auto-run and dodges from these arguments.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
        m_crouch = crouch;
    }

    // What the player aims at within interact reach (the HUD shows its hover text; the use key interacts with it).
    public GameObject GetHoverObject() => m_hovering;

    void UpdateHover()
    {
        Ray ray = AimRay();
        m_hovering = Physics.Raycast(ray, out RaycastHit hit, 50f, m_interactMask, QueryTriggerInteraction.Ignore) // areas can't be aimed at
            && Vector3.Distance(hit.point, GetEyePoint()) <= m_maxInteractDistance ? hit.collider.gameObject : null;
    }

    // Items lying within m_autoPickupRange go into the inventory.
    void AutoPickup()
    {
        foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(drop.transform.position, transform.position) > m_autoPickupRange) continue;
            // Every drop in range is taken at once, whatever the inventory can hold; in the game
            // items are drawn toward the player and stay on the ground when the inventory has no
            // room.
            m_inventory.AddItem(drop.m_itemData.Clone());
            Object.Destroy(drop.gameObject);
        }
    }

    // Walks by what SetControls received, on the ground.
    void UpdateMove(float dt)
    {
        if (m_moveDir.sqrMagnitude < 0.0001f || IsDead() || IsAttached()) return;
        Vector3 p = transform.position + m_moveDir.normalized * (m_run ? m_runSpeed : m_walkSpeed) * dt;
        // The body is set straight onto the ground height in this stub; the game's characters move
        // through physics instead.
        if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p);
        transform.position = p;
    }
}
