/*
 * Runs a toggleable mode in which the player drags three on-screen panels to new places or
 * right-clicks one to restore its default spot. Update opens and closes the mode on the layout key
 * and forces it shut when the local player is gone or the menu is showing. OnGUI then draws a dim
 * backdrop, a hint bar and a labelled box per panel, and turns mouse presses, drags and releases
 * into moves. Each box's position comes from its Where function, and a finished drag goes to its
 * Save along with the scaled screen size used for drawing.
 */
using System;
using UnityEngine;

namespace NorseSense;

// Rearrange the overlays: Legend, Build info, and Comfort card. Drag a panel to move it; right-click puts it back.
internal class LayoutMode : MonoBehaviour
{
    internal static bool Active;

    private Box[] _boxes;
    private Box _dragging;
    private Vector2 _grab;
    private float _sw, _sh;     // last screen size, so a panel saves against the edge it was measured at

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (Active && (p == null || Menu.IsVisible()))
        {
            Stop(); return;     // the menu wants the cursor, and the player is gone
        }
        // With no local player the key is ignored, so the mode cannot open until one exists.
        if (p == null)
        {
            return;
        }
        bool down = Plugin.LayoutKey.Value.IsDown();
        if (!Active && down && !Plugin.IsTyping())
        {
            Open(); return;
        }
        // Open returns early, so one key press never both opens and closes the mode.
        if (Active && down)
        {
            Stop();
        }
    }

    private void Open()
    {
        Active = true;
        _dragging = null;
    }

    private void Stop()
    {
        // This guard makes Stop a no-op when the mode is already off, so Update can call it on
        // every frame while the menu is showing.
        if (!Active)
        {
            return;
        }
        Active = false;
        // A panel still held when the mode closes keeps where it was dropped.
        _dragging?.Save(_dragging.Rect, _sw, _sh);
        _dragging = null;
    }

    private void OnDisable()
    {
        // Disabling only clears the flag; a panel still held is not saved here.
        Active = false;
    }

    #region model

    // Each panel is placed at the size it was last drawn at, or at a fallback size if it has not been drawn yet.
    private Box[] Boxes()
    {
        // Built once and cached. Array order is draw order, so MouseDown scans it backwards to hit
        // the topmost box. The Comfort card also gets Screen.height / sh, for example 2160 / 1080
        // = 2. Its Reset writes -1, while the other two restore their configured defaults.
        return _boxes ?? (_boxes = new Box[]
        {
            new Box { Name = "Legend", Margin = BaseView.Edge,
                Where = (sw, sh) => { Vector2 s = Size(BaseView.LegendRect, 320f, 250f); return BaseView.PlaceLegend(s.x, s.y, sw, sh); },
                Save = BaseView.SaveLegendPlace, Reset = () => { Plugin.LegendX.Value = (float)Plugin.LegendX.DefaultValue; Plugin.LegendY.Value = (float)Plugin.LegendY.DefaultValue; } },
            new Box { Name = "Build info",
                Where = (sw, sh) => { Vector2 s = Size(InfoBox.LastRect, 360f, 110f); return InfoBox.PlaceOnScreen(s.x, s.y, sw, sh); },
                Save = InfoBox.SavePlace, Reset = () => { Plugin.BuildInfoX.Value = (float)Plugin.BuildInfoX.DefaultValue; Plugin.BuildInfoY.Value = (float)Plugin.BuildInfoY.DefaultValue; } },
            new Box { Name = "Comfort card", Margin = ComfortInfo.Margin,
                Where = (sw, sh) => { Vector2 s = Size(ComfortInfo.LastRect, 260f, 90f); return ComfortInfo.Place(s.x, s.y, sw, sh, Screen.height / sh); },
                Save = ComfortInfo.SavePlace, Reset = () => { Plugin.ComfortX.Value = -1f; Plugin.ComfortY.Value = -1f; } },
        });
    }

    private static Vector2 Size(Rect last, float w, float h)
    {
        // A width of 1 or less counts as never drawn, so an empty Rect gives the fallback, such as
        // 320 by 250 for the Legend.
        return last.width > 1f ? new Vector2(last.width, last.height) : new Vector2(w, h);
    }

    private class Box
    {
        internal string Name;
        internal Rect Rect;
        internal Func<float, float, Rect> Where;
        internal Action<Rect, float, float> Save;
        internal Action Reset;
        /// <summary>
        /// Left at 0 for Build info, so that box can be dragged flush to the screen edge.
        /// </summary>
        internal float Margin;
    }

    #endregion

    #region draw

    private void OnGUI()
    {
        if (!Active)
        {
            return;
        }
        Event e = Event.current;
        // The Escape event is used here, so no later GUI handler in this frame acts on it.
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
        {
            e.Use(); Stop(); return;
        }

        // Everything below works in the scaled sw by sh space. The returned matrix is restored at
        // the end.
        Matrix4x4 prev = Ui.BeginScaled(out float sw, out float sh);
        // Kept for Stop, which runs from Update, where these sizes are not available.
        _sw = sw; _sh = sh;
        Vector2 m = e.mousePosition;

        if (e.type == EventType.Repaint)
        {
            Color c = GUI.color; GUI.color = new Color(0f, 0f, 0f, 0.35f);
            GUI.DrawTexture(new Rect(0f, 0f, sw, sh), Texture2D.whiteTexture);
            GUI.color = c;
        }

        string hint = "<color=#e8c77e>Layout</color>   Drag a panel to move it, right-click to put it back.   <color=#b9ad98>"
                      + Ui.KeyName(Plugin.LayoutKey.Value) + " or Esc when done</color>";
        float hw = Ui.LineWidth(hint, Ui.Text) + 40f;
        Rect bar = new Rect((sw - hw) * 0.5f, 24f, hw, 40f);
        Ui.Panel(bar);
        Ui.Label(new Rect(bar.x + 20f, bar.y, hw - 40f, 40f), hint, Ui.Text);

        foreach (Box box in Boxes())
        {
            // Re-place every panel each frame so a change of screen size or scale is followed; the held one stays put.
            if (box != _dragging)
            {
                box.Rect = box.Where(sw, sh);
            }
            if (box.Name == "Legend")
            {
                // The Legend's rect is written back to BaseView every pass, and Size reads that
                // rect on the next pass.
                BaseView.LegendRect = box.Rect;
                BaseView.LegendDrawnAt = Time.unscaledTime;
            }
            bool lit = box == _dragging || box.Rect.Contains(m);
            Ui.Panel(box.Rect);
            if (e.type == EventType.Repaint && lit)
            {
                Ui.Accent(new Rect(box.Rect.x, box.Rect.y, box.Rect.width, 2f), Ui.GoldColor);
            }
            Ui.Label(new Rect(box.Rect.x, box.Rect.y, box.Rect.width, box.Rect.height),
                "<b>" + box.Name + "</b>", Ui.TextCenter);
        }

        switch (e.type)
        {
            case EventType.MouseDown:
                for (int i = _boxes.Length - 1; i >= 0; i--)   // last drawn is on top
                {
                    if (_boxes[i].Rect.Contains(m))
                    {
                        if (e.button == 1)
                        {
                            // The right button resets the panel. Any other button starts a drag.
                            _boxes[i].Reset();
                        }
                        else
                        {
                            _dragging = _boxes[i];
                            // The cursor's offset inside the box keeps the same point under the
                            // cursor while dragging.
                            _grab = m - _boxes[i].Rect.position;
                        }
                        e.Use(); break;
                    }
                }
                break;
            case EventType.MouseDrag:
                if (_dragging != null)
                {
                    Rect r = _dragging.Rect;
                    r.position = m - _grab;
                    float margin = _dragging.Margin;
                    // With sw 1920, width 320 and margin 10, x stays within 10 to 1590. Max keeps
                    // the range valid when a box is wider than the screen.
                    r.x = Mathf.Clamp(r.x, margin, Mathf.Max(margin, sw - r.width - margin));
                    r.y = Mathf.Clamp(r.y, margin, Mathf.Max(margin, sh - r.height - margin));
                    _dragging.Rect = r;
                    e.Use();
                }
                break;
            case EventType.MouseUp:
                if (_dragging != null)
                {
                    // Saved against the current scaled size, the same size Stop uses if the mode
                    // closes mid-drag.
                    _dragging.Save(_dragging.Rect, sw, sh);
                    _dragging = null;
                    e.Use();
                }
                break;
        }
        GUI.matrix = prev;
    }

    #endregion
}
