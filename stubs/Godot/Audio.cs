// Stand-in for the Godot engine (GodotSharp): the audio server, streams and the stream player. No sound is made;
// a generator's buffer empties at its mix rate in real time, as Godot's mixer would empty it.
using System;
using System.Diagnostics;

namespace Godot
{
public static class AudioServer
{
    /// <summary>Godot's default output rate.</summary>
    public static float GetMixRate() => 44100f;
}

public class AudioStream : Resource
{
    internal virtual AudioStreamPlayback InstantiatePlayback() => null;
}

public class AudioStreamGenerator : AudioStream
{
    public float MixRate { get; set; } = 44100f;
    public float BufferLength { get; set; } = 0.5f;
    internal override AudioStreamPlayback InstantiatePlayback() =>
        new AudioStreamGeneratorPlayback((int)(MixRate * BufferLength), MixRate);
}

public class AudioStreamPlayback : RefCounted
{
    internal virtual void SetPlaying(bool playing) { }
}

public class AudioStreamPlaybackResampled : AudioStreamPlayback { }

/// <summary>A ring of frames that fills by PushBuffer and drains at the mix rate while its player plays. Thread-safe.</summary>
public class AudioStreamGeneratorPlayback : AudioStreamPlaybackResampled
{
    private readonly int _capacity;
    private readonly double _rate;
    private double _filled;
    private long _last;
    private bool _playing;

    internal AudioStreamGeneratorPlayback(int capacity, float mixRate)
    {
        _capacity = capacity;
        _rate = mixRate;
    }

    internal override void SetPlaying(bool playing)
    {
        lock (this)
        {
            Drain();
            _playing = playing;
        }
    }

    // Takes out what the mixer has played since the last look.
    private void Drain()
    {
        long now = Stopwatch.GetTimestamp();
        if (_playing) _filled = Math.Max(0, _filled - (now - _last) * _rate / Stopwatch.Frequency);
        _last = now;
    }

    public int GetFramesAvailable()
    {
        lock (this)
        {
            Drain();
            return _capacity - (int)Math.Ceiling(_filled);
        }
    }

    public bool CanPushBuffer(int amount) => GetFramesAvailable() >= amount;

    /// <summary>False, and nothing taken, when the frames do not fit.</summary>
    public bool PushBuffer(Vector2[] frames)
    {
        lock (this)
        {
            Drain();
            if (_filled + frames.Length > _capacity) return false;
            _filled += frames.Length;
            return true;
        }
    }

    public bool PushFrame(Vector2 frame) => PushBuffer(new[] { frame });

    public void ClearBuffer()
    {
        lock (this) _filled = 0;
    }
}

public partial class AudioStreamPlayer : Node
{
    private AudioStreamPlayback _playback;

    public AudioStream Stream { get; set; }
    public float VolumeDb { get; set; }
    public StringName Bus { get; set; } = "Master";
    public bool Playing => _playback != null;

    public void Play(float fromPosition = 0)
    {
        _playback?.SetPlaying(false);
        _playback = Stream?.InstantiatePlayback();
        _playback?.SetPlaying(true);
    }

    public void Stop()
    {
        _playback?.SetPlaying(false);
        _playback = null;
    }

    public AudioStreamPlayback GetStreamPlayback() => _playback;
}
}
