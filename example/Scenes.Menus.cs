/*
 * Builds the title screen, the save-slot select and the options menu as trees of named objects.
 * Each builder attaches a menu component and fills its fields with the objects, clips and texts it
 * creates. The title builder also makes a single Settings object that survives later title loads,
 * and gives Lyrics the title screen's own fork array. Arrays are sized to match the loops that
 * fill them, and index i of each parallel array belongs to the same option or slot.
 */
using UnityEngine;

public static partial class Scenes
{
    public static void BuildTitleScreen()
    {
        // The settings holder lives on from the first title screen (VolumeSetter keeps it).
        if (GameObject.Find("Settings") == null)
        {
            var settings = Obj("Settings");
            // Mixer() hands back the single shared mixer, so this VolumeSetter and OptionsMenu
            // work on the same object.
            settings.AddComponent<VolumeSetter>().mixer = Mixer();
            settings.AddComponent<Rumbler>();
        }

        var title = Obj("TitleScreen");
        var ts = title.AddComponent<TitleScreen>();
        ts.asource = Source(title);
        ts.sfx_changeselection = Clip("changeselection");
        ts.sfx_barcodescan = Clip("barcodescan");
        ts.sfx_select = Clip("select");
        ts.sfx_fire_crackles = Clips("crackle", 3);
        ts.cracklegroup = new UnityEngine.Audio.AudioMixerGroup();
        ts.emitter = Particles("Sparks", title);

        // Four options, each a sausage with its label and a pair of forks beside it.
        string[] labels = { "Start", "Options", "Credits", "Quit" };
        // One sausage and one label per option; forks are two per option at index 2*i+j, so option
        // i=2 owns slots 4 and 5, named Fork5 and Fork6.
        ts.sausages = new GameObject[4];
        ts.texts = new TextMesh[4];
        ts.forks = new GameObject[8];
        var menu = Obj("Menu");
        for (int i = 0; i < 4; i++)
        {
            var s = Model("Sausage" + (i + 1), menu);
            // Options stack 3 units apart downwards: Start at y=0, Quit at y=-9.
            s.transform.localPosition = new Vector3(0, -3 * i, 0);
            Model("Outline", s);
            // The Picked highlight starts hidden.
            Inactive(Model("Picked", s));
            ts.sausages[i] = s;
            ts.texts[i] = Text(labels[i], menu, new Vector3(4, -3 * i, 0), labels[i]);
            for (int j = 0; j < 2; j++)
            {
                var f = Model("Fork" + (2 * i + j + 1), menu);
                // The left fork sits at x=-3 and the right at x=3, on the option's row.
                f.transform.localPosition = new Vector3(j == 0 ? -3 : 3, -3 * i, 0);
                f.AddComponent<RotateAboutNonJankey>().amount = 30;
                ts.forks[2 * i + j] = f;
            }
        }
        ts.versiontext = Text("Version", title);
        // The barcode animator sits at the scene root, not under TitleScreen.
        ts.barcodeAnim = Obj("Barcode").AddComponent<Animator>();
        ts.sigil = Inactive(Model("Sigil", title)).GetComponent<Renderer>();

        var lyrics = Obj("Lyrics").AddComponent<Lyrics>();
        // The lyrics source gets a 17-second placeholder clip, as long as the reversed one.
        lyrics.clip = Source(lyrics.gameObject, Clip("title", 17f));
        lyrics.reversedTitle = Clip("title_reversed", 17f);
        lyrics.syllables = new GameObject[6];
        lyrics.syllables_highlighted = new GameObject[6];
        for (int i = 0; i < 6; i++)
        {
            lyrics.syllables[i] = Obj("Syllable" + (i + 1), lyrics.gameObject);
            lyrics.syllables_highlighted[i] = Obj("Syllable" + (i + 1) + "_highlighted", lyrics.gameObject);
        }
        lyrics.dots = Obj("Dots", lyrics.gameObject);
        // This is the same array object, so Lyrics and TitleScreen refer to the same eight forks.
        lyrics.forks = ts.forks;
        ts.lyrics = lyrics;

        var env = Obj("Environment");
        var setter = env.AddComponent<EnvironmentSetter>();
        // Both environment files are read from disk while building; a missing file throws here and
        // the scene is not finished.
        setter.dats.Add(EnvironmentSetter.EnvironmentDat.LoadFromString(Environment("day").text));
        setter.dats.Add(EnvironmentSetter.EnvironmentDat.LoadFromString(Environment("night").text));
        setter.discountLabel = Inactive(Obj("DiscountLabel", env));
        setter.watermaterial = Model("Water", env).GetComponent<Renderer>().sharedMaterial;
        setter.watergridmaterial = Model("WaterGrid", env).GetComponent<Renderer>().sharedMaterial;
        setter.watersplashmaterial = Mat("WaterSplash");
        setter.watersplashmaterial2 = Mat("WaterSplash2");
        // A single light under Environment.
        setter.lights = new[] { MakeLight(env) };
        setter.terrainmaterials = new[] { Model("Ground", env).GetComponent<Renderer>().sharedMaterial };
        ts.setter = setter;

        Obj("Prop").AddComponent<AutoMove>().globalDelta = new Vector3(1, 0, 0);
    }

