/*
 * Computes a comfort level at a position: 2 for shelter, plus one piece per comfort group, or per
 * name when ungrouped, among comfort pieces within Radius. Calculate is static and shared with the
 * build preview, which passes the placement ghost as an extra piece. The component's own Update
 * calls it once a second while the player sits outside build mode and off a ship. OnGUI draws a
 * panel with the level and rested minutes, one icon cell for shelter and one per counted piece,
 * and a footer for pieces that don't count or for the shelter reason. Place positions it from
 * saved screen fractions or under the HUD status list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorseSense
{
    // Where the rested comfort bonus comes from, grouped the way the game
    // counts it.
    internal class ComfortInfo : MonoBehaviour
    {
        internal const float Radius = 10f;

        /// <summary>
        /// One counted piece and its value; Skipped holds the localized names of pieces merged into
        /// it, each name once.
        /// </summary>
        internal class Entry
        {
            internal Piece Piece;
            internal int Value;
            internal readonly List<string> Skipped = new List<string>(2);
        }

        private readonly List<Entry> _entries = new List<Entry>();

        private const float RefreshInterval = 1f;

        // The placement ghost stands in for the piece about to be placed.
        private static Piece _ghost;

        private bool _show;
        private bool _inShelter;
        private int _level;
        private InfoRow _shelterReason;
        private float _timer;
        /// <summary>
        /// Animates the panel's rect and alpha toward the target rect each GUI call.
        /// </summary>
        private readonly PanelMotion _motion = new PanelMotion();

        private const float Pad = 10f;
        private const float HeaderH = 24f;
        private const float CellH = 30f;
        private const float IconSize = 26f;
        private const float Gap = 12f;
        private const float FootH = 18f;
        /// <summary>
        /// Last target rect computed by OnGUI, in scaled GUI coordinates.
        /// </summary>
        internal static Rect LastRect;

        /// <summary>
        /// Icon cells wrap to a new row after six.
        /// </summary>
        private const int PerRow = 6;

        // Gap from the screen edges
        internal const float Margin = 10f;

        /// <summary>
        /// Returns 1 with entries empty when not sheltered. Otherwise it sorts so each group's
        /// highest value comes first and counts only the first piece of each run of same-group or
        /// same-name neighbours. Example: two grouped pieces worth 2 and 1 plus one ungrouped piece
        /// worth 1 give 2 + 2 + 1 = 5, and the second grouped piece lands in Skipped.
        /// </summary>
        internal static int Calculate(bool inShelter, Vector3 pos, Piece ghost, List<Entry> entries)
        {
            entries.Clear();
            if (!inShelter)
                return 1;

            TempPieces.Clear();
            Piece.GetAllComfortPiecesInRadius(pos, Radius, TempPieces);
            if (ghost != null)
                TempPieces.Add(ghost);
            // Static so ComfortSort and Value can recognise the ghost; cleared after the count.
            _ghost = ghost;
            TempPieces.Sort(ComfortSort);

            int total = 2;   // shelter, plus the +1 that always comes with it
            Entry current = null;
            for (int i = 0; i < TempPieces.Count; i++)
            {
                Piece piece = TempPieces[i];
                if (i > 0)
                {
                    Piece last = TempPieces[i - 1];
                    bool sameGroup = piece.m_comfortGroup != Piece.ComfortGroup.None &&
                                     piece.m_comfortGroup == last.m_comfortGroup;
                    // Compares with the previous piece, not with the entry's piece, so a whole run
                    // of matches collapses into the entry that started it.
                    if (sameGroup || piece.m_name == last.m_name)
                    {
                        string name = Localization.instance.Localize(piece.m_name);
                        if (current == null || current.Skipped.Contains(name))
                            continue;
                        current.Skipped.Add(name);
                        continue;
                    }
                }

                current = new Entry { Piece = piece, Value = Value(piece) };
                entries.Add(current);
                total += current.Value;
            }
            _ghost = null;
            return total;
        }

        // The placement ghost counts with its base comfort value
        private static int Value(Piece piece) => piece == _ghost ? piece.m_comfort : piece.GetComfort();

        /// <summary>
        /// Sorts by group ascending, then value descending, then name descending, so each group's
        /// best piece leads and ties have a fixed order.
        /// </summary>
        private static int ComfortSort(Piece x, Piece y)
        {
            if (x.m_comfortGroup != y.m_comfortGroup)
                return x.m_comfortGroup.CompareTo(y.m_comfortGroup);
            float vx = Value(x), vy = Value(y);
            if (vx != vy)
                return vy.CompareTo(vx);
            return y.m_name.CompareTo(x.m_name);
        }

        /// <summary>
        /// Falls back to 300 s base and 60 s per level without ObjectDB. Example: comfort 5 gives
        /// (300 + 4 × 60) / 60 = 9 minutes.
        /// </summary>
        internal static float RestedMinutes(int comfort)
        {
            SE_Rested rested = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested
                : null;
            float ttl = rested != null ? rested.m_baseTTL : 300f;
            float perLevel = rested != null ? rested.m_TTLPerComfortLevel : 60f;
            return (ttl + (comfort - 1) * perLevel) / 60f;
        }

        private static readonly List<Piece> TempPieces = new List<Piece>();

        private void Update()
        {
            Player player = Player.m_localPlayer;
            _show = Plugin.ShowComfortBreakdown.Value && player != null && !player.InPlaceMode() && player.IsSitting()
                    && !player.IsAttachedToShip();
            if (!_show)
            {
                // Zeroing the timer makes the first frame of sitting refresh at once.
                _timer = 0f;
                return;
            }

            _timer -= Time.deltaTime;
            if (_timer > 0f)
                return;
            _timer = RefreshInterval;

            _inShelter = player.InShelter();
            _level = Calculate(_inShelter, player.transform.position, null, _entries);
            _shelterReason = _inShelter ? null : ShelterInfo.Describe(player, true);
        }

        private void OnGUI()
        {
            if (!_show || Hud.IsUserHidden() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen())
                return;

            Matrix4x4 prior = Ui.BeginScaled(out float sw, out float sh);
            // Real pixels per scaled unit, passed to Place to read HUD rects.
            float scale = Screen.height / sh;

            string title = $"<color=#e8c77e>Comfort</color> <b>{_level}</b>";
            string rested = _inShelter ? $"Rested {RestedMinutes(_level):0} min" : "<color=#f0b04a>not sheltered</color>";

            // Each Entry spans its name and its duplicates
            int skipped = 0;
            foreach (Entry entry in _entries)
                skipped += entry.Skipped.Count;
            // Unsheltered shows ShelterInfo.Summary with a capital first letter; sheltered shows
            // the skipped count, or no footer at all.
            string footer = !_inShelter
                ? (ShelterInfo.Summary != null
                    ? char.ToUpper(ShelterInfo.Summary[0]) + ShelterInfo.Summary.Substring(1)
                    : null)
                : skipped > 0
                    ? $"{skipped} more nearby don't count (same kind)"
                    : null;

            // One shelter cell plus one per entry, none when unsheltered. Example: 8 entries give
            // 9 cells and (9 + 5) / 6 = 2 rows.
            int cells = (_inShelter ? _entries.Count + 1 : 0);
            int rows = (cells + PerRow - 1) / PerRow;
            // Sized for the icon, a 5-unit gap and the width of "+3" as typical value text, plus
            // the cell gap.
            float cellW = IconSize + 5f + Ui.LineWidth("<b>+3</b>", Ui.Small) + Gap;
            // Wide enough for the header or a full first row of cells minus the trailing gap, then
            // the footer; capped at 40% of screen width before padding.
            float w = Mathf.Max(Ui.LineWidth(title, Ui.Text) + Pad + 6f + Ui.LineWidth(rested, Ui.Small),
                Mathf.Min(cells, PerRow) * cellW - Gap);
            if (footer != null)
                w = Mathf.Max(w, Ui.LineWidth(footer, Ui.Small));
            w = Mathf.Min(w, sw * 0.4f) + Pad * 2f;
            float h = HeaderH + Pad * 2f + rows * CellH + (footer != null ? FootH : 0f);

            Rect rect = Place(w, h, sw, sh, scale);
            LastRect = rect;

            Rect shown = _motion.Step(rect);
            Color prevColor = GUI.color;
            GUI.color = new Color(prevColor.r, prevColor.g, prevColor.b, prevColor.a * _motion.Alpha);
            Ui.Panel(shown);

            // Inside the clip, coordinates are relative to the animated rect.
            GUI.BeginClip(shown);
            float x = Pad, y = Pad;
            Ui.Label(new Rect(x, y, w, HeaderH), title, Ui.Text);
            Ui.Label(new Rect(w - Pad - Ui.LineWidth(rested, Ui.Small) - 2f, y, w, HeaderH), rested, Ui.Small);
            y += HeaderH;

            // Cell 0 is always shelter at +1; the other cells take entries from i − 1, and zero
            // values are drawn in orange.
            for (int i = 0; i < cells; i++)
            {
                float cx = x + (i % PerRow) * cellW;
                float cy = y + (i / PerRow) * CellH;
                Sprite icon;
                string value;
                if (i == 0)
                {
                    icon = Ui.StatusIcon(SEMan.s_statusEffectShelter);
                    value = "<b>+1</b>";
                }
                else
                {
                    Entry entry = _entries[i - 1];
                    icon = entry.Piece.m_icon;
                    value = entry.Value > 0 ? $"<b>+{entry.Value}</b>" : "<color=#f0b04a>+0</color>";
                }
                Ui.SlotIcon(new Rect(cx, cy + 2f, IconSize, IconSize), icon);
                Ui.Label(new Rect(cx + IconSize + 5f, cy, cellW, CellH), value, Ui.Small);
            }
            y += rows * CellH;

            if (footer != null)
            {
                Ui.Label(new Rect(x, y, w - Pad * 2f, FootH), footer, Ui.Small);
            }
            GUI.EndClip();
            GUI.color = prevColor;
            GUI.matrix = prior;
        }

        /// <summary>
        /// Stores the rect as screen fractions so the position survives resolution changes.
        /// </summary>
        internal static void SavePlace(Rect r, float sw, float sh)
        {
            Ui.ToFraction(r, sw, sh, Margin, out float fx, out float fy);
            Plugin.ComfortX.Value = fx;
            Plugin.ComfortY.Value = fy;
        }

        /// <summary>
        /// Saved fractions win when both are non-negative. Otherwise the panel is right-aligned
        /// under the HUD status list, or at 40% height without it. It moves below the legend, or
        /// above if that runs off the bottom, then is clamped inside the margins.
        /// </summary>
        internal static Rect Place(float w, float h, float sw, float sh, float scale)
        {
            if (Plugin.ComfortX.Value >= 0f && Plugin.ComfortY.Value >= 0f)
                return Ui.FromFraction(Plugin.ComfortX.Value, Plugin.ComfortY.Value, w, h, sw, sh, Margin);

            float rightEdge = sw - Margin;
            float top = sh * 0.4f;
            Hud hud = Hud.instance;
            if (hud != null && hud.m_statusEffectListRoot != null &&
                InfoBox.ContentRect(hud.m_statusEffectListRoot.gameObject, scale, out Rect statusRect))
            {
                rightEdge = statusRect.xMax;
                top = statusRect.yMax + Margin;
            }

            Rect r = new Rect(rightEdge - w, top, w, h);

            // Never over the legend
            if (BaseView.LegendShowing && r.Overlaps(BaseView.LegendRect))
            {
                r.y = BaseView.LegendRect.yMax + Margin;
                if (r.yMax > sh - Margin)
                    r.y = BaseView.LegendRect.yMin - h - Margin;
            }

            r.y = Mathf.Clamp(r.y, Margin, sh - h - Margin);
            return r;
        }
    }
}
