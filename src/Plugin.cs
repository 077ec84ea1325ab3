/*
 * Sets up the Norse Sense BepInEx plugin for Valheim. On Awake it copies settings from an earlier
 * config file if needed, binds every setting into numbered sections, and carries over values left
 * under sections no setting claims any more. It then creates one persistent GameObject that holds
 * all the feature components and applies the Harmony patches. The static ConfigEntry fields are
 * the shared state that those components and patches read. ModEnabled drives ApplyEnabled, which
 * patches or unpatches the assembly and switches the feature object on or off at the same time.
 * Each frame, Update runs the compatibility check and player tweaks, shows a one-time welcome, and
 * handles the global hotkeys unless a text field or menu has focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NorseSense
{
    /// <summary>
    /// The Guid constant is used three ways: as the plugin id, as the Harmony instance id and as
    /// the id passed to Compat.Run, so all three change together. BepInProcess makes BepInEx load
    /// the plugin only into valheim.exe.
    /// </summary>
    [BepInPlugin(Guid, "Norse Sense", "0.13.0")]
    [BepInProcess("valheim.exe")]
    public class Plugin : BaseUnityPlugin
    {
        private const string Guid = "NorseSense";
        /// <summary>
        /// Used only to build the name of the config file that MigrateOldConfig copies from.
        /// </summary>
        private const string OldGuid = "ralteza.norsesense";

        /// <summary>
        /// Every setting field is static and assigned once in Awake, so feature components and
        /// Harmony patches read them directly. They are null until Awake has run.
        /// </summary>
        internal static ConfigEntry<bool> ModEnabled;
        // Base view overlay
        internal static ConfigEntry<ViewMode> BaseViewMode;
        internal static ConfigEntry<ViewModes> BaseViewModes;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<float> MaxDisplayDistance;
        internal static ConfigEntry<float> OverlayRadius;
        internal static ConfigEntry<float> OverlayCellSize;
        internal static ConfigEntry<bool> ShowBaseRings;
        internal static ConfigEntry<bool> ShowSpawners;
        internal static ConfigEntry<bool> PreviewWhileBuilding;
        internal static ConfigEntry<bool> ShowLegend, ShowOnMap;
        internal static ConfigEntry<float> LegendX, LegendY, LegendScale;
        internal static ConfigEntry<float> MapOverlayRadius;
        internal static ConfigEntry<bool> MapWards, MapPortals;
        // Build helpers
        internal static ConfigEntry<KeyCode> FineRotationModifier;
        internal static ConfigEntry<float> FineRotationStep;
        internal static ConfigEntry<KeyboardShortcut> MatchRotationKey;
        // Building and comfort info
        internal static ConfigEntry<bool> ShowComfortPreview;
        internal static ConfigEntry<bool> ShowBuildInfo;
        internal static ConfigEntry<KeyboardShortcut> BuildInfoToggleKey;
        internal static ConfigEntry<float> BuildInfoY, BuildInfoX, ComfortX, ComfortY;
        internal static ConfigEntry<KeyboardShortcut> LayoutKey;
        internal static ConfigEntry<bool> WelcomeShown;
        internal static ConfigEntry<KeyboardShortcut> RemovalLockKey;
        internal static ConfigEntry<bool> ShowShelterInfo, ShowTerrainLimits, ShowSupportInfo, ShowRemovalPreview, ShowStationInfo, ShowPlacementReasons, ShowKeyTips, ShowComfortBreakdown;
        // Freecam
        internal static ConfigEntry<KeyboardShortcut> FreecamKey;
        internal static ConfigEntry<float> FreecamSpeed, FreecamRange, FreecamReach;
        // Area tools
        internal static ConfigEntry<bool> AreaToolsEnabled;
        internal static ConfigEntry<KeyCode> AreaModifier;
        internal static ConfigEntry<int> MaxPlantGrid;
        internal static ConfigEntry<bool> AreaTerrain;
        internal static ConfigEntry<int> MaxHoeSize;
        internal static ConfigEntry<bool> ShowPlantingPreview, ShowPlantSpacing, ShowFarmCheck, HarvestArea, Replant;
        internal static ConfigEntry<KeyCode> HarvestKey;
        internal static ConfigEntry<float> HarvestRadius;
        // Cartography table marker manager
        internal static ConfigEntry<bool> EnableMarkerManager;
        internal static ConfigEntry<KeyCode> ManagerModifier;
        internal static ConfigEntry<EditPermission> ManagerPermission;
        internal static ConfigEntry<MarkerImport> MarkerImportMode;
        internal static ConfigEntry<bool> SkipCrossedOutMarkers;
        internal static ConfigEntry<float> DuplicateMergeDistance;
        internal static ConfigEntry<string> SkipMarkerTypes;
        internal static ConfigEntry<bool> ShowImportSummary;
        internal static ConfigEntry<bool> UpdateSharedMarkers;
        // Stamina and player tweaks
        internal static ConfigEntry<float> BuildStaminaMultiplier;
        internal static ConfigEntry<float> SowStaminaMultiplier;
        internal static ConfigEntry<float> BuildDistance;
        internal static ConfigEntry<float> PickupRange;
        // Adjusting for other mods
        internal static ConfigEntry<bool> AutoCompat, ShowCompatWarnings;
        // When you host or run a server: how far players can go past your own settings.
        internal static ConfigEntry<bool> LimitPlayers;
        /// <summary>
        /// This class only binds these switches. Their descriptions present them both as the
        /// player's own choice and, with LimitPlayers, as a cap set by the host.
        /// </summary>
        internal static ConfigEntry<bool> FreecamAllowed;
        internal static ConfigEntry<bool> FreecamThroughWalls;
        internal static ConfigEntry<bool> ShowPortalPairing, ShowTeleportBlockers, ShowFireStatus;

        /// <summary>
        /// Created in Awake only after all settings are bound. OnDestroy uses a null-conditional
        /// call because the field stays null if Awake stops before reaching that point.
        /// </summary>
        private Harmony _harmony;
        private GameObject _featureObject;
        /// <summary>
        /// Records whether PatchAll has been applied. ApplyEnabled uses it so that it never patches
        /// twice and never unpatches when nothing was patched.
        /// </summary>
        private bool _patched;
        /// <summary>
        /// Pairs each bound entry with the definition (section plus key) its value may still sit
        /// under in an existing .cfg. Bind fills this list, and CarryOverMovedSettings reads it
        /// once.
        /// </summary>
        private readonly List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> _moved = new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>();
        /// <summary>
        /// The starting sort order for the settings manager. Bind takes the current value and then
        /// lowers it, so the first setting gets 1000, the next 999, and so on. Higher values are
        /// listed first, so the manager shows settings in the order they are bound here.
        /// </summary>
        private int _order = 1000;
        void Awake()
        {
            // Must run before any Bind. It copies the earlier file into place and reloads, so the
            // binds below read those values instead of their defaults.
            MigrateOldConfig();
            var general = "1. General";
            // This is the Bind helper below, not Config.Bind. The fifth argument is the section
            // where the setting's value may still be found in an existing file.
            ModEnabled = Bind(general, "Enabled", true, "Turns the whole mod on or off, no restart needed.", "General");
            LegendScale = Bind(general, "UI scale", 1f, "Size of the legend, info box and other panels.", "General", new AcceptableValueRange<float>(0.5f, 2.0f));
            LayoutKey = Bind(general, "Layout key", new KeyboardShortcut(KeyCode.L, KeyCode.LeftControl),
                "Move the panels: drag the legend, build info and comfort card where you want them. The key again or Esc when done.", "General");
            // The trailing true marks the setting as advanced for the settings manager; the null
            // means it has no value range.
            ShowKeyTips = Bind(general, "Key tips", true, "Lists the mod's keys for a few seconds the first time you build each session.", "Building", null, true);
            ShowComfortBreakdown = Bind(general, "Comfort breakdown", true, "While sitting, a small card shows what adds to your comfort and how long Rested lasts.", "Resting");
            PickupRange = Bind(general, "Auto pickup range", 0f, "Item pickup radius (m). 0 = vanilla.", "Player", new AcceptableValueRange<float>(0f, 10f), true);
            ComfortX = Bind(general, "Comfort card position X", -1f,
                "Set by layout mode. -1 = automatic, under the status effects.", "General", new AcceptableValueRange<float>(-1f, 1f), true);
            ComfortY = Bind(general, "Comfort card position Y", -1f,
                "Set by layout mode. -1 = automatic, under the status effects.", "General", new AcceptableValueRange<float>(-1f, 1f), true);
            AutoCompat = Bind(general, "Auto-adjust for other mods", true, "Turns off features another mod already does (like fine rotation with Gizmo).", "Compatibility");
            ShowCompatWarnings = Bind(general, "Show warnings in game", true, "Message in game when another mod overlaps. Always written to the log.", "Compatibility", null, true);
            // Here the old section is the same as the new one, so the recorded pair points at the
            // setting's own definition. Carry only acts when the orphan dictionary holds that
            // exact definition.
            LimitPlayers = Bind(general, "Server limits", false, "When you host or run a server: players with Norse Sense can't go past your freecam, area tool, stamina, build distance and pickup settings. They can still pick less. No effect on players without the mod.", "1. General");

            var baseView = "2. Base View";
            ToggleKey = Bind(baseView, "Toggle key", new KeyboardShortcut(KeyCode.F7),
                "Steps through the base view modes, then off.", "Base View");
            BaseViewModes = Bind(baseView, "Modes in cycle", ViewModes.All,
                "Which modes the toggle key steps through before switching off.", "Base View", null, true);
            BaseViewMode = Bind(baseView, "Mode", ViewMode.Off,
                "What the base view shows. Spawns = where monsters can spawn, Repairs = damaged and weathering pieces, Comfort = comfort on the floor around you.", "Base View", null, true);
            ShowLegend = Bind(baseView, "Show legend", true, "Colour key and stats while the base view is on.", "Base View", null, false);
            MaxDisplayDistance = Bind(baseView, "Max display distance", 100f, "How far away rings, nests and damaged pieces show up (m).", "Base View", new AcceptableValueRange<float>(20f, 500f), true);
            ShowBaseRings = Bind(baseView, "Show base coverage rings", true, "Spawns: rings around workbenches, fires and other pieces that stop spawns.", "Spawn Display", null, true);
            ShowSpawners = Bind(baseView, "Show nests and spawners", true, "Spawns: marks greydwarf nests, bone piles and other spawners.", "Spawn Display", null, true);
            PreviewWhileBuilding = Bind(baseView, "Preview while building", true, "Spawns: the area a workbench or fire will protect, while you place it.", "Spawn Display", null, true);
            ShowOnMap = Bind(baseView, "Show on map", true, "Spawns: safe and unsafe ground on the minimap and map too.", "Spawn Display", null, true);
            OverlayRadius = Bind(baseView, "Overlay radius", 32f, "Size of the ground overlay around you (m). Bigger costs more FPS.", "Spawn Display", new AcceptableValueRange<float>(10f, 64f), true);
            OverlayCellSize = Bind(baseView, "Overlay cell size", 2f, "Size of each overlay square (m). Smaller is more precise but costs more FPS.", "Spawn Display", new AcceptableValueRange<float>(1f, 4f), true);
            MapOverlayRadius = Bind(baseView, "Map overlay radius", 96f, "How far around you the map overlay checks (m). Only loaded ground works, about 100 m.", "Spawn Display", new AcceptableValueRange<float>(32f, 160f), true);
            LegendX = Bind(baseView, "Legend position X", 1f, "0 = left, 1 = right. Easiest set with layout mode.", "Base View", new AcceptableValueRange<float>(0f, 1f), true);
            LegendY = Bind(baseView, "Legend position Y", 0.6f, "0 = top, 1 = bottom. Easiest set with layout mode.", "Base View", new AcceptableValueRange<float>(0f, 1f), true);

            var building = "3. Building";
            ShowBuildInfo = Bind(building, "Show build info", true,
                "The info box while building: rotation, comfort, shelter, support and more.", "Building");
            BuildInfoToggleKey = Bind(building, "Build info toggle key", new KeyboardShortcut(KeyCode.F8),
                "Shows or hides the build info.", "Building");
            FineRotationModifier = Bind(building, "Fine rotation modifier", KeyCode.LeftAlt,
                "Hold while scrolling to rotate in small steps. None = off.", "Building");
            FineRotationStep = Bind(building, "Fine rotation step", 5f,
                "Degrees per small step. Vanilla is 22.5.", "Building", new AcceptableValueRange<float>(0.5f, 22.5f), true);
            MatchRotationKey = Bind(building, "Match rotation key", new KeyboardShortcut(KeyCode.T, KeyCode.LeftAlt),
                "Copies the rotation of the piece you look at. Look at nothing to reset.", "Building");
            RemovalLockKey = Bind(building, "Removal lock toggle key", new KeyboardShortcut(KeyCode.F6),
                "Locks the hammer so it can't remove pieces. Starts unlocked.", "Building");
            ShowComfortPreview = Bind(building, "Comfort preview", true,
                "The comfort you'd get after placing a comfort piece.", "Building", null, true);
            ShowShelterInfo = Bind(building, "Shelter readout", true,
                "Whether your spot counts as shelter, and if not, which sides are open.", "Building", null, true);
            ShowSupportInfo = Bind(building, "Support readout", true,
                "The exact support of the piece you look at and when it breaks.", "Building", null, true);
            ShowRemovalPreview = Bind(building, "Removal preview", true,
                "Hold the fine-rotation key (or lock removal) and aim at a piece: the pieces that would fall if you removed it are tinted red.", "3. Building",null, true);
            ShowStationInfo = Bind(building, "Station readout", true,
                "A crafting station's level, which extensions count and why others don't.", "Building", null, true);
            ShowPlacementReasons = Bind(building, "Placement reasons", true,
                "Why a piece can't be placed, e.g. what it overlaps.", "Building", null, true);
            ShowTerrainLimits = Bind(building, "Terrain limits", true,
                "How much more you can dig or raise the ground (the limit is 8 m).", "Building", null, true);
            // The last argument is the key name used in the old section when it differs from the
            // new name. Here "Fire status" under "3. Building" is looked for as "Show fire status"
            // under "Fires".
            ShowFireStatus = Bind(building, "Fire status", true,
                "Why a fire won't burn or burns low.", "Fires", null, true, "Show fire status");

            // Building and Farming both have a setting named "Stamina multiplier". The separate
            // old keys "Building multiplier" and "Sowing multiplier" under "Stamina" keep the two
            // apart when values are carried over.
            BuildStaminaMultiplier = Bind(building, "Stamina multiplier", 1f,
                "Stamina cost of building, removing and repairing. 0 = free, 1 = vanilla.",
                "Stamina", new AcceptableValueRange<float>(0f, 1f), false, "Building multiplier");
            BuildDistance = Bind(building, "Build distance", 0f, "How far you can build (m). 0 = vanilla.", "Player", new AcceptableValueRange<float>(0f, 20f));
            BuildInfoX = Bind(building, "Build info position X", 0.5f, "0 = left, 1 = right. Easiest set with layout mode.", "Building", new AcceptableValueRange<float>(0f, 1f), true);
            BuildInfoY = Bind(building, "Build info position Y", 0.78f, "0 = top, 1 = bottom. Easiest set with layout mode.", "Building", new AcceptableValueRange<float>(0f, 1f), true);

            var freecam = "4. Freecam";
            FreecamKey = Bind(freecam, "Toggle key", new KeyboardShortcut(KeyCode.F10),
                "In build mode, detaches the camera so you can fly around your build and place from there.", "Freecam");
            FreecamAllowed = Bind(freecam, "Enabled", true, "Freecam on or off. With server limits, off here turns it off for everyone.", "4. Freecam");
            FreecamThroughWalls = Bind(freecam, "Fly through walls", false, "Lets the camera pass through walls, pieces and rocks. Off = it stops at them like the game's own camera. With server limits, off here keeps it off for everyone.", "4. Freecam");
            FreecamSpeed = Bind(freecam, "Speed", 8f, "Flying speed (m/s). Hold run for 3x.", "Freecam", new AcceptableValueRange<float>(2f, 30f), false);
            FreecamRange = Bind(freecam, "Max distance", 25f, "How far the camera can fly from you (m).", "Freecam", new AcceptableValueRange<float>(5f, 40f), false);
            FreecamReach = Bind(freecam, "Reach", 8f, "How far from the camera you can place and remove pieces (m).", "Freecam", new AcceptableValueRange<float>(3f, 15f), true);

            var farming = "5. Farming";
            ShowPlantingPreview = Bind(farming, "Planting preview", true, "Whether a seed will grow where you aim, and why not.", "Farming", null, true);
            ShowPlantSpacing = Bind(farming, "Show plant spacing", true, "The grow space of nearby plants. Red = not growing.", "Farming", null, true);
            HarvestArea = Bind(farming, "Harvest area", true, "Hold the harvest key while picking a crop and every ripe crop of the same kind around it is picked too.", "5. Farming", null);
            HarvestKey = Bind(farming, "Harvest key", KeyCode.LeftAlt, "Hold while picking to harvest an area. None = off.", "5. Farming");
            HarvestRadius = Bind(farming, "Harvest radius", 5f, "How far around the picked crop the area harvest reaches (m).", "5. Farming", new AcceptableValueRange<float>(1f, 10f), true);
            Replant = Bind(farming, "Replant", true, "After an area harvest, plant the same crop again where it was, if you carry a cultivator and seeds. Costs the same as planting.", "5. Farming");
            ShowFarmCheck = Bind(farming, "Farm check", true, "With the cultivator out, every crop around you gets its grow ring, and the ones that aren't growing say why.", "5. Farming", null, true);
            AreaToolsEnabled = Bind(farming, "Area tools", true, "Plant rows and grids of seeds, or hoe a bigger area, in one click. Each seed or tile costs the same as placing it yourself.", "Area Tools", null, false, "Enabled");
            AreaModifier = Bind(farming, "Area size modifier", KeyCode.LeftControl, "Hold while scrolling with the cultivator or hoe to change the area size. None = off.", "Area Tools", null, false, "Size modifier");
            AreaTerrain = Bind(farming, "Bigger hoe and cultivator", true, "Lets level, raise, path, paving and cultivate cover more tiles at once. A raised area is levelled flat afterwards.", "Area Tools");
            SowStaminaMultiplier = Bind(farming, "Stamina multiplier", 1f,
                "Stamina cost of planting. 0 = free, 1 = vanilla.",
                "Stamina", new AcceptableValueRange<float>(0f, 1f), false, "Sowing multiplier");
            MaxPlantGrid = Bind(farming, "Max planting size", 5, "Largest row or grid side for planting.", "Area Tools", new AcceptableValueRange<int>(1, 5), true);
            MaxHoeSize = Bind(farming, "Max hoe size", 4, "Largest hoe and cultivator area, in tiles per side (each tile adds about one hoe radius).", "Area Tools", new AcceptableValueRange<int>(1, 4), true);

            var mapAndPortals = "6. Map and Portals";
            MapWards = Bind(mapAndPortals, "Map: wards and stations", true,
                "On the large map: ward areas (green = you may build, red = you may not, grey = off) and crafting stations' build range. Also a toggle on the map.", "6. Map and Portals", null, true);
            MapPortals = Bind(mapAndPortals, "Map: portals", true,
                "On the large map: a line between each pair of portals, unpaired ones in orange, tags when zoomed in. Also a toggle on the map.", "6. Map and Portals", null, true);
            ShowPortalPairing = Bind(mapAndPortals, "Portal pairing", true, "Where a portal leads, or why it isn't connected.", "Portals", null, true, "Show pairing");
            ShowTeleportBlockers = Bind(mapAndPortals, "Teleport blockers", true, "The items that stop you from using a portal.", "Portals", null, true, "Show teleport blockers");
            EnableMarkerManager = Bind(mapAndPortals, "Marker manager", true,
                "Hold the modifier and use a cartography table to edit its markers.", "Cartography Table");
            ManagerModifier = Bind(mapAndPortals, "Marker manager modifier", KeyCode.LeftShift,
                "Hold this when using a table to open the marker manager.", "Cartography Table", null, true);
            MarkerImportMode = Bind(mapAndPortals, "Import markers", MarkerImport.Filtered,
                "Which shared markers you take from a table. All = vanilla, Filtered = use the filters below, None = map only.", "Cartography Table");
            SkipCrossedOutMarkers = Bind(mapAndPortals, "Skip crossed-out markers", true,
                "Filtered: skips crossed-out markers.", "Cartography Table", null, true);
            UpdateSharedMarkers = Bind(mapAndPortals, "Update existing markers", true,
                "Updates shared markers you already have when they change. Your own markers are never touched.", "Cartography Table", null, true);
            ShowImportSummary = Bind(mapAndPortals, "Show import summary", true, "How many markers were skipped or updated.", "Cartography Table", null, true);
            DuplicateMergeDistance = Bind(mapAndPortals, "Merge duplicates within", 20f,
                "Filtered: skips a marker if one with the same icon is this close (m). 0 = off.", "Cartography Table",
                new AcceptableValueRange<float>(0f, 200f), true);
            SkipMarkerTypes = Bind(mapAndPortals, "Skip marker types", "",
                "Filtered: icons to never take, comma-separated (fire, house, hammer, dot, rune, Boss...).", "Cartography Table", null, true);
            ManagerPermission = Bind(mapAndPortals, "Edit permission", EditPermission.BuilderOrWard,
                "Who can edit a table's markers. BuilderOrWard = the builder, ward members and admins. Others can still look.", "Cartography Table", null, true);

            // Bound with Config.Bind directly, so it gets no sort order and is not recorded for
            // carrying over. Browsable = false hides it from the settings manager.
            WelcomeShown = Config.Bind(general, "Welcome shown", false, new ConfigDescription(
                "The one-time welcome with the main keys has been shown.",
                null, new ConfigurationManagerAttributes { Browsable = false }));

            // Must come after every Bind, because it writes into the bound entries and needs the
            // _moved list complete.
            CarryOverMovedSettings();

            // Settings saved with the old F9 default move to F6: the game uses F9 to
            // switch its controller layout, which made the removal lock unusable.
            if (RemovalLockKey.Value.MainKey == KeyCode.F9 && !RemovalLockKey.Value.Modifiers.Any())
            {
                // Only a bare F9 is replaced. A shortcut with modifiers, such as Ctrl+F9, stays as
                // the player set it.
                RemovalLockKey.Value = new KeyboardShortcut(KeyCode.F6);
                Logger.LogInfo("Removal lock key moved from F9 to F6: the game uses F9 to switch controller layout.");
            }

            // Re-applies the player tweaks as soon as either value changes, with no restart.
            BuildDistance.SettingChanged += (s, e) => PlayerTweaks.Apply();
            PickupRange.SettingChanged += (s, e) => PlayerTweaks.Apply();

            // One object hosts every feature component. DontDestroyOnLoad keeps it across scene
            // loads, and ApplyEnabled turns all the components on or off at once through
            // SetActive.
            _featureObject = new GameObject("NorseSense_SpawnView");
            DontDestroyOnLoad(_featureObject);
            _featureObject.AddComponent<SpawnView>();
            _featureObject.AddComponent<MapOverlay>();
            _featureObject.AddComponent<MapLayers>();
            _featureObject.AddComponent<RepairView>();
            _featureObject.AddComponent<ComfortView>();
            _featureObject.AddComponent<BuildHelpers>();
            _featureObject.AddComponent<PrecisionInfo>();
            _featureObject.AddComponent<RemovalPreview>();
            _featureObject.AddComponent<PlantPreview>();
            _featureObject.AddComponent<TerrainInfo>();
            _featureObject.AddComponent<PlacementInfo>();
            _featureObject.AddComponent<ComfortInfo>();
            _featureObject.AddComponent<Freecam>();
            _featureObject.AddComponent<AreaTools>();
            _featureObject.AddComponent<MassFarming>();
            _featureObject.AddComponent<MarkerManager>();
            _featureObject.AddComponent<LayoutMode>();
            _featureObject.AddComponent<ServerLimits>();

            // Must exist before the first ApplyEnabled call, which patches through it. The event
            // handler makes later changes to Enabled take effect at once, and the direct call
            // applies the saved value at startup.
            _harmony = new Harmony(Guid);
            ModEnabled.SettingChanged += (s, e) => ApplyEnabled();
            ApplyEnabled();
            Logger.LogInfo($"Loaded. Building stamina x{BuildStaminaMultiplier.Value}, sowing stamina x{SowStaminaMultiplier.Value}, spawn view key: {ToggleKey.Value}");
        }

        /// <summary>
        /// Binds a setting and remembers where it lived before the sections were
        /// tidied up, so CarryOverMovedSettings can move values set there.
        /// </summary>
        ConfigEntry<T> Bind<T>(string section, string name, T value, string description,
            string oldSection, AcceptableValueBase range = null, bool advanced = false, string key = null)
        {
            // The setting takes the current order and the next setting gets one less.
            var attributes = new ConfigurationManagerAttributes { Order = _order-- };
            if (advanced) attributes.IsAdvanced = true;
            var entry = Config.Bind(section, name, value,
                new ConfigDescription(description, range, attributes));
            // Recorded for every setting, even when nothing moved. The pair is only used if the
            // file holds a value under that old definition.
            _moved.Add(new KeyValuePair<ConfigDefinition, ConfigEntryBase>(
                new ConfigDefinition(oldSection, key ?? name), entry));
            return entry;
        }

        /// <summary>
        /// Carries settings from the layout that kept growing its own section per feature.
        /// BepInEx keeps whatever is in a .cfg that no current setting claims, so once
        /// "Spawn Display" stops being a section the value sits there untouched rather
        /// than moving. This runs once, on the first start after the change.
        /// </summary>
        void CarryOverMovedSettings()
        {
            // OrphanedEntries holds the .cfg lines that no bound setting claimed, and it is read
            // by name through reflection. An exception skips the whole carry-over. A missing
            // property gives null, which the next check turns into the same early return.
            Dictionary<ConfigDefinition, string> orphans;
            try
            {
                orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config)
                    as Dictionary<ConfigDefinition, string>;
            }
            catch (Exception) { return; }
            // A fresh file, or one with nothing left over, has nothing to carry, so nothing is
            // saved either.
            if (orphans == null || orphans.Count == 0) return;

            bool moved = false;
            // Copies one orphaned string value into its new entry. If the string fails to parse,
            // the value is dropped, but it is still removed and counted as moved, the same as a
            // value that carried over.
            void Carry(ConfigDefinition old, ConfigEntryBase entry)
            {
                // Returns quietly when the file has no value under the old definition.
                if (!orphans.TryGetValue(old, out string value)) return;
                try { entry.SetSerializedValue(value); }
                catch (Exception) { }
                orphans.Remove(old);
                moved = true;
            }

            // The spawn display section had an Enabled switch: true turns the base view
            // on in spawn mode, false leaves it off.
            var spawnEnabled = new ConfigDefinition("Spawn Display", "Enabled");
            // This value can't be carried as it stands, because a bool becomes a mode. For
            // example, "True" or " true " sets Mode to Spawns, while "false" or any other text
            // leaves Mode as bound.
            if (orphans.TryGetValue(spawnEnabled, out string old))
            {
                if (old.Trim().ToLowerInvariant() == "true") BaseViewMode.Value = ViewMode.Spawns;
                orphans.Remove(spawnEnabled);
                moved = true;
            }

            // These map "Spawn Display" keys onto entries whose recorded old definition is
            // different; LegendScale, for example, was recorded as General / UI scale. The generic
            // loop runs afterwards, so a value also found under the recorded definition overwrites
            // what these set.
            Carry(new ConfigDefinition("Spawn Display", "Toggle key"), ToggleKey);
            Carry(new ConfigDefinition("Spawn Display", "Max display distance"), MaxDisplayDistance);
            Carry(new ConfigDefinition("Spawn Display", "Show legend"), ShowLegend);
            Carry(new ConfigDefinition("Spawn Display", "Legend position X"), LegendX);
            Carry(new ConfigDefinition("Spawn Display", "Legend position Y"), LegendY);
            Carry(new ConfigDefinition("Spawn Display", "Legend scale"), LegendScale);

            // The rest keep their names, so they follow their setting to its new section.
            foreach (var m in _moved) Carry(m.Key, m.Value);

            // Leftovers of the removed Ships section are dropped.
            foreach (var stale in new List<ConfigDefinition>(orphans.Keys))
                if (stale.Section == "Ships") { orphans.Remove(stale); moved = true; }

            // Saves only when something changed, so a normal start leaves the file untouched.
            // Removed entries are no longer in the dictionary, so the save does not write them
            // back.
            if (moved)
            {
                Config.Save();
                Logger.LogInfo("Moved settings to their new sections.");
            }
        }

        // Moves settings from the old ralteza.norsesense.cfg into NorseSense.cfg on first run.
        void MigrateOldConfig()
        {
            string oldPath = System.IO.Path.Combine(Paths.ConfigPath, OldGuid + ".cfg");
            // Without the file named after OldGuid there is nothing to copy.
            if (!System.IO.File.Exists(oldPath)) return;
            if (System.IO.File.Exists(Config.ConfigFilePath)) return; // already migrated

            try
            {
                // File.Copy without overwrite, and the check above makes sure the target does not
                // exist. Reload then reads the copied file before any Bind. A failed copy is
                // logged as a warning, and startup continues with default values.
                System.IO.File.Copy(oldPath, Config.ConfigFilePath);
                Config.Reload();
                Logger.LogInfo($"Moved settings from {OldGuid}.cfg to {System.IO.Path.GetFileName(Config.ConfigFilePath)}. The old file can be deleted.");
            }
            catch (System.IO.IOException e)
            {
                Logger.LogWarning($"Couldn't copy the old settings file: {e.Message}");
            }
        }

        void ApplyEnabled()
        {
            bool on = ModEnabled.Value;
            // Only a change of state patches or unpatches. The first call with Enabled true
            // patches. Setting true again while already patched does nothing to Harmony.
            if (on && !_patched)
            {
                _harmony.PatchAll(typeof(Plugin).Assembly);
            }
            else if (!on && _patched)
            {
                // UnpatchSelf removes only the patches made under this Harmony id. Resetting the
                // removal lock and the fine-rotation offset stops a locked hammer or a leftover
                // offset from coming back when the mod is switched on again.
                _harmony.UnpatchSelf();
                RemovalLockPatch.Locked = false;
                BuildHelpers.FineOffset = 0f;
            }
            _patched = on;
            // Runs whether or not the state changed, so the feature object and the player tweaks
            // always match the current setting.
            _featureObject.SetActive(on);
            PlayerTweaks.Apply();
            // At startup there is no local player yet, so the on/off message only appears when the
            // setting is changed in game.
            if (Player.m_localPlayer != null) Notify("Norse Sense", on ? "on" : "off", on);
            Logger.LogInfo(on ? "Enabled." : "Disabled: all patches removed.");
        }

        void OnDestroy()
        {
            // Removes this plugin's patches and the feature object if the plugin itself is
            // destroyed.
            _harmony?.UnpatchSelf();
            if (_featureObject != null) Destroy(_featureObject);
        }

        void Update()
        {
            // Calls Compat.Run only while Compat.Checked is false, the mod is on and a local
            // player exists, so the check waits until the player is in the world.
            if (!Compat.Checked && ModEnabled.Value && Player.m_localPlayer != null) Compat.Run(Guid, Logger);
            // Called before the early return, so it runs every frame even while the mod is off or
            // there is no player.
            PlayerTweaks.Update();
            if (!ModEnabled.Value || Player.m_localPlayer == null) return;
            Ui.PrepareArt();
            Welcome();
            // The welcome above still runs while the player is typing. The hotkeys below are
            // skipped then, so typing letters such as L or T in chat or the console triggers
            // nothing.
            if (IsTyping()) return;
            if (ToggleKey.Value.IsDown()) BaseView.Cycle();
            if (BuildInfoToggleKey.Value.IsDown())
            {
                // Writing Value stores the new state in the setting and raises SettingChanged, so
                // anything listening for that setting sees the toggle.
                ShowBuildInfo.Value = !ShowBuildInfo.Value;
                Notify("Build info", ShowBuildInfo.Value ? "shown" : "hidden", ShowBuildInfo.Value);
            }
            if (RemovalLockKey.Value.IsDown())
            {
                // A static flag read by the removal lock patch; ApplyEnabled clears it whenever
                // the mod is switched off.
                RemovalLockPatch.Locked = !RemovalLockPatch.Locked;
                Notify("Piece removal", RemovalLockPatch.Locked ? "locked" : "unlocked", RemovalLockPatch.Locked);
            }
        }

        /// <summary>
        /// Time.time when the player was first seen ready for the welcome; -1 means the timer is
        /// not running.
        /// </summary>
        float _inWorldSince = -1f;

        // A short welcome, with the main keys, the first time you're in the world.
        void Welcome()
        {
            if (WelcomeShown.Value) return;
            var player = Player.m_localPlayer;
            // An intro, a cutscene or a hidden HUD resets the timer, so the six seconds must pass
            // without a break. For example, if the intro ends at t = 100, the message shows on the
            // first frame at or after t = 106.
            if (player.InIntro() || player.InCutscene() || Hud.IsUserHidden()) { _inWorldSince = -1f; return; }
            if (_inWorldSince < 0f) _inWorldSince = Time.time;
            if (Time.time - _inWorldSince < 6f) return;

            // Set before the message is shown. It is a saved setting, so the welcome appears once
            // per config file, not once per session.
            WelcomeShown.Value = true;
            Tell("Norse Sense", $"{Ui.KeyName(ToggleKey.Value)} base view, {Ui.KeyName(BuildInfoToggleKey.Value)} build info, {Ui.KeyName(FreecamKey.Value)} freecam, {Ui.KeyName(LayoutKey.Value)} move panels", Tone.Good);
        }

        // Brief colored messages so on/off commands and state are easy to follow.
        internal static void Tell(string what, string text, Tone tone = Tone.None, bool center = false)
        {
            // Tone.Good, Tone.Bad and Tone.Warn each pick their own colour; Tone.None and any
            // other value fall through to Ui.Muted.
            string c = tone == Tone.Good ? Ui.Good : tone == Tone.Bad ? Ui.Bad : tone == Tone.Warn ? Ui.Warn : Ui.Muted;
            // The null-conditional call makes Tell do nothing when there is no local player. The
            // label gets a fixed colour and the text gets the tone colour, through rich-text color
            // tags. center switches the message from top-left to the middle of the screen.
            Player.m_localPlayer?.Message(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
                $"<color=#e8c77e>{what}</color>: <color={c}>{text}</color>");
        }

        /// <summary>
        /// true maps to Tone.Good and false to Tone.None, so "on" states are highlighted and "off"
        /// states show in the plain colour.
        /// </summary>
        internal static void Notify(string what, string state, bool on) => Tell(what, state, on ? Tone.Good : Tone.None);

        /// <summary>
        /// Chat.instance is checked for null first because the chat object may not exist yet; the
        /// other three are static checks that need no instance.
        /// </summary>
        internal static bool IsTyping() =>
            (Chat.instance != null && Chat.instance.HasFocus())
            || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible();
    }
}
