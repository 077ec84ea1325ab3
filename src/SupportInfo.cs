using System;
using HarmonyLib;

namespace NorseSense;

// How close a piece is to collapsing: its current support against the maximum
// and the minimum below which it breaks. The getters are read through delegates.
internal static class SupportInfo
{
    /// <summary>
    /// A missing method is logged and gives null; Describe then returns nothing instead of
    /// throwing.
    /// </summary>
    private static Func<WearNTear, float> Create(string name)
    {
        try
        {
            return AccessTools.MethodDelegate<Func<WearNTear, float>>(AccessTools.Method(typeof(WearNTear), name));
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[Norse Sense] Support readout unavailable (" + name + "): " + e.Message);
            return null;
        }
    }

    private static readonly Func<WearNTear, float> GetSupport = Create("GetSupport");
    private static readonly Func<WearNTear, float> GetMaxSupport = Create("GetMaxSupport");
    private static readonly Func<WearNTear, float> GetMinSupport = Create("GetMinSupport");

    internal static InfoRow Describe(Piece piece)
    {
        if (piece == null || GetSupport == null || GetMaxSupport == null || GetMinSupport == null)
        {
            return null;
        }

        var wnt = piece.GetComponent<WearNTear>();
        if (wnt == null || !wnt.m_supports)
        {
            return null;
        }

        float max = GetMaxSupport(wnt);
        // Pieces without a positive maximum get no row.
        if (max <= 0f)
        {
            return null;
        }

        float current = GetSupport(wnt);
        float min = GetMinSupport(wnt);
        string thing = Localization.instance.Localize(piece.m_name);
        string material = wnt.m_materialType.ToString().ToLowerInvariant();

        // Fully supported pieces show no row.
        if (current >= max)
        {
            return null;
        }

        // Red below the collapse line, orange below twice that.
        var tone = current < min ? Tone.Bad : current < min * 2f ? Tone.Warn : Tone.Good;

        // The bar runs from the collapse line up to half the maximum.
        float f = UnityEngine.Mathf.Clamp01((current - min) / UnityEngine.Mathf.Max(1f, max * 0.5f - min));

        // Bar example: min 10, max 100, current 30 gives (30 - 10) / (50 - 10) = 0.5, drawn
        // halfway from red to green. Max(1, …) keeps the divisor from reaching zero or going
        // negative.
        return new InfoRow("Support", $"<b>{current:0}</b> / {max:0}", $"{thing}, {material} falls below {min:0}", tone, piece.m_icon)
        {
            Bar = f,
            BarColor = UnityEngine.Color.Lerp(new UnityEngine.Color(1f, 0f, 0f), new UnityEngine.Color(0f, 1f, 0f), f),
        };
    }
}
