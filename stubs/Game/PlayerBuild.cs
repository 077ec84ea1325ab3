// Stand-in for the game: the player's build mode (piece selection, placement ghost, placing, removing, copying).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    public enum PlacementStatus
    {
        Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation,
        WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoSnow, TooDeepSnow, NoRayHits
    }

    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    Piece m_ghostSource;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public int m_placeRotation;
    public float m_placeRotationDegrees = 22.5f;
    public float m_maxPlaceDistance = 8f;
    public int m_placeRayMask;
    public int m_removeRayMask;
    public int m_buildRemoveDebt;

    void InitBuild()
    {
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    }

    public override void EquipItem(ItemDrop.ItemData item)
    {
        base.EquipItem(item);
        m_buildPieces = item != null ? item.m_shared.m_buildPieces : null;
    }

    public bool InPlaceMode() => m_buildPieces != null;
    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
    public PlacementStatus GetPlacementStatus() => m_placementStatus;

    // The camera's aim for the local player (another player, or no camera: the eyes').
    public Ray AimRay()
    {
        if (GameCamera.instance != null && this == m_localPlayer) return new Ray(GameCamera.instance.transform.position, GameCamera.instance.transform.forward);
        return new Ray(GetEyePoint(), m_lookDir);
    }

    bool AimHit(int mask, out RaycastHit hit) =>
        Physics.Raycast(AimRay(), out hit, 50f, mask, QueryTriggerInteraction.Ignore) && Vector3.Distance(hit.point, GetEyePoint()) <= m_maxPlaceDistance;

    public Piece GetHoveringPiece() => InPlaceMode() && AimHit(m_removeRayMask, out RaycastHit hit) ? hit.collider.GetComponentInParent<Piece>() : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        if (!AimHit(m_placeRayMask, out RaycastHit hit)) return false;
        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        // Asked for water, a hit under a water volume's surface is that surface.
        WaterVolume volume = null;
        if (water && Floating.IsUnderWater(point, ref volume) && volume != null)
        {
            point.y = volume.GetWaterSurface(point);
            normal = Vector3.up;
            piece = null;
            heightmap = null;
            waterSurface = volume.GetComponent<Collider>();
        }
        return true;
    }

    // The build loop of one frame: the wheel turns the piece, the ghost follows the aim, buttons place and remove.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || IsDead())
        {
            if (m_placementGhost != null) { Object.Destroy(m_placementGhost); m_placementGhost = null; m_ghostSource = null; }
            return;
        }
        if (takeInput && !Hud.IsPieceSelectionVisible())
        {
            float scroll = ZInput.GetMouseScrollWheel();
            if (scroll > 0f) m_placeRotation++;
            else if (scroll < 0f) m_placeRotation--;
            if (ZInput.GetButtonDown("Copy")) CopyPiece();
            if (ZInput.GetButtonDown("Attack"))
            {
                Piece selected = GetSelectedPiece();
                if (selected != null) TryPlacePiece(selected);
            }
            else if (ZInput.GetButtonDown("Remove")) RemovePiece();
        }
        UpdatePlacementGhost(false);
        // The piece the removal would take lights up.
        Piece hovering = GetHoveringPiece();
        WearNTear wear = hovering != null ? hovering.GetComponent<WearNTear>() : null;
        if (wear != null) wear.Highlight();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = GetSelectedPiece();
        if (selected != m_ghostSource && m_placementGhost != null) { Object.Destroy(m_placementGhost); m_placementGhost = null; }
        m_ghostSource = selected;
        if (selected == null) { m_placementStatus = PlacementStatus.Invalid; return; }
        if (m_placementGhost == null) m_placementGhost = MakeGhost(selected);
        Piece ghostPiece = m_placementGhost.GetComponent<Piece>();
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece onPiece, out Heightmap heightmap, out Collider water, selected.m_waterPiece || selected.m_noInWater))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
        m_placementStatus = CheckPlacement(selected, m_placementGhost, point, normal, onPiece, heightmap, water);
        if (m_placementStatus != PlacementStatus.Valid) { } // the piece's own checks failed first (PlayerPlacement.cs)
        else if (selected.m_craftingStation != null && !PlacementCostDisabled
                 && !(ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                 && CraftingStation.HaveBuildStationInRange(selected.m_craftingStation.m_name, transform.position) == null) // judged at the player
            m_placementStatus = PlacementStatus.Invalid;
        else if (Location.IsInsideNoBuildLocation(point)) m_placementStatus = PlacementStatus.NoBuildZone;
        else if (!PrivateArea.CheckAccess(point, 0f, flashGuardStone, false)) m_placementStatus = PlacementStatus.PrivateZone;
        if (ghostPiece != null) ghostPiece.SetInvalidPlacementHeightlight(m_placementStatus != PlacementStatus.Valid);
    }

    // A copy of the piece that the rays pass through, its areas' triggers off.
    GameObject MakeGhost(Piece prefab)
    {
        GameObject ghost = Object.Instantiate(prefab.gameObject);
        ghost.name = prefab.gameObject.name;
        int layer = LayerMask.NameToLayer("ghost");
        if (layer < 0) layer = 31;
        foreach (Transform t in ghost.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        foreach (Collider c in ghost.GetComponentsInChildren<Collider>(true)) if (c.isTrigger) c.enabled = false;
        ghost.SetActive(true);
        return ghost;
    }

    // Places the selected piece at the ghost when the spot is valid and the player can pay for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost == null || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        bool free = PlacementCostDisabled || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()));
        if (!free && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        float stamina = GetBuildStamina();
        if (!HaveStamina(stamina))
        {
            Message(MessageHud.MessageType.Center, "$msg_staminarequired");
            return false;
        }
        ItemDrop.ItemData tool = m_rightItem;
        if (tool != null && tool.m_shared.m_useDurability && tool.m_durability <= 0f) return false;
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, false);
        if (!free) ConsumeResources(piece.m_resources, 0, -1, 1);
        UseStamina(stamina);
        if (m_buildPieces != null && m_buildPieces.m_skill != Skills.SkillType.None)
        {
            if (m_buildRemoveDebt > 0) m_buildRemoveDebt--;
            else RaiseSkill(m_buildPieces.m_skill, 1f);
        }
        if (tool != null && tool.m_shared.m_useDurability) tool.m_durability -= GetPlaceDurability(tool) * Game.m_durabilityRate;
        return true;
    }

    /// <summary>
    /// In this stub, placing only spawns the piece and sets its creator; the doAttack and noCost
    /// arguments are ignored and the result is always true, whereas the game's placement also plays
    /// the piece's place effects.
    /// </summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool noCost)
    {
        GameObject go = Object.Instantiate(piece.gameObject, pos, rot);
        go.name = piece.gameObject.name;
        go.SetActive(true);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        return true;
    }

    // The stamina a placement costs: the tool's use cost.
    [MethodImpl(MethodImplOptions.NoInlining)]
    float GetBuildStamina() => m_rightItem != null ? m_rightItem.m_shared.m_attack.m_attackStamina : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    float GetPlaceDurability(ItemDrop.ItemData item) => item.m_shared.m_useDurabilityDrain;

    // Removes the piece the player aims at, when it may be removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        if (!AimHit(m_removeRayMask, out RaycastHit hit)) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null || !piece.CanBeRemoved()) return false;
        // In this stub, removal only destroys the object and adds one to m_buildRemoveDebt,
        // whereas removing a piece in the game also gives back its building resources.
        Object.Destroy(piece.gameObject);
        m_buildRemoveDebt++;
        return true;
    }

    // Selects the aimed piece's kind and takes its yaw as the placement rotation.
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool CopyPiece()
    {
        Piece hovering = GetHoveringPiece();
        if (hovering == null || m_buildPieces == null) return false;
        int index = m_buildPieces.m_pieces.FindIndex(p => p != null && p.name == hovering.gameObject.name);
        if (index < 0) return false;
        m_buildPieces.m_selected = index;
        m_placeRotation = Mathf.RoundToInt(hovering.transform.eulerAngles.y / m_placeRotationDegrees);
        return true;
    }
}
