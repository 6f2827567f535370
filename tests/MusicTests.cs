using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// The music jobs, played in WorldExplore as the example builds it.
public class MusicTests : GameTest
{
    // A block of samples pulled from the synth the way the music's AudioSource pulls them.
    static float[] Samples(MusicSynth synth)
    {
        var data = new float[4410];
        typeof(MusicSynth).GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(synth, new object[] { data, 2 });
        return data;
    }

    static Game Play(string script)
    {
        Play("WorldExplore", script);
        return UnityEngine.Object.FindObjectOfType<Game>();
    }

    [Fact]
    public void EnteringAnIslandPlaysItsMelody()
    {
        var game = Play("wait 1\npress UpArrow\nwait 0.7\npress UpArrow\nwait 7\n");
        Assert.False(game.gamestate.overworld);
        int seed = game.gamestate.metagame.islands["beach"].musicseed;
        Assert.Equal(seed, game.musicplayer.curplaying);
        Assert.Contains(Samples(game.musicsynth), s => Math.Abs(s) > 0.01f);

        // The same seed makes the same notes, and so the same samples.
        var synths = new[] { Melody(seed), Melody(seed) };
        for (int i = 0; i < 40; i++)
        {
            Host.Frame();
            Assert.Equal(Samples(synths[0]), Samples(synths[1]));
        }
    }

    static MusicSynth Melody(int seed)
    {
        var synth = new GameObject("music").AddComponent<MusicSynth>();
        var player = synth.gameObject.AddComponent<MusicPlayer>();
        player.seedstr = seed;
        player.LoadMelody();
        return synth;
    }

    [Fact]
    public void FadeSynthSilencesTheSamples()
    {
        var game = Play("wait 1\n");
        Assert.Contains(Samples(game.musicsynth), s => Math.Abs(s) > 0.01f);
        game.StartCoroutine("FadeSynth");
        for (int i = 0; i < 60; i++) Host.Frame();
        Assert.Equal(0f, game.musicsynth.gain);
        Assert.All(Samples(game.musicsynth), s => Assert.Equal(0f, s));
    }
}
