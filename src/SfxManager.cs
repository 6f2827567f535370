/*
 * Holds the game's sound clips and their volume levels as inspector-set fields, with no behaviour
 * of its own. Footstep and sausage-movement clips are grouped into named SfxSkin sets, so each
 * terrain can carry its own sounds and step volume.
 */
using UnityEngine;
using Rewired;

public class SfxManager : MonoBehaviour
{

    /// <summary>
    /// A named set of footstep and sausage-movement clips with its own step volume; it is
    /// serializable so it can be edited in the inspector.
    /// </summary>
    [System.Serializable]
    public class SfxSkin
    {
        public string name;
        public AudioClip[] LeftStep;
        public AudioClip[] RightStep;
        public AudioClip[] Backpedal;
        public AudioClip[] SausageRoll;
        public AudioClip[] SausageSlide;
        public AudioClip[] SausageFall;
        public float stepvol = 1f;
    }

    public AudioClip sfx_cook;
    public AudioClip sfx_burn;
    public AudioClip[] sfx_splash;
    public AudioClip sfx_land;
    public AudioClip sfx_levelenter;
    public AudioClip sfx_leave;
    public AudioClip sfx_cantmove;
    public AudioClip sfx_cantmove_soft;
    public AudioClip sfx_won;
    public AudioClip[] sfx_exitappear;
    public AudioClip sfx_playerturn;
    public AudioClip sfx_climbup;
    public AudioClip sfx_ouch;
    public AudioClip sfx_losefork;
    public AudioClip sfx_getfork;
    public AudioClip[] sfx_fork;
    public AudioClip sfx_unfork;
    public AudioClip sfx_drown;
    public AudioClip[] sfx_rustle;
    public AudioClip sfx_islandslide;
    public AudioClip[] sfx_eatsounds;
    public AudioClip[] sfx_bluespawn;
    public AudioClip sfx_readblip;
    public AudioClip sfx_levelwon;
    public AudioClip sfx_endblushsound;
    public AudioClip sfx_resetsound;
    public AudioClip sfx_undosound;

    public AudioClip sfx_forkfall;
    public AudioClip sfx_escape;
    public AudioClip sfx_despawnEidolons;

    public AudioClip sfx_eidolonStep;

    public AudioClip sfx_bbqOn;
    public AudioClip sfx_bbqOff;

    public AudioClip sfx_titleTextDisappearSound;

    /// <summary>
    /// Volume levels paired with the clips above; most default to full level, and some default
    /// lower.
    /// </summary>
    public float cookvol = 1f;
    public float burnvol = 1f;
    public float splashvol = 1f;


    public float leaveVol = 0.5f;
    public float cantMoveVol = 0.02f;
    public float exitappearvol = 0.2f;

    public float turnvol = 0.5f;
    public float sfx_bluespawnvol = 0.5f;
    public float sfx_readblipvol = 0.5f;
    public float levelwonvol = 0.5f;

    /// <summary>
    /// The terrain sound sets, one SfxSkin each.
    /// </summary>
    public SfxSkin[] sfx_terrains;

    /// <summary>
    /// Very low default levels for eidolon steps and walking, 0.01 and 0.05.
    /// </summary>
    public float eidolonStepVol = 0.01f;

    public float vol_walkvol = 0.05f;
    
}
