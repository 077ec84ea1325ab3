// Stand-in for the game engine's UI: rect transforms, canvases, graphics, images, masks, toggles and UI events (not the real engine).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    /// <summary>
    /// Imitates the engine's UI closely enough for the tests: each rect's pivot point is written
    /// into localPosition from its parent's rect and its anchors, a root overlay canvas is forced
    /// to cover the screen, graphics find their nearest canvas, and a toggle flips on a left click
    /// inside its world corners and tells its listeners.
    /// </summary>
    public delegate void UnityAction<T0>(T0 arg0);

    public partial class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { _calls.Add(call); }
        internal void CopyTo(UnityEvent<T0> target) { target._calls.AddRange(_calls); }
        public void Invoke(T0 arg0) { foreach (var call in _calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    // The rect comes from the parent's rect and the anchors; the pivot point is written into localPosition,
    // so world positions and corners follow the hierarchy's rotations and scales.
    public partial class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f), _anchoredPosition;
        public Vector2 anchorMin { get { Driven(); return _anchorMin; } set { _anchorMin = value; Place(); } }
        public Vector2 anchorMax { get { Driven(); return _anchorMax; } set { _anchorMax = value; Place(); } }
        public Vector2 pivot { get { Driven(); return _pivot; } set { _pivot = value; Place(); } }
        public Vector2 sizeDelta { get { Driven(); return _sizeDelta; } set { _sizeDelta = value; Place(); } }
        public Vector2 anchoredPosition { get { Driven(); return _anchoredPosition; } set { _anchoredPosition = value; Place(); } }
        public Vector2 offsetMin
        {
            get { Driven(); return new Vector2(_anchoredPosition.x - _sizeDelta.x * _pivot.x, _anchoredPosition.y - _sizeDelta.y * _pivot.y); }
            set
            {
                Vector2 o = value - offsetMin;
                _sizeDelta -= o;
                _anchoredPosition += new Vector2(o.x * (1f - _pivot.x), o.y * (1f - _pivot.y));
                Place();
            }
        }
        public Vector2 offsetMax
        {
            get { Driven(); return new Vector2(_anchoredPosition.x + _sizeDelta.x * (1f - _pivot.x), _anchoredPosition.y + _sizeDelta.y * (1f - _pivot.y)); }
            set
            {
                Vector2 o = value - offsetMax;
                _sizeDelta += o;
                _anchoredPosition += new Vector2(o.x * _pivot.x, o.y * _pivot.y);
                Place();
            }
        }
        public Rect rect
        {
            get
            {
                Driven();
                Rect p = ParentRect();
                float w = p.width * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x, h = p.height * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y;
                return new Rect(-_pivot.x * w, -_pivot.y * h, w, h);
            }
        }
        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Sync();
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
        private Rect ParentRect() => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        private void Sync() { if (parent is RectTransform p) p.Sync(); Place(); }
        private void Place()
        {
            Driven();
            Rect p = ParentRect();
            float x = p.x + p.width * (_anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x) + _anchoredPosition.x;
            float y = p.y + p.height * (_anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y) + _anchoredPosition.y;
            Vector3 lp = localPosition;
            if (lp.x != x || lp.y != y) localPosition = new Vector3(x, y, lp.z);
        }
        // A root screen-space canvas covers the screen, centred on it, as the engine drives it.
        private void Driven()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || canvas.renderMode == RenderMode.WorldSpace || canvas.rootCanvas != canvas) return;
            _anchorMin = _anchorMax = Vector2.zero;
            _pivot = new Vector2(0.5f, 0.5f);
            _sizeDelta = new Vector2(Screen.width, Screen.height);
            _anchoredPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        }
    }

    public static partial class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }
    }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        // The outermost canvas above (or on) this one.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        // The nearest canvas above (or on) this graphic.
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) return c;
                }
                return null;
            }
        }
    }

    public partial class MaskableGraphic : Graphic { }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public partial class RectMask2D : UIBehaviour { }

    public partial class Selectable : UIBehaviour { }

    // Setting isOn (what a click does) notifies onValueChanged when the value changes.
    public partial class Toggle : Selectable
    {
        public partial class ToggleEvent : UnityEvent<bool> { }
        private bool _isOn;
        public ToggleEvent onValueChanged = new ToggleEvent();
        public bool isOn
        {
            get => _isOn;
            set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); }
        }
        // A copy made by Instantiate gets its own event holding the original's listeners.
        internal override void OnClone() { var e = new ToggleEvent(); onValueChanged?.CopyTo(e); onValueChanged = e; }
        public void SetIsOnWithoutNotify(bool value) { _isOn = value; }
        // A left click inside its screen rect (overlay canvas: world = screen pixels) flips it.
        private void Update()
        {
            // This stub flips the toggle on any left mouse press inside its corners, polled from
            // Input in Update, with no event system, raycast, interactable or release check;
            // Unity's Toggle is flipped by a pointer click that the EventSystem sends to it after
            // press and release.
            if (!Input.GetMouseButtonDown(0) || !(transform is RectTransform rt)) return;
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            Vector3 m = Input.mousePosition;
            if (m.x >= c[0].x && m.x <= c[2].x && m.y >= c[0].y && m.y <= c[2].y) isOn = !isOn;
        }
    }
}
