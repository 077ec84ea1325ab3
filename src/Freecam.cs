using HarmonyLib;
using UnityEngine;

namespace NorseSense
{
    // Build camera: lifts the camera off the player and flies it while a hammer, hoe or cultivator
    // is equipped. The camera is kept within range of the player and flying ends when it gets too
    // far away.

    internal class Freecam : MonoBehaviour
    {
        /// <summary>
        /// The game's own removal-ray mask, read so removal in reach uses the same layers.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, int> RemoveRayMask =
            AccessTools.FieldRefAccess<Player, int>("m_removeRayMask");

        private const float RunMultiplier = 3f;
        private const float GroundClearance = 0.4f;      // keeps the lens out of the terrain
        private const float CameraRadius = 0.3f;         // sphere sweep against world geometry
        private static int _solidMask;

        internal static bool Active;
        internal static Vector3 Position;

        private static Player _player;
        /// <summary>
        /// The player's placement distance from before flying, restored on exit.
        /// </summary>
        private static float _savedPlaceDistance;

        // Re-entering near where the player stood when flying ended restores the camera where it
        // was left.
        private const float ResumeDistance = 2f;
        private static bool _hasLast;
        private static Vector3 _lastCamera;
        private static Vector3 _lastBody;

        private Vector3 _velocity;
        private float _lastHealth;

        private void Update()
        {
            var player = Player.m_localPlayer;
            // Stop conditions are checked before input, so a death or mode change ends flying even
            // while typing.
            if (Active)
            {
                string why = WhyStop(player);
                if (why != null) { Exit(why); return; }
            }

            // The toggle key is ignored while typing.
            if (player == null || Plugin.IsTyping()) return;

            if (Plugin.FreecamKey.Value.IsDown())
            {
                if (Active) Exit(null);
                else Enter(player);
            }
            if (!Active) return;

            // Taking damage ends flying; dips under 0.01 are ignored.
            float health = player.GetHealth();
            // Both tests are needed: healing resets the baseline, and a change while at full
            // health is not counted as damage.
            if (health < _lastHealth - 0.01f && health < player.GetMaxHealth() - 0.01f)
            { Exit("you took damage"); return; }
            _lastHealth = health;

            // Placement distance covers the camera's range plus its reach, re-applied each frame.
            float maxPlace = ServerLimits.Max(Plugin.FreecamRange) + ServerLimits.Max(Plugin.FreecamReach) + 2f;
            // The value is written only when it differs, so other code setting it each frame gets
            // corrected.
            if (!Mathf.Approximately(player.m_maxPlaceDistance, maxPlace))
                player.m_maxPlaceDistance = maxPlace;

            // Unscaled time keeps the camera moving while game time is slowed or paused.
            Move(player, Time.unscaledDeltaTime);

            // A 2 m allowance over the range, which Move already enforces, so only an outside push
            // such as teleporting away ends flying.
            if (DistanceFromPlayer(player) > ServerLimits.Max(Plugin.FreecamRange) + 2f)
                Exit("too far from you");
        }

        private void Enter(Player player)
        {
            if (!ServerLimits.Allowed(Plugin.FreecamAllowed))
            { Plugin.Tell("Freecam", ServerLimits.Active && Plugin.FreecamAllowed.Value
                ? "off on this server" : "turned off in the settings", Tone.Warn, false); return; }
            if (Compat.FreecamDisabled)
            { Plugin.Tell("Freecam", "off, " + Compat.FreecamDisabledBy + " provides one", Tone.Warn, false); return; }
            if (!player.InPlaceMode() || GameCamera.instance == null)
            { Plugin.Tell("Freecam", "works in build mode: equip a hammer, hoe or cultivator", Tone.Warn, false); return; }
            // Fails quietly here, since WhyStop's reasons explain themselves.
            if (WhyStop(player) != null) return;

            Active = true;
            _player = player;
            _savedPlaceDistance = player.m_maxPlaceDistance;
            _lastHealth = player.GetHealth();
            _velocity = Vector3.zero;
            Position = GameCamera.instance.transform.position;

            // Coming straight back restores the view where it was left; unless through-walls is
            // allowed, the camera sweeps there from the current view.
            if (_hasLast && Vector3.Distance(player.transform.position, _lastBody) < ResumeDistance)
                Position = ThroughWalls() ? _lastCamera : Sweep(Position, _lastCamera);
        }

