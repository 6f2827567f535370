/*
 * Builds the world scene: a Level object carrying Game and its helpers, a tracking camera, music,
 * an environment fader, the sea, the UI, the escape menu, effects and the prefabs Game spawns.
 * Nearly everything is wired into fields of the Game made first, so the helper builders take it as
 * an argument and run after it exists. The fader shares Game's tileset materials and music synth,
 * so both act on the same objects. Environment and credits files are read from disk while
 * building, so the build fails without them.
 */
using UnityEngine;

public static partial class Scenes
{
    // Tilesets 0..4: the island looks the world uses (EnvironmentFader has phases for five).
    const int tilesets = 5;

    /// <summary>
    /// The loop at 499 sets tilesets to five, the count of material arrays and fader phases built
    /// below.
    /// </summary>
    public static void BuildWorldExplore()
    {
        var level = Obj("Level");
        var game = level.AddComponent<Game>();
        var sfx = level.AddComponent<SfxManager>();
        var loader = level.AddComponent<LoaderSaver>();
        // The saver is told to load the level named WorldExplore, static chunks included.
        loader.levelname = "WorldExplore";
        loader.loadstaticchunks = true;
        level.AddComponent<MapEditor>();
        // The replay component is added to Level and also referenced from Game.
        game.inputreplaystrings = level.AddComponent<InputReplayStrings>();
        game.asource = Source(level);
        // An empty array rather than null.
        game.attachments = new Attachment[0];
        // Three placeholder crackles, named crackle0 to crackle2 by Clips.
        game.sfx_fire_crackles = Clips("crackle", 3);
        game.cracklegroup = new UnityEngine.Audio.AudioMixerGroup();
        // Both sets have the same count, named Tileset0..Tileset4 and
        // TilesetUnselected0..TilesetUnselected4.
        game.levelmaterials = Mats("Tileset", tilesets);
        game.levelmaterials_unselected = Mats("TilesetUnselected", tilesets);
        // The sound bank is filled on the SfxManager that sits on the same Level object.
        SetSounds(sfx);

        // The camera starts at the same offset the tracker is given as its displacement.
        var camera = Obj("Main Camera", null, new Vector3(0, 10, -8));
        // The MainCamera tag is what makes Camera.main find this camera; the script's "record"
        // command reaches RotateFilm through it.
        camera.tag = "MainCamera";
        game.cam = camera.AddComponent<Camera>();
        var track = camera.AddComponent<CameraTrack>();
        track.game = game;
        track.displacement = new Vector3(0, 10, -8);
        track.lerpspeed = 3;
        // The four wall particle systems are children of the camera, so they move with it.
        track.topwall = Particles("TopWall", camera);
        track.leftwall = Particles("LeftWall", camera);
        track.rightwall = Particles("RightWall", camera);
        track.bottomwall = Particles("BottomWall", camera);
        var film = camera.AddComponent<RotateFilm>();
        film.game = game;
        film.offset = new Vector3(0, 6, -10);
        film.UIToHide = new GameObject[0];
        camera.AddComponent<F3ToScreenShot>();

        var music = Obj("Music");
        // A 60-second placeholder loop on the music object; the MusicSynth made next is shared by
        // Game and the fader.
        Source(music, Clip("musicloop", 60f));
        game.musicsynth = music.AddComponent<MusicSynth>();
        music.AddComponent<MusicPlayer>();
        // Kept so the fader can drive the reverb.
        var reverb = music.AddComponent<AudioReverbFilter>();

        var env = Obj("Environment");
        var fader = env.AddComponent<EnvironmentFader>();
        // Each tileset cycles between its day and the night.
        fader.phases1 = new[] { Environment("day"), Environment("night") };
        // Each call reads its file again, so every phase gets its own TextAsset; only the third
        // tileset uses the snow file.
        fader.phases2 = new[] { Environment("day"), Environment("night") };
        fader.phases3 = new[] { Environment("snow"), Environment("night") };
        fader.phases4 = new[] { Environment("day"), Environment("night") };
        fader.phases5 = new[] { Environment("day"), Environment("night") };
        // The very array Game holds, so the fader changes the materials the level draws with.
        fader.tilesets = game.levelmaterials;
        fader.lights = new[] { MakeLight(env) };
        fader.synth = game.musicsynth;
        fader.reverbfilter = reverb;
        game.environmentfader = fader;

        var sea = Model("Sea", null);
        sea.AddComponent<SeaCenter>();
        // The sea's own material is the water material the fader drives.
        fader.watermaterial = sea.GetComponent<Renderer>().sharedMaterial;
        fader.watergridmaterial = Model("SeaGrid", sea).GetComponent<Renderer>().sharedMaterial;
        fader.watersplashmaterial = Mat("WaterSplash");
        fader.watersplashmaterial2 = Mat("WaterSplash2");
        // The quiet sea loop plays from a source on the sea.
        game.seaLoopQuiet = Source(sea, Clip("sealoop"));

        Obj("Suicide").AddComponent<Suicide>().game = game;

        // These three only fill more fields of game; BuildEscMenu leaves its menu inactive.
        BuildWorldUI(game);
        BuildEscMenu(game);
        BuildWorldEffects(game);

        // Prefabs come last; the two sausage prefabs differ only in name and thus in material
        // name.
        game.player = PlayerPrefab();
        game.sausage = SausagePrefab("sausage");
        game.sausage_temple = SausagePrefab("sausage_temple");
        game.fork = ForkPrefab();
        // The island model serves as the block template.
        game.blocktemplate = ModelPrefab("island");
        game.sausagedestroycontainer = ParticlePrefab("SausageEaten");
        game.eidolon_prefab = GhostPrefab();
        game.sausagecoffin_prefab = ModelPrefab("SausageCoffin");
        game.sausagecoffin_temple_prefab = ModelPrefab("SausageCoffinTemple");
        game.RedLeavesPrefab = ParticlePrefab("RedLeaves");
        game.GreenLeavesPrefab = ParticlePrefab("GreenLeaves");
    }

