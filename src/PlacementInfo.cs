/*
 * While the local player is in placement mode, PlacementInfo reads the game's placement status for
 * the ghost piece every 0.2 s. It turns that status into a readable reason, published in the
 * static Line, which is null when there is nothing to show. Describe maps each status to text. For
 * an invalid spot, Invalid restates the game's checks through the private PieceRayTest plus
 * connection and clipping tests, listing every reason it finds, and MoreSpace names what is taking
 * the space. Private Player members are reached through AccessTools delegates and field refs
 * created once at class load.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace NorseSense
{
    // Why the piece in hand won't go down, restating the game's own checks.
    // Refreshed a few times a second rather than every frame.
    internal class PlacementInfo : MonoBehaviour
    {
        /// <summary>
        /// Seconds between refreshes.
        /// </summary>
        private const float RefreshInterval = 0.2f;
        // overlap past which the ghost is flagged rather than something that
        // just grazes an edge
        private const float MaxPenetration = 0.2f;

        /// <summary>
        /// Read by other code; it is reset every refresh, so a fixed spot or a change of mode
        /// clears the old reason.
        /// </summary>
        internal static InfoRow Line;

        private float _timer;

        // Player.PieceRayTest is private
        private static RayTestFn CreateRayTest()
        {
            try
            {
                // If the method can't be bound, this returns null and Invalid treats the ray as
                // having hit nothing.
                return AccessTools.MethodDelegate<RayTestFn>(
                    AccessTools.Method(typeof(Player), "PieceRayTest"));
            }
            catch (Exception ex)
            {
                // created once, so this logs once
                Debug.LogWarning("[Norse Sense] Placement reasons limited " +
                                 "(PieceRayTest): " + ex.Message);
                return null;
            }
        }

        private void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f)
            {
                return;
            }
            _timer = RefreshInterval;
            // Cleared before any early return, so a stale reason never outlives its cause.
            Line = null;

            var player = Player.m_localPlayer;
            if (player == null || !Plugin.ShowPlacementReasons.Value ||
                !player.InPlaceMode())
            {
                return;
            }

            var ghost = PlacementGhost(player);
            // The ghost can exist while inactive, which counts the same as having no ghost.
            var piece = ghost != null && ghost.activeInHierarchy
                ? ghost.GetComponent<Piece>() : null;
            if (ghost == null || piece == null)
            {
                return;
            }

            string reason = Describe(player, ghost, piece, player.GetPlacementStatus());
            if (reason != null)
            {
                // Only the first character is upper-cased, so localized text keeps the rest of its
                // casing.
                Line = new InfoRow("Placement",
                    char.ToUpperInvariant(reason[0]) + reason.Substring(1), null, Tone.Bad);
            }
        }

        private static string Describe(Player player, GameObject ghost, Piece piece,
                                       Player.PlacementStatus status)
        {
            // Valid and NoRayHits show nothing, and ExtensionMissingStation is suppressed while
            // ShowStationInfo is on.
            switch (status)
            {
                case Player.PlacementStatus.Valid:
                case Player.PlacementStatus.NoRayHits:
                    return null;

                case Player.PlacementStatus.ExtensionMissingStation:
                    return Plugin.ShowStationInfo.Value ? null : Msg("$msg_extensionmissingstation");

                case Player.PlacementStatus.Invalid:
                    return Invalid(player, ghost, piece);

                case Player.PlacementStatus.MoreSpace:
                    // Falls back to the game's own message when MoreSpace can't name a culprit.
                    return MoreSpace(ghost, piece) ?? Msg("$msg_needspace");

                case Player.PlacementStatus.WrongBiome:
                    return "only in " + Biomes(piece.m_onlyInBiome);

                case Player.PlacementStatus.PrivateZone:
                    return "inside a ward you aren't permitted on";

                case Player.PlacementStatus.NoBuildZone:
                    return "building is blocked around this place";

                case Player.PlacementStatus.BlockedbyPlayer:
                    return "someone is standing in the way";

                case Player.PlacementStatus.NoTeleportArea:
                    return Msg("$msg_noteleportarea");

                case Player.PlacementStatus.NeedCultivated:
                    return Msg("$msg_needcultivated");

                case Player.PlacementStatus.NeedDirt:
                    return Msg("$msg_needdirt");

                case Player.PlacementStatus.NotInDungeon:
                    return Msg("$msg_notindungeon");

                case Player.PlacementStatus.TooDeepSnow:
                    return Msg("$msg_snowtoodeep");

                case Player.PlacementStatus.NoSnow:
                    return Msg("$msg_nosnow");

                default:
                    return null;
            }
        }

        // Lists what the ray under the piece and the piece's own flags say is
        // wrong with the spot.
        private static string Invalid(Player player, GameObject ghost, Piece piece)
        {
            // The shared list is cleared on each call, so only this call's reasons are joined.
            Reasons.Clear();

            var point = Vector3.zero;
            var normal = Vector3.up;
            Piece hitPiece = null;
            Heightmap hitHeightmap = null;
            Collider waterSurface = null;
            // The last argument asks the ray to report a water surface for pieces that must float
            // or must stay out of water.
            bool hit = PieceRayTest?.Invoke(player, out point, out normal, out hitPiece,
                                            out hitHeightmap, out waterSurface,
                                            piece.m_waterPiece || piece.m_noInWater) ?? false;

            // In freecam, the ghost can sit outside the range of the piece's crafting station.
            if (Freecam.Active && Freecam.OutsideStationRange(player, piece, ghost.transform.position))
            {
                Reasons.Add("outside " + Localization.instance.Localize(piece.m_craftingStation.m_name) +
                            " range there");
            }
            if (piece.m_mustConnectTo != null && !FindConnection(ghost, piece))
            {
                string target = Localization.instance.Localize(
                    piece.m_mustConnectTo.GetComponent<Piece>()?.m_name ?? piece.m_mustConnectTo.name);
                Reasons.Add(piece.m_mustBeAboveConnected ? "must stand on a " + target : "must touch a " + target);
            }

            // everything the ray tells us about what's under the piece
            if (hit)
            {
                var support = hitPiece != null ? hitPiece.GetComponent<WearNTear>() : null;
                if (support != null && !support.m_supports)
                {
                    Reasons.Add(Localization.instance.Localize(hitPiece.m_name) + " can't hold other pieces");
                }

                // Holding AltPlace lifts the float requirement, matching the game's alternative
                // placement.
                if (piece.m_waterPiece && waterSurface == null && !ZInput.GetButton("AltPlace"))
                {
                    Reasons.Add("must float on water");
                }
                if (piece.m_noInWater && waterSurface != null)
                {
                    Reasons.Add("can't go in water");
                }
                if (piece.m_groundOnly && hitHeightmap == null)
                {
                    Reasons.Add("must stand on the ground");
                }
                if (piece.m_notOnWood && hitPiece != null && support != null &&
                    (support.m_materialType == WearNTear.MaterialType.Wood ||
                     support.m_materialType == WearNTear.MaterialType.HardWood))
                {
                    Reasons.Add("can't stand on wood");
                }

                // normal.y below 0.8 means a tilt over about 36.9° (acos 0.8), hence the "max 37°"
                // in the text.
                if (piece.m_notOnTiltingSurface && normal.y < 0.8f)
                {
                    Reasons.Add($"surface too steep ({Vector3.Angle(normal, Vector3.up):0}°, max 37°)");
                }
                // The surface normal must point within 60° of straight down (normal.y ≤ −0.5).
                if (piece.m_inCeilingOnly && normal.y > -0.5f)
                {
                    Reasons.Add("must hang from a ceiling");
                }
                // normal.y above 0.1 means the surface faces upward by more than about 5.7°.
                if (piece.m_notOnFloor && normal.y > 0.1f)
                {
                    Reasons.Add("can't stand on a floor");
                }
            }

            // overlapping things, which the ray never looks at
            if (piece.m_noClipping)
            {
                // Overlaps are tested against the same layers the player's placement ray uses.
                string clipping = Clipping(ghost, PlaceRayMask(player));
                if (clipping != null)
                {
                    Reasons.Add("overlaps " + clipping);
                }
            }

            // Several reasons are joined, for example "must stand on the ground, overlaps the
            // ground".
            return Reasons.Count > 0 ? string.Join(", ", Reasons) : null;
        }

        private static bool FindConnection(GameObject ghost, Piece piece)
        {
            // Any collider within the connect radius counts, as long as its object's name contains
            // the required prefab's name.
            foreach (var col in Physics.OverlapSphere(ghost.transform.position, piece.m_connectRadius))
            {
                var net = col.GetComponentInParent<ZNetView>();
                // The local player's own object is ignored.
                if (net == null || net == Player.m_localPlayer.GetComponent<ZNetView>() ||
                    !net.name.Contains(piece.m_mustConnectTo.name))
                {
                    continue;
                }

                // For pieces that must stand on the connection, the first thing straight below the
                // ghost must belong to that same object.
                if (!piece.m_mustBeAboveConnected ||
                    Physics.Raycast(ghost.transform.position, Vector3.down, out var below) &&
                    below.transform.GetComponentInParent<ZNetView>() == net)
                {
                    return true;
                }
            }
            return false;
        }

        // names the first thing the ghost overlaps by more than MaxPenetration
        private static string Clipping(GameObject ghost, int mask)
        {
            // Candidates are gathered within 10 m, and each ghost collider is tested against each
            // candidate.
            var overlaps = Physics.OverlapSphere(ghost.transform.position, 10f, mask);
            foreach (var own in ghost.GetComponentsInChildren<Collider>())
            {
                foreach (var other in overlaps)
                {
                    if (Physics.ComputePenetration(own, own.transform.position, own.transform.rotation,
                            other, other.transform.position, other.transform.rotation,
                            out _, out float depth) && depth > MaxPenetration)
                    {
                        // The first pair deeper than MaxPenetration wins, so only one overlap is
                        // ever named.
                        return NameOf(other);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Tries a piece name, then "the ground" for a heightmap, then the hover name, then the
        /// cleaned prefab name.
        /// </summary>
        internal static string NameOf(Collider col)
        {
            var piece = col.GetComponentInParent<Piece>();
            if (piece != null)
            {
                return Localization.instance.Localize(piece.m_name);
            }
            if (col.GetComponent<Heightmap>() != null)
            {
                return "the ground";
            }
            string hover = col.GetComponentInParent<Hoverable>()?.GetHoverName();
            if (!string.IsNullOrEmpty(hover))
            {
                return Localization.instance.Localize(hover);
            }
            // Runs of underscores and digits become spaces, so "rock_4" gives "rock ", which is
            // then trimmed and lower-cased to "rock".
            return Regex.Replace(Utils.GetPrefabName(col.attachedRigidbody != null
                ? col.attachedRigidbody.gameObject : col.transform.root.gameObject),
                @"[_\d]+", " ").Trim().ToLowerInvariant();
        }

        // which nearby extension or blocking piece is taking the space
        private static string MoreSpace(GameObject ghost, Piece piece)
        {
            var ghostPos = ghost.transform.position;
            var extension = ghost.GetComponent<StationExtension>();
            // Any other extension closer than the space requirement is named as the cause.
            if (extension != null && piece.m_spaceRequirement > 0f)
            {
                foreach (var other in StationInfo.AllExtensions())
                {
                    if (other != null && other != extension &&
                        Vector3.Distance(other.transform.position, ghostPos) < piece.m_spaceRequirement)
                    {
                        return string.Format("too close to {0}, extensions need {1:0.#} m between them",
                            Localization.instance.Localize(other.GetComponent<Piece>()?.m_name ?? other.name),
                            piece.m_spaceRequirement);
                    }
                }
            }

            // Blocking pieces are matched by m_name, so any instance of a listed piece counts.
            if (piece.m_blockRadius > 0f && piece.m_blockingPieces.Count > 0)
            {
                foreach (var col in Physics.OverlapSphere(ghostPos, piece.m_blockRadius,
                             LayerMask.GetMask("piece")))
                {
                    var other = col.GetComponentInParent<Piece>();
                    if (other == null || other == piece)
                    {
                        continue;
                    }
                    foreach (var blocking in piece.m_blockingPieces)
                    {
                        if (blocking.m_name == other.m_name)
                        {
                            return string.Format("too close to {0}, needs {1:0.#} m",
                                Localization.instance.Localize(other.m_name), piece.m_blockRadius);
                        }
                    }
                }
            }
            return null;
        }

        private static string Biomes(Heightmap.Biome mask)
        {
            var names = new List<string>();
            foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
            {
                // Only single-bit enum values are listed, so combined values are skipped; a mask
                // with two biome bits lists both names.
                if (Mathf.IsPowerOfTwo((int)biome) && (mask & biome) != 0)
                {
                    names.Add(Localization.instance.Localize("$biome_" + biome.ToString().ToLower()));
                }
            }
            // An empty mask gives "another biome".
            return names.Count > 0 ? string.Join(", ", names) : "another biome";
        }

        private static string Msg(string key) => Localization.instance.Localize(key);

        /// <summary>
        /// Field refs into Player's private placement ghost and placement ray mask.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, int> PlaceRayMask =
            AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");

        private static readonly RayTestFn PieceRayTest = CreateRayTest();
        /// <summary>
        /// Shared by every Invalid call and reused instead of being allocated each time.
        /// </summary>
        private static readonly List<string> Reasons = new List<string>(3);

        /// <summary>
        /// Matches the private PieceRayTest, with the Player instance passed as the first
        /// parameter.
        /// </summary>
        private delegate bool RayTestFn(Player player, out Vector3 point, out Vector3 normal,
                                        out Piece piece, out Heightmap heightmap,
                                        out Collider waterSurface, bool water);
    }
}
