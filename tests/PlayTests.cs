using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The island jobs (play an island; the fork, ladders, pedestals and trees), each played from a
// new game in WorldExplore with an input script, as the example joins the code.
public class PlayTests : GameTest
{
    static string Play(string words)
    {
        return Play("WorldExplore", Keys(words));
    }

    static Entity[] Sausages()
    {
        return State().entities.Where(e => e.type == EntType.sausage).ToArray();
    }

    const string Beach = "w1 U U w6";       // walk north onto the beach's start: entered
    const string Glacier = "w1 R R R w6";   // turn east, walk twice: entered
    const string Temple = "w1 L L L w6";    // turn west, walk twice: entered
    const string Orchard = "w1 R D D D w6"; // turn twice to face south, walk twice: entered

    [Fact]
    public void EnteringAnIslandShowsItsNameSinksTheOthersAndWakesItsSausage()
    {
        string output = Play(Beach);
        Assert.Contains("text UI/LevelName: Sandy Shore\n", output);
        var gs = State();
        Assert.False(gs.overworld);
        Assert.Equal("beach", gs.pushtargetlevel);
        Assert.All(gs.dynamicentities.Where(e => e.type == EntType.island && e.dat != "beach"), i => Assert.True(i.Top() < -3));
        Assert.Null(GameObject.Find("home"));
        Assert.Equal(new Coord(-1, -4, 0), Assert.Single(Sausages()).pos);
        Assert.NotNull(GameObject.Find("sausage"));
    }

    [Fact]
    public void PushingTwoSausagesOntoTheGrillsCooksThemAndWins()
    {
        string output = Play(Glacier + " R R R w1 dump");
        Assert.True(State().Won());
        Assert.All(Sausages(), s => Assert.Equal(85, s.cookdata));
        Assert.Equal(2, output.Split('\n').Count(l => l.Contains("_Cook0=1 _Cook1=1 _Cook2=1 _Cook3=1")));
        Assert.NotNull(GameObject.Find("SigilGhost"));
    }

    [Fact]
    public void RollingIntoTheSeaLoses()
    {
        string output = Play(Beach + " U U U w1");
        Assert.Contains("text UI/ScreenText/Text: A sausage fell into the sea\\n\\nR to Restart\\n\\nZ to Undo\\n\\nEsc to Leave", output);
    }

    [Fact]
    public void UndoRestartAndEscapeStepBackRestartAndLeave()
    {
        // Two pushes, one undo: the player and the sausage are a step back.
        Play(Beach + " U U Z w0.5");
        Assert.Equal(new Coord(0, -3, 0), State().player.pos);
        Assert.Equal(new Coord(-1, -5, 0), Sausages()[0].pos);
        Assert.Equal("beach", GameObject.Find("Ghost").transform.parent.name);

        // Held, undo repeats: both pushes are undone.
        Play(Beach + " U U hold_Z_0.2 w0.5");
        Assert.Equal(new Coord(0, -2, 0), State().player.pos);
        Assert.Equal(new Coord(-1, -4, 0), Sausages()[0].pos);

        // R puts the island back as entered, the sausage raw.
        Play(Beach + " U U X w1");
        Assert.Equal(new Coord(0, -2, 0), State().player.pos);
        Assert.Equal(0, Sausages()[0].cookdata);

        // Escape returns to the world, a step before the island.
        Play(Beach + " U E w2");
        Assert.True(State().overworld);
        Assert.Equal(new Coord(0, -1, 0), State().player.pos);
        Assert.Empty(Sausages());
        Assert.NotNull(GameObject.Find("home"));
    }

    [Fact]
    public void SandTakesFootprintsThatFade()
    {
        Play("w1 U press_UpArrow w0.6");
        var print = UnityEngine.Object.FindObjectOfType<FootprintFader>();
        Assert.Matches("footprint_sand_", print.name);
        float alpha = print.GetComponent<Renderer>().material.GetColor("_TintColor").a;
        for (int i = 0; i < 12; i++) Host.Frame();
        Assert.True(print.GetComponent<Renderer>().material.GetColor("_TintColor").a < alpha);
        for (int i = 0; i < 30; i++) Host.Frame();
        Assert.Null(UnityEngine.Object.FindObjectOfType<FootprintFader>());
    }