    /// <summary>
    /// The texts Game writes (lose text, island name, briefing) and the sigils and ghost it shows.
    /// </summary>
    static void BuildWorldUI(Game game)
    {
        var ui = Obj("UI");
        var screentext = Obj("ScreenText", ui);
        // The lose text has an Outline child; Game keeps the ScreenText holder, not the text.
        var losetext = Text("Text", screentext);
        Text("Outline", losetext.gameObject);
        game.screentext = screentext;

        game.levelNameText = Text("LevelName", ui);
        // These fields point at the text renderers' shared materials, so changing them changes how
        // the name and its outline draw.
        game.islandnamemat = game.levelNameText.GetComponent<Renderer>().sharedMaterial;
        var nameoutline = Text("Outline", game.levelNameText.gameObject);
        game.islandnameoutlinemat = nameoutline.GetComponent<Renderer>().sharedMaterial;
        // Only the outline is listed as a child of the level name.
        game.levelNameTextChildren = new[] { nameoutline };

        game.briefingtext = Text("Briefing", ui);
        // TextWrap goes on both the briefing and its outline.
        game.briefingtext.gameObject.AddComponent<TextWrap>();
        game.briefingtextmaterial = game.briefingtext.GetComponent<Renderer>().sharedMaterial;
        var briefingoutline = Text("Outline", game.briefingtext.gameObject);
        briefingoutline.gameObject.AddComponent<TextWrap>();
        game.briefingtextoutlinematerial = briefingoutline.GetComponent<Renderer>().sharedMaterial;

        // Sigil, sigil ghost and initial ghost start hidden at the scene root.
        game.sigil = Inactive(Model("Sigil", null));
        game.sigilghost = Inactive(Model("SigilGhost", null));
        game.initialGhost = Inactive(Model("InitialGhost", null));
        // The follower object starts hidden; Game keeps its component.
        game.playerFollow = Inactive(Obj("PlayerFollow")).AddComponent<PlayerFollowSausage>();

        // Each of these sounds has an object and source of its own.
        game.particleFizzleSound = Source(Obj("FizzleSound"), Clip("fizzle"));
        game.slowdownsfxsource = Source(Obj("SlowdownSound"), Clip("slowdown"));
    }

