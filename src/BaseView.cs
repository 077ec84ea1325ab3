/*
 * Holds the legend's content, steps the base view through its modes, and draws the legend panel
 * with immediate-mode GUI. Callers fill a Legend, then call DrawLegend each frame, which sizes the
 * panel from its text, places it from the saved screen fractions and stamps the draw time.
 * LegendShowing reads that stamp, so it stays true only while drawing continues. The tab strip and
 * the Cycle method share Order and InCycle, so the tabs list the same enabled modes, in the same
 * order, that cycling visits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorseSense;

internal static class BaseView
{
    /// <summary>
    /// Lines with a see-through swatch colour are plain text; any other colour draws a swatch
    /// before its text.
    /// </summary>
    internal class Legend
    {
        internal readonly List<KeyValuePair<Color, string>> Lines = new List<KeyValuePair<Color, string>>(12);
        internal string BarText;
        /// <summary>
        /// A negative fraction means no progress bar; Clear restores -1 but leaves BarColor as it
        /// was.
        /// </summary>
        internal float BarFraction = -1f;
        internal Color BarColor;

        internal void Clear()
        {
            Lines.Clear();
            BarText = null;
            BarFraction = -1f;
        }

        internal void Add(Color swatch, string text)
        {
            Lines.Add(new KeyValuePair<Color, string>(swatch, text));
        }

        internal void Add(string text)
        {
            // Color.clear has zero alpha, which is what marks this line as plain.
            Lines.Add(new KeyValuePair<Color, string>(Color.clear, text));
        }
    }

    /// <summary>
    /// Fixed order for both cycling and the tabs; Off is not in it.
    /// </summary>
    static readonly ViewMode[] Order = { ViewMode.Spawns, ViewMode.Repairs, ViewMode.Comfort };

    internal static Rect LegendRect;
    internal static float LegendDrawnAt = -10f;
    internal const float Edge = 10f;
    static readonly PanelMotion LegendMotion = new PanelMotion();

    internal static ViewMode Mode { get { return Plugin.BaseViewMode.Value; } }

    /// <summary>
    /// True for a quarter second after the last DrawLegend, so a legend no longer being drawn reads
    /// as hidden.
    /// </summary>
    internal static bool LegendShowing { get { return Time.unscaledTime - LegendDrawnAt < 0.25f; } }

    static bool InCycle(ViewMode mode)
    {
        ViewModes sel = Plugin.BaseViewModes.Value;
        switch (mode)
        {
            case ViewMode.Spawns: return (sel & ViewModes.Spawns) != 0;
            case ViewMode.Repairs: return (sel & ViewModes.Repairs) != 0;
            case ViewMode.Comfort: return (sel & ViewModes.Comfort) != 0;
            default: return false;
        }
    }

    internal static void Cycle()
    {
        // When the mode is Off, IndexOf gives -1 and the search starts at the first mode. With
        // Repairs current and Comfort unticked, nothing after it qualifies and the mode falls back
        // to Off.
        int i = Array.IndexOf(Order, Mode);
        ViewMode next = ViewMode.Off;
        for (int step = i + 1; step < Order.Length; step++)
        {
            ViewMode candidate = Order[step];
            if (!InCycle(candidate)) continue;
            next = candidate;
            break;
        }
        Plugin.BaseViewMode.Value = next;
    }

    internal static string Name(ViewMode mode)
    {
        return mode.ToString();
    }

    internal static bool LegendVisible
    {
        get
        {
            return Plugin.ShowLegend.Value && Player.m_localPlayer != null
                && !Hud.IsUserHidden() && !Menu.IsVisible()
                && !InventoryGui.IsVisible() && !Minimap.IsOpen();
        }
    }

    internal static void DrawLegend(Legend legend)
    {
        Matrix4x4 saved = Ui.BeginScaled(out float sw, out float sh);
        // Swatch lines are counted apart so a divider can be added between them and the plain
        // lines.
        int swatchLines = 0;
        foreach (KeyValuePair<Color, string> pair in legend.Lines)
            if (pair.Key.a > 0f) swatchLines++;
        int plainLines = legend.Lines.Count - swatchLines;

        bool bar = legend.BarFraction >= 0f;
        float width = TabsWidth();
        if (bar) width = Mathf.Max(width, Ui.LineWidth(legend.BarText, Ui.Small));
        foreach (KeyValuePair<Color, string> pair in legend.Lines)
            width = Mathf.Max(width, Ui.LineWidth(pair.Value, Ui.Text) + (pair.Key.a > 0f ? 22f : 0f));
        // Width is the widest of the tabs, the bar text and each line, with 22 for a swatch, plus
        // padding, held between 300 and 520.
        float w = Mathf.Clamp(width + 24f + 4f, 300f, 520f);
        // 58 covers the padding, tabs and divider, then 22 per line. For three swatch lines and
        // one plain line without a bar: 58 + 88 + 9 = 155.
        float h = 58f + (bar ? 37f : 0f) + legend.Lines.Count * 22f + (plainLines > 0 && swatchLines > 0 ? 9f : 0f);

        // The stored rect is the resting target; only the drawing below uses the animated one.
        LegendRect = PlaceLegend(w, h, sw, sh);
        LegendDrawnAt = Time.unscaledTime;

        Rect rect = LegendMotion.Step(LegendRect);
        Color prevColor = GUI.color;
        // Fades the panel with its motion; both colour and matrix are restored at the end so later
        // GUI is left unfaded and unscaled.
        GUI.color = new Color(prevColor.r, prevColor.g, prevColor.b, prevColor.a * LegendMotion.Alpha);
        Ui.Panel(rect);
        GUI.BeginClip(rect);

        float x = 12f;
        float y = 12f;
        float iw = w - 24f;

        DrawTabs(x, y, iw, 28f);
        y += 28f;
        Ui.Divider(x, y + 2f, iw);
        y += 6f;

        if (bar)
        {
            Ui.Label(new Rect(x, y, iw, 18f), legend.BarText, Ui.Small);
            Ui.Bar(new Rect(x, y + 19f, iw, 12f), legend.BarFraction, legend.BarColor);
            y += 37f;
        }

        // Starting as if the divider were drawn when there are no swatch lines keeps a divider from
        // appearing at the top.
        bool dividerDrawn = swatchLines == 0;
        foreach (KeyValuePair<Color, string> pair in legend.Lines)
        {
            float textX = x;
            if (pair.Key.a > 0f)
            {
                Ui.Swatch(new Rect(x + 1f, y + 5f, 12f, 12f), pair.Key);
                textX += 22f;
            }
            else if (!dividerDrawn)
            {
                dividerDrawn = true;
                Ui.Divider(x, y + 4f, iw);
                y += 9f;
            }

            Ui.Label(new Rect(textX, y, iw - (textX - x), 22f), pair.Value, Ui.Text);
            y += 22f;
        }

        GUI.EndClip();
        GUI.color = prevColor;
        GUI.matrix = saved;
    }

    internal static Rect PlaceLegend(float w, float h, float sw, float sh)
    {
        return Ui.FromFraction(Plugin.LegendX.Value, Plugin.LegendY.Value, w, h, sw, sh, Edge);
    }

    /// <summary>
    /// Inverse of PlaceLegend: turns a rect back into the fractions it reads.
    /// </summary>
    internal static void SaveLegendPlace(Rect r, float sw, float sh)
    {
        float x;
        float y;
        Ui.ToFraction(r, sw, sh, Edge, out x, out y);
        Plugin.LegendX.Value = x;
        Plugin.LegendY.Value = y;
    }

    static float TabsWidth()
    {
        // Mirrors the layout in DrawTabs: keycap, 6 gap, "Next", then each enabled tab plus 16,
        // measured in bold to fit the active one.
        float total = Ui.KeycapWidth(Ui.KeyName(Plugin.ToggleKey.Value)) + 6f + Ui.LineWidth("Next", Ui.Small) + 16f;
        foreach (ViewMode mode in Order)
            if (InCycle(mode)) total += Ui.LineWidth("<b>" + Name(mode) + "</b>", Ui.Title) + 16f;
        return total;
    }

    static void DrawTabs(float x, float y, float width, float height)
    {
        string key = Ui.KeyName(Plugin.ToggleKey.Value);
        float keycap = Ui.KeycapWidth(key);
        float hint = keycap + 6f + Ui.LineWidth("Next", Ui.Small);
        // The key hint sits flush right and the tabs run from the left, so TabsWidth must cover
        // both.
        Ui.Keycap(new Rect(x + width - hint, y + (height - 18f) * 0.5f, 0f, 18f), key);
        Ui.Label(new Rect(x + width - hint + keycap + 6f, y, hint, height), "Next", Ui.Small);

        float tabX = x;
        foreach (ViewMode mode in Order)
        {
            if (!InCycle(mode)) continue;

            bool on = mode == Mode;
            string shown = on ? "<b>" + Name(mode) + "</b>" : "<color=#b9ad98>" + Name(mode) + "</color>";
            GUIStyle style = on ? Ui.Title : Ui.Text;
            float tabWidth = Ui.LineWidth(shown, style);
            Ui.Label(new Rect(tabX, y, tabWidth + 4f, height), shown, style);
            if (on) Ui.Accent(new Rect(tabX, y + height - 3f, tabWidth, 2f), Ui.GoldColor);
            tabX += tabWidth + 16f;
        }
    }
}
