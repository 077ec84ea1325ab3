// Stand-in for the game engine: the host's entry that steps frames, feeds input and runs the object lifecycle (not the real engine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Sim
    {
        internal static bool InFrame;
        public static readonly List<string> Log = new List<string>();
        public static List<KeyCode> KeysDown => Input.Down;
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, double>> s_pendingDestroy = new List<KeyValuePair<Object, double>>();
        static readonly List<KeyCode> s_releaseNext = new List<KeyCode>();


        // ---- frames ----
        public static void Frame(float dt = 1f / 60f)
        {
            Time.frameCount++;
            // deltaTime is set straight to dt with no time scale applied. In the engine,
            // Time.timeScale multiplies it.
            Time.deltaTime = dt; Time.unscaledDeltaTime = dt;
            Time.s_time += dt; Time.s_unscaledTime += dt;
            InFrame = true;
            try
            {
                // The loop calls Start, Update, coroutines, LateUpdate and OnGUI only. FixedUpdate
                // and the physics callbacks are never called here, unlike in the engine's player
                // loop.
                List<MonoBehaviour> all = Behaviours();
                foreach (MonoBehaviour b in all)
                    if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; Call(b, "Start"); }
                foreach (MonoBehaviour b in all)
                    if (b.m_started && b.isActiveAndEnabled) Call(b, "Update");
                RunCoroutines();
                foreach (MonoBehaviour b in Behaviours())
                    if (b.m_started && b.isActiveAndEnabled) Call(b, "LateUpdate");
                var calls = new List<Action>();
                foreach (MonoBehaviour b in Behaviours())
                {
                    if (b.m_started && Find(b.GetType(), "OnGUI") != null) calls.Add(b.RunOnGUI);
                }
                GUIPhase.Run(calls);
            }
            finally
            {
                InFrame = false;
                RunDestroys(false);
                Input.Down.Clear(); Input.Up.Clear(); Input.Typed = ""; Input.Scroll = Vector2.zero;
                foreach (KeyCode k in s_releaseNext) Release(k);
                s_releaseNext.Clear();
            }
        }
        public static void Frames(int n, float dt = 1f / 60f) { for (int i = 0; i < n; i++) Frame(dt); }
        public static void Seconds(float s, float dt = 1f / 60f) { int n = (int)Math.Ceiling(s / dt - 1e-4); Frames(Math.Max(n, 1), dt); }

        // Live behaviours in creation order.
        static List<MonoBehaviour> Behaviours()
        {
            var l = new List<MonoBehaviour>();
            foreach (Object o in Object.Live.Values) if (o is MonoBehaviour b && !b.m_destroyed) l.Add(b);
            return l;
        }

        // ---- input for the coming frame ----
        public static void Hold(KeyCode k) => Input.Held.Add(k);
        public static void Release(KeyCode k) { if (Input.Held.Remove(k)) Input.Up.Add(k); }
        public static void Press(KeyCode k) { Input.Held.Add(k); if (!Input.Down.Contains(k)) Input.Down.Add(k); }
        public static void Tap(KeyCode k) { Press(k); s_releaseNext.Add(k); }
        public static void Type(string text) => Input.Typed += text;
        public static void MouseAt(float x, float y) => Input.Mouse = new Vector3(x, y, 0f);
        public static void MouseDown(int button) => Press(KeyCode.Mouse0 + button);
        public static void MouseUp(int button) => Release(KeyCode.Mouse0 + button);
        public static void Scroll(float y) => Input.Scroll = new Vector2(Input.Scroll.x, Input.Scroll.y + y);

        // ---- reset between tests ----
        public static void Reset()
        {
            InFrame = false;
            foreach (Object o in new List<Object>(Object.Live.Values))
                if (o is GameObject g && !g.m_destroyed && g.m_transform.m_parent == null) DestroyNow(g);
            foreach (Object o in new List<Object>(Object.Live.Values)) DestroyNow(o);
            Object.Live.Clear();
            Coroutines.Clear(); s_pendingDestroy.Clear(); s_releaseNext.Clear();
            Input.Held.Clear(); Input.Down.Clear(); Input.Up.Clear(); Input.Typed = ""; Input.Scroll = Vector2.zero; Input.Mouse = Vector3.zero;
            Time.deltaTime = 0f; Time.unscaledDeltaTime = 0f; // time runs on across worlds, as in one game session
            Screen.width = 1920; Screen.height = 1080;
            Random.InitState(0);
            Log.Clear();
            ResetGui(); ResetPhysics(); ResetRendering();
        }
        // Optional hooks for the other engine files to clear their own static state on Reset.
        static partial void ResetGui();
        static partial void ResetPhysics();
        static partial void ResetRendering();

        // ---- lifecycle messages, found by name on the runtime type and its bases ----
        static readonly Dictionary<System.Type, Dictionary<string, MethodInfo>> s_methods = new Dictionary<System.Type, Dictionary<string, MethodInfo>>();
        internal static MethodInfo Find(System.Type type, string name)
        {
            if (!s_methods.TryGetValue(type, out var byName)) s_methods[type] = byName = new Dictionary<string, MethodInfo>();
            if (byName.TryGetValue(name, out MethodInfo m)) return m;
            for (System.Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                if (m != null) break;
            }
            byName[name] = m;
            return m;
        }
        internal static void Call(Component c, string name)
        {
            MethodInfo m = Find(c.GetType(), name);
            if (m == null) return;
            try
            {
                object r = m.Invoke(c, null);
                if (r is IEnumerator e && c is MonoBehaviour mb) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Awake(Component c)
        {
            if (c.m_awoken) return;
            c.m_awoken = true;
            if (c is MonoBehaviour) Call(c, "Awake");
        }
        static void Enable(Component c)
        {
            if (c is Behaviour b && b.m_enabled && !b.m_enableCalled && !b.m_destroyed) { b.m_enableCalled = true; if (b is MonoBehaviour) Call(b, "OnEnable"); }
        }
        static void Disable(Component c)
        {
            if (c is Behaviour b && b.m_enableCalled) { b.m_enableCalled = false; if (b is MonoBehaviour) Call(b, "OnDisable"); }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.m_awoken) Awake(b);
            if (b.m_enabled) Enable(b); else Disable(b);
        }

        // The object's activeInHierarchy changed: walk it and its children that follow it.
        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (c.m_destroyed) continue;
                if (nowActive) { Awake(c); Enable(c); }
                else
                {
                    Disable(c);
                    if (c is MonoBehaviour mb) foreach (Coroutine co in Coroutines) if (co.m_owner == mb) co.m_done = true;
                }
            }
            foreach (Transform ch in go.m_transform.m_children.ToArray())
                if (ch.m_gameObject.m_activeSelf && !ch.m_gameObject.m_destroyed) ActiveChanged(ch.m_gameObject, nowActive);
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(go.m_transform)) return go.m_transform;
                var nt = (Transform)Activator.CreateInstance(type, true);
                Transform old = go.m_transform;
                nt.m_gameObject = go;
                nt.m_localPosition = old.m_localPosition; nt.m_localRotation = old.m_localRotation; nt.m_localScale = old.m_localScale;
                nt.m_parent = old.m_parent; nt.m_children = old.m_children;
                if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = nt;
                foreach (Transform ch in nt.m_children) ch.m_parent = nt;
                go.m_transform = nt; go.m_components[0] = nt;
                old.m_gameObject = null; old.Unregister();
                return nt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = go;
            go.m_components.Add(c);
            if (go.activeInHierarchy) { Awake(c); Enable(c); }
            return c;
        }

        // ---- destroy ----
        internal static void Destroy(Object obj, float t)
        {
            if (Object.IsNull(obj)) return;
            // Outside a frame, a destroy with no delay happens at once, while the engine always
            // defers Destroy to the end of the current frame. A second request for an object
            // already pending is ignored.
            if (!InFrame && t <= 0f) { DestroyNow(obj); return; }
            foreach (var p in s_pendingDestroy) if (ReferenceEquals(p.Key, obj)) return;
            s_pendingDestroy.Add(new KeyValuePair<Object, double>(obj, Time.s_time + t));
        }

        static void RunDestroys(bool all)
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = s_pendingDestroy.FindAll(p => all || p.Value <= Time.s_time + 1e-9);
                if (due.Count == 0) return;
                s_pendingDestroy.RemoveAll(p => due.Contains(p));
                foreach (var p in due) DestroyNow(p.Key);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj)) return;
            // Destroying a Transform falls through to an empty branch and does nothing here. The
            // engine refuses it and logs an error.
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) ActiveChanged(go, false);
                DestroyTree(go);
                go.m_transform.m_parent?.m_children.Remove(go.m_transform);
                go.m_transform.m_parent = null;
            }
            else if (obj is Transform) { }
            else if (obj is Component c)
            {
                if (c.m_gameObject != null && c.m_gameObject.activeInHierarchy) Disable(c);
                if (c.m_awoken && c is MonoBehaviour) Call(c, "OnDestroy");
                c.m_gameObject?.m_components.Remove(c);
                c.Unregister();
            }
            else obj.Unregister();
        }

        static void DestroyTree(GameObject go)
        {
            go.m_destroyed = true;
            foreach (Component c in go.m_components.ToArray())
            {
                if (c.m_awoken && c is MonoBehaviour) Call(c, "OnDestroy");
                c.Unregister();
            }
            foreach (Transform ch in go.m_transform.m_children.ToArray()) DestroyTree(ch.m_gameObject);
            go.Unregister();
        }

        // ---- instantiate ----
        internal static Object Clone(Object original, Transform parent, bool world, Vector3 pos, Quaternion rot)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.m_gameObject;
            if (src == null) return original.CloneRaw();

            var map = new Dictionary<Object, Object>();
            if (parent == null && !world) { world = true; pos = src.m_transform.position; rot = src.m_transform.rotation; }
            GameObject copy = CloneTree(src, map);
            copy.name = src.name + "(Clone)";
            foreach (Object o in map.Values) if (o is Component c) Remap(c, map);
            Transform t = copy.m_transform;
            t.m_parent = parent;
            parent?.m_children.Add(t);
            if (world) { t.position = pos; t.rotation = rot; }
            if (copy.activeInHierarchy) ActiveChanged(copy, true);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(true);
            go.name = src.name; go.layer = src.layer; go.tag = src.tag; go.hideFlags = src.hideFlags;
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            foreach (Component c in src.m_components)
            {
                var cc = (Component)c.CloneRaw();
                cc.m_gameObject = go; cc.m_awoken = false;
                if (cc is Behaviour b) b.m_enableCalled = false;
                if (cc is MonoBehaviour mb) mb.m_started = false;
                go.m_components.Add(cc);
                map[c] = cc;
            }
            go.m_transform = (Transform)go.m_components[0];
            go.m_transform.m_parent = null;
            go.m_transform.m_children = new List<Transform>();
            foreach (Transform ch in src.m_transform.m_children)
            {
                GameObject cg = CloneTree(ch.m_gameObject, map);
                cg.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(cg.m_transform);
            }
            return go;
        }

        static readonly Dictionary<System.Type, List<FieldInfo>> s_fields = new Dictionary<System.Type, List<FieldInfo>>();
        static List<FieldInfo> Fields(System.Type type)
        {
            if (s_fields.TryGetValue(type, out var list)) return list;
            list = new List<FieldInfo>();
            for (System.Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType) list.Add(f);
            return s_fields[type] = list;
        }

        // References into the cloned tree point at the copies; lists and arrays get their own shallow copy.
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Fields(c.GetType()))
            {
                object v = f.GetValue(c);
                if (v == null) continue;
                if (v is Object o) { if (map.TryGetValue(o, out Object n)) f.SetValue(c, n); }
                else if (v is Array a)
                {
                    var na = (Array)a.Clone();
                    for (int i = 0; i < na.Length; i++) if (na.GetValue(i) is Object e && map.TryGetValue(e, out Object n)) na.SetValue(n, i);
                    f.SetValue(c, na);
                }
                else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                {
                    var nl = (IList)Activator.CreateInstance(v.GetType(), l);
                    for (int i = 0; i < nl.Count; i++) if (nl[i] is Object e && map.TryGetValue(e, out Object n)) nl[i] = n;
                    f.SetValue(c, nl);
                }
            }
        }

        // ---- coroutines and invokes ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            Coroutines.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            co.m_waitFor = null; co.m_resumeAt = 0;
            while (co.m_stack.Count > 0 && !co.m_done)
            {
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.m_done = true; break; }
                if (!more) { co.m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                // Any other yielded value, such as null or WaitForEndOfFrame, simply resumes on a
                // later frame. The engine would resume WaitForEndOfFrame at the end of the same
                // frame.
                if (y is WaitForSeconds w) co.m_resumeAt = Time.s_time + w.m_seconds;
                else if (y is Coroutine other) co.m_waitFor = other;
                co.m_yieldFrame = Time.frameCount;
                return;
            }
            co.m_done = true;
        }

        static void RunCoroutines()
        {
            foreach (Coroutine co in Coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (Object.IsNull(co.m_owner) || !co.m_owner.gameObject.activeInHierarchy) { co.m_done = true; continue; }
                if (Time.frameCount <= co.m_yieldFrame) continue;
                if (co.m_waitFor != null && !co.m_waitFor.m_done) continue;
                if (co.m_resumeAt > Time.s_time + 1e-6) continue;
                Step(co);
            }
            Coroutines.RemoveAll(c => c.m_done);
        }
    }
}
