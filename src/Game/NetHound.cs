/*
 * A self-contained component for a hound that carries the net, with `Spawn` as its entry point.
 * `Spawn` picks a free point in a ring around the origin and adds the component there. `Start`
 * then builds the body and the net it drags, sets up its sound sources and clips, and picks a
 * first roam target. Each `Update` first handles the flee and lunge states, then runs the rest in
 * order: beep, take check, close-range reaction (growl, lunge or back off), and finally the
 * pause-and-drag roaming. Taking the net sets `Net.Has`, and from then on `Spawn` declines to make
 * another hound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// The net hound: the keeper of the net. It drags it and growls, and
    /// lunges when you come close. It only ever has the one net, and
    /// taking it once is enough; it does not come back.
    /// </summary>
    public sealed class NetHound : MonoBehaviour
    {
        /// <summary>
        /// Spawn ring radii around the origin. `SPAWN_MAX` doubles as the leash in `Drag`: the
        /// hound never steps more than 45 m from `_home`.
        /// </summary>
        const float SPAWN_MIN = 25f;
        const float SPAWN_MAX = 45f;
        const float ROAM = 40f;
        const float DRAG_SPEED = 1f;
        const float WARY_SPEED = 1.5f;
        const float FLEE_SPEED = 4f;

        /// <summary>
        /// Distances, in metres on the ground plane, that set the stages as you close in. Within 7
        /// m it growls and backs off, within 3 m it lunges, and within 1.7 m, facing it, you take
        /// the net.
        /// </summary>
        const float ALERT = 7f;
        const float LUNGE_AT = 3f;
        const float LUNGE_STOP_SHORT = 0.9f;
        const float LUNGE_SPEED = 7f;
        const float LUNGE_COOLDOWN = 4f;
        const float HOLD_AFTER_LUNGE = 1.6f;
        const float TAKE_RADIUS = 1.7f;
        const float TAKE_CONE = 35f;

        /// <summary>
        /// Seconds between locator beeps and between leaf-scrape footsteps while it moves.
        /// </summary>
        const float BEEP_EVERY = 1.6f;
        const float SCRAPE_EVERY = 0.55f;

        /// <summary>
        /// The spawn point, fixed for the hound's life; roam targets and the leash are measured
        /// from it.
        /// </summary>
        Vector3 _home;
        Vector3 _target;
        // The hound neither spawns nor roams this close to an enemy's
        // guard post.
        const float GUARD_CLEAR = 15f;

        /// <summary>
        /// Guard posts, gathered on the first `NearGuard` call and reused afterwards. Posts of
        /// enemies added later are not in it.
        /// </summary>
        List<Vector3> _guarded;
        /// <summary>
        /// `_moveUntil` and `_pauseUntil` are both set from the same moment, so the pause uses up
        /// part of the move window. For example, a 2 s pause with a 4 s window leaves about 2 s of
        /// dragging, and a window shorter than the pause gives none before the next pick.
        /// </summary>
        float _moveUntil;
        float _pauseUntil;

        float _nextBeep;
        float _nextScrape;
        float _nextGrowl;
        float _nextLunge;
        float _holdUntil;

        /// <summary>
        /// `_taken` switches `Update` to fleeing for good, `_lunging` freezes `Update` while the
        /// coroutine moves the hound, and `_announced` limits the spoken warning to one per hound.
        /// </summary>
        bool _taken;
        bool _lunging;
        bool _announced;

        Transform _player;
        Transform _net;
        AudioSource _voice;
        AudioSource _beepSrc;
        AudioClip _beep;
        AudioClip _scrape;
        AudioClip[] _growls;
        AudioClip[] _snarls;

        AnimatedModel _houndModel;

        /// <summary>
        /// Checks distance on the ground plane only, so a post directly above or below still
        /// counts.
        /// </summary>
        bool NearGuard(Vector3 p)
        {
            if (_guarded == null)
            {
                _guarded = ForestEnemyBase.Live
                    .Where(e => e != null && e.HasGuardPost)
                    .Select(e => e.GuardPost)
                    .ToList();
            }

            foreach (Vector3 g in _guarded)
            {
                if (new Vector2(g.x - p.x, g.z - p.z).magnitude < GUARD_CLEAR)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Spawns the hound with the net somewhere between 25 and 45 m from
        /// the entry. Returns null if you already have the net, so a second
        /// run never grows a second one.
        /// </summary>
        public static NetHound Spawn(Transform parent)
        {
            if (Net.Has)
            {
                return null;
            }

            List<Vector3> guarded = ForestEnemyBase.Live
                .Where(e => e != null && e.HasGuardPost)
                .Select(e => e.GuardPost)
                .ToList();

            Vector3 at = Vector3.zero;

            // Tries up to 60 random points; if none clears the keep-out areas and guard posts,
            // `at` stays at the origin.
            for (int tries = 0; tries < 60; tries++)
            {
                float a = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float r = UnityEngine.Random.Range(SPAWN_MIN, SPAWN_MAX);
                Vector3 p = new Vector3(
                    Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r);

                if (ForestKeepOut.Contains(p, 6f)
                    || guarded.Any(g => new Vector2(
                        g.x - p.x, g.z - p.z).magnitude < GUARD_CLEAR))
                {
                    continue;
                }

                at = p;
                break;
            }

            GameObject host = new GameObject("NetHound");

            if (parent != null)
            {
                host.transform.SetParent(parent, false);
            }

            // Set after parenting, so the spawn point is in world space whatever the parent's
            // offset.
            host.transform.position = at;

            NetHound h = host.AddComponent<NetHound>();
            h._home = at;

            Debug.Log($"[NETHOUND] the hound and the net at " +
                $"({at.x:0},{at.z:0}), {at.magnitude:0} m from the entry");

            return h;
        }

        void Start()
        {
            // Must run first: it sets `_net`, which the beep source below is attached to.
            BuildVisual();

            _voice = Source3D(transform, new Vector3(0f, 0.6f, 0.5f),
                1f, 2f, 35f);

            // The beep comes from the net itself and carries much farther than the voice (70 m
            // against 35 m), so it can be tracked from across the area.
            _beepSrc = Source3D(_net, Vector3.up * 0.2f, 1f, 6f, 70f);

            _beep = Resources.Load<AudioClip>("Audio/Enemies/NetHound/Net_Beep")
                ?? MakeBeep();

            _scrape = Resources.Load<AudioClip>(
                "Audio/SFX/Footsteps/Footstep_DeadLeaves");

            _growls = LoadSet("Hound_Growl",
                MakeGrowl(0.9f, 0.5f));

            _snarls = LoadSet("Hound_Snarl", MakeGrowl(0.6f, 0.95f, snap: true));

            PickTarget();
        }

        void Update()
        {
            // The player is looked up by tag until found; until then the hound does nothing at
            // all.
            if (_player == null)
            {
                GameObject p = GameObject.FindGameObjectWithTag("Player");

                if (p == null)
                {
                    return;
                }

                _player = p.transform;
            }

            if (_taken)
            {
                Flee();
                return;
            }

            if (_lunging)
            {
                return;
            }

            // It beeps all the while it holds the net, so the player can
            // find it by ear.
            if (Time.time >= _nextBeep)
            {
                // The beep runs before the distance checks, so it keeps sounding while the hound
                // growls and backs off. It stops only during a lunge and after the net is taken.
                _nextBeep = Time.time + BEEP_EVERY;
                _beepSrc.PlayOneShot(_beep);
            }

            Vector3 to = _player.position - transform.position;
            to.y = 0f;
            float d = to.magnitude;

            // `-to` points from the player to the hound, and `Facing` needs it within 35° of the
            // player's flat forward. A hound 1.5 m straight to your right is at 90°, so it can't
            // be taken until you turn toward it.
            if (d <= TAKE_RADIUS && Facing(-to))
            {
                TakeNet();
                return;
            }

            if (d <= ALERT)
            {
                if (!_announced)
                {
                    _announced = true;

                    PathwayToMiririx.Accessibility.Speech.Say(
                        "A hound growls. It has the net.");
                }

                if (Time.time >= _nextGrowl)
                {
                    _nextGrowl = Time.time + UnityEngine.Random.Range(2.5f, 4f);
                    Play(_growls);
                }

                // Inside three metres it lunges, at most once every four
                // seconds.
                if (d <= LUNGE_AT && Time.time >= _nextLunge)
                {
                    StartCoroutine(Lunge());
                    return;
                }

                // After a lunge it holds its ground a moment; otherwise it
                // backs away from you, slowly.
                if (Time.time < _holdUntil)
                {
                    return;
                }

                // Backing off aims 3 m straight away from the player each frame, still under the
                // leash and keep-out rules in `Drag`.
                Vector3 back = transform.position - _player.position;
                back.y = 0f;
                Drag(transform.position + back.normalized * 3f, WARY_SPEED);

                return;
            }

            if (Time.time < _pauseUntil)
            {
                return;
            }

            // When the move window runs out, the hound stops, picks a new target and waits out the
            // new pause before dragging again.
            if (Time.time >= _moveUntil)
            {
                _pauseUntil = Time.time + UnityEngine.Random.Range(1f, 3f);
                PickTarget();
                return;
            }

            Drag(_target, DRAG_SPEED);
        }

        void PickTarget()
        {
            // Up to 20 random points in a 40 m disc around home. If none is clear, `_target` keeps
            // its previous value, which is the origin before any success.
            for (int i = 0; i < 20; i++)
            {
                Vector2 j = UnityEngine.Random.insideUnitCircle * ROAM;
                Vector3 c = new Vector3(_home.x + j.x, 0f, _home.z + j.y);

                if (!ForestKeepOut.Contains(c, 4f) && !NearGuard(c))
                {
                    _target = c;
                    break;
                }
            }

            _moveUntil = Time.time + UnityEngine.Random.Range(2f, 5f);
        }

        /// <summary>
        /// It noses the net along toward a point.
        /// </summary>
        void Drag(Vector3 toward, float speed)
        {
            Vector3 v = toward - transform.position;
            v.y = 0f;

            // Stops within 0.2 m of the point, so it doesn't jitter on arrival.
            if (v.magnitude < 0.2f)
            {
                return;
            }

            // Moves at a fixed speed, scaled by frame time. It only ever moves toward the point,
            // never through it.
            Vector3 next = transform.position + v.normalized * speed * Time.deltaTime;

            // Never out of range of home, into a keep-out area, or near a
            // guard post.
            if (new Vector2(next.x - _home.x, next.z - _home.z).magnitude > SPAWN_MAX
                || ForestKeepOut.Contains(next, 3f)
                || NearGuard(next))
            {
                // A blocked step is not taken; instead a new target is chosen, which steers the
                // roaming away from the edge.
                PickTarget();
                return;
            }

            transform.position = next;
            transform.rotation = Quaternion.LookRotation(v.normalized, Vector3.up);

            if (_scrape != null && Time.time >= _nextScrape)
            {
                _nextScrape = Time.time + SCRAPE_EVERY;
                // The scrape plays from the net's source, so it sounds where the net drags.
                _beepSrc.PlayOneShot(_scrape, 0.234f);
            }
        }

        IEnumerator Lunge()
        {
            _lunging = true;
            // Sets the cooldown at the start, so the next lunge can come 4 s after this one
            // begins.
            _nextLunge = Time.time + LUNGE_COOLDOWN;

            Play(_snarls);

            PathwayToMiririx.Accessibility.Speech.Say(
                "The hound lunges and snaps.");

            Vector3 v = _player.position - transform.position;
            v.y = 0f;
            // Stops 0.9 m short of where the player was at the start. For example, from 2.5 m it
            // travels 1.6 m, which takes about 0.23 s at 7 m/s; if the player was already within
            // 0.9 m, travel is zero.
            float travel = Mathf.Max(0f, v.magnitude - LUNGE_STOP_SHORT);
            Vector3 dir = v.normalized;

            transform.rotation = Quaternion.LookRotation(dir, Vector3.up);

            float moved = 0f;

            while (moved < travel)
            {
                // The last step is trimmed so the hound covers exactly `travel` and does not
                // overshoot.
                float step = Mathf.Min(LUNGE_SPEED * Time.deltaTime, travel - moved);
                transform.position += dir * step;
                moved += step;
                yield return null;
            }

            // The hold starts when the lunge ends, so for 1.6 s `Update` leaves it standing
            // instead of backing away.
            _holdUntil = Time.time + HOLD_AFTER_LUNGE;
            _lunging = false;
        }

        bool Facing(Vector3 toHound)
        {
            // Only the player's forward is flattened. The angle is taken against a vector that
            // `Update` has already flattened.
            Vector3 fwd = _player.forward;
            fwd.y = 0f;

            return Vector3.Angle(fwd, toHound) <= TAKE_CONE;
        }

        void TakeNet()
        {
            _taken = true;
            Net.Has = true;

            if (_net != null)
            {
                Destroy(_net.gameObject);
            }

            // Said urgently: the net is the player's main tool, and the
            // prompt tells them how to use it.
            PathwayToMiririx.Accessibility.Speech.SayUrgent(
                "You take the net. The hound slinks away. Press N to swing it.");

            // Taking it counts as collecting a forest item.
            PlayerStats.OnForestItemCollected("Net");

            // After five seconds of fleeing, the hound removes itself.
            Destroy(gameObject, 5f);
        }

        void Flee()
        {
            Vector3 v = transform.position - _player.position;
            v.y = 0f;

            // If it is standing on the player's spot, it runs along world forward, since there is
            // no away direction.
            if (v.sqrMagnitude < 0.01f)
            {
                v = Vector3.forward;
            }

            // Fleeing has no leash or keep-out check.
            transform.position += v.normalized * FLEE_SPEED * Time.deltaTime;
            transform.rotation = Quaternion.LookRotation(v.normalized, Vector3.up);
        }

        void Play(AudioClip[] set)
        {
            if (set == null || set.Length == 0)
            {
                return;
            }

            _voice.PlayOneShot(set[UnityEngine.Random.Range(0, set.Length)]);
        }

        static AudioClip[] LoadSet(string stem, AudioClip synth)
        {
            List<AudioClip> list = new List<AudioClip>();

            // Loads `stem_1`, `stem_2` and so on up to the first missing number. The synthesized
            // clip is used only when even `stem_1` is missing.
            for (int i = 1; ; i++)
            {
                AudioClip c = Resources.Load<AudioClip>(
                    $"Audio/Enemies/NetHound/{stem}_{i}");

                if (c == null)
                {
                    break;
                }

                list.Add(c);
            }

            if (list.Count == 0)
            {
                list.Add(synth);
            }

            return list.ToArray();
        }

        static AudioSource Source3D(Transform parent, Vector3 local,
            float volume, float min, float max)
        {
            GameObject g = new GameObject("Sound");
            // The source is a child of `parent` at a local offset, so it follows the hound or the
            // net as they move.
            g.transform.SetParent(parent, false);
            g.transform.localPosition = local;

            AudioSource s = g.AddComponent<AudioSource>();
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = min;
            s.maxDistance = max;
            s.playOnAwake = false;
            s.dopplerLevel = 0f;
            s.spatialize = true;
            s.spatializePostEffects = false;

            PathwayToMiririx.Audio.BoundAudioSource b =
                g.AddComponent<
                    PathwayToMiririx.Audio.BoundAudioSource>();
            b.Bus = "SFX";
            // The baseline goes to the bus binding, and the same value is set directly on the
            // source.
            b.SetBaseline(volume);
            s.volume = volume;
            PathwayToMiririx.Audio.SpatialSource.Ensure(s);
            return s;
        }

        void BuildVisual()
        {
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Hound";
            // Colliders are removed, so the shapes can't block the player or the take check.
            Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(transform, false);
            body.transform.localPosition = new Vector3(0f, 0.45f, 0f);
            body.transform.localScale = new Vector3(0.4f, 0.45f, 1.1f);
            body.GetComponent<MeshRenderer>().material.color = new Color(0.36f, 0.32f, 0.27f);

            GameObject head = GameObject.CreatePrimitive(PrimitiveType.Cube);
            head.name = "Head";
            Destroy(head.GetComponent<Collider>());
            head.transform.SetParent(transform, false);
            head.transform.localPosition = new Vector3(0f, 0.5f, 0.7f);
            head.transform.localScale = new Vector3(0.3f, 0.3f, 0.4f);
            head.GetComponent<MeshRenderer>().material.color = new Color(0.3f, 0.27f, 0.23f);

            GameObject net = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            net.name = "Net";
            Destroy(net.GetComponent<Collider>());
            net.transform.SetParent(transform, false);
            // Sits low and behind the body, so the hound drags the net rather than carrying it.
            net.transform.localPosition = new Vector3(0f, 0.12f, -0.9f);
            net.transform.localScale = new Vector3(0.9f, 0.2f, 1.1f);
            net.GetComponent<MeshRenderer>().material.color = new Color(0.4f, 0.45f, 0.36f);
            _net = net.transform;

            // The shapes are the fallback; the wolf model replaces the
            // body and head when it loads.
            AnimatedModel model = AnimatedModel.BuildCreature(
                gameObject, "Creatures/Wolf.gltf", 180f);

            if (model != null)
            {
                // Only the body and head are hidden when the model loads; the net shape stays
                // visible.
                body.GetComponent<MeshRenderer>().enabled = false;
                head.GetComponent<MeshRenderer>().enabled = false;
                model.SetScale(0.33f);
                model.Tint("", new Color(0.75f, 0.68f, 0.58f));
                model.Play("Gallop");
                _houndModel = model;
            }
        }

        /// <summary>
        /// Short, light, and quiet: it plays over and over in every run,
        /// so nobody should ever have to turn it down.
        /// </summary>
        static AudioClip MakeBeep()
        {
            // 0.14 s at 44.1 kHz is 6174 samples, mono.
            int n = Mathf.CeilToInt(0.14f * 44100);
            float[] s = new float[n];

            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // A 5 ms rise then a fast decay: by the end of the clip the level is about
                // exp(-3.08), or roughly 0.05.
                float env = Mathf.Min(1f, t / 0.005f) * Mathf.Exp(-t * 22f);
                // A 1500 Hz tone with a quieter 3000 Hz overtone.
                s[i] = (Mathf.Sin(2f * Mathf.PI * 1500f * t) * 0.6f
                    + Mathf.Sin(2f * Mathf.PI * 3000f * t) * 0.2f) * env * 0.7f;
            }

            AudioClip c = AudioClip.Create("NetBeep_Synth", n, 1, 44100, false);
            c.SetData(s, 0);
            return c;
        }

        /// <summary>
        /// A growl: a low voiced note with its pitch moved about, then
        /// rough noise under it. Not a recording of a dog.
        /// </summary>
        static AudioClip MakeGrowl(float dur, float level, bool snap = false)
        {
            int n = Mathf.CeilToInt(dur * 44100);
            float[] s = new float[n];
            // A fixed seed, so each growl and each snarl is the same every time it is made.
            System.Random r = new System.Random(snap ? 11 : 7);

            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // The growl swells and fades over its whole length. The snarl rises in 20 ms, then
                // decays.
                float env = snap
                    ? Mathf.Min(1f, t / 0.02f) * Mathf.Exp(-t * 4f)
                    : Mathf.Sin(Mathf.PI * t / dur);

                // The note wanders, as a growl's does.
                float f = (snap ? 140f : 85f)
                    + 15f * Mathf.Sin(2f * Mathf.PI * 9f * t);
                // A sawtooth in the range -0.5 to 0.5. Its frequency is 85 Hz (140 Hz for the
                // snarl), wobbling by ±15 Hz nine times a second.
                float tone = (2f * (f * t % 1f) - 1f) * 0.5f;
                float grit = (float)(r.NextDouble() * 2.0 - 1.0)
                    * (snap ? 0.45f : 0.25f);
                // The snarl's snap: a 40 ms burst of full-scale noise at 0.32 s, added outside the
                // envelope.
                float tooth = snap && t > 0.32f && t < 0.36f
                    ? (float)(r.NextDouble() * 2.0 - 1.0)
                    : 0f;

                s[i] = Mathf.Clamp((tone + grit) * env * level
                    + tooth * 0.8f, -1f, 1f);
            }

            AudioClip c = AudioClip.Create(
                snap ? "HoundSnarl_Synth" : "HoundGrowl_Synth",
                n, 1, 44100, false);
            c.SetData(s, 0);
            return c;
        }
    }
}