        internal static void Exit(string why)
        {
            if (!Active) return;
            Active = false;
            // Remembered only when the player is known, since _lastBody needs the player's
            // position.
            _hasLast = _player != null;
            if (_hasLast) { _lastCamera = Position; _lastBody = _player.transform.position; }
            // Restored before PlayerTweaks.Apply so its settings end up on top.
            if (_player != null) _player.m_maxPlaceDistance = _savedPlaceDistance;
            _player = null;
            // PlayerTweaks applies its own distance settings again.
            PlayerTweaks.Apply();
            if (Player.m_localPlayer != null && why != null) Plugin.Tell("Freecam", "off, " + why, Tone.Warn, false);
        }

        private static string WhyStop(Player player)
        {
            // A different local player than the one that started flying ends it.
            if (player == null || (Active && player != _player)) return "player changed";
            if (player.IsDead()) return "you died";
            if (!player.InPlaceMode()) return "left build mode";
            if (player.IsAttached() || player.IsTeleporting() || player.InCutscene()) return "busy";
            return null;
        }

        private void Move(Player player, float dt)
        {
            Vector3 input = Vector3.zero;
            bool run = false;
            // Keys are ignored while a menu or panel is open, so the camera eases to a stop.
            if (!InventoryGui.IsVisible() && !Minimap.IsOpen() && !Hud.IsPieceSelectionVisible() && !Menu.IsVisible())
            {
                if (ZInput.GetButton("Forward")) input.z += 1f;
                if (ZInput.GetButton("Backward")) input.z -= 1f;
                if (ZInput.GetButton("Left")) input.x -= 1f;
                if (ZInput.GetButton("Right")) input.x += 1f;
                if (ZInput.GetButton("Jump")) input.y += 1f;
                if (ZInput.GetButton("Crouch")) input.y -= 1f;
                run = ZInput.GetButton("Run");
            }

            // Move with the eye: forward/right follow the camera, flattened so looking up does not
            // tilt the movement, and up/down stay vertical (your jump and crouch keys).
            var gameCamera = GameCamera.instance.transform;
            Vector3 forward = Vector3.ProjectOnPlane(gameCamera.forward, Vector3.up).normalized;
            Vector3 right = Vector3.ProjectOnPlane(gameCamera.right, Vector3.up).normalized;
            Vector3 wishDir = forward * input.z + right * input.x + Vector3.up * input.y;
            // Only sums longer than 1 are normalised, so diagonals are not faster; partial input
            // keeps its size.
            if (wishDir.sqrMagnitude > 1f) wishDir.Normalize();
            Vector3 wish = wishDir * Plugin.FreecamSpeed.Value * (run ? RunMultiplier : 1f);

            // Eased so stops and turns are not instant.
            _velocity = Vector3.Lerp(_velocity, wish, 1f - Mathf.Exp(-12f * dt));

            Vector3 target = Position + _velocity * dt;

            // Kept within range of the player and above the ground.
            Vector3 body = player.GetCenterPoint();
            Vector3 offset = target - body;
            // Clamped around the player's centre point, the same point DistanceFromPlayer measures
            // from.
            if (offset.magnitude > ServerLimits.Max(Plugin.FreecamRange))
                target = body + offset.normalized * ServerLimits.Max(Plugin.FreecamRange);
            if (ZoneSystem.instance != null)
                target.y = Mathf.Max(target.y, ZoneSystem.instance.GetGroundHeight(target) + GroundClearance);

            // Sweeping keeps the lens out of walls unless through-walls is allowed.
            Position = ThroughWalls() ? target : Sweep(Position, target);
        }

        private static bool ThroughWalls() => ServerLimits.Allowed(Plugin.FreecamThroughWalls);

        // From where the lens is to where it was asked to go: moving along with the first thing
        // hit, pushed off the surface to keep the lens clear of it. Three rounds cover a corner;
        // when none fit, the camera stays where it was.
        private static Vector3 Sweep(Vector3 from, Vector3 to)
        {
            if (GameCamera.instance == null) return to;
            if (_solidMask == 0)
                _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            int mask = GameCamera.instance.m_blockCameraMask | _solidMask;

            for (int i = 0; i < 3; i++)
            {
                Vector3 step = to - from;
                float dist = step.magnitude;
                if (dist < 0.0001f) return from;
                Vector3 dir = step / dist;
                RaycastHit hit;
                // Triggers are ignored, so areas such as effect zones do not block the lens.
                if (!Physics.SphereCast(from, CameraRadius, dir, out hit, dist, mask, QueryTriggerInteraction.Ignore))
                    return to;
                // Stops 2 cm short of the hit so the next cast does not start inside the surface.
                Vector3 at = from + dir * Mathf.Max(0f, hit.distance - 0.02f);
                // The rest of the move is projected onto the hit surface, so the camera slides
                // along walls.
                to = at + Vector3.ProjectOnPlane(to - at, hit.normal);
                from = at;
            }
            return from;
        }

