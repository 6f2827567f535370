/// <summary>
/// A thing of a level. A sausage lies over pos and pos + direction; its sides are packed in
/// cookdata, two bits each (0 raw, 1 cooked, 2 burnt): bits 0-1 and 2-3 are the two long sides
/// (side 0 is down while rot is 0, side 1 while rot is 1) of half A, bits 4-5 and 6-7 those of
/// half B. Half A lies at pos, or at pos + direction when pivot is set.
/// </summary>
public class Entity
{
    public int id;
    public EntType type;
    public Coord pos;
    public Direction direction = Direction.None;
    public string dat = string.Empty;
    // The island a sausage belongs to; empty for a world sausage. Kept out of dat, which Game
    // reads as an island's name for every entity.
    public string level = string.Empty;
    public int tileset;
    public int tilenum;
    public int cookdata;
    public int rot;
    public bool pivot;
    public int stuckto = -1;
    public bool extended;
    public int owner = -1;
    public Movement movement;
    public GameState state;

    public bool moving { get { return movement != null; } }

    /// <summary>
    /// The player holds the fork out in front of it.
    /// </summary>
    public bool Extended()
    {
        return extended;
    }

    public bool Laden()
    {
        return stuckto >= 0;
    }

    public Entity LadenTarget()
    {
        if (stuckto < 0 || state == null) return null;
        return state.FromIDDynamic(stuckto);
    }

    /// <summary>
    /// The height of the highest cell: for an island, that of its highest block.
    /// </summary>
    public int Top()
    {
        if (type != EntType.island || state == null) return pos.z;
        int top = int.MinValue;
        foreach (Entity b in state.entities)
        {
            if (b.owner == id && b.pos.z > top) top = b.pos.z;
        }
        return top == int.MinValue ? pos.z : top;
    }

    public bool TerraFirma()
    {
        return Utility.Static(type) || type == EntType.island;
    }

    public bool Turning()
    {
        return movement != null && (movement.mtype == Movement.MType.TurnIn ||
            movement.mtype == Movement.MType.TurnOut || movement.mtype == Movement.MType.TurnBackout);
    }

    public int Side(int half, int face)
    {
        return (cookdata >> (2 * (half * 2 + face))) & 3;
    }

    public Entity Copy()
    {
        return (Entity)MemberwiseClone();
    }
}
