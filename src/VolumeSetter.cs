/*
 * Maps stored 0–10 effects and music settings to mixer decibel levels. The instance set in Start
 * survives scene loads, so UpdateSettings can later run without a mixer argument.
 */
using UnityEngine;
using UnityEngine.Audio;

public class VolumeSetter : MonoBehaviour
{
    static VolumeSetter instance;
    public AudioMixer mixer;

	void Start()
	{
        instance = this;
		DontDestroyOnLoad (gameObject);

        UpdateSettings(mixer);
	}

    public static void UpdateSettings(AudioMixer mixer=null)
    {
        if (mixer == null)
        {
            mixer = instance.mixer;
        }
		
		// A setting of 2 gives sqrt(0.2) ≈ 0.447, about -44 dB; 10 gives 0 dB and 0 gives -80 dB.
		float sfxVol = PlayerPrefs.GetInt ("sfxVol",10) /10f;
        sfxVol = Mathf.Sqrt(sfxVol);
        sfxVol = -80f + 80 * sfxVol;

        
		float musVol = PlayerPrefs.GetInt ("musVol",10) / 10f;
        // The fifth root lifts low settings more: 2 gives about 0.725, near -22 dB.
        musVol = Mathf.Pow(musVol, 0.2f);
        musVol = -80f + 80 * musVol;
        
        mixer.SetFloat("SFXGroup", sfxVol);
        mixer.SetFloat("SynthMusic", musVol);
    }

    void OnApplicationFocus(bool focusStatus)
    {
        Cursor.visible = false;
    }
}