        internal static float DistanceFromPlayer(Player player)
            => Vector3.Distance(Position, player.GetCenterPoint());

        internal static void AddRows(InfoLines lines, Player player)
        {
            float distance = DistanceFromPlayer(player);
            // Flagged 0.5 m before the limit, since Move clamps the camera to the range exactly.
            bool far = distance > ServerLimits.Max(Plugin.FreecamRange) - 0.5f;
            lines.Add(null, "Freecam", distance.ToString("0") + " m from you",
                "max " + ServerLimits.Max(Plugin.FreecamRange).ToString("0") + " m, place within "
                + ServerLimits.Max(Plugin.FreecamReach).ToString("0") + " m",
                far ? Tone.Warn : Tone.Normal);
        }

        // Bound keys, not a fixed list, so rebinding shows here.
        internal static void AddHints(InfoLines lines)
        {
            lines.Hint(Key("Forward") + " " + Key("Left") + " " + Key("Backward") + " " + Key("Right"), "Move");
            lines.Hint(Key("Jump"), "Up");
            lines.Hint(Key("Crouch"), "Down");
            lines.Hint(Key("Run"), "Faster");
            lines.Hint(Ui.KeyName(Plugin.FreecamKey.Value), "Exit");
        }

        private static string Key(string button)
        {
            string key = Localization.instance.GetBoundKeyString(button, true);
            // Falls back to the button name when no key is bound.
            return string.IsNullOrEmpty(key) ? button : key;
        }

        private void OnDisable() => Exit(null);

        internal static bool InReach(Vector3 point)
            => GameCamera.instance != null
                && Vector3.Distance(point, GameCamera.instance.transform.position) <= ServerLimits.Max(Plugin.FreecamReach);

        // The station-range check, judged at the given position instead of at the player.
        internal static bool OutsideStationRange(Player player, Piece piece, Vector3 pos)
        {
            if (piece == null || piece.m_craftingStation == null || player.PlacementCostDisabled) return false;
            // With the no-workbench world key set, building needs no station, matching the game's
            // rule.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return false;
            return CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, pos) == null;
        }

        // Whether the removal ray from the camera hits something within reach.
        internal static bool RemoveInReach(Player player)
        {
            Transform cam = GameCamera.instance.transform;
            // A 50 m ray from the camera, then limited to the reach, so distant hits beyond the
            // reach are refused.
            return Physics.Raycast(cam.position, cam.forward, out var hit, 50f, RemoveRayMask.Invoke(player))
                && InReach(hit.point);
        }
    }

    // The camera: replaces what the game wrote this frame with the flown point.
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class FreecamCameraPatch
    {
        /// <summary>
        /// Runs last so that other camera postfixes cannot move the camera after this one.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(GameCamera __instance)
        {
            if (Freecam.Active) __instance.transform.position = Freecam.Position;
        }
    }

    // Movement: the player's own input is zeroed while flying.
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class FreecamControlsPatch
    {
        private static void Prefix(Player __instance, ref Vector3 movedir,
            ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Only the local player is changed; other players' controls pass through.
            if (!Freecam.Active || __instance != Player.m_localPlayer) return;
            movedir = Vector3.zero;
            jump = crouch = run = autoRun = dodge = false;
        }
    }

    // Placement is refused beyond the flown camera's reach.
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    internal static class FreecamPlaceReachPatch
    {
        private static void Postfix(Player __instance, ref bool __result, ref Vector3 point)
        {
            if (__result && Freecam.Active && __instance == Player.m_localPlayer && !Freecam.InReach(point))
                __result = false;
        }
    }

    // A placement the game judged valid is refused when the ghost itself is out of station range.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class FreecamStationRangePatch
    {
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
            AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        private static void Postfix(Player __instance)
        {
            // Only placements the game already judged valid are checked again, so the game's own
            // reasons for refusing stay as they are.
            if (!Freecam.Active || __instance != Player.m_localPlayer
                || Status.Invoke(__instance) != Player.PlacementStatus.Valid) return;

            GameObject ghost = Ghost.Invoke(__instance);
            var piece = ghost != null ? ghost.GetComponent<Piece>() : null;
            if (ghost == null || !Freecam.OutsideStationRange(__instance, piece, ghost.transform.position)) return;

            Status.Invoke(__instance) = Player.PlacementStatus.Invalid;
            // piece cannot be null here: OutsideStationRange returns false for a null piece.
            piece.SetInvalidPlacementHeightlight(true);
        }
    }
}
