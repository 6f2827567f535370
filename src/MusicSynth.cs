using UnityEngine;

/// <summary>
/// Makes the music's samples: the current note as a saw wave, shaped by its envelope (attack, then
/// a fall at the decay rate toward the defend level) and low-pass filtered with a cutoff that runs
/// from lpf_max at the note's peak down to lpf_min as it fades, scaled by gain.
/// </summary>
public class MusicSynth : MonoBehaviour
{
    public float gain = 0.2f;
    public float attack = 1f;
    public float decay;
    public float defend;
    public float lpf_min = 1000f;
    public float lpf_max = 8000f;

    const float samplerate = 44100f;

    float frequency;
    float phase;
    float envelope;
    bool rising;
    float filtered;

    /// <summary>
    /// Starts a note; the MusicPlayer calls this for each note of its melody.
    /// </summary>
    public void NoteOn(float freq)
    {
        frequency = freq;
        rising = true;
    }

    void OnAudioFilterRead(float[] data, int channels)
    {
        for (int i = 0; i < data.Length; i += channels)
        {
            if (rising)
            {
                // attack 1 reaches the peak in 10 ms; larger is quicker.
                envelope += Mathf.Max(attack, 0.001f) * 100f / samplerate;
                if (envelope >= 1f) { envelope = 1f; rising = false; }
            }
            else
            {
                envelope += (defend - envelope) * Mathf.Min(1f, decay / samplerate);
            }

            phase += frequency / samplerate;
            phase -= Mathf.Floor(phase);
            float raw = (2f * phase - 1f) * envelope;

            float cutoff = Mathf.Lerp(lpf_min, lpf_max, envelope);
            filtered += (raw - filtered) * (1f - Mathf.Exp(-2f * Mathf.PI * cutoff / samplerate));

            for (int c = 0; c < channels; c++)
            {
                data[i + c] = filtered * gain;
            }
        }
    }
}
