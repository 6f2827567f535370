// What an entity is. player, fork, sausage and island move (Utility.Dynamic); the rest are the
// fixed blocks and fittings of a level (Utility.Static).
public enum EntType
{
    player,
    fork,
    sausage,
    island,
    blank,
    grill,
    ladder,
    pedastal,
    tree,
    spectralsausage
}
