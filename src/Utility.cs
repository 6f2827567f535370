using System.Collections.Generic;

public static class Utility
{
    /// <summary>
    /// The fixed blocks and fittings of a level.
    /// </summary>
    public static bool Static(EntType type)
    {
        return type == EntType.blank || type == EntType.grill || type == EntType.ladder ||
            type == EntType.pedastal || type == EntType.tree;
    }

    /// <summary>
    /// What moves: player, fork, sausage and island.
    /// </summary>
    public static bool Dynamic(EntType type)
    {
        return type == EntType.player || type == EntType.fork || type == EntType.sausage || type == EntType.island;
    }

    public static T Random<T>(T[] items)
    {
        return items[UnityEngine.Random.Range(0, items.Length)];
    }

    /// <summary>
    /// Adds item unless the list holds it already; true when it was added.
    /// </summary>
    public static bool AddUnique<T>(this List<T> list, T item)
    {
        if (list.Contains(item)) return false;
        list.Add(item);
        return true;
    }
}
