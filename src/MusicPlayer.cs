using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays a melody made from a seed on the MusicSynth beside it, a note every notelength seconds,
/// resting while quiettime lasts. The same seed always gives the same melody.
/// </summary>
public class MusicPlayer : MonoBehaviour
{
    [HideInInspector] public int seedstr;
    [HideInInspector] public int curplaying;
    [HideInInspector] public float quiettime;
    const float notelength = 0.25f;
    const float basefrequency = 220f;
    const int melodylength = 16;

    // Semitones above the base note; a rest is -1.
    static readonly int[] scale = { 0, 2, 4, 7, 9, 12, 14, 16 };

    List<int> melody = new List<int>();
    int noteindex;
    float notetimer;
    MusicSynth synth;

    void Awake()
    {
        synth = GetComponent<MusicSynth>();
        var game = (Game)FindObjectOfType(typeof(Game));
        if (game != null)
        {
            game.musicplayer = this;
            game.musicsource = GetComponent<AudioSource>();
        }
    }

    void Start()
    {
        LoadMelody();
    }

    public void LoadMelody()
    {
        var rnd = new System.Random(seedstr);
        melody.Clear();
        for (int i = 0; i < melodylength; i++)
        {
            melody.Add(rnd.Next(4) == 0 ? -1 : scale[rnd.Next(scale.Length)]);
        }
        curplaying = seedstr;
        noteindex = 0;
        notetimer = 0;
    }

    void Update()
    {
        if (quiettime > 0)
        {
            quiettime -= Time.deltaTime;
            return;
        }
        notetimer -= Time.deltaTime;
        if (notetimer > 0 || melody.Count == 0) { return; }
        notetimer += notelength;
        int note = melody[noteindex];
        noteindex = (noteindex + 1) % melody.Count;
        if (note >= 0)
        {
            synth.NoteOn(basefrequency * Mathf.Pow(2f, note / 12f));
        }
    }
}
