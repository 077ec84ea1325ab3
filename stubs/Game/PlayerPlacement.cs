// Stand-in for the game: the placement rules that give the build ghost its status, and terrain tools hitting the ground.
using UnityEngine;

public partial class Player
{
    // The ghost's checks at the ray's hit, in order; the first that fails gives the status
    // (build station range, no-build areas and wards are checked after these).
    PlacementStatus CheckPlacement(Piece piece, GameObject ghost, Vector3 point, Vector3 normal, Piece onPiece, Heightmap heightmap, Collider water)
    {
        StationExtension ext = ghost.GetComponent<StationExtension>();
        if (ext != null && ext.m_craftingStation != null
            && CraftingStation.FindClosestStationInRange(ext.m_craftingStation.m_name, point, ext.m_maxStationDistance) == null)
            return PlacementStatus.ExtensionMissingStation;
        if (ext != null && piece.m_spaceRequirement > 0f)
            foreach (StationExtension other in Object.FindObjectsByType<StationExtension>(FindObjectsSortMode.None))
                if (other != ext && !Piece.IsGhost(other.gameObject) && Vector3.Distance(other.transform.position, point) < piece.m_spaceRequirement)
                    return PlacementStatus.MoreSpace;
        if (piece.m_blockRadius > 0f)
            foreach (Collider c in Physics.OverlapSphere(point, piece.m_blockRadius, LayerMask.GetMask("piece")))
            {
                Piece near = c.GetComponentInParent<Piece>();
                if (near != null && near != piece && piece.m_blockingPieces.Exists(b => b != null && b.m_name == near.m_name)) return PlacementStatus.MoreSpace;
            }
        if (piece.m_onlyInBiome != Heightmap.Biome.None && WorldGenerator.instance != null
            && (WorldGenerator.instance.GetBiome(point) & piece.m_onlyInBiome) == 0)
            return PlacementStatus.WrongBiome;
        Plant plant = ghost.GetComponent<Plant>();
        if (plant != null && plant.m_needCultivatedGround && (heightmap == null || !heightmap.IsCultivated(point))) return PlacementStatus.NeedCultivated;

        // The piece's own restrictions at the hit, then overlaps.
        WearNTear under = onPiece != null ? onPiece.GetComponent<WearNTear>() : null;
        bool wood = under != null && (under.m_materialType == WearNTear.MaterialType.Wood || under.m_materialType == WearNTear.MaterialType.HardWood);
        if ((under != null && !under.m_supports) || (piece.m_groundOnly && heightmap == null) || (piece.m_notOnWood && wood)
            || (piece.m_notOnTiltingSurface && normal.y < 0.8f) || (piece.m_inCeilingOnly && normal.y > -0.5f) || (piece.m_notOnFloor && normal.y > 0.1f)
            || (piece.m_waterPiece && water == null && !ZInput.GetButton("AltPlace")) || (piece.m_noInWater && water != null)
            || (piece.m_mustConnectTo != null && !Connected(piece, point)) || (piece.m_noClipping && Clips(ghost)))
            return PlacementStatus.Invalid;
        return PlacementStatus.Valid;
    }

    // A copy of the piece it must connect to within its connect radius.
    static bool Connected(Piece piece, Vector3 point)
    {
        foreach (Collider c in Physics.OverlapSphere(point, piece.m_connectRadius))
        {
            ZNetView net = c.GetComponentInParent<ZNetView>();
            if (net != null && !Piece.IsGhost(net.gameObject) && net.name.Contains(piece.m_mustConnectTo.name)) return true;
        }
        return false;
    }

    // The ghost's colliders sink more than a few centimetres into something solid (areas' triggers aside).
    bool Clips(GameObject ghost)
    {
        Collider[] near = Physics.OverlapSphere(ghost.transform.position, 10f, m_placeRayMask);
        foreach (Collider own in ghost.GetComponentsInChildren<Collider>())
            foreach (Collider other in near)
                if (own.enabled && !other.isTrigger && Physics.ComputePenetration(own, own.transform.position, own.transform.rotation, other, other.transform.position,
                        other.transform.rotation, out _, out float depth) && depth > 0.05f) return true;
        return false;
    }

    // A tool that changes the ground when it hits it (a pickaxe): the attack button leaves its terrain effect at the aimed ground in reach.
    void UpdateTerrainTool(bool takeInput)
    {
        GameObject effect = m_rightItem != null ? m_rightItem.m_shared.m_spawnOnHitTerrain : null;
        if (!takeInput || effect == null || InPlaceMode() || !ZInput.GetButtonDown("Attack") || !HaveStamina(m_rightItem.m_shared.m_attack.m_attackStamina)) return;
        if (!Physics.Raycast(AimRay(), out RaycastHit hit, 50f, m_placeRayMask) || hit.collider.GetComponent<Heightmap>() == null
            || Vector3.Distance(hit.point, GetEyePoint()) > m_maxInteractDistance) return;
        Object.Instantiate(effect, hit.point, Quaternion.identity).SetActive(true);
        UseStamina(m_rightItem.m_shared.m_attack.m_attackStamina);
    }
}
