using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
  /// <summary>
  /// The pocong's hop: every ~0.85s it launches upward and lands
  /// with a touch of squash - entirely local to its container.
  /// </summary>
  public sealed class PocongHop : MonoBehaviour
  {
    float _phase;

    /// <summary>
    /// A random phase keeps several pocongs from hopping in step.
    /// </summary>
    void Start() => _phase = UnityEngine.Random.value;

    void Update()
    {
      float p = (Time.time / 0.85f + _phase) % 1f;
      // Hop arc: 0-0.6 of the cycle is airborne, then 0.6-0.75 is the
      // landing squash.
      float lift = p < 0.6f ? 0.22f * Mathf.Sin(Mathf.PI * p / 0.6f) : 0f;
      // The squash is deepest at p = 0.675, where height shrinks by 6%.
      float squash = p >= 0.6f && p < 0.75f
        ? 1f - 0.06f * Mathf.Sin(Mathf.PI * (p - 0.6f) / 0.15f)
        : 1f;
      // Local values are overwritten every frame, so the container must carry any world placement.
      transform.localPosition = new UnityEngine.Vector3(0f, lift, 0f);
      transform.localScale = new UnityEngine.Vector3(1f, squash, 1f);
      // A slow side-to-side rock.
      transform.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, 3f * Mathf.Sin(Time.time * 1.3f + _phase * 6f));
    }
  }

  public sealed class SpiritHover : MonoBehaviour
  {
    public AnimatedModel Model;
    public float Height, Bob, Rate;
    public List<Godot.Node3D> Sway;
    readonly List<Godot.Vector3> _base = new();
    float _phase;

    void Start()
    {
      _phase = UnityEngine.Random.value * 10f;
      // Remember each sway node's own rest orientation.
      if (Sway != null) foreach (var n in Sway) _base.Add(n.RotationDegrees);
    }

    void Update()
    {
      if (Model == null) return;
      // Rate is in cycles per second.
      float a = Time.time * Rate * 2f * Mathf.PI + _phase;
      Model.SetLift(Height + Bob * Mathf.Sin(a));
      if (Sway == null) return;
      // Both counts are checked because Sway may change after Start recorded the rest
      // orientations.
      for (int i = 0; i < Sway.Count && i < _base.Count; i++)
      {
        if (!Godot.GodotObject.IsInstanceValid(Sway[i])) continue;
        // The sway reaches 9 degrees on X and 5.4 on Z, offset per node so the parts don't move
        // together.
        float w = Mathf.Sin(a * 1.7f + i * 1.3f) * 9f;
        Sway[i].RotationDegrees = _base[i] + new Godot.Vector3(w, 0f, w * 0.6f);
      }
    }
  }
}
