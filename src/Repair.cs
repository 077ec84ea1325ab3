/*
 * Tints building pieces near the local player while the repairs view is on, and draws a legend
 * that sums them up. Update starts a Scan coroutine at most once per refresh interval, and never
 * while one is still running. Scan gathers the pieces within display distance and picks a colour
 * for each damaged, submerged or rained-on piece. It then swaps the shared _tinted set and the
 * counts that the legend reads. Stop runs when the view turns off or the component is disabled,
 * and resets every tinted piece. The patch at the end puts a tint back after the game resets a
 * piece's highlight.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace NorseSense;

// Tints built pieces by how far gone they are, so it is obvious at a glance what needs fixing.
//  - Badly damaged (dark red): below half health.
//  - Damaged (yellow): below full health.
//  - Exposed (blue): at full health, but standing in the rain with nothing above it, or under water.
internal class RepairView : MonoBehaviour
{
    private const float RefreshInterval = 1f;
    /// <summary>
    /// Scan yields after every 200 pieces, so a large base is spread over several frames.
    /// </summary>
    private const int PiecesPerFrame = 200;
    /// <summary>
    /// Health fractions at or above this count as full, so a piece at 99.6% is not shown as
    /// damaged.
    /// </summary>
    private const float Healthy = 0.995f;
    private const float Badly = 0.5f;

    private static readonly Color BadColor = new(0.62f, 0.03f, 0.03f);
    private static readonly Color WornColor = new(1.00f, 0.92f, 0.12f);
    private static readonly Color RainColor = new(0.35f, 0.62f, 1.00f);
    private static readonly Color WaterColor = RainColor;
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

    // Static so the highlight patch can put the tint back.
    private static readonly Dictionary<WearNTear, Color> _tinted = [];

    /// <summary>
    /// Colours chosen by the scan in progress. They are copied into _tinted only when the scan
    /// ends, so the tints and the legend counts change together.
    /// </summary>
    private readonly Dictionary<WearNTear, Color> _next = [];
    private readonly List<WearNTear> _batch = [];
    /// <summary>
    /// Material name mapped to its total amount across the scanned pieces; the three largest totals
    /// feed the legend.
    /// </summary>
    private readonly Dictionary<string, int> _materials = [];
    private readonly BaseView.Legend _legend = new();
    private bool _active;
    private bool _scanning;
    private float _timer;
    private int _pieces;
    private int _damaged;
    private int _rain;
    private int _water;
    private float _lowest = 1f;
    private string _materialsText;

    private void Update()
    {
        var wanted = BaseView.Mode == ViewMode.Repairs && Player.m_localPlayer != null && MaterialMan.instance != null;

        if (wanted != _active)
        {
            _active = wanted;

            if (!wanted)
                Stop();
            else
                _timer = 0; // Re-scans right away.
        }

        // A running scan is left to finish, and the timer only counts down between scans.
        if (!wanted || _scanning)
            return;

        _timer -= Time.deltaTime;

        if (_timer > 0) return;

        _timer = RefreshInterval;
        StartCoroutine(Scan(Player.m_localPlayer.transform.position));
    }

    private void OnDisable() => Stop();

    private void Stop()
    {
        // Stopping the coroutine first keeps an unfinished scan from painting pieces again after
        // this reset.
        StopAllCoroutines();

        _scanning = false;

        foreach (var wnt in _tinted.Keys)
            if (wnt != null) Untint(wnt);

        _tinted.Clear();
    }

    private IEnumerator Scan(Vector3 center)
    {
        _scanning = true;

        var range = Plugin.MaxDisplayDistance.Value;

        _batch.Clear();
        // The list is collected up front because the scan yields between frames. Pieces can be
        // destroyed meanwhile, which is why each entry is null-checked again in the loop.
        foreach (var wnt in WearNTear.GetAllInstances())
            if (wnt != null && Utils.DistanceXZ(wnt.transform.position, center) <= range)
                _batch.Add(wnt);

        _next.Clear();
        _materials.Clear();

        var pieces = 0;
        var damaged = 0;
        var rain = 0;
        var water = 0;
        var lowest = 1f;

        for (var i = 0; i < _batch.Count; i++)
        {
            // With 450 pieces, the loop pauses before pieces 200 and 400, spreading the work over
            // three frames.
            if (i > 0 && i % PiecesPerFrame == 0)
                yield return null;

            var wnt = _batch[i];
            if (wnt == null) continue;

            var piece = wnt.GetComponent<Piece>();
            if (piece == null) continue;

            pieces++;

            CountMaterials(piece);

            var health = wnt.GetHealthPercentage();
            var pos = wnt.transform.position;
            // Pieces inside a shield generator are never counted as wet or under water.
            var sheltered = ShieldGenerator.IsInsideShield(pos);

            WaterVolume volume = null;
            var underWater = wnt.m_noRoofWear && !sheltered && Floating.IsUnderWater(pos, ref volume);
            // Rain is checked only for pieces that wear without a roof and are not already under
            // water, so each piece counts toward at most one of water and rain.
            var wet = wnt.m_noRoofWear
                      && !sheltered
                      && !underWater
                      && !WearNTear.RoofCheck(wnt.transform, pos, out _, wnt.m_roofCheckOffset);

            Color color;
            // Damage outranks exposure: a damaged piece standing in rain is painted red or yellow,
            // but it still adds to the water or rain count below. Healthy, dry pieces get no entry
            // and so are untinted after the scan.
            if (health < Healthy)
            {
                damaged++;
                lowest = Mathf.Min(lowest, health);
                color = health < Badly ? BadColor : WornColor;
            }
            else if (underWater)
                color = WaterColor;
            else if (wet)
                color = RainColor;
            else
                continue;

            if (underWater) water++;
            else if (wet) rain++;

            _next[wnt] = color;
        }

        // Paints the new set, then clears the pieces that are no longer in it.
        foreach (var pair in _next)
            if (pair.Key != null) Tint(pair.Key, pair.Value);

        // Pieces tinted last time but absent now are reset. Pieces in both sets were just
        // repainted, and resetting them would wipe the new colour.
        foreach (var wnt in _tinted.Keys)
            if (wnt != null && !_next.ContainsKey(wnt)) Untint(wnt);

        // _tinted is refilled from _next rather than replaced, because Retint reads this shared
        // static dictionary.
        _tinted.Clear();
        foreach (var pair in _next)
            _tinted[pair.Key] = pair.Value;

        _pieces = pieces;
        _damaged = damaged;
        _rain = rain;
        _water = water;
        _lowest = lowest;

        // Only the three materials with the largest totals are shown. For example, totals of 120,
        // 40, 12 and 5 show the first three.
        _materialsText = string.Join(", ",
            _materials
                .OrderByDescending(m => m.Value)
                .Take(3)
                .Select(m => $"{m.Value} {m.Key}"));

        _scanning = false;
    }

    // Adds up the build materials of the pieces in range, skipping empty requirements.
    private void CountMaterials(Piece piece)
    {
        foreach (var req in piece.m_resources)
        {
            if (req?.m_resItem == null || req.m_amount <= 0) continue;

            var name = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
            _materials.TryGetValue(name, out var have);
            _materials[name] = have + req.m_amount;
        }
    }

    /// <summary>
    /// Only pieces tinted by the last scan are repainted; any other piece keeps the game's reset.
    /// </summary>
    internal static void Retint(WearNTear wnt)
    {
        if (_tinted.TryGetValue(wnt, out var color))
            Tint(wnt, color);
    }

    private static void Tint(WearNTear wnt, Color color)
    {
        MaterialMan.instance.SetValue(wnt.gameObject, ColorId, color);
        MaterialMan.instance.SetValue(wnt.gameObject, EmissionId, color * 0.55f);
    }

    private static void Untint(WearNTear wnt)
    {
        MaterialMan.instance.ResetValue(wnt.gameObject, ColorId);
        MaterialMan.instance.ResetValue(wnt.gameObject, EmissionId);
    }

    private void OnGUI()
    {
        if (!_active || !BaseView.LegendVisible) return;

        // The legend is rebuilt only in the Layout event, so its contents stay the same through
        // the Repaint that follows in the same GUI pass.
        if (Event.current.type == EventType.Layout)
            BuildLegend();

        BaseView.DrawLegend(_legend);
    }

    private void BuildLegend()
    {
        _legend.Clear();

        var intact = _pieces - _damaged;
        // The bar fraction is intact pieces over all pieces. For example, 40 pieces with 10
        // damaged gives 0.75. With no pieces, the bar shows full.
        _legend.BarFraction = _pieces > 0 ? (float)intact / _pieces : 1f;
        _legend.BarText = _damaged == 0
            ? $"All {_pieces} pieces at full health"
            : $"<b>{_damaged}</b> of {_pieces} need repair <size=12><color=#b9ad98>(lowest {_lowest * 100:0}%)</color></size>";
        _legend.BarColor = Color.Lerp(Ui.BadColor, Ui.GoodColor, _legend.BarFraction);

        // _lowest holds the lowest health among damaged pieces, so the red entry appears only when
        // some piece is below half.
        if (_damaged > 0 && _lowest < Badly)
            _legend.Add(BadColor, "Badly damaged");

        if (_damaged > 0)
            _legend.Add(WornColor, "Damaged");

        // The count joins rained-on and submerged pieces under one colour, since both use the same
        // tint.
        if (_rain + _water > 0)
            _legend.Add(RainColor, $"Rain or water wears it down <size=12><color=#b9ad98>(to half, {_rain + _water})</color></size>");

        if (EnvMan.IsWet() && _rain > 0)
            _legend.Add("<color=#f0b04a>Raining now</color>");

        if (!string.IsNullOrEmpty(_materialsText))
            _legend.Add("<size=13><color=#b9ad98>" + _materialsText + "</color></size>");
    }
}

// The game resets a piece's materials when its highlight ends, so the tint is put back.
[HarmonyPatch(typeof(WearNTear), "ResetHighlight")]
internal static class RepairRetintPatch
{
    private static void Postfix(WearNTear __instance) => RepairView.Retint(__instance);
}
