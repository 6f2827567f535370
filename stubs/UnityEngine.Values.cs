// Stand-in for the game engine (plain: no rendering, no sound device): renderers, materials, camera, particles, animation, screen, files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        Material shared;
        bool instanced;

        public Material sharedMaterial { get { return shared; } set { shared = value; instanced = false; } }
        // The renderer's own copy, made on first access.
        public Material material
        {
            get
            {
                if (!instanced && shared != null) { shared = new Material(shared) { name = shared.name + " (Instance)" }; instanced = true; }
                return shared;
            }
        }
        public bool isVisible
        {
            get
            {
                Camera cam = Camera.main;
                if (!enabled || cam == null || !gameObject.activeInHierarchy) return false;
                Vector3 v = cam.WorldToViewportPoint(transform.position);
                // Only the object's pivot point is tested against the main camera; Unity's
                // isVisible is true when the renderer's bounds are seen by any camera, the scene
                // view included.
                return v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f;
            }
        }
        internal override void Cloned() { instanced = false; }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        bool instanced;
        public Mesh mesh
        {
            get
            {
                if (!instanced && sharedMesh != null) { sharedMesh = (Mesh)sharedMesh.Copy(); instanced = true; }
                return sharedMesh;
            }
            set { sharedMesh = value; instanced = true; }
        }
        internal override void Cloned() { instanced = false; }
    }

    public class Mesh : Object { }

    // Named shader values.
    public class Material : Object
    {
        public readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material() { name = "Material"; }
        public Material(Material source)
        {
            name = source.name;
            floats = new Dictionary<string, float>(source.floats);
            colors = new Dictionary<string, Color>(source.colors);
        }
        internal override Object Copy() { return new Material(this) { name = name + "(Clone)" }; }

        public void SetFloat(string name, float value) { floats[name] = value; }
        public float GetFloat(string name) { float v; return floats.TryGetValue(name, out v) ? v : 0f; }
        public void SetColor(string name, Color value) { colors[name] = value; }
        public Color GetColor(string name) { Color c; return colors.TryGetValue(name, out c) ? c : Color.clear; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
    }

    public class Texture2D : Object
    {
        readonly int width;
        readonly Color[] pixels;
        public Texture2D(int width, int height)
        {
            this.width = width;
            pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        /// <summary>
        /// Does nothing here; in Unity, Apply uploads the pixels set so far to the graphics card.
        /// </summary>
        public void Apply() { }
    }

    public class GUITexture : Behaviour
    {
        public Color color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        public Texture2D texture;
    }

    public class TextMesh : Component
    {
        public string text = "";
        public Color color = Color.white;
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        // The first active camera tagged "MainCamera" (or, failing that, named "Main Camera").
        public static Camera main
        {
            get
            {
                Camera named = null;
                foreach (GameObject go in Host.objects)
                {
                    if (!go.activeInHierarchy) continue;
                    var cam = go.GetComponent<Camera>();
                    if (cam == null || !cam.enabled) continue;
                    if (go.tag == "MainCamera") return cam;
                    // A camera found by name alone is kept as a fallback here; Unity's Camera.main
                    // goes by the MainCamera tag only and gives null when no camera has it.
                    if (named == null && go.name == "Main Camera") named = cam;
                }
                return named;
            }
        }

        // Perspective projection: x, y in 0..1 across the view, z the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 d = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            float aspect = (float)Screen.width / Screen.height;
            if (d.z == 0f) return new Vector3(0.5f, 0.5f, 0f);
            return new Vector3(0.5f + d.x / (d.z * h * aspect) / 2f, 0.5f + d.y / (d.z * h) / 2f, d.z);
        }
    }

    public static class RenderSettings
    {
        public static Color fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity = 0.01f;
        public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);
    }

    // Counts what is emitted.
    public class ParticleSystem : Component
    {
        public bool enableEmission = true;
        public float startSpeed = 5f, startSize = 1f, startLifetime = 5f;
        public Color startColor = Color.white;
        public int emitted;

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public float startSize, startLifetime, rotation, angularVelocity;
            public Color32 startColor;
        }

        internal override void Cloned() { emitted = 0; }
        /// <summary>
        /// Emit only adds to the count; unlike Unity, no particles are made, so nothing moves,
        /// renders or dies.
        /// </summary>
        public void Emit(int count) { emitted += count; }
        public void Emit(EmitParams emitParams, int count) { emitted += count; }
        public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, Color32 color) { emitted++; }
        public void Clear(bool withChildren = true) { emitted = 0; }
    }

    public class TextAsset : Object
    {
        public readonly byte[] bytes;
        public TextAsset(byte[] bytes) { this.bytes = bytes; }
        public string text { get { using (var r = new StreamReader(new MemoryStream(bytes), true)) return r.ReadToEnd(); } }
    }

    public static class Resources
    {
        // "X/y" reads Assets/Resources/X/y.txt, .bytes or .xml as a TextAsset; anything else is missing.
        public static Object Load(string path)
        {
            foreach (string ext in new[] { ".txt", ".bytes", ".xml" })
            {
                // Only Assets/Resources at the project root is searched; Unity looks in every
                // folder named Resources under Assets and loads any asset type.
                string file = Host.AssetPath(Path.Combine("Assets", "Resources", path + ext));
                if (File.Exists(file)) return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
            }
            return null;
        }
    }

    public struct Resolution
    {
        public int width, height, refreshRate;
        public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
    }

    public static class Screen
    {
        public static Resolution[] resolutions
        {
            get
            {
                // A fixed list; Unity returns the modes the monitor supports.
                return new[] {
                    new Resolution { width = 1280, height = 720, refreshRate = 60 },
                    new Resolution { width = 1600, height = 900, refreshRate = 60 },
                    new Resolution { width = 1920, height = 1080, refreshRate = 60 },
                };
            }
        }
        public static int width = 1920, height = 1080;
        public static bool fullScreen = true;
        public static Resolution currentResolution { get { return new Resolution { width = width, height = height, refreshRate = 60 }; } }
        /// <summary>
        /// refreshRate is ignored and the new size takes effect at once; Unity applies a resolution
        /// change only when the current frame is finished.
        /// </summary>
        public static void SetResolution(int w, int h, bool full, int refreshRate = 0)
        {
            width = w;
            height = h;
            fullScreen = full;
        }
    }

    public static class Cursor
    {
        public static bool visible = true;
    }

    public static class ScreenCapture
    {
        // Writes a blank 1x1 PNG at the path (nothing if its folder does not exist).
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            // Fixed bytes are written and superSize is ignored, in place of Unity's capture of the
            // rendered frame.
            try { File.WriteAllBytes(filename, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGNgYGAAAAAEAAH2FzhVAAAAAElFTkSuQmCC")); }
            catch (IOException e) { Debug.LogError("Screenshot failed: " + e.Message); }
            catch (UnauthorizedAccessException e) { Debug.LogError("Screenshot failed: " + e.Message); }
        }
    }

    // Plain key=value lines in the file PLAYERPREFS_PATH names.
    public static class PlayerPrefs
    {
        static string FilePath()
        {
            string p = Environment.GetEnvironmentVariable("PLAYERPREFS_PATH");
            if (!string.IsNullOrEmpty(p)) return p;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "standin-playerprefs.txt");
        }
        static Dictionary<string, string> Read()
        {
            var d = new Dictionary<string, string>();
            string path = FilePath();
            if (!File.Exists(path)) return d;
            foreach (string line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1);
            }
            return d;
        }
        static void Write(Dictionary<string, string> d)
        {
            string path = FilePath();
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            File.WriteAllLines(path, d.Select(kv => kv.Key + "=" + kv.Value));
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            string s;
            int v;
            return Read().TryGetValue(key, out s) && int.TryParse(s, out v) ? v : defaultValue;
        }
        public static void SetInt(string key, int value)
        {
            var d = Read();
            d[key] = value.ToString();
            // Each set rewrites the file at once; Unity keeps changes in memory until Save is
            // called or the application quits.
            Write(d);
        }
    }

    // Plays clips by name: time runs by speed, events fire as their time is passed, a clip that ends stops
    // and starts what was queued.
    public class Animation : Behaviour, IEnumerable
    {
        List<AnimationState> states = new List<AnimationState>();
        readonly List<string> queued = new List<string>();

        public AnimationState this[string name] { get { return states.Find(s => s.name == name); } }
        public AnimationClip GetClip(string name) { AnimationState st = this[name]; return st == null ? null : st.clip; }
        public IEnumerator GetEnumerator() { return states.ToArray().GetEnumerator(); }
        internal override void Cloned() { states = states.ConvertAll(s => (AnimationState)s.MemberwiseCopy()); }

        public void AddClip(AnimationClip clip, string newName)
        {
            states.RemoveAll(s => s.name == newName);
            states.Add(new AnimationState { clip = clip, name = newName });
        }
        public bool Play(string name)
        {
            AnimationState st = this[name];
            if (st == null) return false;
            foreach (AnimationState s in states) if (s != st) Stop(s);
            queued.Clear();
            st.enabled = true;
            return true;
        }
        public void PlayQueued(string name)
        {
            if (isPlaying) queued.Add(name);
            else Play(name);
        }
        public void Stop()
        {
            foreach (AnimationState s in states) Stop(s);
            queued.Clear();
        }
        static void Stop(AnimationState s) { s.enabled = false; s.time = 0f; }
        public bool IsPlaying(string name) { AnimationState st = this[name]; return st != null && st.enabled; }
        public bool isPlaying { get { return states.Exists(s => s.enabled); } }

        internal override void Tick()
        {
            foreach (AnimationState s in states.ToArray())
            {
                if (!s.enabled) continue;
                float before = s.time, after = before + Time.deltaTime * s.speed;
                float len = s.length;
                foreach (AnimationEvent e in s.clip.events)
                    if (after > before ? e.time >= before && e.time < after : e.time < before && e.time >= after)
                        gameObject.SendMessage(e.functionName);
                if (!s.enabled) continue;
                s.time = after;
                if (after > len || after < 0f)
                {
                    Stop(s);
                    if (queued.Count > 0) { string next = queued[0]; queued.RemoveAt(0); AnimationState n = this[next]; if (n != null) n.enabled = true; }
                }
            }
        }
    }

    public class AnimationState
    {
        public string name;
        public AnimationClip clip;
        public bool enabled;
        public float speed = 1f, time;
        public float length { get { return clip.length; } }
        public float normalizedTime { get { return length > 0f ? time / length : 0f; } set { time = value * length; } }
        internal object MemberwiseCopy() { return MemberwiseClone(); }
    }

    public class AnimationClip : Object
    {
        public float length;
        internal readonly List<AnimationEvent> events = new List<AnimationEvent>();
        public void AddEvent(AnimationEvent e) { events.Add(e); }
    }

    // Triggers set by name are kept until the host (or a test) reads them.
    public class Animator : Behaviour
    {
        public readonly List<string> triggers = new List<string>();
        public void SetTrigger(string name) { triggers.Add(name); }
    }

    public class AnimationEvent
    {
        public float time;
        public string functionName;
    }
}
