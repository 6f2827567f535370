// The text of a state: level data, the world file (see MetaGameState), save files and undo
// snapshots all use it. One item a line, tokens split by single spaces; empty lines and lines
// starting with "//" are skipped.
//
//   TYPE x y z DIR [key=value ...]
//       An entity: TYPE an EntType name, x y z its cell (x east, y south, z up), DIR a Direction
//       name (its facing; a sausage lies over its cell and the next one that way). Keys:
//         dat    a word: an island's name, a pedastal's briefing key, "1" for a red tree
//         level  the island a sausage belongs to (none: a world sausage)
//         ts tn  tileset and tile number (a block's look, sound and footprints; a sausage with
//                ts other than 0 has the temple look)
//         cook   a sausage's cooked sides, two bits a side (see Entity); rot 0/1 which long
//                side is down; pivot=1 its halves have swapped ends
//         ext=1  the player holds the fork out
//         stuck=x,y,z   fastened to the sausage lying at that cell (player, fork)
//       An island (dat = its name) brings the blocks of the metagame's level of that name,
//       placed at the island's cell; they are not written.
//   NAME VALUE
//       A value of the state, the rest of the line: overworld, returning, won,
//       haveevercookedall (0/1), pushtargetlevel, sausagescooked, levelcompleted (names joined
//       by ','), exit (x,y,z,DIR, the island's exit cell and facing), tileset, musicseed,
//       displayname.
//
// Example, a level: a sausage lying east-west north of the player, with a grill beyond it.
//   tileset 1
//   blank 0 0 -1 None ts=1
//   grill 0 -1 -1 None
//   sausage 0 -1 0 East
//   player 0 1 0 North ext=1
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// The state of a level or of the world, and the rules that move it.
/// </summary>
public class GameState
{
    public struct BakStruct
    {
        public string text;

        public static bool operator ==(BakStruct a, BakStruct b)
        {
            return a.text == b.text;
        }

        public static bool operator !=(BakStruct a, BakStruct b)
        {
            return a.text != b.text;
        }

        public override bool Equals(object o)
        {
            return o is BakStruct && ((BakStruct)o).text == text;
        }

        public override int GetHashCode()
        {
            return text == null ? 0 : text.GetHashCode();
        }
    }

    const int SinkDepth = 20;
    const int StaticIds = 100000;

    public static bool shoulddespawnstarts;
    public static Coord shouldredrawcoffins = Coord.Invalid;

    public MetaGameState metagame;
    public List<Entity> entities = new List<Entity>();
    public List<Entity> dynamicentities = new List<Entity>();
    public IntDictionary<Entity> dynamicentityindex = new IntDictionary<Entity>();
    IntDictionary<Entity> staticindex = new IntDictionary<Entity>();
    Dictionary<Coord, Entity> staticat = new Dictionary<Coord, Entity>();
    Dictionary<Coord, Entity> dynamicat = new Dictionary<Coord, Entity>();
    int nextid;

    public Entity player;
    public Entity fork;
    public List<Movement> movements = new List<Movement>();
    public Dictionary<int, Direction> moveattempts = new Dictionary<int, Direction>();

    // State values (written in the text).
    public bool overworld;
    public bool returning;
    public bool won;
    public bool haveevercookedall;
    public string pushtargetlevel = string.Empty;
    public int sausagescooked;
    public List<string> levelcompleted = new List<string>();
    public Coord exitPos = Coord.Invalid;
    public Direction exitDir = Direction.None;
    public bool exitUp = true;
    public Entity exitAttachment;
    public int tileset;
    public int musicseed;
    public string displayname = string.Empty;

    // The tick.
    public int pushestotry;
    public int donelowering;
    public bool waslowering;
    public bool entitiesspawned;
    public bool recalccoastsplashes;
    public bool sausagelost;
    public int ashStepCount;
    public int oldAshStepCount;
    Direction turnfrom = Direction.None;
    int forkreturn;
    List<Movement> chain = new List<Movement>();

    // Effect outputs, read and cleared by Game each tick.
    public List<Coord> sparks = new List<Coord>();
    public List<Coord> smokes = new List<Coord>();
    public List<Coord> splashes = new List<Coord>();
    public List<Coord> landingPuffs = new List<Coord>();
    public List<Coord> petals = new List<Coord>();
    public List<int> petaltypes = new List<int>();
    public List<Coord> sausageexplosions = new List<Coord>();
    public List<Direction> sausagedirs = new List<Direction>();
    public List<Coord> worldsausagespawns = new List<Coord>();
    public List<Direction> worldsausagespawndirs = new List<Direction>();
    public int anyrolls;
    public int anydrags;
    public int anylandings;
    public int anyforklandings;
    public int anyislandmoves;
    public int playerwalk;
    public int playerbackpedal;
    public int playerturn;
    public int playerclimbdownland;
    public bool playerclimbup;
    public bool doouch;
    public bool startedfalling;
    public bool startedrising;
    public bool forksfx;
    public bool unforksfx;
    public bool attachforksfx;
    public bool detatchforksfx;
    public bool drownsfx;
    public bool addfork;
    public bool forkfork;
    public bool regenfork;

    // ---------------------------------------------------------------- text

    public static GameState Load(string text, MetaGameState metagame, bool editor)
    {
        var gs = new GameState();
        gs.metagame = metagame;
        gs.Parse(text);
        return gs;
    }

    public static Coord ParseCoord(string[] t, int i)
    {
        return new Coord(ParseUtils.IntParseFast(t[i]), ParseUtils.IntParseFast(t[i + 1]), ParseUtils.IntParseFast(t[i + 2]));
    }

    public static Direction ParseDirection(string s)
    {
        return (Direction)System.Enum.Parse(typeof(Direction), s);
    }

