// Stand-in for the game engine (plain: no rendering, no sound device): the host's frame loop, scenes, time, input, messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        public const float FrameTime = 1f / 60f;
        public static bool quit;
        public static Action<string> log = s => Console.WriteLine("log " + s);
        public static Action<string> sceneLoaded;

        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static List<GameObject> objects = new List<GameObject>();
        static readonly List<GameObject> prefabs = new List<GameObject>();
        internal static List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
        internal static List<Coroutine> coroutines = new List<Coroutine>();
        internal static List<Invocation> invokes = new List<Invocation>();
        internal static bool building;
        internal static string scene = "", pendingLoad;
        static int cloning;
        static float fixedDue;
        static int fixedSteps;

        public static void RegisterScene(string name, Action build) { scenes[name] = build; }

        // Forgets all objects, pending loads, time, input, the quit flag and the random state, then loads scene.
        public static void Start(string scene)
        {
            foreach (GameObject go in objects) Forgotten(go);
            foreach (GameObject go in prefabs) Forgotten(go);
            objects.Clear();
            prefabs.Clear();
            destroyQueue.Clear();
            coroutines.Clear();
            invokes.Clear();
            pendingLoad = null;
            quit = false;
            building = false;
            cloning = 0;
            fixedDue = 0f;
            fixedSteps = 0;
            Time.Reset();
            Input.Reset();
            Random.InitState(0);
            Load(scene);
            foreach (MonoBehaviour mb in Live()) if (mb.awoken) Send(mb, "OnApplicationFocus", true);
        }

        // Takes go and its children out of the scene: no messages, not found; Instantiate makes live copies.
        public static GameObject MakePrefab(GameObject go) { MarkPrefab(go); prefabs.Add(go); return go; }

        static void Forgotten(GameObject go)
        {
            go.destroyed = true;
            foreach (Component c in go.components) c.destroyed = true;
            foreach (Transform t in go.transform.children) Forgotten(t.gameObject);
        }

        internal static void MarkPrefab(GameObject go)
        {
            go.prefab = true;
            objects.Remove(go);
            foreach (Transform c in go.transform.children) MarkPrefab(c.gameObject);
        }

        public static void SetKey(KeyCode key, bool down) { if (down) Input.pending.Add(key); else Input.pending.Remove(key); }
        public static void Type(string text) { Input.typed += text; }

        // The file or folder at `relative` (e.g. "Assets/Data/x.bytes") below the nearest folder, from the
        // current directory upward, that holds an Assets folder; the path as given if there is none.
        public static string AssetPath(string relative)
        {
            for (string dir = Directory.GetCurrentDirectory(); dir != null; dir = Path.GetDirectoryName(dir))
                if (Directory.Exists(Path.Combine(dir, "Assets"))) return Path.Combine(dir, relative);
            return relative;
        }

        // One frame: key edges, time, FixedUpdate steps due, Start, Update, components' own ticks (animation,
        // audio), Invoke and coroutines, LateUpdate, then the destroy queue and a pending scene load.
        public static void Frame()
        {
            Time.frameCount++;
            Input.NextFrame();
            // Every frame lasts exactly FrameTime (1/60 s) times timeScale, so at timeScale 1 each
            // Frame call adds about 0.0167 to time. Unity instead measures deltaTime from the real
            // time that has passed.
            Time.deltaTime = FrameTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += FrameTime;

            while (fixedDue + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                fixedDue += Time.fixedDeltaTime;
                float dt = Time.deltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                foreach (MonoBehaviour mb in Live()) if (mb.started && Runs(mb)) Send(mb, "FixedUpdate");
                fixedSteps++;
                foreach (Coroutine c in coroutines.ToArray())
                    if (!c.done && c.waitFor is WaitForFixedUpdate && c.lastFixed < fixedSteps) Step(c);
                Time.deltaTime = dt;
            }

            // Start is sent here, after this frame's FixedUpdate steps, so a script that has just
            // woken gets its first FixedUpdate only in the next frame. Unity calls Start before a
            // script's first FixedUpdate.
            foreach (MonoBehaviour mb in Live())
                if (!mb.started && Runs(mb)) { mb.started = true; Send(mb, "Start"); }
            foreach (MonoBehaviour mb in Live()) if (mb.started && Runs(mb)) Send(mb, "Update");
            foreach (GameObject go in objects.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components.ToArray())
                        if (!c.destroyed && (!(c is Behaviour b) || b.enabled))
                        {
                            try { c.Tick(); }
                            catch (Exception e) { Report(e); }
                        }

            foreach (Invocation inv in invokes.ToArray())
                if (inv.time <= Time.time && invokes.Remove(inv)) Send(inv.owner, inv.method);
            foreach (Coroutine c in coroutines.ToArray())
                if (!c.done && c.lastFrame < Time.frameCount && Due(c)) Step(c);
            coroutines.RemoveAll(c => c.done);

            foreach (MonoBehaviour mb in Live()) if (mb.started && Runs(mb)) Send(mb, "LateUpdate");

            foreach (var d in destroyQueue.ToArray())
                if (d.Value <= Time.time) { destroyQueue.Remove(d); DestroyNow(d.Key, false); }
            objects.RemoveAll(g => g.destroyed);
            if (pendingLoad != null) { string s = pendingLoad; pendingLoad = null; Load(s); }
        }

        static bool Runs(MonoBehaviour mb) { return !mb.destroyed && mb.enabled && mb.awoken && mb.gameObject.activeInHierarchy; }

        static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in objects)
                if (go.activeInHierarchy)
                    foreach (Component c in go.components) if (c is MonoBehaviour mb) list.Add(mb);
            return list;
        }

        static void Load(string name)
        {
            foreach (GameObject go in objects.ToArray())
                if (go.transform.parent == null && !go.keep) DestroyNow(go, false);
            objects.RemoveAll(g => g.destroyed);
            if (!scenes.TryGetValue(name, out Action build)) { log("Scene '" + name + "' couldn't be loaded: not registered"); return; }
            scene = name;
            Time.levelLoadTime = Time.time;
            building = true;
            try { build(); }
            finally { building = false; }
            foreach (GameObject go in objects.ToArray()) Wake(go);
            if (sceneLoaded != null) sceneLoaded(name);
        }

        // Awake then OnEnable for the components of go that have not had them.
        static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy || go.prefab) return;
            foreach (Component c in go.components.ToArray())
            {
                if (c is AudioSource a && !a.woke) { a.woke = true; a.Woken(); }
                if (!(c is MonoBehaviour mb) || mb.awoken || mb.destroyed || !go.activeInHierarchy) continue;
                mb.awoken = true;
                Send(mb, "Awake");
                if (mb.enabled && !mb.destroyed && go.activeInHierarchy) Send(mb, "OnEnable");
            }
        }

        internal static void Added(Component c)
        {
            if (building || cloning > 0) return;
            Wake(c.gameObject);
        }

        internal static void Activated(GameObject go)
        {
            if (building || cloning > 0 || go.prefab) return;
            Reenable(go);
        }

        static void Reenable(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
            {
                if (c is AudioSource a && a.enabled) { a.woke = true; a.Woken(); }
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (!mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
                if (mb.enabled && !mb.destroyed && go.activeInHierarchy) Send(mb, "OnEnable");
            }
            foreach (Transform t in go.transform.children.ToArray()) if (t.gameObject.active) Reenable(t.gameObject);
        }

        internal static void Deactivating(GameObject go, bool wasActive)
        {
            if (!wasActive || building || go.prefab) return;
            foreach (Component c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                foreach (Coroutine co in coroutines) if (co.owner == (object)mb) co.done = true;
                if (mb.awoken && mb.enabled) Send(mb, "OnDisable");
            }
            foreach (Transform t in go.transform.children.ToArray()) if (t.gameObject.active) Deactivating(t.gameObject, true);
        }

        internal static void DestroyNow(Object obj, bool compact = true)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                Deactivating(go, go.activeInHierarchy);
                Gone(go);
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                if (compact) objects.RemoveAll(g => g.destroyed);
            }
            else if (obj is Transform) log("Can't destroy Transform component of '" + obj.name + "'.");
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb && mb.awoken && mb.enabled && c.gameObject.activeInHierarchy) Send(mb, "OnDisable");
                if (c is MonoBehaviour mb2 && mb2.awoken) Send(mb2, "OnDestroy");
                c.destroyed = true;
                c.gameObject.components.Remove(c);
                Forget(c);
            }
            else obj.destroyed = true;
        }

        static void Gone(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed && !go.prefab) Send(mb, "OnDestroy");
            go.destroyed = true;
            foreach (Component c in go.components) { c.destroyed = true; Forget(c); }
            foreach (Transform t in go.transform.children.ToArray()) Gone(t.gameObject);
        }

        static void Forget(Component c)
        {
            foreach (Coroutine co in coroutines) if (co.owner == (object)c) co.done = true;
            invokes.RemoveAll(i => i.owner == (object)c);
        }

        // Instantiate: copies a GameObject hierarchy (or the one a component sits in) or a plain object.
        internal static Object Clone(Object original, Transform parent, bool pose, Vector3 position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component)) return original.Copy();
            GameObject src = original is Component oc ? oc.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            GameObject copy;
            cloning++;
            try
            {
                copy = CopyTree(src, map);
                foreach (var pair in map)
                    if (pair.Key is Component && !(pair.Key is Transform)) { CopyFields(pair.Key, pair.Value, map); ((Component)pair.Value).Cloned(); }
            }
            finally { cloning--; }
            copy.name = src.name + "(Clone)";
            Transform t = copy.transform;
            if (parent != null) t.SetParent(parent, false);
            if (pose) { t.position = position; t.rotation = rotation; }
            else if (parent == null) { t.localPosition = src.transform.position; t.localRotation = src.transform.rotation; }
            if (copy.activeInHierarchy && !copy.prefab) Activated(copy);
            return map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name);
            go.active = src.active;
            go.tag = src.tag;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType());
                cc.gameObject = go;
                go.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in src.transform.children)
            {
                GameObject cg = CopyTree(child.gameObject, map);
                cg.transform.SetParent(go.transform, false);
            }
            return go;
        }

        /// <summary>
        /// Every instance field is copied, private and non-serialized ones included, while Unity's
        /// Instantiate copies only serialized fields. As in Unity, references to objects inside the
        /// copied hierarchy are swapped for their copies.
        /// </summary>
        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (t == typeof(MonoBehaviour)) continue;
                    object v = f.GetValue(from);
                    f.SetValue(to, Remap(v, map));
                }
            }
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array a)
            {
                var b = (Array)a.Clone();
                for (int i = 0; i < b.Length; i++) if (b.GetValue(i) is Object e && map.TryGetValue(e, out Object me)) b.SetValue(me, i);
                return b;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in l) nl.Add(e is Object eo && map.TryGetValue(eo, out Object me) ? me : e);
                return nl;
            }
            return v;
        }

        // Messages and coroutines.
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name, int args)
        {
            if (methods.TryGetValue((type, name, args), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == args) { m = mi; break; }
            methods[(type, name, args)] = m;
            return m;
        }

        internal static void Send(MonoBehaviour mb, string name, object arg = null)
        {
            MethodInfo m = FindMethod(mb.GetType(), name, arg == null ? 0 : 1);
            if (m == null && arg != null) m = FindMethod(mb.GetType(), name, 0);
            if (m == null) return;
            object result;
            try { result = m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Report(e.InnerException); return; }
            if (result is IEnumerator routine) StartRoutine(mb, routine, name);
        }

        // An exception in a script is logged (without the reflection frames) and the frame goes on, as in the engine.
        static void Report(Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            var lines = new List<string> { e.GetType().Name + ": " + e.Message };
            foreach (string l in (e.StackTrace ?? "").Split('\n'))
                if (!l.Contains("System.Reflection.") && !l.Contains("InvokeStub_")) lines.Add(l.TrimEnd('\r'));
            log(string.Join("\n", lines));
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine, string method)
        {
            var c = new Coroutine { owner = owner, routine = routine, method = method };
            if (!owner.gameObject.activeInHierarchy)
            {
                log("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                c.done = true;
                return c;
            }
            coroutines.Add(c);
            Step(c);
            return c;
        }

        static bool Due(Coroutine c)
        {
            if (c.waitFor is Coroutine inner) return inner.done;
            if (c.waitFor is WaitForFixedUpdate) return false;
            return Time.time >= c.resumeAt;
        }

        static void Step(Coroutine c)
        {
            c.lastFrame = Time.frameCount;
            c.lastFixed = fixedSteps;
            bool more;
            try { more = c.routine.MoveNext(); }
            catch (Exception e) { Report(e); more = false; }
            if (!more || c.done)
            {
                c.done = true;
                foreach (Coroutine p in coroutines.ToArray()) if (p.waitFor == c && !p.done && p.lastFrame < Time.frameCount) Step(p);
                return;
            }
            object y = c.routine.Current;
            c.waitFor = null;
            c.resumeAt = 0f;
            if (y is WaitForSeconds w) c.resumeAt = Time.time + w.seconds;
            else if (y is WaitForFixedUpdate) c.waitFor = y;
            else if (y is Coroutine inner) c.waitFor = inner;
            else if (y is IEnumerator nested) c.waitFor = StartRoutine(c.owner, nested, null);
        }
    }

    class Invocation
    {
        public MonoBehaviour owner;
        public string method;
        public float time;
    }

    public static class Time
    {
        public static float deltaTime, time, unscaledTime, timeScale = 1f, fixedDeltaTime = 0.02f;
        public static int frameCount;
        internal static float levelLoadTime;
        public static float timeSinceLevelLoad { get { return time - levelLoadTime; } }

        internal static void Reset()
        {
            deltaTime = time = unscaledTime = levelLoadTime = 0f;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            frameCount = 0;
        }
    }

    public static class Input
    {
        internal static HashSet<KeyCode> pending = new HashSet<KeyCode>(), held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        internal static string typed = "";
        static string text = "";
        static readonly Dictionary<string, KeyCode> buttons = new Dictionary<string, KeyCode> { { "Escape", KeyCode.Escape } };

        internal static void Reset()
        {
            pending.Clear(); held.Clear(); down.Clear();
            typed = text = "";
        }

        internal static void NextFrame()
        {
            down = new HashSet<KeyCode>(pending);
            down.ExceptWith(held);
            held = new HashSet<KeyCode>(pending);
            text = typed;
            typed = "";
        }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        /// <summary>
        /// Only the button name "Escape" is known here, mapped to the Escape key. Unity reads
        /// button names from the Input Manager, so a name that is set up there, such as "Cancel",
        /// throws here.
        /// </summary>
        public static bool GetButtonDown(string button)
        {
            if (!buttons.TryGetValue(button, out KeyCode k)) throw new ArgumentException("Input Button " + button + " is not setup.");
            return GetKeyDown(k);
        }
        public static bool anyKey { get { return held.Count > 0; } }
        public static string inputString { get { return text; } }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
    }

    public class AsyncOperation : YieldInstruction
    {
    }

    public static class Application
    {
        /// <summary>
        /// Always false, unlike Unity, which gives true when the game runs inside the editor.
        /// </summary>
        public static bool isEditor { get { return false; } }
        public static void LoadLevel(string name) { Host.pendingLoad = name; }
        /// <summary>
        /// Only sets Host.quit, and nothing in Frame stops on it, whereas a Unity player closes.
        /// </summary>
        public static void Quit() { Host.quit = true; }
    }

    public static class Debug
    {
        public static void Log(object message) { Host.log(message == null ? "Null" : message.ToString()); }
        /// <summary>
        /// Goes to the same log as Log with no error mark, unlike Unity, which records it as an
        /// error.
        /// </summary>
        public static void LogError(object message) { Host.log(message == null ? "Null" : message.ToString()); }
        /// <summary>
        /// DrawLine and DrawRay draw nothing in this stub, while Unity shows the line in the Scene
        /// view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
    }
}
