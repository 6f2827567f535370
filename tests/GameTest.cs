using System;
using System.IO;
using UnityEngine;

// What the tests that play the game share: a temporary folder for the prefs and the saves, the
// folder holding Assets/ as the current directory, and input scripts played through the example.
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
}
