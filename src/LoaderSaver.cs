using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Sits beside the Game on the Level object and starts the game. In Awake it hands the Game the
/// state: the save picked in the escape menu, else the slot's newest save, else a new world. Once
/// the Game has started (it comes first on the object) it draws it. Each newly completed island
/// is saved to the slot once the world is at rest again, and the Suicide objects go.
/// </summary>
public class LoaderSaver : MonoBehaviour
{
    public string levelname = string.Empty;
    public bool loadstaticchunks;

    Game game;
    int savedcount;

    void Awake()
    {
        game = GetComponent<Game>();
        string text;
        if (SaveSelect.targettimestamp != -1)
        {
            text = SaveGame.LoadTimestamp(SaveSelect.targettimestamp);
            SaveSelect.targettimestamp = -1;
        }
        else
        {
            text = SaveGame.LoadLatest();
        }
        var meta = MetaGameState.LoadFromPath("Assets/Generated/Merged/merged", false, true);
        game.mainmetagamestate = meta;
        game.SetGameState(text.Length > 0 ? GameState.Load(text, meta, false) : meta.gamestate);
    }

    void Start()
    {
        game.RedrawModels();
        game.TakeUndoSnapshot();
        game.TakeRestartSnapshot();
        savedcount = game.gamestate.levelcompleted.Count;
    }

    void Update()
    {
        var gs = game.gamestate;
        // An undo can take a completion back; finishing that island again saves again.
        savedcount = System.Math.Min(savedcount, gs.levelcompleted.Count);
        if (gs.levelcompleted.Count > savedcount && gs.overworld && !gs.Moving())
        {
            savedcount = gs.levelcompleted.Count;
            SaveGame.SaveToSlot(gs.Save(), gs.sausagescooked, gs.levelcompleted.Last());
            foreach (Suicide s in FindObjectsOfType(typeof(Suicide))) { s.KillMe(); }
        }
    }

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
