using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The progress jobs, each played through the example with an input script: leaving a
// won island, the save slots, the escape menu and the ending.
public class ProgressTests : GameTest
{
    // A save of the world after the given islands' key scripts, played on the state alone.
    static string SaveAfter(string keys)
    {
        var gs = World().gamestate;
        Keys(gs, keys);
        return gs.Save();
    }

    static void WriteSave(long time, int count, string island, string text)
    {
        File.WriteAllText(SaveGame.SlotPath(SaveGame.slot) + "/" + time + "_" + count + "_" + island + ".sav", text);
    }

    const string Beach = "UUUUDD";

    [Fact]
    public void SolvedIslandIsLeftEatenAndSavedInTheChosenSlot()
    {
        // Slot 2, then the beach: enter, two rolls onto the grill, back onto the exit.
        string output = Play("ProfileSelect", "wait 0.3\npress RightArrow\npress Space\nwait 3.5\n" +
            Keys("U U w10 U U D D w15") + "dump\n");
        var gs = State();
        Assert.Equal(new[] { "beach" }, gs.levelcompleted);
        Assert.Equal(1, gs.sausagescooked);
        Assert.True(gs.overworld);
        Assert.All(gs.entities.Where(e => e.type == EntType.island), e => Assert.Equal(gs.metagame.offsets[e.dat], e.pos));
        // A raw copy lies where the coffin was, and the coffin is gone.
        Assert.Contains("dump models/sausage/zCylinder2 (-0.5, 0, 3.5) material sausage (Instance) _Cook0=0", output);
        Assert.DoesNotContain("SausageCoffinbeach", output);
        Assert.Single(Directory.GetFiles(SaveGame.SlotPath(1), "*_1_beach.sav"));
        Assert.Null(GameObject.Find("Suicide"));
    }

    [Fact]
    public void ProfileSelectShowsTheNewCountAndContinuesFromTheSave()
    {
        SaveGame.slot = 1;
        WriteSave(1700000000, 1, "beach", SaveAfter(Beach));
        string output = Play("ProfileSelect", "wait 0.3\npress Space\nwait 3.5\ndump\n");
        Assert.Contains("text SlotSelect/Slots/Slot2_selected/Slot2_d/sausagecount: 001\n", output);
        Assert.Contains("scene WorldExplore\n", output);
        Assert.Equal(new[] { "beach" }, State().levelcompleted);
        Assert.Equal(new Coord(0, -2, 0), State().player.pos);
        Assert.Null(GameObject.Find("Suicide"));
        // The temple's coffin uses the temple prefab.
        Assert.Contains("SausageCoffintemple_2 (-3.5, 0, 0.5) material SausageCoffinTemple\n", output);
    }

    [Fact]
    public void EscapeMenuContinuesLoadsAnOlderSaveAndQuits()
    {
        WriteSave(1700000000, 1, "beach", SaveAfter(Beach));
        WriteSave(1700000100, 3, "glacier", SaveAfter(Beach + "DDRRRRRRLLL"));

        Play("WorldExplore", "wait 1\npress Escape\nwait 0.3\npress Space\nwait 0.5\n");
        Assert.Null(GameObject.Find("EscMenu"));
        Assert.Equal(2, State().levelcompleted.Count);

        // Load: newest first; down to the older one and load it.
        string output = Play("WorldExplore", "wait 1\npress Escape\nwait 0.3\npress DownArrow\npress Space\nwait 0.3\n" +
            "press DownArrow\nwait 0.3\npress Space\nwait 1.5\n");
        Assert.Contains("Panel3/Count: 003\ntext EscMenu/LoadGame/Panel3/Island: Cold Shelf\n" +
            "text EscMenu/LoadGame/Panel4/Count: 001\ntext EscMenu/LoadGame/Panel4/Island: Sandy Shore\n", output);
        Assert.Contains("Panel3/Island: Sandy Shore\n", output.Substring(output.IndexOf("Panel4/Island")));
        Assert.Contains("1700000000_1_beach.sav\nscene WorldExplore\n", output);
        Assert.Equal(new[] { "beach" }, State().levelcompleted);

        output = Play("WorldExplore", "wait 1\npress Escape\nwait 0.3\npress UpArrow\npress Space\nwait 1.5\n");
        Assert.Contains("scene TitleScreen\n", output);
    }

    [Fact]
    public void EveryIslandDoneAndTheWorldCookedTheEndingLeadsToTheCredits()
    {
        WriteSave(1700000000, 5, "orchard", SaveAfter(Beach + "DDRRRRRRLLL LLULLLLLRR RRDDDDRLDDDRRRUULLUUU"));
        string output = Play("WorldExplore", Keys("w1 R D D R w6 L D D D R R R U U L L U U U U U L L L L L " +
            "R R R R U R R R R R R L L L L L U U U U U w6 D D D D w80"));
        Assert.Contains("scene CreditsScene\n", output);
    }

    [Fact]
    public void LeavingAnUnsolvedIslandCompletesAndSavesNothing()
    {
        Play("WorldExplore", Keys("w1 U U w10 U") + "press Escape\nwait 12\n");
        var gs = State();
        Assert.True(gs.overworld);
        Assert.Empty(gs.levelcompleted);
        Assert.NotNull(GameObject.Find("SausageCoffinbeach_0"));
        Assert.Empty(Directory.GetFiles(SaveGame.SlotPath(0)));
    }

    [Fact]
    public void BurntWorldSausageLoses()
    {
        WriteSave(1700000000, 1, "beach", SaveAfter(Beach));
        // Roll the beach's world copy onto the hot grill, then drag it along the grill with the fork.
        string output = Play("WorldExplore", Keys("w1 U w8 R R R U U U L L L w1"));
        Assert.Contains("text UI/ScreenText/Text: A sausage is burnt\\n\\nR to Restart", output);
        Assert.Equal("A sausage is burnt", State().Lost());
    }
}
