/*
 * Drives the Unity side of the puzzle: it holds the current GameState, turns held direction input
 * into GameState.ProcessInput calls, and runs the AutomaticTick coroutine, which keeps stepping
 * the simulation until nothing moves. Each entity is mirrored by a GameObject kept in modeldict.
 * RedrawModels rebuilds these objects all at once, RedrawModel rebuilds one, and RepositionModels
 * moves them each frame, interpolating from each Movement and the time elapsed in the current
 * tick. Undo, restart and exit keep lists of GameState snapshots, which RestorePrevState reapplies
 * before a full redraw. Sounds, particles, ghost and coffin markers, the sigil and the briefing
 * text are refreshed from flags and lists that GameState fills and that ProcessSparks clears after
 * each step.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

using Rewired;

public class Game : MonoBehaviour
{
    public const int version = 108;

    // Level
    [System.Serializable] public class SfxSkin {
        /// <summary>
        /// Serializable, so its arrays of variant clips can be filled in the Unity inspector; name
        /// labels the entry.
        /// </summary>
        public string name;
        public AudioClip[] LeftStep;
        public AudioClip[] RightStep;
        public AudioClip[] Backpedal;
        public AudioClip[] SausageRoll;
        public AudioClip[] SausageSlide;
        public AudioClip[] SausageFall;
        public AudioClip[] ForkFall;
    }

    /// <summary>
    /// The simulation being shown. SetGameState swaps it and recomputes the coast and barbecue
    /// particle cells from it at the same time.
    /// </summary>
    public GameState gamestate;
    /// <summary>
    /// Next value GenerateID hands out; only GenerateID changes it.
    /// </summary>
    int idcount;
    /// <summary>
    /// Snapshot history, one entry per input. TakeUndoSnapshot appends only when the state differs
    /// from the newest entry. DoUndo removes entries from the end, and DiscardUndoSnapshot drops
    /// the entry of an input that moved nothing.
    /// </summary>
    List<GameState.BakStruct> undostates                = new List<GameState.BakStruct>();
    /// <summary>
    /// Restart point for an island level. The first undo snapshot taken in a level seeds it, and
    /// TakeRestartSnapshot replaces it. DoRestart restores its last entry.
    /// </summary>
    List<GameState.BakStruct> restartstates             = new List<GameState.BakStruct>();
    /// <summary>
    /// Overworld counterpart of restartstates. DoExit also appends the exit buffer here, so a later
    /// world restart returns to the state the exit restored.
    /// </summary>
    List<GameState.BakStruct> worldrestartstates        = new List<GameState.BakStruct>();
    /// <summary>
    /// Holds at most one snapshot, copied from the newest undo entry by TakeExitSnapshot. DoExit
    /// restores it and returns early while the list is empty.
    /// </summary>
    List<GameState.BakStruct> exitstates                = new List<GameState.BakStruct>();
    /// <summary>
    /// Values recorded by the last RedrawModels. Update compares oldOverworld with the live flag so
    /// a material fade starts once per switch. AutomaticTick compares oldHaveevercookedall so the
    /// ghost reveal plays once.
    /// </summary>
    public bool oldOverworld;
    public bool oldReturning;
    public bool oldHaveevercookedall;

    /// <summary>
    /// Name of the last walking, pedalling or turning clip started for the player. IdleTransition
    /// looks it up in IdleList to choose the matching stop clip.
    /// </summary>
    string lastplayedstr = string.Empty;

    public Attachment[] attachments;
    /// <summary>
    /// Attachment GameObjects grouped by target island name, built in Start. The first time an
    /// island's model object is created, RedrawModel and RedrawModels parent that island's group
    /// under it.
    /// </summary>
    StringDictionary<List<GameObject>> _attachments;
    [HideInInspector] public CameraTrack cameratrack;
    public GameObject screentext;

    //prefabs
    public GameObject player;
    public GameObject sausage;
    public GameObject sausage_temple;
    public GameObject fork;
    public GameObject blocktemplate;
    public GameObject sausagedestroycontainer;

    public Animation player_anim;

    [HideInInspector] public string initmap = string.Empty;

    /// <summary>
    /// Tick length in force when player clip speeds were last set. If the tick length now differs
    /// from it by more than 0.1 s, RepositionModels restarts the clip even when the movement type
    /// has not changed.
    /// </summary>
    float oldticklength = TICKLENGTH;

    /// <summary>
    /// Distance of the bump nudge played on a model whose move attempt failed, and the size of the
    /// player's tilt when a turn is refused.
    /// </summary>
    public float jitteramount = 0.1f;

    /// <summary>
    /// Set by SetText from GameState.Lost(); RestorePrevState and DoRestart clear it.
    /// </summary>
    bool lost;

    /// <summary>
    /// True only while a restore redraws the models. SetEidolonStates then skips its appear and
    /// vanish particle bursts, and CheckBriefingText snaps the briefing on or off instead of fading
    /// it.
    /// </summary>
    public static bool undoing = false;

    /// <summary>
    /// SetText hides the screen text only once this is zero or less; a loss resets it to zero.
    /// </summary>
    float wontexttimer = 0;
    
    /// <summary>
    /// Camera pan speed, used as a divisor. BlueSpawnAnim pans in distance / 6 seconds and
    /// DespawnEidolonsAnim in distance / 12, so a 12-unit pan lasts 2 s in the first and 1 s in the
    /// second.
    /// </summary>
    float bluespawnlerpspeed = 6;
    /// <summary>
    /// Seconds the camera stays on its target between the pan out and the pan back.
    /// </summary>
    float bluespawndwelltime = 1; //how long the camera dwells before returning

    public GameObject sigilprefab;
    public GameObject sigil;
    public GameObject sigilghost;

    public EnvironmentFader environmentfader;

    [HideInInspector] public LoaderSaver loadersaver;
    [HideInInspector] public AudioSource musicsource;
    [HideInInspector] public MusicPlayer musicplayer;
    [HideInInspector] public List<string> templeorder;
    /// <summary>
    /// Name of the active scene, read in Start. WorldExplore turns on Escape handling and the
    /// ending check, and makes GenerateStaticChunks return at once.
    /// </summary>
    public static string loadedLevelName;

    /// <summary>
    /// Synth gain captured in Start. StopAllCoroutinesSmart restores it, so a FadeSynth interrupted
    /// midway does not leave the synth muted.
    /// </summary>
    float initSynthGain;

    public GameObject eidolon_prefab;
    public GameObject sausagecoffin_prefab;
    public GameObject sausagecoffin_temple_prefab;

    public ParticleSystem pas_splashParticles;
    public ParticleSystem splashParticlesSystem;
    public ParticleSystem splashParticlesSubsystem;
    public ParticleSystem pas_coastSplashParticles;
    public ParticleSystem pas_sparksource;
    public ParticleSystem pas_worldsparksource;
    public ParticleSystem snowparticles;
    public ParticleSystem eidolonparticles;
    public ParticleSystem landingPuffParticles;

    public MusicSynth musicsynth;
    public Material[] levelmaterials;
    public Material[] levelmaterials_unselected;

    public Texture2D[] terraintextures;
    public Texture2D[] terraintextures_emission;
    public Texture2D[] terraintextures_overworld;
    public Texture2D[] terraintextures_emission_overworld;

    /// <summary>
    /// Merged metagame that GenerateStaticChunks loads on first use. Its offsets place every static
    /// island chunk, and SetStaticChunkVisibility reads them again.
    /// </summary>
    [HideInInspector] public MetaGameState mainmetagamestate;

    /// <summary>
    /// Transform of the sausage model whose zCylinder2 child currently holds the fork's visual
    /// part, or null while that part sits under the fork model. RepositionModels and AutomaticTick
    /// test it before they move the part in either direction.
    /// </summary>
    Transform forkparent;
    /// <summary>
    /// Base duration of one simulation step. AutomaticTick derives ticklength from it, and player
    /// clip speeds are set to 0.8333 / ticklength.
    /// </summary>
    public const float TICKLENGTH = 0.15f; // (seconds)
    /// <summary>
    /// Latched when undo finds an empty history, so a held key shakes the camera once instead of
    /// every frame. Update clears it when the undo button is released.
    /// </summary>
    bool nomoreundo;
    /// <summary>
    /// Movement type whose clip was last started. RepositionModels starts a new player clip only
    /// when the type changes or the tick length shifts.
    /// </summary>
    Movement.MType lastplayed;

    public AudioSource particleFizzleSound;

    /// <summary>
    /// Direction whose last input moved nothing. DoPlayerInput ignores this direction until a
    /// different direction, or no direction, is read.
    /// </summary>
    Direction lastinputifunsuccessful = Direction.None;
    Direction lastturninput = Direction.None; // only used to get us to land on the next downward turn when the player is turning into nothin

    /// <summary>
    /// Set once the final win sequence starts. From then on undo, restart and exit return at once,
    /// and Update only keeps the models animating.
    /// </summary>
    public static bool endingsequence;

    /// <summary>
    /// Length of pushtargetlevel and the Won() result when ghosts and coffins were last refreshed.
    /// RepositionModels refreshes them again when either value differs.
    /// </summary>
    int oldoverworlddepth;
    bool oldwon;
    /// <summary>
    /// Foot used by the next walk or pedal clip (l when true). It flips on each return to idle, so
    /// successive walks alternate feet.
    /// </summary>
    bool walkfoot;

    /// <summary>
    /// Set while a scripted camera sequence runs. Update then returns before effects and input,
    /// RepositionModels leaves the player's particles alone, and AutomaticTick keeps its running
    /// tweens.
    /// </summary>
    [HideInInspector] public bool bluespawnanim = false;

    /// <summary>
    /// Capacity of the rotations array and of the coast and barbecue cell lists.
    /// </summary>
    const int samples = 200;
    /// <summary>
    /// 0 or 1. ProcessSparks uses it to pick the left or right step clips, then flips it after each
    /// step.
    /// </summary>
    int playerfoot;
    /// <summary>
    /// The player and fork models are created once and reused across redraws. forkpart is the fork
    /// child that moves between the fork model and a sausage, and forkanim is looked up the first
    /// time it is needed.
    /// </summary>
    GameObject playergo;
    GameObject forkgo;
    GameObject forkpart;
    Animation forkanim;

    /// <summary>
    /// Pairs of clip names. Each even entry is a clip that may have been the last one started, and
    /// the entry after it is the clip IdleTransition plays to settle: walk_loop_l is followed by
    /// walk_stop_l.
    /// </summary>
    string[] IdleList = { "walk_init_l", "walk_stop_l",
                            "walk_init_r", "walk_stop_r",
                            "walk_loop_l", "walk_stop_l",
                            "walk_loop_r", "walk_stop_r",
                            "backpedal_init_l", "backpedal_stop_l",
                            "backpedal_init_r", "backpedal_stop_r",
                            "backpedal_loop_l", "backpedal_stop_l",
                            "backpedal_loop_r", "backpedal_stop_r" };

    /// <summary>
    /// Clip name for each AnimationState, filled by AddPlayerAnims. RepositionModels reads names
    /// from here and falls back to state.name when a state is missing.
    /// </summary>
    Dictionary<AnimationState, string> animationstates = new Dictionary<AnimationState, string>();

    /// <summary>
    /// Random unit vectors written by GenDetail.
    /// </summary>
    Vector3[] rotations = new Vector3[samples];

    /// <summary>
    /// Volume of each sausage-eating sound, and the pause after each eaten sausage in the explosion
    /// and ending sequences.
    /// </summary>
    public float eatsoundvol = .5f;
    public float eatsounddelay = .2f;

    public float rustle_vol = .05f;

    public TextMesh levelNameText;

    public TextMesh[] levelNameTextChildren;

    SfxManager sfx;

    public GameObject RedLeavesPrefab;
    public GameObject GreenLeavesPrefab;
    public ParticleSystem RedPetalsPrefab;
    public InputReplayStrings inputreplaystrings;

    public Camera cam;

    /// <summary>
    /// Island model for each island name. Redraws reuse these objects, so each island loads its
    /// mesh, attachments and leaves only when its object is first created.
    /// </summary>
    StringDictionary<GameObject> islandgo = new StringDictionary<GameObject>();

    /// <summary>
    /// Seconds since the current step began. Every applied step resets it, and RepositionModels
    /// divides it by ticklength to interpolate movements.
    /// </summary>
    float elapsed;

    //fire sparks
    public Color sparkcolor;
    public Color worldsparkcolor;
    /// <summary>
    /// Indexed by petal type modulo the array's length, so types past the end wrap around: type 3
    /// with two colours uses petalcolors[1].
    /// </summary>
    public Color[]     petalcolors = { Color.red, Color.yellow };
    public float[]     petalsize   = {0.05f};
    public int[]       petalcount  = {1};

    /// <summary>
    /// Coast splash placement: a height offset, plus a random vertical spread of plus or minus
    /// coastrange around it.
    /// </summary>
    public float coastoffset;
    public float coastrange;
    public float coastsplashsize=0.5f;
    public float coastenergy    =1f;
    public Vector3 coastvelocity=Vector3.zero;
    public Color coastCol       =Color.white;

    /// <summary>
    /// Emission rates per second for each coast or barbecue cell. With twenty coast cells at 0.5,
    /// Update emits about ten splashes a second.
    /// </summary>
    public float coastemissionrate=0.5f;
    public float bbqemissionrate = 0.5f;
    public float sparksize      =1;
    public Color sparkcolor2    =Color.yellow;

    /// <summary>
    /// Spark settings used instead of those above while GameState.bbqsOn() is false; in that state
    /// no crackle sounds play.
    /// </summary>
    public float worldbbqemissionrate   = 0.5f;
    public float worldsparksize         = 1;
    public Color worldsparkcolor2       = Color.yellow;

    float coasttimer;
    /// <summary>
    /// Cells filled by GameState.CalcCoast and CalcBBQPositions. Update emits coast splashes and
    /// sparks from random entries of these lists.
    /// </summary>
    public List<Coord> curcoastdat          = new List<Coord>(samples);
    public List<Coord> curbbqdat            = new List<Coord>(samples);

    public AudioClip[] sfx_fire_crackles;

    /// <summary>
    /// Twenty 3D audio sources created by GenerateCracklePool. SparkFxAt plays them in turn and
    /// advances cracklepoolindex.
    /// </summary>
    [HideInInspector] public AudioSource[] sfx_crackle_pool;
    [HideInInspector] public int cracklepoolindex = 0;
    public AudioMixerGroup cracklegroup;

    float bbqsparktimer;

    private System.Random rnd = new System.Random();

    public AudioSource slowdownsfxsource;

    public float animislandname;
    public Material islandnamemat;
    public Material islandnameoutlinemat;

    public GameObject escmenu;

    /// <summary>
    /// Alpha cutoff values reached when the island name is fully shown. DisplayIslandName moves
    /// each cutoff from 1 to these values and back.
    /// </summary>
    float animislandnameoutlinecutoff = 0.2678571f;
    float animislandnamecutoff = 0.6785714f;

    /// <summary>
    /// Seconds since the last repeated undo while the undo button is held.
    /// </summary>
    float undoholdtime;

    public float islandlerpamount       = 0.5f;

    /// <summary>
    /// Interval between repeats while undo is held. It restarts at maxundorepeatrate on release,
    /// and each press or repeat moves it 20% of the way to minundorepeatrate: 0.15, then 0.136,
    /// then 0.1248.
    /// </summary>
    public float currentundorepeatrate  = 0.2f;
    public float minundorepeatrate      = 0.08f;
    public float maxundorepeatrate      = 0.15f;
    public float undolerpspeed          = 0.2f;

    public AudioSource seaLoopQuiet;
    /// <summary>
    /// Set when the credits scene load begins; Update then returns on its second check.
    /// </summary>
    bool leaving;
    /// <summary>
    /// Moves claimed since the direction input was last released. Bump sounds play only at zero or
    /// while the player is turning, so a held direction does not repeat them.
    /// </summary>
    int consecutivemoves;

    public ParticleSystem cooksource;
    public ParticleSystem burnsource;
    public ParticleSystem deadbbqfootstepparticles;
    public ParticleSystem snowfootstepparticles;
    public ParticleSystem sandfootstepparticles;

    public ParticleSystem sausageparticlessource;
    public Transform sausageparticlessource_transform;
    public ParticleSystem sausageparticlesspawn;

    public AudioSource asource;

    /// <summary>
    /// Static request flag. RepositionModels plays the fork's Twang clip once the fork animation
    /// can be found, then clears the flag.
    /// </summary>
    public static bool forktwang;

    public PlayerFollowSausage playerFollow;

    /// <summary>
    /// Sideways camera bias set by UpdateCameraOffsets; its length is offsetmagnitude or zero.
    /// </summary>
    public Vector3 cameraoffset = Vector3.zero;

    public float offsetmagnitude = 1.0f;

    [HideInInspector] public GameObject playerfork;
    [HideInInspector] public ParticleSystem playerbreath;
    [HideInInspector] public GameObject playerhandl1;
    [HideInInspector] public GameObject playerhandr1;
    [HideInInspector] public GameObject playerhandl2;
    [HideInInspector] public GameObject playerhandr2;
    public float splashparticleenergy = 1f;
    /// <summary>
    /// Guard that stops DisplayIslandName from running twice at once; StopAllCoroutinesSmart clears
    /// it.
    /// </summary>
    [HideInInspector] public bool displaying = false;
    /// <summary>
    /// When set, SetText returns at once and Update skips reading input and Escape.
    /// </summary>
    bool gameover = false;
    public GameObject initialGhost;
    /// <summary>
    /// Set while AutomaticTick plays sausage explosions. RepositionModels returns at once, so
    /// models stay where the sequence left them.
    /// </summary>
    bool exploding;
    /// <summary>
    /// While set, RepositionModels holds every movement at its start and DoPlayerInput ignores
    /// input.
    /// </summary>
    public bool exitSequence;
    public float landvol = 0.1f;
    public float sfxrollvol = 0.05f;
    public float sfxdragvol = 0.05f;
    public float sfxislanddragvol = 0.01f;

    /// <summary>
    /// Current step duration, chosen by AutomaticTick from TICKLENGTH.
    /// </summary>
    float ticklength = TICKLENGTH;

    //the new briefing stuff
    bool showingbriefing;
    bool hidingbriefing;

    /// <summary>
    /// Briefing text keyed by pedestal data, parsed in Start from Briefings/allbriefings.
    /// </summary>
    StringDictionary<string> briefings;
    public TextMesh briefingtext;
    public Material briefingtextmaterial;
    public Material briefingtextoutlinematerial;

    /// <summary>
    /// Scratch array reused by each CheckBriefingText call for the three cells next to the player.
    /// </summary>
    Coord[] _CheckBriefingText_neighbours = new Coord[3];

    [HideInInspector] public GameObject staticmodels;
    [HideInInspector] public GameObject staticchunks;
    [HideInInspector] public GameObject models;
    /// <summary>
    /// Model for each dynamic entity id. RepositionModels removes an entry whose entity no longer
    /// exists, unless it is a sausage model.
    /// </summary>
    [HideInInspector] public IntDictionary<GameObject> modeldict;

    /// <summary>
    /// Pooled ghost objects and, at the same index, the island each one belongs to. IssueEidolons
    /// keeps the two lists the same length.
    /// </summary>
    List<GameObject> ghosts                      = new List<GameObject>();
    List<string> ghostparentnames                = new List<string>();
    List<GameObject> sausagecoffins_regular      = new List<GameObject>();
    List<string> sausagecoffins_regular_parentnames = new List<string>();
    List<GameObject> sausagecoffins_temple       = new List<GameObject>();
    List<string> sausagecoffins_temple_parentnames = new List<string>();
    /// <summary>
    /// Transforms by name, filled on each redraw. Ghosts and coffins are parented under
    /// levelnames[islandname], so the island must be drawn before they are issued.
    /// </summary>
    StringDictionary<Transform> levelnames       = new StringDictionary<Transform>();

    /// <summary>
    /// Field of view targets. FixedUpdate eases toward the max while pushestotry is nonzero, and
    /// toward cameraperspectivetarget otherwise; AutomaticTick raises that target to the max during
    /// fast moves.
    /// </summary>
    public float cameraperspectivetargetnormal   = 60.0f;
    public float cameraperspectivetargetmax      = 70.0f;
    public float cameraperspectivetarget         = 60.0f;

    /// <summary>
    /// Last level written to the replay string, so a change of level is recorded once.
    /// </summary>
    public string lastinputisland = string.Empty;
    public string curlevel;

    public float zoomparam = 10;

    /// <summary>
    /// Post-increment, so the first call returns 0, then 1, 2 and so on.
    /// </summary>
    public int GenerateID()
    {
        idcount++;
        return idcount-1;
    }

    /// <summary>
    /// Refreshes the loss message and the terrain-dependent effects. A non-empty GameState.Lost()
    /// string counts as a loss and is shown with the key hints; otherwise the text is hidden once
    /// wontexttimer has run out. The entity the player stands on then sets the environment fader's
    /// tileset and toggles snow emission.
    /// </summary>
    public void SetText()
    {
        if (gameover) { return; }

        string losetext = gamestate.Lost();
        lost = losetext.Length > 0;
        
        // Show the text object unless the escape menu is open; when there is no loss, the branch
        // below hides it again.
        if (escmenu == null || !escmenu.activeSelf)
        {
            screentext.gameObject.SetActive(true);
        }

        if (lost)
        {
            // In the overworld, SetEidolonStates removes every ghost when Lost() is non-empty. In
            // a level it updates the sigil and ghost states.
            SetEidolonStates();

            SetSausageCoffinStates();

            if (gamestate.player != null && gamestate.player.pos.z <= -2)
            {
                lost = true;
            }

            wontexttimer = 0f;

            // The loss reason comes first, followed by the key hints in a smaller size.
            string killstring = losetext + "\n" +
                "<size=50>\nR to Restart\n\nZ to Undo\n\nEsc to Leave\n</size>\n";

            // Child 0 and each of its children are text meshes that show the same string, so every
            // one of them gets the message.
            var outlinetext = screentext.transform.GetChild(0);
            outlinetext.GetComponent<TextMesh>().text = killstring;
            foreach (Transform t in outlinetext)
            {
                t.GetComponent<TextMesh>().text = killstring;
            }

            screentext.gameObject.SetActive(true);
        }
        else if (wontexttimer <= 0)
        {
            wontexttimer = 0;
            screentext.gameObject.SetActive(false);
        }

        // Footing is the entity under the player. A null result leaves the fader and the snow as
        // they were.
        var footing = gamestate.Footing (gamestate.player);
        if (footing != null)
        {
            if (environmentfader != null)
            {
                // Only blank or island footing changes the fader's tileset; other footing keeps
                // the previous one.
                if (footing.type == EntType.blank || footing.type == EntType.island)
                    environmentfader.tileset = footing.tileset;

                environmentfader.lost = lost;
            }

            if (footing.type == EntType.island) EnvironmentFader.global_target_tileset = footing.tileset;
            // Snow emission follows the global target tileset: on for 2, off for any other value.
            if (EnvironmentFader.global_target_tileset == 2) snowparticles.enableEmission = true;
            else snowparticles.enableEmission = false;
        }
    }

    /// <summary>
    /// Sets up scene-level state before play begins. It groups attachments by island, parses
    /// briefings and the temple order from Resources text assets, creates the root objects for
    /// models and builds static chunks. Last, StopAllCoroutinesSmart puts flags, music and camera
    /// tracking into their resting state.
    /// </summary>
    void Start()
    {
        endingsequence = false;
        initSynthGain = musicsynth.gain;
        loadedLevelName = SceneManager.GetActiveScene().name;

        if (!GameObject.Find("fader"))
        {
            AutoFade.LoadLevel(string.Empty, 0.5f);
        }

        _attachments = new StringDictionary<List<GameObject>>();
        // Group the attachments by target island name; each island's list is created when its
        // first attachment appears.
        for (int i = 0; i < attachments.Length; i++)
        {
            Attachment attachment = attachments[i];
            if (!_attachments.ContainsKey(attachment.targetislandname))
            {
                List<GameObject> islandattachments = new List<GameObject>();
                islandattachments.Add(attachment.gameObject);
                _attachments[attachment.targetislandname] = islandattachments;
            }
            else
            {
                _attachments[attachment.targetislandname].Add(attachment.gameObject);
            }
        }

        cameratrack = Camera.main.GetComponent<CameraTrack> ();
        sfx = GetComponent<SfxManager>();
        loadersaver = GetComponent<LoaderSaver>();

        GenerateCracklePool();

        musicsource.time = UnityEngine.Random.Range(0, musicsource.clip.length); // for the authenticity
        // iTween ramps this source's volume up from 0 over 2 seconds.
        iTween.AudioFrom(asource.gameObject, 0f, 1f, 2f);

        if (briefingtext != null) {
            briefingtext.gameObject.SetActive(false);
        }

        {
            var briefingasset = (TextAsset)Resources.Load("Briefings/allbriefings");
            {
                string briefingsource = briefingasset.text;
                {
                    // Entries are split on ':'. In each entry the first line is the key and the
                    // rest is the text, so "k\nline" gives key k. An entry without a newline makes
                    // IndexOf return -1, and Substring then throws.
                    string[] entries = briefingsource.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    briefings = new StringDictionary<string>();
                    foreach (string Entry in entries) {
                        int i = Entry.IndexOf('\n');
                        briefings.Add(Entry.Substring(0, i), Entry.Substring(i + 1));
                    }

                    // Root objects for dynamic and static entity models; RedrawModels fills them.
                    modeldict       = new IntDictionary<GameObject>();
                    models          = new GameObject("models");
                    models.transform.localPosition = Vector3.zero;
                    models.transform.localRotation = Quaternion.identity;

                    staticmodels    = new GameObject("staticmodels");
                    staticmodels.transform.localPosition = Vector3.zero;
                    staticmodels.transform.localRotation = Quaternion.identity;

                    // GenerateStaticChunks reads loadersaver, so it must run after loadersaver is
                    // fetched above.
                    GenerateStaticChunks();

                    templeorder = new List<string>();
                    {
                        TextAsset templeasset = (TextAsset)Resources.Load("Overworld/templedat");
                        {
                            // Lines containing // are skipped. Other lines containing temp are
                            // kept, trimmed and in file order.
                            string[] lines = templeasset.text.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string Entry in lines) {
                                if (Entry.Contains("//"))
                                    continue;
                                else if (Entry.Contains("temp"))
                                    templeorder.Add(Entry.Trim());
                            }
                            // Reset coroutine flags, synth gain, camera tracking and the field of
                            // view to their defaults.
                            StopAllCoroutinesSmart();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Places one coffin marker for each sausage on every unfinished island, reusing pooled
    /// objects. Islands listed in templedat draw from the temple pool and prefab, all others from
    /// the regular pool, and each pool has its own counter. Objects past a counter are destroyed
    /// and both lists trimmed; SetSausageCoffinStates then sets visibility.
    /// </summary>
    void IssueSausageCoffins()
    {
        int regctr  = 0;
        int tmplctr = 0;

        foreach(var islandname in gamestate.metagame.islandnames) {
            // Skip this coffin if we finished that level
            if (gamestate.LevelCompleted(islandname))
                continue;

            bool needtemple     = gamestate.metagame.templedat.ContainsKey(islandname);
            GameState islandstate = gamestate.metagame.islands[islandname];

            // Sausage positions come from each island's stored state, not from the live state, and
            // are applied as local positions under that island's transform.
            foreach (Entity e in islandstate.dynamicentities)
            {
                if (e.type != EntType.sausage)
                    continue;

                Vector3 pos = e.pos.ToVector();
                Quaternion rot = GetRotation(e.direction);
                
                GameObject go;
                // Choose one pool from the island kind; the index, the object list and the
                // parent-name list all follow the same choice.
                int poolIndex = (needtemple ? tmplctr : regctr);
                int poolCount = (needtemple ? sausagecoffins_temple.Count : sausagecoffins_regular.Count);
                List<GameObject> poolList = (needtemple ? sausagecoffins_temple : sausagecoffins_regular);
                List<string> poolParentNames = (needtemple ? sausagecoffins_temple_parentnames : sausagecoffins_regular_parentnames);

                if (poolIndex < poolCount)
                {
                    go = poolList[poolIndex];
                    poolParentNames[poolIndex] = islandname;

                    // A pooled slot may hold a destroyed object, which Unity compares equal to
                    // null; such an object is re-created in the same slot.
                    if (go == null)
                    {
                        GameObject coffintemplate = (needtemple ? sausagecoffin_temple_prefab : sausagecoffin_prefab);
                        go = Instantiate(coffintemplate);
                        poolList[poolIndex] = go;
                    }
                }
                else
                {
                    GameObject coffintemplate = (needtemple ? sausagecoffin_temple_prefab : sausagecoffin_prefab);
                    go = Instantiate(coffintemplate);
                    poolList.Add(go);
                    poolParentNames.Add(islandname);
                }

                go.transform.parent = levelnames[islandname];
                go.transform.localPosition = pos;
                go.transform.rotation = rot;
                // The suffix counts coffins of both kinds, so names stay distinct across the two
                // pools: the third coffin overall gets _2.
                go.name = "SausageCoffin" + islandname + "_" + ParseUtils.ToStringFast(tmplctr+regctr);

                if (needtemple) tmplctr++;
                else            regctr++;
            }
        }

        // Destroy the pooled objects that this pass did not use.
        for (int si = tmplctr; si < sausagecoffins_temple.Count; si++) {
            DestroyImmediate(sausagecoffins_temple[si]);
        }

        for (int si = regctr; si < sausagecoffins_regular.Count; si++) {
            DestroyImmediate(sausagecoffins_regular[si]);
        }

        // The parent-name list is trimmed first because its count argument is read from the object
        // list, which must still be untrimmed at that point.
        if (tmplctr < sausagecoffins_temple.Count) {
            sausagecoffins_temple_parentnames.RemoveRange(tmplctr, sausagecoffins_temple.Count - tmplctr);
            sausagecoffins_temple.RemoveRange(tmplctr, sausagecoffins_temple.Count - tmplctr);
        }

        if (regctr < sausagecoffins_regular.Count) {
            sausagecoffins_regular_parentnames.RemoveRange(regctr, sausagecoffins_regular.Count - regctr);
            sausagecoffins_regular.RemoveRange(regctr, sausagecoffins_regular.Count - regctr);
        }

        SetSausageCoffinStates();
    }

    /// <summary>
    /// Places a ghost at the stored player position of each island in playerpositions, skipping
    /// completed islands, with the same pooling and trimming as the coffins. The ghost stands on
    /// the block below that cell. The block is tilted and shifted by random draws seeded from its
    /// coordinates, in the same order RedrawModels uses to jitter static blocks. The global random
    /// seed is saved first and restored at the end.
    /// </summary>
    void IssueEidolons()
    {
        int ctr = 0;
        int rndtp = UnityEngine.Random.seed;
        foreach(string islandname in gamestate.metagame.playerpositions.Keys) {
            KeyValuePair<Coord, Direction> killdat = gamestate.metagame.playerpositions[islandname];
            Coord blockpos = killdat.Key;
            Direction dir = killdat.Value;

            Coord below = blockpos + Direction.Down;
            Coord belowfoot;
            int belowFootprintType;
            gamestate.FootprintTypeAt(below, EnvironmentFader.global_target_tileset, out belowfoot, out belowFootprintType);

            // Seed example: the block at (3,0,2) gives 3 + 0 + 2000000 = 2000003, so the same
            // block gets the same tilt on each call.
            UnityEngine.Random.seed = below.x + 1000 * below.y + 1000000 * below.z;
            float deltarot = IslandMeshGen.RandomRotRange;
            Quaternion posAngle 
                = Quaternion.Euler(UnityEngine.Random.Range(-deltarot, deltarot), 
                                   UnityEngine.Random.Range(-deltarot, deltarot),
                                   UnityEngine.Random.Range(-deltarot, deltarot));

            // insideUnitCircle varies x and y within a radius of 0.1 after scaling; z stays 0.
            Vector3 disp = UnityEngine.Random.insideUnitCircle;
            disp *= 0.1f;

			Vector3 blockVec = below.ToVector();
			Vector3 topnormdisp = blockVec + disp;

			Vector3 normVec = posAngle * Vector3.up;
			// Start at the block's centre plus the shift, then step one unit along its tilted up
			// vector to stand on its top.
			Vector3 pos = topnormdisp + normVec;
            Quaternion rot = posAngle * GetRotation(dir);

            // Skip this ghost if we finished that level
            if (gamestate.LevelCompleted(islandname))
                continue;
            
            GameObject go;
            // Reuse the pooled ghost at this index: re-create it if destroyed, reactivate it if
            // hidden.
            if (ctr < ghosts.Count) {
                go = ghosts[ctr];
                ghostparentnames[ctr] = islandname;
                if (go == null) {
                    go = Instantiate(eidolon_prefab);
                    ghosts[ctr] = go;
                }
                else {
                    go.SetActive(true);
                }
            }
            else {
                go = Instantiate(eidolon_prefab);
                ghosts.Add(go);
                ghostparentnames.Add(islandname);
            }
            
            go.transform.parent = levelnames[islandname];
            go.transform.localPosition = pos;
            go.transform.rotation = rot;
            go.name = "Ghost";
            
            ctr++;
        }

        for(var rc = ctr; rc < ghosts.Count; rc++) {
            Destroy(ghosts[rc]);
        }
        
        // As with the coffins, the parent names are trimmed before the list whose count the call
        // reads.
        if (ctr < ghosts.Count) {
            ghostparentnames.RemoveRange(ctr, ghosts.Count - ctr);
            ghosts.RemoveRange(ctr, ghosts.Count - ctr);
        }
        
        SetEidolonStates();

        UnityEngine.Random.seed = rndtp; // Restore the random seed we shuffled above
    }
    
    /// <summary>
    /// Builds one GameObject per island from the merged metagame, holding the island's
    /// pre-generated mesh at its offset. Names containing __ load from the Islands subfolder and
    /// are nested under their main island, whose name is the text before the first underscore: a__2
    /// goes under a. Materials come from the selected or unselected set, depending on
    /// loadersaver.loadstaticchunks.
    /// </summary>
    public void GenerateStaticChunks()
    {
        // The WorldExplore scene builds no chunks.
        if (loadedLevelName == "WorldExplore") { return; }
        if (mainmetagamestate == null)
        {
            mainmetagamestate = MetaGameState.LoadFromPath("Assets/Generated/Merged/merged", false, true);
        }
        // A rebuild replaces the previous chunk root.
        if (staticchunks != null) { Destroy(staticchunks); }
        staticchunks = new GameObject("staticchunks");
        staticchunks.transform.localPosition = Vector3.zero;
        staticchunks.transform.localRotation = Quaternion.identity;

        var map = GetComponent<MapEditor>();
        // Without a MapEditor component, the new root is left empty.
        if (map == null) { return; }
        
        List<string> islandnames;
        List<Coord> coords;
        List<int> tiletypes;
        LoaderSaver.LoadOffsets(mainmetagamestate, out islandnames, out coords, out tiletypes);

        StringDictionary<GameObject> innergroupsbyname = new StringDictionary<GameObject>();
        for (int i = 0; i < islandnames.Count; i++)
        {
            string name = islandnames[i];

            Coord c = coords[i];
            Vector3 gpos = c.ToVector(true);
            int ttype = tiletypes[i];

            GameObject mesh     = new GameObject("mesh");
            GameObject ctr      = new GameObject(name);
            innergroupsbyname[name] = ctr;

            var meshlocation    = "Generated/LevelMeshes/" + (name.Contains("__") ?  // "__" indicates a metagame level that was split into two separate islands
                "Islands/" : "")
                + name;
            var themesh         = (Mesh)Resources.Load(meshlocation);

            var tomf        = mesh.AddComponent<MeshFilter>();
            tomf.sharedMesh = themesh;
            var tomr        = mesh.AddComponent<MeshRenderer>();
            // The tile type indexes both material arrays, so each array needs an entry for every
            // tile type in the offsets data.
            tomr.sharedMaterial = (loadersaver.loadstaticchunks ? levelmaterials[ttype] : levelmaterials_unselected[ttype]);

            // STATIC POSITIONING
            ctr.transform.parent    = staticchunks.transform;
            ctr.transform.position  = gpos;
            mesh.transform.parent   = ctr.transform;
            mesh.transform.localPosition = Vector3.zero;
        }

        // Parent the split parts of a level ($__n) to their main island
        foreach (string key in innergroupsbyname.Keys) {
            if (key.Contains("__")) {
                string mainisletname = key.Split('_')[0];
                GameObject isletholder = innergroupsbyname[mainisletname];

                GameObject subisletholder = innergroupsbyname[key];
                subisletholder.transform.parent   = isletholder.transform;
            }
        }
    }

    /// <summary>
    /// Moves every chunk so the current level sits at the origin, and hides the chunks that should
    /// not show. With the level at (10,0,5) and a chunk at (12,0,5), the chunk is placed at
    /// (2,0,0). Hidden chunks are those with no offset, the current level's own chunk, and every
    /// chunk when the level is not a metagame island. Nothing changes while loadstaticchunks is
    /// set.
    /// </summary>
    public void SetStaticChunkVisibility()
    {
        if (loadersaver.loadstaticchunks) {
            return;
        }

        Coord platTran = Coord.Zero;
        Coord tran;
        if(mainmetagamestate.offsets.TryGetValue(loadersaver.levelname, out tran))
        {
            // A level with no offset entry leaves platTran at zero, and chunks keep their absolute
            // offsets.
            platTran -= tran;
        }
        foreach (Transform child in staticchunks.transform)
        {
            if(mainmetagamestate.offsets.TryGetValue(child.name, out tran))
            {
                child.transform.position = (platTran + tran).ToVector(true);
            }
            else {
                child.gameObject.SetActive(false);
                continue;
            }
            if (child.name == loadersaver.levelname || !mainmetagamestate.islandnames.Contains(loadersaver.levelname))
            {
                child.gameObject.SetActive(false);
            }
            else
            {
                child.gameObject.SetActive(true);
            }
        }
    }

    void OnDestroy() {
        TrySaveRecording();
    }

    void TrySaveRecording() {
    }

    /// <summary>
    /// Installs a new state. The pending input memories are cleared so directions from the old
    /// state do not apply, the coast and barbecue cells are recomputed, and the metagame is pointed
    /// back at this state.
    /// </summary>
    public void SetGameState(GameState gs)
    {
		TrySaveRecording();
        lastinputifunsuccessful = Direction.None;
        lastturninput           = Direction.None; // only used to get us to land on the next downward turn when the player is turning into nothin

        gamestate = gs;
        gs.CalcCoast(curcoastdat);
        gs.CalcBBQPositions(curbbqdat);
        if(gs.metagame!=null)gs.metagame.gamestate=gs;
    }

    /// <summary>
    /// Empties all four histories; undo, restart and exit then have nothing to restore until new
    /// snapshots are taken.
    /// </summary>
    public void ClearUndos()
    {
        undostates.Clear();
        restartstates.Clear();
        worldrestartstates.Clear();
        exitstates.Clear();
    }

    /// <summary>
    /// Drops the newest undo entry; an empty history is left unchanged.
    /// </summary>
    public void DiscardUndoSnapshot()
    {
        if (undostates.Count > 0)
        {
            undostates.RemoveAt(undostates.Count - 1);
        }
    }

    /// <summary>
    /// Replaces the exit point with the newest undo entry. Last() throws if the undo history is
    /// empty.
    /// </summary>
    public void TakeExitSnapshot()
    {
        Debug.Log("taking exit snapshot");
        exitstates.Clear();
        var buf = undostates.Last();
        exitstates.Add(buf);
    }

    /// <summary>
    /// Makes the current state the only restart point for the current mode: overworld or level.
    /// </summary>
    public void TakeRestartSnapshot()
    {
        if (gamestate.overworld)
        {
            worldrestartstates.Clear();
            worldrestartstates.Add(gamestate.TakeUndoSnapshot());
        }
        else
        {
            restartstates.Clear();
            restartstates.Add(gamestate.TakeUndoSnapshot());
        }
    }

    /// <summary>
    /// Records the current state before an input. Consecutive snapshots equal under == are stored
    /// once. The first snapshot in each mode also becomes that mode's restart point if the mode has
    /// none yet. The snapshot is returned in every case, so DoRestart can compare it with a restart
    /// point.
    /// </summary>
    public GameState.BakStruct TakeUndoSnapshot() {
        GameState.BakStruct undobuffer = gamestate.TakeUndoSnapshot();

        // Don't store the snapshot if nothing changed
        if (undostates.Count > 0) {
            GameState.BakStruct backbuffer = undostates[undostates.Count - 1];
            if (backbuffer == undobuffer) {
                return undobuffer;
            }
        }

        undostates.Add(undobuffer);
        if (gamestate.overworld)
        {
            if (worldrestartstates.Count == 0) worldrestartstates.Add(undobuffer);
        }
        else
        { 
        if (restartstates.Count == 0) restartstates.Add(undobuffer);
        }

        return undobuffer;
    }

    /// <summary>
    /// Applies a snapshot and rebuilds everything derived from it. The sigil is unparented first,
    /// because RedrawModels destroys the models it may hang from. undoing is set around the redraw
    /// so ghosts and the briefing snap into place instead of animating.
    /// </summary>
    void RestorePrevState(GameState.BakStruct buffer) {
        sigil.transform.parent = null;
        gamestate.RestoreSave (buffer, true);

        // After an overworld restore, splash particles still in flight are cleared.
        if(gamestate.overworld)
            splashParticlesSystem.Clear(true);

        // A restored state starts with no pending pushes.
        gamestate.pushestotry = 0;

        gamestate.BuildBoxes();
        gamestate.CalcBBQPositions(curbbqdat);
        gamestate.CalcCoast(curcoastdat);

        lost = false;
        undoing = true;
        RedrawModels();
        SetEidolonStates();
        // Clearing the spawn flag stops Update from drawing entities that the full redraw already
        // built.
        gamestate.entitiesspawned=false;
        CheckBriefingText ();
        undoing = false;
    }

    /// <summary>
    /// Stops every coroutine on this component and resets what an interrupted coroutine would have
    /// restored at its end: camera tracking, the player animation, bluespawnanim, the briefing and
    /// name-display guards, the field of view target and the synth gain. It also clears pending
    /// coffin-redraw and despawn requests, and zeroes curplaying so the next island music check
    /// reloads its melody.
    /// </summary>
    public void StopAllCoroutinesSmart()
    {
        Rumbler.Stop();
        exploding = false;
        exitSequence = false;
        cameratrack.enabled = true;
        if (player_anim != null) player_anim.enabled = true;
        lastinputifunsuccessful = Direction.None;
        lastturninput           = Direction.None;
        StopAllCoroutines();
        GameState.shouldredrawcoffins = Coord.Invalid;
        GameState.shoulddespawnstarts = false;
        musicplayer.curplaying = 0;
        showingbriefing = false;
        hidingbriefing = false;
        displaying = false;
        bluespawnanim = false;
        levelNameText.gameObject.SetActive(false);
        iTween.Stop();
        exploding = false;
        cameraperspectivetarget = cameraperspectivetargetnormal;
        coasttimer=0;
        musicsynth.gain=initSynthGain;
    }

    /// <summary>
    /// Returns from a level to the overworld state stored by TakeExitSnapshot. If the simulation
    /// has no pending pushes or movements, the current state is snapshotted first so the exit can
    /// be undone. The exit buffer is then added to the world restart points, restored, and E(World)
    /// is appended to the replay string.
    /// </summary>
    public void DoExit()
    {
        if (endingsequence) { return; } // don't touch the inputs plz
        if (exitstates.Count == 0) { return; }

        if (gamestate.pushestotry == 0 && gamestate.movements.Count == 0)
        {
            TakeUndoSnapshot();
        }
        StopAllCoroutinesSmart();
        var buffer = exitstates.Last();
        worldrestartstates.Add(buffer);
        RestorePrevState(buffer);
        inputreplaystrings.inputstring = inputreplaystrings.inputstring.Append("E(World)");
        // Clearing lastinputisland makes the next settled tick write a level marker again.
        lastinputisland = string.Empty;
    }

    /// <summary>
    /// Restores the newest restart point for the current mode: the level list in a level with
    /// pushestotry at or below zero, otherwise the world list. A positive pushestotry turns restart
    /// into an undo. A negative one undoes first, and since RestorePrevState sets pushestotry to 0,
    /// the second call takes the plain path. If the snapshot taken now equals the restart point,
    /// there is nothing to restart and the camera shakes.
    /// </summary>
    public void DoRestart()
    {
        if (endingsequence) { return; } // don't touch the inputs plz
        var states = ((!gamestate.overworld && gamestate.pushestotry <= 0) ? restartstates : worldrestartstates);
        bool cantRestart = false;
        if (states.Count == 0)
        {
            cantRestart = true;
        }
        else
        { 
        if (gamestate.pushestotry==0)
        {
            // The current state is pushed onto the undo history first, so the restart itself can
            // be undone.
            var snapshot = TakeUndoSnapshot();
            if (snapshot == states.Last())
            {
                    cantRestart = true;
            }
        }
            else if (gamestate.pushestotry > 0)
            {
                DoUndo();
                return;
            }
            else if (gamestate.pushestotry < 0)
            {
                DoUndo();
                DoRestart();
                return;
            }
        }

        if (cantRestart)
        {
            CameraTrack.Shake(0.2f, 0.1f);
            return;
        }
        
        asource.PlayOneShot(sfx.sfx_resetsound);
        StopAllCoroutinesSmart();
        Rumbler.Blip();
        var buffer = states.Last();
        RestorePrevState(buffer);
        gamestate.pushestotry = 0;
        lost = false;

        undoing=true;
        RedrawModels();
        undoing = false;
        inputreplaystrings.inputstring = inputreplaystrings.inputstring.Append("R");
        gamestate.entitiesspawned=false;
        CheckBriefingText ();
        
        // Show the island name again after a restart.
        StartCoroutine( "DisplayIslandName" );
    }

    /// <summary>
    /// Steps back one input. With no movement in progress, entries equal to the current state are
    /// skipped so the undo shows a change; if every entry equals it, nothing happens. After the
    /// restore, the newest entry is removed and U is appended to the replay string.
    /// </summary>
    public void DoUndo()
    {
        if (endingsequence) { return; } // don't touch the inputs plz
        if (nomoreundo) {
            return;
        }
        // Empty history: shake once, then latch nomoreundo until the button is released.
        if (undostates.Count == 0) {
            nomoreundo = true;
            CameraTrack.Shake(0.2f, 0.1f);
            return;
        }

        StopAllCoroutinesSmart ();

        // Current state, used only to skip entries equal to it.
        var backbuffer = gamestate.TakeUndoSnapshot();
        int ctr = undostates.Count - 1;
        var buffer = undostates[ctr];

        if (gamestate.movements.Count == 0)
        {
        while (buffer == backbuffer)
        {
            ctr--;
            if (ctr < 0) { return; }
            
            buffer = undostates[ctr];
            }
        }
        
        RestorePrevState(buffer);
        
        undostates.RemoveAt(undostates.Count - 1);
        inputreplaystrings.inputstring = inputreplaystrings.inputstring.Append("U");
        asource.PlayOneShot(sfx.sfx_undosound, UnityEngine.Random.Range(0.2f, 1));
    }

    /// <summary>
    /// Model for a dynamic entity id, or null when no model is registered for it.
    /// </summary>
    public GameObject GetDynamicObject(int id)
    {
        GameObject v = null;
        if (modeldict.TryGetValue(id, out v))
            return v;
        return null;
    }

    /// <summary>
    /// Hides every ghost model and stops its particle emission. A ghost that was visible first
    /// emits ten particles where it stood.
    /// </summary>
    void DespawnEidolonsOnGameLost(bool fancy = false)
    {
        foreach(var go in ghosts) {
            GhostScript gs = go.GetComponent<GhostScript>();
            GameObject ge = gs.ghostmodel;
            if (ge.activeSelf) {
                eidolonparticles.transform.position = ge.transform.position;
                eidolonparticles.transform.rotation = ge.transform.rotation;
                eidolonparticles.Emit(10);
            }
            ge.SetActive(false);

            foreach (ParticleSystem particlesys in gs.particlesystems)
            {
                particlesys.enableEmission = false;
            }
        }
    }
    
    /// <summary>
    /// Coffins show only for islands still unfinished. In a level, the coffins of the island being
    /// entered (pushtargetlevel) are hidden as well; in the overworld, completion alone decides.
    /// </summary>
    void SetSausageCoffinStates()
    {
        if (!gamestate.overworld)
        {
            for(int ci = 0; ci < sausagecoffins_regular.Count; ci++) {
                var go = sausagecoffins_regular[ci];
                var islandname = sausagecoffins_regular_parentnames[ci];
                if (islandname == gamestate.pushtargetlevel || gamestate.LevelCompleted(islandname))
                {
                    go.SetActive(false);
                }
                else {
                    go.SetActive(true);
                }
            }

            for (int ci = 0; ci < sausagecoffins_temple.Count; ci++) {
                var go = sausagecoffins_temple[ci];
                var islandname = sausagecoffins_temple_parentnames[ci];
                if (islandname == gamestate.pushtargetlevel || gamestate.LevelCompleted(islandname))
                {
                    go.SetActive(false);
                }
                else {
                    go.SetActive(true);
                }
            }
        }
        else
        {
            for (int ci = 0; ci < sausagecoffins_temple.Count; ci++) {
                var go = sausagecoffins_temple[ci];
                var islandname = sausagecoffins_temple_parentnames[ci];
                if (gamestate.LevelCompleted(islandname))
                {
                    go.SetActive(false);
                }
                else {
                    go.SetActive(true);
                }
            }
            for (int ci = 0; ci < sausagecoffins_regular.Count; ci++) {
                var go = sausagecoffins_regular[ci];
                var islandname = sausagecoffins_regular_parentnames[ci];
                if (gamestate.LevelCompleted(islandname))
                {
                    go.SetActive(false);
                }
                else {
                    go.SetActive(true);
                }

            }
        }
    }

    /// <summary>
    /// Hides the sigil in the overworld. In a level it shows the sigil while the level is unwon,
    /// and leaves it as it is after a win.
    /// </summary>
    public void SetSigilState()
    {
        if (gamestate.overworld)
        {
            sigil.SetActive(false);
        }
        else
        {
            if (!gamestate.Won())
                sigil.SetActive(true);
        }
    }

    /// <summary>
    /// Linear gain fade over 0.5 s: halfway through, at t = 0.25, the gain is half its starting
    /// value. The gain is set to exactly 0 at the end because the last frame can stop above it.
    /// </summary>
    IEnumerator FadeSynth()
    {
        const float dur = 0.5f;
        float t = dur;
        float initGain = musicsynth.gain;
        while (t > 0)
        {
            musicsynth.gain = initGain * (t / dur);
            t -= Time.deltaTime;
            yield return 0;
        }
        musicsynth.gain = 0;
    }
    
    /// <summary>
    /// Sets ghost, sigil and sigil-ghost visibility for three cases: a won level, the overworld and
    /// an unwon level. In a won level, the ghost of the island being entered becomes the sigil,
    /// placed at the exit attachment if there is one. In the overworld, every ghost is removed once
    /// the state is lost or any sausage has cooking data; otherwise the ghosts of unfinished
    /// islands show. In an unwon level the sigil stays up, and the ghosts of unfinished islands
    /// other than the target show.
    /// </summary>
    public void SetEidolonStates ()
    {
        if (initialGhost != null)
        {
            // The starting ghost shows after a win, until the ending begins.
            initialGhost.SetActive(gamestate.won && !endingsequence);
        }

        // Visibility before this call, so the appearance burst is not replayed for a sigil that
        // was already showing.
        bool oldIsSigilVisible = sigilghost.activeSelf;
        sigilghost.SetActive(false);
        
        if (!gamestate.overworld && gamestate.Won()) {
            sigil.SetActive(false);
            for(int gi = 0; gi < ghosts.Count; gi++)
            {
                GameObject go = ghosts[gi];
                string islandname = ghostparentnames[gi];

                var gs = go.GetComponent<GhostScript>();

                var targ = gs.ghostmodel;
                if (!gamestate.LevelCompleted(islandname) || islandname == gamestate.pushtargetlevel)
                {
                    // The burst and sound play only the first time the target ghost turns into the
                    // sigil, and not during undo. The burst starts from the exit attachment's
                    // model if there is one.
                    if (!targ.activeSelf && islandname == gamestate.pushtargetlevel && !undoing && !oldIsSigilVisible) {
                        GameObject source = targ;
                        if (gamestate.exitAttachment != null) {
                            source = modeldict[gamestate.exitAttachment.id];
                        }
                        eidolonparticles.transform.position = source.transform.position;
                        eidolonparticles.transform.rotation = targ.transform.rotation;
                        eidolonparticles.Emit(10);
                        // The clip is chosen from the hash of the level name, so one name maps to
                        // the same clip within a run.
                        asource.PlayOneShot(sfx.sfx_exitappear[Mathf.Abs(gamestate.pushtargetlevel.GetHashCode()) % sfx.sfx_exitappear.Length], sfx.exitappearvol);
                    }
                    targ.SetActive(false);
                    sigil.SetActive(true);
                    sigilghost.SetActive(true);

                    if (gamestate.exitAttachment != null) {
                        sigil.transform.parent = null;
                        // Place it 0.4 below the exit cell's centre, facing exitDir. An exit that
                        // does not point up drops it a further 1.2 and turns it 180 degrees about
                        // its own vertical axis.
                        sigil.transform.position = gamestate.exitPos.ToVector () - Vector3.up * 0.4f;
                        sigil.transform.rotation = Quaternion.Euler(90, 0, 0);
                        // attachment is underneath top surface
                        if (!gamestate.exitUp) {
                            sigil.transform.position -= Vector3.up * 1.2f;
                            sigil.transform.rotation = DirectionUtil.ToQuat(gamestate.exitDir);
                            sigil.transform.localRotation *= Quaternion.Euler(0, 180, 0);
                        }
                        else {
                            sigil.transform.rotation = DirectionUtil.ToQuat(gamestate.exitDir);
                        }
                        // Parent it under the attachment model's first child, so it moves with
                        // that model.
                        sigil.transform.parent = modeldict[gamestate.exitAttachment.id].transform.GetChild(0);
                    }
                    else if (islandname == gamestate.pushtargetlevel) {
                        // Position it relative to the ghost's parent island, then unparent it; it
                        // keeps that world pose.
                        sigil.transform.parent = targ.transform.parent;
                        sigil.transform.localPosition = new Vector3 (0f, 0f, -0.47f);
                        sigil.transform.localRotation = Quaternion.identity;
                        sigil.transform.parent = null;
                    }
                    // Only the target ghost keeps its particles running while the sigil shows.
                    if (islandname == gamestate.pushtargetlevel) {
                        foreach (ParticleSystem psys in gs.particlesystems)
                        {
                            psys.enableEmission = true;
                        }
                    }
                    else
                    {
                        foreach (ParticleSystem psys in gs.particlesystems)
                        {
                            psys.enableEmission = false;
                        }
                    }
                }
                else
                {
                    // A completed island's ghost bursts as it vanishes, but only when it is the
                    // target and not during undo; the whole ghost object is then deactivated.
                    if (targ.activeSelf && islandname == gamestate.pushtargetlevel && !undoing)
                    {
                        eidolonparticles.transform.position = targ.transform.position;
                        eidolonparticles.transform.rotation = targ.transform.rotation;
                        eidolonparticles.Emit(10);
                    }
                    targ.SetActive(false);
                    gs.gameObject.SetActive(false);
                }
            }
        }
        else if (gamestate.overworld)
        {
            sigil.SetActive(false);
            // A loss, or any sausage with nonzero cookdata, removes all ghosts.
            // shoulddespawnstarts chooses the animated camera version over the instant one.
            bool killpal = gamestate.Lost().Length>0;
            if (!killpal)
            {
                foreach (Entity e in gamestate.dynamicentities)
                {
                    if (e.type == EntType.sausage &&
                        e.cookdata != 0)
                    {
                        killpal = true;
                        break;
                    }
                }
            }
            if (killpal)
            {
                if (GameState.shoulddespawnstarts)
                {
                    StartCoroutine("DespawnEidolonsAnim");
                }
                else
                {
                    DespawnEidolonsOnGameLost();
                }
            }
            else
            {
                // Nothing lost: the ghosts of unfinished islands show without particles, and
                // completed ones vanish with a burst unless undoing.
                for (int gi = 0; gi < ghosts.Count; gi++)
                {
                    GameObject go = ghosts[gi];
                    string islandname = ghostparentnames[gi];

                    var gs = go.GetComponent<GhostScript>();

                    var targ = gs.ghostmodel;
                    if (!gamestate.LevelCompleted(islandname))
                    {
                        targ.SetActive(true);
                        foreach (ParticleSystem psys in gs.particlesystems)
                        {
                            psys.enableEmission = false;
                        }
                    }
                    else
                    {
                        if (targ.activeSelf && !undoing) {
                            eidolonparticles.transform.position = targ.transform.position;
                            eidolonparticles.transform.rotation = targ.transform.rotation;
                            eidolonparticles.Emit(10);
                        }
                        targ.SetActive(false);
                        foreach (ParticleSystem psys in gs.particlesystems)
                        {
                            psys.enableEmission = false;
                        }
                    }
                }
            }
        }
        else
        {
            // Unwon level: the sigil shows, and the target island's ghost is replaced by the
            // sigil's placement below.
            sigil.SetActive(true);
            sigilghost.SetActive(false);
            for (int gi = 0; gi < ghosts.Count; gi++)
            {
                GameObject go = ghosts[gi];
                string islandname = ghostparentnames[gi];
                
                var gs = go.GetComponent<GhostScript>();

                var targ = gs.ghostmodel;
                if (islandname == gamestate.pushtargetlevel)
                {
                    targ.SetActive(false);
                    foreach (ParticleSystem particlesystem in gs.particlesystems)
                    {
                        particlesystem.enableEmission = false;
                    }
                    if (gamestate.exitAttachment != null)
                    {
                        
                        sigil.transform.parent = null;
                        sigil.transform.position = gamestate.exitPos.ToVector () - Vector3.up * 0.4f;
                        sigil.transform.rotation = Quaternion.Euler(90, 0, 0);
                        if (!gamestate.exitUp) {
                            sigil.transform.position -= Vector3.up * 1.2f;
                            sigil.transform.rotation = DirectionUtil.ToQuat(gamestate.exitDir);
                            sigil.transform.localRotation *= Quaternion.Euler(0, 180, 0);
                        }
                        else {
                            sigil.transform.rotation = DirectionUtil.ToQuat(gamestate.exitDir);
                        }
                        sigil.transform.parent = modeldict[gamestate.exitAttachment.id].transform.GetChild(0);
                    }
                    else
                    {
                        sigil.transform.parent = targ.transform.parent;
                        sigil.transform.localPosition = new Vector3(0f, 0f, -0.47f);
                        sigil.transform.localRotation = Quaternion.identity;
                        sigil.transform.parent = null;
                    }
                }
                else if (!gamestate.LevelCompleted(islandname))
                {

                    // A ghost that reappears, for example after undoing a completion, bursts
                    // unless undoing.
                    if (!targ.activeSelf && !undoing)
                    {
                        eidolonparticles.transform.position = targ.transform.position;
                        eidolonparticles.transform.rotation = targ.transform.rotation;
                        eidolonparticles.Emit(10);
                    }
                    targ.SetActive(true);
                    foreach (ParticleSystem particlesystem in gs.particlesystems)
                    {
                        particlesystem.enableEmission = false;
                    }
                }
                else
                {
                    if (targ.activeSelf && !undoing) {
                        eidolonparticles.transform.position = targ.transform.position;
                        eidolonparticles.transform.rotation = targ.transform.rotation;
                        eidolonparticles.Emit(10);
                    }
                    targ.SetActive(false);
                    foreach (ParticleSystem particlesystem in gs.particlesystems)
                    {
                        particlesystem.enableEmission = false;
                    }
                }
            }

            // Parent the sigil to the exit attachment again, whichever branch placed it.
            if (gamestate.exitAttachment != null) {
                Entity attachment = gamestate.exitAttachment;
                GameObject go = modeldict[attachment.id];
                sigil.transform.parent = go.transform.GetChild(0);
            }
        }
    }

    /// <summary>
    /// Linear scan for the active ghost model closest to the player; returns null when none is
    /// active.
    /// </summary>
    GameObject FindNearestVisibleEidolon()
    {
        float currdist = 100000000;
        GameObject output = null;

        foreach (var go in ghosts)
        {
            GhostScript gs = go.GetComponent<GhostScript>();
            GameObject ge = gs.ghostmodel;
            if (ge.activeSelf)
            {
                float gdist = Vector3.Distance(ge.transform.position, playergo.transform.position);
                if (gdist<currdist)
                {
                    currdist = gdist;
                    output = ge;
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Animated ghost removal: pans the camera to the nearest visible ghost, removes all ghosts,
    /// waits, then pans back. bluespawnanim guards against a second run and also makes Update stop
    /// reading input. With ProgressionForcer.jpressed the pans and waits are skipped. A 6-unit pan
    /// takes 6 / 12 = 0.5 s.
    /// </summary>
    public IEnumerator DespawnEidolonsAnim()
    {
        if (bluespawnanim) { yield break; }
        bluespawnanim = true;
        GameState.shoulddespawnstarts = false;
        GameObject go = FindNearestVisibleEidolon();
        // With no visible ghost, the removal is instant and the guard is released at once.
        if (go == null)
        {
            DespawnEidolonsOnGameLost();
            bluespawnanim = false;
            yield break;
        }

        // Snap the models to the current state before the camera leaves the player.
        RepositionModels ();
        cameratrack.enabled       = false;

        player_anim.Stop ();
        player_anim.Play ("idle");

        Vector3 campos = cam.transform.position;
        Vector3 camtargetpos = go.transform.position + cameratrack.displacement;

        float dist = Vector3.Distance(campos, camtargetpos);
        float lerptime = dist / (2 * bluespawnlerpspeed);

        var WaitLerp = new WaitForSeconds(lerptime);
        if (!ProgressionForcer.jpressed) {
            iTween.MoveTo (cam.gameObject, iTween.Hash ("position", camtargetpos, "time", lerptime, "easetype", iTween.EaseType.easeInOutQuad));
            yield return WaitLerp;
        }

        DespawnEidolonsOnGameLost();
        asource.PlayOneShot(sfx.sfx_despawnEidolons, 0.1f);

        if (!ProgressionForcer.jpressed)
        {
            yield return Yielders.GetSecondsFloat(bluespawndwelltime);
        
            iTween.MoveTo (cam.gameObject, iTween.Hash ("position", campos, "time", lerptime, "easetype", iTween.EaseType.easeInOutQuad));
            yield return WaitLerp;
        }

        cameratrack.enabled       = true;
        player_anim.enabled = true;
        bluespawnanim         = false;
        yield break;
    }

    /// <summary>
    /// Reveals sausages spawned in the overworld. It waits one second, pans to the cell stored in
    /// shouldredrawcoffins, draws each spawned entity and updates the coffins, then pans back and
    /// starts the material fade. oldoverworlddepth and oldwon are stored first so RepositionModels
    /// does not start this sequence again. Pans take distance / 6 seconds; musicplayer.quiettime
    /// gets the spawn clip's length.
    /// </summary>
    public IEnumerator BlueSpawnAnim()
    {
        particleFizzleSound.Stop ();

        bluespawnanim = true;

        oldoverworlddepth = gamestate.pushtargetlevel.Length;
        oldwon = gamestate.Won ();

        cameratrack.enabled = false;
        
        player_anim.Stop ();
        player_anim.Play ("idle");
        
        //delay to look at the completed box
        if (!ProgressionForcer.jpressed)
        {
            yield return Yielders.GetSeconds(1);
        }
        Vector3 campos = cam.transform.position;
        Vector3 camtargetpos = GameState.shouldredrawcoffins.ToVector () + cameratrack.displacement;

        float dist = Vector3.Distance (campos, camtargetpos);
        float lerptime = dist / (bluespawnlerpspeed);
        var WaitLerp = new WaitForSeconds (lerptime);
        if (!ProgressionForcer.jpressed)
        {
            iTween.MoveTo(cam.gameObject, iTween.Hash("position", camtargetpos, "time", lerptime, "easetype", iTween.EaseType.easeInOutQuad));
            yield return WaitLerp;
        }

        AudioClip bs = sfx.sfx_bluespawn [UnityEngine.Random.Range (0, sfx.sfx_bluespawn.Length)];
        asource.PlayOneShot (bs, sfx.sfx_bluespawnvol);
        musicplayer.quiettime = bs.length;

        for(int i=0;i<gamestate.worldsausagespawns.Count;i++)
        {
            var c = gamestate.worldsausagespawns[i];
            var e = gamestate.EntAt (c, false, false);
            var m = RedrawModel (e);
            if (e.type == EntType.sausage) {
                // Turn on the spawned sausage's first grandchild, as Update does for other spawned
                // sausages.
                m.transform.GetChild (0).GetChild (0).gameObject.SetActive (true);
            }
        }

        // Both spawn lists are cleared together, so Update's spawn drawing can resume.
        gamestate.worldsausagespawns.Clear();
        gamestate.worldsausagespawndirs.Clear();
        SetSausageCoffinStates();

        if (!ProgressionForcer.jpressed)
        {
            yield return Yielders.GetSecondsFloat(bluespawndwelltime);
            iTween.MoveTo(cam.gameObject, iTween.Hash("position", campos, "time", lerptime, "easetype", iTween.EaseType.easeInOutQuad));
            yield return WaitLerp;
        }

        SetOverworldMaterials();
        cameratrack.enabled = true;
        player_anim.enabled = true;

        // Clearing the stored cell ends the request that started this sequence.
        GameState.shouldredrawcoffins = Coord.Invalid;
        bluespawnanim = false;
        yield break;
    }

    /// <summary>
    /// Syncs models to the simulation every frame. First, a change in target-level depth, win state
    /// or a coffin-redraw request refreshes music, ghosts and coffins, or starts BlueSpawnAnim.
    /// Then every model is moved: entities at rest snap to their cell, moving ones are interpolated
    /// from elapsed / ticklength, and player clips start when a movement begins. Last, failed move
    /// attempts snap back with a bump and a sound, and the attempt list is cleared.
    /// </summary>
    public void RepositionModels()
    {
        if (exploding) { return; }

        // Depth is compared by the length of pushtargetlevel, so a change of target level to a
        // name of a different length triggers a refresh.
        if (oldoverworlddepth != gamestate.pushtargetlevel.Length || oldwon!=gamestate.Won() || GameState.shouldredrawcoffins != Coord.Invalid)
        {
            if (!gamestate.overworld &&
                gamestate.pushtargetlevel != string.Empty)
            {
                // Entering a level switches the music to that island's seed, unless that seed is
                // already playing.
                int newseed = gamestate.metagame.islands[gamestate.pushtargetlevel].musicseed;
                if(musicplayer.curplaying != newseed)
                {
                    musicplayer.seedstr = newseed;
                    musicplayer.LoadMelody();
                }
            }

            SetEidolonStates();

            if (GameState.shouldredrawcoffins != Coord.Invalid) {
                StartCoroutine("BlueSpawnAnim");
            }
            else {
                SetSausageCoffinStates();
                oldoverworlddepth = gamestate.pushtargetlevel.Length;
                oldwon = gamestate.Won();
            }
        }

        var modelenum = modeldict.Values.GetEnumerator();
        while (modelenum.MoveNext())
        {
            GameObject go = modelenum.Current;
            Transform t = go.transform;
            EntityTag etag = go.GetComponent<EntityTag>();
            Entity e = gamestate.FromIDDynamic(etag.id);

            // Entity gone: sausage models are kept, since AutomaticTick removes those by position.
            // Other models are destroyed, after freeing the sigil if it hangs below them.
            if (e == null) {
                if (etag.type == EntType.sausage)
                    continue;

                if(sigil.transform != null && sigil.transform.parent != null && sigil.transform.parent.parent == go.transform) {
                    sigil.transform.parent = null;
                }
                modeldict.Remove(etag.id);
                Destroy(go);

                // Restart the enumeration because the dictionary changed
                modelenum = modeldict.Values.GetEnumerator();
                continue;
            }

            if (etag.type == EntType.player) {
                // During scripted sequences the player's particles stay as the sequence set them.
                if (bluespawnanim || exploding)
                    continue;
                
                GhostScript gs = go.GetComponent<GhostScript>();
                // Player particles and the fizzle sound run while pushestotry is nonzero, and
                // change only on a transition, not every frame.
                foreach (ParticleSystem particlesys in gs.particlesystems)
                {
                    if (particlesys.enableEmission)
                    {
                        if (gamestate.pushestotry == 0) particlesys.enableEmission = false;
                    }
                    else
                    {
                        if (gamestate.pushestotry != 0) particlesys.enableEmission = true;
                    }
                }
                if (gamestate.pushestotry == 0 || endingsequence)
                {
                    if (particleFizzleSound.isPlaying) particleFizzleSound.Stop();
                }
                else
                {
                    if (!particleFizzleSound.isPlaying)
                    {
                        particleFizzleSound.volume = 0.2f; particleFizzleSound.Play();
                    }
                }
            }
            else if (e.type == EntType.sausage) {
                // Cook returned true: snap the model to its cell. The fork part and the sigil are
                // detached first and re-attached after, and the parent setter keeps their world
                // pose, so they do not follow the jump.
                if (SetSausageSkin(t, e))
                {
                    GameObject holder_go_p = null;
                    if (forkparent == t)
                    {
                        holder_go_p = forkparent.transform.Find("zCylinder2").Find("GameObject").gameObject;
                        holder_go_p.transform.parent = null;
                    }

                    //position this stuff before childing it
                    Transform cachedParent = sigil.transform.parent;
                    sigil.transform.parent = null;
                    
                    t.localPosition = e.pos.ToVector();
                    SetRotation(t, e);

                    if(holder_go_p!=null)
                    holder_go_p.transform.parent = forkparent.transform.Find("zCylinder2");
                    sigil.transform.parent = cachedParent;
                }
            }

            {
                Movement m = e.movement;
                if (m == null) {
                    // Islands lower than -2 are hidden, at rest here and while moving below.
                    if (e.type == EntType.island) {
                        t.localPosition = e.pos.ToVector(true);
                        if (e.Top() < -2) {
                            go.SetActive(false);
                        }
                        else {
                            go.SetActive(true);
                        }
                    }
                    else {
                        t.localPosition = e.pos.ToVector();
                    }

                    if(e.type == EntType.player) {
                        // A resting player faces its direction and moves toward an idle clip.
                        t.rotation = GetRotation(e);
                        IdleTransition(t);
                    }
                } 
                else {
                    // Fraction of the movement shown. With f = 2^(speed-1), amount = (1/f -
                    // remaining + elapsed/ticklength) * f. At speed 1 with remaining 1 and 0.075 s
                    // of a 0.15 s tick: (1 - 1 + 0.5) * 1 = 0.5. At speed 2 with remaining 0.5:
                    // (0.5 - 0.5 + 0.5) * 2 = 1. The result is clamped to 0..1.
                    float ammount = (1f / (1 << (m.speed-1)) - m.remaining + elapsed / ticklength) * (1 << (m.speed-1));
                    if (exitSequence) {
                        ammount = 0;
                    }
                    ammount = Mathf.Clamp(ammount, 0, 1);

                    if (m.translation) {
                        bool isisland = e.type == EntType.island;

                        Vector3 from_pos = e.pos.ToVector(isisland);
                        Vector3 to_pos = (e.pos + m.direction).ToVector(isisland);
                        t.localPosition = Vector3.Lerp(from_pos, to_pos, ammount);

                        SetRotation(t, e);

                        // player torsion is handled in animation
                        if (m.torsion != 0) {
                            // The sign flips for a south or west facing, and again for north or
                            // west motion. With torsion 1, rot 0, amount 0.25 and sign 1, the
                            // cylinder's z angle is -(0 + 0.75) * 180 = -135 degrees.
                            int sign =
                                (e.direction == Direction.South || e.direction == Direction.West) ?
                                    -1 : 1;
                            sign *= (m.direction == Direction.North || m.direction == Direction.West) ?
                                    -1 : 1;
                            if (e.type == EntType.sausage)
                                t.GetChild(0).localRotation = Quaternion.Euler(90, 0, -m.torsion * (e.rot + (1 - ammount)) * 180 * sign);
                        }

                        if (e.type == EntType.fork) {
                            // A laden fork follows its target's motion. Its direction is inverted
                            // only for the SetRotation call and then restored, so the entity data
                            // is unchanged. Its visual part then moves under the target's
                            // zCylinder2, and forkparent records the target.
                            Entity targ = e.LadenTarget();
                            if (targ != null) {
                                Movement m1 = targ.movement;
                                if (m1 != null && forkparent == null) {
                                    if (m1.torsion != 0 && DirectionUtil.ParallelTo(e.direction, m1.direction)) {
                                        e.direction = DirectionUtil.Inverse(e.direction);
                                    }
                                    SetRotation(t, e);
                                    if (m1.torsion != 0 && DirectionUtil.ParallelTo(e.direction, m1.direction)) {
                                        e.direction = DirectionUtil.Inverse(e.direction);
                                    }

                                    GameObject stuckgo = GetDynamicObject(e.stuckto);

                                    forkpart = t.GetChild(0).gameObject;
                                    forkpart.transform.parent = stuckgo.transform.Find("zCylinder2");
                                    forkparent = stuckgo.transform;
                                }
                            }
                            else if (forkparent != null) {
                                // No longer laden: the child named GameObject returns from the
                                // carrier's cylinder to the fork model.
                                forkparent.transform.Find("zCylinder2").Find("GameObject").parent = t;
                                forkparent = null;
                            }
                        }
                        else if (e.type == EntType.island) {

                            if (e.Top() < -2) {
                                go.SetActive(false);
                            }
                            else {
                                go.SetActive(true);
                            }
                        }
                    }
                    else if (m.rotation) {
                        // A turning sausage that carries the fork takes the fork's part under its
                        // own cylinder, so the fork turns with it.
                        if (e.type == EntType.sausage && e.Laden() && e.LadenTarget().type == EntType.fork && forkparent == null) {
                            GameObject stuckgo = GetDynamicObject(e.stuckto);
                            
                            forkpart = stuckgo.transform.GetChild(0).gameObject;
                            forkpart.transform.parent = t.Find("zCylinder2");
                            forkparent = t;
                        }

                        t.localPosition = e.pos.ToVector();
                        Quaternion fromq = GetRotation(e);
                        Quaternion toq = GetRotation(m.to);

                        // Quaternion.Lerp between the start and end facing, by the same fraction
                        // as the position.
                        t.rotation = Quaternion.Lerp(fromq, toq, ammount);
                    }
                    else if (m.pivot) {
                        bool isisland = e.type == EntType.island;
                        // A pivot moves and turns at once; the same fork handover applies, and the
                        // sigil is kept at its world pose as above.
                        if (e.type == EntType.sausage && e.Laden() && e.LadenTarget().type == EntType.fork && forkparent == null) {
                            GameObject stuckgo = GetDynamicObject(e.stuckto);
                            
                            forkpart = stuckgo.transform.GetChild(0).gameObject;
                            forkpart.transform.parent = t.Find("zCylinder2");
                            forkparent = t;
                        }

                        //position this stuff before childing it
                        Transform cachedParent = sigil.transform.parent;
                        sigil.transform.parent = null;
                        
                        Vector3 from_pos = e.pos.ToVector(isisland);
                        Vector3 to_pos = (e.pos + m.direction).ToVector(isisland);
                        t.localPosition = Vector3.Lerp(from_pos, to_pos, ammount);

                        Quaternion fromq = GetRotation(e);
                        Quaternion toq = GetRotation(m.to);

                        t.rotation = Quaternion.Lerp(fromq, toq, ammount);

                        sigil.transform.parent = cachedParent;
                    }

                    // New clips start only on a movement's first frame, and only when the type or
                    // the tick length has changed enough.
                    if (e.type == EntType.player && m.Starting()) {
                        if (lastplayed != m.mtype || Mathf.Abs(oldticklength - ticklength) > 0.1f) {
                            player_anim.enabled = true;
                            lastplayed          = m.mtype;

                            GhostScript gs = go.GetComponent<GhostScript>();
                            // Trails are off for steps. For turns they show only without a fork
                            // entity.
                            if (e.movement.translation) {
                                gs.trails.SetActive(false);
                            }
                            else if (e.movement.rotation) {
                                if (gamestate.fork == null) {
                                    gs.trails.SetActive(true);
                                }
                                else {
                                    gs.trails.SetActive(false);
                                }
                            }

                            switch (m.mtype) {
                                case Movement.MType.WalkForward:
                                    string walk_code = walkfoot ? "l" : "r";
                                    // Already walking on this foot: the running clip is kept, so
                                    // consecutive steps do not restart it.
                                    if (player_anim.IsPlaying("walk_init_" + walk_code) || player_anim.IsPlaying("walk_loop_" + walk_code)) { break; }
                                    player_anim.Stop ();
                                    player_anim.Play("walk_init_" + walk_code);
                                    player_anim.PlayQueued("walk_loop_" + walk_code);
                                    lastplayedstr = "walk_loop_" + walk_code;
                                    break;
                                case Movement.MType.ForwardPedal:
                                    string pedal_code = walkfoot ? "l" : "r";
                                    if (player_anim.IsPlaying("forwardpedal_init_" + pedal_code) || player_anim.IsPlaying("forwardpedal_loop_" + pedal_code)) { break; }
                                    player_anim.Stop ();
                                    player_anim.Play("forwardpedal_init_" + pedal_code);
                                    player_anim.PlayQueued("forwardpedal_loop_" + pedal_code);
                                    lastplayedstr = "forwardpedal_loop_" + pedal_code;
                                    break;
                                case Movement.MType.Backpedal:
                                    string bp_code = walkfoot ? "l" : "r";
                                    if (player_anim.IsPlaying ("backpedal_init_" + bp_code) || player_anim.IsPlaying ("backpedal_loop_" + bp_code)) { break; }
                                    player_anim.Stop ();
                                    player_anim.Play ("backpedal_init_" + bp_code);
                                    player_anim.PlayQueued ("backpedal_loop_" + bp_code);
                                    lastplayedstr = "backpedal_loop_" + bp_code;
                                    break;
                                case Movement.MType.TurnIn:
                                    string tin_code = m.left ? "l" : "r";
                                    string tin_cand = "turn_in_" + tin_code;
                                    // At speed 1 the _slow copy is used, which plays at half rate.
                                    if (m.speed == 1) tin_cand += "_slow";
                                    player_anim.Play(tin_cand);
                                    lastplayedstr = tin_cand;
                                    break;
                                case Movement.MType.TurnOut:
                                    string tou_code = m.left ? "l" : "r";
                                    string tou_cand = "turn_out_" + tou_code;
                                    if (m.speed == 1) tou_cand += "_slow";
                                    player_anim.Play(tou_cand);
                                    lastplayedstr = tou_cand;
                                    break;
                                case Movement.MType.TurnBackout:
                                    // Backing out of a turn plays the turn_in clip of the opposite
                                    // side, with no slow variant.
                                    string bto_code = m.left ? "r" : "l";

                                    string bto_cand = "turn_in_" + bto_code;
                                    player_anim.Play(bto_cand);
                                    lastplayedstr = bto_cand;
                                    break;
                                case Movement.MType.StrafeL:
                                    string sl_cand = "strafe_l";
                                    player_anim.Play(sl_cand);
									lastplayedstr = sl_cand;
									break;
                                case Movement.MType.StrafeR:
                                    string sr_cand = "strafe_r";
                                    player_anim.Play(sr_cand);
									lastplayedstr = sr_cand;
									break;

                                case Movement.MType.ClimbDown_Init1:
                                    // Climbing down plays the climb-up clips reversed, in the
                                    // opposite order: Init1 uses climb_off2, Init2 uses
                                    // climb_off1, Loop uses climb_loop and End uses climb_init.
                                    // Without extension the forward variants are used.
                                    string cdi1_c = m.left ? "r" : "l";
                                    if (!gamestate.player.Extended()) { cdi1_c = "forward"; }
                                    string cdi1_cand = "climb_off2_" + cdi1_c + "_reverse";
                                    player_anim.Play(cdi1_cand);
                                    lastplayedstr = cdi1_cand;
                                    break;
                                case Movement.MType.ClimbDown_Init2:
                                    string cdi2_c = m.left ? "r" : "l";
                                    if (!gamestate.player.Extended()) { cdi2_c = "forward"; }
                                    string cdi2_cand = "climb_off1_" + cdi2_c + "_reverse";
                                    player_anim.Play(cdi2_cand);
                                    lastplayedstr = cdi2_cand;
                                    break;
                                case Movement.MType.ClimbDown_Loop:
                                    string cdl_c = m.left ? "r" : "l";
                                    if (!gamestate.player.Extended()) { cdl_c = "forward"; }
                                    string cdl_cand = "climb_loop_" + cdl_c + "_reverse";
                                    player_anim.Play(cdl_cand);
                                    lastplayedstr = cdl_cand;
                                    break;
                                case Movement.MType.ClimbDown_End:
                                    string cde_c = m.left ? "r" : "l";
                                    if (!gamestate.player.Extended()) { cde_c = "forward"; }
                                    string cde_cand = "climb_init_" + cde_c + "_reverse";
                                    player_anim.Play(cde_cand);
                                    lastplayedstr = cde_cand;
                                    break;
                                case Movement.MType.ClimbUp_Init:
                                    string cui_c = m.left ? "l" : "r";
                                    if (!gamestate.player.Extended()) { cui_c = "forward"; }
                                    string cui_cand = "climb_loop_" + cui_c;
                                    player_anim.Play(cui_cand);
                                    lastplayedstr = cui_cand;
                                    break;
                                case Movement.MType.ClimbUp_Loop:
                                    string cul_c = m.left ? "l" : "r";
                                    if (!gamestate.player.Extended()) { cul_c = "forward"; }
                                    string cul_cand = "climb_loop_" + cul_c;
                                    player_anim.Play(cul_cand);
                                    lastplayedstr = cul_cand;
                                    break;
                                case Movement.MType.ClimbUp_End1:
                                    string cuen1_c = m.left ? "l" : "r";
                                    if (!gamestate.player.Extended()) { cuen1_c = "forward"; }
                                    string cuen1_cand = "climb_off1_" + cuen1_c;
                                    player_anim.Play(cuen1_cand);
                                    lastplayedstr = cuen1_cand;
                                    break;
                                case Movement.MType.ClimbUp_End2:
                                    string cuen2_c = m.left ? "l" : "r";
                                    // The forward variant is also used when the player's dat
                                    // equals the string form of -9.
                                    if (!gamestate.player.Extended() || gamestate.player.dat == ParseUtils.ToStringFast(-9)) { cuen2_c = "forward"; }
                                    string cuen2_cand = "climb_off2_" + cuen2_c;
                                    player_anim.Play(cuen2_cand);
                                    lastplayedstr = cuen2_cand;
                                    break;
								case Movement.MType.Surprise_Chasm:
									Debug.Log ("surprise");
									string s_cand = "no";
									player_anim.Play(s_cand);
									lastplayedstr = s_cand;
									break;
								case Movement.MType.Fall:
                                    IdleTransition(t);
                                    break;
                                case Movement.MType.Idle:
                                    IdleTransition(t);
                                    break;
                            }

                            // Rescale every clip to the tick. Speed is plus or minus 0.8333 /
                            // ticklength, which is 5.56 at 0.15 s. Names ending in w (the _slow
                            // copies) run at half that, and no runs at a quarter. Reversed clips
                            // restart from their end and others from their start.
                            foreach (AnimationState state in player_anim) {
                                string statename;
                                if (!animationstates.TryGetValue(state, out statename))
                                    statename = state.name; // shouldn't happen?

                                float spee = (state.speed < 0 ? -1 : 1) * 0.83333333f / ticklength;
                                if (statename[statename.Length - 1] == 'w')
                                    spee /= 2;
                                if (statename == "no")
                                    spee /= 4;

                                state.speed = spee;

                                state.normalizedTime = state.speed < 0 ? 1 : 0;
                            } 
                        }
                    }

                    // Remember the tick length so a later change restarts the clips.
                    oldticklength = ticklength;
                }
            }
        }

        // Fix broken positions of things we aren't supposed to be moving
        bool nomovesflag = false;
        bool waterboxnomovesflag = false;
        // Each attempt is keyed by entity id. Overworld islands are ignored. In a level, an
        // attempt by the target level's island is treated as the player's own.
        foreach (int id in gamestate.moveattempts.Keys)
        {
            Entity e;
            if (gamestate.dynamicentityindex.TryGetValue(id, out e)) {
                bool wedidiland = false;
                if (e.type == EntType.island)
                {
                    if (gamestate.overworld)
                    {
                        continue;
                    }
                    else if (gamestate.pushtargetlevel == e.dat)
                    {
                        wedidiland = true;
                    }
                }
                // If the player is moving, only a TurnBackout raises the harder sound; no model is
                // snapped.
                if (wedidiland && gamestate.player.moving)
                {
                    if (gamestate.player.movement.mtype == Movement.MType.TurnBackout)
                    {
                        waterboxnomovesflag = true;
                    }
                }
                else
                {
                    int sctid = (wedidiland ? gamestate.player.id : id);
                    GameObject go = modeldict[sctid];
                    Direction d = gamestate.moveattempts[id];
                    // A direction of None, or an entity that did start moving, means the attempt
                    // succeeded.
                    if (d == Direction.None || e.moving) { continue; }
                    // Refused moves of other entities use the harder sound, the player's own the
                    // soft one.
                    if (id != gamestate.player.id)
                    {
                        waterboxnomovesflag = true;
                    }
                    else
                    {
                        nomovesflag = true;
                    }
                    Entity v = gamestate.dynamicentityindex[sctid];
                    iTween.Stop(go, false);
                    if (v.type == EntType.island) {
                        go.transform.localPosition = v.pos.ToVector(true);
                    }
                    else {
                        go.transform.localPosition = v.pos.ToVector();
                    }
                    //dont roll on passive turning
                    if (v.type == EntType.player && !v.Laden() && !DirectionUtil.ParallelTo(d, v.direction)) {
                        // The player tilts back from a lean of jitteramount toward the blocked
                        // side over 0.2 s. Others slide back from a shift of jitteramount along
                        // the attempt.
                        go.transform.rotation = GetRotation(v);
                        Quaternion to = Quaternion.FromToRotation((go.transform.forward - jitteramount * DirectionUtil.ToVector(d)).normalized, go.transform.forward);
                        Vector3 ea = (to * go.transform.rotation).eulerAngles;
                        iTween.RotateFrom(go, ea, 0.2f);
                    }
                    else iTween.MoveFrom(go, go.transform.position + DirectionUtil.ToVector(d) * jitteramount, 0.2f);
                }
            }
        }

        // The twang waits until the fork animation can be found.
        if (forktwang)
        {
            if (forkanim == null && forkgo != null)
            {
                forkanim = forkgo.transform.GetChild(0).GetChild(0).GetChild(0).GetComponent<Animation>();
            }
            if (forkanim != null)
            {
                forkanim.Play("Twang");
                forktwang = false;
            }
        }

        //unresponsive grid's too noisy fix
        if (consecutivemoves == 0 || gamestate.player.Turning())
        {
            // Bump sounds play for the first refused move of a held input, or while turning. A
            // refused non-player move also shakes the resting player for half a tick.
            if (waterboxnomovesflag)
            {
                asource.PlayOneShot(sfx.sfx_cantmove, sfx.cantMoveVol);

                if (!gamestate.player.moving)
                {
                    playergo.transform.localPosition = gamestate.player.pos.ToVector();
                    iTween.ShakePosition(playergo, Vector3.one * 0.05f, ticklength / 2f);
                }
            }
            else if (nomovesflag)
            {
                asource.PlayOneShot(sfx.sfx_cantmove_soft, 0.05f);
            }
            waterboxnomovesflag = false;
            nomovesflag = false;
        }
        // Attempts are consumed every frame.
        gamestate.moveattempts.Clear();
    }

    /// <summary>
    /// Checks the two cells beside the player. It returns 1 when the cell on the clockwise side
    /// holds a pedestal facing back at the player, 2 for the counter-clockwise side, and 0
    /// otherwise. Callers play the look_r clips for 1 and the look_l clips for 2.
    /// </summary>
    int NextToPedastal() {
        Coord c = gamestate.player.pos;
        Direction d = DirectionUtil.RotClockwise90(gamestate.player.direction);
        Direction id = DirectionUtil.Inverse(d);
        Coord neighb = c + d;
        Coord neigho = c + id;

        if (gamestate.PedastalAt(neighb) == id) {
            return 1;
        }

        if (gamestate.PedastalAt(neigho) == d) {
            return 2;
        }

        return 0;
    }

    /// <summary>
    /// Moves the player toward rest once per idle period. It returns without change if idle was
    /// already chosen, the refusal clip is playing, or there is no floor. Otherwise it flips
    /// walkfoot, then either looks at an adjacent pedestal, plays the stop clip paired with the
    /// last clip in IdleList, or falls back to idle.
    /// </summary>
    void IdleTransition(Transform t) {
        if (lastplayed == Movement.MType.Idle || player_anim.IsPlaying("no") || gamestate.Floor(gamestate.player, false) == null) {
            return;
        }

        lastplayed = Movement.MType.Idle;
        walkfoot = !walkfoot;

        int neighb_pedastal = NextToPedastal();
        if (neighb_pedastal != 0) {
            player_anim.Stop();
            if (neighb_pedastal == 2)
                player_anim.Play("look_l");
            else if (neighb_pedastal == 1)
                player_anim.Play("look_r");
            return;
        }

        // For example, after walk_loop_r the pair gives walk_stop_r, which becomes the new last
        // clip.
        for (int i = 0; i < IdleList.Length; i += 2) {
            if (lastplayedstr == IdleList[i]) {
                player_anim.Stop();
                player_anim.Play(IdleList[i + 1]);
                lastplayedstr = IdleList[i + 1];
                return;
            }
        }

        player_anim.Stop();
        player_anim.Play("idle");
    }

    /// <summary>
    /// Facing for a direction. An invalid direction gets a 270-degree turn about x.
    /// </summary>
    public static Quaternion GetRotation(Direction direction)
    {
        Quaternion q = Quaternion.identity;
        if (DirectionUtil.Valid(direction))
        {
            q *= DirectionUtil.ToQuat(direction);
        }
        else
        {
            q *= Quaternion.Euler(90 * 3, 0, 0);
        }
        return q;
    }

    private Quaternion GetRotation(Entity e) {
        return GetRotation(e.direction);
    }

    /// <summary>
    /// Direction None resets to identity. Sausages also turn their cylinder by 180 * rot about its
    /// axis: rot 0 gives 0 and rot 1 gives 180.
    /// </summary>
    private void SetRotation(Transform t, Entity e) {
        if (e.direction == Direction.None) { t.rotation = Quaternion.identity; return; }
        t.rotation = GetRotation(e);

        // Avoid synchronized rotations, which sometimes look uncanny
        if (e.type == EntType.sausage)
            t.Find("zCylinder2").localRotation = Quaternion.Euler(90, 0, 180 * e.rot);
    }

    /// <summary>
    /// Passes the cooking data and pivot to the cylinder's SausagePaint and returns Cook's result,
    /// which RepositionModels uses to decide whether to snap the model.
    /// </summary>
    private bool SetSausageSkin(Transform t, Entity e) {
        return t.Find("zCylinder2").GetComponent<SausagePaint>().Cook (e.cookdata, e.pivot);
    }

    /// <summary>
    /// Adds reversed and slow copies of player clips once per Animation; an existing
    /// climb_off2_l_reverse shows this already ran. Reversed copies play at speed -1 from
    /// normalized time 1. The state map is rebuilt last so it includes the new copies.
    /// </summary>
    public void AddPlayerAnims(Animation a) {
        if (a.GetClip("climb_off2_l_reverse") != null) return;

		const string playBack = "_reverse";
		var plas = new string[] 
        {
			"climb_off2_l", "climb_off2_r", "climb_off1_l", 
			"climb_off1_r", "climb_loop_l", "climb_loop_r", 
			"climb_init_l", "climb_init_r", "climb_init_forward", 
			"climb_loop_forward", "climb_off1_forward", "climb_off2_forward", 
			"turn_in_r", "turn_in_l"
        };
        
		foreach (string pla in plas) 
        {
			a.AddClip(a[pla].clip, pla + playBack);
			a[pla + playBack].speed = -1;
			a[pla + playBack].normalizedTime = 1;
		}

        // "_slow" clips are copies with normal settings. RepositionModels halves their speed because
        // their names end in 'w'. The reverse turn_in copies are listed here, so they must be
        // created first.
        string[] pls = new string[] { "turn_in_r_reverse", "turn_in_l_reverse", "turn_in_r", "turn_in_l", "turn_out_r", "turn_out_l" };
        foreach (string p in pls)
        {
            a.AddClip(a[p].clip, p + "_slow");
        }

        animationstates.Clear();
        foreach (AnimationState aa in a)
        {
            animationstates[aa] = aa.name;
        }
    }


    /// <summary>
    /// Fills rotations with random unit vectors, then visits one static model per frame.
    /// </summary>
    public IEnumerator GenDetail()
    {
        for (int i = 0; i < samples; i++)
        {
            rotations[i] = UnityEngine.Random.onUnitSphere;
        }

        yield return null;

        foreach (Transform t in staticmodels.transform)
        {
            Debug.Log(t.name);
            AddAO(t);
            yield return null;
        }
    }

    private void AddAO(Transform trans)
    {
    }

    private static string wrappedlog = string.Empty;

    /// <summary>
    /// Collects messages separated by blank lines until DumpLog prints them as one log entry.
    /// </summary>
    public static void WrapLog(string s)
    {
        wrappedlog = wrappedlog + "\n\n" + s;
    }

    /// <summary>
    /// Prints the buffer and clears it; nothing happens when it is empty. DoPlayerInput clears the
    /// buffer before GameState.ProcessInput and dumps it after, so one entry covers one input.
    /// </summary>
    public static void DumpLog()
    {
        if (wrappedlog == string.Empty) return;

        Debug.Log(wrappedlog);
        wrappedlog = string.Empty;
    }

    /// <summary>
    /// Rebuilds the model of one entity, or with null only removes stale models. Models whose
    /// entity no longer exists, or that belong to e, are destroyed. The player and fork objects are
    /// reused, and island objects come from islandgo. A newly created island object gets its
    /// attachments and falling leaves. The result is registered in modeldict if dynamic and in
    /// levelnames by name, then returned.
    /// </summary>
    public GameObject RedrawModel(Entity e)
    {
        List<GameObject> attachmentObjects = null;

        if (e != null && e.type == EntType.player &&
            playergo != null &&
            gamestate.player != null)
        {
            // Detach the reused player so the cleanup below does not destroy it.
            playergo.transform.parent = null;
        }

        if (e != null && e.type == EntType.fork &&
            forkgo != null)
        {
            // The fork model is shown only while the state has a fork entity, with its animation
            // reset to Default.
            if (gamestate.fork == null)
            {
                forkgo.SetActive(false);
            }
            else
            {
                forkgo.SetActive(true);
                if(forkanim==null)
                {
                    forkanim = forkgo.transform.GetChild(0).GetChild(0).GetChild(0).GetComponent<Animation>();
                }
                forkanim.Stop();
                forkanim.Play("Default");
            }
        }

        for (int i = models.transform.childCount - 1; i >= 0; i--)
        {
            var etag = models.transform.GetChild(i).GetComponent<EntityTag>();
            var en = gamestate.FromIDDynamic(etag.id);
            if (en == null || (e != null && e.id == en.id))
            {
                // The filter's mesh is taken off and destroyed before the object goes, because
                // destroying a GameObject does not free a Mesh.
                if (etag.type == EntType.sausage)
                {
                    var f = etag.transform.GetChild(0).GetComponent<MeshFilter>();
                    Mesh m = f.mesh;
                    f.mesh = null;
                    Destroy(m);
                }
                else if (etag.type == EntType.island)
                {
                    var f = etag.transform.GetComponent<MeshFilter>();
                    Mesh m = f.mesh;
                    f.mesh = null;
                    Destroy(m);
                }

                var go = models.transform.GetChild(i).gameObject;
                modeldict.Remove(etag.id);
                // The sigil may hang under a child of this model; free it before the model is
                // destroyed.
                if (sigil.transform != null && sigil.transform.parent != null && sigil.transform.parent.parent == go.transform) {
                    sigil.transform.parent = null;
                }
                iTween.Stop(go, false);
                DestroyImmediate(go);
            }
        }

        // Static models are cleaned only when no entity, or a static one, is redrawn.
        if (e == null || Utility.Static(e.type))
        {
            for (int i = staticmodels.transform.childCount - 1; i >= 0; i--)
            {
                var etag = staticmodels.transform.GetChild(i).GetComponent<EntityTag>();
                var en = gamestate.FromID(etag.id);
                if (en == null || (e != null && e.id == en.id))
                {
                    modeldict.Remove(etag.id);
                    DestroyImmediate(staticmodels.transform.GetChild(i).gameObject);
                }
            }
        }

        if (e == null) { return null; } // Used for cleaning up dead bodies (editor)

        GameObject go_out = null;
        bool shouldSignalNewMeshGeneration = false;
        
        Vector3 localpos = e.pos.ToVector();

        switch (e.type) {
            case EntType.player:
                if (playergo != null) {
                    go_out = playergo;
                    // Remove the old tag so a fresh one is added with the new id below.
                    DestroyImmediate(go_out.GetComponent<EntityTag>());
                }
                else {
                    go_out = Instantiate(player);
                    playergo = go_out;

                    Transform model = go_out.transform.Find("Model");
                    player_anim = model.GetComponent<Animation>();
                    AddPlayerAnims(player_anim);
                    playerbreath = model.Find("Breath").GetComponent<ParticleSystem>();
                    playerbreath.enableEmission = false;
                    playerhandl1 = model.Find("Hand_L").gameObject;
                    playerhandr1 = model.Find("Hand_R").gameObject;
                    playerhandl2 = model.Find("Hand_L_nofork").gameObject;
                    playerhandr2 = model.Find("Hand_R_nofork").gameObject;
                }
                // Reset the clip, then show either the extended hands with the fork or the bare
                // hands.
                PlayIdleStatic();
                playerfork = go_out.transform.GetChild(0).Find("Fork").gameObject;
                if (e.Extended()) {
                    playerhandl1.GetComponent<Renderer>().enabled = true;
                    playerhandr1.GetComponent<Renderer>().enabled = true;
                    playerhandl2.GetComponent<Renderer>().enabled = false;
                    playerhandr2.GetComponent<Renderer>().enabled = false;
                    playerfork.GetComponent<Renderer>().enabled = true;
                }
                else {
                    playerhandl1.GetComponent<Renderer>().enabled = false;
                    playerhandr1.GetComponent<Renderer>().enabled = false;
                    playerhandl2.GetComponent<Renderer>().enabled = true;
                    playerhandr2.GetComponent<Renderer>().enabled = true;
                    playerfork.GetComponent<Renderer>().enabled = false;
                }
                break;
            case EntType.sausage:
                // Tileset 0 uses the plain sausage prefab; any other tileset uses the temple one.
                if (e.tileset == 0)
                    go_out = Instantiate(sausage);
                else
                    go_out = Instantiate(sausage_temple);

                SetSausageSkin(go_out.transform, e);
                break;
            case EntType.fork:
                if (forkgo != null) {
                    go_out = forkgo;
                    DestroyImmediate(go_out.GetComponent<EntityTag>());
                }
                else {
                    go_out = Instantiate(fork);
                    forkgo = go_out;
                }
                go_out.SetActive(true);
                break;
            case EntType.spectralsausage:
                Debug.LogError("spectral sausage beep beep beep");
                return null;
            case EntType.island:
                // Reuse the island object unless it is missing or destroyed. A new object loads
                // its mesh and becomes the parent for attachments and leaves.
                if (islandgo.TryGetValue(e.dat, out go_out) && go_out != null)
                {
                    //mesh doesnt need redrawn
                }
                else
                {
                    go_out = Instantiate(blocktemplate);
                    shouldSignalNewMeshGeneration = true;
                    go_out.GetComponent<Renderer>().sharedMaterial = levelmaterials[e.tileset];
                    var meshlocation = "Generated/LevelMeshes/"
                    + (e.dat.Contains("__") ? // "__" indicates a metagame level that was split into two separate islands
                        "Islands/" : "")
                    + e.dat;
                    var mesh = (Mesh)Resources.Load(meshlocation);
                    go_out.GetComponent<MeshFilter>().sharedMesh = mesh;
                    islandgo[e.dat] = go_out;
                    if (_attachments.ContainsKey(e.dat))
                    {
                        attachmentObjects = _attachments[e.dat];
                    }
                }
                localpos = e.pos.ToVector(true);
                break;
            default:
                Debug.LogError("can't redraw type " + e.type);
                break;
        }

        // Non-static types go under the models root, which both redraw methods clear; static types
        // go under staticmodels.
        go_out.transform.parent = (!Utility.Static(e.type) ? models.transform : staticmodels.transform);
        go_out.transform.localPosition = localpos;
        // Only dynamic types are tracked in modeldict for repositioning.
        if (Utility.Dynamic(e.type)) modeldict[e.id] = go_out;

        var etag_out = go_out.GetComponent<EntityTag>();
        if (etag_out == null) {
            etag_out = go_out.AddComponent<EntityTag>();
        }
        etag_out.id = e.id;
        etag_out.type = e.type;

        go_out.transform.name = (e.type != EntType.island) ?
            e.type.ToString() :
            e.dat;

        // Non-island models register under their type name, so a later model of the same type
        // replaces the earlier entry.
        levelnames[go_out.transform.name] = go_out.transform; // Must be after transform name is set

        SetRotation(go_out.transform, e);

        if (shouldSignalNewMeshGeneration && attachmentObjects != null)
        {
            foreach(var ao in attachmentObjects)
            {
                ao.transform.parent = go_out.transform;
            }
            // Each tree entry gives a cell and a kind; kind 1 uses the red leaves prefab.
            foreach (var t in gamestate.metagame.treedat[e.dat])
            {
                SpawnLeavesFallingAbove(t.Key, t.Value == 1, e, go_out);
            }
        }
        
        return go_out;
    }

    /// <summary>
    /// Leaves sit 1.5 units above the tree cell in the island's local space, turned 90 degrees
    /// about x.
    /// </summary>
    private void SpawnLeavesFallingAbove(Coord c, bool red, Entity parentisland, GameObject islandobj)
    {
        GameObject leaf = Instantiate(red ? RedLeavesPrefab : GreenLeavesPrefab, 
            Vector3.zero, Quaternion.Euler(new Vector3(90, 0, 0)));
        leaf.transform.parent = islandobj.transform;
        leaf.transform.localPosition = c.ToVector() + new Vector3(0f, 1.5f, -0f);
    }

    /// <summary>
    /// Starts the resting clip at once: idle, or a static look toward an adjacent pedestal.
    /// </summary>
    void PlayIdleStatic ()
    {
        int d = NextToPedastal ();
        player_anim.Stop ();
        switch (d) {
            case 0:
                player_anim.Play ("idle");
                break;
            case 1:
                player_anim.Play ("look_r_static");
                break;
            case 2:
                player_anim.Play ("look_l_static");
                break;
        }
    }

    /// <summary>
    /// Rebuilds all models from the current state. It refreshes win status and the overworld
    /// material value, detaches cached player and island objects so they survive, and destroys all
    /// dynamic models, plus static ones unless loadstaticchunks is set. Each entity then gets a
    /// model. Static blocks get a tilt and shift seeded from their position. Ghosts, coffins and
    /// text are reissued afterwards because they parent under the island transforms set here.
    /// </summary>
    public void RedrawModels()
    {
        sigil.transform.parent = null;

        if (gamestate != null)
        {
            gamestate.CheckGameWon();
            for(int i=0;i<levelmaterials.Length;i++) {
                // _Overworld is 0 in the overworld unless returning, and 1 otherwise. The old
                // flags are stored so Update does not start the same fade again.
                levelmaterials[i].SetFloat("_Overworld", (gamestate.overworld && !gamestate.returning ? 0 : 1));
            }
            oldOverworld = gamestate.overworld;
            oldReturning = gamestate.returning;
            oldHaveevercookedall = gamestate.haveevercookedall;
        }

        forktwang = false;
        // The random seed is saved here and restored at the end, because the static jitter and
        // IssueEidolons reseed the generator.
        int rndtp = UnityEngine.Random.seed;
        bbqsparktimer = 0;
        coasttimer = 0;

        if (playergo != null && gamestate.player != null)
        {
            playergo.transform.parent = null;
            var gs = playergo.GetComponent<GhostScript>();
            gs.trails.SetActive(false);
        }
        // Island objects are detached now and re-parented below, keeping their loaded meshes.
        foreach (var go in islandgo.Values)
        {
            go.transform.parent = null;
        }

        gamestate.CalcCoast(curcoastdat);
        
        // Destroy every dynamic model, freeing sausage and island mesh copies first.
        for (int i = models.transform.childCount - 1; i >= 0; i--)
        {
            Transform t = models.transform.GetChild(i);
            EntityTag etag = t.GetComponent<EntityTag>();
            if (etag.type == EntType.sausage)
            {
                var f = etag.transform.GetChild(0).GetComponent<MeshFilter>();
                Mesh m = f.mesh;
                f.mesh = null;
                Destroy(m);
            }
            else if (etag.type == EntType.island)
            {
                var f = etag.transform.GetComponent<MeshFilter>();
                Mesh m = f.mesh;
                f.mesh = null;
                Destroy(m);
            }
            iTween.Stop(t.gameObject, false);
            DestroyImmediate(t.gameObject);
        }

        if (!loadersaver.loadstaticchunks)
        {
            for (int i = staticmodels.transform.childCount - 1; i >= 0; i--)
            {
                DestroyImmediate(staticmodels.transform.GetChild(i).gameObject);
            }
        }

        modeldict.Clear();

        GameObject go_out = null;

        // When static chunks are loaded, only dynamic entities need models.
        List<Entity> entstuse = (loadersaver.loadstaticchunks ? gamestate.dynamicentities : gamestate.entities);
        bool shouldSignalNewMeshGeneration = false;
        foreach (Entity e in entstuse)
        {
            List<GameObject> attachmentObjects = null;
            shouldSignalNewMeshGeneration = false;

            Vector3 localpos = e.pos.ToVector();

            switch (e.type)
            {
                case EntType.player:
                    if (playergo != null)
                    {
                        go_out = playergo;
                        // Marking the reused player idle means the next movement type differs from
                        // it, so that movement starts its clip.
                        lastplayed = Movement.MType.Idle;
                    }
                    else { 
                    go_out = Instantiate(player);

                    go_out.transform.name = "Player";
                    playergo = go_out;

                    Transform model = go_out.transform.Find("Model");
                        player_anim = model.GetComponent<Animation>();
                        AddPlayerAnims(player_anim);
                        playerbreath = model.Find("Breath").GetComponent<ParticleSystem>();
                        playerbreath.enableEmission = false;
                        playerhandl1 = model.Find("Hand_L").gameObject;
                        playerhandr1 = model.Find("Hand_R").gameObject;
                        playerhandl2 = model.Find("Hand_L_nofork").gameObject;
                        playerhandr2 = model.Find("Hand_R_nofork").gameObject;
                    }

                    PlayIdleStatic();
                        playerfork = go_out.transform.GetChild(0).Find("Fork").gameObject;
                        if (e.Extended())
                        {
                            playerhandl1.GetComponent<Renderer>().enabled = true;
                            playerhandr1.GetComponent<Renderer>().enabled = true;
                            playerhandl2.GetComponent<Renderer>().enabled = false;
                            playerhandr2.GetComponent<Renderer>().enabled = false;
                            playerfork.GetComponent<Renderer>().enabled = true;
                        }
                        else
                        {
                            playerhandl1.GetComponent<Renderer>().enabled = false;
                            playerhandr1.GetComponent<Renderer>().enabled = false;
                            playerhandl2.GetComponent<Renderer>().enabled = true;
                            playerhandr2.GetComponent<Renderer>().enabled = true;
                            playerfork.GetComponent<Renderer>().enabled = false;
                        }
                    break;
                case EntType.fork:
                    if (forkgo != null)
                    {
                        go_out = forkgo;
                        DestroyImmediate(go_out.GetComponent<EntityTag>());
                    }
                    else
                    {
                        go_out = Instantiate(fork);
                        forkgo = go_out;
                    }

                    go_out.SetActive(true);
                    break;
                case EntType.sausage:
                    if(e.tileset==0)
                        go_out = Instantiate(sausage);
                    else
                        go_out = Instantiate(sausage_temple);

                    SetSausageSkin(go_out.transform, e);
                    break;
                case EntType.spectralsausage:
                    Debug.LogError("spectral sausage beep beep beep");
                    return;
                case EntType.island:
                    if (islandgo.TryGetValue(e.dat, out go_out))
                    {
                        //mesh doesnt need redrawn
                    }
                    else
                    {
                        go_out = Instantiate(blocktemplate);
                        go_out.GetComponent<Renderer>().sharedMaterial = levelmaterials[e.tileset];
                        var meshlocation = "Generated/LevelMeshes/"
                        + (e.dat.Contains("__") ? // "__" indicates a metagame level that was split into two separate islands
                            "Islands/" : "")
                        + e.dat;
                        var mesh = (Mesh)Resources.Load(meshlocation);
                        go_out.GetComponent<MeshFilter>().mesh = mesh;
                        go_out.GetComponent<MeshFilter>().sharedMesh = mesh;
                        // The TryGetValue check above keeps Add from meeting an existing key.
                        islandgo.Add(e.dat, go_out);
                        if (_attachments.ContainsKey(e.dat))
                        {
                            attachmentObjects = _attachments[e.dat];
                        }

                        shouldSignalNewMeshGeneration = true;
                    }
                    localpos = e.pos.ToVector(true);
                    break;
            }

            if (Utility.Dynamic(e.type)) modeldict[e.id] = go_out;

            go_out.transform.parent = (!Utility.Static(e.type) ? models.transform : staticmodels.transform);
            go_out.transform.localPosition = localpos;

            var etag = go_out.GetComponent<EntityTag>();
            if (etag == null) {
                etag = go_out.AddComponent<EntityTag>();
            }
            etag.id = e.id;
            etag.type = e.type;

            go_out.transform.name = (e.type != EntType.island) ?
                e.type.ToString() :
                e.dat;

            // Every entity registers under e.dat; for islands this is the island name that ghosts
            // and coffins look up.
            levelnames[e.dat] = go_out.transform;

            SetRotation(go_out.transform, e);
            
            // Static blocks get a tilt and shift seeded from their cell, except extended entities
            // and the listed tileset and tile-number cases. The cell (1,2,3) seeds 1 + 2000 +
            // 3000000 = 3002001.
            if (Utility.Static(e.type) &&
                !e.Extended() &&
                e.tileset != 13 &&
                (e.tileset != 5 || e.tilenum < 6 || e.tilenum > 8) &&
                (gamestate.tileset != 4 || e.tileset != 12 || e.tilenum < 1)
                )
            {
                UnityEngine.Random.seed = e.pos.x + 1000 * e.pos.y + 1000000 * e.pos.z;
                float deltarot = IslandMeshGen.RandomRotRange;
                Quaternion posAngle = Quaternion.Euler(UnityEngine.Random.Range(-deltarot, deltarot),
                                                       UnityEngine.Random.Range(-deltarot, deltarot),
                                                       UnityEngine.Random.Range(-deltarot, deltarot));
                go_out.transform.localRotation = posAngle * go_out.transform.localRotation;
                Vector3 disp = UnityEngine.Random.insideUnitCircle;
                disp *= 0.1f;
                go_out.transform.position += disp;
            }

            if (shouldSignalNewMeshGeneration && attachmentObjects != null)
            {
                foreach(var ao in attachmentObjects)
                {
                    ao.transform.parent = go_out.transform;
                }
            }

            if (shouldSignalNewMeshGeneration && e.type == EntType.island)
            {
                foreach (var t in gamestate.metagame.treedat[e.dat])
                {
                    SpawnLeavesFallingAbove(t.Key, t.Value == 1, e, go_out);
                }
            }
        }

        // A player object that was not re-parented here had no player entity in this state, and is
        // destroyed.
        if (playergo != null &&
            playergo.transform.parent != models.transform)
        {
            iTween.Stop(playergo, false);
            modeldict.Remove(gamestate.player.id);
            DestroyImmediate(playergo);
        }

        // Show the fork model only if the state has a fork entity, and restart its Default clip.
        if (forkgo != null)
        {
            if (gamestate.fork == null)
            {
                forkgo.SetActive(false);
            }
            else
            {
                forkgo.SetActive(true);
                if (forkanim == null)
                {
                    forkanim = forkgo.transform.GetChild(0).GetChild(0).GetChild(0).GetComponent<Animation>();
                }
                forkanim.Stop();
                forkanim.Play("Default");
            }
        }

        // Ghosts and coffins need the levelnames entries filled by the loop above.
        IssueEidolons();
        IssueSausageCoffins();

        SetText();
        UnityEngine.Random.seed = rndtp;
        gamestate.entitiesspawned = false;
    }

    /// <summary>
    /// Each call spends 1/(rate × cells) of coasttimer, so Update's loop emits rate × cells
    /// splashes per second: 0.5 × 20 = 10. A random coast cell is jittered by up to half a cell
    /// sideways, and by coastoffset plus or minus coastrange vertically. Splashes outside the
    /// viewport are skipped but still spend their share. Rotation is one of 45, 135, 225 or 315
    /// degrees.
    /// </summary>
    void EmitCoastSplashParticle()
    {
        int coastsiz = curcoastdat.Count;
        coasttimer -= 1 / (coastemissionrate * coastsiz);
        Vector3 emitpos = curcoastdat[rnd.Next(0, coastsiz)].ToVector()
            +new Vector3(UnityEngine.Random.Range(-0.5f,0.5f), coastoffset + UnityEngine.Random.Range(-coastrange, coastrange), UnityEngine.Random.Range(-0.5f, 0.5f));
        var viewpos = cam.WorldToViewportPoint(emitpos);
        if (viewpos.x >= 0 && viewpos.x <= 1 && viewpos.y >= 0 && viewpos.y <= 1)
        {
            var emitp               = new ParticleSystem.EmitParams() {
                position            = emitpos,
                velocity            = coastvelocity,
                startSize           = coastsplashsize,
                startColor          = coastCol,
                startLifetime       = coastenergy,
                rotation            = UnityEngine.Random.Range(0, 4) * 90 + 45,
                angularVelocity     = 0
            };
            pas_coastSplashParticles.Emit (emitp, 1);
        }
    }

    /// <summary>
    /// Spreads the two recalculations over the next two frames.
    /// </summary>
    public IEnumerator RecalcCoastSplashes()
    {
        yield return null;
        gamestate.CalcCoast(curcoastdat);
        yield return null;
        gamestate.CalcBBQPositions(curbbqdat);
    }
    

    /// <summary>
    /// Creates twenty 3D sources under a crackleholder object inside Level. Each has linear rolloff
    /// from 10 to 30 units, is kept from playing on awake, and is given a random crackle clip once
    /// here.
    /// </summary>
    void GenerateCracklePool()
    {
        GameObject c = GameObject.Find ("Level");
        GameObject holder = new GameObject ("crackleholder");
        holder.transform.parent = c.transform;

        sfx_crackle_pool = new AudioSource[20];
        for (int i = 0; i < sfx_crackle_pool.Length; i++) {
            GameObject n = new GameObject ("crackle" + i);
            AudioSource a = n.AddComponent<AudioSource>();
            a.spatialBlend = 1;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = 10;
            a.maxDistance = 30;
            a.outputAudioMixerGroup=cracklegroup;
            a.playOnAwake = false;
            a.clip = sfx_fire_crackles [UnityEngine.Random.Range (0, sfx_fire_crackles.Length)];
            a.transform.parent = holder.transform;
            sfx_crackle_pool [i] = a;
        }
    }

    /// <summary>
    /// Plays the next pooled source at pos, wrapping from 19 back to 0, so at most twenty crackles
    /// sound at once.
    /// </summary>
    void SparkFxAt(Vector3 pos, float vol)
    {
        var s = sfx_crackle_pool [cracklepoolindex];
        s.transform.position = pos;
        s.volume = vol;
        s.Play ();
        cracklepoolindex = (cracklepoolindex + 1) % sfx_crackle_pool.Length;
    }

    /// <summary>
    /// Eases the field of view by 5 × the fixed step per physics step. The slowdown source's pitch
    /// falls linearly from 1 to 0.5 as the target rises from normal to max: a target of 65 between
    /// 60 and 70 gives a pitch of 0.75.
    /// </summary>
    private void FixedUpdate()
    {
        cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, (gamestate.pushestotry != 0 ? cameraperspectivetargetmax : cameraperspectivetarget), Time.fixedDeltaTime * 5.0f);

        if (Mathf.Abs(cameraperspectivetarget - cameraperspectivetargetnormal) < 0.01f)
        {
            slowdownsfxsource.pitch = 1.0f;
        }
        else
        {
            slowdownsfxsource.pitch = (1.0f - .5f * Mathf.Clamp01((cameraperspectivetarget - cameraperspectivetargetnormal) / (cameraperspectivetargetmax - cameraperspectivetargetnormal)));
        }
    }

    /// <summary>
    /// Fades _Overworld on all level materials over 0.3 s, toward 0 when fadeIn is set and toward 1
    /// otherwise. The starting value is read from the first material. It returns at once when
    /// already within 0.05 of the target, and otherwise ends by setting the exact target.
    /// </summary>
    IEnumerator FadeStuff(bool fadeIn)
    {
        float amount_from = levelmaterials[0].GetFloat("_Overworld");
        if(!fadeIn && amount_from > 0.95)
        {
            yield break;
        }
        if (fadeIn && amount_from < 0.05)
        {
            yield break;
        }

        float fadeTime = 0.3f;

        if (fadeIn)
        {
            asource.PlayOneShot(sfx.sfx_bbqOn);
        }
        else
        {
            asource.PlayOneShot(sfx.sfx_bbqOff, 0.1f);
        }

        while (fadeTime > 0)
        {
            fadeTime -= Time.deltaTime;
            if (fadeTime < 0) { fadeTime = 0; }
            float amount = fadeTime / 0.3f;
            if (!fadeIn) amount = 1 - amount;
            for(int i=0;i<levelmaterials.Length;i++)
            {
                levelmaterials[i].SetFloat("_Overworld", amount);
            }

            if (fadeTime <= 0) { break; }
            yield return 0;
        }
        for (int i = 0; i < levelmaterials.Length; i++) {
            levelmaterials[i].SetFloat("_Overworld", (fadeIn ? 0 : 1));
        }
        yield break;
    }

    /// <summary>
    /// Restarts the fade toward the current barbecue state, stopping any fade in progress.
    /// </summary>
    void SetOverworldMaterials()
    {
        bool bbqson = gamestate.bbqsOn();
        StopCoroutine("FadeStuff");
        StartCoroutine("FadeStuff", bbqson);
    }

    /// <summary>
    /// Runs every frame. With the escape menu open or the ending running, it only keeps the models
    /// animating. Otherwise it handles material fades, sea volume, held undo and restart. Unless a
    /// scripted sequence is running, it then spawns models for new entities, emits coast and
    /// barbecue particles, reads movement input and syncs the models. In WorldExplore, Escape
    /// undoes a pending push, exits a level, or opens the menu.
    /// </summary>
    void Update()
    {
        Cursor.visible = false;
        if (gamestate == null) { return; }
        if (leaving) return;

        asource.volume = 1f;

        if (escmenu != null && escmenu.activeSelf) {
            elapsed += Time.deltaTime;
            RepositionModels();
            return;
        }
        if (endingsequence)
        {
            elapsed += Time.deltaTime;
            RepositionModels();
            return;
        }

        // After a switch between overworld and level, fade the materials only once pushes and
        // explosions have settled.
        if (oldOverworld != gamestate.overworld &&
            gamestate.pushestotry <= 0 &&
            gamestate.sausageexplosions.Count() == 0)
        {
            SetOverworldMaterials();
            oldOverworld = gamestate.overworld;
        }

        if (playergo != null)
        {
            var ppos = playergo.transform.position;
            const float minheight = -1.0f;
            const float maxheight = 5.0f;
            // Sea volume follows player height: y from -1 to 5 maps to 1 down to 0.1. At y = 2, fv
            // is 0.5 and the volume 0.55.
            var fv = (ppos.y - minheight) / (maxheight - minheight);
            var vol = Mathf.Lerp(1f, 0.1f, fv);
            seaLoopQuiet.volume = vol;
        }

        if (!exploding && !bluespawnanim)
        {
            player_anim.enabled = true;
        }

        //undo
        bool isHoldingUndoKey = false;
        if (ReInput.players.GetPlayer(0).GetButton("undo")) {
            isHoldingUndoKey = true;
            undoholdtime += Time.deltaTime;
        }
        else {
            nomoreundo = false;
            undoholdtime = 0;
            currentundorepeatrate = maxundorepeatrate;
        }

        // Undo fires on the press, then each time the hold reaches the current repeat interval.
        if (ReInput.players.GetPlayer(0).GetButtonDown("undo") || undoholdtime >= currentundorepeatrate)
        {
            undoholdtime = 0;
            currentundorepeatrate = Mathf.Lerp(currentundorepeatrate, minundorepeatrate, undolerpspeed);
            
            // In the editor, holding U suppresses this undo.
            if (Application.isEditor && Input.GetKey(KeyCode.U)) {
            }
            else
            {
                DoUndo();
            }
        }
        if (ReInput.players.GetPlayer(0).GetButtonDown("restart")) { DoRestart(); }

        // Scripted sequences stop everything below: effects, input and syncing.
        if (bluespawnanim){return;}

        if(gamestate.recalccoastsplashes)
        {
            gamestate.recalccoastsplashes = false;
            StartCoroutine("RecalcCoastSplashes");
        }
        coasttimer += Time.deltaTime;
        bbqsparktimer += Time.deltaTime;
        // Draws models for newly spawned dynamic entities, unless overworld spawns are pending;
        // BlueSpawnAnim reveals those.
        if (gamestate.entitiesspawned)
        {
            foreach (var e in gamestate.entities)
            {
                if (Utility.Dynamic(e.type))
                {
                    if (!modeldict.ContainsKey(e.id) && gamestate.worldsausagespawns.Count == 0)
                    {
                        var m = RedrawModel(e);
                        if (e.type == EntType.sausage)
                        {
                            m.transform.GetChild(0).GetChild(0).gameObject.SetActive(true);
                        }
                    }
                }
            }
            gamestate.entitiesspawned = false;
        }

        int coastsiz = curcoastdat.Count;
        if (coastsiz > 0 && coastemissionrate>0) {
            // coasttimer gains each frame's time, and each emission spends its share of it.
            while (coasttimer > 0) {
                EmitCoastSplashParticle();
            }
        }

        int bbqsiz=curbbqdat.Count;
        if (bbqsiz > 0)
        {
            float rate = bbqemissionrate;
            Color c1 = sparkcolor;
            Color c2 = sparkcolor2;
            float s = sparksize;
            ParticleSystem ps = pas_sparksource;
            bool ison = gamestate.bbqsOn();
            if (!ison)
            {
                rate = worldbbqemissionrate;
                s = worldsparksize;
                c1 = worldsparkcolor;
                c2 = worldsparkcolor2;
                ps = pas_worldsparksource;
            }
            // Same budget scheme for sparks. Cells at or below y = -3 are skipped but still spend
            // their share.
            while (bbqsparktimer > 0) {
                bbqsparktimer -= 1 / (rate * bbqsiz);
                Vector3 emitpos = curbbqdat[UnityEngine.Random.Range(0, bbqsiz)].ToVector();
                if (emitpos.y <= -3f) { continue; }
                emitpos += new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0.5f + UnityEngine.Random.Range(-coastrange, coastrange), UnityEngine.Random.Range(-0.5f, 0.5f));
                var viewpos = cam.WorldToViewportPoint(emitpos);
                if (viewpos.x >= 0 && viewpos.x <= 1 && viewpos.y >= 0 && viewpos.y <= 1) {
                    float pdist = Vector3.Distance(emitpos, playergo.transform.position);

                    float sizefac = UnityEngine.Random.Range(0.01f, 0.1f);
					// Crackle volume uses sparksize and distance: sparksize 1 at 16 units gives 5
					// × lerp(0.01, 1, 0.5) = 2.525. Crackles play only while the barbecues are on.
					float volfac = sparksize * 5 * Mathf.Lerp(0.01f, 1f, (pdist - 1) / 30f);
                    ParticleSystem.EmitParams emitp = new ParticleSystem.EmitParams() {
                        position        = emitpos,
                        velocity        = Vector3.up / 2f,
                        startSize       = s*sizefac,
                        startLifetime   = coastenergy,
                        startColor      = Color.Lerp(c1,c2,UnityEngine.Random.Range(0f,1f)),
                        rotation        = 0,
                        angularVelocity = 0
                    };
                    ps.Emit(emitp, 1);
                    if(ison)SparkFxAt(emitpos, volfac);
                }
            }
        }
        elapsed += Time.deltaTime;
        // While undo is held, input is not read, but the models keep syncing.
        if (isHoldingUndoKey) {
            RepositionModels();
            return;
        }
        if (!gameover)
            DoPlayerInput();

        RepositionModels();

        if (!gameover) {
            if (ReInput.players.GetPlayer(0).GetButtonDown("Escape") && loadedLevelName == "WorldExplore")
            {
                asource.PlayOneShot(sfx.sfx_escape, 0.1f);
                // With a pending push, Escape undoes it instead of leaving.
                if (gamestate.pushestotry > 0)
                {
                    DoUndo();
                }
                else if (!gamestate.overworld || gamestate.pushestotry<0)
                {
                    if (exitstates.Count > 0)
                    {
                        DoExit();
                    }
                    else
                    {
                        player_anim.enabled = false;
                        screentext.SetActive(false);
                        briefingtext.gameObject.SetActive(false);
                        escmenu.SetActive(true);
			        }
		        }
		        else
		        {
                    player_anim.enabled = false;
                    screentext.SetActive(false);
                    briefingtext.gameObject.SetActive(false);
                    escmenu.SetActive(true);
		        }
	        }
        }
    }

    /// <summary>
    /// Later checks overwrite earlier ones, so with several keys held, right wins over left, left
    /// over down and down over up.
    /// </summary>
    private Direction PlayerInputDirection()
    {
        Direction action = Direction.None;
        if (ReInput.players.GetPlayer(0).GetButton("up") || JoyInput.PressedUp()) {
            action = Direction.North;
        }
        if (ReInput.players.GetPlayer(0).GetButton("down") || JoyInput.PressedDown()) {
            action = Direction.South;
        }
        if (ReInput.players.GetPlayer(0).GetButton("left") || JoyInput.PressedLeft()) {
            action = Direction.West;
        }
        if (ReInput.players.GetPlayer(0).GetButton("right") || JoyInput.PressedRight()) {
            action = Direction.East;
        }
        return action;
    }

    /// <summary>
    /// Turns held direction input into one step. Input is ignored while anything moves. Releasing
    /// all directions clears the failed-direction and turn memories and the move count. A
    /// perpendicular direction is remembered in lastturninput so holding it does not turn again
    /// each frame. The step snapshots the state and runs GameState.ProcessInput. It then starts
    /// AutomaticTick, or, when nothing was claimed, discards the snapshot and blocks that
    /// direction.
    /// </summary>
    private void DoPlayerInput()
    {
        if (gamestate.Moving() || exitSequence) { return; }

        Direction dire = PlayerInputDirection();
        if (dire == Direction.None) {
            lastturninput = Direction.None;
            lastinputifunsuccessful = Direction.None;
            consecutivemoves = 0;
            return;
        }
        
        // When you input a direction, we cache the forbidden direction in lastinputifunsuccessful, so that we can't stand there trying to go into the wall
        if (dire == lastinputifunsuccessful) return;

        if (!DirectionUtil.ParallelTo(gamestate.player.direction, dire))
        {
            // stuckto none
            if (gamestate.player.stuckto >= 0)
            {
                lastturninput = Direction.None;
            }
            // We register the last attempted input so that the game can pick up the turn after appearing to not have moved
            else if (lastturninput == dire)
            {
                // ... Unless it would go into a ladder, in which case we reset anyway
                if (gamestate.LadderAt(gamestate.player.pos + dire) == DirectionUtil.Inverse(dire))
                {
                    lastturninput = Direction.None;
                }
                else
                {
                    return;
                }
            }
            else if (gamestate.LadderAt(gamestate.player.pos + Direction.Down) == dire)
            {
                // A ladder below facing along the input means no turn is remembered.
                lastturninput = Direction.None;
            }
            else
            {
                lastturninput = dire;
            }
        }
        else
        {
            lastturninput = Direction.None;
        }

        if (DirectionUtil.Valid(dire))
        {
            // Snapshot before the step; it is removed again below if nothing moves.
            TakeUndoSnapshot();
            // Stop tweens on the player, and on anything it is stuck to, so bumps do not fight the
            // new move.
            iTween.Stop(modeldict[gamestate.player.id], false);
            if (gamestate.player.stuckto >= 0)
            {
                iTween.Stop(modeldict[gamestate.player.stuckto], false);
            }

            wrappedlog = string.Empty;
            gamestate.CalcBBQAshSteps();
            bool claimedmovements = gamestate.ProcessInput(dire);

            DumpLog();
            UpdateCameraOffsets();

            //update tick
            elapsed = 0;
            if (claimedmovements)
            {
                consecutivemoves++;
                // Appends the direction's integer value to the replay string.
                inputreplaystrings.inputstring.Append(ParseUtils.ToStringFast((int)dire));
            }

            if (gamestate.Moving())
            {
                lastinputifunsuccessful = Direction.None;
                StartCoroutine("AutomaticTick");
                // A vertical player move clears the turn memory.
                if (gamestate.player.moving && DirectionUtil.Vertical(gamestate.player.movement.direction))
                {
                    lastturninput = Direction.None;
                }
                if (gamestate.sausagelost) { SetText(); }
            }
            else
            {
                SetText();

                if (!claimedmovements)
                {
                    //no move, got to erase undo buffer
                    DiscardUndoSnapshot();
                    lastinputifunsuccessful = dire;
                }
            }
        }
        else
        {
            lastinputifunsuccessful = Direction.None;
            lastturninput = Direction.None;
        }
    }

    /// <summary>
    /// Biases the camera sideways from the terrain beside the player's cell, using the destination
    /// cell during a translation. Solid ground to the west pushes right, and solid ground to the
    /// east pushes left. An open side with no solid ground below it pushes toward that side. Solid
    /// ground west with a drop east sums to (2,0,0), which normalizes to offsetmagnitude to the
    /// right. Ground on both sides cancels to zero.
    /// </summary>
    private void UpdateCameraOffsets()
    {
        if (gamestate.player == null) { return; }
        Coord c = gamestate.player.pos;
        if (gamestate.player.moving &&
            gamestate.player.movement.translation)
        {
            c = c + gamestate.player.movement.direction;
        }
        cameraoffset = Vector3.zero;

        Entity westent = gamestate.EntAt(c + Direction.West, true, false);
        Entity eastent = gamestate.EntAt(c + Direction.East, true, false);

        if (westent != null && westent.TerraFirma())
        {
            cameraoffset += Vector3.right;
        }
        else
        {
            Entity downtw = gamestate.EntAt(c + Direction.West + Direction.Down, true, false);
            if (downtw == null || !downtw.TerraFirma())
            {
                cameraoffset += Vector3.left;
            }
        }

        if (eastent != null && eastent.TerraFirma())
        {
            cameraoffset += Vector3.left;
        }
        else
        {
            Entity downte = gamestate.EntAt(c + Direction.East + Direction.Down, true, false);
            if (downte == null || !downte.TerraFirma())
            {
                cameraoffset += Vector3.right;
            }
        }

        // Nonzero offsets are scaled to offsetmagnitude. A squared length of 1 or 2 passes the
        // check; zero does not.
        if (cameraoffset.sqrMagnitude > .1f) cameraoffset = cameraoffset.normalized * offsetmagnitude;
    }

    /// <summary>
    /// Plays the refusal clip once, until another movement type is recorded; the loop finds the
    /// player among the dynamic models.
    /// </summary>
    void DoNo()
    {
        if (lastplayed == Movement.MType.NoCanDo) return;

        Debug.Log("dono " + lastplayed);
        lastplayed = Movement.MType.NoCanDo;
        foreach (Transform t in models.transform)
        {
            var etag = t.GetComponent<EntityTag>();
            var e = gamestate.FromIDDynamic(etag.id);

            if (e != null && e.type == EntType.player)
            {
                player_anim.Play("no");
            }
        }
    }

    /// <summary>
    /// Bursts four sausage particles. They start 1.5 cells ahead of the player when there is no
    /// fork entity, otherwise half a cell behind the fork. They aim back along the facing, tilted
    /// 30 degrees.
    /// </summary>
    void EmitForkParticles()
    {
        Vector3 emitpos, dirvec;
        if (gamestate.fork == null)
        {
            dirvec = DirectionUtil.ToVector(gamestate.player.direction);
            emitpos = gamestate.player.pos.ToVector() + dirvec*1.5f;
        }
        else
        {
            dirvec = DirectionUtil.ToVector(gamestate.fork.direction);
            emitpos = gamestate.fork.pos.ToVector() - dirvec * 0.5f;
        }

        sausageparticlessource_transform.position = emitpos;
        sausageparticlessource_transform.rotation = Quaternion.LookRotation(-dirvec) * Quaternion.AngleAxis(-30, new Vector3(1f, 0f, 0f));
        sausageparticlessource.Emit(4);
    }

    /// <summary>
    /// Four particles half a cell in front of the player, aimed back toward it.
    /// </summary>
    void EmitUnforkParticles()
    {
        Vector3 emitpos;
        Vector3 dirvec = DirectionUtil.ToVector(gamestate.player.direction);
        emitpos = gamestate.player.pos.ToVector() + dirvec * 0.5f;
        sausageparticlessource_transform.position = emitpos;
        sausageparticlessource_transform.rotation = Quaternion.LookRotation(-dirvec);
        sausageparticlessource.Emit(4);
    }

    /// <summary>
    /// Maps footprint numbers from GameState to sound-set indices; unlisted numbers give -1.
    /// </summary>
    static int FootprintNumberToSoundIndex(int i) {
        switch (i)
        {
            case 1:
                return 0;
            case 2:
                return 8;
            case 13:
                return 3;
            case 14:
                return 5;
            case 15:
                return 0;
            case 16:
                return 2;
            case 17:
                return 6;
            case 18:
                return 7;
            case 19:
                return 1;
            case 20:
                return 8;
            default:
                break;
        }
        return -1;
    }

    /// <summary>
    /// Emits at the foot of the moving entity's cell, aimed back along the move and tilted 30
    /// degrees. Horizontal steps emit forwardCount particles and turns or pivots rotateCount;
    /// vertical translations emit nothing.
    /// </summary>
    void EmitFloorParticles(Movement m, ParticleSystem particles, int forwardCount, int rotateCount)
    {
        if (m.translation)
        {
            if (DirectionUtil.Horizontal(m.direction))
            {
                particles.transform.position = m.target.pos.ToVector() + Vector3.down / 2f;
                particles.transform.rotation = Quaternion.LookRotation(-DirectionUtil.ToVector(m.direction)) * Quaternion.AngleAxis(-30, new Vector3(1f, 0f, 0f));
                particles.Emit(forwardCount);
            }
        }
        else if (m.rotation || m.pivot)
        {
            if(m.direction != Direction.None)
                particles.transform.position = m.target.pos.ToVector() + Vector3.down / 2f;
            else
                particles.transform.rotation = Quaternion.AngleAxis(-30, new Vector3(1f, 0f, 0f));
            particles.transform.rotation = Quaternion.LookRotation(-DirectionUtil.ToVector(m.direction)) * Quaternion.AngleAxis(-30, new Vector3(1f, 0f, 0f));
            particles.Emit(rotateCount);
        }
    }

    /// <summary>
    /// Consumes the per-step event data GameState collects. It plays sounds and rumble for cooking,
    /// burning, rolling, dragging, landing, steps, turns, climbing and fork events. It emits
    /// particles for sparks, puffs, smokes, splashes and petals, then clears the lists and counters
    /// so each event plays once. AutomaticTick calls it before its loop and after each step.
    /// </summary>
    void ProcessSparks()
    {
        // Cooking or burning may change which ghosts show, so their state is refreshed first.
        if (gamestate.sparks.Count > 0 || gamestate.smokes.Count > 0) { SetEidolonStates(); }
        if (gamestate.sparks.Count > 0)
        {
            asource.PlayOneShot(sfx.sfx_cook, sfx.cookvol);
        }
        if (gamestate.smokes.Count > 0)
        {
            Rumbler.Blip();
            asource.PlayOneShot(sfx.sfx_burn, sfx.burnvol);
        }
        // These counters hold a footprint number: nonzero means the event happened, and the value
        // picks the terrain sound set.
        if (gamestate.anyrolls > 0)
        {
            asource.PlayOneShot(Utility.Random(sfx.sfx_terrains[FootprintNumberToSoundIndex(gamestate.anyrolls)].SausageRoll), sfxrollvol);
        }
        if (gamestate.anydrags > 0)
        {
            asource.PlayOneShot(Utility.Random(sfx.sfx_terrains[FootprintNumberToSoundIndex(gamestate.anydrags)].SausageSlide), sfxdragvol);
        }
        if (gamestate.anyislandmoves > 0)
        {
            asource.PlayOneShot(sfx.sfx_islandslide, sfxislanddragvol);
        }
        if (gamestate.anylandings > 0)
        {
            asource.PlayOneShot(Utility.Random(sfx.sfx_terrains[FootprintNumberToSoundIndex(gamestate.anylandings)].SausageFall), landvol);
        }
        if (gamestate.anyforklandings > 0)
        {
            asource.PlayOneShot(sfx.sfx_forkfall, landvol);
        }
        if (gamestate.playerwalk > 0) {
            int i = FootprintNumberToSoundIndex(gamestate.playerwalk);
            AudioClip[] set = ((playerfoot != 0) ? sfx.sfx_terrains[i].RightStep : sfx.sfx_terrains[i].LeftStep);
            asource.PlayOneShot(Utility.Random(set), sfx.vol_walkvol*sfx.sfx_terrains[i].stepvol);
            // Alternate between the left and right step sets.
            playerfoot = (playerfoot + 1) % 2;
        }

        if (gamestate.playerbackpedal > 0) {
            int i = FootprintNumberToSoundIndex(gamestate.playerbackpedal);
            asource.PlayOneShot(Utility.Random(sfx.sfx_terrains[i].Backpedal), sfx.vol_walkvol * sfx.sfx_terrains[i].stepvol);
        }

        if (gamestate.playerturn > 0) {
            if (gamestate.fork == null)
            {
                int i = FootprintNumberToSoundIndex(gamestate.playerturn);
                // Without a fork entity, the turn step is scaled by 0.02 / 0.05 = 0.4 and the turn
                // clip plays with it.
                asource.PlayOneShot(Utility.Random(sfx.sfx_terrains[i].Backpedal), sfx.vol_walkvol * sfx.sfx_terrains[i].stepvol * 0.02f/0.05f);
                asource.PlayOneShot(sfx.sfx_playerturn, 0.05f);
            }
            else
            {
                int i = FootprintNumberToSoundIndex(gamestate.playerturn);
                asource.PlayOneShot(Utility.Random(sfx.sfx_terrains[i].Backpedal), sfx.vol_walkvol * sfx.sfx_terrains[i].stepvol);
            }
        }

        if (gamestate.playerclimbup) {
            asource.PlayOneShot(sfx.sfx_climbup, 0.05f);
        }

        if (gamestate.playerclimbdownland > 0) {
            int i = FootprintNumberToSoundIndex(gamestate.playerclimbdownland);
            asource.PlayOneShot(Utility.Random(sfx.sfx_terrains[i].Backpedal), sfx.vol_walkvol * sfx.sfx_terrains[i].stepvol / 2f);
        }

        if (gamestate.doouch) {
            Rumbler.Blip();
            asource.PlayOneShot(sfx.sfx_ouch, 0.05f);
        }

        // Flag-style events are cleared as they play; the counters are reset at the end.
        if (gamestate.attachforksfx)
        {
            asource.PlayOneShot(sfx.sfx_getfork, 0.15f);
            gamestate.attachforksfx = false;
        }
        
        if (gamestate.detatchforksfx)
        {
            asource.PlayOneShot(sfx.sfx_losefork, 0.05f);
            gamestate.detatchforksfx = false;
        }

        if (gamestate.forksfx)
        {
            asource.PlayOneShot(sfx.sfx_fork[UnityEngine.Random.Range(0, sfx.sfx_fork.Length)], .5f);
            EmitForkParticles();
            gamestate.forksfx = false;
        }
        
        if (gamestate.unforksfx) {
            asource.PlayOneShot(sfx.sfx_unfork, .5f);
            EmitUnforkParticles();
            gamestate.unforksfx = false;
        }

        if (gamestate.drownsfx)
        {
            asource.PlayOneShot(sfx.sfx_drown, 0.05f);
            gamestate.drownsfx = false;
        }

        // Starting to fall or rise clears the input memories, so the next input after the move is
        // read fresh.
        if (gamestate.startedfalling)
        {
            lastinputifunsuccessful = Direction.None;
            lastturninput = Direction.None;
            CameraTrack.Shake(.1f, .5f);
            Rumbler.BigRumble();
            asource.PlayOneShot(sfx.sfx_leave, sfx.leaveVol);
            asource.PlayOneShot(sfx.sfx_eidolonStep, sfx.eidolonStepVol);
            gamestate.startedfalling = false;
        }

        if (gamestate.startedrising)
        {
            lastinputifunsuccessful = Direction.None;
            lastturninput = Direction.None;
            CameraTrack.Shake(.1f, .5f);
            Rumbler.BigRumble();
            asource.PlayOneShot(sfx.sfx_leave, sfx.leaveVol);
            asource.PlayOneShot(sfx.sfx_eidolonStep, sfx.eidolonStepVol);
            gamestate.startedrising = false;
        }

        Coord footprintcoord;
        int footprintdat = 0;
        // The footprint type under the player picks the step particles. Type 3 uses
        // deadbbqfootstepparticles while the barbecues are off, type 2 uses the snow ones with
        // tileset 2, and type 1 the sand ones with tileset 1, each on a movement's first frame.
        int fttp = gamestate.FootprintTypeAt(gamestate.player.pos + Direction.Down, EnvironmentFader.global_target_tileset, out footprintcoord, out footprintdat);
        if (fttp==3 && gamestate.player.moving && gamestate.player.movement.Starting() && !gamestate.bbqsOn())
        {
            EmitFloorParticles(gamestate.player.movement, deadbbqfootstepparticles, 4, 1);
        }

        // Breath shows only while the global tileset is 2.
        if (EnvironmentFader.global_target_tileset == 2)
        {
            playerbreath.enableEmission = true;
            if (fttp == 2 && gamestate.player.moving && gamestate.player.movement.Starting())
            {
                EmitFloorParticles(gamestate.player.movement, snowfootstepparticles, 4, 1);
            }
        }
        else if (playerbreath != null)
        { playerbreath.enableEmission = false; }
        
        if (EnvironmentFader.global_target_tileset == 1 && fttp == 1 && gamestate.player.moving && gamestate.player.movement.Starting())
        {
            EmitFloorParticles(gamestate.player.movement, sandfootstepparticles, 8, 2);
        }

        foreach (var c2 in gamestate.sparks)
        {
            Vector3 v = c2.ToVector() + Vector3.up * 0.5f;
            cooksource.transform.position = v;
            cooksource.Emit(5);
            // Five sparks for each cooked cell, with random size and a colour between yellow and
            // red, plus one crackle at full volume.
            for (int I = 0; I < 5; I++)
            {
                Vector3 emitpos = v + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), -0.5f + UnityEngine.Random.Range(-coastrange, coastrange), UnityEngine.Random.Range(-0.5f, 0.5f));

                float sizefac = UnityEngine.Random.Range(0.01f, 0.1f);
                ParticleSystem.EmitParams emitp = new ParticleSystem.EmitParams() {
                    position = emitpos,
                    velocity = Vector3.up / 2f,
                    startSize = sizefac,
                    startLifetime = coastenergy,
                    startColor = Color.Lerp(Color.yellow, Color.red, UnityEngine.Random.Range(0f, 1f)),
                    rotation = 0,
                    angularVelocity = 0
                };
                pas_sparksource.Emit(emitp, 1);
            }
            SparkFxAt(v, 1f);
        }

        foreach (var c2 in gamestate.landingPuffs)
        {
            for (int I = 0; I < 3; I++)
            { 
            Vector3 dispr = UnityEngine.Random.onUnitSphere * 0.3f;
            dispr.y = 0f;
            // Each landing puff gets three particles, spread up to 0.3 sideways and with random
            // alpha between 20 and 99.
            Vector3 v = c2.ToVector() + Vector3.up * 0.5f + dispr;
                landingPuffParticles.Emit(v, Vector3.up / 2f, UnityEngine.Random.Range(1f, 3f), UnityEngine.Random.Range(1f, 0.5f),
                new Color32(0xff, 0xff, 0xff, (byte)UnityEngine.Random.Range(20, 100)));
            }
        }

        foreach(var c2 in gamestate.smokes)
        {
            burnsource.transform.position = c2.ToVector() + Vector3.up * 0.5f;
            burnsource.Emit(5);
        }

        float minsqd = 100000;
        // Only splashes within 5% beyond the viewport edges count; the nearest of them sets the
        // splash volume.
        foreach (var c2 in gamestate.splashes)
        {
            Vector3 v = c2.ToVector();
            v = new Vector3(v.x, -2f, v.z);
            var viewpos = cam.WorldToViewportPoint(v);
            if (viewpos.x >= -0.05f && viewpos.x <= 1.05f && viewpos.y >= -0.05f && viewpos.y <= 1.05f) {
                float sqd = Coord.DistanceSq(gamestate.player.pos, c2);
                if (sqd < minsqd)
                {
                    minsqd = sqd;
                }
                for (int i = 0; i < 5; i++) {
                    float a = 90f * UnityEngine.Random.Range(0, 4);

                    Vector3  randomVelocity  = 0.5f * UnityEngine.Random.onUnitSphere;
                    randomVelocity.y      = 5;
                    Vector3 emitOffset = new Vector3(UnityEngine.Random.Range(-0.5f,0.5f), 1f,UnityEngine.Random.Range(-0.5f,0.5f));
                    Vector3 dirSpawnPos = v + emitOffset;
                    dirSpawnPos.y = -2.4f;
                    var emitp           = new ParticleSystem.EmitParams() {
                        position        = dirSpawnPos,
                        velocity        = randomVelocity,
                        startSize       = UnityEngine.Random.Range(0.1f,0.2f),
                        startColor      = Color.white,
                        rotation        = a,
                        startLifetime   = splashparticleenergy,
                        angularVelocity = 0,
                    };
                    pas_splashParticles.Emit (emitp, 1);
				}

                // About half of the visible splashes add one particle from the secondary system
                // while pushestotry is not negative.
                if (gamestate.pushestotry >= 0 && UnityEngine.Random.Range(0,2)==0)
                    {
                        Vector3 offv = new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 1f, UnityEngine.Random.Range(-0.5f, 0.5f));
                        Vector3 dirSpawnPos = v + offv;
                        dirSpawnPos.y = -2.4f;
                        var a = 90f * UnityEngine.Random.Range(0,4);
                        ParticleSystem.EmitParams emitp = new ParticleSystem.EmitParams()
                        {
                            position        = dirSpawnPos,
                            rotation        = a, 
                            velocity        = UnityEngine.Random.onUnitSphere * splashParticlesSubsystem.startSpeed,
                            startSize       = splashParticlesSubsystem.startSize,
                            startLifetime   = splashParticlesSubsystem.startLifetime,
                            startColor      = splashParticlesSubsystem.startColor,
                        };
                        splashParticlesSubsystem.Emit(emitp, 1);
                    }
            }
        }

        // With no visible splash, minsqd stays 100000 (about 316 units), so no sound plays. At 4
        // units the volume is splashvol × 12 / 64.
        float distd = Mathf.Sqrt(minsqd);
        if (distd < 16)
        {
            AudioClip c = sfx.sfx_splash [UnityEngine.Random.Range (0, sfx.sfx_splash.Length)];
            asource.PlayOneShot (c, sfx.splashvol * (16 - distd) / 64);
        }

        if (gamestate.petals.Any())
        {
            bool rustleflag = false;
            for (int i = 0; i < gamestate.petals.Count; i++)
            {
                var c = gamestate.petals[i];
                var t = gamestate.petaltypes[i];
                // The petal type picks count, size and colour, each taken modulo its array's
                // length.
                int count = petalcount[t % petalcount.Length];
                for (int j = 0; j < count; j++)
                {
                    rustleflag = true;
                    var spawndir = new Vector3(UnityEngine.Random.Range(-1f, 1f), 1, UnityEngine.Random.Range(-1f, 1f));
                    var spawnsize = petalsize[t % petalsize.Length];
                    RedPetalsPrefab.Emit(c.ToVector() + UnityEngine.Random.insideUnitSphere / 2f, spawndir, spawnsize, 1f,
                            petalcolors[t % petalcolors.Length]);
                }
            }
            if (rustleflag)
            {
                asource.PlayOneShot(sfx.sfx_rustle[UnityEngine.Random.Range(0, sfx.sfx_rustle.Length)], rustle_vol);
            }

            gamestate.petals.Clear();
            gamestate.petaltypes.Clear();
        }

        // Clear the per-step data so the next step starts empty.
        gamestate.sparks.Clear();
        gamestate.landingPuffs.Clear();
        gamestate.smokes.Clear();
        gamestate.splashes.Clear();

        gamestate.anyrolls = 0;
        gamestate.anylandings = 0;
        gamestate.anyforklandings = 0;
        gamestate.anydrags = 0;
        gamestate.anyislandmoves = 0;
        gamestate.playerwalk = 0;
        gamestate.playerbackpedal = 0;
        gamestate.playerturn = 0;
        gamestate.playerclimbup = false;
        gamestate.playerclimbdownland = 0;
        gamestate.doouch = false;

        gamestate.sausageexplosions.Clear();
        gamestate.sausagedirs.Clear();
    }

    /// <summary>
    /// Shows the target island's display name. Both cutoffs ramp from 1 to their resting values as
    /// f goes from 0 to 1, hold for four seconds, then ramp back before the text is hidden. Returns
    /// at once when already displaying or with no target level. At f = 0.5 the text cutoff is 1 -
    /// 0.5 × 0.321, about 0.839.
    /// </summary>
    IEnumerator DisplayIslandName()
    {
        if (displaying) { yield break; }
        displaying = true;
        //give up if we're at the end of a temple
        if (gamestate.pushtargetlevel == string.Empty) { displaying = false; yield break; }

        GameState tisland = gamestate.metagame.islands[gamestate.pushtargetlevel];
        
        levelNameText.text = tisland.displayname;
        for (int i = 0; i < levelNameTextChildren.Length; i++)
        {
            // Child text meshes copy the main text.
            levelNameTextChildren[i].text = levelNameText.text;
        }
        levelNameText.gameObject.SetActive(true);


        
        float f = 0f;
        if (islandnameoutlinemat != null)
        {
            f = 0f;
            while (f < 1)
            {
                islandnameoutlinemat.SetFloat("_Cutoff", 1 - f * (1 - animislandnameoutlinecutoff));
                islandnamemat.SetFloat("_Cutoff", 1 - f * (1 - animislandnamecutoff));

                yield return Yielders.fixedUpdate;
                f += Time.deltaTime;
            }
        }
        
        yield return Yielders.GetSeconds(4);
        
        if (islandnameoutlinemat != null)
        {
            f = 1f;
            while (f > 0)
            {
                islandnameoutlinemat.SetFloat("_Cutoff", 1 - f * (1 - animislandnameoutlinecutoff));
                islandnamemat.SetFloat("_Cutoff", 1 - f * (1 - animislandnamecutoff));

                yield return Yielders.fixedUpdate;
                f -= Time.deltaTime;
            }
        }

        levelNameText.gameObject.SetActive(false);
        displaying = false;
    }

    /// <summary>
    /// Coroutine that keeps ticking the game state while things are moving
    /// </summary>
    public IEnumerator AutomaticTick()
    {
        // Each pass chooses ticklength, waits ticklength × MoveTickLength(), applies one step with
        // ContinueAutomatic and plays any sausage explosions. It then processes events and fork
        // visuals. When nothing moves, it runs the settled checks (text, briefing, restart point,
        // replay marker, ending and cooked-all reveal) and leaves the loop.
        exitSequence        = false;
        ProcessSparks();
        ticklength          = TICKLENGTH;
        cameraperspectivetarget = cameraperspectivetargetnormal;
        while (true) {
            cameraperspectivetarget = cameraperspectivetargetnormal;
            //only check player move speed because otherwise constant move ticking speeds
            float moveticklength = (float)gamestate.MoveTickLength();
            float maxspeed = (float)gamestate.MaxSpeed(true);
            float playermoveticklength = 1f;

			// A player moving at speed above 0.8 sets playermoveticklength to 1 / speed. If
			// another entity is translating horizontally, the base tick is restored.
			if (gamestate.player != null && gamestate.player.moving && gamestate.player.movement.speed>0.8f)
            {
                playermoveticklength = 1f / gamestate.player.movement.speed;
                for (int i = 0; i < gamestate.movements.Count; i++)
                {
                    Movement m = gamestate.movements[i];
                    if (m.target != gamestate.player &&
                        m.translation &&
                        DirectionUtil.Horizontal(m.direction))
                    {
                        ticklength = TICKLENGTH;
                        break;
                    }
                }
            }
            else
            {
                ticklength = TICKLENGTH;
                playermoveticklength = 0.5f;
                // Player still or slow: the base tick, unless nothing moving over water is
                // visible, which runs steps at TICKLENGTH / 15 = 0.01 s. A push between -6 and 6
                // that is not zero halves the tick to 0.075 s.
                List<Entity> r = gamestate.OverWaterMovements();
                bool nonevisible = true;
                for (int i = 0; i < r.Count; i++)
                {
                    GameObject go = GetDynamicObject(r[i].id);
                    if (go == null) { continue; }
                    Renderer renderer = go.GetComponent<Renderer>();
                    bool vis;
                    // Objects without a Renderer are checked by their viewport position in front
                    // of the camera.
                    if (renderer != null)
                    {
                        vis = renderer.isVisible;
                    }
                    else
                    {
                        Vector3 c = cam.WorldToViewportPoint(go.transform.position);
                        vis = c.x >= 0 && c.x <= 1 && c.y >= 0 && c.y <= 1 && c.z > 0;
                    }
                    if (vis)
                    {
                        nonevisible = false;
                        break;
                    }
                }
                if (nonevisible)
                {
                    ticklength = TICKLENGTH / 15f;
                }
                else if (gamestate.pushestotry!=0 && Math.Abs(gamestate.pushestotry)<7)
                {
                    ticklength = TICKLENGTH * 0.5f;
                }
            }

            //max speed camera changes
            if (maxspeed>1.2f && playermoveticklength>0.8f)
            {
                // Fast moves while the player moves at normal speed widen the view and lengthen
                // the tick: with moveticklength 0.5, ticklength becomes at least 0.3 and the wait
                // is 0.3 × 0.5 = 0.15 s.
                ticklength = Math.Max(ticklength, TICKLENGTH / moveticklength);
                cameraperspectivetarget = cameraperspectivetargetmax;
            }

            // pushestotry of 19 or more, or between -3 and -1, or donelowering of 1, triples the
            // tick to 0.45 s.
            if (gamestate.pushestotry >= 19 || 
                (gamestate.pushestotry < 0 && gamestate.pushestotry >= -3) || 
                gamestate.donelowering==1)
            {
                ticklength = TICKLENGTH * 3f;
            }

            yield return Yielders.GetSecondsFloat(ticklength * moveticklength);
            
            // Stop all tweens before the step, except during a spawn sequence.
            if (!bluespawnanim)
            {
                iTween.Stop();
            }

            gamestate.ContinueAutomatic();
            // A nonzero push that was lowering shows the island name once.
            if (gamestate.pushestotry != 0 && gamestate.waslowering)
            {
                StartCoroutine("DisplayIslandName");
                gamestate.waslowering = false;
            }

            bool anyexploded = false;
            // Explosions: interpolation is frozen, the player idles for two ticks and its
            // particles light up. For each explosion, sausage models within 0.1 units of the cell
            // are removed, the destroy effect spawns for four seconds and an eat sound plays, with
            // a pause of eatsounddelay between explosions unless the state is won.
            if (gamestate.sausageexplosions.Count > 0)
            {
                exitSequence = true;
                yield return Yielders.GetSecondsFloat(TICKLENGTH);
                player_anim.Stop();
                player_anim.Play("idle");
                yield return Yielders.GetSecondsFloat(TICKLENGTH);

                GhostScript petag = playergo.GetComponent<GhostScript>();
                for (int i = 0; i < petag.particlesystems.Length; i++)
                {
                    petag.particlesystems[i].enableEmission = true;
                }
                if (!particleFizzleSound.isPlaying)
                {
                    particleFizzleSound.volume = 0.1f; particleFizzleSound.Play();
                }
                SetEidolonStates();
                exploding = true;

                anyexploded = true;
                for (int i = 0; i < gamestate.sausageexplosions.Count; i++)
                {
                    var c = gamestate.sausageexplosions[i];
                    var d = gamestate.sausagedirs[i];
                    var v = c.ToVector();
                    foreach (Transform t in models.transform)
                    {
                        if (Vector3.SqrMagnitude(t.transform.position - v) < 0.01f)
                        {
                            var go = t.gameObject;
                            var etag = go.GetComponent<EntityTag>();
                            if (etag.type == EntType.sausage)
                            {
                                if (sigil.transform != null && sigil.transform.parent != null && sigil.transform.parent.parent == go.transform) {
                                    sigil.transform.parent = null;
                                }
                                DestroyImmediate(go);
                                modeldict.Remove(etag.id);
                            }
                        }
                    }

                    var go2 = Instantiate(sausagedestroycontainer, c.ToVector(), DirectionUtil.ToQuat(d));
                    Destroy(go2, 4f);
                    asource.PlayOneShot(sfx.sfx_eatsounds[UnityEngine.Random.Range(0, sfx.sfx_eatsounds.Length)], eatsoundvol);

                    if (!gamestate.won)
                    {
                        yield return Yielders.GetSecondsFloat(eatsounddelay);
                    }
                }
            }
            // The explosion state ends here; the lists are cleared even when empty.
            exitSequence = false;
            exploding = false;

            gamestate.sausageexplosions.Clear();
            gamestate.sausagedirs.Clear();

            ProcessSparks();
            UpdateCameraOffsets();
            elapsed = 0;
            
            // regenfork: redraw the hands to match extension. If the fork is back in the hands
            // while its part sits on a sausage, the separate fork model is removed.
            if (gamestate.regenfork) {
                if (gamestate.player.Extended()) {
                    playerhandl1.GetComponent<Renderer>().enabled = true;
                    playerhandr1.GetComponent<Renderer>().enabled = true;
                    playerhandl2.GetComponent<Renderer>().enabled = false;
                    playerhandr2.GetComponent<Renderer>().enabled = false;
                    playerfork.GetComponent<Renderer>().enabled = true;
                }
                else {
                    playerhandl1.GetComponent<Renderer>().enabled = false;
                    playerhandr1.GetComponent<Renderer>().enabled = false;
                    playerhandl2.GetComponent<Renderer>().enabled = true;
                    playerhandr2.GetComponent<Renderer>().enabled = true;
                    playerfork.GetComponent<Renderer>().enabled = false;
                }
                if (playerfork.GetComponent<Renderer>().enabled && forkparent != null) {
                    var id = forkgo.GetComponent<EntityTag>().id;
                    modeldict.Remove(id);
                    Destroy(forkpart);
                    Destroy(forkgo);
                    forkpart = null;
                    forkgo = null;
                    forkparent = null;
                }
                gamestate.regenfork = false;
            }
            // addfork: draw a model for the fork entity.
            if (gamestate.addfork) {
                if (gamestate.fork != null)
                    RedrawModel(gamestate.fork);

                gamestate.addfork = false;
            }

            // forkfork: once the fork and its target are at rest, move the fork's part under the
            // target's cylinder, rebuilding the fork model first if it has lost its child. The
            // flag stays set until this succeeds, so it is retried each step. With no fork entity
            // left, the fork visuals are removed.
            if (gamestate.forkfork) {
                if (gamestate.fork != null) {
                    Entity fi = gamestate.fork;
                    if (fi.movement == null && forkparent == null && fi.Laden() && fi.LadenTarget().movement == null) {
                        var forkgo_p = forkgo;
                        var go_p = GetDynamicObject(fi.stuckto);
                        if (forkgo_p.transform.childCount == 0)
                        {
                            var id = forkgo.GetComponent<EntityTag>().id;
                            modeldict.Remove(id);
                            Destroy(forkgo);
                            forkgo = null;
                            RedrawModel(gamestate.fork);
                            forkgo_p = forkgo;
                        }
                        
                        forkpart = forkgo_p.transform.GetChild(0).gameObject;
                        Transform cylbase = go_p.transform.Find("zCylinder2");
                        forkpart.transform.parent = cylbase;
                        forkparent = go_p.transform;

                        gamestate.forkfork = false;
                    }
                }
                else {
                    if (forkparent != null) {
                        var id = forkgo.GetComponent<EntityTag>().id;
                        modeldict.Remove(id);
                        Destroy(forkpart);
                        Destroy(forkgo);
                        forkpart = null;
                        forkgo = null;
                    }
                    gamestate.forkfork = false;
                }
            }

            if (!gamestate.Moving()) {
                //make sure everything's a valid state
                SetText();
                CheckBriefingText();

                // A finished lowering makes the current state the restart point.
                if (gamestate.donelowering!=0)
                {
                    gamestate.donelowering=0;
                    TakeRestartSnapshot();
                }

                cameraperspectivetarget = cameraperspectivetargetnormal;

                // Append to the input string for recording
                if (lastinputisland != gamestate.pushtargetlevel) {
                    lastinputisland = gamestate.pushtargetlevel;
                    if (gamestate.pushtargetlevel == string.Empty)
                        inputreplaystrings.inputstring.Append("(World)");
                    else
                        inputreplaystrings.inputstring.Append("(" + gamestate.pushtargetlevel + ")");
                }
                
                if (initialGhost != null)
                {
                    initialGhost.SetActive(gamestate.won);
                }

                //win condition sequence
                if (gamestate.won &&
                    loadedLevelName == "WorldExplore" &&
                    gamestate.player.pos == gamestate.metagame.startpos &&
                    gamestate.player.direction == Direction.North)
                {
                    // Ending: fade the synth, visit each sausage for 2 s and eat it, then return.
                    // Two twelve-step sequences follow, with pushestotry 22 and then -22;
                    // pushtargetlevel starts as start and is cleared from the eighth step. Finally
                    // CreditsScene starts loading and leaving makes Update stop.
                    endingsequence = true;
                    
                    StartCoroutine("FadeSynth");

                    particleFizzleSound.Stop ();
                    initialGhost.SetActive(false);
                    player_anim.Stop();
                    player_anim.Play("idle");
                    bluespawnanim = true;
                    cameratrack.enabled = false;

                    GhostScript gsx = playergo.GetComponent<GhostScript>();
                    foreach (ParticleSystem psysd in gsx.particlesystems)
                    {
                        psysd.enableEmission = true;
                    }

                    Vector3 campos = cam.transform.position;
                    float lerptime = 2f;
                    yield return new WaitForSeconds(lerptime);

                    for (int i = 0; i < gamestate.entities.Count; i++)
                    {
                        Entity e = gamestate.entities[i];
                        if (e.type != EntType.sausage) { continue; }
                        GameObject go = modeldict[e.id];
                        Vector3 camtargetpos = go.transform.position + cameratrack.displacement;
                        float dist = Vector3.Distance(campos, camtargetpos);
                        
                        iTween.MoveTo(cam.gameObject, iTween.Hash("position", camtargetpos, "time", lerptime, "easetype", iTween.EaseType.easeInOutQuad));
                        yield return new WaitForSeconds(lerptime);
                        var etag = go.GetComponent<EntityTag>();
                        if (etag.type == EntType.sausage)
                        {
                            if (sigil.transform != null && sigil.transform.parent != null && sigil.transform.parent.parent == go.transform) {
                                sigil.transform.parent = null;
                            }
                            DestroyImmediate(go);
                            modeldict.Remove(etag.id);
                        }
                        
                        var go2 = Instantiate(sausagedestroycontainer, e.pos.ToVector(), DirectionUtil.ToQuat(e.direction));
                        Destroy(go2, 4f);
                        asource.PlayOneShot(sfx.sfx_eatsounds[UnityEngine.Random.Range(0, sfx.sfx_eatsounds.Length)], eatsoundvol);
                        
                        yield return Yielders.GetSecondsFloat(eatsounddelay);
                    }

                    iTween.MoveTo(cam.gameObject, iTween.Hash("position", campos, "time", lerptime, "easetype", iTween.EaseType.easeInOutQuad));
                    yield return new WaitForSeconds(lerptime);
                    
                    bluespawnanim = false;
                    foreach (ParticleSystem psys in gsx.particlesystems) {
                        psys.enableEmission = false;
                    }
                    initialGhost.SetActive(false);

                    //time to ascend! cue cocoon string
                    gamestate.pushtargetlevel = "start";
                    gamestate.pushestotry = 22;
                    ticklength = TICKLENGTH * 3f;
                    CameraTrack.Shake(0.1f, 0.5f);
                    Rumbler.BigRumble();
                    asource.PlayOneShot(sfx.sfx_leave, sfx.leaveVol);
                    asource.PlayOneShot(sfx.sfx_eidolonStep, sfx.eidolonStepVol);
                    for (int i = 0; i < 12; i++)
                    {
                        if (i > 6) { gamestate.pushtargetlevel = string.Empty; }
                        elapsed = 0;
                        gamestate.ContinueAutomatic();
                        yield return new WaitForSeconds(ticklength * (float)gamestate.MoveTickLength());
                    }

                    yield return new WaitForSeconds(4f);
                    
                    gamestate.pushestotry = -22;

                    playergo.SetActive(false);
                    playerFollow.target = playergo;
                    playerFollow.gameObject.SetActive(true);
                    CameraTrack.Shake(0.1f, 0.5f);
                    Rumbler.BigRumble();
                    asource.PlayOneShot(sfx.sfx_eidolonStep, sfx.eidolonStepVol);

                    for (int i = 0; i < 12; i++)
                    {
                        if (i > 6) { gamestate.pushtargetlevel = string.Empty; }
                        elapsed = 0;
                        gamestate.ContinueAutomatic();
                        yield return new WaitForSeconds(ticklength * (float)gamestate.MoveTickLength());
                    }

                    yield return new WaitForSeconds(4f);

                    bluespawnanim = true;

                    AutoFade.LoadLevel("CreditsScene", 10);

                    leaving = true;
                    yield break;
                }
                
                // The first time every sausage has been cooked: pan 1 s to the starting ghost,
                // reveal it with a burst and sound, hold, then pan back.
                if (gamestate.haveevercookedall &&
                    gamestate.haveevercookedall != oldHaveevercookedall)
                {
                    oldHaveevercookedall = true;
                    player_anim.Stop();
                    player_anim.Play("idle");
                    bluespawnanim = true;
                    cameratrack.enabled = false;
                    initialGhost.SetActive(false);

                    Vector3 campos = cam.transform.position;
                    Vector3 camtargetpos = initialGhost.transform.position + cameratrack.displacement;
                    float dist = Vector3.Distance(campos, camtargetpos);
                    float lerptime = 1f;
                    var WaitLerp = new WaitForSeconds(lerptime);
                    
                    iTween.MoveTo(cam.gameObject, iTween.Hash("position", camtargetpos, "time", lerptime, "easetype", iTween.EaseType.easeInOutQuad));
                    yield return WaitLerp;

                    initialGhost.SetActive(true);
                    eidolonparticles.transform.position = initialGhost.transform.position;
                    eidolonparticles.transform.rotation = initialGhost.transform.rotation;
                    eidolonparticles.Emit(10);
                    asource.PlayOneShot(sfx.sfx_exitappear[Mathf.Abs(gamestate.pushtargetlevel.GetHashCode()) % sfx.sfx_exitappear.Length], sfx.exitappearvol);
                    
                    yield return WaitLerp;

                    iTween.MoveTo(cam.gameObject, iTween.Hash("position", campos, "time", lerptime, "easetype", iTween.EaseType.easeInOutQuad));
                    yield return WaitLerp;
                    cameratrack.enabled = true;
                    bluespawnanim = false;
                }

                if (!gamestate.Moving()) { break; }
            }
            else
            {
                if (gamestate.sausagelost) { SetText(); }
                // While still moving, pushestotry 10 in a level records the exit point.
                if (gamestate.pushestotry == 10 && !gamestate.overworld)
                {
                    TakeExitSnapshot();
                }
            }
        }
    }


    /// <summary>
    /// Stops both fades and jumps straight to the fully shown cutoffs and colour.
    /// </summary>
    void SuddenShowBriefingText()
    {
        StopCoroutine("HideBriefingText");
        StopCoroutine("ShowBriefingText");

        const float end = 0.6f;

        const float outlineend = 0.05f;
        briefingtextmaterial.SetFloat("_Cutoff", end);
        briefingtextoutlinematerial.SetFloat("_Cutoff", outlineend);
        briefingtextmaterial.SetColor("_Color", Color.white);

        showingbriefing = true;
    }

    /// <summary>
    /// Fades the briefing in over 0.2 s. The colour goes from black to white, the text cutoff from
    /// 1 to 0.6 and the outline cutoff from 1 to 0.05; at v = 0.5 the cutoffs are 0.8 and 0.525. A
    /// running hide is stopped first, and an already shown briefing returns at once.
    /// </summary>
    IEnumerator ShowBriefingText()
    {
        StopCoroutine("HideBriefingText");
        hidingbriefing = false;

        Debug.Log("showing");
        if (showingbriefing) { Debug.Log("breaking"); yield break; }
        showingbriefing = true;
        asource.PlayOneShot(sfx.sfx_readblip, sfx.sfx_readblipvol);

        briefingtextmaterial.SetFloat("_Cutoff", 0.0f);
        briefingtextoutlinematerial.SetFloat("_Cutoff", 0.0f);

        briefingtext.gameObject.SetActive(true);

        float elapsed = 0;

        const float dur = 0.2f;
        const float from = 1f;
        const float end = 0.6f;

        const float outlineend = 0.05f;
        while (elapsed < dur)
        {
            {
                float v = elapsed / dur;
                briefingtextmaterial.SetColor("_Color", new Color(v, v, v));
                briefingtextmaterial.SetFloat("_Cutoff", Mathf.Clamp01(from + (end - from) * v));
                briefingtextoutlinematerial.SetFloat("_Cutoff", Mathf.Clamp01(from + (outlineend - from) * v));
                yield return null;
                elapsed += Time.deltaTime;
            }
        }
        briefingtextmaterial.SetFloat("_Cutoff", end);
        briefingtextoutlinematerial.SetFloat("_Cutoff", outlineend);
        briefingtextmaterial.SetColor("_Color", Color.white);
        showingbriefing = true;
    }

    /// <summary>
    /// Reverse of ShowBriefingText, with v going from 1 to 0; it ends at cutoff 1 and deactivates
    /// the text. showingbriefing is cleared before the guard, so a later show can start again.
    /// </summary>
    IEnumerator HideBriefingText()
    {
        StopCoroutine("ShowBriefingText");
        showingbriefing = false;
        if (hidingbriefing) { yield break; }
        hidingbriefing = true;
        Debug.Log("hiding");

        briefingtextmaterial.SetFloat("_Cutoff", 0.0f);
        briefingtextoutlinematerial.SetFloat("_Cutoff", 0.0f);
        float elapsed = 0;

        const float dur = 0.2f;
        const float from = 1f;
        const float end = 0.6f;

        const float outlineend = 0.05f;
        while (elapsed < dur)
        {
            {
                float v = 1f - (elapsed / dur);
                briefingtextmaterial.SetColor("_Color", new Color(v, v, v));
                briefingtextmaterial.SetFloat("_Cutoff", Mathf.Clamp01(from + (end - from) * v));
                briefingtextoutlinematerial.SetFloat("_Cutoff", Mathf.Clamp01(from + (outlineend - from) * v));
                yield return null;
                elapsed += Time.deltaTime;
            }
        }
        briefingtextmaterial.SetFloat("_Cutoff", from);
        briefingtextoutlinematerial.SetFloat("_Cutoff", from);
        briefingtextmaterial.SetColor("_Color", Color.white);
        briefingtext.gameObject.SetActive(false);
        hidingbriefing = false;
    }

    /// <summary>
    /// Shows the briefing of a pedestal in front of or beside the player, when that pedestal faces
    /// the player's cell. Undo snaps the text on or off; ordinary moves fade it. A pedestal that
    /// does not face the player leaves the text as it is.
    /// </summary>
    public void CheckBriefingText()
    {
        if (briefingtext == null) { return; }
        Coord c = gamestate.player.pos;
        var neighb = _CheckBriefingText_neighbours;
        neighb[0] = c + gamestate.player.direction;
        neighb[1] = c + DirectionUtil.RotClockwise90(gamestate.player.direction);
        neighb[2] = c + DirectionUtil.RotCounterclockwise90(gamestate.player.direction);
        Coord outc; Direction outd;
        Entity pede = gamestate.PedastalAt(neighb, out outd, out outc);
        if (pede != null)
        {
            // outc + outd == c means the pedestal's facing points at the player.
            if (outc + outd == c) {
                briefingtext.GetComponent<TextWrap>().text = briefings[pede.dat];
                foreach (Transform child in briefingtext.transform) {
                    child.GetComponent<TextWrap>().text = briefings[pede.dat];
                }
                if (undoing)
                {
                    StopCoroutine("ShowBriefingText");
                    StopCoroutine("HideBriefingText");

                    briefingtext.gameObject.SetActive(true);
                    var wrappertext = briefingtext.gameObject.transform.GetChild(0).gameObject;
                    iTween.Stop(wrappertext);
                    var col = wrappertext.GetComponent<Renderer>().material.color;
                    // While undoing, the wrapper's alpha is set directly: 0.724 when shown, 0 when
                    // hidden.
                    wrappertext.GetComponent<Renderer>().material.color = new Color(col.r, col.g, col.b, 0.724f);

                    SuddenShowBriefingText();
                }
                else
                {
                    StopCoroutine("HideBriefingText");
                    StartCoroutine("ShowBriefingText");
                }

            }
        }
        else
        {
            if (undoing)
            {
                StopCoroutine("ShowBriefingText");
                StopCoroutine("HideBriefingText");
                briefingtext.gameObject.SetActive(false);
                var wrappertext = briefingtext.gameObject.transform.GetChild(0).gameObject;
                iTween.Stop(wrappertext);
                var col = wrappertext.GetComponent<Renderer>().material.color;
                wrappertext.GetComponent<Renderer>().material.color = new Color(col.r, col.g, col.b, 0f);
            }
            else if (briefingtext.gameObject.activeSelf)
            {
                StopCoroutine("ShowBriefingText");
                StartCoroutine("HideBriefingText");
            }
        }
    }
}
