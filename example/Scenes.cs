using System.IO;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// One builder per scene the code loads: the objects a scene file would hold, with the project's
/// components and their fields set, and blank placeholders for the art.
/// </summary>
public static partial class Scenes
{
    public static void RegisterAll()
    {
        Host.RegisterScene("IntroBlack", BuildIntroBlack);
        Host.RegisterScene("PresentsTextAnim", BuildPresentsTextAnim);
        Host.RegisterScene("TitleScreen", BuildTitleScreen);
        Host.RegisterScene("ProfileSelect", BuildProfileSelect);
        Host.RegisterScene("OptionsMenu", BuildOptionsMenu);
        Host.RegisterScene("WorldExplore", BuildWorldExplore);
        Host.RegisterScene("CreditsScene", BuildCreditsScene);
        Host.RegisterScene("TheEndScene", BuildTheEndScene);
    }

    /// <summary>
    /// The game's audio mixer: an asset, so one for the whole run, shared by the scenes that name it.
    /// </summary>
    public static AudioMixer mixer;

    static AudioMixer Mixer()
    {
        if (mixer == null) mixer = new AudioMixer();
        return mixer;
    }

    public static void BuildIntroBlack()
    {
        Obj("IntroBlack").AddComponent<IntroBlack>();
    }

    public static void BuildPresentsTextAnim()
    {
        Obj("Presents").AddComponent<Presents>();
    }

    public static void BuildCreditsScene()
    {
        Obj("EndGameScene").AddComponent<EndGameScene>();
    }

    public static void BuildTheEndScene()
    {
        Obj("EscToQuit").AddComponent<EscToQuit>();
    }

    // Helpers for the builders.

    static GameObject Obj(string name, GameObject parent = null)
    {
        return Obj(name, parent, Vector3.zero);
    }

    static GameObject Obj(string name, GameObject parent, Vector3 localpos)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localpos;
        return go;
    }

    static GameObject Inactive(GameObject go)
    {
        go.SetActive(false);
        return go;
    }

    /// <summary>
    /// An object drawn with a blank mesh and the given material (a blank one when none is given).
    /// </summary>
    static GameObject Model(string name, GameObject parent, Material mat = null)
    {
        var go = Obj(name, parent);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        go.AddComponent<MeshRenderer>().sharedMaterial = mat ?? Mat(name);
        return go;
    }

    static TextMesh Text(string name, GameObject parent)
    {
        return Text(name, parent, Vector3.zero);
    }

    static TextMesh Text(string name, GameObject parent, Vector3 localpos, string text = "")
    {
        var go = Obj(name, parent, localpos);
        go.AddComponent<MeshRenderer>().sharedMaterial = Mat(name);
        var t = go.AddComponent<TextMesh>();
        t.text = text;
        return t;
    }

    static Material Mat(string name)
    {
        var m = new Material();
        m.name = name;
        return m;
    }

    static Material[] Mats(string name, int n)
    {
        var a = new Material[n];
        for (int i = 0; i < n; i++) a[i] = Mat(name + i);
        return a;
    }

    static AudioClip Clip(string name)
    {
        return Clip(name, 1f);
    }

    static AudioClip Clip(string name, float seconds)
    {
        return AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);
    }

    static AudioClip[] Clips(string name, int n)
    {
        var a = new AudioClip[n];
        for (int i = 0; i < n; i++) a[i] = Clip(name + i);
        return a;
    }

    static AudioSource Source(GameObject go, AudioClip clip = null)
    {
        var a = go.AddComponent<AudioSource>();
        a.clip = clip;
        return a;
    }

    static ParticleSystem Particles(string name, GameObject parent)
    {
        return Obj(name, parent).AddComponent<ParticleSystem>();
    }

    static Light MakeLight(GameObject parent)
    {
        return Obj("Light", parent).AddComponent<Light>();
    }

    /// <summary>
    /// A text asset holding the file at path (below the folder that holds Assets).
    /// </summary>
    static TextAsset Asset(string path)
    {
        return new TextAsset(File.ReadAllBytes(Host.AssetPath(path)));
    }

    static TextAsset Environment(string name)
    {
        return Asset("Assets/Data/Environments/" + name + ".bytes");
    }
}
