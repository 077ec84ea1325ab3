/*
 * Syncs a fixed set of client settings from the server, so a client can only use values within the
 * server's caps. Update registers the two routed RPCs on each new ZRoutedRpc, and a client with a
 * player sends one hello per connection. The server records the sender and answers with
 * section/key pairs and serialized values. It resends to every recorded client whenever a watched
 * setting changes. The client stores those pairs in Server and reapplies its tweaks. The Max, Min,
 * Allowed and MaxOrVanilla helpers then combine each local value with the server's.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NorseSense;

// Lets a server cap some settings for the clients connected to it. A client says hello once
// it is in the game, the server answers with its values, and sends them again whenever one
// of them changes.
internal class ServerLimits : MonoBehaviour
{
    private const string HelloRpc = "NorseSense_Hello";
    private const string LimitsRpc = "NorseSense_Limits";

    /// <summary>
    /// A new array is built on each read. When LimitPlayers is off, Send writes an empty list,
    /// which clears the client's limits.
    /// </summary>
    private static ConfigEntryBase[] Capped =>
    [
        Plugin.FreecamAllowed, Plugin.FreecamThroughWalls, Plugin.FreecamRange, Plugin.FreecamReach,
        Plugin.AreaToolsEnabled, Plugin.AreaTerrain,
        Plugin.MaxPlantGrid, Plugin.MaxHoeSize, Plugin.BuildStaminaMultiplier, Plugin.SowStaminaMultiplier,
        Plugin.BuildDistance, Plugin.PickupRange,
        Plugin.HarvestArea, Plugin.HarvestRadius, Plugin.Replant,
    ];

    /// <summary>
    /// Keyed by the config entry's "Section/Key", holding the serialized value text the server
    /// sent.
    /// </summary>
    private static readonly Dictionary<string, string> Server = [];

    // Every client that asked, so they can be told when the limits change.
    private static readonly HashSet<long> Listeners = [];

    private static ZRoutedRpc _registeredOn;

    // Once per connection.
    private static bool _helloSent;

    /// <summary>
    /// True while the server's last message held at least one value.
    /// </summary>
    internal static bool Active => Server.Count > 0;

    private void Awake()
    {
        // LimitPlayers also triggers a resend, since toggling it switches between the full list
        // and an empty one.
        Plugin.LimitPlayers.SettingChanged += (_, _) => Broadcast();
        Plugin.FreecamAllowed.SettingChanged += (_, _) => Broadcast();
        Plugin.FreecamThroughWalls.SettingChanged += (_, _) => Broadcast();
        Plugin.FreecamRange.SettingChanged += (_, _) => Broadcast();
        Plugin.FreecamReach.SettingChanged += (_, _) => Broadcast();
        Plugin.AreaToolsEnabled.SettingChanged += (_, _) => Broadcast();
        Plugin.AreaTerrain.SettingChanged += (_, _) => Broadcast();
        Plugin.MaxPlantGrid.SettingChanged += (_, _) => Broadcast();
        Plugin.MaxHoeSize.SettingChanged += (_, _) => Broadcast();
        Plugin.BuildStaminaMultiplier.SettingChanged += (_, _) => Broadcast();
        Plugin.SowStaminaMultiplier.SettingChanged += (_, _) => Broadcast();
        Plugin.BuildDistance.SettingChanged += (_, _) => Broadcast();
        Plugin.PickupRange.SettingChanged += (_, _) => Broadcast();
        Plugin.HarvestArea.SettingChanged += (_, _) => Broadcast();
        Plugin.HarvestRadius.SettingChanged += (_, _) => Broadcast();
        Plugin.Replant.SettingChanged += (_, _) => Broadcast();
    }

    private void Update()
    {
        var rpc = ZRoutedRpc.instance;

        if (rpc == null || ZNet.instance == null)
        {
            // Leaving a connection drops the stored limits and the registration, so the next
            // session starts clean.
            if (_registeredOn != null) Reset();
            return;
        }

        // A new connection brings a new ZRoutedRpc, so the handlers are registered on it.
        if (rpc != _registeredOn)
        {
            Reset();

            _registeredOn = rpc;
            rpc.Register<ZPackage>(HelloRpc, OnHello);
            rpc.Register<ZPackage>(LimitsRpc, OnLimits);
        }

        // The server never sends a hello. A client waits until its player exists, then sends one
        // per connection.
        if (_helloSent || ZNet.instance.IsServer() || Player.m_localPlayer == null) return;

        _helloSent = true;
        var pkg = new ZPackage();
        // The first int in each package is written, but the receiver only reads it to skip it.
        pkg.Write(1);
        rpc.InvokeRoutedRPC(HelloRpc, pkg);
    }

    private static void Reset()
    {
        var had = Server.Count > 0;

        Server.Clear();
        Listeners.Clear();
        _registeredOn = null;
        _helloSent = false;

        // Tweaks are reapplied only if limits were in force, so the local values take over again.
        if (had) PlayerTweaks.Apply();
    }

    private static void OnHello(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

        // The set keeps one entry per peer even if a client says hello more than once.
        Listeners.Add(sender);
        Send(sender);
    }

    private static void Broadcast()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;

        foreach (var peer in Listeners)
            Send(peer);
    }

    private static void Send(long peer)
    {
        var pkg = new ZPackage();
        pkg.Write(1);

        var entries = Plugin.LimitPlayers.Value ? Capped : [];
        pkg.Write(entries.Length);
        foreach (var entry in entries)
        {
            pkg.Write(entry.Definition.Section + "/" + entry.Definition.Key);
            pkg.Write(entry.GetSerializedValue());
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(peer, LimitsRpc, pkg);
    }

    private static void OnLimits(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || ZNet.instance.IsServer()) return;

        var server = ZNet.instance.GetServerPeer();
        // Only limits sent by the server peer are accepted; routed calls from other peers are
        // ignored.
        if (server == null || sender != server.m_uid) return;

        pkg.ReadInt();
        var count = pkg.ReadInt();

        // The previous set is replaced whole, so a setting the server no longer sends is no longer
        // capped.
        Server.Clear();
        for (var i = 0; i < count; i++)
        {
            var key = pkg.ReadString();
            Server[key] = pkg.ReadString();
        }

        PlayerTweaks.Apply();

        // Freecam is ended at once if the new limits forbid it.
        if (Freecam.Active && !Allowed(Plugin.FreecamAllowed))
            Freecam.Exit("not allowed on this server");

        Debug.Log($"[Norse Sense] {(Server.Count > 0 ? "Server limits: " + Describe() : "No server limits.")}");

        if (Server.Count > 0)
            Plugin.Tell("Server limits", "active, see the log for values");
    }

    private static string Describe()
    {
        var parts = new List<string>();

        foreach (var item in Server)
            parts.Add($"{item.Key} {item.Value}");

        return string.Join(", ", parts);
    }

    private static bool TryServer<T>(ConfigEntry<T> entry, out T value)
    {
        value = default;

        // A missing key, or a value that can't be converted, means no server cap, so callers fall
        // back to the local value.
        if (!Server.TryGetValue(entry.Definition.Section + "/" + entry.Definition.Key, out var text)) return false;

        try
        {
            value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The lower of the local and server values wins. For example, local 50 and server 30 give 30.
    /// </summary>
    internal static float Max(ConfigEntry<float> entry) =>
        TryServer(entry, out float value) ? Mathf.Min(entry.Value, value) : entry.Value;

    internal static int Max(ConfigEntry<int> entry) =>
        TryServer(entry, out int value) ? Mathf.Min(entry.Value, value) : entry.Value;

    /// <summary>
    /// The larger of the two wins, so the server sets a floor. For example, local 0.5 and server 1
    /// give 1.
    /// </summary>
    internal static float Min(ConfigEntry<float> entry) =>
        TryServer(entry, out float value) ? Mathf.Max(entry.Value, value) : entry.Value;

    /// <summary>
    /// Both sides must allow it. With no server value, the local choice stands.
    /// </summary>
    internal static bool Allowed(ConfigEntry<bool> entry) =>
        entry.Value && (!TryServer(entry, out bool value) || value);

    // A cap where 0 stands for the game's own value: if either side asks for that, it wins,
    // otherwise the lower number does.
    internal static float MaxOrVanilla(ConfigEntry<float> entry)
    {
        if (!TryServer(entry, out float value)) return entry.Value;
        // For example, local 0 and server 20 give 0, while local 15 and server 20 give 15.
        if (value <= 0 || entry.Value <= 0) return 0;

        return Mathf.Min(entry.Value, value);
    }
}
