using System.Collections.Generic;
using System.IO;

/// <summary>
/// The world: every island's level, where it lies, where it is entered, and the world state made
/// from them (see the format at the top of GameState.cs).
/// </summary>
public class MetaGameState
{
    public GameState gamestate;
    public List<string> islandnames = new List<string>();
    public StringDictionary<GameState> islands = new StringDictionary<GameState>();
    public StringDictionary<Coord> offsets = new StringDictionary<Coord>();
    public StringDictionary<KeyValuePair<Coord, Direction>> playerpositions = new StringDictionary<KeyValuePair<Coord, Direction>>();
    public StringDictionary<List<KeyValuePair<Coord, int>>> treedat = new StringDictionary<List<KeyValuePair<Coord, int>>>();
    public StringDictionary<bool> templedat = new StringDictionary<bool>();
    public Coord startpos;

    /// <summary>
    /// Reads the world file at path (relative to the current directory, the folder holding Assets).
    /// makeworld also builds gamestate: each island at its offset and the player at startpos facing
    /// North.
    /// </summary>
    public static MetaGameState LoadFromPath(string path, bool editor, bool makeworld)
    {
        var meta = new MetaGameState();
        meta.Parse(File.ReadAllText(path));
        if (makeworld) meta.gamestate = GameState.Load(meta.WorldText(), meta, editor);
        return meta;
    }

    void Parse(string text)
    {
        string name = null;
        var level = new System.Text.StringBuilder();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("//")) continue;
            string[] t = line.Split(' ');
            if (t[0] == "level")
            {
                name = t[1];
                level.Clear();
                islandnames.Add(name);
                offsets[name] = Coord.Zero;
                treedat[name] = new List<KeyValuePair<Coord, int>>();
            }
            else if (t[0] == "end")
            {
                GameState gs = GameState.Load(level.ToString(), this, false);
                islands[name] = gs;
                foreach (Entity e in gs.entities)
                {
                    if (e.type == EntType.tree) treedat[name].Add(new KeyValuePair<Coord, int>(e.pos, e.dat == "1" ? 1 : 0));
                }
                name = null;
            }
            else if (t[0] == "startpos") startpos = GameState.ParseCoord(t, 1);
            else if (t[0] == "offset") offsets[name] = GameState.ParseCoord(t, 1);
            else if (t[0] == "start") playerpositions[name] = new KeyValuePair<Coord, Direction>(GameState.ParseCoord(t, 1), GameState.ParseDirection(t[4]));
            else if (t[0] == "temple") templedat[name] = true;
            else level.Append(line).Append('\n');
        }
    }

    string WorldText()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("overworld 1\n");
        foreach (string name in islandnames)
        {
            Coord o = offsets[name];
            sb.Append("island " + o.x + " " + o.y + " " + o.z + " None dat=" + name + " ts=" + islands[name].tileset + "\n");
        }
        sb.Append("player " + startpos.x + " " + startpos.y + " " + startpos.z + " North ext=1\n");
        return sb.ToString();
    }
}
