using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// When a danger comes within a set range of the player, speaks and sounds ONCE.
    ///
    /// The radii are in metres on the ground: a dragon 24, a witch 20, a monster 18,
    /// a bear 15, a gang 15, a snake 12, the ape 10, a small monkey or a porcupine 6,
    /// and a canopy dweller 5. A creature that has been warned of must back off to
    /// one and a half times its radius before it can be warned of again.
    ///
    /// Fire-and-forget: the sound is a transient bound AudioSource on the SFX bus at
    /// the creature's position, destroyed when its cues end.
    /// </summary>
    public sealed class ApproachWarnings : MonoBehaviour
    {
        /// <summary>
        /// A snake warned at 12 m must pass 18 m before it can be warned again, so one circling at
        /// the edge is not announced over and over.
        /// </summary>
        const float REARM_FACTOR = 1.5f;   // a creature must back off to 1.5x the warning
        // Two warnings never arrive together.
        const float MIN_GAP      = 3f;
        /// <summary>
        /// Starts far enough back that the first warning is never held by MIN_GAP.
        /// </summary>
        float _lastWarnAt = -10f;

        /// <summary>
        /// Holds creatures already announced. Dead or null entries are skipped, not removed.
        /// </summary>
        readonly HashSet<ForestEnemyBase> _warned = new();
        Transform _player;
        static readonly Dictionary<string, AudioClip> _clips = new();
        // Extra cue layers stacked under the main clip, each played only if a clip exists
        // for that creature and layer.
        static readonly string[] Layers = { "_Steps", "_Leaves", "_Whistler", "_Cackle", "_Beat", "_LowBell" };

        // What each creature is called, and how far off it is when the warning comes.
        static (string, float) KindOf(ForestEnemyBase e)
        {
            // The first matching type wins, so a subclass must come before its base. A Bat, being
            // a CanopyDweller, comes out as ("Small", 5). The kind also names the sound file, so
            // kinds with the same name share a sound.
            return e switch
            {
                Dragon d     => ("Dragon", 24f),
                HagWitch w   => ("Witch", 20f),
                Monster m    => (m.IsWerewolfLook ? "Werewolf" : "Monster", 18f),
                Bear _       => ("Bear", 15f),
                BribableMinion g => ("Gang", 15f),
                Snake _      => ("Snake", 12f),
                ApeDrop _    => ("Ape", 10f),
                SmallMonkey s => ("Small", 6f),
                Porcupine p  => ("Porcupine", 6f),
                CanopyDweller _ => ("Small", 5f),
                _            => ("Creature", 10f),
            };
        }

        public static void Attach(GameObject host)
        {
            // Calling this twice still adds only one component.
            if (host.GetComponent<ApproachWarnings>() == null) host.AddComponent<ApproachWarnings>();
        }

        void Update()
        {
            // The player is found by tag, retried every frame until it exists.
            if (_player == null)
            {
                var p = GameObject.FindGameObjectWithTag("Player");
                if (p == null) return;
                _player = p.transform;
            }

            // Nothing to warn of once the village is clear.
            if (ForestEnemyBase.VillageClear) return;

            // The live list, not a scan of the scene.
            var enemies = ForestEnemyBase.Live;

            for (int i = 0; i < enemies.Count; i++)
            {
                var e = enemies[i];
                if (e == null || e.IsDead) continue;

                var (kind, radius) = KindOf(e);
                var d = e.transform.position - _player.position;
                // Distance is on the ground, so a creature above or below counts only by its
                // horizontal distance.
                d.y = 0f;
                float dist = d.magnitude;

                if (_warned.Contains(e))
                {
                    // Only backing off re-arms a creature; dying or being skipped does not.
                    if (dist > radius * REARM_FACTOR) _warned.Remove(e);
                }
                else if (dist <= radius && !e.Engaged && !(Time.time - _lastWarnAt < MIN_GAP))
                {
                    // A creature held back by the gap or by being engaged is not marked, so it is
                    // warned on a later frame if it is still in range.
                    _warned.Add(e);
                    _lastWarnAt = Time.time;

                    // Which way it is, from where you are facing, so the player can
                    // turn towards it rather than search all around.
                    string where = Bearing(d);

                    // The spoken line goes out whether or not a sound plays.
                    PathwayToMiririx.Accessibility.Speech.FireSubtitleOnly($"Careful: {Article(e.DisplayName)} {e.DisplayName} {where}.", true, "", 3f);

                    // The dragon's cue is not played at a sleeping dragon.
                    var sleeper = e as Dragon;
                    // A sleeping dragon is still marked as warned, so its sound is not retried
                    // until it backs off and comes near again.
                    if (sleeper == null || !sleeper.Asleep)
                        PlaySound(kind, e.transform);
                    Debug.Log($"[APPROACH] {e.DisplayName} {where}, {dist:0} m (warns at {radius:0} m)");
                }
            }
        }

        /// <summary>Where the creature is, as the player would turn their head to meet it.</summary>
        string Bearing(Vector3 to)
        {
            var fwd = _player.forward; fwd.y = 0f;
            // The angle is taken about the up axis. Exactly 45 degrees counts as ahead, and
            // exactly 135 as behind.
            float a = Vector3.SignedAngle(fwd, to, Vector3.up);   // + = to your right
            if (Mathf.Abs(a) <= 45f)  return "ahead";
            if (Mathf.Abs(a) >= 135f) return "behind you";
            return a < 0f ? "to your left" : "to your right";
        }

        /// <summary>"an ape", "a bear": before a vowel, an is what it takes.</summary>
        static string Article(string name) =>
            name.Length > 0 && "aeiou".IndexOf(char.ToLowerInvariant(name[0])) >= 0 ? "an" : "a";

        static void PlaySound(string kind, Transform at)
        {
            // A missing clip is cached as null, so it is not looked up again.
            if (!_clips.TryGetValue(kind, out var clip))
                _clips[kind] = clip = Resources.Load<AudioClip>($"Audio/Warnings/Approach_{kind}");
            if (clip == null) return;

            // A point in space above the creature; only the monster's and the dragon's
            // warnings move with it.
            var go = new GameObject($"ApproachWarning_{kind}");
            go.transform.position = at.position + Vector3.up * 1.2f;
            // This matches the kind exactly, so a monster named Werewolf keeps a fixed point.
            // SetParent with true keeps the world position.
            if (kind == "Monster") go.transform.SetParent(at, true);
            if (kind == "Dragon")  { go.transform.SetParent(at, true); at.GetComponent<CreatureAnimator>()?.WalkCycleOver(1.4f); }

            var src = go.AddComponent<AudioSource>();   // unbound-AudioSource-ok: bound below
            src.clip = clip;
            src.spatialBlend   = 1f;   // heard as coming from the creature, not in your head
            src.rolloffMode    = AudioRolloffMode.Logarithmic;
            src.minDistance    = 4f;
            src.maxDistance    = 40f;
            src.dopplerLevel   = 0f;
            src.spatialize      = true;
            src.spatializePostEffects = false;

            var bound = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(0.9f);
            PathwayToMiririx.Audio.SpatialSource.Ensure(src);
            src.Play();

            // The warning keeps itself alive for as long as its own cues run.
            float life = clip.length;

            // The layers, each set off to the side of the line towards the listener.
            var span = ((Camera.main != null ? Camera.main.transform.position
                        : go.transform.position + Vector3.forward) - go.transform.position);
            // This points towards the camera along the ground. Under a tenth of a metre it is too
            // short to give a side, so world right is used.
            span.y = 0f;
            var side3 = span.sqrMagnitude > 0.01f
                        ? Vector3.Cross(Vector3.up, span.normalized) : Vector3.right;

            foreach (var layer in Layers)
            {
                if (!_clips.TryGetValue(kind + layer, out var extra))
                    _clips[kind + layer] = extra = Resources.Load<AudioClip>($"Audio/Warnings/Approach_{kind}{layer}");
                if (extra == null) continue;

                var lg = new GameObject($"ApproachWarning_{kind}{layer}");
                // Parented without keeping position, then placed in world space, so the offset is
                // in world metres and the layer is destroyed with the warning.
                lg.transform.SetParent(go.transform, false);
                lg.transform.position = go.transform.position
                    + side3 * SpreadOf(layer).x + Vector3.up * SpreadOf(layer).y;

                var lsrc = lg.AddComponent<AudioSource>();   // unbound-AudioSource-ok: bound below
                lsrc.clip = extra;
                lsrc.spatialBlend   = 1f;
                lsrc.rolloffMode    = AudioRolloffMode.Logarithmic;
                lsrc.minDistance    = 4f;
                lsrc.maxDistance    = 40f;
                lsrc.dopplerLevel   = 0f;
                lsrc.spatialize      = true;
                lsrc.spatializePostEffects = false;

                var lb = lg.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
                lb.Bus = "SFX";
                lb.SetBaseline(0.9f);
                PathwayToMiririx.Audio.SpatialSource.Ensure(lsrc);
                lsrc.Play();
                // The warning lives as long as its longest clip, plus half a second.
                life = Mathf.Max(life, extra.length);
            }

            Destroy(go, life + 0.5f);
        }

        /// <summary>Where a cue layer is placed: sideways and up from the warning.</summary>
        static Vector2 SpreadOf(string layer) => layer switch
        {
            "_Leaves"   => new Vector2(-2.2f, -1f),
            "_Whistler" => new Vector2(2.2f, 0.3f),
            "_Cackle"   => new Vector2(2.2f, 0.6f),
            _           => Vector2.zero,
        };
    }
}