    [Fact]
    public void CameraFollowsShakesAsIslandsSinkAndFilmsAPan()
    {
        // As the islands start to sink the camera is shaken off its height; then it settles
        // behind the player.
        Play("w1 U press_UpArrow");
        float shake = 0;
        for (int i = 0; i < 20; i++)
        {
            Host.Frame();
            shake = Mathf.Max(shake, Mathf.Abs(Camera.main.transform.position.y - 10));
        }
        Assert.True(shake > 0.05f);
        for (int i = 0; i < 6 * 60; i++) Host.Frame();
        Vector3 behind = GameObject.Find("player").transform.position + new Vector3(0, 10, -8);
        Assert.True((Camera.main.transform.position - behind).magnitude < 0.01f);

        // Recording circles the player, writes an image a frame and stops by itself.
        string pans = Path.Combine("pans", "WorldExplore_");
        try
        {
            Play("w1 record w0.5");
            Vector3 off = Camera.main.transform.position - GameObject.Find("player").transform.position;
            Assert.Equal(6f, off.y, 3);
            Assert.Equal(10f, Mathf.Sqrt(off.x * off.x + off.z * off.z), 3);
            Assert.True(off.x < -1);
            for (int i = 0; i < 400; i++) Host.Frame();
            Assert.Equal(399, Directory.GetFiles(pans, "*.png").Length);
            Assert.True(File.Exists(Path.Combine(pans, "0399.png")));
            Assert.False(Camera.main.GetComponent<RotateFilm>().record);
            Assert.Equal(1f, Time.timeScale);
        }
        finally
        {
            if (Directory.Exists(pans)) Directory.Delete(pans, true);
            if (Directory.Exists("pans") && !Directory.EnumerateFileSystemEntries("pans").Any()) Directory.Delete("pans");
        }
    }

    [Fact]
    public void ForkSticksDragsPivotsAndComesOut()
    {
        // Stuck in the sausage's end; backing up drags it; south again, then east swings it round
        // the player onto the grill; backing away leaves it stuck there and pulls the fork out.
        string output = Play(Orchard + " D dump U dump D R dump L");
        string[] dumps = output.Split(new[] { "dump Level " }, StringSplitOptions.None);
        Assert.Contains("dump models/fork (0.5, 0, -4.5)", dumps[1]);
        Assert.Contains("dump models/sausage (0.5, 0, -3.5)", dumps[2]);
        Assert.Contains("dump models/player (0.5, 0, -2.5)", dumps[2]);
        Assert.Contains("dump models/fork (1.5, 0, -3.5)", dumps[3]);
        var gs = State();
        Assert.Null(gs.fork);
        Assert.True(gs.player.Extended());
        Assert.Equal(new Coord(-1, 3, 0), gs.player.pos);
        var s = Assert.Single(Sausages());
        Assert.Equal(new Coord(1, 3, 0), s.pos);
        Assert.Equal(Direction.East, s.direction);
        Assert.Equal(17, s.cookdata);
    }

    [Fact]
    public void ForkLostWithAFallingSausageIsTakenBack()
    {
        // Pushed south along its length, the sausage drops onto the low shelf with the fork.
        Play(Orchard + " D D D D w1");
        var gs = State();
        Assert.Equal(-1, gs.fork.pos.z);
        Assert.False(gs.player.Laden());
        Assert.False(gs.player.Extended());

        // Walking on into it takes the fork back.
        Play(Orchard + " D D D D D w1");
        gs = State();
        Assert.Null(gs.fork);
        Assert.True(gs.player.Extended());
    }

    [Fact]
    public void LadderIsClimbedUpAndDown()
    {
        string output = Play(Temple + " D D L L L L L L L w1 dump R w1");
        Assert.Contains("dump models/player (-7.5, 1, -1.5)", output);
        Assert.Equal(new Coord(-7, 1, 0), State().player.pos);
    }

    [Fact]
    public void PedestalBriefingShowsAndHides()
    {
        string output = Play(Temple + " dump D w2");
        Assert.Contains("text UI/Briefing: Cook every side of every sausage once.", output);
        Assert.Contains("dump UI/Briefing ", output);
        Assert.Null(GameObject.Find("Briefing"));
    }

    [Fact]
    public void TreeShedsPetalsAndNothingMoves()
    {
        Play(Orchard + " L L w1");
        Assert.True(GameObject.Find("Petals").GetComponent<ParticleSystem>().emitted > 0);
        Assert.Equal(new Coord(0, 2, 0), State().player.pos);
        Assert.Equal(new Coord(0, 4, 0), Sausages()[0].pos);
    }
}
