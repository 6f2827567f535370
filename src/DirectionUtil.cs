/*
 * Maps the six Directions, and None, to world vectors, grid steps and facing rotations, and turns,
 * inverts and classifies them. None gives zero, identity or None. ToVector and ToCoord agree
 * through Coord.ToVector, which sends grid (x, y, z) to world (x, z, -y).
 */
using UnityEngine;

// Conversions and turns of Directions. North is world +z, East +x, Up +y.
public static class DirectionUtil
{
    public static Vector3 ToVector(Direction d)
    {
        switch (d)
        {
            case Direction.North: return new Vector3(0, 0, 1);
            case Direction.South: return new Vector3(0, 0, -1);
            case Direction.East: return new Vector3(1, 0, 0);
            case Direction.West: return new Vector3(-1, 0, 0);
            case Direction.Up: return new Vector3(0, 1, 0);
            case Direction.Down: return new Vector3(0, -1, 0);
        }
        // None, or any value outside the six named cases, gives no displacement.
        return Vector3.zero;
    }

    public static Coord ToCoord(Direction d)
    {
        switch (d)
        {
            // Grid y grows south, so North is y-1. Coord.ToVector turns (0,-1,0) into world
            // (0,0,1), the same as ToVector(North).
            case Direction.North: return new Coord(0, -1, 0);
            case Direction.South: return new Coord(0, 1, 0);
            case Direction.East: return new Coord(1, 0, 0);
            case Direction.West: return new Coord(-1, 0, 0);
            case Direction.Up: return new Coord(0, 0, 1);
            case Direction.Down: return new Coord(0, 0, -1);
        }
        // Adding Coord.Zero for None leaves a cell where it is, so Coord + Direction.None is a
        // no-op.
        return Coord.Zero;
    }

    /// <summary>
    /// The rotation that turns a model's forward (+z) to face d.
    /// </summary>
    public static Quaternion ToQuat(Direction d)
    {
        switch (d)
        {
            case Direction.North: return Quaternion.identity;
            case Direction.East: return Quaternion.Euler(0, 90, 0);
            case Direction.South: return Quaternion.Euler(0, 180, 0);
            case Direction.West: return Quaternion.Euler(0, 270, 0);
            // An Euler x of 270 (that is, -90) tilts forward +z up to +y, and 90 tilts it down to
            // -y.
            case Direction.Up: return Quaternion.Euler(270, 0, 0);
            case Direction.Down: return Quaternion.Euler(90, 0, 0);
        }
        return Quaternion.identity;
    }

    public static bool Valid(Direction d)
    {
        return d != Direction.None;
    }

    public static bool ParallelTo(Direction a, Direction b)
    {
        // None counts as parallel to None, since a == b holds; Inverse(None) is also None.
        return a == b || a == Inverse(b);
    }

    public static Direction Inverse(Direction d)
    {
        switch (d)
        {
            case Direction.North: return Direction.South;
            case Direction.South: return Direction.North;
            case Direction.East: return Direction.West;
            case Direction.West: return Direction.East;
            case Direction.Up: return Direction.Down;
            case Direction.Down: return Direction.Up;
        }
        return Direction.None;
    }

    /// <summary>
    /// Clockwise seen from above: North, East, South, West. Up, Down and None stay.
    /// </summary>
    public static Direction RotClockwise90(Direction d)
    {
        switch (d)
        {
            case Direction.North: return Direction.East;
            case Direction.East: return Direction.South;
            case Direction.South: return Direction.West;
            case Direction.West: return Direction.North;
        }
        return d;
    }

    public static Direction RotCounterclockwise90(Direction d)
    {
        // For a horizontal d, a clockwise turn followed by a flip gives the counterclockwise turn:
        // North goes to East, then to West.
        return Inverse(RotClockwise90(d));
    }

    public static bool Horizontal(Direction d)
    {
        // None, Up and Down are neither horizontal here, and None is not vertical either.
        return d == Direction.North || d == Direction.South || d == Direction.East || d == Direction.West;
    }

    public static bool Vertical(Direction d)
    {
        return d == Direction.Up || d == Direction.Down;
    }
}
