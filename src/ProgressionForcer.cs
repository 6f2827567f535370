// While jpressed is set, Game skips its camera flights and waits. Nothing sets it in play.
public static class ProgressionForcer
{
    public static bool jpressed;
}
