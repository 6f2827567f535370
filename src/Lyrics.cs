/*
 * Highlights the title's syllables in time with the music using a table of offsets, and briefly
 * enlarges the forks on each new highlight. When reverse audio is set, Awake plays a reversed clip
 * and the playback time is mirrored from the clip's end.
 */
using UnityEngine;

public class Lyrics : MonoBehaviour
{
    public AudioClip reversedTitle;
    public AudioSource clip;
    public GameObject[] syllables;
    public GameObject[] syllables_highlighted;
    public GameObject dots;
    public GameObject[] forks;
    public bool disableForkScale;

    bool reversed = false;

    /// <summary>
    /// offsets[2k] to offsets[2k+1] is one syllable's window; the gaps from odd to even entries are
    /// pauses.
    /// </summary>
    float[] offsets = { 0.586f,1.12f, 1.12f, 1.95f, 1.95f, 2.225f, 2.225f, 2.761f,
                          2.761f, 3.024f, 3.024f, 3.9f,4.962f, 5.49f, 5.49f, 6.268f,
                          6.268f, 6.543f, 6.543f, 7.069f, 7.069f, 7.368f, 7.368f, 8f,
                          8.387f, 8.665f, 8.665f, 8.935f, 8.935f, 9.443f, 9.443f, 10.213f,
                          10.213f, 10.744f, 10.744f , 11.8f, 12.581f, 12.852f, 12.852f, 13.091f,
                          13.091f, 13.622f, 13.622f, 14.402f, 14.402f, 14.952f, 14.952f , 16.3f};

    float scaletime = 1f;
    
	void Update()
	{
        bool anyHighlighted = false;
        float t =  reversed ? clip.clip.length - clip.time: clip.time;
        if (t >= offsets[offsets.Length - 1]){
            dots.SetActive(true);
        }else{
            dots.SetActive(false);
        }

        // minIndex is the last offset not above t. For t = 1.5 the first larger value is
        // offsets[3] = 1.95, so minIndex is 2. Before the first offset it is -1, and past all
        // offsets it stays at the last index.
        int minIndex = offsets.Length-1;
        int i;
        for (i = 0; i < offsets.Length; i++)
        {
            if (t < offsets[i])
            {
                minIndex = i-1;
                break;
            }
        }

        int forkID = -1;
        // An even index means t is inside a window, and every sixth window wraps back to syllable
        // 0. minIndex 2 gives forkID 1, while odd values and -1 (since -1 % 2 is -1) highlight
        // nothing.
        if (minIndex % 2 == 0)
        {
            forkID = (minIndex / 2) % 6;
        }

        for (i = 0; i < 6; i++)
        {            
            bool wasActive = syllables_highlighted[i].activeSelf;
            bool syllableActive = (!anyHighlighted && forkID == i);

            syllables[i].SetActive(!anyHighlighted&&forkID!=i);
            syllables_highlighted[i].SetActive(syllableActive);
            
            // On a syllable turning on, forks pop to double size and shrink back over 1 s while the
            // syllable shakes.
            if (syllableActive && !wasActive)
            {
                scaletime = 0f;
                iTween.ShakePosition(syllables_highlighted[i], 0.02f * Vector3.one, 0.1f);
            }
        }


        if (!disableForkScale)
        {
            foreach (GameObject fork in forks)
            {
                fork.transform.localScale = 0.1714731f*Vector3.Lerp(2 * Vector3.one, Vector3.one, scaletime);
            }
        }
        // Clamped at 1, so the forks rest at base scale until the next highlight; it keeps
        // advancing even when scaling is disabled.
        scaletime = Mathf.Clamp01(scaletime + Time.deltaTime);
        
	}

    void Awake()
    {
        if (EnvironmentSetter.reverseAudio)
        {
            Debug.Log("reversed");
            reversed = true;
            clip.clip = reversedTitle;
            clip.time = 3f;
            clip.Play();
        }
    }
}