    /// <summary>
    /// The escape menu (Continue, Load, Quit) with its load page, and the hint console beside it.
    /// EscMenuContainer sits on the main page, so it stops taking input while the load page shows.
    /// </summary>
    static void BuildEscMenu(Game game)
    {
        var menu = Obj("EscMenu");
        var main = Obj("Main", menu);
        var esc = main.AddComponent<EscMenuContainer>();
        esc.SceneContainer = menu;
        esc.game = game;
        // A mid grey, fully opaque.
        esc.disabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        game.escmenu = menu;

        esc.EscMenuGO = main;
        esc.selector = Model("Selector", main);
        string[] labels = { "Continue", "Load", "Quit" };
        esc.options = new GameObject[3];
        for (int i = 0; i < 3; i++)
        {
            // Options at y=14, 8 and 2, each labelled with its own name.
            esc.options[i] = Text(labels[i], main, new Vector3(0, 14 - 6 * i, 0), labels[i]).gameObject;
        }
        // The Load option's TextMesh is kept separately.
        esc.loadtext = esc.options[1].GetComponent<TextMesh>();

        // The load page starts hidden, beside Main under EscMenu.
        var load = Inactive(Obj("LoadGame", menu));
        esc.LoadGameContainer = load;
        var select = load.AddComponent<SaveSelect>();
        select.game = game;
        select.escmenu = esc;
        select.asource = Source(load);
        select.sfx_changeselect = Clip("changeselect");
        select.sfx_action = Clip("action");
        select.sfx_close = Clip("close");
        select.loadgameplayer = Obj("LoadPlayer", load);
        select.loadgameplayermodel = Obj("Model", select.loadgameplayer).AddComponent<Animation>();
        select.panels = new GameObject[6];
        select.sausagecounts = new TextMesh[6];
        select.dates = new TextMesh[6];
        for (int i = 0; i < 6; i++)
        {
            // Panels at y = 10-4*i: Panel1 at 10 down to Panel6 at -10.
            var panel = Obj("Panel" + (i + 1), load, new Vector3(0, 10 - 4 * i, 0));
            select.panels[i] = panel;
            select.sausagecounts[i] = Text("Count", panel);
            // The "Island" text, 4 units right, fills the dates array.
            select.dates[i] = Text("Island", panel, new Vector3(4, 0, 0));
        }
        esc.saveSelect = select;
        // Both fields point at the same SaveSelect.
        esc.saveselect = select;
        // The menu is hidden only after all its children are wired; TextHolder and Console are
        // made at the scene root, outside it, so hiding it does not hide them.
        menu.SetActive(false);

        esc.textholder = Obj("TextHolder");

        var console = Obj("Console");
        var con = console.AddComponent<Console>();
        con.textmesh = Text("Text", console);
        con.asource = Source(console);
        con.aclip = Clip("consoleblip");
        // The credits file is read from disk here, during the build.
        con.creditsfile = Asset("Assets/Data/credits.txt");
        esc.console = console;
    }

