// Block meshes are tilted by up to this many degrees about each axis, so the ground does not look
// machine-laid. It is a constant: reading it draws no random number.
public static class IslandMeshGen
{
    public const float RandomRotRange = 2f;
}
