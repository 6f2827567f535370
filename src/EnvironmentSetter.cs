/*
 * Holds environment presets (fog, water, audio, terrain colours, light intensity) and pushes the
 * current one into render settings, materials and lights. On Awake it picks a preset from dats.
 * The choice uses a static index kept for the whole process and a launch count in PlayerPrefs that
 * gates random variations. Awake then calls WriteValues to apply it. EnvironmentDat.Lerp blends
 * two presets into a third, ReadValues builds a preset back from the live materials, and
 * LoadFromString parses a preset from XML.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

[System.Serializable]
public class EnvironmentSetter : MonoBehaviour
{
    /// <summary>
    /// Static, so it outlives scene reloads. Awake rolls the preset and the one-time random choices
    /// only while it is still -1; later loads reuse the same index.
    /// </summary>
    static int index = -1;

    [System.Serializable]
    public class FogDat
    {
        public Color color;
        public float density;
    }

    [System.Serializable]
    public class WaterDat
    {
        public Color color;
        public float amount;
        /// <summary>
        /// Serialized under the XML element name "low" rather than "tint".
        /// </summary>
        [XmlElement("low")] public Color tint;
        public Color gridcol;
        public Color splashcolor = Color.white;
    }

    [System.Serializable]
    public class AudioDat
    {
        public float targetdecay;
        public float targetdefend;
        public AudioReverbPreset reverbpreset = AudioReverbPreset.Psychotic;
        public float targetattack = 1f;
        public float lpf_min = 1000;
        public float lpf_minrate = 50;
        public float lpf_max = 8000;
        public float lpf_maxrate = 400;
    }

    [System.Serializable]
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

    [System.Serializable]
    public class EnvironmentDat
    {
        public string name;
        public FogDat fog = new FogDat();
        public WaterDat water = new WaterDat();
        public AudioDat audiodat = new AudioDat();
        public WorldDat worlddat = new WorldDat();
        public Color ambientLight;
        public float lightintensity;

        /// <summary>
        /// Writes into curdat a blend from a (t=0) to dat (t=1); Unity's Lerp clamps t to 0..1. The
        /// reverb preset is not blended but taken straight from dat. With fast set, one fog factor
        /// is multiplied by ten: when curdat's density is below the target, the colour runs ahead;
        /// otherwise the density does. Example: t=0.05 with curdat density 0.01 and target 0.03
        /// puts colour halfway and density 5% of the way; any t from 0.1 up saturates the sped-up
        /// channel.
        /// </summary>
        public static void Lerp(EnvironmentDat curdat, EnvironmentDat a, EnvironmentDat dat, float t, bool fast = false)
        {
            float real = t;
            float fog = t;
            if (fast)
            {
                if (curdat.fog.density < dat.fog.density)
                {
                    real = 10 * real;
                }
                else
                {
                    fog = 10 * fog;
                }
            }

            curdat.fog.color = Color.Lerp(a.fog.color, dat.fog.color, real);
            curdat.fog.density = Mathf.Lerp(a.fog.density, dat.fog.density, fog);
            curdat.ambientLight = Color.Lerp(a.ambientLight, dat.ambientLight, t);

            curdat.water.color = Color.Lerp(a.water.color, dat.water.color, t);
            curdat.water.amount = Mathf.Lerp(a.water.amount, dat.water.amount, t);
            curdat.water.tint = Color.Lerp(a.water.tint, dat.water.tint, t);
            curdat.water.gridcol = Color.Lerp(a.water.gridcol, dat.water.gridcol, t);
            curdat.water.splashcolor = Color.Lerp(a.water.splashcolor, dat.water.splashcolor, t);
            curdat.lightintensity = Mathf.Lerp(a.lightintensity, dat.lightintensity, t);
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
            // World fog density and colour use the same split factors as the scene fog above.
            curdat.worlddat.fogDensity = Mathf.Lerp(a.worlddat.fogDensity, dat.worlddat.fogDensity, fog);
            curdat.worlddat.fogColor = Color.Lerp(a.worlddat.fogColor, dat.worlddat.fogColor, real);
        }

        /// <summary>
        /// XmlSerializer builds the object through its constructor, so elements missing from the
        /// text keep the field initialisers, such as the nested parts, white splash and audio
        /// defaults. Malformed XML makes Deserialize throw. The instance created first is
        /// discarded.
        /// </summary>
        public static EnvironmentDat LoadFromString(string stringdata)
        {
            EnvironmentDat dat = new EnvironmentDat();

            XmlSerializer serializer = new XmlSerializer(typeof(EnvironmentDat));
            using (StringReader reader = new StringReader(stringdata))
                dat = (EnvironmentDat)serializer.Deserialize(reader);

            return dat;
        }
    }

    /// <summary>
    /// Awake indexes this list, so it must hold at least one entry.
    /// </summary>
    public List<EnvironmentDat> dats = new List<EnvironmentDat>();
    [HideInInspector] public bool bbqsOn = true;
    public GameObject discountLabel;
    public static bool reverseAudio;
    public EnvironmentDat dat = new EnvironmentDat();
    public Material watergridmaterial, watersplashmaterial, watersplashmaterial2, watermaterial;
    /// <summary>
    /// Every light gets the same intensity; ReadValues samples only the first.
    /// </summary>
    public Light[] lights;
    public float lerpspeed = 0.1f;
    /// <summary>
    /// Each material gets identical colours; ReadValues reads back only the first.
    /// </summary>
    public Material[] terrainmaterials;

    /// <summary>
    /// Scene fog takes fog.color while terrain materials take worlddat.fogColor.
    /// </summary>
    void WriteValues()
    {
        EnvironmentDat curdat = dat;
        RenderSettings.fogColor = curdat.fog.color;
        RenderSettings.fogDensity = 0f;
        RenderSettings.ambientLight = curdat.ambientLight;
        watermaterial.SetColor("_Color", curdat.water.color);
        watermaterial.SetFloat("_Amount", curdat.water.amount);
        watermaterial.SetColor("_Tint", curdat.water.tint);
        watergridmaterial.SetColor("_TintColor", curdat.water.gridcol);
        watersplashmaterial.SetColor("_TintColor", curdat.water.splashcolor);
        Color c = curdat.water.splashcolor;
        c.a = watersplashmaterial.GetColor("_TintColor").a;
        watersplashmaterial2.SetColor("_TintColor", c);

        foreach (Light x in lights)
        {
            x.intensity = curdat.lightintensity;
        }

        foreach (Material mat in terrainmaterials)
        {
            mat.SetColor("_Color", curdat.worlddat.color);
            mat.SetColor("_HighlightColor", curdat.worlddat.high);
            mat.SetColor("_ShadowColor", curdat.worlddat.shadow);
            mat.SetColor("_DisplacementHighlight", curdat.worlddat.displacementHighlight);
            mat.SetColor("_DisplacementShadow", curdat.worlddat.displacementShadowColor);
            mat.SetFloat("_FogDensity", 0f);
            mat.SetColor("_FogColor", curdat.worlddat.fogColor);
        }
    }

    /// <summary>
    /// Inverse of WriteValues, building a new preset from the live state, so lights and
    /// terrainmaterials must be non-empty. Audio values and name stay at a fresh EnvironmentDat's
    /// defaults.
    /// </summary>
    EnvironmentDat ReadValues()
    {
        EnvironmentDat curdat = new EnvironmentDat();
        curdat.fog.color = RenderSettings.fogColor;
        curdat.fog.density = RenderSettings.fogDensity;
        curdat.ambientLight = RenderSettings.ambientLight;
        curdat.water.color = watermaterial.GetColor("_Color");
        curdat.water.amount = watermaterial.GetFloat("_Amount");
        curdat.water.tint = watermaterial.GetColor("_Tint");
        curdat.water.gridcol = watergridmaterial.GetColor("_TintColor");
        curdat.water.splashcolor = watersplashmaterial.GetColor("_TintColor");
        curdat.lightintensity = lights[0].intensity;

        Material mat = terrainmaterials[0];

        curdat.worlddat.color = mat.GetColor("_Color");
        curdat.worlddat.high = mat.GetColor("_HighlightColor");
        curdat.worlddat.shadow = mat.GetColor("_ShadowColor");
        curdat.worlddat.displacementHighlight = mat.GetColor("_DisplacementHighlight");
        curdat.worlddat.displacementShadowColor = mat.GetColor("_DisplacementShadow");
        curdat.worlddat.fogDensity = mat.GetFloat("_FogDensity");
        curdat.worlddat.fogColor = mat.GetColor("_FogColor");

        return curdat;
    }

    void Awake()
    {
        // Read on every Awake, but incremented and stored only on the first Awake of the process.
        int count = PlayerPrefs.GetInt("StartCount", 0);
        if (EnvironmentSetter.index < 0)
        {
            EnvironmentSetter.index = Random.Range(0, dats.Count);
            // Uses the count before the increment. From the fourth launch on (stored 3 or more),
            // bbqsOn turns off with chance 2 in 3; earlier launches keep it on.
            if (count > 2 && Random.Range(0, 3) < 2)
            {
                bbqsOn = false;
            }
            else
            {
                bbqsOn = true;
            }

            count++;
            PlayerPrefs.SetInt("StartCount", count);
            // Both are gated on the incremented count being above 3 and are independent 1-in-10
            // rolls. Example: stored 3 becomes 4, so both rolls happen from the fourth launch.
            reverseAudio = count > 3 && Random.Range(0, 10) == 0;
            discountLabel.SetActive(count > 3 && Random.Range(0, 10) == 0);
        }
        else
        {
            // Later loads in the same process never reverse audio, and bbqsOn is not reassigned.
            reverseAudio = false;
        }
        // Launches one to three (count 1 to 3 after the increment) always get dats[0]. The rolled
        // index applies from the fourth launch on, including later reloads, since count is re-read
        // from PlayerPrefs.
        if (count > 3)
        {
            dat = dats[EnvironmentSetter.index];
        }
        else
        {
            dat = dats[0];
        }

        foreach (Material mat in terrainmaterials)
        {
            mat.SetFloat("_Overworld", bbqsOn ? 0 : 1);
        }

        WriteValues();
    }

    string FullPath_Environment(string ename)
    {
        return "Assets/Data/Environments/" + ename + ".bytes";
    }

    string ResourcePath_Environment(string ename)
    {
        Debug.LogError("this doesn't work!");
        return "Data/" + ename;
    }

    /// <summary>
    /// Replaces dat only; materials and lights stay unchanged until WriteValues runs.
    /// </summary>
    public void LoadFromString(string stringdata)
    {
        dat = EnvironmentDat.LoadFromString(stringdata);
    }
}
