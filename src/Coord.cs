using UnityEngine;

/// <summary>
/// A grid cell: x grows east, y grows south (North is y-1), z is height.
/// </summary>
public struct Coord
{
    public int x;
    public int y;
    public int z;

    public static readonly Coord Zero = new Coord(0, 0, 0);
    public static readonly Coord Invalid = new Coord(int.MinValue, int.MinValue, int.MinValue);

    public Coord(int x, int y, int z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Coord operator +(Coord a, Direction d)
    {
        return a + DirectionUtil.ToCoord(d);
    }

    public static Coord operator +(Coord a, Coord b)
    {
        return new Coord(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public static Coord operator -(Coord a, Coord b)
    {
        return new Coord(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static Coord operator *(int k, Coord a)
    {
        return new Coord(k * a.x, k * a.y, k * a.z);
    }

    public static bool operator ==(Coord a, Coord b)
    {
        return a.x == b.x && a.y == b.y && a.z == b.z;
    }

    public static bool operator !=(Coord a, Coord b)
    {
        return !(a == b);
    }

    public override bool Equals(object o)
    {
        return o is Coord && (Coord)o == this;
    }

    public override int GetHashCode()
    {
        return x * 73856093 ^ y * 19349663 ^ z * 83492791;
    }

    public static int Dot(Coord a, Coord b)
    {
        return a.x * b.x + a.y * b.y + a.z * b.z;
    }

    public static int DistanceSq(Coord a, Coord b)
    {
        Coord d = a - b;
        return Dot(d, d);
    }

    /// <summary>
    /// How far the cell lies along d, e.g. its height for Up and minus its height for Down.
    /// </summary>
    public int AmountInDirection(Direction d)
    {
        return Dot(this, DirectionUtil.ToCoord(d));
    }

    /// <summary>
    /// World position (x, z, -y). island = true gives the corner of the cell, the origin of an
    /// island's model; otherwise the middle of its floor, (x + 0.5, z, -y - 0.5), where a model
    /// standing in the cell goes. So an island at offset o placed with ToVector(true) and a child
    /// at local cell c placed with ToVector() lands at (o + c).ToVector().
    /// </summary>
    public Vector3 ToVector(bool island = false)
    {
        if (island) return new Vector3(x, z, -y);
        return new Vector3(x + 0.5f, z, -y - 0.5f);
    }

    public override string ToString()
    {
        return x + "," + y + "," + z;
    }
}
