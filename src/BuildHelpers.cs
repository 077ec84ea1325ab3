/*
 * Adds build-mode helpers on top of the game's placement: a fine rotation angle layered over the
 * vanilla rotation step counter, a comfort preview for the piece being placed, and an on-screen
 * box of info rows and key hints. Update refreshes cached rows on timers, and OnGUI combines them
 * with rows from other helpers into one InfoLines list every GUI call. Harmony patches on Player
 * turn scroll steps into FineOffset while the fine modifier is held, and fold that offset into the
 * placement fields around UpdatePlacementGhost before restoring them. Patches on
 * Minimap.AddSharedMapData filter and refresh cartography table markers, and a MapTable write
 * patch turns the filter off during the write and then re-imports the player's own map.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace NorseSense
{
    /// <summary>
    /// Unity calls Update and OnGUI on this component, while the rotation state is static so the
    /// Harmony patches below can read and write it without an instance.
    /// </summary>
    internal class BuildHelpers : MonoBehaviour
    {
        // Player.m_placeRotation is the vanilla step counter. This is the
        // degrees added on top.
        internal static float FineOffset;
        /// <summary>
        /// Time.time until which the rotation row stays visible; a match, a reset or a fine scroll
        /// step each push it RotationShowTime seconds ahead.
        /// </summary>
        internal static float RotationShownUntil;

        /// <summary>
        /// Harmony field refs give read and write access to Player's private placement fields, and
        /// the patches below assign through them as ref returns.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Player, int> PlaceRotation =
            AccessTools.FieldRefAccess<Player, int>("m_placeRotation");

        internal static readonly AccessTools.FieldRef<Player, float> PlaceRotationDegrees =
            AccessTools.FieldRefAccess<Player, float>("m_placeRotationDegrees");

        private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        /// <summary>
        /// Scratch list that ComfortInfo.Calculate clears and refills; UpdateComfort scans its last
        /// contents to explain a missing gain.
        /// </summary>
        private static readonly List<ComfortInfo.Entry> Entries = new List<ComfortInfo.Entry>();
        /// <summary>
        /// Reused on every OnGUI call and cleared before any row is added.
        /// </summary>
        private static readonly InfoLines Lines = new InfoLines();

        /// <summary>
        /// _comfortNow is the level without the ghost and _comfortAfter the level with it; OnGUI
        /// reads them only while _showComfort is true.
        /// </summary>
        private int _comfortNow;
        private int _comfortAfter;
        private bool _showComfort;
        private bool _inShelter;
        private float _comfortTimer;

        /// <summary>
        /// Why placing the ghost adds nothing; null when there is a gain or no matching entry was
        /// found.
        /// </summary>
        private string _noGainReason;

        /// <summary>
        /// Rows built in Update on their timers and only read in OnGUI; Update sets them to null
        /// outside place mode.
        /// </summary>
        private InfoRow _shelterLine;
        private InfoRow _stationLine;
        private InfoRow _supportLine;
        private InfoRow _hoverLine;
        // Re-casting rays for the shelter line every second
        private float _shelterTimer;

        internal const float RotationShowTime = 2.5f;
        private const float TipTime = 7f;
        /// <summary>
        /// Once set, _tipShown is never cleared in this file, so the key tips appear for TipTime
        /// seconds only on the first entry into place mode with ShowKeyTips on.
        /// </summary>
        private static bool _tipShown;
        private static float _tipUntil;

        /// <summary>
        /// True only when Compat has not disabled fine rotation, a modifier key is configured, and
        /// that key is currently held.
        /// </summary>
        internal static bool FineModifierHeld() =>
            !Compat.FineRotationDisabled && Plugin.FineRotationModifier.Value != KeyCode.None &&
            BepInEx.UnityInput.Current.GetKey(Plugin.FineRotationModifier.Value);

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // Arms the one-time tip timer on the first frame spent in place mode.
            if (player != null && player.InPlaceMode() && !_tipShown && Plugin.ShowKeyTips.Value)
            {
                _tipShown = true;
                _tipUntil = Time.time + TipTime;
            }

            // The timers stop counting outside place mode, so clearing the rows here means a
            // return to building shows nothing until they fire again, rather than rows from the
            // last build session.
            if (player == null || !player.InPlaceMode())
            {
                _showComfort = false;
                _shelterLine = null;
                _supportLine = null;
                _stationLine = null;
                _hoverLine = null;
                return;
            }

            // Ignored while the piece picker is open or text is being typed, so the key press only
            // acts during placement.
            if (!Compat.FineRotationDisabled && Plugin.MatchRotationKey.Value.IsDown() &&
                !Hud.IsPieceSelectionVisible() && !Plugin.IsTyping())
                MatchOrResetRotation(player);

            // Every 0.25 s this refreshes comfort, support, hover and station rows, which keeps
            // that work off every single frame.
            _comfortTimer -= Time.deltaTime;
            if (_comfortTimer <= 0f)
            {
                _comfortTimer = 0.25f;
                UpdateComfort(player);
                Piece hovering = player.GetHoveringPiece();
                _supportLine = Plugin.ShowSupportInfo.Value ? SupportInfo.Describe(hovering) : null;
                _hoverLine = HoverInfo.Describe(hovering);
                GameObject ghost = PlacementGhost(player);
                // The station row needs an active ghost that carries a StationExtension component;
                // otherwise it is null.
                StationExtension ext = Plugin.ShowStationInfo.Value && ghost != null && ghost.activeInHierarchy
                    ? ghost.GetComponent<StationExtension>()
                    : null;
                _stationLine = ext != null ? StationInfo.DescribeGhost(ext, ghost.transform.position) : null;
            }

            _shelterTimer -= Time.deltaTime;
            if (_shelterTimer <= 0f)
            {
                _shelterTimer = 1f;
                // Refreshed once per second; suppressed while PlantPreview has a line, and it
                // receives _showComfort as set by the latest UpdateComfort.
                _shelterLine = Plugin.ShowShelterInfo.Value && PlantPreview.Line == null
                    ? ShelterInfo.Describe(player, _showComfort)
                    : null;
            }
        }

        /// <summary>
        /// With a hovered piece, splits its world yaw into a vanilla step index plus a fine
        /// remainder so the ghost reproduces that yaw. Example: step 22.5°, yaw 100° gives 100 /
        /// 22.5 = 4.44, index 4, FineOffset 100 − 90 = 10, and CurrentYaw returns 22.5 × 4 + 10 =
        /// 100. Without a hovered piece only FineOffset is cleared and the step index stays as it
        /// was.
        /// </summary>
        private static void MatchOrResetRotation(Player player)
        {
            // Keeps the rotation row up briefly so the result is visible even without the modifier
            // held.
            RotationShownUntil = Time.time + RotationShowTime;
            Piece piece = player.GetHoveringPiece();
            float step = PlaceRotationDegrees(player);
            if (piece != null)
            {
                float absolute = piece.transform.rotation.eulerAngles.y;
                int index = Mathf.RoundToInt(absolute / step);
                PlaceRotation(player) = index;
                FineOffset = absolute - index * step;
                Plugin.Tell("Rotation", $"matched, {absolute:0.#}°", Tone.Good);
            }
            else
            {
                FineOffset = 0f;
                Plugin.Tell("Rotation", "fine steps reset", Tone.None);
            }
        }

        // The transform follows this, not the rotation index alone
        internal static float CurrentYaw(Player player) =>
            Mathf.Repeat(PlaceRotationDegrees(player) * PlaceRotation(player) + FineOffset, 360f);

        /// <summary>
        /// Computes comfort at the player's position without and then with the ghost. It returns
        /// early, leaving _showComfort false, when the preview is off or the ghost is inactive or
        /// has no positive base comfort.
        /// </summary>
        private void UpdateComfort(Player player)
        {
            _showComfort = false;
            if (!Plugin.ShowComfortPreview.Value)
                return;

            GameObject ghost = PlacementGhost(player);
            Piece ghostPiece = ghost != null && ghost.activeInHierarchy ? ghost.GetComponent<Piece>() : null;
            if (ghostPiece == null || ghostPiece.m_comfort <= 0)
                return;

            Vector3 pos = player.transform.position;
            _inShelter = player.InShelter();
            // A null ghost gives the current level; Calculate returns 1 when not sheltered.
            _comfortNow = ComfortInfo.Calculate(_inShelter, pos, null, Entries);
            _comfortAfter = _comfortNow;

            _noGainReason = null;
            // Comfort is gathered around the player's position within ComfortInfo.Radius, so a
            // ghost at or beyond that distance cannot count and _comfortAfter stays equal to
            // _comfortNow.
            if (_inShelter && Vector3.Distance(pos, ghost.transform.position) >= ComfortInfo.Radius)
            {
                _noGainReason = $"too far from you, comfort counts within {ComfortInfo.Radius:0} m";
            }
            else if (_inShelter)
            {
                _comfortAfter = ComfortInfo.Calculate(true, pos, ghostPiece, Entries);
                // No gain: the entries now come from the with-ghost calculation, so they show
                // where the ghost landed.
                if (_comfortAfter <= _comfortNow)
                    foreach (ComfortInfo.Entry entry in Entries)
                    {
                        // The ghost leads its own group, so the piece it displaced is the first
                        // name in its Skipped list.
                        if (entry.Piece == ghostPiece)
                        {
                            // The ghost leads its group and displaced nothing; keep looking.
                            if (entry.Skipped.Count == 0)
                                continue;
                            _noGainReason = entry.Skipped[0] + " nearby already gives the same";
                            break;
                        }
                        // The && binds before ||: an entry in the ghost's non-None comfort group,
                        // or one with the ghost's name, is the piece the ghost was counted under,
                        // and its value is reported.
                        if (ghostPiece.m_comfortGroup != Piece.ComfortGroup.None &&
                            entry.Piece.m_comfortGroup == ghostPiece.m_comfortGroup
                            || entry.Piece.m_name == ghostPiece.m_name)
                        {
                            string group = ghostPiece.m_comfortGroup != Piece.ComfortGroup.None
                                ? ghostPiece.m_comfortGroup.ToString().ToLowerInvariant()
                                : "piece";
                            _noGainReason =
                                $"{Localization.instance.Localize(entry.Piece.m_name)} (+{entry.Value}) already counts as your {group}";
                            break;
                        }
                    }
            }

            // Set even when not sheltered so AddComfort can show the shelter warning.
            _showComfort = true;
        }

        private void OnGUI()
        {
            Player player = Player.m_localPlayer;
            if (!Plugin.ShowBuildInfo.Value || player == null || !player.InPlaceMode())
                return;
            if (Hud.IsUserHidden() || Hud.IsPieceSelectionVisible() || Menu.IsVisible())
                return;

            // The rotation row shows while the modifier is held or for RotationShowTime after a
            // rotation change.
            bool showFine = FineModifierHeld() || Time.time < RotationShownUntil;

            InfoRow plantLine = PlantPreview.Line;
            // A plant preview line replaces both the placement row and the shelter row.
            InfoRow placementLine = plantLine == null ? PlacementInfo.Line : null;
            InfoRow shelterLine = plantLine == null ? _shelterLine : null;

            InfoLines lines = Lines;
            lines.Clear();

            Sprite held = player.GetSelectedPiece()?.m_icon;

            if (RemovalLockPatch.Locked)
                lines.Add(null, "Removal", "Locked", $"{Ui.KeyName(Plugin.RemovalLockKey.Value)} to unlock", Tone.Warn);

            if (Freecam.Active)
                Freecam.AddRows(lines, player);

            lines.Add(plantLine, held);
            lines.Add(placementLine, held);
            AreaTools.AddRows(lines);
            lines.Add(_stationLine, held);
            lines.Add(TerrainInfo.Line, held);

            if (showFine)
                lines.Add(held, "Rotation",
                    $"<b>{CurrentYaw(player):0.#}°</b>",
                    $"{Plugin.FineRotationStep.Value:0.#}° fine steps",
                    Tone.None);

            lines.Add(PrecisionInfo.SnapLine, held);
            lines.Add(PrecisionInfo.HeightLine, held);

            if (_showComfort)
                AddComfort(lines);

            // A Good shelter row is hidden unless comfort is being previewed or the modifier is
            // held; rows with any other tone always pass.
            bool fine = FineModifierHeld();
            if (shelterLine != null && shelterLine.Tone == Tone.Good && !_showComfort && !fine)
                shelterLine = null;

            lines.Add(shelterLine);
            lines.Add(_hoverLine);
            // The support row shows only with a Warn or Bad tone, or with any tone while the
            // modifier is held.
            if (_supportLine != null && (fine || _supportLine.Tone == Tone.Warn || _supportLine.Tone == Tone.Bad))
                lines.Add(_supportLine);
            lines.Add(RemovalPreview.Line);

            // Freecam hints take priority, then fine-rotation keys while the rotation row is up,
            // otherwise the one-time tips until _tipUntil.
            if (Freecam.Active)
                Freecam.AddHints(lines);
            else if (showFine && !Compat.FineRotationDisabled)
            {
                if (Plugin.FineRotationModifier.Value != KeyCode.None)
                    lines.Hint($"{Ui.KeyName(Plugin.FineRotationModifier.Value)} + Scroll", "Fine rotate");
                lines.Hint(Ui.KeyName(Plugin.MatchRotationKey.Value), "Match / reset");
                lines.Hint(Ui.KeyName(Plugin.BuildInfoToggleKey.Value), "Hide");
            }
            else if (Time.time < _tipUntil)
            {
                if (!Compat.FreecamDisabled)
                    lines.Hint(Ui.KeyName(Plugin.FreecamKey.Value), "Freecam");
                if (!Compat.FineRotationDisabled && Plugin.FineRotationModifier.Value != KeyCode.None)
                    lines.Hint($"{Ui.KeyName(Plugin.FineRotationModifier.Value)} + Scroll", "Fine rotate");
                lines.Hint(Ui.KeyName(Plugin.RemovalLockKey.Value), "Lock removal");
                lines.Hint(Ui.KeyName(Plugin.ToggleKey.Value), "Base view");
                lines.Hint(Ui.KeyName(Plugin.BuildInfoToggleKey.Value), "Hide this");
            }
            AreaTools.AddHint(lines);

            // Nothing to draw, so no empty box appears.
            if (lines.Count == 0 && lines.HintKeys.Count == 0)
                return;

            InfoBox.Draw(lines);
        }

        /// <summary>
        /// Produces one of three rows: a warning when not sheltered, a gain shown as now » after,
        /// or "no gain" with _noGainReason as the detail, which may be null.
        /// </summary>
        private void AddComfort(InfoLines lines)
        {
            Sprite icon = Ui.StatusIcon(SEMan.s_statusEffectRested);
            if (!_inShelter)
            {
                lines.Add(icon, "Comfort", "Not sheltered here", "comfort pieces only count under a roof", Tone.Warn);
                return;
            }

            if (_comfortAfter > _comfortNow)
                lines.Add(icon, "Comfort",
                    $"{_comfortNow} » <b>{_comfortAfter}</b>", null, Tone.Good);
            else
                lines.Add(icon, "Comfort", $"{_comfortNow}, no gain", _noGainReason);
        }
    }

    /// <summary>
    /// Prefix saves the vanilla step counter before UpdatePlacement. If the method changed it while
    /// the fine modifier is held, Postfix restores the counter and converts the change into fine
    /// degrees. Example: counter 3 → 4 with FineRotationStep 1 adds 1° to FineOffset, wrapped into
    /// 0–360.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    internal static class FineRotationInputPatch
    {
        private static void Prefix(Player __instance, out int __state) =>
            __state = BuildHelpers.PlaceRotation(__instance);

        private static void Postfix(Player __instance, int __state)
        {
            // FineOffset is one static value, so only the local player's placement is adjusted.
            if (__instance != Player.m_localPlayer)
                return;

            int afterUpdate = BuildHelpers.PlaceRotation(__instance);
            if (afterUpdate == __state || !BuildHelpers.FineModifierHeld())
                return;

            // Take it back from the vanilla counter, the ghost follows the angle instead
            BuildHelpers.PlaceRotation(__instance) = __state;
            BuildHelpers.RotationShownUntil = Time.time + BuildHelpers.RotationShowTime;
            BuildHelpers.FineOffset = Mathf.Repeat(
                BuildHelpers.FineOffset + (afterUpdate - __state) * Plugin.FineRotationStep.Value, 360f);
        }
    }

    /// <summary>
    /// Around UpdatePlacementGhost the step size is set to step × index + FineOffset and the index
    /// to 1, so their product equals the full yaw before the wrap. Example: step 22.5, index 4,
    /// offset 10 gives 100 and 1. Finalizer puts both fields back, and as a Harmony finalizer it
    /// runs even if the method throws.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class FineRotationGhostPatch
    {
        /// <summary>
        /// One saved pair suffices because only the local player's fields are changed.
        /// </summary>
        private static float _savedDegrees;
        private static int _savedRotation;

        private static void Prefix(Player __instance, out bool __state)
        {
            // __state tells Finalizer whether anything was swapped; with an offset near zero the
            // vanilla path runs untouched.
            __state = __instance == Player.m_localPlayer &&
                      !Mathf.Approximately(BuildHelpers.FineOffset, 0f);
            if (!__state)
                return;

            _savedDegrees = BuildHelpers.PlaceRotationDegrees(__instance);
            _savedRotation = BuildHelpers.PlaceRotation(__instance);
            BuildHelpers.PlaceRotationDegrees(__instance) =
                _savedDegrees * _savedRotation + BuildHelpers.FineOffset;
            BuildHelpers.PlaceRotation(__instance) = 1;
        }

        private static void Finalizer(Player __instance, bool __state)
        {
            if (!__state)
                return;
            BuildHelpers.PlaceRotationDegrees(__instance) = _savedDegrees;
            BuildHelpers.PlaceRotation(__instance) = _savedRotation;
        }
    }

    /// <summary>
    /// After a successful CopyPiece, clears the fine offset so no leftover angle is added to the
    /// copied rotation.
    /// </summary>
    [HarmonyPatch(typeof(Player), "CopyPiece")]
    internal static class CopyPiecePatch
    {
        private static void Postfix(bool __result)
        {
            if (__result)
                BuildHelpers.FineOffset = 0f;
        }
    }

    /// <summary>
    /// Filters and refreshes markers in cartography table data before AddSharedMapData consumes it,
    /// and counts what was skipped for a summary message.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "AddSharedMapData")]
    internal static class TableImportPatch
    {
        /// <summary>
        /// Bypass is set by TableWritePatch during a table write; Silent suppresses the summary
        /// while the own map is re-imported.
        /// </summary>
        internal static bool Bypass;
        internal static bool Silent;
        /// <summary>
        /// Per-call counters: reset by Prefix and read by Postfix.
        /// </summary>
        private static int _skippedChecked;
        private static int _skippedDuplicate;
        private static int _skippedType;
        private static int _skippedAll;
        private static int _updated;

        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        private static void Prefix(Minimap __instance, ref byte[] dataArray)
        {
            // Reset before any early return so Postfix never reports counts from an earlier
            // import.
            _updated = _skippedAll = _skippedType = _skippedDuplicate = _skippedChecked = 0;
            if (Player.m_localPlayer == null || dataArray == null)
                return;

            // Filtering runs unless bypassed or the mode is All; refreshing needs its setting on
            // and CartographyManager compat not disabled.
            bool filter = !Bypass && Plugin.MarkerImportMode.Value != MarkerImport.All;
            bool refresh = Plugin.UpdateSharedMarkers.Value && !Compat.CartographyManagerDisabled;
            if (!filter && !refresh)
                return;

            try
            {
                TableData table = TableData.Parse(dataArray, __instance);
                if (table == null)
                    return;
                // dataArray is a ref parameter and is only rewritten when Filter dropped a marker,
                // so unchanged data passes on as the original bytes.
                if (filter && Filter(__instance, table))
                    dataArray = table.Write();
                if (refresh)
                    RefreshChanged(__instance, table);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Norse Sense] Couldn't process cartography table markers, importing as vanilla: {e.Message}");
            }
        }

        // Silent while re-importing our own map
        private static void Postfix()
        {
            // Example: 2 crossed out, 3 duplicates and 1 updated give "skipped 5 markers (2
            // crossed out, 3 duplicates), updated 1".
            if (Silent || Player.m_localPlayer == null || !Plugin.ShowImportSummary.Value)
                return;

            var parts = new List<string>();
            if (_skippedAll > 0)
                parts.Add($"{_skippedAll} (markers off)");
            if (_skippedChecked > 0)
                parts.Add($"{_skippedChecked} crossed out");
            if (_skippedDuplicate > 0)
                parts.Add($"{_skippedDuplicate} duplicates");
            if (_skippedType > 0)
                parts.Add($"{_skippedType} filtered types");

            int skipped = _skippedChecked + _skippedDuplicate + _skippedType + _skippedAll;
            string message = skipped > 0 ? $"skipped {skipped} markers ({string.Join(", ", parts)})" : null;
            if (_updated > 0)
                message = (message == null ? "" : message + ", ") + $"updated {_updated}";
            if (message != null)
                Plugin.Tell("Map table", message, Tone.None);
        }

        /// <summary>
        /// The player's own markers are always kept. Every other marker goes through the checks in
        /// order: import none, skipped type, crossed out, duplicate. The first match decides which
        /// counter rises. Returns false when nothing was dropped, so the data need not be
        /// rewritten.
        /// </summary>
        private static bool Filter(Minimap map, TableData table)
        {
            long self = Player.m_localPlayer.GetPlayerID();
            bool importNone = Plugin.MarkerImportMode.Value == MarkerImport.None;
            HashSet<Minimap.PinType> skip = ParseTypes(Plugin.SkipMarkerTypes.Value);

            // A radius of zero or less turns the duplicate check off.
            float radius = Plugin.DuplicateMergeDistance.Value;
            List<Minimap.PinData> existing = Pins(map);
            var kept = new List<TableMarker>(table.Markers.Count);
            foreach (TableMarker marker in table.Markers)
            {
                if (marker.Owner == self)
                    kept.Add(marker);
                else if (importNone)
                    _skippedAll++;
                else if (skip.Contains(marker.Type))
                    _skippedType++;
                else if (marker.Checked && Plugin.SkipCrossedOutMarkers.Value)
                    _skippedChecked++;
                else if (radius > 0f && IsDuplicate(marker, existing, kept, radius))
                    _skippedDuplicate++;
                else
                    kept.Add(marker);
            }

            if (kept.Count == table.Markers.Count)
                return false;
            table.Markers = kept;
            return true;
        }

        /// <summary>
        /// For each marker owned by someone else, scans pins from the end for one with a non-zero
        /// owner within 1 unit. An identical pin ends the search. A differing one is removed and
        /// counted as updated, at most one per marker.
        /// </summary>
        private static void RefreshChanged(Minimap map, TableData table)
        {
            long self = Player.m_localPlayer.GetPlayerID();
            List<Minimap.PinData> pins = Pins(map);
            foreach (TableMarker marker in table.Markers)
            {
                if (marker.Owner == self)
                    continue;

                for (int i = pins.Count - 1; i >= 0; i--)
                {
                    Minimap.PinData pin = pins[i];
                    if (pin.m_ownerID == 0L)
                        continue;
                    if ((pin.m_pos - marker.Pos).sqrMagnitude > 1f)
                        continue;
                    if (pin.m_name == marker.Name && pin.m_type == marker.Type && pin.m_checked == marker.Checked)
                        break;
                    map.RemovePin(pin);
                    _updated++;
                    break;
                }
            }
        }

        /// <summary>
        /// A marker is a duplicate when a saved pin with owner id 0 of the same type, or an already
        /// kept marker of the same type, lies within radius. Squared distances avoid square roots:
        /// radius 5 gives 25, so a pin 4 units away (16) matches.
        /// </summary>
        private static bool IsDuplicate(TableMarker marker, List<Minimap.PinData> existing,
            List<TableMarker> kept, float radius)
        {
            float radiusSq = radius * radius;
            foreach (Minimap.PinData pin in existing)
            {
                if (pin.m_ownerID != 0L || !pin.m_save || pin.m_type != marker.Type)
                    continue;
                if ((pin.m_pos - marker.Pos).sqrMagnitude <= radiusSq)
                    return true;
            }
            foreach (TableMarker other in kept)
            {
                if (other.Type != marker.Type)
                    continue;
                if ((other.Pos - marker.Pos).sqrMagnitude <= radiusSq)
                    return true;
            }
            return false;
        }

        // Enum names and the short forms people actually type
        internal static HashSet<Minimap.PinType> ParseTypes(string list)
        {
            var result = new HashSet<Minimap.PinType>();
            // Splits on comma, semicolon or space. Short forms map to Icon0–Icon4, and the
            // continue inside the switch moves to the next word. Other words are tried as
            // case-insensitive enum names, and unknown words are dropped. Example: "fire;Icon3"
            // gives Icon0 and Icon3.
            foreach (string raw in list.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                switch (raw.Trim().ToLowerInvariant())
                {
                    case "fire": result.Add(Minimap.PinType.Icon0); continue;
                    case "home": case "house": result.Add(Minimap.PinType.Icon1); continue;
                    case "hammer": result.Add(Minimap.PinType.Icon2); continue;
                    case "circle": case "dot": result.Add(Minimap.PinType.Icon3); continue;
                    case "rune": case "portal": result.Add(Minimap.PinType.Icon4); continue;
                }
                if (Enum.TryParse(raw.Trim(), true, out Minimap.PinType type))
                    result.Add(type);
            }
            return result;
        }
    }

    [HarmonyPatch(typeof(MapTable), "OnWrite")]
    internal static class TableWritePatch
    {
        /// <summary>
        /// With Bypass set, markers imported during the write go through unfiltered.
        /// </summary>
        private static void Prefix() => TableImportPatch.Bypass = true;

        // The filter is switched off during the write; import our own map
        // again with it back on
        private static void Finalizer()
        {
            TableImportPatch.Bypass = false;
            // Nothing to re-filter when the mode is All, and no re-import without a map and a
            // local player.
            if (Plugin.MarkerImportMode.Value == MarkerImport.All || Minimap.instance == null || Player.m_localPlayer == null)
                return;
            ReimportOwnMap();
        }

        /// <summary>
        /// Feeds the local map's own shared data back through AddSharedMapData so the filtering
        /// Prefix runs on it; Silent hides the summary, and finally clears it even if the import
        /// throws.
        /// </summary>
        internal static void ReimportOwnMap()
        {
            TableImportPatch.Silent = true;
            try
            {
                Minimap.instance.AddSharedMapData(Minimap.instance.GetSharedMapData(null));
            }
            finally
            {
                TableImportPatch.Silent = false;
            }
        }
    }
}