    public static void BuildProfileSelect()
    {
        var root = Obj("SlotSelect");
        var ss = root.AddComponent<SlotSelect>();
        ss.asource = Source(root);
        ss.sfx_changeselection = Clip("changeselection");
        ss.sfx_action = Clip("action");
        ss.sfx_clear = Clip("clear");

        var panel = Obj("Slots", root);
        ss.everythingelsepanel = panel;
        ss.UnselectedSlots = new GameObject[3];
        ss.SelectedSlots = new GameObject[3];
        ss.UnselectedCancels = new GameObject[3];
        ss.SelectedCancels = new GameObject[3];
        ss.animators = new Animator[3];
        ss.residue = new GameObject[3];
        // Each of the three slots has an unselected and a selected version at the same spot, x =
        // 6*(i-1): -6, 0 and 6.
        for (int i = 0; i < 3; i++)
        {
            string n = "Slot" + (i + 1);
            var pos = new Vector3(6 * (i - 1), 0, 0);
            ss.UnselectedSlots[i] = Slot(n, panel, pos);
            var selected = Obj(n + "_selected", panel, pos);
            // The Animator goes on the "_d" copy inside the selected holder, not on the holder
            // itself.
            ss.animators[i] = Slot(n + "_d", selected, Vector3.zero).AddComponent<Animator>();
            ss.SelectedSlots[i] = selected;
            // Both Clear buttons sit 4 units below their slot.
            ss.UnselectedCancels[i] = Obj("Clear" + (i + 1), panel, pos + new Vector3(0, -4, 0));
            ss.SelectedCancels[i] = Obj("Clear" + (i + 1) + "_selected", panel, pos + new Vector3(0, -4, 0));
            ss.residue[i] = Model("Residue" + (i + 1), panel);
        }

        // The confirm panel starts hidden, with Yes at its origin and No 2 units below.
        var confirm = Inactive(Obj("Confirm", root));
        ss.confirmpanel = confirm;
        ss.confirmyes = new[] { Text("Yes", confirm) };
        ss.confirmno = new[] { Text("No", confirm, new Vector3(0, -2, 0)) };
    }

    /// <summary>
    /// A save slot: the sausage model and the count SlotSelect looks up by name.
    /// </summary>
    static GameObject Slot(string name, GameObject parent, Vector3 pos)
    {
        var slot = Obj(name, parent, pos);
        Model("zCylinder2", slot);
        // The count text is a child named "sausagecount", 2 units below the model.
        Text("sausagecount", slot, new Vector3(0, -2, 0));
        return slot;
    }

    public static void BuildOptionsMenu()
    {
        var root = Obj("OptionsMenu");
        var om = root.AddComponent<OptionsMenu>();
        om.mixer = Mixer();
        om.asource = Source(root);
        om.blip = Clip("blip");
        om.leavesound = Clip("leave");
        // Three colors as hex strings.
        om.colors = new[] { "ff5050", "ffd050", "ffffff" };
        om.resolutionText = Text("Text", root);
    }
}
