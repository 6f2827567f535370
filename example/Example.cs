/*
 * Runs a scene from a text script and writes what happens to a text writer. Run points Host's log
 * and scene-load callbacks at the output, registers the scenes and starts the named one. It then
 * feeds each script line to Loop.Do until a command returns false, Host.quit is set or the script
 * ends; the finally puts the earlier callbacks back. In real-time mode a background thread queues
 * typed lines while the main thread keeps stepping frames paced to the wall clock. Loop holds the
 * frame count, the last text printed for each TextMesh and the joystick attached by the "joystick"
 * command.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

/// <summary>
/// The host's part: registers the scene builders, starts a scene and plays the input script, one
/// command a line, printing scene loads, log lines, text changes and dumps.
/// </summary>
public static class Example
{
    public static void Main(string[] args)
    {
        // With no arguments the run starts from "IntroBlack".
        string scene = args.Length > 0 ? args[0] : "IntroBlack";
        // Real-time pacing is used only when input comes from a terminal; piped input runs frames
        // back to back with no sleeping.
        Run(scene, System.Console.In, System.Console.Out, !System.Console.IsInputRedirected);
    }

    /// <summary>
    /// Entry point for callers with their own reader and writer; it always runs without real-time
    /// pacing.
    /// </summary>
    public static void Run(string scene, TextReader script, TextWriter output)
    {
        Run(scene, script, output, false);
    }

    static void Run(string scene, TextReader script, TextWriter output, bool realtime)
    {
        // Saved so the finally can restore whatever callbacks were set before this run.
        var oldlog = Host.log;
        var oldloaded = Host.sceneLoaded;
        var loop = new Loop(output, realtime);
        // Scenes must be registered before Host.Start can load one by name.
        Scenes.RegisterAll();
        Host.log = s => output.WriteLine("log " + s);
        Host.sceneLoaded = name => output.WriteLine("scene " + name);
        try
        {
            Host.Start(scene);
            // Prints the texts the first scene shows before any command runs and records them in
            // shown, so later frames print only changes.
            loop.CheckTexts();
            if (realtime)
            {
                // Lines typed in a terminal arrive while the game runs on in real time.
                var lines = new BlockingCollection<string>();
                var reader = new Thread(() => {
                    string l;
                    while ((l = script.ReadLine()) != null) lines.Add(l);
                    // Marks the queue finished, which lets the main loop tell "no line yet" apart
                    // from "no more lines".
                    lines.CompleteAdding();
                });
                // A background thread does not keep the process alive if it is still blocked
                // reading after the loop ends.
                reader.IsBackground = true;
                reader.Start();
                while (!Host.quit)
                {
                    string line;
                    // A queued line runs first; with none queued and input finished the run ends;
                    // otherwise one frame passes, so the game keeps running between typed
                    // commands.
                    if (lines.TryTake(out line)) { if (!loop.Do(line)) break; }
                    else if (lines.IsCompleted) break;
                    else loop.Step();
                }
            }
            else
            {
                string line;
                // Host.quit is checked before each read, so a scene that quits stops the script.
                while (!Host.quit && (line = script.ReadLine()) != null)
                {
                    if (!loop.Do(line)) break;
                }
            }
        }
        finally
        {
            // The output is flushed and the callbacks restored even when a command throws, for
            // example Enum.Parse on an unknown key name.
            output.Flush();
            Host.log = oldlog;
            Host.sceneLoaded = oldloaded;
        }
    }

    /// <summary>
    /// Per-run state for stepping frames and reporting changes: frames counts steps for pacing, and
    /// shown maps each TextMesh to the text last printed for it.
    /// </summary>
    class Loop
    {
        readonly TextWriter output;
        readonly bool realtime;
        readonly Stopwatch clock = Stopwatch.StartNew();
        long frames;
        readonly Dictionary<TextMesh, string> shown = new Dictionary<TextMesh, string>();
        Rewired.Joystick joystick;

        public Loop(TextWriter output, bool realtime)
        {
            this.output = output;
            this.realtime = realtime;
        }

        // Runs one command; false ends the run.
        public bool Do(string line)
        {
            // Splits on spaces and tabs with empties dropped, so "  wait   2 " gives ["wait", "2"]
            // and a blank line does nothing.
            string[] words = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            switch (words[0])
            {
                case "press":
                    {
                        // Every name is parsed before any key goes down, so a bad name throws
                        // before any key state changes.
                        var keys = new List<KeyCode>();
                        for (int i = 1; i < words.Length; i++) keys.Add(Key(words[i]));
                        // The keys are down for one frame and up for the next, so a press takes
                        // two frames.
                        foreach (KeyCode k in keys) Host.SetKey(k, true);
                        Step();
                        foreach (KeyCode k in keys) Host.SetKey(k, false);
                        Step();
                        break;
                    }
                case "hold":
                    {
                        // Takes a key and seconds, as in "hold space 0.5": the key stays down for
                        // that many seconds of frames, then one more frame runs with it up.
                        KeyCode k = Key(words[1]);
                        Host.SetKey(k, true);
                        Frames(Seconds(words[2]));
                        Host.SetKey(k, false);
                        Step();
                        break;
                    }
                case "type":
                    // Uses the raw line after the word "type" rather than the split words, so
                    // inner spacing survives; a literal backslash-n becomes a newline, so "type
                    // ab\ncd" types ab, a newline, then cd.
                    Host.Type(line.Trim().Substring(4).TrimStart().Replace("\\n", "\n"));
                    Step();
                    break;
                case "wait":
                    Frames(Seconds(words[1]));
                    break;
                case "dump":
                    Dump();
                    break;
                case "joystick":
                    // Kept so that dump can report the joystick's motor levels.
                    joystick = Rewired.ReInput.AttachJoystick();
                    break;
                case "record":
                    // Ticks record on the camera's RotateFilm, as the engine's inspector would.
                    Camera.main.GetComponent<RotateFilm>().record = true;
                    break;
                case "quit":
                    // quit ends the run at once; other commands end it only when a frame has set
                    // Host.quit.
                    return false;
                default:
                    // Unknown commands are reported and skipped, not fatal.
                    output.WriteLine("unknown command: " + line);
                    break;
            }
            return !Host.quit;
        }

        /// <summary>
        /// Matching ignores case, so "space" and "Space" give the same KeyCode; a name that matches
        /// none throws.
        /// </summary>
        static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }

        /// <summary>
        /// The invariant culture makes "0.5" parse the same under every locale.
        /// </summary>
        static float Seconds(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        void Frames(float seconds)
        {
            // Converts seconds to whole frames, rounded, with at least one: if FrameTime were
            // 0.02, "wait 0.5" would run 25 frames and "wait 0" would still run 1.
            int n = Math.Max(1, (int)Math.Round(seconds / Host.FrameTime));
            // Stops early once the game quits.
            for (int i = 0; i < n && !Host.quit; i++) Step();
        }

        public void Step()
        {
            Host.Frame();
            // Each frame is followed by a text check, so changes print in the order the frames
            // produce them.
            CheckTexts();
            frames++;
            if (realtime)
            {
                // due is the time, since the Loop was made, that this many frames should take; the
                // difference is slept. If FrameTime were 1/60 s, 120 frames would be due at 2000
                // ms, so at 1950 ms elapsed it sleeps 50. When behind, it does not sleep, so
                // frames catch up.
                long due = (long)(frames * Host.FrameTime * 1000);
                long wait = due - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
            }
        }

        // Prints each active TextMesh whose shown text changed since the last frame.
        public void CheckTexts()
        {
            foreach (TextMesh t in (TextMesh[])UnityEngine.Object.FindObjectsOfType(typeof(TextMesh)))
            {
                string s = Shown(t.text);
                string old;
                // A TextMesh not seen before counts as having shown the empty string, so a new
                // empty text prints nothing and one with text prints at once.
                shown.TryGetValue(t, out old);
                if (s == (old ?? string.Empty)) continue;
                shown[t] = s;
                output.WriteLine("text " + PathOf(t.transform) + ": " + s);
            }
        }

        // Rich-text tags format the text rather than show, so they are left out.
        static readonly Regex tags = new Regex("</?(color|size|b|i)(=[^>]*)?>");

        static string Shown(string text)
        {
            if (text == null) return string.Empty;
            // Newlines are escaped so each text stays on one output line:
            // "<color=red>Hi</color>\nthere" becomes "Hi\nthere" with a literal backslash.
            return tags.Replace(text, string.Empty).Replace("\n", "\\n");
        }

        /// <summary>
        /// Builds the path from the root down, such as "Menu/Sausage1/Outline".
        /// </summary>
        static string PathOf(Transform t) { return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name; }

        void Dump()
        {
            // One line per object found, giving its path and position, its text if it has a
            // TextMesh, its material values if it has one, and its emitted count only when that is
            // above zero.
            foreach (GameObject go in (GameObject[])UnityEngine.Object.FindObjectsOfType(typeof(GameObject)))
            {
                var b = new StringBuilder("dump " + PathOf(go.transform) + " " + V(go.transform.position));
                var tm = go.GetComponent<TextMesh>();
                if (tm != null) b.Append(" text \"" + Shown(tm.text) + "\"");
                var r = go.GetComponent<Renderer>();
                if (r != null && r.sharedMaterial != null) b.Append(" material " + Values(r.sharedMaterial));
                var ps = go.GetComponent<ParticleSystem>();
                if (ps != null && ps.emitted > 0) b.Append(" emitted " + ps.emitted);
                output.WriteLine(b.ToString());
            }
            // The attached joystick's motors at the level last set.
            if (joystick != null)
            {
                var b = new StringBuilder("dump joystick");
                // Copying into a SortedDictionary prints the motors in index order whatever order
                // vibrations yields.
                var levels = new SortedDictionary<int, float>();
                foreach (var v in joystick.vibrations) levels[v.Key] = v.Value;
                foreach (var l in levels) b.Append(" motor" + l.Key + "=" + F(l.Value));
                output.WriteLine(b.ToString());
            }
        }

        /// <summary>
        /// Prints at most three decimals with no trailing zeros, in the invariant culture: 1.5
        /// gives "1.5", 0.33333 gives "0.333" and 2 gives "2".
        /// </summary>
        static string F(float f) { return f.ToString("0.###", CultureInfo.InvariantCulture); }
        static string V(Vector3 v) { return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")"; }
        static string C(Color c) { return "(" + F(c.r) + ", " + F(c.g) + ", " + F(c.b) + ", " + F(c.a) + ")"; }

        /// <summary>
        /// Writes the material name, then each float property, then each color property, all as
        /// key=value.
        /// </summary>
        static string Values(Material m)
        {
            var b = new StringBuilder(m.name);
            foreach (var p in m.floats) b.Append(" " + p.Key + "=" + F(p.Value));
            foreach (var p in m.colors) b.Append(" " + p.Key + "=" + C(p.Value));
            return b.ToString();
        }
    }
}
