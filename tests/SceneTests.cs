/*
 * Each test starts a scene, either through GameTest.Play with a script whose text output is
 * checked or, for the environment and sea tests, with Scenes.RegisterAll, Host.Start and frames
 * stepped by hand. Assertions then read both that output and live engine state such as Screen,
 * PlayerPrefs, the audio mixer, Host.quit and scene objects. The constructor puts back the static
 * input, rumble and screen settings the tests change, so no test sees another's leftovers.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

// The start and menu jobs, each played through the example with an input script.
public class SceneTests : GameTest
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this reset runs before each one; 1920x1080
    /// fullscreen is the baseline the options test moves away from.
    /// </summary>
    public SceneTests()
    {
        Rewired.ReInput.DetachJoystick();
        JoyInput.rumble_enabled = true;
        Rumbler.Stop();
        Screen.SetResolution(1920, 1080, true);
    }

    [Fact]
    public void BootFadesFromIntroToTitle()
    {
        // Seven seconds is long enough for the intro and the presents animation to hand over to
        // the title screen.
        string output = Play("IntroBlack", "wait 7\n");
        Assert.Contains("scene IntroBlack\nscene PresentsTextAnim\nscene TitleScreen\n", output);

        // A load fades sound out with the picture; a source kept across it gets its volume back.
        var kept = new GameObject("kept").AddComponent<AudioSource>();
        // Kept across loads, the source lives through the fade, so its volume can be watched
        // before and after the new scene.
        UnityEngine.Object.DontDestroyOnLoad(kept);
        AutoFade.LoadLevel("OptionsMenu", 0.5f);
        for (int i = 0; i < 3; i++) Host.Frame();
        // Three frames into the half-second fade the volume has barely dropped; 90 frames later,
        // well after the load, it is exactly 1 again.
        Assert.True(kept.volume > 0.8f);
        for (int i = 0; i < 90; i++) Host.Frame();
        Assert.Equal(1f, kept.volume);

        // A scene fader flagged to fade in from black brings sound up from silence.
        var go = new GameObject("SceneFader");
        // The fader is added while the object is inactive so dofadeout is already set when Unity
        // runs its Awake and OnEnable on activation.
        go.SetActive(false);
        go.AddComponent<AutoFade>().dofadeout = true;
        go.SetActive(true);
        for (int i = 0; i < 30; i++) Host.Frame();
        // Thirty frames into a fade up from silence, the volume sits somewhere in the middle.
        Assert.InRange(kept.volume, 0.3f, 0.7f);
        for (int i = 0; i < 60; i++) Host.Frame();
        Assert.Equal(1f, kept.volume);
    }

    [Fact]
    public void TitleMenuWrapsJumpsLeadsAndQuits()
    {
        // Escape jumps to Quit, down wraps to Start, down again is Options.
        string output = Play("TitleScreen", "wait 0.2\npress Escape\npress DownArrow\npress DownArrow\npress Space\nwait 1.5\n");
        Assert.Contains("text TitleScreen/Version: version\\n1.0.8", output);
        Assert.Contains("scene OptionsMenu\n", output);

        // Up from Start wraps to Quit, which quits.
        output = Play("TitleScreen", "wait 0.2\npress Escape\npress DownArrow\npress UpArrow\npress Space\nwait 1.5\n");
        // Host.quit records that the game asked to quit; the scene does not change to Options.
        Assert.True(Host.quit);
        Assert.DoesNotContain("scene OptionsMenu", output);
    }

    [Fact]
    public void OptionsApplyAndKeepSettings()
    {
        string output = Play("OptionsMenu",
            "wait 0.2\npress RightArrow\npress Space\n" +          // resolution 1280x720, applied
            "press DownArrow\npress Space\n" +                       // fullscreen off
            "press DownArrow\npress LeftArrow\n" +                   // sfx 9
            "press DownArrow\npress LeftArrow\n" +                   // music 9
            "press DownArrow\npress LeftArrow\n" +                   // rumble off
            "press DownArrow\npress Space\nwait 1.5\n");             // main menu
        Assert.Equal(1280, Screen.width);
        Assert.False(Screen.fullScreen);
        // The default of 10 is what a missing key would read as, so 9 proves the sfx setting was
        // saved.
        Assert.Equal(9, PlayerPrefs.GetInt("sfxVol", 10));
        Assert.Equal(9, PlayerPrefs.GetInt("musVol", 10));
        Assert.Equal(0, PlayerPrefs.GetInt("rumble_enabled", 1));
        Assert.False(JoyInput.rumble_enabled);
        float sfx;
        Assert.True(Scenes.mixer.GetFloat("SFXGroup", out sfx));
        // Volume 9 of 10 maps to -80 + 80 * sqrt(0.9), about -80 + 75.89 = -4.11 dB, checked to
        // three places.
        Assert.Equal(-80f + 80f * Mathf.Sqrt(0.9f), sfx, 3);
        Assert.Contains("<Sfx Vol: 09>", output);
        Assert.Contains("Controller Rumble: Off>", output);
        Assert.Contains("scene TitleScreen\n", output);
    }

    [Fact]
    public void SaveSlotsShowCountClearAndChoose()
    {
        SaveGame.slot = 1;
        // Slot index 1 shows as Slot2, with its count padded to three digits as 005.
        SaveGame.SaveToSlot("state", 5, "island");

        // The newest slot is picked; down to its clear button, confirm, and it is gone.
        string output = Play("ProfileSelect",
            "wait 0.2\npress DownArrow\npress Space\npress UpArrow\npress Space\nwait 0.2\n" +
            "press RightArrow\npress Space\nwait 3\n");
        Assert.Contains("text SlotSelect/Slots/Slot2/sausagecount: 005", output);
        Assert.Contains("text SlotSelect/Confirm/Yes: [ I'm Sure ]", output);
        Assert.Empty(Directory.GetFiles(SaveGame.SlotPath(1)));
        // After the clear, moving right and confirming picks slot 2, which starts the world.
        Assert.Equal(2, SaveGame.slot);
        Assert.Contains("scene WorldExplore\n", output);

        // Escape on the slot screen returns to the title.
        output = Play("ProfileSelect", "wait 0.2\npress Escape\nwait 1\n");
        Assert.Contains("scene TitleScreen\n", output);
    }

    [Fact]
    public void WorldExploreLoadsWithoutErrors()
    {
        string output = Play("WorldExplore", "wait 2\n");
        Assert.Contains("scene WorldExplore\n", output);
        Assert.DoesNotContain("Exception", output);
        Assert.NotNull(GameObject.Find("player"));

        // A null entity only clears models whose entity is gone.
        Assert.Null(UnityEngine.Object.FindObjectOfType<Game>().RedrawModel(null));
        Assert.NotNull(GameObject.Find("player"));
    }

    [Fact]
    public void HintConsoleAnswersClearsRollsCreditsAndCloses()
    {
        string output = Play("WorldExplore",
            "wait 0.5\ntype I am stuck\nwait 0.1\ntype \\n\nwait 0.1\ntype cls\\n\ntype credits\\n\nwait 1\ntype close\\n\nwait 0.1\n");
        // Console text escapes newlines as backslash-n, and the underscore is the cursor after the
        // typed text.
        Assert.Contains("\\nI am stuck_\\n\n", output);
        Assert.Contains("hint system", output);
        // The question is echoed, then an answer line starting with '>', then an empty prompt with
        // the cursor.
        Assert.Matches(@"text Console/Text: [^\n]*\\nI am stuck\\n>[^\n]+\\n_\\n\n", output);
        Assert.Contains("text Console/Text: _\\n\n", output);
        Assert.Contains("thanks for playing", output);
        Assert.Null(GameObject.Find("Console"));
    }

    [Fact]
    public void CreditsGoToTheEndThenEscapeQuits()
    {
        string output = Play("CreditsScene", "wait 0.5\npress Space\nwait 1\npress Escape\nwait 0.5\n");
        Assert.Contains("scene CreditsScene\nscene TheEndScene\n", output);
        Assert.True(Host.quit);
    }

    [Fact]
    public void RumbleOnSelectDecaysAndStaysOffWhenDisabled()
    {
        // The joystick command attaches the pad the constructor detached; the first dump follows
        // the selection, the second half a second later.
        string script = "joystick\nwait 0.2\npress Escape\npress UpArrow\nwait 0.3\npress Space\ndump\nwait 0.5\ndump\n";
        string output = Play("TitleScreen", script);
        Assert.Contains("dump joystick motor0=1 motor1=1\n", output);
        Assert.EndsWith("dump joystick motor0=0 motor1=0\n", output);

        // With rumble turned off, the selection must never drive a motor to full.
        JoyInput.rumble_enabled = false;
        output = Play("TitleScreen", script);
        Assert.DoesNotContain("motor0=1", output);
    }

    [Fact]
    public void EnvironmentPresetWrittenAndFaderMovesToNextPhase()
    {
        Play("TitleScreen", "wait 0.1\n");
        var setter = UnityEngine.Object.FindObjectOfType<EnvironmentSetter>();
        Assert.Equal("day", setter.dat.name);
        Assert.Equal(setter.dat.water.color, setter.watermaterial.GetColor("_Color"));
        Assert.Equal(setter.dat.fog.color, RenderSettings.fogColor);

        // No script here: the world scene is started directly so frames can be stepped and the
        // fader read between them.
        Scenes.RegisterAll();
        Host.Start("WorldExplore");
        Host.Frame();
        var fader = UnityEngine.Object.FindObjectOfType<EnvironmentFader>();
        Color start = fader.watermaterial.GetColor("_Color");
        for (int i = 0; i < 12 * 60; i++) Host.Frame();
        Color end = fader.watermaterial.GetColor("_Color");
        var night = EnvironmentManager.EnvironmentDat.LoadFromString(fader.phases1[1].text).water.color;
        Assert.Equal(1, fader.timeofday);
        // After 720 frames, timeofday has reached phase 1, and the water's blue channel is closer
        // to the night preset than when it began.
        Assert.True(Mathf.Abs(end.b - night.b) < Mathf.Abs(start.b - night.b));
    }

    [Fact]
    public void SeaRecentresUnderCameraAndPropMoves()
    {
        Play("TitleScreen", "wait 1\n");
        Assert.Equal(1f, GameObject.Find("Prop").transform.position.x, 1);

        Scenes.RegisterAll();
        Host.Start("WorldExplore");
        Host.Frame();
        var cam = Camera.main;
        // Disabled, CameraTrack cannot pull the camera back behind the player before the sea reads
        // its position.
        cam.GetComponent<CameraTrack>().enabled = false;
        cam.transform.position = new Vector3(130, 10, 70);
        Host.Frame();
        var sea = UnityEngine.Object.FindObjectOfType<SeaCenter>().transform.position;
        // With the camera at x 130, z 70, the sea sits at x 120, z 60 rather than exactly beneath
        // it.
        Assert.Equal(new Vector3(120, -2.408858f, 60), sea);
    }
}
