using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sits beside the Game on the Level object and starts the game: once the Game has started it
/// hands it the world state.
/// </summary>
public class LoaderSaver : MonoBehaviour
{
    public string levelname = string.Empty;
    public bool loadstaticchunks;

    /// <summary>
    /// Lists every island of the metagame with its offset and tile type, index for index.
    /// </summary>
    public static void LoadOffsets(MetaGameState meta, out List<string> names, out List<Coord> coords, out List<int> tiletypes)
    {
        names = new List<string>();
        coords = new List<Coord>();
        tiletypes = new List<int>();
        foreach (string name in meta.islandnames)
        {
            names.Add(name);
            coords.Add(meta.offsets[name]);
            tiletypes.Add(meta.islands[name].tileset);
        }
    }
}
