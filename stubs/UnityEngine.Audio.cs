// Stand-in for the game engine (plain: no rendering, no sound device): audio sources, clips, filters and mixers.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length;

        // A blank clip of lengthSamples sample frames.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    // While playing it pulls a frame's worth of samples (44100 Hz, stereo) from the OnAudioFilterRead of the
    // behaviours beside it and drops them; it stops at the clip's end unless it loops.
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, time, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public bool loop, playOnAwake = true;
        public AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        internal bool woke;

        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; time = 0f; }
        /// <summary>
        /// Plays nothing in this stub, unlike Unity, where PlayOneShot plays the clip once at
        /// volumeScale alongside whatever the source is playing.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }

        internal override void Cloned() { woke = false; isPlaying = false; }
        internal void Woken() { if (playOnAwake && clip != null) Play(); }

        internal override void Tick()
        {
            if (!isPlaying) return;
            var data = new float[(int)(44100 * Host.FrameTime) * 2];
            foreach (Component c in gameObject.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || !mb.enabled || mb.destroyed) continue;
                MethodInfo m = Host.FindMethod(mb.GetType(), "OnAudioFilterRead", 2);
                if (m != null) m.Invoke(mb, new object[] { data, 2 });
            }
            if (clip == null) return;
            time += Host.FrameTime * pitch;
            if (time >= clip.length)
            {
                if (loop && clip.length > 0f) time %= clip.length;
                else Stop();
            }
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioReverbPreset
    {
        Off, Generic, PaddedCell, Room, Bathroom, Livingroom, Stoneroom, Auditorium, Concerthall, Cave, Arena, Hangar,
        CarpetedHallway, Hallway, StoneCorridor, Alley, Forest, City, Mountains, Quarry, Plain, ParkingLot, SewerPipe,
        Underwater, Drugged, Dizzy, Psychotic, User
    }

    public class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset = AudioReverbPreset.User;
    }
}

namespace UnityEngine.Audio
{
    // Named exposed values.
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        /// <summary>
        /// In this stub this stores any name and always returns true, unlike Unity, which returns
        /// false when the mixer exposes no parameter of that name.
        /// </summary>
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) { return values.TryGetValue(name, out value); }
    }

    public class AudioMixerGroup : Object { }
}
