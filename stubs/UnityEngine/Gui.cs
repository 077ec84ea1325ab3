// Stand-in for the game engine: immediate-mode GUI (GUI, GUILayout, styles, events), the OnGUI phase and the record of what it drew (not the real engine).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }

    public partial class Event
    {
        public static Event current;
        public EventType type;
        public int button;
        public KeyCode keyCode;
        public char character;
        public Vector2 delta;
        internal Vector2 screenMouse; // GUI screen space: pixels, y down
        // Follows GUI.matrix and the open clips, areas and scroll views, as the engine does.
        public Vector2 mousePosition { get { return GUI.ToLocal(screenMouse); } }
        public void Use() { type = EventType.Used; }
    }

    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
        internal RectOffset Copy() { return new RectOffset(left, right, top, bottom); }
    }

    public partial class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
        internal GUIStyleState Copy() { return new GUIStyleState { textColor = textColor, background = background }; }
    }

    public partial class Font : Object { }

    public partial class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none { get { return new GUIContent(""); } }
    }

    public partial class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset(), overflow = new RectOffset();
        public Font font;
        public int fontSize;
        public bool richText, wordWrap;
        public TextAnchor alignment;
        public float fixedWidth, fixedHeight;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); padding = other.padding.Copy(); margin = other.margin.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; richText = other.richText; wordWrap = other.wordWrap;
            alignment = other.alignment; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        public static GUIStyle none { get { return new GUIStyle(); } }

        // Text measured from its length: half the font size per character, 1.25 font sizes per line.
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content == null ? "" : GUI.Shown(content.text, this);
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            float size = fontSize > 0 ? fontSize : GUI.DefaultFontSize;
            return new Vector2(fixedWidth > 0f ? fixedWidth : longest * size * 0.5f + padding.horizontal,
                fixedHeight > 0f ? fixedHeight : lines.Length * size * 1.25f + padding.vertical);
        }

        // Draws the state's background; the text of this form is not kept (labels are).
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            Texture2D bg = (on ? onNormal : normal).background;
            if (bg != null) GUI.Record("Texture", null, position, on, bg);
        }

        public void Draw(Rect position, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            Draw(position, isHover, isActive, on, hasKeyboardFocus);
        }
    }

    public partial class GUISkin : Object
    {
        public Font font;
        public GUIStyle label, button, textField, toggle, box, verticalScrollbar, verticalScrollbarThumb;

        // Instantiate gives the copy its own styles.
        internal override void OnClone()
        {
            GUIStyle Copy(GUIStyle s) { return s == null ? null : new GUIStyle(s); }
            label = Copy(label); button = Copy(button); textField = Copy(textField); toggle = Copy(toggle); box = Copy(box);
            verticalScrollbar = Copy(verticalScrollbar); verticalScrollbarThumb = Copy(verticalScrollbarThumb);
        }
    }

    public partial class GUILayoutOption
    {
        internal bool height;
        internal float value;
    }

    public static partial class GUI
    {
        internal const float DefaultFontSize = 13f;
        static GUISkin _skin, _default;
        public static Color color = Color.white;
        public static bool enabled = true;
        public static Matrix4x4 matrix = Matrix4x4.identity;

        public static GUISkin skin
        {
            get { return (object)_skin != null ? _skin : Default; }
            set { _skin = value; }
        }

        /// <summary>
        /// This fallback skin has only hand-set paddings, margins and white text, with no
        /// background textures. Its styles therefore record nothing in GUIStyle.Draw. Unity's
        /// built-in skin comes with its own textures and metrics.
        /// </summary>
        static GUISkin Default
        {
            get
            {
                if (!Object.IsNull(_default)) return _default;
                _default = new GUISkin { name = "Default" };
                _default.label = new GUIStyle { padding = new RectOffset(2, 2, 1, 2), margin = new RectOffset(4, 4, 2, 2) };
                _default.button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 3, 3), alignment = TextAnchor.MiddleCenter };
                _default.textField = new GUIStyle { padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 2, 2) };
                _default.toggle = new GUIStyle { padding = new RectOffset(15, 0, 3, 0), margin = new RectOffset(4, 4, 2, 2) };
                _default.box = new GUIStyle { padding = new RectOffset(4, 4, 4, 4), margin = new RectOffset(4, 4, 4, 4), alignment = TextAnchor.UpperLeft };
                _default.verticalScrollbar = new GUIStyle { fixedWidth = 15f };
                _default.verticalScrollbarThumb = new GUIStyle { fixedWidth = 15f };
                foreach (GUIStyle s in new[] { _default.label, _default.button, _default.textField, _default.toggle, _default.box })
                    s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor =
                        s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = Color.white;
                return _default;
            }
        }

        // Clips (BeginClip, areas, scroll views): the visible part in screen pixels and the GUI-space origin of local coordinates.
        internal struct Clip { public Rect screen; public Vector2 offset; }
        internal static readonly List<Clip> Clips = new List<Clip>();

        internal static void ResetState()
        {
            matrix = Matrix4x4.identity; color = Color.white; enabled = true; _skin = null; Clips.Clear();
        }

        static Vector2 Offset { get { return Clips.Count > 0 ? Clips[Clips.Count - 1].offset : Vector2.zero; } }

        internal static Rect ToScreen(Rect r)
        {
            Vector2 o = Offset;
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x + o.x, r.y + o.y, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(r.xMax + o.x, r.yMax + o.y, 0f));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        internal static Vector2 ToLocal(Vector2 screen)
        {
            Vector3 p = matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
            Vector2 o = Offset;
            return new Vector2(p.x - o.x, p.y - o.y);
        }

        static Rect Visible(Rect screen)
        {
            if (Clips.Count == 0) return screen;
            Rect c = Clips[Clips.Count - 1].screen;
            return Rect.MinMaxRect(Mathf.Max(c.xMin, screen.xMin), Mathf.Max(c.yMin, screen.yMin),
                Mathf.Max(Mathf.Max(c.xMin, screen.xMin), Mathf.Min(c.xMax, screen.xMax)),
                Mathf.Max(Mathf.Max(c.yMin, screen.yMin), Mathf.Min(c.yMax, screen.yMax)));
        }

        internal static void PushClip(Rect local, Vector2 contentOrigin)
        {
            Rect screen = Visible(ToScreen(local));
            Clips.Add(new Clip { screen = screen, offset = Offset + contentOrigin });
        }

        internal static void PopClip() { if (Clips.Count > 0) Clips.RemoveAt(Clips.Count - 1); }

        static readonly Regex Tags = new Regex("</?(?:b|i|color|size|material|quad)(?:[= ][^>]*)?>");

        internal static string Shown(string text, GUIStyle style)
        {
            text = text ?? "";
            return style != null && style.richText && text.IndexOf('<') >= 0 ? Tags.Replace(text, "") : text;
        }

        // Kept on Repaint only, with the rect on the screen (matrix and clips applied); nothing if clipped away.
        internal static void Record(string kind, string text, Rect local, bool on, Texture image = null)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Rect r = Visible(ToScreen(local));
            if (r.width <= 0f || r.height <= 0f) return;
            GUIPhase.Drawing.Add(new Drawn { Kind = kind, Text = text, Rect = r, On = on, Image = image });
        }

        static bool Hit(Rect local)
        {
            Event e = Event.current;
            return local.Contains(e.mousePosition) && (Clips.Count == 0 || Clips[Clips.Count - 1].screen.Contains(e.screenMouse));
        }

        /// <summary>
        /// A control here fires on the mouse-down inside its rect, and that same event is used up.
        /// Unity's buttons and toggles take the press on mouse-down and report the click on the
        /// following mouse-up over the same control.
        /// </summary>
        static bool Pressed(Rect r)
        {
            Event e = Event.current;
            if (!enabled || e.type != EventType.MouseDown || !Hit(r)) return false;
            e.Use();
            return true;
        }

        public static void Label(Rect position, string text, GUIStyle style) { Record("Label", Shown(text, style), position, false); }

        public static bool Button(Rect position, string text) { return DoButton(position, text, skin.button); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return DoButton(position, content.text, style); }

        internal static bool DoButton(Rect position, string text, GUIStyle style)
        {
            GUIPhase.NextId();
            bool clicked = Pressed(position);
            Record("Button", Shown(text, style), position, false);
            return clicked;
        }

        public static bool Toggle(Rect position, bool value, string text) { return DoToggle(position, value, text, skin.toggle); }
        public static bool Toggle(Rect position, bool value, GUIContent content) { return DoToggle(position, value, content.text, skin.toggle); }

        internal static bool DoToggle(Rect position, bool value, string text, GUIStyle style)
        {
            GUIPhase.NextId();
            if (Pressed(position)) value = !value;
            Record("Toggle", Shown(text, style), position, value);
            return value;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) { return DoTextField(position, text, maxLength, style); }

        // A mouse-down focuses the field; KeyDown events type into the focused one (Backspace deletes).
        internal static string DoTextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = GUIPhase.NextId();
            text = text ?? "";
            Event e = Event.current;
            if (Pressed(position)) GUIPhase.Focus(id);
            else if (enabled && e.type == EventType.KeyDown && GUIPhase.HasFocus(id))
            {
                if (e.keyCode == KeyCode.Backspace || e.character == '\b')
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (e.character >= ' ')
                {
                    if (maxLength <= 0 || text.Length < maxLength) text += e.character;
                    e.Use();
                }
            }
            Record("TextField", Shown(text, style), position, GUIPhase.HasFocus(id));
            return text;
        }

        public static void DrawTexture(Rect position, Texture image) { Record("Texture", null, position, false, image); }
        /// <summary>
        /// The texCoords and alphaBlend arguments are ignored, and the entry records the whole
        /// texture. Unity draws only the given part of the texture and honours the blending flag.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { Record("Texture", null, position, false, image); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { Record("Texture", null, position, false, image); }

        public static void BeginClip(Rect position) { PushClip(position, position.position); }
        public static void EndClip() { PopClip(); }

        // The wheel scrolls the view under the mouse; the position is kept inside the content.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Event e = Event.current;
            if (e.type != EventType.Layout)
            {
                if (e.type == EventType.ScrollWheel && Hit(position)) { scrollPosition += e.delta * 10f; e.Use(); }
                // No scrollbars are drawn or dragged here; the position moves only by the wheel,
                // 10 pixels per unit of delta, and is clamped to the content. Unity shows
                // scrollbars when the content overflows the view.
                scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
                scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            }
            PushClip(position, position.position - viewRect.position - scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView() { PopClip(); }
    }

    // GUILayout's flow: the Layout event records each group's entries and sizes, then arranges them;
    // the other events of the frame walk the same entries and get their rects.
    internal sealed partial class LayoutEntry
    {
        public bool group, horizontal, flexible, fixedW, fixedH, stretch;
        public float w, h;
        public RectOffset margin = new RectOffset();
        public Rect rect;
        public List<LayoutEntry> children;
        public int cursor;
        public float flowX, flowY;

        public static LayoutEntry Group(bool horizontal) { return new LayoutEntry { group = true, horizontal = horizontal, stretch = true, children = new List<LayoutEntry>() }; }

        public void Measure()
        {
            if (!group) return;
            float sum = 0f, most = 0f;
            LayoutEntry prev = null;
            foreach (LayoutEntry c in children)
            {
                c.Measure();
                sum += (horizontal ? c.w : c.h) + Gap(prev, c);
                most = Mathf.Max(most, horizontal ? c.h : c.w);
                prev = c;
            }
            if (!fixedW) w = horizontal ? sum : most;
            if (!fixedH) h = horizontal ? most : sum;
        }

        float Gap(LayoutEntry a, LayoutEntry b)
        {
            if (a == null) return 0f;
            return horizontal ? Mathf.Max(a.margin.right, b.margin.left) : Mathf.Max(a.margin.bottom, b.margin.top);
        }

        public void Arrange(Rect r)
        {
            rect = r;
            if (!group) return;
            float used = 0f;
            int flex = 0, stretchy = 0;
            LayoutEntry prev = null;
            foreach (LayoutEntry c in children)
            {
                used += (horizontal ? c.w : c.h) + Gap(prev, c);
                if (c.flexible) flex++;
                else if (horizontal && c.stretch && !c.fixedW) stretchy++;
                prev = c;
            }
            float left = Mathf.Max(0f, (horizontal ? r.width : r.height) - used);
            float extraFlex = flex > 0 ? left / flex : 0f, extraStretch = flex == 0 && stretchy > 0 ? left / stretchy : 0f;
            float at = horizontal ? r.x : r.y;
            prev = null;
            foreach (LayoutEntry c in children)
            {
                at += Gap(prev, c);
                if (horizontal)
                {
                    float cw = c.w + (c.flexible ? extraFlex : c.stretch && !c.fixedW ? extraStretch : 0f);
                    c.Arrange(new Rect(at, r.y, cw, c.group ? r.height : c.h));
                    at += cw;
                }
                else
                {
                    float ch = c.h + (c.flexible ? extraFlex : 0f);
                    c.Arrange(new Rect(r.x, at, c.stretch && !c.fixedW ? r.width : Mathf.Min(c.w, r.width), ch));
                    at += ch;
                }
                prev = c;
            }
        }

        public void Begin() { cursor = 0; flowX = rect.x; flowY = rect.y; }

        // The next recorded entry of this kind, else one placed after the last (an event that drew differently from its Layout).
        public LayoutEntry Next(LayoutEntry wanted)
        {
            LayoutEntry e = cursor < children.Count ? children[cursor] : null;
            if (e != null && e.group == wanted.group && e.horizontal == wanted.horizontal && e.flexible == wanted.flexible) { cursor++; return e; }
            float ww = wanted.group ? (horizontal ? 0f : rect.width) : wanted.stretch && !wanted.fixedW && !horizontal ? rect.width : wanted.w;
            wanted.rect = horizontal ? new Rect(flowX, rect.y, ww, wanted.h) : new Rect(rect.x, flowY, ww, wanted.h);
            return wanted;
        }

        public void Done(LayoutEntry c)
        {
            if (horizontal) flowX = c.rect.xMax + 4f; else flowY = c.rect.yMax + 4f;
        }
    }

    public static partial class GUILayoutUtility
    {
        internal static Rect Last;

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Vector2 size = style.CalcSize(content);
            var e = new LayoutEntry { w = size.x, h = size.y, stretch = true, margin = style.margin, fixedW = style.fixedWidth > 0f, fixedH = style.fixedHeight > 0f };
            foreach (GUILayoutOption o in options ?? new GUILayoutOption[0])
            {
                if (o.height) { e.h = o.value; e.fixedH = true; }
                else { e.w = o.value; e.fixedW = true; }
            }
            return Add(e);
        }

        public static Rect GetRect(float width, float height) { return Add(new LayoutEntry { w = width, h = height, fixedW = true, fixedH = true }); }

        public static Rect GetLastRect() { return Last; }

        internal static Rect Add(LayoutEntry e)
        {
            LayoutEntry parent = GUIPhase.Top();
            if (Event.current.type == EventType.Layout) { parent.children.Add(e); return Last = new Rect(0f, 0f, 1f, 1f); }
            LayoutEntry got = parent.Next(e);
            parent.Done(got);
            return Last = got.rect;
        }
    }

    public static partial class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption { value = width }; }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption { height = true, value = height }; }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Label(GUILayoutUtility.GetRect(new GUIContent(text), style, options), text, style);
        }

        public static bool Button(string text, params GUILayoutOption[] options) { return Button(new GUIContent(text), options); }

        public static bool Button(GUIContent content, params GUILayoutOption[] options)
        {
            GUIStyle style = GUI.skin.button;
            return GUI.DoButton(GUILayoutUtility.GetRect(content, style, options), content.text, style);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUIStyle style = GUI.skin.toggle;
            return GUI.DoToggle(GUILayoutUtility.GetRect(new GUIContent(text), style, options), value, text, style);
        }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.DoTextField(GUILayoutUtility.GetRect(new GUIContent(text), style, options), text, -1, style);
        }

        public static void Space(float pixels)
        {
            bool across = GUIPhase.Top().horizontal;
            GUILayoutUtility.Add(new LayoutEntry { w = across ? pixels : 0f, h = across ? 0f : pixels, fixedW = true, fixedH = true });
        }

        public static void FlexibleSpace() { GUILayoutUtility.Add(new LayoutEntry { flexible = true }); }

        public static void BeginHorizontal()
        {
            LayoutEntry parent = GUIPhase.Top();
            LayoutEntry g = LayoutEntry.Group(true);
            if (Event.current.type == EventType.Layout) parent.children.Add(g);
            else { g = parent.Next(g); g.Begin(); }
            GUIPhase.Groups.Add(g);
        }

        public static void EndHorizontal() { GUIPhase.EndGroup(); }

        public static void BeginArea(Rect screenRect)
        {
            GUI.PushClip(screenRect, screenRect.position);
            GUIPhase.BeginRoot(new Rect(0f, 0f, screenRect.width, screenRect.height), false);
        }

        public static void EndArea() { GUIPhase.EndGroup(); GUI.PopClip(); }
    }

    public sealed partial class Drawn
    {
        public string Kind;
        public string Text;
        public Rect Rect;
        public bool On;
        public Texture Image; // the texture a "Texture" entry drew
    }

    // The OnGUI phase of a frame: Layout before each event, the frame's input events, then Repaint.
    public static partial class GUIPhase
    {
        internal static List<Drawn> Drawing = new List<Drawn>();
        internal static readonly List<LayoutEntry> Groups = new List<LayoutEntry>();
        sealed class Record { public LayoutEntry screen; public List<LayoutEntry> areas = new List<LayoutEntry>(); }
        static Dictionary<Action, Record> _layouts = new Dictionary<Action, Record>();
        static Record _record;
        static int _area, _id;
        static object _target, _focusTarget;
        static int _focusId;
        static Vector2 _lastMouse;

        internal static void Reset() { _layouts.Clear(); _focusTarget = null; _lastMouse = Vector2.zero; GUI.ResetState(); Groups.Clear(); }

        internal static int NextId() { return ++_id; }
        internal static void Focus(int id) { _focusTarget = _target; _focusId = id; }
        internal static bool HasFocus(int id) { return _focusTarget != null && _focusTarget == _target && _focusId == id; }

        internal static LayoutEntry Top()
        {
            if (Groups.Count == 0) BeginRoot(new Rect(0f, 0f, Screen.width, Screen.height), true);
            return Groups[Groups.Count - 1];
        }

        internal static void BeginRoot(Rect r, bool screen)
        {
            LayoutEntry root;
            if (Event.current.type == EventType.Layout)
            {
                root = screen ? _record.screen : null;
                if (root == null)
                {
                    root = LayoutEntry.Group(false);
                    if (screen) _record.screen = root; else _record.areas.Add(root);
                }
                root.rect = r;
            }
            else
            {
                root = screen ? _record.screen : _area < _record.areas.Count ? _record.areas[_area++] : null;
                if (root == null) { root = LayoutEntry.Group(false); root.rect = r; }
                root.Begin();
            }
            Groups.Add(root);
        }

        internal static void EndGroup()
        {
            if (Groups.Count == 0) return;
            LayoutEntry g = Groups[Groups.Count - 1];
            Groups.RemoveAt(Groups.Count - 1);
            if (Event.current.type != EventType.Layout && Groups.Count > 0) Groups[Groups.Count - 1].Done(g);
        }

        public static void Run(List<Action> calls)
        {
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            var events = new List<Event>();
            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButtonDown(b)) events.Add(new Event { type = EventType.MouseDown, button = b });
            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButton(b) && !Input.GetMouseButtonDown(b) && mouse != _lastMouse)
                {
                    events.Add(new Event { type = EventType.MouseDrag, button = b, delta = mouse - _lastMouse });
                    break;
                }
            Vector2 scroll = Input.mouseScrollDelta;
            if (scroll != Vector2.zero) events.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(scroll.x, -scroll.y * 3f) });
            foreach (KeyCode k in Sim.KeysDown)
                if (k < KeyCode.Mouse0 || k > KeyCode.Mouse6) events.Add(new Event { type = EventType.KeyDown, keyCode = k });
            foreach (char c in Input.inputString ?? "") events.Add(new Event { type = EventType.KeyDown, character = c });
            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButtonUp(b)) events.Add(new Event { type = EventType.MouseUp, button = b });
            events.Add(new Event { type = EventType.Repaint });
            _lastMouse = mouse;

            var seen = new Dictionary<Action, Record>();
            var drawing = new List<Drawn>();
            Drawing = drawing;
            try
            {
                foreach (Event e in events)
                {
                    Send(new Event { type = EventType.Layout, screenMouse = mouse }, calls, seen);
                    e.screenMouse = mouse;
                    if (e.type == EventType.MouseDown) _focusTarget = null;
                    Send(e, calls, seen);
                }
            }
            finally
            {
                Event.current = null;
                GUI.ResetState();
                Groups.Clear();
                _layouts = seen;
                Sim.Drawn = drawing;
            }
        }

        static void Send(Event e, List<Action> calls, Dictionary<Action, Record> seen)
        {
            Event.current = e;
            bool layout = e.type == EventType.Layout;
            foreach (Action call in calls)
            {
                GUI.ResetState();
                Groups.Clear();
                _id = 0; _area = 0;
                _target = call.Target;
                if (layout) _record = new Record();
                else if (!seen.TryGetValue(call, out _record) && !_layouts.TryGetValue(call, out _record)) _record = new Record();
                call();
                if (layout)
                {
                    seen[call] = _record;
                    foreach (LayoutEntry root in Roots(_record)) { root.Measure(); root.Arrange(root.rect); }
                }
            }
        }

        static IEnumerable<LayoutEntry> Roots(Record r)
        {
            if (r.screen != null) yield return r.screen;
            foreach (LayoutEntry a in r.areas) yield return a;
        }
    }

    public static partial class Sim
    {
        public static List<Drawn> Drawn = new List<Drawn>();

        static partial void ResetGui() { Drawn = new List<Drawn>(); GUIPhase.Reset(); }

        public static string DrawnText()
        {
            var texts = new List<string>();
            foreach (Drawn d in Drawn)
                if (d.Kind != "Texture" && !string.IsNullOrEmpty(d.Text)) texts.Add(d.Text);
            return string.Join("\n", texts);
        }

        // Mouse down on the centre of the control drawn with that text (a button, toggle or field before a label), then up, over two frames.
        public static void Click(string text)
        {
            Drawn hit = null;
            foreach (bool exact in new[] { true, false })
                foreach (bool control in new[] { true, false })
                    foreach (Drawn d in Drawn)
                        if (hit == null && d.Text != null && (d.Kind != "Label" && d.Kind != "Texture") == control
                            && (exact ? d.Text.Trim() == text.Trim() : d.Text.Contains(text)))
                            hit = d;
            if (hit == null) throw new InvalidOperationException("Nothing drawn with the text \"" + text + "\"; drawn:\n" + DrawnText());
            Vector2 c = hit.Rect.center;
            MouseAt(c.x, Screen.height - c.y);
            MouseDown(0);
            Frame();
            MouseUp(0);
            Frame();
        }
    }
}
