/*
 * Cycles the scene's look and sound through a grid of environment presets loaded from XML text
 * assets: one row per tileset and one column per time of day. FixedUpdate moves the time of day on
 * a timer and starts a faster blend when the tileset or lost flag changes. TickValues eases the
 * shared global_cur state toward the chosen preset, and WriteValues pushes global_cur into fog,
 * ambient light, water and terrain materials, lights and the music synth.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;

[Serializable]
public class EnvironmentFader : MonoBehaviour
{
    public TextAsset lostphase;

    public TextAsset[] phases1 = new TextAsset[6];
    public TextAsset[] phases2 = new TextAsset[6];
    public TextAsset[] phases3 = new TextAsset[6];
    public TextAsset[] phases4 = new TextAsset[6];
    public TextAsset[] phases5 = new TextAsset[6];


    /// <summary>
    /// Filled by SetupEnvironmentArray; indexed as [tileset, timeofday], so tileset must be 0..4.
    /// </summary>
    private EnvironmentManager.EnvironmentDat[,] phases;

    public Material[] tilesets;
    public Material watergridmaterial;
    public Material watersplashmaterial;
    public Material watersplashmaterial2;
    public Material watermaterial;
    public Light[] lights;

    public MusicSynth synth;
    public AudioSource mainwater;
    public AudioReverbFilter reverbfilter;

    private EnvironmentManager.EnvironmentDat global_cur;

    public float phaselength = 10f;
    public float lerpspeed = 4E-2f;
    public static int global_target_tileset;

    void SetupEnvironmentArray() 
    {
        // Column count comes from phases1, so each of phases2 to phases5 must be at least as long.
        phases = new EnvironmentManager.EnvironmentDat[5, phases1.Length];
        for (int i = 0; i < phases1.Length; i++)
        {
            phases[0, i] = EnvironmentManager.EnvironmentDat.LoadFromString(phases1[i].text);
            phases[1, i] = EnvironmentManager.EnvironmentDat.LoadFromString(phases2[i].text);
            phases[2, i] = EnvironmentManager.EnvironmentDat.LoadFromString(phases3[i].text);
            phases[3, i] = EnvironmentManager.EnvironmentDat.LoadFromString(phases4[i].text);
            phases[4, i] = EnvironmentManager.EnvironmentDat.LoadFromString(phases5[i].text);
        }
    }

    private EnvironmentManager.EnvironmentDat target;
    public int tileset;
    /// <summary>
    /// Last seen tileset and lost values; FixedUpdate compares them with the public fields to spot
    /// changes.
    /// </summary>
    private int _tileset;


    public bool lost;
    private bool _lost;

    public int timeofday;

    [HideInInspector]
    public float timer;

    /// <summary>
    /// Seconds left of the faster blend; it goes negative and stays there until the next change
    /// resets it.
    /// </summary>
    private float fasttransition;

    void Start()
    {
        SetupEnvironmentArray();
        target = phases[tileset, timeofday];
        global_cur = new EnvironmentManager.EnvironmentDat();
        // Unity's Lerp clamps t to 1, so t = 1000 copies the target straight into global_cur and
        // the first frame starts at the preset.
        EnvironmentManager.EnvironmentDat.Lerp(this.global_cur, this.global_cur, this.target, 1000f, false);
        WriteValues();
    }
    void FixedUpdate () {
        this.timer += Time.fixedDeltaTime;
        if (this.timer > this.phaselength)
        {
            // Example with six phases: timeofday 5 wraps to 0 after phaselength seconds.
            this.timeofday = (this.timeofday + 1) % this.phases1.Length;
            this.target = this.phases[this.tileset, this.timeofday];
            this.timer = 0f;
        }
        // A change of lost also triggers a fast blend, but the target is still chosen from tileset
        // and timeofday alone.
        if (this.tileset != this._tileset || this.lost != this._lost)
        {
            this._tileset = this.tileset;
            this._lost = this.lost;
            this.target = this.phases[this.tileset, this.timeofday];
            this.fasttransition = 6f;
        }
        this.fasttransition -= Time.fixedDeltaTime;
        this.TickValues();
        this.WriteValues();
	}

    private void TickValues()
    {
        // Each step moves a fraction t of the remaining gap, giving an easing curve. Example at a
        // 0.02 s step: 0.04 * 0.02 = 0.0008, or 0.008 during a fast blend.
        float t = lerpspeed * Time.fixedDeltaTime;
        if (this.fasttransition > 0f)
        {
            t = 10f * t;
        }
        EnvironmentManager.EnvironmentDat.Lerp(this.global_cur, this.global_cur, this.target, t, this.fasttransition > 0f);
    }
    private void WriteValues()
    {
        EnvironmentManager.EnvironmentDat environmentDat = this.global_cur;
        RenderSettings.fogColor = environmentDat.fog.color;
        RenderSettings.fogDensity = environmentDat.fog.density;
        RenderSettings.ambientLight = environmentDat.ambientLight;
        this.watermaterial.SetColor("_Color", environmentDat.water.color);
        this.watermaterial.SetFloat("_Amount", environmentDat.water.amount);
        this.watermaterial.SetColor("_Tint", environmentDat.water.tint);
        this.watergridmaterial.SetColor("_TintColor", environmentDat.water.gridcol);
        this.watersplashmaterial.SetColor("_TintColor", environmentDat.water.splashcolor);
        Color color = environmentDat.water.splashcolor;
        color.a = this.watersplashmaterial.GetColor("_TintColor").a;
        this.watersplashmaterial2.SetColor("_TintColor", color);

        for (int i = 0; i < this.lights.Length; i++)
        {
            this.lights[i].intensity = environmentDat.lightintensity;
        }
        for (int j = 0; j < this.tilesets.Length; j++)
        {
            Material material = this.tilesets[j];
            material.SetColor("_Color", this.global_cur.worlddat.color);
            material.SetColor("_HighlightColor", this.global_cur.worlddat.high);
            material.SetColor("_ShadowColor", this.global_cur.worlddat.shadow);
            material.SetColor("_DisplacementHighlight", this.global_cur.worlddat.displacementHighlight);
            material.SetColor("_DisplacementShadow", this.global_cur.worlddat.displacementShadowColor);
            material.SetFloat("_FogDensity", this.global_cur.worlddat.fogDensity);
            material.SetColor("_FogColor", this.global_cur.worlddat.fogColor);
        }
        this.SynthWrite();
    }

    private void SynthWrite()
    {
        EnvironmentManager.AudioDat audiodat = this.global_cur.audiodat;
        // The filter limits only rise here, by rate units per second, capped at the target.
        // Example: lpf_min 1000 toward 1500 at rate 50 with a 0.02 s step climbs 1 per step, about
        // 10 s in total.
        if (this.synth.lpf_min < audiodat.lpf_min)
        {
            this.synth.lpf_min = Mathf.Min(audiodat.lpf_min, this.synth.lpf_min + audiodat.lpf_minrate * Time.fixedDeltaTime);
        }
        if (this.synth.lpf_max < audiodat.lpf_max)
        {
            this.synth.lpf_max = Mathf.Min(audiodat.lpf_max, this.synth.lpf_max + audiodat.lpf_maxrate * Time.fixedDeltaTime);
        }
        if (this.reverbfilter.reverbPreset != audiodat.reverbpreset)
        {
            this.reverbfilter.reverbPreset = audiodat.reverbpreset;
        }
        // The envelope values ease by 5% of the gap per second of fixed time.
        this.synth.decay = Mathf.Lerp(this.synth.decay, audiodat.targetdecay, 0.05f * Time.fixedDeltaTime);
        this.synth.defend = Mathf.Lerp(this.synth.defend, audiodat.targetdefend, 0.05f * Time.fixedDeltaTime);
        this.synth.attack = Mathf.Lerp(this.synth.attack, audiodat.targetattack, 0.05f * Time.fixedDeltaTime);
    }
}
