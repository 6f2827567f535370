/// <summary>
/// Holds two public, writable values of the same type, x and y.
/// </summary>
public class Pair<T>
{
    public T x;
    public T y;

    public Pair(T x, T y)
    {
        this.x = x;
        this.y = y;
    }
}
