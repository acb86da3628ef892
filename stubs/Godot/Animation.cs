// Stand-in for the Godot engine (GodotSharp): animations, their libraries and the player. Clips and libraries
// keep what is added; the player keeps its clip's time running, and nothing is posed.
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
public class Animation : Resource
{
    public enum LoopModeEnum : long { None = 0, Linear = 1, Pingpong = 2 }

    public LoopModeEnum LoopMode { get; set; }
    public float Length { get; set; } = 1f;
}

public class AnimationLibrary : Resource
{
    private readonly Dictionary<string, Animation> _anims = new();

    public Collections.Array<StringName> GetAnimationList() => new(_anims.Keys.Select(k => (StringName)k));
    public bool HasAnimation(StringName name) => _anims.ContainsKey(name);
    public Animation GetAnimation(StringName name) => _anims.GetValueOrDefault(name);

    public Error AddAnimation(StringName name, Animation animation)
    {
        _anims[name] = animation;
        return Error.Ok;
    }
}

public class AnimationMixer : Node
{
    // Replaced on each add, so a Duplicate of the node keeps a table of its own.
    private Dictionary<string, AnimationLibrary> _libs = new();

    public bool Active { get; set; } = true;
    public NodePath RootNode { get; set; } = new("..");

    public Error AddAnimationLibrary(StringName name, AnimationLibrary library)
    {
        if (_libs.ContainsKey(name)) return Error.AlreadyExists;
        _libs = new(_libs) { [name] = library };
        return Error.Ok;
    }

    public AnimationLibrary GetAnimationLibrary(StringName name) => _libs.GetValueOrDefault(name);

    /// <summary>A clip by its full name: "clip" for one in the library named "", else "library/clip".</summary>
    public Animation GetAnimation(StringName name)
    {
        string s = name;
        int cut = s.IndexOf('/');
        return GetAnimationLibrary(cut < 0 ? "" : s[..cut])?.GetAnimation(s[(cut + 1)..]);
    }

    public bool HasAnimation(StringName name) => GetAnimation(name) != null;
}

public class AnimationPlayer : AnimationMixer
{
    private StringName _current;
    private double _time, _speed = 1;
    private bool _playing;

    public float SpeedScale { get; set; } = 1f;

    public bool IsPlaying() => _playing;

    /// <summary>Starts the clip from its start, or its end when fromEnd; the blend is not modelled. An unknown
    /// clip plays nothing.</summary>
    public void Play(StringName name = null, double customBlend = -1, float customSpeed = 1f, bool fromEnd = false)
    {
        var a = GetAnimation(name);
        if (a == null) return;
        _current = name;
        _speed = customSpeed;
        _time = fromEnd ? a.Length : 0;
        _playing = true;
    }

    /// <summary>While active, runs the clip's time; a clip that does not loop stops at its end.</summary>
    public override void _Process(double delta)
    {
        var a = _playing && Active ? GetAnimation(_current) : null;
        if (a == null) return;
        _time += delta * SpeedScale * _speed;
        if (a.LoopMode == Animation.LoopModeEnum.None && (_time > a.Length || _time < 0)) _playing = false;
    }
}
}
