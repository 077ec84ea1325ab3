/*
 * Shows a modal window that lists the markers stored on one map table and lets the player filter,
 * sort, rename, re-icon, cross out and delete them, then write the changes back to the table. Open
 * loads the table into Row objects, each holding the stored marker and an editable clone, and
 * every edit touches only the clone or the Deleted flag until Save. Any edit sets _filterDirty,
 * and the next OnGUI reruns RefreshShown, which recomputes duplicate groups and the filtered,
 * sorted _shown list that DrawList renders. Save re-reads the table, applies only dirty rows by
 * matching each row's original marker, stores the result, updates the player's own map pins, then
 * rebuilds the rows from the saved data. Update closes the window once the table is gone or the
 * player dies or moves more than 6 units away, dropping unsaved edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace NorseSense
{
    /// <summary>
    /// The window counts as open only while _table is set; OnGUI draws nothing and Update only
    /// tidies up when it is null.
    /// </summary>
    internal class MarkerManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it points at the most recently awakened component.
        /// </summary>
        internal static MarkerManager Instance;
        /// <summary>
        /// Reads a flag held in MarkerManagerHooks, which Open sets and Close clears, so other code
        /// can test the window state without a reference to this component.
        /// </summary>
        internal static bool IsOpen { get { return MarkerManagerHooks.WindowOpen; } }

        /// <summary>
        /// The only types a row's icon can cycle through and the only ones with a filter toggle;
        /// clicks step through them in this order, wrapping from Icon4 to Icon0.
        /// </summary>
        private static readonly Minimap.PinType[] EditableIcons =
        {
            Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2, Minimap.PinType.Icon3, Minimap.PinType.Icon4
        };
        /// <summary>
        /// Static, so names learned on one opening are kept for later openings; entries are added
        /// or overwritten and never removed.
        /// </summary>
        private static readonly Dictionary<long, string> KnownNames = new Dictionary<long, string>();

        /// <summary>
        /// Every marker on the table, deleted ones included; _shown is the filtered and sorted view
        /// that DrawList indexes into.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        private List<Row> _shown = new List<Row>();
        /// <summary>
        /// Set by every change to filters, sort or row state; OnGUI rebuilds _shown before drawing
        /// whenever it is true.
        /// </summary>
        private bool _filterDirty = true;

        // Filter state
        private string _search = "";
        /// <summary>
        /// Rows are hidden by their current Edit.Type, so cycling a row's icon into a hidden type
        /// removes it from the list at the next refresh.
        /// </summary>
        private readonly HashSet<Minimap.PinType> _hiddenTypes = new HashSet<Minimap.PinType>();
        private bool _onlyDuplicates, _onlyCrossed, _onlyMine;
        private Sort _sort = Sort.Name;
        /// <summary>
        /// DrawList assumes every row is exactly this tall to work out which rows are visible from
        /// the scroll offset.
        /// </summary>
        private const float RowH = 28f;

        private MapTable _table;
        private bool _canEdit;
        private string _whyReadOnly;
        private string _status = "";
        private long _me;
        private Vector2 _scroll;
        private Rect _window;

        // ---- Lifecycle ----------------------------------------------------

        private void Awake()
        {
            Instance = this;
        }

        private void OnDisable()
        {
            // Closing here clears the hook flag, so IsOpen doesn't stay true after the component
            // stops running.
            if (_table != null) Close();
        }

        internal void Open(MapTable table)
        {
            Player me = Player.m_localPlayer;
            if (me == null || Minimap.instance == null) return;

            string problem;
            // Refuses to open when any reflected game member couldn't be bound, rather than
            // failing partway through drawing.
            if (!Game.Available(out problem))
            {
                Debug.LogError("[Norse Sense] Marker manager unavailable on this game version: " + problem);
                Plugin.Tell("Marker manager", "doesn't work on this game version", Tone.Bad, true);
                return;
            }

            // Per-opening state is reset so filters from a previous table don't carry over; _sort
            // is deliberately left as it was.
            _table = table;
            MarkerManagerHooks.WindowOpen = true;
            _me = me.GetPlayerID();
            // Permission is decided once per opening and not rechecked while the window stays
            // open.
            _canEdit = CheckPermission(table, out _whyReadOnly);
            _search = "";
            _hiddenTypes.Clear();
            _onlyDuplicates = _onlyCrossed = _onlyMine = false;
            _scroll = Vector2.zero;
            _confirmDiscard = false;
            Reload();
            // Set after Reload so the empty-table message reflects the rows just loaded.
            _status = _rows.Count == 0 ? "This table has no markers yet." : "";
        }

        internal void Close()
        {
            // With _table null, OnGUI stops drawing and Update stops the distance check.
            _table = null;
            MarkerManagerHooks.WindowOpen = false;
            _rows.Clear();
            _shown.Clear();
        }

        /// <summary>
        /// Checks run in order: admin or host may always edit; the AdminsOnly setting blocks
        /// everyone else; a ward refusing access at the table blocks even its builder, because that
        /// test comes before the creator test; the builder may edit; otherwise the player needs
        /// access on an enabled ward covering the table. When no ward covers the table and the
        /// player didn't build it, the result is read-only.
        /// </summary>
        private static bool CheckPermission(MapTable table, out string why)
        {
            why = null;
            if (ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost()) return true;
            if (Plugin.ManagerPermission.Value == EditPermission.AdminsOnly)
            {
                why = "Only admins can edit tables on this setting.";
                return false;
            }
            Vector3 pos = table.transform.position;
            if (!PrivateArea.CheckAccess(pos, 0f, false, false)) { why = "A ward covering this table doesn't permit you."; return false; }
            Piece piece = table.GetComponent<Piece>();
            if (piece != null && piece.GetCreator() == Player.m_localPlayer.GetPlayerID()) return true;
            foreach (PrivateArea ward in Game.AllWards())
            {
                // Skips destroyed or disabled wards and wards whose area doesn't contain the
                // table.
                if (ward == null || !Game.WardEnabled(ward) || !Game.WardIsInside(ward, pos, 0f)) continue;
                if (Game.WardHasAccess(ward)) return true;
            }
            why = "You can view this table. To edit, you must have built it or be permitted on a ward covering it.";
            return false;
        }

        // ---- Data ---------------------------------------------------------

        /// <summary>Re-read the table. Pass the data you just saved so we don't round-trip.</summary>
        private void Reload(TableData fromSave = null)
        {
            // Passing fromSave avoids a second Load right after Save; if Load returns null the
            // list stays empty.
            _rows.Clear();
            TableData data = fromSave ?? TableData.Load(_table, Minimap.instance);
            if (data != null)
            {
                // Refreshes names before building rows, so players currently loaded show their
                // real names.
                RememberNames();
                Vector3 here = _table.transform.position;
                foreach (TableMarker m in data.Markers)
                {
                    Row row = new Row();
                    row.Original = m;
                    // Edits go to the clone and Original stays untouched; Dirty compares the two,
                    // and Save matches markers by Original.
                    row.Edit = m.Clone();
                    row.Owner = OwnerName(m.Owner);
                    // Horizontal distance only, ignoring height, computed once at load.
                    row.Distance = Utils.DistanceXZ(m.Pos, here);
                    _rows.Add(row);
                }
            }
            // The new rows are grouped and filtered on the next OnGUI.
            _filterDirty = true;
        }

        private static void RememberNames()
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null) KnownNames[p.GetPlayerID()] = p.GetPlayerName();
            }
        }

        private string OwnerName(long owner)
        {
            // Owner 0 counts as the local player, the same rule Mine uses.
            if (owner == _me || owner == 0) return "You";
            string name;
            if (KnownNames.TryGetValue(owner, out name)) return name;
            // Never seen this session: give them a stable identity so the owner column still
            // tells markers apart.
            return string.Format("Player #{0:0000}", Math.Abs(owner) % 10000);
        }

        // Ours, as OwnerName shows it: our ID or owner 0.
        private bool Mine(Row r) => r.Original.Owner == _me || r.Original.Owner == 0;

        /// <summary>
        /// A destroyed table compares equal to null in Unity, so this branch also resets the hook
        /// flag when the piece is broken.
        /// </summary>
        private void Update()
        {
            // The table is a piece, so it can be broken or walked away from while this is open.
            if (_table == null)
            {
                if (MarkerManagerHooks.WindowOpen) Close();
                return;
            }
            Player me = Player.m_localPlayer;
            // Closing this way skips the unsaved-changes prompt, so pending edits are dropped.
            if (me == null || me.IsDead() || Vector3.Distance(me.transform.position, _table.transform.position) > 6f)
                Close();
        }

        // ---- Filtering -----------------------------------------------------

        private void RefreshShown()
        {
            // Duplicate detection runs over the whole table, not just what’s showing, and it
            // ignores filters.
            float mergeR = Mathf.Max(1f, Plugin.DuplicateMergeDistance.Value);
            // Squared radius lets the distance test avoid a square root; the radius is clamped to
            // at least 1.
            float mergeR2 = mergeR * mergeR;
            // Every row is reset first, so deleted rows end up with Group -1 and Duplicate false.
            foreach (Row r in _rows) { r.Duplicate = false; r.Group = -1; }
            int groups = 0;
            // Greedy clustering in _rows order: each ungrouped row seeds a cluster, and a later
            // row joins only if it has the same type and lies within the radius of every member
            // already added. With radius 5 and same-type markers at x = 0, 4 and 8, the second
            // joins the first, the third is 8 from the first and is left out, then seeds a cluster
            // of its own and stays a non-duplicate.
            for (int i = 0; i < _rows.Count; i++)
            {
                Row a = _rows[i];
                if (a.Deleted || a.Group >= 0) continue;
                List<Row> cluster = new List<Row> { a };
                for (int j = i + 1; j < _rows.Count; j++)
                {
                    Row b = _rows[j];
                    if (b.Deleted || b.Group >= 0) continue;
                    // Compares the edited type, so changing a row's icon can move it into or out
                    // of a group.
                    if (a.Edit.Type != b.Edit.Type) continue;
                    if (!cluster.All(c => (c.Edit.Pos - b.Edit.Pos).sqrMagnitude <= mergeR2)) continue;
                    cluster.Add(b);
                }
                // A lone seed keeps Group -1 and isn't flagged.
                if (cluster.Count >= 2)
                {
                    foreach (Row r in cluster) { r.Group = groups; r.Duplicate = true; }
                    groups++;
                }
            }

            // The search is trimmed and case-insensitive, and matches either the name or the owner
            // label; an empty search matches every row.
            string search = _search.Trim().ToLowerInvariant();
            // Deleted rows aren't filtered out; they stay listed so they can be restored.
            IEnumerable<Row> q = _rows.Where(r =>
                !_hiddenTypes.Contains(r.Edit.Type)
                && (!_onlyDuplicates || r.Duplicate)
                && (!_onlyCrossed || r.Edit.Checked)
                && (!_onlyMine || Mine(r))
                && (search.Length == 0
                    || (r.Edit.Name ?? "").ToLowerInvariant().Contains(search)
                    || r.Owner.ToLowerInvariant().Contains(search)));

            // Duplicate mode ignores _sort and keeps groups together in discovery order, with the
            // player's own markers first; OrderBy is stable, so ties keep _rows order.
            if (_onlyDuplicates)
            {
                q = q.OrderBy(r => r.Group).ThenBy(r => Mine(r) ? 0 : 1);
            }
            else
            {
                switch (_sort)
                {
                    case Sort.Distance: q = q.OrderBy(r => r.Distance); break;
                    case Sort.Owner: q = q.OrderBy(r => r.Owner).ThenBy(r => r.Edit.Name); break;
                    case Sort.Icon: q = q.OrderBy(r => r.Edit.Type).ThenBy(r => r.Edit.Name); break;
                    // Name sort puts named markers first, alphabetically, and unnamed ones last.
                    default: q = q.OrderBy(r => string.IsNullOrEmpty(r.Edit.Name) ? 1 : 0).ThenBy(r => r.Edit.Name); break;
                }
            }
            // Materialised once, so every draw in the frame indexes the same fixed list.
            _shown = q.ToList();
            _filterDirty = false;
        }

        // ---- Saving --------------------------------------------------------

        private void Save()
        {
            Minimap map = Minimap.instance;
            // Re-reads the table rather than reusing the snapshot, so markers others saved since
            // opening survive and only dirty rows overwrite their own entries.
            TableData data = TableData.Load(_table, map);
            if (data == null) { _status = "Couldn't read the table, nothing saved."; return; }

            int done = 0, vanished = 0;
            foreach (Row row in _rows.Where(r => r.Dirty))
            {
                // Matching uses Original, the state at load, so edited names or types don't stop
                // the marker from being found.
                TableMarker m = data.Markers.FirstOrDefault(x => x.SameMarker(row.Original));
                // A marker already gone from the table is counted and skipped, not re-added.
                if (m == null) { vanished++; continue; }
                // Only name, type and crossed state are copied back; the position is never
                // changed.
                if (row.Deleted) data.Markers.Remove(m);
                else { m.Name = row.Edit.Name; m.Type = row.Edit.Type; m.Checked = row.Edit.Checked; }
                done++;
            }

            // Nothing is written when no dirty row was found, so a save in which every change
            // vanished leaves the table untouched.
            if (done > 0)
            {
                data.Save(_table);
                // Must run before Reload(data), because it reads dirty flags from the current
                // rows, which Reload replaces.
                ApplyToOwnMarkers(map);
                map.AddSharedMapData(data.Write());
            }

            // For example, 3 dirty rows with 1 gone gives "Saved 2 change(s) to the table. 1
            // marker(s) were already removed by someone else."
            _status = string.Format("Saved {0} change(s) to the table.", done) + (vanished > 0
                ? string.Format(" {0} marker(s) were already removed by someone else.", vanished) : "");
            // Rebuilding from the saved data clears dirty flags and selection, and makes the saved
            // markers the new originals.
            Reload(data);
        }

        /// <summary>
        /// After editing our own markers, also rewrite the matching pins the map is holding, so
        /// the map shows the new name and icon.
        /// </summary>
        private void ApplyToOwnMarkers(Minimap map)
        {
            List<Minimap.PinData> pins = Game.Pins(map);
            foreach (Row row in _rows.Where(r => r.Dirty && Mine(r)))
            {
                // Takes the first pin with owner ID 0 within 1 unit of the original position
                // (squared distance ≤ 1); if none is found, that row's map pin is left alone.
                Minimap.PinData pin = pins.FirstOrDefault(p => p.m_ownerID == 0 && (p.m_pos - row.Original.Pos).sqrMagnitude <= 1f);
                if (pin == null) continue;
                // The pin is removed and, unless the row is deleted, re-added with the edited
                // name, type and crossed state, owner 0.
                map.RemovePin(pin);
                if (!row.Deleted) map.AddPin(row.Edit.Pos, row.Edit.Type, row.Edit.Name, true, row.Edit.Checked, 0L, default(Splatform.PlatformUserID));
            }
        }

        /// <summary>
        /// Scans all rows on each read; RequestClose and the footer read it every GUI pass.
        /// </summary>
        private bool AnyDirty { get { return _rows.Any(r => r.Dirty); } }

        /// <summary>
        /// Armed by the first close request while edits are pending; the footer then shows the
        /// discard prompt until the player chooses. Open and "Keep editing" clear it.
        /// </summary>
        private bool _confirmDiscard;

        private void RequestClose()
        {
            // The first request with unsaved edits only arms the prompt; a second Esc or X closes
            // anyway.
            if (AnyDirty && !_confirmDiscard) { _confirmDiscard = true; return; }
            Close();
        }

        // ---- GUI -----------------------------------------------------------

        // Styles are built lazily; GUI.skin isn’t available outside OnGUI.
        private GUIStyle _label, _header, _small, _rowStyle;

        /// <summary>
        /// Refresh happens at the start of an event, never during drawing, so the whole pass draws
        /// one consistent _shown list.
        /// </summary>
        private void OnGUI()
        {
            if (_table == null) return;
            if (_filterDirty) RefreshShown();

            // The skin is swapped only for this window and restored in finally, so a drawing
            // exception doesn't leave the custom skin active for other GUI code.
            GUISkin old = GUI.skin;
            GUI.skin = Ui.Skin;
            try { DrawWindow(); }
            finally { GUI.skin = old; }
        }

        private void DrawWindow()
        {
            InitStyles();

            // Esc closes, even while a name field is focused.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                // Using the event stops a focused text field or other handlers from also acting on
                // Esc.
                Event.current.Use();
                RequestClose();
                // If RequestClose just closed the window, nothing more is drawn this event.
                if (_table == null) return;
            }

            float sw, sh;
            // sw and sh are the scaled screen size; the returned matrix is restored after drawing.
            Matrix4x4 saved = Ui.BeginScaled(out sw, out sh);
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            // Dims the whole screen behind the window.
            GUI.DrawTexture(new Rect(0, 0, sw, sh), Texture2D.whiteTexture);
            GUI.color = Color.white;

            // Capped at 980 by 720 and kept at least 20 from each screen edge, then centred.
            float w = Mathf.Min(980f, sw - 40f), h = Mathf.Min(720f, sh - 40f);
            _window = new Rect((sw - w) / 2f, (sh - h) / 2f, w, h);
            Ui.Window(_window);

            // The inset panel starts below the header, which is 20 taller when the read-only
            // notice is shown.
            float titleH = HeaderHeight;
            Ui.Inset(new Rect(_window.x + 10f, _window.y + 10f + titleH, w - 20f, h - 20f - titleH));

            GUILayout.BeginArea(new Rect(_window.x + 16f, _window.y + 12f, w - 32f, h - 24f));
            DrawHeader();
            GUILayout.Space(8f);
            DrawFilters();
            // 214 is reserved for the header, filters and footer; DrawList takes a further 24 for
            // its column header.
            DrawList(w - 32f, h - 24f - 214f);
            DrawFooter();
            GUILayout.EndArea();

            GUI.matrix = saved;
        }

        private void InitStyles()
        {
            // Built once, on the first call, which comes from OnGUI where the skin exists.
            if (_label != null) return;
            _label = new GUIStyle(Ui.Text) { fontSize = 14 };
            _small = new GUIStyle(Ui.Small) { fontSize = 13 };
            _small.normal.textColor = new Color(0.86f, 0.80f, 0.70f);
            _header = new GUIStyle(Ui.Title) { fontSize = 22, fixedHeight = 30f };
            _rowStyle = new GUIStyle(Ui.Skin.textField) { fontSize = 14, alignment = TextAnchor.MiddleLeft };
        }

        private void DrawHeader()
        {
            GUILayout.BeginHorizontal();
            // Deleted rows count as unsaved but not as markers, so deleting 2 of 10 shows "8
            // markers, 2 unsaved".
            int dirty = _rows.Count(r => r.Dirty);
            Ui.Label(GUILayoutUtility.GetRect(new GUIContent("Map table markers"), _header), "Map table markers", _header);
            GUILayout.Space(12f);
            string count = string.Format("{0} markers{1}", _rows.Count(r => !r.Deleted),
                dirty > 0 ? string.Format(", <color={0}>{1} unsaved</color>", "#f0b04a", dirty) : "");
            Ui.Label(GUILayoutUtility.GetRect(new GUIContent(count), _small, GUILayout.Height(30f)), count, _small);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("X", GUILayout.Width(32f), GUILayout.Height(RowH))) RequestClose();
            GUILayout.EndHorizontal();
            if (!_canEdit)
            {
                string notice = "<color=#f0b04a>" + _whyReadOnly + "</color>";
                Ui.Label(GUILayoutUtility.GetRect(new GUIContent(notice), _small, GUILayout.Height(20f)), notice, _small);
            }
        }

        /// <summary>
        /// Has to match what DrawHeader draws: a 32-high title row, plus 20 for the notice line
        /// when read-only.
        /// </summary>
        private float HeaderHeight { get { return 32f + (_canEdit ? 0f : 20f); } }

        private void DrawFilters()
        {
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", _label, GUILayout.Width(52f));
            string s = GUILayout.TextField(_search, _rowStyle, GUILayout.Width(240f), GUILayout.Height(26f));
            // Only a real change to the text triggers a refresh.
            if (s != _search) { _search = s; _filterDirty = true; }
            GUILayout.Space(10f);

            // Icon toggles: show/hide each kind.
            foreach (Minimap.PinType type in EditableIcons)
            {
                bool off = _hiddenTypes.Contains(type);
                GUI.color = off ? new Color(1f, 1f, 1f, 0.3f) : Color.white;
                // The button has no content; the icon is drawn over its rect afterwards, faded to
                // 30% when that type is hidden.
                if (GUILayout.Button(GUIContent.none, GUILayout.Width(30f), GUILayout.Height(26f)))
                {
                    if (off) _hiddenTypes.Remove(type); else _hiddenTypes.Add(type);
                    _filterDirty = true;
                }
                DrawIcon(GUILayoutUtility.GetLastRect(), type);
                GUI.color = Color.white;
            }

            GUILayout.FlexibleSpace();
            GUILayout.Label("Sort", _label, GUILayout.Width(34f));
            // In duplicate mode the button reads "By group" and clicks are ignored, since grouping
            // decides the order there.
            if (GUILayout.Button(_onlyDuplicates ? "By group" : _sort.ToString(), GUILayout.Width(90f), GUILayout.Height(26f)) && !_onlyDuplicates)
            {
                // Cycles Name, Distance, Owner, Icon and back, relying on the enum values 0 to 3.
                _sort = (Sort)(((int)_sort + 1) % 4);
                _filterDirty = true;
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Counts duplicates over the whole table; the label shows the configured distance,
            // while grouping clamps it to at least 1.
            Toggle(ref _onlyDuplicates, string.Format("Possible duplicates ({0}, within {1:0} m)", _rows.Count(r => r.Duplicate), Plugin.DuplicateMergeDistance.Value));
            Toggle(ref _onlyCrossed, "Crossed out");
            Toggle(ref _onlyMine, "Mine");
            GUILayout.FlexibleSpace();
            GUILayout.Label(string.Format("Showing {0}", _shown.Count), _small);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Writes through the ref and marks a refresh only on change; shared by the three filter
        /// flags.
        /// </summary>
        private void Toggle(ref bool value, string text)
        {
            bool now = GUILayout.Toggle(value, " " + text, GUILayout.Height(24f));
            if (now != value) { value = now; _filterDirty = true; }
            GUILayout.Space(12f);
        }

        private void DrawList(float width, float height)
        {
            const float iconW = 30f, ownerW = 120f, distW = 70f;
            GUILayout.Space(4f);
            Rect head = GUILayoutUtility.GetRect(width, 20f);
            float x = head.x + iconW + 32f;
            // The name column takes whatever is left after the fixed columns and 380 on the right,
            // the same reservation DrawRow uses. At full size width is 948, so the name column is
            // 948 − 20 − 30 − 32 − 380 = 486.
            float nameW = width - 20f - iconW - 32f - 380f;
            GUI.Label(new Rect(x, head.y, nameW, 20f), "Name", _small);
            GUI.Label(new Rect(x + nameW + 8f, head.y, ownerW, 20f), "Placed by", _small);
            GUI.Label(new Rect(x + nameW + ownerW + 12f, head.y, distW, 20f), "Distance", _small);
            Ui.Divider(head.x, head.yMax, width - 20f);

            height -= 24f;
            Rect view = GUILayoutUtility.GetRect(width, height);
            // Content height comes from the row count; 20 is left for the scrollbar.
            float contentH = _shown.Count * RowH;
            _scroll = GUI.BeginScrollView(view, _scroll, new Rect(0, 0, width - 20f, contentH));
            // Only visible rows are drawn. With a scroll of 140 and height 400 the first row is 5
            // and the last is min(count, 5 + 14 + 2); the 2 extra rows cover partly visible rows
            // at the edges.
            int firstVisible = Mathf.Max(0, (int)(_scroll.y / RowH));
            int lastVisible = Mathf.Min(_shown.Count, firstVisible + (int)(height / RowH) + 2);
            int previousGroup = int.MinValue;
            for (int i = firstVisible; i < lastVisible; i++)
            {
                Row row = _shown[i];
                // Rows sit at absolute positions inside the scroll content, so skipped rows leave
                // their space.
                float y = i * RowH;

                // Tint the selection, and in duplicates mode divide the list into groups.
                Color bg = row.Selected ? new Color(Ui.GoldColor.r, Ui.GoldColor.g, Ui.GoldColor.b, 0.14f)
                    : (i % 2 == 0 ? new Color(1f, 0.95f, 0.85f, 0.04f) : Color.clear);
                if (bg.a > 0f)
                {
                    GUI.color = bg;
                    GUI.DrawTexture(new Rect(0, y, width - 20f, RowH), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }
                // A divider is drawn where the group changes, but never above the first drawn row.
                if (_onlyDuplicates && row.Group != previousGroup && i > firstVisible)
                {
                    GUI.color = new Color(Ui.GoldColor.r, Ui.GoldColor.g, Ui.GoldColor.b, 0.5f);
                    GUI.DrawTexture(new Rect(0, y, width - 20f, 1f), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }
                previousGroup = row.Group;

                DrawRow(row, y, width - 20f);
            }
            GUI.EndScrollView();
        }

        private void DrawRow(Row row, float y, float width)
        {
            float x = 4f;
            // Disabled controls make the row inert for read-only players; GUI.enabled is restored
            // after each control so labels and icons draw at full strength.
            GUI.enabled = _canEdit;
            row.Selected = GUI.Toggle(new Rect(x, y + 4f, 20f, 20f), row.Selected, GUIContent.none);
            x += 26f;

            // Clicking the icon steps to the next type.
            Rect iconRect = new Rect(x, y + 2f, 24f, 24f);
            bool editableIcon = Array.IndexOf(EditableIcons, row.Edit.Type) >= 0;
            // An invisible, unstyled button over the icon; clicks are ignored for types outside
            // EditableIcons and for deleted rows.
            if (GUI.Button(iconRect, GUIContent.none, GUIStyle.none) && editableIcon && !row.Deleted)
            {
                int at = Array.IndexOf(EditableIcons, row.Edit.Type);
                // For example, Icon4 is at index 4, and (4 + 1) % 5 = 0 gives Icon0.
                row.Edit.Type = EditableIcons[(at + 1) % EditableIcons.Length];
                // A type change can alter duplicate groups and the icon filter, so a refresh is
                // needed.
                _filterDirty = true;
            }
            GUI.enabled = true;
            GUI.color = row.Deleted ? new Color(1f, 1f, 1f, 0.3f) : Color.white;
            DrawIcon(iconRect, row.Edit.Type);
            GUI.color = Color.white;
            x += 32f;

            const float checkW = 94f, delW = 72f, distW = 70f, ownerW = 120f;
            // Same 380 reservation as the column header; here x is 62, which is 4 + 26 + 32.
            float nameW = width - x - 380f;
            if (row.Deleted)
            {
                // Escape keeps rich-text tags in a name from altering the grey label.
                GUI.Label(new Rect(x, y, nameW, RowH), "<color=#7d7366>" + Escape(row.Edit.Name) + "  (deleted)</color>", _label);
            }
            else
            {
                GUI.enabled = _canEdit;
                string name = row.Edit.Name ?? "";
                // The length limit is at least 40 and never shorter than the current name, so
                // existing long names aren't cut.
                string edited = GUI.TextField(new Rect(x, y + 2f, nameW, 24f), name, Mathf.Max(40, name.Length), _rowStyle);
                // Name edits don't set _filterDirty, so the list isn't re-sorted or re-filtered
                // while typing; the next refresh from any other change picks the new name up.
                if (edited != row.Edit.Name) row.Edit.Name = edited;
                GUI.enabled = true;
            }
            x += nameW + 8f;
            GUI.Label(new Rect(x, y, ownerW, RowH), row.Owner, _small);
            x += ownerW + 4f;
            GUI.Label(new Rect(x, y, distW, RowH), string.Format("{0:0} m", row.Distance), _small);
            x += distW + 2f;

            // Crossing out is disabled on deleted rows.
            GUI.enabled = _canEdit && !row.Deleted;
            bool crossed = GUI.Toggle(new Rect(x, y + 4f, checkW - 4f, 20f), row.Edit.Checked, " Crossed");
            if (crossed != row.Edit.Checked) { row.Edit.Checked = crossed; _filterDirty = true; }
            x += checkW;

            GUI.enabled = _canEdit;
            // Toggles the deletion mark; nothing is removed from the table until Save.
            if (GUI.Button(new Rect(x, y + 2f, delW, 24f), row.Deleted ? "Restore" : "Delete"))
            {
                row.Deleted = !row.Deleted;
                _filterDirty = true;
            }
            GUI.enabled = true;

            // A gold bar marks edited rows; deleted rows show their state in the label instead.
            if (row.Dirty && !row.Deleted)
            {
                GUI.color = Ui.GoldColor;
                GUI.DrawTexture(new Rect(0, y + 4f, 3f, 20f), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
        }

        private void DrawFooter()
        {
            GUILayout.Space(6f);
            // The whole bulk row, selection buttons included, is disabled when read-only.
            GUI.enabled = _canEdit;
            GUILayout.BeginHorizontal();
            int selected = _rows.Count(r => r.Selected);
            // "Select shown" selects only filtered rows, but "Select none" clears every row;
            // selection survives filter changes, so bulk actions also reach selected rows that are
            // currently hidden.
            if (GUILayout.Button("Select shown", GUILayout.Height(RowH))) foreach (Row r in _shown) r.Selected = true;
            if (GUILayout.Button("Select none", GUILayout.Height(RowH))) foreach (Row r in _rows) r.Selected = false;
            GUILayout.Space(10f);
            if (GUILayout.Button(string.Format("Cross out ({0})", selected), GUILayout.Height(RowH))) Bulk(r => r.Edit.Checked = true);
            if (GUILayout.Button(string.Format("Uncross ({0})", selected), GUILayout.Height(RowH))) Bulk(r => r.Edit.Checked = false);
            if (GUILayout.Button(string.Format("Delete ({0})", selected), GUILayout.Height(RowH))) Bulk(r => r.Deleted = true);
            GUILayout.Space(10f);
            if (GUILayout.Button("Keep one per duplicate group", GUILayout.Height(RowH))) MergeDuplicates();
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // The prompt replaces the status and save buttons until the player chooses.
            if (_confirmDiscard)
            {
                GUILayout.Label("<color=#f0b04a>You have unsaved changes.</color>", _label);
                // Re-enabled because GUI.enabled was left tied to _canEdit by the row above.
                GUI.enabled = true;
                if (GUILayout.Button("Discard and close", GUILayout.Width(160f), GUILayout.Height(32f))) Close();
                if (GUILayout.Button("Keep editing", GUILayout.Width(130f), GUILayout.Height(32f))) _confirmDiscard = false;
            }
            else
            {
                GUILayout.Label(_status, _small);
                GUILayout.FlexibleSpace();
                // Undo and Save are enabled only when editing is allowed and some row differs.
                GUI.enabled = _canEdit && AnyDirty;
                // Re-reading the table drops every edit and the selection, and picks up changes
                // others saved.
                if (GUILayout.Button("Undo all", GUILayout.Width(100f), GUILayout.Height(32f))) Reload(null);
                if (GUILayout.Button("<b>Save to table</b>", GUILayout.Width(160f), GUILayout.Height(32f))) Save();
                GUI.enabled = true;
                if (GUILayout.Button("Close", GUILayout.Width(90f), GUILayout.Height(32f))) RequestClose();
            }
            GUILayout.EndHorizontal();
            GUI.enabled = true;
        }

        private void Bulk(Action<Row> action)
        {
            // Runs over _rows, not _shown, so hidden selected rows are affected too.
            foreach (Row r in _rows.Where(r => r.Selected)) action(r);
            _filterDirty = true;
        }

        /// <summary>
        /// Uses the groups from the last RefreshShown. In each group it keeps the player's own
        /// marker first, then a named one over an unnamed one, with ties going to _rows order, and
        /// marks the rest deleted without saving. A group holding another player's named marker and
        /// your unnamed one keeps yours.
        /// </summary>
        private void MergeDuplicates()
        {
            int removed = 0;
            foreach (IGrouping<int, Row> group in _rows.Where(r => r.Duplicate && !r.Deleted).GroupBy(r => r.Group))
            {
                Row keep = group.OrderBy(r => Mine(r) ? 0 : 1).ThenBy(r => string.IsNullOrEmpty(r.Edit.Name) ? 1 : 0).First();
                foreach (Row r in group)
                {
                    if (r == keep) continue;
                    r.Deleted = true;
                    removed++;
                }
            }
            _status = removed > 0
                ? string.Format("Marked {0} duplicate(s) for deletion. Review, then Save.", removed)
                : "No duplicates found.";
            _filterDirty = true;
        }

        // ---- Icons ----------------------------------------------------------

        private static void DrawIcon(Rect rect, Minimap.PinType type)
        {
            Minimap map = Minimap.instance;
            Sprite sprite = map != null ? Game.GetSprite(map, type) : null;
            if (sprite == null) return;
            Rect r = sprite.textureRect;
            Texture2D tex = sprite.texture;
            // textureRect is in atlas pixels, so dividing by the texture size gives 0–1
            // coordinates: x 64 and width 32 in a 256-wide texture give u 0.25 and width 0.125.
            Rect uv = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);
            // Inset by 2 on every side of the target rect.
            GUI.DrawTextureWithTexCoords(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f), tex, uv);
        }

        /// <summary>
        /// Angle brackets become look-alike characters, so user-entered names can't inject
        /// rich-text tags.
        /// </summary>
        private static string Escape(string s) { return (s ?? "").Replace("<", "‹").Replace(">", "›"); }

        // ---- Game internals -------------------------------------------------

        private static class Game
        {
            /// <summary>
            /// Returns false with the innermost exception's message if reading any bound member
            /// throws.
            /// </summary>
            internal static bool Available(out string error)
            {
                error = null;
                try
                {
                    return GetSprite != null && Pins != null && AllWards != null
                        && WardEnabled != null && WardIsInside != null && WardHasAccess != null;
                }
                catch (Exception e)
                {
                    error = (e.InnerException ?? e).Message;
                    return false;
                }
            }

            /// <summary>
            /// Bound by name to Minimap's non-public GetSprite, used for every icon drawn here.
            /// </summary>
            internal static readonly Func<Minimap, Minimap.PinType, Sprite> GetSprite =
                AccessTools.MethodDelegate<Func<Minimap, Minimap.PinType, Sprite>>(AccessTools.Method(typeof(Minimap), "GetSprite"));

            /// <summary>
            /// Reference to the map's pin list, searched by ApplyToOwnMarkers.
            /// </summary>
            internal static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
                AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

            /// <summary>
            /// Static list of every ward, scanned by CheckPermission.
            /// </summary>
            internal static readonly AccessTools.FieldRef<List<PrivateArea>> AllWards =
                AccessTools.StaticFieldRefAccess<List<PrivateArea>>(AccessTools.Field(typeof(PrivateArea), "m_allAreas"));

            internal static readonly Func<PrivateArea, bool> WardEnabled =
                AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"));

            internal static readonly Func<PrivateArea, Vector3, float, bool> WardIsInside =
                AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), "IsInside"));

            internal static readonly Func<PrivateArea, bool> WardHasAccess =
                AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "HaveLocalAccess"));
        }

        /// <summary>
        /// One table marker plus its edit, selection and duplicate state for this window.
        /// </summary>
        private class Row
        {
            public TableMarker Original;
            public TableMarker Edit;
            public bool Deleted;
            public bool Selected;
            public bool Duplicate;
            /// <summary>
            /// -1 when the row belongs to no duplicate cluster.
            /// </summary>
            public int Group;
            /// <summary>
            /// Display label from OwnerName, fixed at load; used for sorting and search.
            /// </summary>
            public string Owner;
            public float Distance;

            /// <summary>
            /// A deleted row always counts as dirty, even if its content is unchanged.
            /// </summary>
            public bool Dirty { get { return Deleted || !Edit.SameContent(Original); } }
        }

        /// <summary>
        /// Values 0 to 3 are relied on by the sort button's modulo cycling.
        /// </summary>
        private enum Sort
        {
            Name = 0,
            Distance = 1,
            Owner = 2,
            Icon = 3
        }
    }
}
