/*
 * InfoRow and InfoLines gather a frame's rows and key hints, and InfoBox.Draw lays them out as an
 * IMGUI card. Draw folds surplus rows into one, measures the label and value columns to pick a
 * width, and places the box from the saved fractional position. It pushes the box upward off the
 * game's build HUD and key hints, then smooths width changes and motion before drawing rows and a
 * centred hint strip inside a clip. Ui.BeginScaled sets a scaled GUI matrix, so all sizes are in
 * scaled units (sw by sh), and Draw restores the matrix at the end. The static lists are reused
 * across calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NorseSense
{
    /// <summary>
    /// A Bar below zero means no bar, and a Compass of 0 means no compass.
    /// </summary>
    internal class InfoRow
    {
        internal Sprite Icon;
        internal string Label, Value, Detail;
        internal Tone Tone;
        internal float Bar = -1f;
        internal Color BarColor;
        /// <summary>
        /// Bits 0-7 light the eight ring dots clockwise from the top in 45° steps, and bit 8 lights
        /// the centre dot.
        /// </summary>
        internal int Compass;
        internal InfoRow(string label, string value, string detail = null, Tone tone = Tone.None, Sprite icon = null)
        {
            Label = label; Value = value; Detail = detail; Tone = tone; Icon = icon;
        }
    }

    /// <summary>
    /// HintKeys and HintActions are parallel lists that only Hint adds to, which keeps their
    /// lengths equal; Count counts rows only.
    /// </summary>
    internal class InfoLines
    {
        internal readonly List<InfoRow> Rows = new List<InfoRow>(8);
        internal readonly List<string> HintKeys = new List<string>(6);
        internal readonly List<string> HintActions = new List<string>(6);

        internal int Count => Rows.Count;

        internal void Clear() { Rows.Clear(); HintKeys.Clear(); HintActions.Clear(); }

        internal void Add(InfoRow row, Sprite icon = null)
        {
            if (row == null) return;
            // The fallback icon only fills a row that has none.
            if (icon != null && row.Icon == null) row.Icon = icon;
            Rows.Add(row);
        }

        internal void Add(Sprite icon, string label, string value, string detail = null, Tone tone = Tone.None)
        {
            Rows.Add(new InfoRow(label, value, detail, tone, icon));
        }

        internal void Hint(string key, string action) { HintKeys.Add(key); HintActions.Add(action); }
    }

    // The same housing the pickers use.
    internal static class InfoBox
    {
        /// <summary>
        /// Layout sizes in scaled GUI units.
        /// </summary>
        private const float RowH = 26f, PadX = 14f, PadY = 9f, IconSize = 20f;
        private const float Gap = 8f, AccentW = 3f;
        private const float RowBarW = 64f, RowBarH = 8f, HintH = 24f, KeyH = 18f;
        private const float ObstacleRefresh = 0.5f;
        private const float Margin = 10f;
        private const float CompassSize = 22f;
        private const int MaxRows = 7;
        private static readonly List<Rect> Obstacles = new List<Rect>();
        // A resolution change alters the scale; rescan then rather than waiting for the refresh.
        private static float _obstaclesAt = -1f, _obstacleScale;
        private static readonly PanelMotion Motion = new PanelMotion();
        /// <summary>
        /// The placed rect after HUD avoidance but before width smoothing and motion, i.e. where
        /// the box is settling.
        /// </summary>
        internal static Rect LastRect;
        /// <summary>
        /// _lastDrawn starts far in the past so the first Animate call snaps the width.
        /// </summary>
        private static float _lastDrawn = -10f, _width, _shrinkAt;
        private static readonly List<Graphic> TempGraphics = new List<Graphic>();
        private static readonly Vector3[] Corners = new Vector3[4];

        // Keep the most useful seven rows in the card and list the rest, so the box is the
        // same kind of thing every time.
        internal static void Draw(InfoLines lines)
        {
            // Returns before any GUI state changes; a skipped frame also leaves Animate unstepped,
            // so a gap over 0.25 s makes the width snap next time.
            if (lines.Count == 0 && lines.HintKeys.Count == 0) return;
            // Fold edits the caller's Rows list in place.
            Fold(lines);
            var before = Ui.BeginScaled(out float sw, out float sh);
            bool anyIcon = false;
            float labelW = 0f, valueW = 0f;
            foreach (var row in lines.Rows)
            {
                anyIcon |= row.Icon != null;
                if (row.Label != null) labelW = Mathf.Max(labelW, Ui.LineWidth(row.Label, Ui.Caption));
            }
            float iconPad = anyIcon ? IconSize + 8f : 0f, labelPad = labelW > 0 ? labelW + 12f : 0f;
            foreach (var row in lines.Rows) valueW = Mathf.Max(valueW, ValueWidth(row));
            float hintsW = HintsWidth(lines);
            // A 60-px label and 120-px value with icons give 9+28+72+120 = 229, plus padding 257,
            // clamped up to 260; the width never exceeds 70% of the scaled screen.
            float w = Mathf.Clamp(Mathf.Max(9f + iconPad + labelPad + valueW, hintsW) + 2 * PadX, 260f, sw * 0.7f);
            // Three rows with hints: 18 + 78 + 24 + 7 = 127.
            float boxH = 2 * PadY + lines.Count * RowH + (lines.HintKeys.Count > 0 ? HintH + (lines.Count > 0 ? 7f : 0f) : 0f);
            var r = Animate(LastRect = AvoidVanillaHud(Place(w, boxH, sw, sh), sw, sh));
            var tint = GUI.color;
            // The panel fades by multiplying the current GUI alpha by the motion alpha.
            GUI.color = new Color(tint.r, tint.g, tint.b, tint.a * Motion.Alpha);
            Ui.Panel(r);
            // Everything inside the clip is drawn relative to r's corner.
            GUI.BeginClip(r);
            float right = r.width - PadX, y = PadY;
            foreach (var row in lines.Rows)
            {
                float x = PadX;
                if (row.Tone != Tone.None) Ui.Accent(new Rect(x, y + 5f, AccentW, 16f), ToneColor(row.Tone));
                // A fixed 9-px gutter is kept even without a tone, so the columns line up.
                x += 9f;
                if (anyIcon)
                {
                    if (row.Icon != null) Ui.SlotIcon(new Rect(x, y + 3f, IconSize, IconSize), row.Icon);
                    x += iconPad;
                }
                if (row.Label != null) Ui.Label(new Rect(x, y, labelW + 4f, RowH), row.Label, Ui.Caption);
                // Every row advances by the widest label, so values form one column.
                x += labelPad;
                float used = Ui.LineWidth(row.Value, Ui.Text);
                Ui.Label(new Rect(x, y, Mathf.Max(0f, right - x), RowH), row.Value, Ui.Text);
                if (row.Bar >= 0f)
                {
                    Ui.Bar(new Rect(x + used + Margin, y + (RowH - RowBarH) * 0.5f, RowBarW, RowBarH), row.Bar, row.BarColor);
                    used += RowBarW + Margin;
                }
                if (row.Compass != 0)
                {
                    DrawCompass(new Rect(x + used + Margin, y + (RowH - CompassSize) * 0.5f, CompassSize, CompassSize), row.Compass);
                    used += CompassSize + Margin;
                }
                // Detail text is drawn only if some room is left, and it is cut to what fits.
                if (!string.IsNullOrEmpty(row.Detail) && x + used + Margin < right)
                {
                    Ui.Label(new Rect(x + used + Margin, y + 1f, right - x - used - Margin, RowH), row.Detail, Ui.Small);
                }
                y += RowH;
            }
            if (lines.HintKeys.Count > 0)
            {
                if (lines.Count > 0) { Ui.Divider(PadX, y + 3f, r.width - 2 * PadX); y += 7f; }
                // Hints are centred using the width that HintsWidth measured.
                DrawHints(lines, (r.width - hintsW) * 0.5f, y);
            }
            GUI.EndClip();
            GUI.color = tint;
            GUI.matrix = before;
        }

        private static readonly List<InfoRow> Kept = new List<InfoRow>(MaxRows);
        private static readonly List<string> Folded = new List<string>();

        /// <summary>
        /// Growth takes effect at once and holds for 0.6 s; shrinking waits until that hold ends,
        /// so the box doesn't flicker narrower between frames. After more than 0.25 s without a
        /// draw, the width snaps to the target.
        /// </summary>
        private static Rect Animate(Rect target)
        {
            float now = Time.unscaledTime;
            if (now - _lastDrawn > 0.25f) _width = target.width;
            _lastDrawn = now;
            if (target.width >= _width - 0.5f) { _width = target.width; _shrinkAt = now + 0.6f; }
            else if (now >= _shrinkAt) _width = target.width;
            // Keeps the content centred: a 300-px target drawn 340 wide moves left by 20.
            target.x += (target.width - _width) * 0.5f; target.width = _width;
            return Motion.Step(target);
        }

        internal static Rect Place(float w, float h, float sw, float sh)
        {
            return Ui.FromFraction(Plugin.BuildInfoX.Value, Plugin.BuildInfoY.Value, w, h, sw, sh, 0f);
        }

        // The home corner, but off anything else the game may already have drawn there.
        internal static Rect PlaceOnScreen(float w, float h, float sw, float sh)
        {
            return AvoidVanillaHud(Place(w, h, sw, sh), sw, sh);
        }

        internal static void SavePlace(Rect r, float sw, float sh)
        {
            // The inverse of Place, storing the box position as screen fractions in the config.
            Ui.ToFraction(r, sw, sh, 0f, out float x, out float y);
            Plugin.BuildInfoX.Value = x; Plugin.BuildInfoY.Value = y;
        }

        // Past MaxRows, only the most pressing rows stay; the rest are named on one "More" row.
        private static void Fold(InfoLines lines)
        {
            var rows = lines.Rows;
            // At most MaxRows rows are shown, so nothing folds until there are more.
            if (rows.Count <= MaxRows) return;
            Kept.Clear();
            // Takes rows by Tone value from 3 down to 0, keeping source order within a value, up
            // to six so the "More" row makes seven. Rows whose Tone is outside 0-3 are never kept.
            for (int rank = 3; rank >= 0 && Kept.Count < MaxRows - 1; rank--)
                foreach (var row in rows)
                    if ((int)row.Tone == rank && Kept.Count < MaxRows - 1) Kept.Add(row);
            Folded.Clear();
            foreach (var row in rows)
                if (!Kept.Contains(row)) Folded.Add(row.Label ?? row.Value);
            // RemoveAll leaves survivors in their original order, not in rank order.
            rows.RemoveAll(row => !Kept.Contains(row));
            rows.Add(new InfoRow("More", "<color=#b9ad98>" + string.Join(", ", Folded) + "</color>"));
        }

        private static void DrawCompass(Rect r, int open)
        {
            var c = r.center; float ring = r.width * 0.5f - AccentW;
            var hot = ToneColor(Tone.Warn);
            var cold = new Color(1f, 1f, 1f, 0.18f);
            for (int i = 0; i < 8; i++)
            {
                float a = i * 45f * Mathf.Deg2Rad;
                // i = 0 is the top dot and i = 2 the right one, since GUI y grows downward.
                var p = new Vector2(c.x + Mathf.Sin(a) * ring, c.y - Mathf.Cos(a) * ring);
                // Lit dots are drawn 5 px wide and unlit ones 4 px.
                bool on = (open >> i & 1) != 0; float s = on ? 5f : 4f;
                Ui.Swatch(new Rect(p.x - s * 0.5f, p.y - s * 0.5f, s, s), on ? hot : cold);
            }
            bool mid = (open >> 8 & 1) != 0;
            Ui.Swatch(new Rect(c.x - 2.5f, c.y - 2.5f, 5f, 5f), mid ? hot : cold);
        }

        /// <summary>
        /// Mirrors the drawing steps in Draw, so the measured width matches what is drawn.
        /// </summary>
        private static float ValueWidth(InfoRow row)
        {
            float width = Ui.LineWidth(row.Value, Ui.Text);
            if (row.Bar >= 0f) width += RowBarW + Margin;
            if (row.Compass != 0) width += CompassSize + Margin;
            if (!string.IsNullOrEmpty(row.Detail)) width += Margin + Ui.LineWidth(row.Detail, Ui.Small);
            return width;
        }

        /// <summary>
        /// Mirrors DrawHints: 16 px between hints and 6 px between a keycap and its words.
        /// </summary>
        private static float HintsWidth(InfoLines lines)
        {
            float width = 0f;
            for (int i = 0; i < lines.HintKeys.Count; i++)
            {
                if (i > 0) width += Gap + 8f;
                width += Ui.KeycapWidth(lines.HintKeys[i]) + 6f + Ui.LineWidth(lines.HintActions[i], Ui.Small);
            }
            return width;
        }

        private static void DrawHints(InfoLines lines, float x, float y)
        {
            for (int i = 0; i < lines.HintKeys.Count; i++)
            {
                if (i > 0) x += Gap + 8f;
                // The keycap is given zero width and returns the width it used.
                float keyW = Ui.Keycap(new Rect(x, y + 3f, 0f, KeyH), lines.HintKeys[i]);
                x += keyW + 6f;
                float words = Ui.LineWidth(lines.HintActions[i], Ui.Small);
                Ui.Label(new Rect(x, y, words + 4f, HintH), lines.HintActions[i], Ui.Small);
                x += words;
            }
        }

        internal static Color ToneColor(Tone tone)
        {
            switch (tone)
            {
                case Tone.Good: return new Color(0.61f, 0.88f, 0.48f);
                case Tone.Warn: return new Color(0.94f, 0.69f, 0.29f);
                case Tone.Bad: return new Color(1f, 0.44f, 0.33f);
                // None and any unlisted tone fall back to gold.
                default: return Ui.GoldColor;
            }
        }

        // Keep off the places the game already put things. The build HUD and key hints are
        // rescanned every ObstacleRefresh seconds, or at once when the scale changes.
        private static Rect AvoidVanillaHud(Rect box, float sw, float sh)
        {
            // Converts screen pixels into the scaled units the box uses.
            float screenScale = Screen.height / sh;
            if (Time.unscaledTime - _obstaclesAt > ObstacleRefresh || !Mathf.Approximately(screenScale, _obstacleScale))
            {
                _obstaclesAt = Time.unscaledTime;
                _obstacleScale = screenScale;
                Obstacles.Clear();
                if (Hud.instance != null) Collect(Hud.instance.m_buildHud, screenScale, sw, sh);
                if (KeyHints.instance != null) Collect(KeyHints.instance.m_buildHints, screenScale, sw, sh);
            }
            // Up to four passes, since moving above one obstacle can land the box on another.
            for (int pass = 0; pass < 4; pass++)
            {
                bool moved = false;
                foreach (var obstacle in Obstacles)
                {
                    // Left and top shift by 10 while the size grows by 20, so there is a 10-px
                    // margin on every side.
                    var expanded = new Rect(obstacle.x - Margin, obstacle.y - Margin,
                        obstacle.width + IconSize, obstacle.height + IconSize);
                    if (expanded.Overlaps(box))
                    {
                        // Moves the box to sit just above the obstacle: an obstacle expanded to
                        // start at y 490 puts a 127-tall box at y 363.
                        box.y = expanded.yMin - box.height;
                        moved = true;
                    }
                }
                if (!moved) break;
            }
            // Stops the box from going above the top margin.
            box.y = Mathf.Max(Margin, box.y);
            return box;
        }

        /// <summary>
        /// Returns the union of the screen rects of the visible, non-transparent graphics under
        /// root, or false if there are none.
        /// </summary>
        internal static bool ContentRect(GameObject root, float scale, out Rect r)
        {
            r = new Rect();
            if (root == null || !root.activeInHierarchy) return false;
            bool found = false;
            TempGraphics.Clear();
            root.GetComponentsInChildren(false, TempGraphics);
            foreach (var g in TempGraphics)
            {
                if (!g.enabled || g.color.a < 0.05f || !ScreenRect(g.rectTransform, scale, out Rect graphicRect)) continue;
                r = found ? Rect.MinMaxRect(Mathf.Min(r.xMin, graphicRect.xMin), Mathf.Min(r.yMin, graphicRect.yMin),
                    Mathf.Max(r.xMax, graphicRect.xMax), Mathf.Max(r.yMax, graphicRect.yMax)) : graphicRect;
                found = true;
            }
            return found;
        }

        internal static bool ScreenRect(RectTransform rt, float scale, out Rect r)
        {
            r = new Rect();
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            var canvas = rt.GetComponentInParent<Canvas>();
            if (canvas == null) return false;
            canvas = canvas.rootCanvas;
            var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            rt.GetWorldCorners(Corners);
            // Corners 0 and 2 are bottom-left and top-right. Screen y grows upward, so it is
            // flipped against Screen.height and divided by scale to get GUI units. Overlay
            // canvases use a null camera.
            Vector2 a = RectTransformUtility.WorldToScreenPoint(camera, Corners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(camera, Corners[2]);
            r = Rect.MinMaxRect(Mathf.Min(a.x, b.x) / scale, (Screen.height - Mathf.Max(a.y, b.y)) / scale,
                Mathf.Max(a.x, b.x) / scale, (Screen.height - Mathf.Min(a.y, b.y)) / scale);
            return r.width > 1 && r.height > 1;
        }

        private static void Collect(GameObject root, float scale, float sw, float sh)
        {
            if (root == null || !root.activeInHierarchy) return;
            TempGraphics.Clear();
            root.GetComponentsInChildren(false, TempGraphics);
            foreach (var g in TempGraphics)
            {
                if (!g.enabled || g.color.a < 0.05f || g.canvas == null) continue;
                var canvas = g.canvas.rootCanvas;
                var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                g.rectTransform.GetWorldCorners(Corners);
                var a = RectTransformUtility.WorldToScreenPoint(camera, Corners[0]);
                var b = RectTransformUtility.WorldToScreenPoint(camera, Corners[2]);
                var r = Rect.MinMaxRect(Mathf.Min(a.x, b.x) / scale, (Screen.height - Mathf.Max(a.y, b.y)) / scale,
                    Mathf.Max(a.x, b.x) / scale, (Screen.height - Mathf.Min(a.y, b.y)) / scale);
                // Skips slivers and anything wider than 60% or taller than 50% of the screen, such
                // as full-screen backdrops, so they don't count as obstacles.
                if (r.width <= 1f || r.height <= 1f || r.width > sw * 0.6f || r.height > sh * 0.5f) continue;
                Obstacles.Add(r);
            }
        }
    }
}
