/*
 * Builds and serves the plugin's IMGUI look: fonts, textures drawn in code, styles taken from the
 * game's own UI art, and a cloned GUISkin, plus drawing helpers for panels, bars, icons, keycaps
 * and shadowed text. The first style accessor or helper that calls Init triggers all setup. Init
 * calls PrepareArt, which finds fonts, makes the built-in textures and then lets LoadGameArt swap
 * in game art where it exists. Init then builds the text styles and finally BuildSkin, which reads
 * the borders and textures chosen before it. The drawing helpers mostly act only on Repaint events
 * and put GUI.color back afterwards. The class also maps panel rects to and from screen fractions,
 * formats key names and caches status-effect icons.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NorseSense
{
    /// <summary>
    /// All state is static and built once per process; only the members shown here write it, and
    /// nothing clears it, so styles built on the first call stay in use.
    /// </summary>
    internal static class Ui
    {
        // Rich-text color codes.
        internal const string Good = "#9be07a";
        internal const string Warn = "#f0b04a";
        internal const string Bad = "#ff6f55";
        internal const string Info = "#8ec9ff";
        internal const string Muted = "#b9ad98";
        internal const string Gold = "#e8c77e";

        /// <summary>
        /// Set at the start of Init, so the body of Init runs at most once.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Stays null if no loaded font has the expected name; styles then get a null font.
        /// </summary>
        private static Font _body;
        /// <summary>
        /// Falls back to _body in PrepareArt when the title face isn't found.
        /// </summary>
        private static Font _title;
        /// <summary>
        /// The built-in rounded panel; it always backs _panelStyle and the skin's box style, even
        /// when game art loads.
        /// </summary>
        private static Texture2D _panel;
        private static Texture2D _panelShadow;
        private static Texture2D _button;
        private static Texture2D _buttonHover;
        private static Texture2D _buttonActive;
        private static Texture2D _field;
        private static Texture2D _fieldFocus;
        private static Texture2D _toggleOff;
        private static Texture2D _toggleOn;
        private static Texture2D _scrollTrack;
        private static Texture2D _scrollThumb;
        private static Texture2D _bar;
        private static GUIStyle _text;
        private static GUIStyle _textCenter;
        private static GUIStyle _small;
        private static GUIStyle _smallCenter;
        private static GUIStyle _smallRight;
        private static GUIStyle _titleStyle;
        private static GUIStyle _panelStyle;
        private static GUIStyle _caption;
        private static GUIStyle _keyText;
        private static Texture2D _keycap;
        private static GUIStyle _keycapStyle;
        /// <summary>
        /// These four styles stay null when their game art is missing. The helpers test them and
        /// draw the built-in look instead.
        /// </summary>
        private static GUIStyle _hudFill;
        private static GUIStyle _hudBorder;
        private static GUIStyle _wood;
        private static GUIStyle _barTrack;
        /// <summary>
        /// May be null; Divider and Bar check it before use.
        /// </summary>
        private static Texture2D _separator;
        private static Texture2D _barFill;
        /// <summary>
        /// Copy of the default skin, so styling it never changes GUI.skin itself.
        /// </summary>
        private static GUISkin _skin;

        /// <summary>
        /// Keeps the RGB and swaps only the alpha, e.g. Alpha(GoldColor, 0.5f) is the same gold at
        /// half opacity.
        /// </summary>
        internal static Color Alpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

        /// <summary>
        /// Color values for GUI.color tints, while the hex strings above go into rich-text tags.
        /// </summary>
        internal static readonly Color GoldColor = new Color(0.91f, 0.78f, 0.49f);
        internal static readonly Color GoodColor = new Color(0.4f, 0.9f, 0.35f);
        internal static readonly Color WarnColor = new Color(1f, 0.8f, 0.20f);
        internal static readonly Color BadColor = new Color(1f, 0.25f, 0.15f);
        /// <summary>
        /// The color of the offset echo that Label draws behind text.
        /// </summary>
        private static readonly Color ShadowColor = new Color(0f, 0f, 0f, 0.85f);

        // Built-in borders and toggle size; the game's art replaces them when it loads.
        private static RectOffset _buttonBorder = new RectOffset(6, 6, 6, 6);
        private static RectOffset _fieldBorder = new RectOffset(6, 6, 6, 6);
        /// <summary>
        /// Matches the 16-pixel Rounded texture. It becomes 18 when the checkbox art loads, and
        /// BuildSkin sizes the toggle's border, padding and overflow from it.
        /// </summary>
        private static int _toggleSize = 16;

        /// <summary>
        /// Each accessor calls Init first, so whichever is used first builds everything. Init
        /// copies GUI.skin, so that first use should happen inside an OnGUI pass.
        /// </summary>
        internal static GUIStyle Text { get { Init(); return _text; } }
        internal static GUIStyle TextCenter { get { Init(); return _textCenter; } }
        internal static GUIStyle Small { get { Init(); return _small; } }
        internal static GUIStyle SmallCenter { get { Init(); return _smallCenter; } }
        internal static GUIStyle SmallRight { get { Init(); return _smallRight; } }
        internal static GUIStyle Title { get { Init(); return _titleStyle; } }
        internal static GUIStyle Caption { get { Init(); return _caption; } }
        internal static GUISkin Skin { get { Init(); return _skin; } }

        // The whole legend draws into a GUI matrix scaled by LegendScale, so the same
        // design (made at 1080p) fills bigger monitors in proper proportion instead of
        // being pinned at a fixed pixel size. Returns the previous matrix; pair with it.
        internal static Matrix4x4 BeginScaled(out float width, out float height)
        {
            // The scale is screen height over 1080, times the user setting. At 2560x1440 with
            // LegendScale 1, s is about 1.333, which makes width 1920 and height 1080.
            float s = Screen.height / 1080f * Plugin.LegendScale.Value;

            // The caller restores GUI.matrix to this value after drawing; otherwise the scale
            // carries on into later GUI code.
            Matrix4x4 previous = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            // Screen size in scaled units, so layout code can treat it as the drawable area.
            width = Screen.width / s;
            height = Screen.height / s;
            return previous;
        }

        /// <summary>
        /// A soft shadow under an Inset panel. It reaches 2 past the left edge, 4 past the right
        /// and 6 below, and starts 1 below the top.
        /// </summary>
        internal static void Panel(Rect r)
        {
            Init();
            // Only Repaint draws anything; layout and input passes skip it because the panel takes
            // no input.
            if (Event.current.type != EventType.Repaint)
                return;

            GUI.DrawTexture(new Rect(r.x - 2f, r.y + 1f, r.width + 6f, r.height + 5f), _panelShadow);
            Inset(r);
        }

        // A recessed game panel (backpack-slot style) without the heavy shadow of a
        // window. Falls back to the rounded panel when the art isn't there.
        internal static void Inset(Rect r)
        {
            Init();
            if (Event.current.type != EventType.Repaint)
                return;

            // _hudFill is set together with _hudBorder, so testing one covers both; without the
            // art the built-in rounded panel is drawn.
            if (_hudBorder == null)
            {
                _panelStyle.Draw(r, false, false, false, false);
                return;
            }

            // The border piece's corners carry ornaments; the lighter fill sits inside.
            _hudFill.Draw(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), false, false, false, false);
            // The border is drawn after the fill so it sits on top of it.
            _hudBorder.Draw(r, false, false, false, false);
        }

        // The full-size wooden window, with a drop shadow so it isn't a board floating
        // in the world.
        internal static void Window(Rect r)
        {
            Init();

            // This check comes before the Repaint test because Panel does its own test.
            if (_wood == null)
            {
                Panel(r);
                return;
            }

            if (Event.current.type != EventType.Repaint)
                return;

            // A larger shadow than Panel's: 4 to the left, 6 to the right, and from 2 below the
            // top to 11 below the bottom.
            GUI.DrawTexture(new Rect(r.x - 4f, r.y + 2f, r.width + 10f, r.height + 9f), _panelShadow);
            _wood.Draw(r, false, false, false, false);
        }

        /// <summary>
        /// Draws a 3-unit-tall separator centered on y, scaled to the current GUI alpha. Without
        /// the art it draws a 1-unit gold line at 25% opacity, whatever GUI.color is.
        /// </summary>
        internal static void Divider(float x, float y, float width)
        {
            Init();
            if (Event.current.type != EventType.Repaint)
                return;

            Color c = GUI.color;
            if (_separator != null)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.7f * c.a);
                GUI.DrawTexture(new Rect(x, y - 1f, width, 3f), _separator);
            }
            else
            {
                GUI.color = new Color(GoldColor.r, GoldColor.g, GoldColor.b, 0.25f);
                GUI.DrawTexture(new Rect(x, y, width, 1f), Texture2D.whiteTexture);
            }
            // Restores the caller's tint so later draws aren't faded.
            GUI.color = c;
        }

        // The (game) font has no outline, and dark rich-text colors drown on wood and
        // on the HUD's leather: each line is echoed once, black and offset, behind
        // itself. Draw-only - GUI.Label still does clicks and sizing from the real rect.
        internal static void Label(Rect r, string text, GUIStyle style)
        {
            // The echo is drawn only on Repaint, and with color tags stripped by Plain; inline
            // colors would otherwise paint the shadow in full color.
            if (Event.current.type == EventType.Repaint)
            {
                Color c = style.normal.textColor;
                // The style is shared, so its text color is swapped only for the echo and restored
                // straight after.
                style.normal.textColor = ShadowColor;
                style.Draw(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), Plain(text), false, false, false, false);
                style.normal.textColor = c;
            }

            // Runs for every event type, so layout and clicks use the real rect and the unstripped
            // text.
            GUI.Label(r, text, style);
        }

        // A straight bar: the game's skillbar track with its gradient fill when the art
        // loaded, the rounded bar otherwise.
        internal static void Bar(Rect r, float fraction, Color fill)
        {
            Init();
            if (Event.current.type != EventType.Repaint)
                return;

            Color c = GUI.color;

            float inset = 1f;
            // The track art is used only for bars 10 units tall or more; shorter bars get the dark
            // rounded fallback with a 1-unit inset.
            if (_barTrack != null && r.height >= 10f)
            {
                _barTrack.Draw(r, false, false, false, false);
                inset = 2f;
            }
            else
            {
                // The fallback sets its own dark tint and ignores the caller's GUI.color alpha.
                GUI.color = new Color(0f, 0f, 0f, 0.55f);
                GUI.DrawTexture(r, _bar);
            }

            GUI.color = fill;
            // Fill width is the inner width times the fraction clamped to 0..1. A 100-wide track
            // with inset 2 at fraction 0.5 gives 48. The outer Max keeps a rect narrower than the
            // insets from producing a negative width.
            GUI.DrawTexture(new Rect(r.x + inset, r.y + inset, Mathf.Max(0f, (r.width - inset * 2f) * Mathf.Clamp01(fraction)), r.height - inset * 2f), _barFill != null ? _barFill : _bar);
            GUI.color = c;
        }

        // A color chip: a dark outline with the color fully opaque on top, so a dimmed
        // tint still reads as itself.
        internal static void Swatch(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint)
                return;

            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            // A 1-unit dark outline around the chip.
            GUI.DrawTexture(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), Texture2D.whiteTexture);

            // Alpha is raised to at least 0.85: a color at 0.2 draws at 0.85, and one at 1 stays
            // 1.
            c.a = Mathf.Max(c.a, 0.85f);
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);

            GUI.color = prev;
        }

        // Panel positions are stored as a fraction of the free space on screen - the
        // same rect keeps its meaning at any resolution or LegendScale.
        internal static Rect FromFraction(float fx, float fy, float w, float h, float sw, float sh, float margin)
        {
            return new Rect(
                margin + fx * Mathf.Max(0f, sw - w - margin * 2f),
                margin + fy * Mathf.Max(0f, sh - h - margin * 2f), w, h);
        }

        /// <summary>
        /// The inverse of FromFraction: x 800 under the same numbers gives (800 - 10) / 1580 = 0.5.
        /// </summary>
        internal static void ToFraction(Rect r, float sw, float sh, float margin, out float fx, out float fy)
        {
            float fw = sw - r.width - margin * 2f;
            float fh = sh - r.height - margin * 2f;
            // A rect pushed past an edge is clamped to 0 or 1. With no free space the fraction is
            // stored as 0.5, since any value would place the panel at the margin.
            fx = fw > 0f ? Mathf.Clamp01((r.x - margin) / fw) : 0.5f;
            fy = fh > 0f ? Mathf.Clamp01((r.y - margin) / fh) : 0.5f;
        }

        // An item-slot frame: a gold frame around a dark fill.
        internal static void Slot(Rect r)
        {
            if (Event.current.type != EventType.Repaint)
                return;

            Color c = GUI.color;
            // A gold-tinted fill over the whole rect, then a dark fill inset by 1 on top, leaves a
            // 1-unit gold frame. Both alphas scale with the current GUI.color alpha.
            GUI.color = new Color(GoldColor.r, GoldColor.g, GoldColor.b, 0.22f * c.a);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = new Color(0f, 0f, 0f, 0.55f * c.a);
            GUI.DrawTexture(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), Texture2D.whiteTexture);
            GUI.color = c;
        }

        // An item icon in its slot: the frame, the icon inset inside it.
        internal static void SlotIcon(Rect r, Sprite sprite)
        {
            // The frame is drawn even without a sprite, so empty slots still show; the icon sits 2
            // units in from each edge.
            Slot(r);
            if (sprite != null)
                Icon(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f), sprite);
        }

        // A game sprite, letterboxed in its rect with a dark drop shadow so it reads on
        // busy terrain. No-op for a null sprite or an atlas entry we couldn't pull pixels
        // out of.
        internal static void Icon(Rect r, Sprite sprite)
        {
            // GameArt.UvRect gives the sprite's region within its texture; when it reports false
            // nothing is drawn.
            if (sprite == null || Event.current.type != EventType.Repaint
                || !GameArt.UvRect(sprite, out Rect uv))
                return;

            Texture tex = sprite.texture;
            // The aspect ratio uses the region's size in pixels (UV fraction times texture size),
            // and the Max of 1 avoids division by zero. A 64x32 region gives 2, so in a 40x40 rect
            // the icon draws 40x20, starting 10 units down.
            float aspect = uv.width * tex.width / Mathf.Max(1f, uv.height * tex.height);
            Rect dest = aspect >= 1f
                ? new Rect(r.x, r.y + (r.height - r.width / aspect) * 0.5f, r.width, r.width / aspect)
                : new Rect(r.x + (r.width - r.height * aspect) * 0.5f, r.y, r.height * aspect, r.height);

            Color c = GUI.color;
            // The shadow copy is black at 60% of the current alpha, offset 1.5 down-right, and
            // drawn before the icon so the icon covers it.
            GUI.color = new Color(0f, 0f, 0f, 0.6f * c.a);
            GUI.DrawTextureWithTexCoords(new Rect(dest.x + 1.5f, dest.y + 1.5f, dest.width, dest.height), tex, uv, true);
            GUI.color = c;
            GUI.DrawTextureWithTexCoords(dest, tex, uv, true);
        }

        internal static void Accent(Rect r, Color c)
        {
            Init();
            if (Event.current.type != EventType.Repaint)
                return;

            Color prev = GUI.color;
            GUI.color = c;
            // _bar is the all-white rounded texture, so it takes on exactly the tint c.
            GUI.DrawTexture(r, _bar);
            GUI.color = prev;
        }

        // A key cap: the key name on a little raised tile. Returns the tile's width so
        // rows can be laid out around it.
        internal static float Keycap(Rect r, string key)
        {
            Init();
            float w = KeycapWidth(key);
            // The width passed in is ignored and replaced by the measured width, so the caller
            // supplies only the position and height.
            r.width = w;

            if (Event.current.type == EventType.Repaint)
                _keycapStyle.Draw(r, false, false, false, false);
            GUI.Label(r, key, _keyText);
            return w;
        }

        internal static float KeycapWidth(string key)
        {
            Init();
            // Text width plus 12 of padding, with a floor of 20: a label measuring 30 gives 42,
            // and anything under 8 gives 20.
            return Mathf.Max(20f, LineWidth(key, _keyText) + 12f);
        }

        // Human key names, not KeyCode enum names.
        internal static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftAlt: return "L Alt";
                case KeyCode.RightAlt: return "R Alt";
                case KeyCode.LeftShift: return "L Shift";
                case KeyCode.RightShift: return "R Shift";
                case KeyCode.LeftControl: return "L Ctrl";
                case KeyCode.RightControl: return "R Ctrl";
                case KeyCode.Mouse0: return "Left mouse";
                case KeyCode.Mouse1: return "Right mouse";
                case KeyCode.Mouse2: return "Middle mouse";
                case KeyCode.Return: return "Enter";
                case KeyCode.Escape: return "Esc";
                default:
                    string n = key.ToString();
                    // Number-row keys lose the "Alpha" prefix, so Alpha1 shows as "1". Any other
                    // key not listed keeps its enum name unchanged.
                    return n.StartsWith("Alpha") ? n.Substring(5) : n;
            }
        }

        // Modifiers as written on the shortcut, then the key: "L Alt + R".
        internal static string KeyName(KeyboardShortcut shortcut)
        {
            List<string> parts = new List<string>(3);
            // Modifiers keep the order in which the shortcut enumerates them. A shortcut without
            // modifiers yields just the main key's name.
            foreach (KeyCode mod in shortcut.Modifiers)
                parts.Add(KeyName(mod));
            parts.Add(KeyName(shortcut.MainKey));
            return string.Join(" + ", parts);
        }

        /// <summary>
        /// Maps a status-effect hash to its icon sprite; only sprites found non-null are stored.
        /// </summary>
        private static readonly Dictionary<int, Sprite> StatusIcons = new Dictionary<int, Sprite>();

        // A status effect's icon, cached, since rows repaint every frame.
        internal static Sprite StatusIcon(int hash)
        {
            // A cached sprite that now compares null, as a destroyed Unity object does, is looked
            // up again instead of returned.
            if (StatusIcons.TryGetValue(hash, out var sprite) && sprite != null)
                return sprite;

            // Null when ObjectDB isn't loaded yet or GetStatusEffect gives null. Such misses are
            // not cached, so a later frame tries again.
            sprite = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(hash)?.m_icon : null;
            if (sprite != null)
                StatusIcons[hash] = sprite;
            return sprite;
        }

        /// <summary>
        /// One GUIContent reused for every measurement, which avoids an allocation for each call.
        /// </summary>
        private static readonly GUIContent Measure = new GUIContent();

        internal static float LineWidth(string text, GUIStyle style)
        {
            Measure.text = text;
            return style.CalcSize(Measure).x;
        }

        /// <summary>
        /// Matches opening and closing color tags, including any attributes:
        /// "&lt;color=#fff&gt;Hi&lt;/color&gt;" becomes "Hi".
        /// </summary>
        private static readonly Regex ColorTags = new Regex("</?color[^>]*>", RegexOptions.Compiled);
        private static readonly Dictionary<string, string> PlainCache = new Dictionary<string, string>();

        private static string Plain(string text)
        {
            // Null, empty and tag-free text come back as they are, without a lookup or regex pass.
            if (string.IsNullOrEmpty(text) || text.IndexOf("<color", System.StringComparison.Ordinal) < 0)
                return text;

            if (PlainCache.TryGetValue(text, out string cached))
                return cached;

            // Once the cache has over 256 entries it is emptied completely before the new one is
            // added, so it never holds more than 257.
            if (PlainCache.Count > 256)
                PlainCache.Clear();
            return PlainCache[text] = ColorTags.Replace(text, "");
        }

        // -------------------------------------------------------------------------
        // Art
        // -------------------------------------------------------------------------

        private static bool _artReady;

        // Fonts, the built-in textures and the game's UI art, resolved once.
        internal static void PrepareArt()
        {
            // The flag is set before any work, so an early call from outside Init and the later
            // call from Init do the work only once.
            if (_artReady)
                return;
            _artReady = true;

            // Fonts already in memory are searched first; Resources.LoadAll is tried only if
            // either face is still missing.
            FindFonts(Resources.FindObjectsOfTypeAll<Font>());

            // If the fonts weren't among the loaded objects, look in resources too.
            if (_body == null || _title == null)
                FindFonts(Resources.LoadAll<Font>(""));

            // Title falls back to the body face.
            if (_title == null)
                _title = _body;

            // Every built-in texture is made up front. LoadGameArt then replaces the button, field
            // and toggle textures where the game's versions exist.
            _panel = Rounded(new Color(0.1f, 0.075f, 0.05f, 0.88f), new Color(0.8f, 0.64f, 0.36f, 0.75f), new Color(0f, 0f, 0f, 0.5f));
            _panelShadow = Rounded(new Color(0f, 0f, 0f, 0.35f), new Color(0f, 0f, 0f, 0.2f), new Color(0f, 0f, 0f, 0.35f));
            _button = Rounded(new Color(0.24f, 0.18f, 0.12f, 0.95f), new Color(0.62f, 0.5f, 0.3f, 0.9f), new Color(1f, 1f, 1f, 0.06f));
            _buttonHover = Rounded(new Color(0.33f, 0.25f, 0.16f, 0.97f), new Color(0.9f, 0.74f, 0.43f, 1f), new Color(1f, 1f, 1f, 0.08f));
            _buttonActive = Rounded(new Color(0.16f, 0.12f, 0.08f, 1f), new Color(0.95f, 0.8f, 0.5f, 1f), new Color(0f, 0f, 0f, 0.3f));
            _field = Rounded(new Color(0.05f, 0.04f, 0.03f, 0.85f), new Color(0.45f, 0.37f, 0.24f, 0.9f), new Color(0f, 0f, 0f, 0.4f));
            _fieldFocus = Rounded(new Color(0.07f, 0.055f, 0.04f, 0.92f), new Color(0.95f, 0.8f, 0.5f, 1f), new Color(0f, 0f, 0f, 0.4f));
            _toggleOff = Rounded(new Color(0.05f, 0.04f, 0.03f, 0.9f), new Color(0.62f, 0.5f, 0.3f, 0.9f), new Color(0f, 0f, 0f, 0.4f));
            _toggleOn = Check();
            _scrollTrack = Rounded(new Color(0f, 0f, 0f, 0.35f), new Color(0f, 0f, 0f, 0f), new Color(0f, 0f, 0f, 0f));
            _scrollThumb = Rounded(new Color(0.62f, 0.5f, 0.3f, 0.8f), new Color(0.8f, 0.64f, 0.36f, 0.9f), new Color(1f, 1f, 1f, 0.1f));
            _bar = Rounded(Color.white, Color.white, Color.white);
            _keycap = Rounded(new Color(0.16f, 0.13f, 0.1f, 0.95f), new Color(0.62f, 0.52f, 0.36f, 0.9f), new Color(1f, 1f, 1f, 0.07f));

            // Built from the built-in _panel before any game art is loaded, and used by Inset as
            // its fallback.
            _panelStyle = new GUIStyle
            {
                normal = { background = _panel },
                border = new RectOffset(6, 6, 6, 6),
            };
            // Has to run last here so that its borders and textures replace the built-in ones
            // before Init calls BuildSkin.
            LoadGameArt();
        }

        private static void Init()
        {
            if (_ready)
                return;
            _ready = true;

            PrepareArt();

            // _text is the base style: the others below copy it and inherit its font, rich text,
            // no wrapping and zero padding, then change size, alignment or color.
            _text = new GUIStyle(GUI.skin.label)
            {
                font = _body,
                fontSize = 15,
                richText = true,
                wordWrap = false,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(0, 0, 0, 0),
            };
            _text.normal.textColor = new Color(0.96f, 0.93f, 0.86f);

            _textCenter = new GUIStyle(_text) { alignment = TextAnchor.MiddleCenter };
            _small = new GUIStyle(_text) { fontSize = 13 };
            _small.normal.textColor = new Color(0.78f, 0.72f, 0.62f);
            _smallCenter = new GUIStyle(_small) { alignment = TextAnchor.MiddleCenter };
            _smallRight = new GUIStyle(_small) { alignment = TextAnchor.MiddleRight };

            _titleStyle = new GUIStyle(_text) { font = _title, fontSize = 19 };
            _titleStyle.normal.textColor = GoldColor;

            _caption = new GUIStyle(_text) { fontSize = 13 };
            _caption.normal.textColor = GoldColor;

            _keyText = new GUIStyle(_text) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
            _keycapStyle = new GUIStyle
            {
                normal = { background = _keycap },
                border = new RectOffset(6, 6, 6, 6),
            };
            // The key text color is set again after the copy, so keycaps keep the light ink color.
            _keyText.normal.textColor = new Color(0.96f, 0.93f, 0.86f);

            // Comes last because the skin reads the fonts, the textures and the borders chosen
            // above.
            BuildSkin();
        }

        /// <summary>
        /// Only feeds the log line below; the skin reads the button textures directly.
        /// </summary>
        private static bool _gameButtons;

        private static void LoadGameArt()
        {
            // The game's panel border with a dark fill inside; the wooden plank wall
            // is the window backing.
            var hudBorder = GameArt.Copy("panel_border_128", out var segment);
            if (hudBorder != null)
            {
                _hudBorder = new GUIStyle { normal = { background = hudBorder }, border = segment };
                Color fill = new Color(0.06f, 0.045f, 0.03f, 0.82f);
                // The fill is flat: fill and edge share one color and the inner band is
                // transparent, so only the rounded corners show.
                _hudFill = new GUIStyle { normal = { background = Rounded(fill, fill, new Color(0f, 0f, 0f, 0f)) }, border = new RectOffset(6, 6, 6, 6) };
            }
            var wood = GameArt.Copy("panel_bkg_256", out var woodSegment);
            if (wood != null)
                _wood = new GUIStyle { normal = { background = wood }, border = woodSegment };

            _separator = GameArt.Copy("panel_separator", out _);
            var bar = GameArt.Copy("skill_bkg", out var barSegment);
            if (bar != null)
                _barTrack = new GUIStyle { normal = { background = bar }, border = barSegment };
            _barFill = GameArt.Copy("bar_gradient", out _);

            // The game's buttons, used only when all three states are there.
            var normal = GameArt.Copy("button", out var buttonSegment);
            var hover = GameArt.Copy("button_highlight", out _);
            var pressed = GameArt.Copy("button_pressed", out _);
            // All three button states are required, so the game's buttons are never mixed with the
            // built-in ones.
            if (normal != null && hover != null && pressed != null)
            {
                _button = normal;
                _buttonHover = hover;
                _buttonActive = pressed;
                _buttonBorder = buttonSegment;
                _gameButtons = true;
            }

            var field = GameArt.Copy("text_field", out var fieldSegment);
            var fieldHover = GameArt.Copy("text_field_highlight", out _);
            // Both field states are required, and then the game's field border replaces the 6-unit
            // default.
            if (field != null && fieldHover != null)
            {
                _field = field;
                _fieldFocus = fieldHover;
                _fieldBorder = fieldSegment;
            }

            // The checkbox art: an empty box and the box with its marker, shrunk to
            // the toggle size.
            var off = GameArt.Copy("checkbox", out _);
            var on = GameArt.Composite(off, GameArt.Copy("checkbox_marker", out _));
            if (off != null && on != null)
            {
                // The box and the box with its marker are both resampled to 18, and BuildSkin
                // sizes the toggle layout from that value.
                _toggleSize = 18;
                _toggleOff = Shrink(off, _toggleSize);
                _toggleOn = Shrink(on, _toggleSize);
            }

            // One summary line showing which of panels, window and buttons came from the game and
            // which were built in.
            Debug.Log("[Norse Sense] UI art: " + (_hudBorder != null ? "game" : "built-in") + " panels, "
                      + (_wood != null ? "game" : "built-in") + " window, "
                      + (_gameButtons ? "game" : "built-in") + " buttons.");
        }

        // A copy of the box with three transparent columns on its right.
        private static Texture2D PadRight(Texture2D box)
        {
            // The new pixel array starts all transparent, so the three extra columns stay empty.
            // Read with the toggle's border, the box fills the left slice of size _toggleSize and
            // only the transparent columns stretch under the label.
            int w = box.width + 3, h = box.height;
            var padded = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            Color[] pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < box.width; x++)
                    pixels[y * w + x] = box.GetPixel(x, y);
            padded.SetPixels(pixels);
            padded.Apply();
            return padded;
        }

        // A copy of the texture multiplied by a color.
        private static Texture2D Tint(Texture2D source, Color tint)
        {
            var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            Color[] pixels = source.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color p = pixels[i];
                // Multiplies the RGB and clamps; alpha is kept. Tinted by (0.75, 1.35, 0.6), a
                // pixel (0.8, 0.6, 0.4) becomes (0.6, 0.81, 0.24).
                pixels[i] = new Color(Mathf.Clamp01(p.r * tint.r), Mathf.Clamp01(p.g * tint.g),
                    Mathf.Clamp01(p.b * tint.b), p.a);
            }
            copy.SetPixels(pixels);
            copy.Apply();
            return copy;
        }

        // A square copy at the given size, resampled with bilinear filtering and
        // without mipmaps.
        private static Texture2D Shrink(Texture2D source, int size)
        {
            var copy = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    pixels[y * size + x] = source.GetPixelBilinear((x + 0.5f) / size, (y + 0.5f) / size);
            copy.SetPixels(pixels);
            copy.Apply();
            return copy;
        }

        // The game's body and title faces, picked by name.
        private static void FindFonts(Font[] fonts)
        {
            foreach (var f in fonts)
            {
                if (f == null)
                    continue;

                // The first font found for each name is kept; later matches and null entries are
                // skipped.
                if (_body == null && f.name == "AveriaSerifLibre-Bold")
                    _body = f;
                else if (_title == null && f.name == "Norsebold")
                    _title = f;
            }
        }

        // Buttons, text fields, toggles and scrollbars need a background per GUI state,
        // so the skin is a copy of the default one dressed in the game's font and art.
        private static void BuildSkin()
        {
            // Sets all eight state text colors at once; the lines that follow it override single
            // states.
            void Colors(GUIStyle s, Color c)
            {
                s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = c;
                s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = c;
            }

            // Works on a copy, so GUI.skin and anything else that draws with it stay unchanged.
            _skin = UnityEngine.Object.Instantiate(GUI.skin);
            _skin.name = "NorseSense";
            if (_body != null)
                _skin.font = _body;

            Color ink = new Color(0.96f, 0.93f, 0.86f);
            _skin.label = new GUIStyle(_skin.label) { font = _body, fontSize = 15, richText = true };
            Colors(_skin.label, ink);

            _skin.button = new GUIStyle(_skin.button)
            {
                font = _body, fontSize = 14, richText = true,
                alignment = TextAnchor.MiddleCenter, border = _buttonBorder,
                padding = new RectOffset(8, 8, 4, 4),
            };
            _skin.button.normal.background = _skin.button.onNormal.background = _button;
            _skin.button.hover.background = _skin.button.onHover.background = _buttonHover;
            _skin.button.active.background = _skin.button.onActive.background = _buttonActive;
            _skin.button.focused.background = _skin.button.onFocused.background = _button;
            Colors(_skin.button, ink);
            // Only hovered buttons change text color, to gold; the other states keep the ink
            // color.
            _skin.button.hover.textColor = GoldColor;

            _skin.textField = new GUIStyle(_skin.textField) { font = _body, fontSize = 14, border = _fieldBorder, padding = new RectOffset(7, 7, 4, 4) };
            // Normal and hover share the plain field, and focused and active share the highlighted
            // one, so the field lights up only while it is being edited.
            _skin.textField.normal.background = _skin.textField.hover.background = _field;
            _skin.textField.focused.background = _skin.textField.active.background = _fieldFocus;
            Colors(_skin.textField, ink);

            // The box sits in a square slot at the left, the label after it.
            _skin.toggle = new GUIStyle(_skin.toggle)
            {
                font = _body, fontSize = 14,
                border = new RectOffset(_toggleSize, 2, _toggleSize, 0),
                padding = new RectOffset(_toggleSize + 6, 2, 0, 0),
                overflow = new RectOffset(0, 0, -(24 - _toggleSize) / 2, 0),
                alignment = TextAnchor.MiddleLeft,
            };

            var toggleOff = PadRight(_toggleOff);
            // The "on" box is tinted toward green before padding; the green channel factor above 1
            // brightens it, and clamping stops it at 1.
            var toggleOn = PadRight(Tint(_toggleOn, new Color(0.75f, 1.35f, 0.6f)));
            _skin.toggle.normal.background = _skin.toggle.hover.background = _skin.toggle.active.background = _skin.toggle.focused.background = toggleOff;
            _skin.toggle.onNormal.background = _skin.toggle.onHover.background = _skin.toggle.onActive.background = _skin.toggle.onFocused.background = toggleOn;
            Colors(_skin.toggle, ink);
            _skin.toggle.hover.textColor = GoldColor;
            // Checked toggles show green label text, lighter green while hovered; unchecked hover
            // stays gold.
            _skin.toggle.onNormal.textColor = _skin.toggle.onActive.textColor = _skin.toggle.onFocused.textColor = new Color(0.61f, 0.88f, 0.48f);
            _skin.toggle.onHover.textColor = new Color(0.75f, 0.95f, 0.62f);

            _skin.box = new GUIStyle(_skin.box) { border = new RectOffset(6, 6, 6, 6) };
            _skin.box.normal.background = _panel;

            // Both track and thumb are 12 wide, and the track keeps a 4-unit gap from the content
            // on its left.
            _skin.verticalScrollbar = new GUIStyle(_skin.verticalScrollbar) { border = new RectOffset(6, 6, 6, 6), fixedWidth = 12f, margin = new RectOffset(4, 0, 0, 0) };
            _skin.verticalScrollbar.normal.background = _scrollTrack;
            _skin.verticalScrollbarThumb = new GUIStyle(_skin.verticalScrollbarThumb) { border = new RectOffset(6, 6, 6, 6), fixedWidth = 12f };
            _skin.verticalScrollbarThumb.normal.background = _scrollThumb;
        }

        // A 16px rounded nine-slice: `edge` on the rim, `inner` blended into the fill
        // just inside it.
        private static Texture2D Rounded(Color fill, Color edge, Color inner)
        {
            // n is the texture size and r the corner radius. The 6-unit borders used with these
            // textures cover the 4-unit corners plus the rim band.
            const int n = 16, r = 4;

            var t = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };

            Color[] pixels = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Distance from the nearest corner arc; positive means outside.
                    float px = x + 0.5f, py = y + 0.5f;
                    // dx and dy measure how far the pixel's center lies outside the inner square
                    // from 4 to 12, so dist is how far it lies outside the rounded outline.
                    float dx = Mathf.Max(r - px, 0f, px - (n - r));
                    float dy = Mathf.Max(r - py, 0f, py - (n - r));
                    // At pixel (0,0), dx and dy are 3.5 and dist is 0.95, which is transparent. At
                    // (8,0), dist is -0.5, which gives the rim color at full shape.
                    float dist = Mathf.Sqrt(dx * dx + dy * dy) - r;

                    // 0 outside, 1 from half a pixel inside the edge onwards.
                    float shape = Mathf.Clamp01(0.5f - dist);

                    Color c;
                    // Going inward, a pixel at dist -1.5, such as (8,1), gets the inner blend, and
                    // from dist -2 inward, such as (8,2) at -2.5, it gets the plain fill.
                    if (dist <= -2f)
                        c = fill;
                    else if (dist > -1f)
                        c = edge;
                    else
                        c = new Color(Mathf.Lerp(fill.r, inner.r, inner.a), Mathf.Lerp(fill.g, inner.g, inner.a), Mathf.Lerp(fill.b, inner.b, inner.a), fill.a);

                    // Scaling alpha by shape leaves the corners transparent and partly covers the
                    // pixels along the curve.
                    c.a *= shape;
                    pixels[y * n + x] = c;
                }
            }

            t.SetPixels(pixels);
            t.Apply();
            return t;
        }

        private static Texture2D Check()
        {
            // The same box as the unchecked toggle but with a brighter rim, so the checked state
            // reads even before the marker.
            Texture2D t = Rounded(new Color(0.05f, 0.04f, 0.03f, 0.9f), new Color(0.9f, 0.74f, 0.43f, 1f), new Color(0f, 0f, 0f, 0.4f));

            // A solid 6x6 marker covering pixels 5 to 10, inside the fill area of the 16-pixel
            // box.
            for (int y = 5; y < 11; y++)
                for (int x = 5; x < 11; x++)
                    t.SetPixel(x, y, new Color(0.93f, 0.78f, 0.45f, 1f));

            // SetPixel changes stay on the CPU side until Apply uploads them, so without it the
            // marker wouldn't show.
            t.Apply();
            return t;
        }
    }
}
