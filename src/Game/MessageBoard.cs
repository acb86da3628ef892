/*
 * Keeps text messages in a first-in, first-out queue and plays an attention cue when one arrives.
 * Bootstrap runs once before the first scene loads: it loads the cue clip or synthesizes a chime,
 * and builds a hidden, persistent AudioSource on the SFX bus. Push and PushSilent enqueue text,
 * and ReadNext speaks and removes the oldest entry. OrphanCue switches the cue off for later
 * pushes, and SilenceCue stops the source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using UnityEngine;

namespace PathwayToMiririx.Game;

/// <summary>
/// Messenger pickups push their line onto a FIFO queue and play a cue;
/// the player hears each message on demand, oldest first.
/// </summary>
public static class MessageBoard
{
    const int SampleRate = 44100;

    static AudioSource _cueSrc;
    static AudioClip _cueClip;
    static bool _initialized;
    const string CuePath = "Audio/Music/Musical Cues/Special Message cue 3 TrumpetLegato";
    static readonly Queue<string> _pending = new();
    static bool _cueOrphaned;

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Bootstrap()
    {
        _cueClip = Resources.Load<AudioClip>(CuePath);
        if (_cueClip == null)
        {
            Debug.LogWarning($"[MessageBoard] trumpet cue not found at {CuePath} — falling back to synth chime.");
            _cueClip = MakeMessageChime();
        }
        var root = new UnityEngine.GameObject("[MessageBoard]");
        // The root is hidden and survives scene loads, so the cue source lasts for the whole
        // session.
        root.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(root);

        var cue = new UnityEngine.GameObject("Cue");
        cue.transform.SetParent(root.transform);
        _cueSrc = cue.AddComponent<AudioSource>();
        _cueSrc.clip = _cueClip;
        _cueSrc.playOnAwake = false;
        _cueSrc.loop = false;
        _cueSrc.spatialBlend = 0f;
        _cueSrc.volume = 1f;
        var cueBound = cue.AddComponent<BoundAudioSource>();
        cueBound.Bus = "SFX";
        cueBound.SetBaseline(1f);

        // This is set last. Push checks it, so a push before setup completes still queues its text
        // but plays no cue.
        _initialized = true;
    }

    /// <summary>Queue the message in pickup order and play the cue
    /// immediately.</summary>
    public static void Push(string text, float cueVolume = 1f)
    {
        if (string.IsNullOrEmpty(text))
            return;
        _pending.Enqueue(text);
        // The text is queued even when the cue cannot play. The volume is clamped to 0..1, and
        // AttentionFocus is held for the clip's length.
        if (_initialized && _cueSrc != null && _cueClip != null && !_cueOrphaned)
        {
            _cueSrc.PlayOneShot(_cueClip, Mathf.Clamp01(cueVolume));
            AttentionFocus.Hold(_cueClip.length);
        }
    }

    /// <summary>Queue a message without playing the cue — for
    /// pickups that give their own cue.</summary>
    public static void PushSilent(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;
        _pending.Enqueue(text);
    }

    public static void SilenceCue()
    {
        if (_cueSrc != null)
            _cueSrc.Stop();
    }

    public static void OrphanCue()
    {
        // Nothing shown here clears this flag, so later Push calls stay silent.
        _cueOrphaned = true;
    }

    /// <summary>Speak the next queued message, oldest first.</summary>
    public static void ReadNext()
    {
        if (_pending.Count == 0)
        {
            Speech.Say("No messages.");
            return;
        }

        Speech.SayUrgentForced(_pending.Dequeue());
    }

    public static int PendingCount => _pending.Count;

    static AudioClip MakeMessageChime()
    {
        // At 44100 Hz, 0.35 s gives 15435 mono samples. The envelope decays from 1 to about 0.011,
        // and t*0.35 turns the normalized position back into seconds.
        int sampleCount = Mathf.CeilToInt(0.35f * SampleRate);
        var samples = new float[sampleCount];
        for (int i = 0; i < sampleCount; i++)
        {
            float t = (float)i / sampleCount;
            float env = Mathf.Exp(-4.5f * t);
            float f = Mathf.Lerp(660f, 990f, t);
            samples[i] = 0.55f * Mathf.Sin(2f * Mathf.PI * f * t * 0.35f) * env;
        }

        var clip = AudioClip.Create("MessageChime", sampleCount, 1, SampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
