using UnityEngine;
using System;

namespace PathwayToMiririx.Scenes;

// The Miririx cast, built on the AnimatedModel engine. Models load with
// Build, clips play through Play, props ride bones with Hold, and the eyes
// glow with Glow.
public static class MiririxCast
{
    // Naggy is the bounty horse.
    public const string NaggyName = "Naggy";

    // Scale the Horse model down to a horse.
    const float NAGGY_SCALE = 0.36f;

    // Naggy, the bounty horse. NaggyGait plays his own Walk at the pace he is
    // moving and Idle when he holds still, and turns him to face his way.
    public static AnimatedModel Naggy(GameObject host)
    {
        var model = AnimatedModel.BuildCreature(host, "Creatures/Horse.gltf", 180f);
        // On a failed load no gait is attached.
        if (model == null) return null;
        model.SetScale(NAGGY_SCALE);
        model.Tint("", new Color(0.78f, 0.72f, 0.66f)); // pale horse
        // The gait is attached only after the model has loaded and been scaled.
        var gait = host.AddComponent<NaggyGait>();
        gait.Model = model;
        return model;
    }

    // ─── THE BOSS ───────────────────────────────────────────────────────────
    // A tall shadow in a dark ranger's get-up, eyes burning orange-red.
    public static AnimatedModel Boss(GameObject host)
    {
        var model = AnimatedModel.Build(host,
            "Characters/Body/Superhero_Male_FullBody.gltf", new[] {
                "Characters/Outfits/Male_Ranger.gltf",
                "Characters/Hair/Hair_Long.gltf",
                "Characters/Hair/Hair_Beard.gltf",
            }, true, new[] {
                "Characters/Anims/UAL1_Standard.glb",
                "Characters/Anims/UAL2_Standard.glb",
            }, 180f);
        if (model == null) return null;

        model.SetScale(1.18f);
        model.Tint("SuperHero", new Color(0.62f, 0.48f, 0.44f));
        model.Tint("Male_Ranger", new Color(0.32f, 0.12f, 0.12f));
        model.Tint("Hair", new Color(0.12f, 0.1f, 0.1f));
        model.Glow("Eyes", new Color(1.0f, 0.32f, 0.05f), 3.0f);
        model.Hide("Male_Ranger_Head_Hood");

        // Two dark cones hang off the back of his head, so they read as his
        // cape.
        var shade = new Color(0.07f, 0.06f, 0.06f);
        model.Cone("Head", new Vector3(0.06f, 0.16f, 0.02f), new Vector3(-25, 0, -28), 0.035f, 0.22f, shade);
        model.Cone("Head", new Vector3(-0.06f, 0.16f, 0.02f), new Vector3(-25, 0, 28), 0.035f, 0.22f, shade);

        // The great sword in his right hand.
        model.Hold("hand_r", "Sword_Big",
            new Vector3(0, 0.05f, 0.02f), new Vector3(90, 0, 0), 0.2f);

        // Arms folded.
        model.Play("Idle_FoldArms_Loop", 0, 1);
        return model;
    }

    // -castpreview: stand Naggy and the Boss straight ahead, to be judged.
    public static void PreviewIfAsked(Transform player)
    {
        var args = Environment.GetCommandLineArgs();
        // Without the switch nothing is spawned.
        if (Array.IndexOf(args, "-castpreview") < 0) return;

        // The player's forward is flattened so both stand upright even when the player looks up or
        // down.
        var forward = player.forward; forward.y = 0; forward.Normalize();
        // Side points to the player's right. The Boss stands 4 ahead and 1.4 left, facing the
        // player. Naggy stands 5 ahead and 2.2 right, turned toward the Boss's side.
        var side = Vector3.Cross(Vector3.up, forward);
        var boss = new GameObject("TheBoss"); boss.transform.position = player.position + forward * 4 - side * 1.4f;
        boss.transform.rotation = Quaternion.LookRotation(-forward);
        Boss(boss);
        var naggy = new GameObject(NaggyName); naggy.transform.position = player.position + forward * 5 + side * 2.2f;
        naggy.transform.rotation = Quaternion.LookRotation(-side);
        Naggy(naggy);
        Debug.Log("[CAST] preview: the Boss and Naggy");
    }
}

// Naggy plays his Walk while he is moving and the Idle when he holds still,
// and turns to face the way he is going. The pace picks the gait: at a casual
// walk he plays at a normal step, and as he speeds up the speed climbs past
// 1.0 so you read a gallop, on top of the weight-shift his step brings.
public sealed class NaggyGait : MonoBehaviour
{
    public AnimatedModel Model;
    Vector3 _last;
    float _speed;
    float _phase; // the gait's own step phase, for the weight-shift
    public string ActionAnim; // a play-once act to show over the walk, if any
    public float ActionUntil;
    public float ActionSpeed = 1.0f; // playback speed of the act
    public Vector3 FaceDir;          // where he should face while an act plays

    void Start()
    {
        _last = transform.position;
        Model?.Play("Idle_Headlow", 0, 1);
    }

    void Update()
    {
        if (Model == null) return;
        // Guard a zero frame time, or the speed and the turn come out NaN.
        float dt = Math.Max(0.0001f, Time.deltaTime);

        // An act he is playing (a kick, say) holds the animation against the
        // walk, and he stays where he is and faces his prey while it plays.
        if (Time.time < ActionUntil
            && !string.IsNullOrEmpty(ActionAnim))
        {
            // Keeping _last current during the act stops the first walk frame after it from
            // counting the whole act's drift as one step.
            _last = transform.position;
            if (FaceDir.sqrMagnitude > 0.000001f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(FaceDir.normalized), 1 - Mathf.Exp(-dt * 12f));
            Model.Play(ActionAnim, 0.15f, ActionSpeed);
            return;
        }

        Vector3 move = transform.position - _last;
        _last = transform.position;
        // Only ground-plane motion counts, so rising or falling doesn't read as pace. The blend
        // factor 1 - e^(-6·dt) stays frame-rate independent: about 0.095 per frame at 60 fps.
        _speed = Mathf.Lerp(_speed, new Vector2(move.x, move.z).magnitude / dt, 1 - Mathf.Exp(-dt * 6f));

        // He returns before turning, so a stopped horse keeps his last heading.
        if (_speed < 0.15f) {Model.Play("Idle_Headlow", 0.5f, 1f); return;}

        var flat = new Vector3(move.x, 0, move.z);
        // A zero-length move has no direction for LookRotation, so he keeps his heading.
        if (flat.sqrMagnitude > 0.000001f)
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(flat.normalized), 1 - Mathf.Exp(-dt * 8f));

        // The pace drives the animation: a casual walk plays the clip at a
        // normal step, and as Naggy speeds up the speed climbs past 1.0, so
        // you read it as a gallop. The floor 0.4 keeps a slow walk a walk;
        // the ceiling 1.6 is as fast as the clip reads convincingly.
        _phase += dt * 2 * Mathf.PI / 1.1f;
        float sway = 0.75f - 0.35f * Mathf.Max(0, Mathf.Sin(_phase));
        // Sway runs between 0.75 and 0.40 over a 1.1 s cycle and dips only while the sine is
        // positive. At _speed 1.4 the clip plays at 1.0 × sway; from about 2.24 up it is capped at
        // 1.6 × sway.
        Model.Play("Walk", 0.3f, Mathf.Clamp(_speed / 1.4f, 0.4f, 1.6f) * sway);
    }
}
