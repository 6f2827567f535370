// Stand-in for the iTween tween package: tweens that move, turn, scale, shake and punch objects over their time, then end.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// One running tween: a component on the object it drives, listed in tweens until it ends or is stopped.
public class iTween : MonoBehaviour
{
    public enum EaseType { linear, easeInOutQuad }

    static readonly List<iTween> running = new List<iTween>();

    // The running tweens (those whose object is gone, as after a new start of the host, drop out).
    public static List<iTween> tweens {
        get {
            running.RemoveAll(t => !t);
            return running;
        }
    }

    enum Kind { Move, Rotate, Scale, ShakePosition, ShakeRotation, PunchPosition, Audio }

    Kind kind;
    float time;
    float elapsed;
    EaseType ease;
    bool live;
    Vector3 from, to;            // positions or scales; the amount for shakes and punches
    Quaternion rotfrom, rotto;   // rotations; rotfrom is the resting rotation for ShakeRotation
    Vector3 offset;              // what a shake or punch of position added last frame
    AudioSource source;
    float volfrom, volto, pitchfrom, pitchto;
    System.Random rnd;

    public static Hashtable Hash(params object[] args)
    {
        Hashtable h = new Hashtable();
        for (int i = 0; i + 1 < args.Length; i += 2) {
            h[args[i]] = args[i + 1];
        }
        return h;
    }

    public static void MoveTo(GameObject target, Vector3 position, float time)
    {
        iTween tw = Launch(target, Kind.Move, time, EaseType.linear);
        tw.from = target.transform.position;
        tw.to = position;
    }

    public static void MoveTo(GameObject target, Hashtable args)
    {
        EaseType ease = args.ContainsKey("easetype") ? (EaseType)args["easetype"] : EaseType.linear;
        iTween tw = Launch(target, Kind.Move, System.Convert.ToSingle(args["time"]), ease);
        tw.from = target.transform.position;
        tw.to = (Vector3)args["position"];
    }

    public static void MoveFrom(GameObject target, Vector3 position, float time)
    {
        iTween tw = Launch(target, Kind.Move, time, EaseType.linear);
        tw.from = position;
        tw.to = target.transform.position;
        target.transform.position = position;
    }

    public static void RotateFrom(GameObject target, Vector3 rotation, float time)
    {
        iTween tw = Launch(target, Kind.Rotate, time, EaseType.linear);
        tw.rotfrom = Quaternion.Euler(rotation.x, rotation.y, rotation.z);
        tw.rotto = target.transform.rotation;
        target.transform.rotation = tw.rotfrom;
    }

    public static void ScaleFrom(GameObject target, Vector3 scale, float time)
    {
        iTween tw = Launch(target, Kind.Scale, time, EaseType.linear);
        tw.from = scale;
        tw.to = target.transform.localScale;
        target.transform.localScale = scale;
    }

    public static void ShakePosition(GameObject target, Vector3 amount, float time)
    {
        iTween tw = Launch(target, Kind.ShakePosition, time, EaseType.linear);
        tw.to = amount;
    }

    public static void ShakeRotation(GameObject target, Vector3 amount, float time)
    {
        iTween tw = Launch(target, Kind.ShakeRotation, time, EaseType.linear);
        tw.to = amount;
        tw.rotfrom = target.transform.localRotation;
    }

    // The punch is applied in world space, the only space the code asks for.
    public static void PunchPosition(GameObject target, Hashtable args)
    {
        iTween tw = Launch(target, Kind.PunchPosition, System.Convert.ToSingle(args["time"]), EaseType.linear);
        tw.to = (Vector3)args["amount"];
    }

    // Sets the AudioSource on target to volume and pitch, then brings both back to what they were.
    public static void AudioFrom(GameObject target, float volume, float pitch, float time)
    {
        iTween tw = Launch(target, Kind.Audio, time, EaseType.linear);
        tw.source = target.GetComponent<AudioSource>();
        tw.volfrom = volume;
        tw.volto = tw.source.volume;
        tw.pitchfrom = pitch;
        tw.pitchto = tw.source.pitch;
        tw.source.volume = volume;
        tw.source.pitch = pitch;
    }

    // Stops every running tween where it stands.
    public static void Stop()
    {
        foreach (iTween tw in tweens.ToArray()) {
            tw.End();
        }
    }

    // Stops the tweens on target.
    public static void Stop(GameObject target)
    {
        Stop(target, false);
    }

    // Stops the tweens on target, and those on its children too when includechildren is set.
    public static void Stop(GameObject target, bool includechildren)
    {
        foreach (iTween tw in tweens.ToArray()) {
            Transform t = tw.transform;
            if (t == target.transform) {
                tw.End();
                continue;
            }
            if (!includechildren) continue;
            for (Transform p = t.parent; p != null; p = p.parent) {
                if (p == target.transform) {
                    tw.End();
                    break;
                }
            }
        }
    }

    // A new tween takes over from a running one of the same kind on the same object.
    static iTween Launch(GameObject target, Kind kind, float time, EaseType ease)
    {
        foreach (iTween old in tweens.ToArray()) {
            if (old.kind == kind && old.gameObject == target) old.End();
        }
        iTween tw = target.AddComponent<iTween>();
        tw.kind = kind;
        tw.time = time;
        tw.ease = ease;
        tw.live = true;
        tw.rnd = new System.Random(1);
        running.Add(tw);
        return tw;
    }

    void End()
    {
        live = false;
        running.Remove(this);
        Destroy(this);
    }

    void OnDestroy()
    {
        running.Remove(this);
    }

    void Update()
    {
        if (!live) return;
        elapsed += Time.deltaTime;
        float t = time > 0f ? Mathf.Min(elapsed / time, 1f) : 1f;
        float e = t;
        if (ease == EaseType.easeInOutQuad) {
            e = t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
        }
        switch (kind) {
            case Kind.Move:
                transform.position = Vector3.Lerp(from, to, e);
                break;
            case Kind.Rotate:
                transform.rotation = Quaternion.Slerp(rotfrom, rotto, e);
                break;
            case Kind.Scale:
                transform.localScale = Vector3.Lerp(from, to, e);
                break;
            case Kind.ShakePosition: {
                // A random offset within the amount, dying away; added on top of other motion.
                Vector3 off = t < 1f ? Jitter(to * (1f - t)) : Vector3.zero;
                transform.position = transform.position + off - offset;
                offset = off;
                break;
            }
            case Kind.ShakeRotation: {
                Vector3 off = t < 1f ? Jitter(to * (1f - t)) : Vector3.zero;
                transform.localRotation = rotfrom * Quaternion.Euler(off.x, off.y, off.z);
                break;
            }
            case Kind.PunchPosition: {
                // Out along the amount at once, then swinging back and forth to rest.
                Vector3 off = to * (Mathf.Sin(t * Mathf.PI * 4f) * (1f - t));
                transform.position = transform.position + off - offset;
                offset = off;
                break;
            }
            case Kind.Audio:
                source.volume = Mathf.Lerp(volfrom, volto, e);
                source.pitch = Mathf.Lerp(pitchfrom, pitchto, e);
                break;
        }
        if (t >= 1f) End();
    }

    Vector3 Jitter(Vector3 amount)
    {
        return new Vector3(amount.x * (float)(rnd.NextDouble() * 2 - 1),
                           amount.y * (float)(rnd.NextDouble() * 2 - 1),
                           amount.z * (float)(rnd.NextDouble() * 2 - 1));
    }
}
