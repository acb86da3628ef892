/*
 * JinLamp ties a spirit's disappearance to its lamp. It listens for PlayerController.BladeStruck
 * from Start until OnDestroy, and counts a strike as a hit when the lamp is within reach of the
 * player's head and inside a 30° horizontal cone of the player's facing. A hit runs Vanish once:
 * it spawns a SmokePuff, plays a positional sound, speaks a subtitle, raises Vanished and destroys
 * the jin. SmokePuff.At builds 14 collider-less spheres, and Update drifts, grows and fades them
 * over 1.6 seconds before destroying the root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx;
using PathwayToMiririx.Game;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Scenes
{
  /// <summary>
  /// JIN - bound to its lamp. When the player's blade strikes the lamp
  /// (within reach and roughly in front of the player), the jin VANISHES
  /// in a puff of smoke.
  /// </summary>
  public sealed class JinLamp : MonoBehaviour
  {
    public static event Action<JinLamp> Vanished;

    public AnimatedModel Model;
    public Godot.Node3D Lamp;
    public UnityEngine.Color Smoke;
    Transform _player;
    bool _gone;

    const float REACH = 3.75f, HALF_CONE_DEG = 30f;

    void Start()
    {
      var p = GameObject.FindGameObjectWithTag("Player");
      if (p != null) _player = p.transform;
      PlayerController.BladeStruck += OnBlade;
      // This command-line flag schedules Vanish six seconds after Start, with no strike needed.
      if (Array.IndexOf(Environment.GetCommandLineArgs(), "-jinvanishtest") >= 0)
        Invoke(nameof(Vanish), 6f);
    }

    void OnDestroy()
    {
      PlayerController.BladeStruck -= OnBlade;
    }

    public Vector3 LampPosition
    {
      get
      {
        // If the lamp is unset, freed or out of the scene tree, the target falls back to two units
        // above the jin.
        if (Lamp == null || !Godot.GodotObject.IsInstanceValid(Lamp) || !Lamp.IsInsideTree())
          return transform.position + Vector3.up * 2f;
        var h = Lamp.GlobalPosition;
        // X and Y pass through unchanged, while Z is negated when the lamp's global position is
        // carried into this Vector3.
        return new Vector3(h.X, h.Y, -h.Z);
      }
    }

    void OnBlade(ForestEnemyBase enemy)
    {
      if (_gone || _player == null || !enabled) return;
      // Reach is measured from one unit above the player's position.
      var head = _player.position + Vector3.up * 1f;
      var to = LampPosition - head;
      if (to.magnitude > REACH) return;
      var flat = new Vector3(to.x, 0f, to.z);
      var fwd = new Vector3(_player.forward.x, 0f, _player.forward.z);
      // When the horizontal offset is under 0.1 units, for example with the lamp straight
      // overhead, the facing test is skipped and any strike in reach counts.
      if (flat.sqrMagnitude > 0.01f && Vector3.Angle(flat, fwd) > HALF_CONE_DEG)
        return;

      Vanish();
    }

    public void Vanish()
    {
      // The _gone flag makes a second call a no-op, such as a strike arriving after the test-flag
      // Invoke.
      if (_gone) return;
      _gone = true;
      var puffAt = transform.position + Vector3.up * 2.2f;
      SmokePuff.At(puffAt, Smoke);
      var clip = Resources.Load<AudioClip>("Audio/SFX/Spirits/Jin_Vanish");
      if (clip != null)
      {
        var go = new GameObject("JinVanishSound") { transform = { position = puffAt } };
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = 1f;
        src.minDistance = 2f;
        src.maxDistance = 40f;
        src.Play();
        // The sound object outlives the destroyed jin and is removed half a second after its clip
        // ends.
        UnityEngine.Object.Destroy(go, clip.length + 0.5f);
      }
      else Debug.LogWarning($"[SPIRITS] no Jin_Vanish sound yet");
      Speech.SaySubtitled("The jin vanishes.", "You strike the lamp. The jin vanishes in a puff of smoke.");
      Debug.Log($"[SPIRITS] the lamp is struck: the jin vanishes");
      Vanished?.Invoke(this);
      UnityEngine.Object.Destroy(gameObject);
    }
  }

  /// <summary>Pale puff that drifts, expands and fades - the jin vanishing.</summary>
  public sealed class SmokePuff : MonoBehaviour
  {
    public static void At(Vector3 pos, UnityEngine.Color c)
    {
      var root = new GameObject("SmokePuff");
      root.transform.position = pos;
      var puff = root.AddComponent<SmokePuff>();
      // Each channel moves 65% of the way toward 0.75, so a red of 0 becomes 0.4875.
      var cream = new UnityEngine.Color(Mathf.Lerp(c.r, 0.75f, 0.65f), Mathf.Lerp(c.g, 0.75f, 0.65f), Mathf.Lerp(c.b, 0.75f, 0.65f));
      for (int i = 0; i < 14; i++)
      {
        var b = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        UnityEngine.Object.Destroy(b.GetComponent<Collider>());
        var bxf = b.transform;
        bxf.SetParent(root.transform, false);
        bxf.localPosition = UnityEngine.Random.insideUnitSphere * 0.4f;
        bxf.localScale = Vector3.one * UnityEngine.Random.Range(0.4f, 0.8f);
        var mat = b.GetComponent<MeshRenderer>().material;
        mat.EnableKeyword("_ALPHABLEND_ON");
        mat.color = new UnityEngine.Color(cream.r, cream.g, cream.b, 0.55f);
        b.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Drift is random by up to 1.6 in each axis, plus 0.8 upward.
        puff._balls.Add((bxf, UnityEngine.Random.insideUnitSphere * 1.6f + Vector3.up * 0.8f, mat));
      }
    }

    readonly List<(Transform t, Vector3 drift, Material mat)> _balls = new();
    float _t;
    const float LIFE = 1.6f;

    void Update()
    {
      _t += Time.deltaTime;
      float a = _t / LIFE;
      // Once 1.6 seconds have elapsed, the root is destroyed along with every child sphere.
      if (a >= 1f) { UnityEngine.Object.Destroy(gameObject); return; }
      foreach (var (t, d, mat) in _balls)
      {
        // Drift speed falls linearly with age, so at 0.8 seconds a sphere moves at half its
        // initial speed.
        t.localPosition += d * Time.deltaTime * (1f - a);
        t.localScale *= 1f + Time.deltaTime * 0.9f;
        // Alpha fades linearly from 0.55 to 0 over the lifetime.
        var col = mat.color; col.a = 0.55f * (1f - a); mat.color = col;
      }
    }
  }
}
