// The six grid directions, and None.
public enum Direction
{
    None,
    North,
    South,
    East,
    West,
    Up,
    Down
}