    void Parse(string text)
    {
        entities.Clear();
        dynamicentities.Clear();
        movements.Clear();
        chain.Clear();
        forkreturn = 0;
        levelcompleted.Clear();
        player = null;
        fork = null;
        nextid = 0;
        overworld = returning = won = haveevercookedall = false;
        pushtargetlevel = string.Empty;
        sausagescooked = 0;
        exitPos = Coord.Invalid;
        exitDir = Direction.None;
        var stuck = new Dictionary<Entity, Coord>();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("//")) continue;
            int sp = line.IndexOf(' ');
            string key = sp < 0 ? line : line.Substring(0, sp);
            string value = sp < 0 ? string.Empty : line.Substring(sp + 1);
            EntType type;
            if (System.Enum.TryParse(key, out type) && !key.All(char.IsDigit))
            {
                ParseEntity(type, line.Split(' '), stuck);
                continue;
            }
            switch (key)
            {
                case "overworld": overworld = value == "1"; break;
                case "returning": returning = value == "1"; break;
                case "won": won = value == "1"; break;
                case "haveevercookedall": haveevercookedall = value == "1"; break;
                case "pushtargetlevel": pushtargetlevel = value; break;
                case "sausagescooked": sausagescooked = ParseUtils.IntParseFast(value); break;
                case "levelcompleted": levelcompleted.AddRange(value.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)); break;
                case "tileset": tileset = ParseUtils.IntParseFast(value); break;
                case "musicseed": musicseed = ParseUtils.IntParseFast(value); break;
                case "displayname": displayname = value; break;
                case "exit":
                    string[] x = value.Split(',');
                    exitPos = ParseCoord(x, 0);
                    exitDir = ParseDirection(x[3]);
                    break;
            }
        }

        // An island brings its level's blocks.
        foreach (Entity isl in dynamicentities.ToList())
        {
            GameState level;
            if (isl.type != EntType.island || metagame == null || !metagame.islands.TryGetValue(isl.dat, out level)) continue;
            foreach (Entity b in level.entities)
            {
                if (!Utility.Static(b.type)) continue;
                Entity c = b.Copy();
                c.pos = b.pos + isl.pos;
                c.owner = isl.id;
                Add(c);
            }
        }
        BuildBoxes();
        foreach (var kv in stuck)
        {
            Entity s;
            if (dynamicat.TryGetValue(kv.Value, out s)) kv.Key.stuckto = s.id;
        }
    }

    void ParseEntity(EntType type, string[] t, Dictionary<Entity, Coord> stuck)
    {
        var e = new Entity();
        e.type = type;
        e.pos = ParseCoord(t, 1);
        e.direction = ParseDirection(t[4]);
        for (int i = 5; i < t.Length; i++)
        {
            int eq = t[i].IndexOf('=');
            if (eq < 0) continue;
            string k = t[i].Substring(0, eq);
            string v = t[i].Substring(eq + 1);
            switch (k)
            {
                case "dat": e.dat = v; break;
                case "level": e.level = v; break;
                case "ts": e.tileset = ParseUtils.IntParseFast(v); break;
                case "tn": e.tilenum = ParseUtils.IntParseFast(v); break;
                case "cook": e.cookdata = ParseUtils.IntParseFast(v); break;
                case "rot": e.rot = ParseUtils.IntParseFast(v); break;
                case "pivot": e.pivot = v == "1"; break;
                case "ext": e.extended = v == "1"; break;
                case "stuck": stuck[e] = ParseCoord(v.Split(','), 0); break;
            }
        }
        Add(e);
    }

    Entity Add(Entity e)
    {
        e.state = this;
        e.movement = null;
        if (Utility.Static(e.type))
        {
            e.id = StaticIds + entities.Count;
        }
        else
        {
            e.id = nextid++;
            dynamicentities.Add(e);
            if (e.type == EntType.player) player = e;
            if (e.type == EntType.fork) fork = e;
        }
        entities.Add(e);
        return e;
    }

    void Remove(Entity e)
    {
        entities.Remove(e);
        dynamicentities.Remove(e);
        if (e == fork) fork = null;
        if (e == player) player = null;
        BuildBoxes();
    }

    /// <summary>
    /// The state as text (see the top of this file); the same text exactly when the state is the
    /// same.
    /// </summary>
    public string Save()
    {
        var sb = new StringBuilder();
        sb.Append("overworld ").Append(overworld ? 1 : 0).Append('\n');
        sb.Append("returning ").Append(returning ? 1 : 0).Append('\n');
        sb.Append("won ").Append(won ? 1 : 0).Append('\n');
        sb.Append("haveevercookedall ").Append(haveevercookedall ? 1 : 0).Append('\n');
        sb.Append("pushtargetlevel ").Append(pushtargetlevel).Append('\n');
        sb.Append("sausagescooked ").Append(sausagescooked).Append('\n');
        sb.Append("levelcompleted ").Append(string.Join(",", levelcompleted)).Append('\n');
        if (exitPos != Coord.Invalid)
            sb.Append("exit ").Append(exitPos.ToString()).Append(',').Append(exitDir).Append('\n');
        sb.Append("tileset ").Append(tileset).Append('\n');
        sb.Append("musicseed ").Append(musicseed).Append('\n');
        sb.Append("displayname ").Append(displayname).Append('\n');
        var lines = new List<string>();
        foreach (Entity e in entities)
        {
            if (e.owner >= 0) continue;
            var l = new StringBuilder();
            l.Append(e.type).Append(' ').Append(e.pos.x).Append(' ').Append(e.pos.y).Append(' ').Append(e.pos.z).Append(' ').Append(e.direction);
            if (e.dat.Length > 0) l.Append(" dat=").Append(e.dat);
            if (e.level.Length > 0) l.Append(" level=").Append(e.level);
            if (e.tileset != 0) l.Append(" ts=").Append(e.tileset);
            if (e.tilenum != 0) l.Append(" tn=").Append(e.tilenum);
            if (e.cookdata != 0) l.Append(" cook=").Append(e.cookdata);
            if (e.rot != 0) l.Append(" rot=").Append(e.rot);
            if (e.pivot) l.Append(" pivot=1");
            if (e.extended) l.Append(" ext=1");
            Entity s = e.LadenTarget();
            if (s != null) l.Append(" stuck=").Append(s.pos.ToString());
            lines.Add(l.ToString());
        }
        lines.Sort(System.StringComparer.Ordinal);
        foreach (string l in lines) sb.Append(l).Append('\n');
        return sb.ToString();
    }

    public BakStruct TakeUndoSnapshot()
    {
        var b = new BakStruct();
        b.text = Save();
        return b;
    }

    /// <summary>
    /// Puts the state of a snapshot back; moves in progress and effects are dropped.
    /// </summary>
    public void RestoreSave(BakStruct bak, bool keepmetagame)
    {
        Parse(bak.text);
        ClearEffects();
        pushestotry = 0;
        donelowering = 0;
        waslowering = false;
        sausagelost = Lost().Length > 0;
    }

    void ClearEffects()
    {
        sparks.Clear(); smokes.Clear(); splashes.Clear(); landingPuffs.Clear();
        petals.Clear(); petaltypes.Clear(); sausageexplosions.Clear(); sausagedirs.Clear();
        worldsausagespawns.Clear(); worldsausagespawndirs.Clear();
        moveattempts.Clear();
        anyrolls = anydrags = anylandings = anyforklandings = anyislandmoves = 0;
        playerwalk = playerbackpedal = playerturn = playerclimbdownland = 0;
        playerclimbup = doouch = startedfalling = startedrising = false;
        forksfx = unforksfx = attachforksfx = detatchforksfx = drownsfx = false;
        addfork = forkfork = regenfork = false;
    }

    /// <summary>
    /// Rebuilds the cell and id indexes from the entities.
    /// </summary>
    public void BuildBoxes()
    {
        staticat.Clear();
        dynamicat.Clear();
        staticindex.Clear();
        dynamicentityindex.Clear();
        foreach (Entity e in entities)
        {
            if (Utility.Static(e.type))
            {
                staticat[e.pos] = e;
                staticindex[e.id] = e;
                continue;
            }
            dynamicentityindex[e.id] = e;
            if (e.type == EntType.player) dynamicat[e.pos] = e;
            else if (e.type == EntType.sausage)
            {
                dynamicat[e.pos] = e;
                dynamicat[e.pos + e.direction] = e;
            }
        }
    }

    // ---------------------------------------------------------------- queries

    /// <summary>
    /// What fills cell c: a player or sausage, else (when statics) a block. A fork lies inside its
    /// sausage and is never returned.
    /// </summary>
    public Entity EntAt(Coord c, bool statics, bool onlystatics)
    {
        Entity e;
        if (!onlystatics && dynamicat.TryGetValue(c, out e)) return e;
        if (statics && staticat.TryGetValue(c, out e)) return e;
        return null;
    }

    public Entity FromID(int id)
    {
        Entity e;
        if (staticindex.TryGetValue(id, out e)) return e;
        return FromIDDynamic(id);
    }

    public Entity FromIDDynamic(int id)
    {
        Entity e;
        if (dynamicentityindex.TryGetValue(id, out e)) return e;
        return null;
    }

    /// <summary>
    /// What e rests on (under either half of a sausage), or null.
    /// </summary>
    public Entity Floor(Entity e, bool statics)
    {
        if (e == null) return null;
        foreach (Coord c in Cells(e))
        {
            Entity f = Solid(c + Direction.Down, e);
            if (f != null && (!statics || Utility.Static(f.type))) return f;
        }
        return null;
    }

    /// <summary>
    /// Like Floor, but a block of an island gives the island.
    /// </summary>
    public Entity Footing(Entity e)
    {
        Entity f = Floor(e, false);
        if (f != null && f.owner >= 0) return FromIDDynamic(f.owner);
        return f;
    }

    public Direction PedastalAt(Coord c)
    {
        Entity e;
        if (staticat.TryGetValue(c, out e) && e.type == EntType.pedastal) return e.direction;
        return Direction.None;
    }

    public Entity PedastalAt(Coord[] cells, out Direction dir, out Coord cell)
    {
        foreach (Coord c in cells)
        {
            Entity e;
            if (staticat.TryGetValue(c, out e) && e.type == EntType.pedastal)
            {
                dir = e.direction;
                cell = c;
                return e;
            }
        }
        dir = Direction.None;
        cell = Coord.Invalid;
        return null;
    }

    public Direction LadderAt(Coord c)
    {
        Entity e;
        if (staticat.TryGetValue(c, out e) && e.type == EntType.ladder) return e.direction;
        return Direction.None;
    }

    public bool LevelCompleted(string name)
    {
        return levelcompleted.Contains(name);
    }

    public bool bbqsOn()
    {
        return overworld && !returning;
    }

    /// <summary>
    /// 0 none, 1 sand, 2 snow, 3 ash (a grill while the grills are off). disp is the offset of the
    /// island owning the block at c, modelindex its id (-1: none).
    /// </summary>
    public int FootprintTypeAt(Coord c, int tileset, out Coord disp, out int modelindex)
    {
        disp = Coord.Zero;
        modelindex = -1;
        Entity b;
        if (!staticat.TryGetValue(c, out b)) return 0;
        Entity isl = b.owner >= 0 ? FromIDDynamic(b.owner) : null;
        if (isl != null)
        {
            disp = isl.pos;
            modelindex = isl.id;
        }
        if (b.type == EntType.grill) return bbqsOn() ? 0 : 3;
        if (b.type == EntType.blank && (b.tileset == 1 || b.tileset == 2)) return b.tileset;
        return 0;
    }

    public void CalcBBQAshSteps()
    {
        oldAshStepCount = ashStepCount;
        Coord disp;
        int index;
        if (player != null && FootprintTypeAt(player.pos + Direction.Down, tileset, out disp, out index) == 3) ashStepCount = 4;
    }

    /// <summary>
    /// The sea cells (height -2) beside blocks at height -1.
    /// </summary>
    public void CalcCoast(List<Coord> list)
    {
        list.Clear();
        foreach (Entity b in entities)
        {
            if (!Utility.Static(b.type) || b.pos.z != -1) continue;
            foreach (Direction d in Horizontals)
            {
                Coord n = b.pos + d;
                if (staticat.ContainsKey(n)) continue;
                Coord sea = new Coord(n.x, n.y, -2);
                if (!list.Contains(sea)) list.Add(sea);
            }
        }
    }

    public void CalcBBQPositions(List<Coord> list)
    {
        list.Clear();
        foreach (Entity b in entities)
        {
            if (b.type == EntType.grill) list.Add(b.pos);
        }
    }

    static readonly Direction[] Horizontals = { Direction.North, Direction.East, Direction.South, Direction.West };

    // ---------------------------------------------------------------- win and loss

    /// <summary>
    /// The sausages that count now: on an island those of its level, in the world the world's.
    /// </summary>
    List<Entity> LiveSausages()
    {
        string owner = overworld ? string.Empty : pushtargetlevel;
        return entities.Where(e => e.type == EntType.sausage && e.level == owner).ToList();
    }

    /// <summary>
    /// Empty while all is well, else why the game is lost.
    /// </summary>
    public string Lost()
    {
        if (pushestotry != 0) return string.Empty;
        if (player != null && player.pos.z <= -2) return "You fell into the sea";
        var live = LiveSausages();
        foreach (Entity s in live)
        {
            if (s.pos.z <= -2) return "A sausage fell into the sea";
        }
        foreach (Entity s in live)
        {
            for (int i = 0; i < 4; i++)
            {
                if (s.Side(i / 2, i % 2) == 2) return "A sausage is burnt";
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// On an island: it has sausages and every side of every one is cooked once.
    /// </summary>
    public bool Won()
    {
        if (overworld || pushestotry != 0) return false;
        var live = LiveSausages();
        return live.Count > 0 && live.All(FullyCooked);
    }

    static bool FullyCooked(Entity s)
    {
        for (int i = 0; i < 4; i++)
        {
            if (s.Side(i / 2, i % 2) != 1) return false;
        }
        return true;
    }

    /// <summary>
    /// won: every island done and every world sausage cooked (in the world, at rest).
    /// </summary>
    public void CheckGameWon()
    {
        won = false;
        if (metagame == null || !overworld || pushestotry != 0 || metagame.playerpositions.Count == 0) return;
        foreach (string name in metagame.playerpositions.Keys)
        {
            if (!LevelCompleted(name)) return;
        }
        var live = LiveSausages();
        if (live.Count == 0 || !live.All(FullyCooked)) return;
        won = true;
        haveevercookedall = true;
    }

    // ---------------------------------------------------------------- the tick

    public bool Moving()
    {
        return movements.Count > 0 || pushestotry != 0;
    }

    public double MoveTickLength()
    {
        return 1.0;
    }

    public double MaxSpeed(bool playeronly)
    {
        double max = 0;
        foreach (Movement m in movements)
        {
            if ((!playeronly || m.target == player) && m.speed > max) max = m.speed;
        }
        return max;
    }

    /// <summary>
    /// What moves this tick besides the player (islands, falls, pushes).
    /// </summary>
    public List<Entity> OverWaterMovements()
    {
        var list = new List<Entity>();
        foreach (Movement m in movements)
        {
            if (m.target != player) list.Add(m.target);
        }
        return list;
    }

    IEnumerable<Coord> Cells(Entity e)
    {
        yield return e.pos;
        if (e.type == EntType.sausage) yield return e.pos + e.direction;
    }

    /// <summary>
    /// A player, sausage or block at c other than except.
    /// </summary>
    Entity Solid(Coord c, Entity except)
    {
        Entity e;
        if (dynamicat.TryGetValue(c, out e) && e != except) return e;
        if (staticat.TryGetValue(c, out e)) return e;
        return null;
    }

    /// <summary>
    /// The terrain sound number of the block at c: 1 sand, 2 snow, 19 a grill, else 13 and up by
    /// tileset.
    /// </summary>
    int SoundAt(Coord c)
    {
        Entity b;
        if (!staticat.TryGetValue(c, out b)) return 13;
        if (b.type == EntType.grill) return 19;
        if (b.tileset == 1 || b.tileset == 2) return b.tileset;
        return 13 + b.tileset % 8;
    }

    /// <summary>
    /// Starts a move of e of the given type, ending facing to.
    /// </summary>
    Movement Start(Entity e, Movement.MType type, Direction to)
    {
        var m = new Movement(e, type);
        m.to = to;
        movements.Add(m);
        e.movement = m;
        return m;
    }

    Movement Move(Entity e, Movement.MType type, Direction d)
    {
        Movement m = Start(e, type, e.direction);
        m.direction = d;
        m.translation = d != Direction.None;
        // A fork stuck in a sausage goes with it.
        if (fork != null && fork.stuckto == e.id && e.type == EntType.sausage)
        {
            Movement fm = Start(fork, type, fork.direction);
            fm.direction = d;
            fm.translation = m.translation;
        }
        return m;
    }

    Movement Turn(Entity e, Movement.MType type, Direction to, bool left)
    {
        Movement m = Start(e, type, to);
        m.rotation = true;
        m.direction = to;
        m.left = left;
        return m;
    }

    void Bump(Entity e, Direction d)
    {
        moveattempts[e.id] = d;
    }

    /// <summary>
    /// A tree at c sheds petals (0 red, 1 green).
    /// </summary>
    void Shake(Entity e)
    {
        if (e == null || e.type != EntType.tree) return;
        petals.Add(e.pos);
        petaltypes.Add(e.dat == "1" ? 0 : 1);
    }

    /// <summary>
    /// Plans pushing e one cell d, and what it pushes in turn; false (and nothing planned) when
    /// something cannot move.
    /// </summary>
    bool Push(Entity e, Direction d, List<Entity> pushed)
    {
        if (e == null) return true;
        if (pushed.Contains(e)) return true;
        if (e.type != EntType.sausage)
        {
            Shake(e);
            return false;
        }
        pushed.Add(e);
        foreach (Coord c in Cells(e))
        {
            Entity o = Solid(c + d, e);
            if (o == null) continue;
            if (!Push(o, d, pushed)) return false;
        }
        return true;
    }

    void StartPushes(List<Entity> pushed, Direction d)
    {
        foreach (Entity s in pushed)
        {
            bool slide = DirectionUtil.ParallelTo(s.direction, d);
            Movement m = Move(s, slide ? Movement.MType.Slide : Movement.MType.Roll, d);
            Coord under = s.pos + Direction.Down;
            if (slide)
            {
                anydrags = SoundAt(under);
            }
            else
            {
                m.torsion = 1;
                anyrolls = SoundAt(under);
            }
        }
    }

    bool HasFloor(Coord c, Entity except)
    {
        return Solid(c + Direction.Down, except) != null;
    }

    /// <summary>
    /// The player's input d. True when it started a move.
    /// </summary>
    public bool ProcessInput(Direction d)
    {
        if (player == null || Moving() || !DirectionUtil.Horizontal(d) || Lost().Length > 0) return false;
        if (player.Laden()) return LadenInput(d);
        if (d == player.direction) return WalkForward(d);
        if (d == DirectionUtil.Inverse(player.direction)) return WalkBack(d);
        return StartTurn(d);
    }

    bool Refuse(Direction d)
    {
        Bump(player, d);
        if (petals.Count == 0) return false;
        // A shaken tree sheds its petals: nothing moves, but it takes a tick, since Game shows
        // the effects of ticks.
        Start(player, Movement.MType.NoCanDo, player.direction);
        return true;
    }

    bool WalkForward(Direction d)
    {
        Coord p = player.pos;
        Coord t = p + d;
        if (LadderAt(t) == DirectionUtil.Inverse(d)) return ClimbUp(d);
        if (fork != null && !player.Extended() && !player.Laden() && fork.pos == t + Direction.Down && fork.direction == d)
        {
            // The lost fork lies just below, in a sausage that fell: the player takes it back.
            forkreturn = 2;
            Start(player, Movement.MType.ForwardPedal, d);
            return true;
        }
        Entity block = Solid(t, player);
        if (block != null)
        {
            if (fork != null && !player.Extended() && fork.stuckto == block.id && fork.pos == t && fork.direction == d)
            {
                // Walking into the lost fork takes it back: fastened to its sausage again.
                player.stuckto = block.id;
                attachforksfx = true;
                regenfork = true;
                Start(player, Movement.MType.ForwardPedal, d);
                return true;
            }
            Shake(block);
            return Refuse(d);
        }
        if (!HasFloor(t, player))
        {
            Start(player, Movement.MType.Surprise_Chasm, player.direction);
            return true;
        }
        var pushed = new List<Entity>();
        bool stick = false;
        if (player.Extended())
        {
            Entity ahead = Solid(t + d, player);
            // The fork rests against a ladder that faces the player.
            if (ahead != null && ahead.type == EntType.ladder && ahead.direction == DirectionUtil.Inverse(d)) ahead = null;
            if (ahead != null && ahead.type == EntType.sausage && DirectionUtil.ParallelTo(ahead.direction, d))
            {
                stick = true;
            }
            else if (!Push(ahead, d, pushed))
            {
                if (pushed.Count > 0) Bump(pushed[0], d);
                return Refuse(d);
            }
        }
        Move(player, Movement.MType.WalkForward, d);
        StartPushes(pushed, d);
        playerwalk = SoundAt(t + Direction.Down);
        if (stick) Stick(Solid(t + d, player), t + d, d);
        return true;
    }

    bool WalkBack(Direction d)
    {
        Coord p = player.pos;
        Coord b = p + d;
        Coord below = p + Direction.Down;
        if (LadderAt(below) == d && Solid(b, player) == null && !HasFloor(b, player)) return ClimbDown(d);
        Entity block = Solid(b, player);
        if (block != null)
        {
            Shake(block);
            return Refuse(d);
        }
        if (!HasFloor(b, player))
        {
            Start(player, Movement.MType.Surprise_Chasm, player.direction);
            return true;
        }
        Move(player, Movement.MType.Backpedal, d);
        playerbackpedal = SoundAt(b + Direction.Down);
        return true;
    }

    bool StartTurn(Direction s)
    {
        Direction f = player.direction;
        bool left = s == DirectionUtil.RotCounterclockwise90(f);
        var pushed = new List<Entity>();
        if (player.Extended())
        {
            Entity diag = Solid(player.pos + f + s, player);
            if (!Push(diag, s, pushed))
            {
                if (pushed.Count > 0) Bump(pushed[0], s);
                return Refuse(s);
            }
        }
        turnfrom = f;
        Turn(player, Movement.MType.TurnIn, s, left);
        StartPushes(pushed, s);
        playerturn = SoundAt(player.pos + Direction.Down);
        return true;
    }

    /// <summary>
    /// The second half of a turn: the fork sweeps the side cell, or turns back when it cannot.
    /// </summary>
    void FinishTurn(Movement done)
    {
        Direction s = player.direction;
        Direction f = turnfrom;
        var pushed = new List<Entity>();
        if (player.Extended())
        {
            Entity side = Solid(player.pos + s, player);
            if (!Push(side, DirectionUtil.Inverse(f), pushed))
            {
                if (pushed.Count > 0) Bump(pushed[0], DirectionUtil.Inverse(f));
                Bump(player, s);
                Turn(player, Movement.MType.TurnBackout, f, done.left);
                return;
            }
        }
        Turn(player, Movement.MType.TurnOut, s, done.left);
        StartPushes(pushed, DirectionUtil.Inverse(f));
    }

    // ---------------------------------------------------------------- the fork

    /// <summary>
    /// The fork walked into the end of sausage s at cell c sticks in it: it becomes its own entity
    /// there and the player is fastened to the sausage, which now lies away from the player.
    /// </summary>
    void Stick(Entity s, Coord c, Direction d)
    {
        if (s.pos != c)
        {
            s.pos = c;
            s.direction = d;
            s.pivot = !s.pivot;
            BuildBoxes();
        }
        var f = new Entity();
        f.type = EntType.fork;
        f.pos = c;
        f.direction = d;
        Add(f);
        f.stuckto = s.id;
        player.stuckto = s.id;
        player.extended = false;
        BuildBoxes();
        forksfx = true;
        addfork = true;
        forkfork = true;
    }

    bool LadenInput(Direction d)
    {
        Entity s = player.LadenTarget();
        if (s == null)
        {
            player.stuckto = -1;
            return false;
        }
        Direction f = player.direction;
        if (d == f)
        {
            // Push the sausage on along its length.
            if (!HasFloor(player.pos + d, player)) return Refuse(d);
            var pushed = new List<Entity>();
            if (!Push(s, d, pushed))
            {
                if (pushed.Count > 0) Bump(pushed[0], d);
                return Refuse(d);
            }
            Move(player, Movement.MType.ForwardPedal, d);
            StartPushes(pushed, d);
            playerwalk = SoundAt(player.pos + d + Direction.Down);
            return true;
        }
        if (d == DirectionUtil.Inverse(f))
        {
            Coord b = player.pos + d;
            if (Solid(b, player) != null || !HasFloor(b, player))
            {
                Shake(Solid(b, player));
                return Refuse(d);
            }
            Move(player, Movement.MType.Backpedal, d);
            playerbackpedal = SoundAt(b + Direction.Down);
            if (CannotFollow(s, d))
            {
                // It cannot follow: the fork comes out (when the step ends).
                forkreturn = 1;
            }
            else
            {
                Move(s, Movement.MType.Slide, d);
                anydrags = SoundAt(s.pos + Direction.Down);
            }
            return true;
        }
        return Pivot(s, d);
    }

    /// <summary>
    /// Sausage s cannot be dragged back one cell d: something rests on it or is in its way, or it
    /// lies on a grill (and sticks).
    /// </summary>
    bool CannotFollow(Entity s, Direction d)
    {
        foreach (Coord c in Cells(s))
        {
            Entity w = Solid(c + d, s);
            if (w != null && w != player) return true;
            Entity o = Solid(c + Direction.Up, s);
            if (o != null && !Utility.Static(o.type)) return true;
            Entity b;
            if (staticat.TryGetValue(c + Direction.Down, out b) && b.type == EntType.grill) return true;
        }
        return false;
    }

    /// <summary>
    /// A side input while fastened: the sausage swings round the player to side s (first into the
    /// diagonal cells, then beside the player), or, if it cannot swing but both can shift that
    /// way, they strafe.
    /// </summary>
    bool Pivot(Entity s, Direction side)
    {
        Direction f = player.direction;
        Coord p = player.pos;
        bool left = side == DirectionUtil.RotCounterclockwise90(f);
        if (Free(p + f + side, s) && Free(p + f + side + side, s))
        {
            turnfrom = f;
            Turn(player, Movement.MType.TurnIn, side, left);
            PivotMove(s, side, side);
            playerturn = SoundAt(p + Direction.Down);
            return true;
        }
        if (Free(p + side, s) && HasFloor(p + side, player) && Free(p + f + side, s) && Free(p + f + f + side, s))
        {
            Move(player, left ? Movement.MType.StrafeL : Movement.MType.StrafeR, side);
            Move(s, Movement.MType.Slide, side);
            playerwalk = SoundAt(p + side + Direction.Down);
            return true;
        }
        Shake(Solid(p + f + side, s));
        Shake(Solid(p + f + side + side, s));
        return Refuse(side);
    }

    bool Free(Coord c, Entity except)
    {
        return Solid(c, except) == null;
    }

    void PivotMove(Entity s, Direction d, Direction to)
    {
        foreach (Entity e in new Entity[] { s, fork })
        {
            if (e == null || (e == fork && fork.stuckto != s.id)) continue;
            Movement m = Start(e, Movement.MType.Pivot, to);
            m.pivot = true;
            m.direction = d;
        }
    }

    /// <summary>
    /// The second half of a swing: the sausage comes in beside the player, or swings back.
    /// </summary>
    void FinishPivot(Movement done)
    {
        Entity s = player.LadenTarget();
        Direction side = player.direction;
        Direction f = turnfrom;
        Coord p = player.pos;
        if (Free(p + side, s) && Free(p + side + side, s))
        {
            Turn(player, Movement.MType.TurnOut, side, done.left);
            PivotMove(s, DirectionUtil.Inverse(f), side);
        }
        else
        {
            Bump(player, side);
            Turn(player, Movement.MType.TurnBackout, f, done.left);
            PivotMove(s, DirectionUtil.Inverse(side), f);
        }
    }

    // ---------------------------------------------------------------- ladders

    bool ClimbUp(Direction d)
    {
        Coord p = player.pos;
        Coord l = p + d;
        int h = 0;
        while (LadderAt(l + h * DirectionUtil.ToCoord(Direction.Up)) == DirectionUtil.Inverse(d)) h++;
        Coord up = DirectionUtil.ToCoord(Direction.Up);
        for (int k = 1; k <= h; k++)
        {
            if (Solid(p + k * up, player) != null) return Refuse(d);
        }
        Coord top = l + h * up;
        if (Solid(top, player) != null || Solid(top + d, player) != null) return Refuse(d);
        chain.Clear();
        Move(player, Movement.MType.ClimbUp_Init, Direction.Up);
        for (int k = 1; k < h; k++) chain.Add(new Movement(player, Movement.MType.ClimbUp_Loop) { direction = Direction.Up, translation = true, to = d });
        chain.Add(new Movement(player, Movement.MType.ClimbUp_End1) { direction = d, translation = true, to = d });
        chain.Add(new Movement(player, Movement.MType.ClimbUp_End2) { direction = Direction.None, rotation = true, to = d });
        playerclimbup = true;
        return true;
    }

    bool ClimbDown(Direction b)
    {
        Coord p = player.pos;
        Coord up = DirectionUtil.ToCoord(Direction.Up);
        Coord l = p + Direction.Down;
        int h = 0;
        while (LadderAt(l - h * up) == b) h++;
        for (int k = 1; k <= h; k++)
        {
            if (Solid(p + b - k * up, player) != null) return Refuse(b);
        }
        if (!HasFloor(p + b - h * up, player)) return Refuse(b);
        chain.Clear();
        Move(player, Movement.MType.ClimbDown_Init1, b);
        chain.Add(new Movement(player, Movement.MType.ClimbDown_Init2) { direction = Direction.Down, translation = true, to = player.direction });
        for (int k = 1; k < h; k++) chain.Add(new Movement(player, Movement.MType.ClimbDown_Loop) { direction = Direction.Down, translation = true, to = player.direction });
        chain.Add(new Movement(player, Movement.MType.ClimbDown_End) { direction = Direction.None, rotation = true, to = player.direction });
        return true;
    }

    // ---------------------------------------------------------------- ContinueAutomatic

    /// <summary>
    /// Ends the tick: the moves in progress take effect, and what follows from them starts (the
    /// second half of a turn, the next step of a climb, falls, the islands sinking or rising),
    /// sausages that came to rest on grills cook, and things reaching the sea are lost.
    /// </summary>
    public void ContinueAutomatic()
    {
        var done = new List<Movement>(movements);
        movements.Clear();
        foreach (Movement m in done)
        {
            Apply(m);
            m.target.movement = null;
        }
        if (forkreturn != 0 && player != null)
        {
            // The fork comes back into the player's hands: pulled out (1) or picked up (2).
            if (fork != null) Remove(fork);
            player.stuckto = -1;
            player.extended = true;
            unforksfx = forkreturn == 1;
            attachforksfx = forkreturn == 2;
            regenfork = true;
            forkreturn = 0;
        }
        BuildBoxes();

        Movement pm = done.FirstOrDefault(m => m.target == player);
        if (pm != null && player != null)
        {
            if (pm.mtype == Movement.MType.TurnIn)
            {
                if (player.Laden()) FinishPivot(pm);
                else FinishTurn(pm);
            }
            else if (chain.Count > 0)
            {
                Movement next = chain[0];
                chain.RemoveAt(0);
                movements.Add(next);
                player.movement = next;
                if (next.mtype == Movement.MType.ClimbDown_End) playerclimbdownland = SoundAt(player.pos + Direction.Down);
            }
        }

        StepIslands();
        Gravity(done);
        Cook(done);

        if (movements.Count == 0 && pushestotry == 0 && player != null)
        {
            if (!overworld) CheckExit(pm);
            else CheckEnter(pm);
        }
        sausagelost = Lost().Length > 0;
        CheckGameWon();
    }

    void Apply(Movement m)
    {
        Entity e = m.target;
        if (m.translation || m.pivot)
        {
            e.pos = e.pos + m.direction;
            if (e.type == EntType.island)
            {
                foreach (Entity b in entities)
                {
                    if (b.owner == e.id) b.pos = b.pos + m.direction;
                }
            }
        }
        if (m.rotation || m.pivot) e.direction = m.to;
        if (m.torsion != 0) e.rot ^= 1;
    }

    /// <summary>
    /// Starts falls of what lost its support, ends those that landed, and stops what reached the sea.
    /// </summary>
    void Gravity(List<Movement> done)
    {
        var fallers = new List<Entity>();
        bool changed = true;
        while (changed)
        {
            changed = false;
            foreach (Entity e in dynamicentities)
            {
                if (e.type != EntType.player && e.type != EntType.sausage) continue;
                if (e.movement != null || fallers.Contains(e) || e.pos.z <= -2) continue;
                bool held = false;
                foreach (Coord c in Cells(e))
                {
                    Entity below = Solid(c + Direction.Down, e);
                    if (below != null && !fallers.Contains(below)) held = true;
                }
                if (held) continue;
                fallers.Add(e);
                changed = true;
            }
        }
        foreach (Entity e in fallers)
        {
            Move(e, Movement.MType.Fall, Direction.Down);
            if (e.type == EntType.sausage && player != null && player.stuckto == e.id)
            {
                // It leaves without the player and takes the fork.
                player.stuckto = -1;
                detatchforksfx = true;
                regenfork = true;
            }
            if (e == player && player.Laden())
            {
                player.stuckto = -1;
                detatchforksfx = true;
                regenfork = true;
            }
        }

        foreach (Movement m in done)
        {
            Entity e = m.target;
            if (m.mtype != Movement.MType.Fall || e.movement != null) continue;
            if (e.type == EntType.fork)
            {
                anyforklandings = 1;
                continue;
            }
            if (e.pos.z <= -2)
            {
                foreach (Coord c in Cells(e)) splashes.Add(c);
                if (e == player) drownsfx = true;
                continue;
            }
            Entity below = Floor(e, false);
            anylandings = below != null ? SoundAt(below.pos) : 13;
            landingPuffs.Add(e.pos);
            if (below == player) doouch = true;
        }
    }

    /// <summary>
    /// Each half of a sausage that came to rest over a grill grills the side facing down.
    /// </summary>
    void Cook(List<Movement> done)
    {
        foreach (Movement m in done)
        {
            Entity s = m.target;
            if (s.type != EntType.sausage || s.movement != null || s.pos.z <= -2) continue;
            if (m.mtype == Movement.MType.Sink || m.mtype == Movement.MType.Carry) continue;
            if (!entities.Contains(s)) continue;
            bool wasraw = s.cookdata == 0;
            int h = 0;
            foreach (Coord c in Cells(s))
            {
                Entity b;
                if (staticat.TryGetValue(c + Direction.Down, out b) && b.type == EntType.grill)
                {
                    int half = s.pivot ? 1 - h : h;
                    int shift = 2 * (half * 2 + s.rot);
                    int v = (s.cookdata >> shift) & 3;
                    if (v == 0) sparks.Add(c);
                    else smokes.Add(c);
                    v = v == 0 ? 1 : 2;
                    s.cookdata = (s.cookdata & ~(3 << shift)) | (v << shift);
                }
                h++;
            }
            if (overworld && s.level.Length == 0 && wasraw && s.cookdata != 0)
            {
                // The first world sausage to start cooking.
                if (!WorldSausageCooking(s)) shoulddespawnstarts = true;
            }
        }
    }

    /// <summary>
    /// A world sausage other than except has started cooking.
    /// </summary>
    bool WorldSausageCooking(Entity except)
    {
        return entities.Any(e => e != except && e.type == EntType.sausage && e.level.Length == 0 && e.cookdata != 0);
    }

    // ---------------------------------------------------------------- islands

    bool IsLevel(string name)
    {
        return metagame != null && metagame.playerpositions.ContainsKey(name);
    }

    Entity Island(string name)
    {
        return dynamicentities.FirstOrDefault(e => e.type == EntType.island && e.dat == name);
    }

    /// <summary>
    /// Entering: the player walked onto an unfinished island's start cell facing its way, and no
    /// world sausage has started cooking.
    /// </summary>
    void CheckEnter(Movement pm)
    {
        if (pm == null || pm.mtype != Movement.MType.WalkForward || metagame == null || player.Laden()) return;
        if (WorldSausageCooking(null)) return;
        foreach (var kv in metagame.playerpositions)
        {
            Entity isl = Island(kv.Key);
            if (isl == null || LevelCompleted(kv.Key)) continue;
            if (player.pos != isl.pos + kv.Value.Key || player.direction != kv.Value.Value) continue;
            pushtargetlevel = kv.Key;
            // Off the world at once, so Game switches to the island's melody as it sees the target.
            overworld = false;
            pushestotry = SinkDepth;
            exitPos = player.pos;
            exitDir = player.direction;
            exitUp = true;
            exitAttachment = null;
            startedfalling = true;
            waslowering = true;
            recalccoastsplashes = true;
            MoveIslands(Direction.Down);
            return;
        }
    }

    /// <summary>
    /// Leaving: the player stepped back onto the exit of the won island. Its sausages are eaten
    /// and the other islands start to rise.
    /// </summary>
    void CheckExit(Movement pm)
    {
        if (pm == null || !pm.translation || !DirectionUtil.Horizontal(pm.direction)) return;
        if (!IsLevel(pushtargetlevel) || player.pos != exitPos || fork != null || !Won()) return;
        var eaten = LiveSausages();
        foreach (Entity s in eaten)
        {
            sausageexplosions.Add(s.pos);
            sausagedirs.Add(s.direction);
            Remove(s);
        }
        levelcompleted.Add(pushtargetlevel);
        sausagescooked += eaten.Count;
        pushestotry = -SinkDepth;
        returning = true;
        startedrising = true;
        recalccoastsplashes = true;
        MoveIslands(Direction.Up);
    }

    void StepIslands()
    {
        if (pushestotry > 0)
        {
            pushestotry--;
            recalccoastsplashes = true;
            if (pushestotry > 0)
            {
                MoveIslands(Direction.Down);
            }
            else if (IsLevel(pushtargetlevel))
            {
                donelowering = 1;
                SpawnLevel();
            }
        }
        else if (pushestotry < 0)
        {
            pushestotry++;
            recalccoastsplashes = true;
            if (pushestotry == -SinkDepth / 2) overworld = true;
            if (pushestotry < 0) MoveIslands(Direction.Up);
            else if (IsLevel(pushtargetlevel)) FinishReturn();
        }
    }

    /// <summary>
    /// Every island but the target sinks (until it is out of sight) or rises (back to its
    /// offset) a cell, carrying what rests on it.
    /// </summary>
    void MoveIslands(Direction d)
    {
        foreach (Entity isl in dynamicentities.ToList())
        {
            if (isl.type != EntType.island || isl.dat == pushtargetlevel || isl.movement != null) continue;
            if (d == Direction.Down && isl.Top() < -3) continue;
            if (d == Direction.Up)
            {
                Coord home;
                if (metagame == null || !metagame.offsets.TryGetValue(isl.dat, out home) || isl.pos.z >= home.z) continue;
            }
            Move(isl, Movement.MType.Sink, d);
            anyislandmoves = 1;
            foreach (Entity r in Riders(isl))
            {
                if (r.movement == null) Move(r, Movement.MType.Carry, d);
            }
        }
    }

    /// <summary>
    /// The players and sausages resting, directly or on each other, on the island's blocks.
    /// </summary>
    List<Entity> Riders(Entity isl)
    {
        var riders = new List<Entity>();
        bool changed = true;
        while (changed)
        {
            changed = false;
            foreach (Entity e in dynamicentities)
            {
                if ((e.type != EntType.player && e.type != EntType.sausage) || riders.Contains(e)) continue;
                foreach (Coord c in Cells(e))
                {
                    Entity below = Solid(c + Direction.Down, e);
                    if (below != null && (below.owner == isl.id || riders.Contains(below)))
                    {
                        riders.Add(e);
                        changed = true;
                        break;
                    }
                }
            }
        }
        return riders;
    }

    /// <summary>
    /// Copies of the sausages of island isl's level, at their cells in the world.
    /// </summary>
    IEnumerable<Entity> LevelSausages(Entity isl)
    {
        foreach (Entity s in metagame.islands[isl.dat].dynamicentities)
        {
            if (s.type != EntType.sausage) continue;
            Entity c = s.Copy();
            c.pos = s.pos + isl.pos;
            yield return c;
        }
    }

    /// <summary>
    /// The entered island's sausages come alive.
    /// </summary>
    void SpawnLevel()
    {
        foreach (Entity c in LevelSausages(Island(pushtargetlevel)))
        {
            c.level = pushtargetlevel;
            Add(c);
        }
        BuildBoxes();
        entitiesspawned = true;
    }

    /// <summary>
    /// Back in the world: fresh raw copies of the finished island's sausages appear where its
    /// coffins were.
    /// </summary>
    void FinishReturn()
    {
        returning = false;
        Entity isl = Island(pushtargetlevel);
        foreach (Entity c in LevelSausages(isl))
        {
            c.level = string.Empty;
            c.cookdata = 0;
            if (Solid(c.pos, null) != null || Solid(c.pos + c.direction, null) != null) continue;
            Add(c);
            BuildBoxes();
            worldsausagespawns.Add(c.pos);
            worldsausagespawndirs.Add(c.direction);
        }
        shouldredrawcoffins = isl.pos;
        pushtargetlevel = string.Empty;
    }
}
