using System;
using System.IO;
using UnityEngine;

// What the tests that play the game share: a temporary folder for the prefs and the saves, the
// folder holding Assets/ as the current directory, input scripts played through the example, and
// keys played on a GameState alone as Game drives it.
public abstract class GameTest : IDisposable
{
    readonly string dir;

    protected GameTest()
    {
        dir = Path.Combine(Path.GetTempPath(), "gametest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("PLAYERPREFS_PATH", Path.Combine(dir, "prefs.txt"));
        SaveGame.PersistentDataPath = Path.Combine(dir, "saves");
        SaveGame.slot = 0;
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "Assets"))) root = Path.GetDirectoryName(root);
        Directory.SetCurrentDirectory(root);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    protected static string Play(string scene, string script)
    {
        var output = new StringWriter();
        Example.Run(scene, new StringReader(script), output);
        return output.ToString().Replace("\r\n", "\n");
    }

    // Words: U D L R the arrow keys, Z undo, X the R key (restart), E Escape, each pressed and then
    // 0.7 s waited; wN waits N s; any other word is a script command with '_' for its spaces.
    protected static string Keys(string words)
    {
        var script = new StringWriter();
        foreach (string w in words.Split(' '))
        {
            string key = w == "U" ? "UpArrow" : w == "D" ? "DownArrow" : w == "L" ? "LeftArrow" :
                w == "R" ? "RightArrow" : w == "Z" ? "Z" : w == "X" ? "R" : w == "E" ? "Escape" : null;
            if (key != null) script.Write("press " + key + "\nwait 0.7\n");
            else if (w[0] == 'w') script.Write("wait " + w.Substring(1) + "\n");
            else script.Write(w.Replace('_', ' ') + "\n");
        }
        return script.ToString();
    }

    protected static GameState State()
    {
        return UnityEngine.Object.FindObjectOfType<Game>().gamestate;
    }

    protected static MetaGameState World()
    {
        return MetaGameState.LoadFromPath("Assets/Generated/Merged/merged", false, true);
    }

    // ProcessInput, then ContinueAutomatic until nothing moves; true when the input was claimed.
    protected static bool Press(GameState gs, Direction d)
    {
        bool claimed = gs.ProcessInput(d);
        for (int i = 0; i < 100 && gs.Moving(); i++) gs.ContinueAutomatic();
        return claimed;
    }

    // Letters U D L R pressed in turn (spaces ignored).
    protected static void Keys(GameState gs, string keys)
    {
        foreach (char k in keys.Replace(" ", ""))
            Press(gs, k == 'U' ? Direction.North : k == 'D' ? Direction.South : k == 'L' ? Direction.West : Direction.East);
    }
}
