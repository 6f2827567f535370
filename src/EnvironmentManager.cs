/*
 * Defines the serializable environment preset type with its fog, water, audio and world parts, its
 * XML loader and its blend routine, and a component that eases a live preset toward a target
 * preset. EnvironmentDat.Lerp is the shared step: it writes into one preset a blend of two others,
 * and the component calls it each fixed step before pushing the result into render settings, water
 * materials, lights, terrain materials and the synth. LoadFromString replaces the target preset,
 * and the live one then eases toward it.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

[Serializable]
public class EnvironmentManager : MonoBehaviour
{
    [Serializable]
    public class FogDat
    {
        public Color color;
        public float density;
    }
    [Serializable]
    public class WaterDat
    {
        public Color color;
        public float amount;
        /// <summary>
        /// XmlSerializer reads and writes this field under the element name "low".
        /// </summary>
        [XmlElement("low")]
        public Color tint;
        public Color gridcol;
        /// <summary>
        /// Field initialisers set these defaults for presets whose XML omits an element.
        /// </summary>
        public Color splashcolor = Color.white;
    }
    [Serializable]
    public class AudioDat
    {
        public float targetdecay;
        public float targetdefend;
        public AudioReverbPreset reverbpreset = AudioReverbPreset.Psychotic;
        public float targetattack = 1f;
        public float lpf_min = 1000f;
        public float lpf_minrate = 50f;
        public float lpf_max = 8000f;
        public float lpf_maxrate = 400f;
    }
    [Serializable]
    public class WorldDat
    {
        public Color color;

        public Color high;
        public Color shadow;
        public Color displacementHighlight;
        public Color displacementShadowColor;
        public float fogDensity;
        public Color fogColor;
    }
    [Serializable]
    public class EnvironmentDat
    {
        public string name;
        public Color ambientLight;
        public float lightintensity;
        public EnvironmentManager.FogDat fog = new EnvironmentManager.FogDat();
        public EnvironmentManager.WaterDat water = new EnvironmentManager.WaterDat();
        public EnvironmentManager.AudioDat audiodat = new EnvironmentManager.AudioDat();
        public EnvironmentManager.WorldDat worlddat = new EnvironmentManager.WorldDat();
        /// <summary>
        /// Writes into curdat a blend from a toward dat at fraction t, clamped to 0..1 by Unity's
        /// Lerp. curdat and a may be the same object, because each field is read from a before the
        /// same field of curdat is written. name is not touched and the reverb preset is copied
        /// outright. With fast set, one fog term moves ten times faster: colour while density is
        /// below the target, density otherwise.
        /// </summary>
        public static void Lerp(EnvironmentManager.EnvironmentDat curdat, EnvironmentManager.EnvironmentDat a, EnvironmentManager.EnvironmentDat dat, float t, bool fast = false)
        {
            float fogcolort = t;
            float fogdensityt = t;
            if (fast)
            {
                if (curdat.fog.density < dat.fog.density)
                {
                    fogcolort = 10f * fogcolort;
                }
                else
                {
                    fogdensityt = 10f * fogdensityt;
                }
            }
            curdat.fog.color = Color.Lerp(a.fog.color, dat.fog.color, fogcolort);
            curdat.fog.density = Mathf.Lerp(a.fog.density, dat.fog.density, fogdensityt);
            curdat.ambientLight = Color.Lerp(a.ambientLight, dat.ambientLight, t);
            curdat.water.color = Color.Lerp(a.water.color, dat.water.color, t);
            curdat.water.amount = Mathf.Lerp(a.water.amount, dat.water.amount, t);
            curdat.water.tint = Color.Lerp(a.water.tint, dat.water.tint, t);
            curdat.water.gridcol = Color.Lerp(a.water.gridcol, dat.water.gridcol, t);
            curdat.water.splashcolor = Color.Lerp(a.water.splashcolor, dat.water.splashcolor, t);
            curdat.lightintensity = Mathf.Lerp(a.lightintensity, dat.lightintensity, t);
            // An enum cannot be blended, so the target preset takes effect at once.
            curdat.audiodat.reverbpreset = dat.audiodat.reverbpreset;
            curdat.audiodat.lpf_max = Mathf.Lerp(a.audiodat.lpf_max, dat.audiodat.lpf_max, t);
            curdat.audiodat.lpf_min = Mathf.Lerp(a.audiodat.lpf_min, dat.audiodat.lpf_min, t);
            curdat.audiodat.lpf_maxrate = Mathf.Lerp(a.audiodat.lpf_maxrate, dat.audiodat.lpf_maxrate, t);
            curdat.audiodat.lpf_minrate = Mathf.Lerp(a.audiodat.lpf_minrate, dat.audiodat.lpf_minrate, t);
            curdat.audiodat.targetattack = Mathf.Lerp(a.audiodat.targetattack, dat.audiodat.targetattack, t);
            curdat.audiodat.targetdecay = Mathf.Lerp(a.audiodat.targetdecay, dat.audiodat.targetdecay, t);
            curdat.audiodat.targetdefend = Mathf.Lerp(a.audiodat.targetdefend, dat.audiodat.targetdefend, t);
            curdat.worlddat.color = Color.Lerp(a.worlddat.color, dat.worlddat.color, t);
            curdat.worlddat.high = Color.Lerp(a.worlddat.high, dat.worlddat.high, t);
            curdat.worlddat.shadow = Color.Lerp(a.worlddat.shadow, dat.worlddat.shadow, t);
            curdat.worlddat.displacementHighlight = Color.Lerp(a.worlddat.displacementHighlight, dat.worlddat.displacementHighlight, t);
            curdat.worlddat.displacementShadowColor = Color.Lerp(a.worlddat.displacementShadowColor, dat.worlddat.displacementShadowColor, t);
            // The terrain fog values use the fog fractions, so they keep pace with the global fog
            // during a fast blend.
            curdat.worlddat.fogDensity = Mathf.Lerp(a.worlddat.fogDensity, dat.worlddat.fogDensity, fogdensityt);
            curdat.worlddat.fogColor = Color.Lerp(a.worlddat.fogColor, dat.worlddat.fogColor, fogcolort);
        }
        /// <summary>
        /// Builds a preset from XML text; elements missing from the text keep the field
        /// initialisers' defaults. Malformed text makes XmlSerializer.Deserialize throw
        /// InvalidOperationException, which reaches the caller.
        /// </summary>
        public static EnvironmentManager.EnvironmentDat LoadFromString(string stringdata)
        {
            EnvironmentManager.EnvironmentDat result = new EnvironmentManager.EnvironmentDat();
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(EnvironmentManager.EnvironmentDat));
            XmlReaderSettings settings = new XmlReaderSettings();
            // With no resolver, the reader does not fetch external entities or DTDs named in the
            // text.
            settings.XmlResolver = null;
            using (StringReader stringReader = new StringReader(stringdata))
            using (XmlReader xmlReader = XmlReader.Create(stringReader, settings))
            {
                result = (EnvironmentManager.EnvironmentDat)xmlSerializer.Deserialize(xmlReader);
            }
            return result;
        }
    }
    public MusicSynth synth;
    public AudioSource mainwater;
    public AudioReverbFilter reverbfilter;
    public Material watergridmaterial;
    public Material watersplashmaterial;
    public Material watersplashmaterial2;
    public Material watermaterial;
    public Light[] lights;
    public Material[] terrainmaterials;
    /// <summary>
    /// Target preset; LoadFromString replaces it with a new object.
    /// </summary>
    public EnvironmentManager.EnvironmentDat dat = new EnvironmentManager.EnvironmentDat();
    /// <summary>
    /// Live preset that TickValues eases toward dat and WriteValues applies.
    /// </summary>
    private EnvironmentManager.EnvironmentDat curdat = new EnvironmentManager.EnvironmentDat();

    public float lerpspeed = 0.1f;
    /// <summary>
    /// Applies the live preset to global render settings, the water materials, every light and
    /// every terrain material, then updates the synth.
    /// </summary>
    private void WriteValues()
    {
        RenderSettings.fogColor = this.curdat.fog.color;
        RenderSettings.fogDensity = this.curdat.fog.density;
        RenderSettings.ambientLight = this.curdat.ambientLight;
        this.watermaterial.SetColor("_Color", this.curdat.water.color);
        this.watermaterial.SetFloat("_Amount", this.curdat.water.amount);
        this.watermaterial.SetColor("_Tint", this.curdat.water.tint);
        this.watergridmaterial.SetColor("_TintColor", this.curdat.water.gridcol);
        this.watersplashmaterial.SetColor("_TintColor", this.curdat.water.splashcolor);
        Color color = this.curdat.water.splashcolor;
        // The alpha read back is the one just written, so both splash materials end up with the
        // same colour.
        color.a = this.watersplashmaterial.GetColor("_TintColor").a;
        this.watersplashmaterial2.SetColor("_TintColor", color);
        for (int i = 0; i < this.lights.Length; i++)
        {
            this.lights[i].intensity = this.curdat.lightintensity;
        }
        for (int j = 0; j < this.terrainmaterials.Length; j++)
        {
            Material material = this.terrainmaterials[j];
            material.SetColor("_Color", this.curdat.worlddat.color);
            material.SetColor("_HighlightColor", this.curdat.worlddat.high);
            material.SetColor("_ShadowColor", this.curdat.worlddat.shadow);
            material.SetColor("_DisplacementHighlight", this.curdat.worlddat.displacementHighlight);
            material.SetColor("_DisplacementShadow", this.curdat.worlddat.displacementShadowColor);
            material.SetFloat("_FogDensity", this.curdat.worlddat.fogDensity);
            material.SetColor("_FogColor", this.curdat.worlddat.fogColor);
        }
        this.SynthWrite();
    }
    /// <summary>
    /// Captures the current scene state as a new preset; it reads only lights[0] and
    /// terrainmaterials[0], so both arrays need at least one entry.
    /// </summary>
    private EnvironmentManager.EnvironmentDat ReadValues()
    {
        EnvironmentManager.EnvironmentDat environmentDat = new EnvironmentManager.EnvironmentDat();
        environmentDat.fog.color = RenderSettings.fogColor;
        environmentDat.fog.density = RenderSettings.fogDensity;
        environmentDat.ambientLight = RenderSettings.ambientLight;
        environmentDat.water.color = this.watermaterial.GetColor("_Color");
        environmentDat.water.amount = this.watermaterial.GetFloat("_Amount");
        environmentDat.water.tint = this.watermaterial.GetColor("_Tint");
        environmentDat.water.gridcol = this.watergridmaterial.GetColor("_TintColor");
        environmentDat.water.splashcolor = this.watersplashmaterial.GetColor("_TintColor");
        environmentDat.lightintensity = this.lights[0].intensity;
        Material material = this.terrainmaterials[0];
        environmentDat.worlddat.color = material.GetColor("_Color");
        environmentDat.worlddat.high = material.GetColor("_HighlightColor");
        environmentDat.worlddat.shadow = material.GetColor("_ShadowColor");
        environmentDat.worlddat.displacementHighlight = material.GetColor("_DisplacementHighlight");
        environmentDat.worlddat.displacementShadowColor = material.GetColor("_DisplacementShadow");
        environmentDat.worlddat.fogDensity = material.GetFloat("_FogDensity");
        environmentDat.worlddat.fogColor = material.GetColor("_FogColor");
        return environmentDat;
    }
    void Start()
    {
        // curdat becomes the same object as dat; after LoadFromString assigns a new dat, curdat
        // keeps the old object and eases toward the new one.
        this.curdat = this.dat;
    }
    private void TickValues()
    {
        // Fraction of the remaining gap closed per step; example at a 0.02 s step: 0.1 * 0.02 =
        // 0.002.
        float t = lerpspeed * Time.fixedDeltaTime;
        EnvironmentManager.EnvironmentDat.Lerp(this.curdat, this.curdat, this.dat, t, false);
    }
    private void SynthWrite()
    {
        // Reads the target preset, not the live one, so the synth jumps to the new values instead
        // of easing.
        EnvironmentManager.AudioDat audiodat = this.dat.audiodat;
        this.synth.lpf_min = audiodat.lpf_min;
        this.synth.lpf_max = audiodat.lpf_max;
        if (this.reverbfilter.reverbPreset != audiodat.reverbpreset)
        {
            this.reverbfilter.reverbPreset = audiodat.reverbpreset;
        }
        this.synth.decay = audiodat.targetdecay;
        this.synth.defend = audiodat.targetdefend;
        this.synth.attack = audiodat.targetattack;
    }
    void FixedUpdate()
    {
        // The blend runs before the write so each step applies the updated values.
        this.TickValues();
        this.WriteValues();
    }
    private string FullPath_Environment(string ename)
    {
        // Example: "dusk" gives "Assets/Data/Environments/dusk.bytes".
        return "Assets/Data/Environments/" + ename + ".bytes";
    }
    private string ResourcePath_Environment(string ename)
    {
        Debug.LogError("this doesn't work!");
        return "Data/" + ename;
    }
    public void LoadFromString(string stringdata)
    {
        this.dat = EnvironmentManager.EnvironmentDat.LoadFromString(stringdata);
    }
}