    /// <summary>
    /// The particle systems and sources Game emits from.
    /// </summary>
    static void BuildWorldEffects(Game game)
    {
        // Every effect is its own ParticleSystem under Effects.
        var fx = Obj("Effects");
        game.pas_splashParticles = Particles("Splash", fx);
        game.splashParticlesSystem = Particles("SplashSystem", fx);
        game.splashParticlesSubsystem = Particles("SplashSub", fx);
        game.pas_coastSplashParticles = Particles("CoastSplash", fx);
        game.pas_sparksource = Particles("Sparks", fx);
        game.pas_worldsparksource = Particles("WorldSparks", fx);
        game.snowparticles = Particles("Snow", fx);
        game.eidolonparticles = Particles("GhostPuff", fx);
        game.landingPuffParticles = Particles("LandingPuff", fx);
        game.cooksource = Particles("Cook", fx);
        game.burnsource = Particles("Burn", fx);
        game.deadbbqfootstepparticles = Particles("AshSteps", fx);
        game.snowfootstepparticles = Particles("SnowSteps", fx);
        game.sandfootstepparticles = Particles("SandSteps", fx);
        game.sausageparticlessource = Particles("ForkBits", fx);
        // The transform of the fork-bits source is stored as well.
        game.sausageparticlessource_transform = game.sausageparticlessource.transform;
        game.sausageparticlesspawn = Particles("SausageSpawn", fx);
        // Though named as a prefab, this is a scene particle system under Effects, made like the
        // others.
        game.RedPetalsPrefab = Particles("Petals", fx);
    }

    /// <summary>
    /// The sound bank: a blank clip for each sound, and nine terrain skins (Game indexes 0..8).
    /// </summary>
    static void SetSounds(SfxManager sfx)
    {
        // Each single sound gets a one-second placeholder clip.
        sfx.sfx_cook = Clip("cook");
        sfx.sfx_burn = Clip("burn");
        // Clips numbers its placeholders, so this gives splash0 and splash1.
        sfx.sfx_splash = Clips("splash", 2);
        sfx.sfx_leave = Clip("leave");
        sfx.sfx_cantmove = Clip("cantmove");
        sfx.sfx_cantmove_soft = Clip("cantmove_soft");
        sfx.sfx_exitappear = Clips("exitappear", 2);
        sfx.sfx_playerturn = Clip("playerturn");
        sfx.sfx_climbup = Clip("climbup");
        sfx.sfx_ouch = Clip("ouch");
        sfx.sfx_losefork = Clip("losefork");
        sfx.sfx_getfork = Clip("getfork");
        sfx.sfx_fork = Clips("fork", 2);
        sfx.sfx_unfork = Clip("unfork");
        sfx.sfx_drown = Clip("drown");
        sfx.sfx_rustle = Clips("rustle", 2);
        sfx.sfx_islandslide = Clip("islandslide");
        sfx.sfx_eatsounds = Clips("eat", 2);
        sfx.sfx_bluespawn = Clips("bluespawn", 2);
        sfx.sfx_readblip = Clip("readblip");
        sfx.sfx_resetsound = Clip("reset");
        sfx.sfx_undosound = Clip("undo");
        sfx.sfx_forkfall = Clip("forkfall");
        sfx.sfx_escape = Clip("escape");
        sfx.sfx_despawnEidolons = Clip("despawn");
        sfx.sfx_eidolonStep = Clip("ghoststep");
        sfx.sfx_bbqOn = Clip("bbqon");
        sfx.sfx_bbqOff = Clip("bbqoff");
        // Nine skins, terrain0 to terrain8, each with six pairs of clips, such as terrain3_lstep0
        // and terrain3_lstep1.
        sfx.sfx_terrains = new SfxManager.SfxSkin[9];
        for (int i = 0; i < 9; i++)
        {
            var skin = new SfxManager.SfxSkin();
            skin.name = "terrain" + i;
            skin.LeftStep = Clips(skin.name + "_lstep", 2);
            skin.RightStep = Clips(skin.name + "_rstep", 2);
            skin.Backpedal = Clips(skin.name + "_backpedal", 2);
            skin.SausageRoll = Clips(skin.name + "_roll", 2);
            skin.SausageSlide = Clips(skin.name + "_slide", 2);
            skin.SausageFall = Clips(skin.name + "_fall", 2);
            sfx.sfx_terrains[i] = skin;
        }
    }
}
