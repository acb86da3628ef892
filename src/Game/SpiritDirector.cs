/*
 * Schedules the hunting spirits one at a time against a timer, then the jin once none are left.
 * Start fills a shuffled queue of unbeaten hunters, places non-hunting kinds as lurkers, applies
 * command-line test switches and subscribes to JinFoe.Smashed. Update waits for _nextAt and the
 * Player-tagged object, then spawns the head of the queue (a whole gang for Toyol) or, once the
 * queue is empty, the jin; _out blocks further spawns until it is cleared. OnEnded drops beaten
 * kinds and draws the next delay, and OnSmashed ends the cycle and fades the forest's audio.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Game
{
    // Spirits come one at a time out of a shuffled queue; once the queue is empty the jin comes.
    // Spirits that do not hunt lurk at fixed spots instead.
    public sealed class SpiritDirector : MonoBehaviour
    {
        /// <summary>
        /// Each pair is a range in seconds for Random.Range, drawn anew every time; the first
        /// spirit comes 60 to 120 s after Start.
        /// </summary>
        const float FIRST_MIN = 60f, FIRST_MAX = 120f;   // after entering
        const float GAP_MIN = 60f, GAP_MAX = 150f;        // between two defeated
        const float RETURN_MIN = 40f, RETURN_MAX = 90f;   // after getting away
        const float JIN_MIN = 30f, JIN_MAX = 60f;         // once only the jin is left

        /// <summary>
        /// Time.time from which Update may spawn the next foe.
        /// </summary>
        float _nextAt;
        /// <summary>
        /// True while a foe spawned by Update is active; Update does nothing until OnEnded or
        /// OnSmashed clears it.
        /// </summary>
        bool _out;
        /// <summary>
        /// Once true, Update spawns nothing more, neither spirits nor the jin.
        /// </summary>
        bool _jinDone;
        /// <summary>
        /// Found lazily in Update and also read by FadeEvil.
        /// </summary>
        Transform _player;
        /// <summary>
        /// Hunters still to beat, index 0 coming next; a kind leaves only when OnEnded reports it
        /// beaten, so one that got away stays at the front.
        /// </summary>
        readonly List<SpiritFoe.Kind> _queue = new List<SpiritFoe.Kind>();

        void Start()
        {
            foreach (SpiritFoe.Kind k in Enum.GetValues(typeof(SpiritFoe.Kind)))
            {
                // Beaten holds kind names as strings, hence ToString.
                if (SpiritWar.Beaten.Contains(k.ToString())) continue;
                if (!SpiritWar.Hunts(k)) { Lurk(k); continue; }
                if (k == SpiritFoe.Kind.Toyol && SpiritWar.ToyolsLeft <= 0) continue; // bottled for good
                _queue.Add(k);
            }
            // Each position i swaps with a random j in 0..i (the int Range upper bound is
            // exclusive, so i + 1 lets it stay put), giving a uniform order.
            for (int i = _queue.Count - 1; i > 0; i--) // Fisher-Yates
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (_queue[i], _queue[j]) = (_queue[j], _queue[i]);
            }
            // If Polong came out ahead of Pelesit, the two swap places, so Pelesit always comes
            // first; [Polong, X, Pelesit] becomes [Pelesit, X, Polong]. Nothing changes if either
            // is absent.
            int pi = _queue.IndexOf(SpiritFoe.Kind.Pelesit), ji = _queue.IndexOf(SpiritFoe.Kind.Polong);
            if (pi > ji && ji >= 0) { _queue[pi] = SpiritFoe.Kind.Polong; _queue[ji] = SpiritFoe.Kind.Pelesit; }
            // With the lamp already smashed, this director spawns nothing at all.
            _jinDone = SpiritWar.LampSmashed;
            _nextAt = Time.time + UnityEngine.Random.Range(FIRST_MIN, FIRST_MAX);
            // Test switches are read from the process command line; -spiritsoon cuts the first
            // wait to 10 s.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-spiritsoon") >= 0)
                _nextAt = Time.time + 10f;
            // -spiritfirst KindName moves that kind to the front only if the name parses and the
            // kind is already queued; otherwise the shuffled order stands.
            int fi = Array.IndexOf(Environment.GetCommandLineArgs(), "-spiritfirst");
            if (fi >= 0 && fi + 1 < Environment.GetCommandLineArgs().Length && Enum.TryParse(Environment.GetCommandLineArgs()[fi + 1], out SpiritFoe.Kind fk) && _queue.Remove(fk))
                _queue.Insert(0, fk);
            // Runs after -spiritfirst, so it wins: an empty queue makes the spawn 10 s later the
            // jin.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-jinsoon") >= 0) // test: straight to the jin
            {
                _queue.Clear();
                _nextAt = Time.time + 10f;
            }
            // OnDestroy removes this handler so the static event stops calling into a destroyed
            // director.
            JinFoe.Smashed += OnSmashed;
            Debug.Log("[SPIRITS] order: " + string.Join(", ", _queue));
        }

        void OnDestroy() => JinFoe.Smashed -= OnSmashed;

        void Update()
        {
            if (_out || _jinDone || Time.time < _nextAt) return;
            // The Player lookup is retried each frame until it succeeds, delaying the spawn rather
            // than failing.
            if (_player == null)
            {
                GameObject p = GameObject.FindGameObjectWithTag("Player");
                if (p == null) return;
                _player = p.transform;
            }
            // SpotNear reads _player, so it must come after the lookup.
            Vector3 at = SpotNear();
            if (_queue.Count > 0)
            {
                SpiritFoe.Kind kind = _queue[0];
                GameObject go = new GameObject("Spirit_" + kind);
                go.transform.SetParent(transform);
                go.transform.position = at;
                // The position is 14 m ahead along the player's forward with height removed, at
                // ground level, turned to face the player.
                if (kind == SpiritFoe.Kind.HantuGalah) // she comes straight at the player, not over at a far spot
                {
                    Vector3 fwd = _player.forward; fwd.y = 0f; fwd.Normalize();
                    go.transform.position = new Vector3(_player.position.x, 0f, _player.position.z) + fwd * 14f;
                    go.transform.rotation = Quaternion.LookRotation(-fwd);
                }
                SpiritFoe s = go.AddComponent<SpiritFoe>();
                // Ended is how each hunter reports back to OnEnded; the jin has no such callback.
                s.Is = kind; s.Ended = OnEnded;
                _out = true;
                // A gang has one member per toyol still loose: with ToyolsLeft 3 the leader plus
                // Spirit_Toyol_1 and _2 spawn within ±4 m of it, and _gangOut is 3.
                if (kind == SpiritFoe.Kind.Toyol)
                {
                    _gangOut = SpiritWar.ToyolsLeft; // only the ones still loose
                    for (int i = 1; i < _gangOut; i++) // the rest of the gang
                    {
                        GameObject gg = new GameObject($"Spirit_Toyol_{i}");
                        gg.transform.SetParent(transform);
                        gg.transform.position = at + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, UnityEngine.Random.Range(-4f, 4f));
                        SpiritFoe q = gg.AddComponent<SpiritFoe>();
                        q.Is = kind; q.Ended = OnEnded;
                    }
                    Speech.SayUrgentSubtitled("Toyols!", _gangOut == 1 ? "A toyol comes at you, chittering."
                        : $"A gang of {_gangOut} toyols comes at you, chittering.");
                    Debug.Log($"[SPIRITS] the toyol gang comes, {_gangOut} strong");
                }
                // Returns so the jin cannot also spawn on the same frame.
                return;
            }
            // Reached only with an empty queue; the jin's end arrives through JinFoe.Smashed.
            GameObject j = new GameObject("Spirit_Jin");
            j.transform.SetParent(transform);
            j.transform.position = at;
            j.AddComponent<JinFoe>();
            _out = true;
        }

        /// <summary>
        /// Lurkers sit 25 to 100 m from the world origin and, where possible, at least 18 m from
        /// each other.
        /// </summary>
        const float LURK_MIN = 25f, LURK_MAX = 100f, LURK_APART = 18f;
        /// <summary>
        /// Gang members still fighting; counted down in OnEnded.
        /// </summary>
        int _gangOut;
        /// <summary>
        /// Spots already taken by lurkers, filled during Start.
        /// </summary>
        readonly List<Vector3> _lurkSpots = new List<Vector3>();

        void Lurk(SpiritFoe.Kind kind) // waits out in the forest instead of hunting
        {
            Vector3 spot = Vector3.zero;
            // After 40 failed tries the last spot drawn is used anyway.
            for (int i = 0; i < 40; i++) // far enough apart from the other lurkers
            {
                // Polar sampling around the world origin: angle a, distance d, on the ground.
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f), d = UnityEngine.Random.Range(LURK_MIN, LURK_MAX);
                spot = new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                bool clear = true;
                foreach (Vector3 taken in _lurkSpots) if ((taken - spot).magnitude < LURK_APART) { clear = false; break; }
                if (clear) break;
            }
            _lurkSpots.Add(spot);
            GameObject go = new GameObject("Lurker_" + kind);
            go.transform.SetParent(transform);
            go.transform.position = spot;
            go.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            SpiritFoe s = go.AddComponent<SpiritFoe>();
            // No Ended callback is set, so lurkers never report to OnEnded.
            s.Is = kind; s.Lurking = true;
            Debug.Log($"[SPIRITS] the {kind} lurks at ({spot.x:0}, {spot.z:0})");
        }

        /// <summary>
        /// Picks a random ground point 20 to 30 m from the player in the horizontal plane.
        /// </summary>
        Vector3 SpotNear()
        {
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float d = UnityEngine.Random.Range(20f, 30f);
            Vector3 p = _player.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
            p.y = 0f;
            // keep it near the clearing, not over the far rim
            if (new Vector2(p.x, p.z).magnitude > 115f) p = new Vector3(_player.position.x * 0.8f, 0f, _player.position.z * 0.8f);
            return p;
        }

        /// <summary>
        /// Called once per spawned hunter, gang members included, with whether it was beaten.
        /// </summary>
        void OnEnded(SpiritFoe s, bool beaten)
        {
            if (s.Is == SpiritFoe.Kind.Toyol) // one toyol, or one part of a gang
            {
                // The shared toyol count falls per bottled member and is kept at zero or above.
                if (beaten) SpiritWar.ToyolsLeft = Mathf.Max(0, SpiritWar.ToyolsLeft - 1);
                // While any toyols remain, the kind is kept out of Beaten, so a later Start queues
                // it again.
                if (SpiritWar.ToyolsLeft > 0) SpiritWar.Beaten.Remove(SpiritFoe.Kind.Toyol.ToString()); // not beaten while any are left
                // Only the last gang member to end goes on to reset _out and the timer.
                if (--_gangOut > 0) return; // the rest are still fighting
                // The gang counts as beaten only when no toyols are left. Three come, two are
                // bottled: ToyolsLeft is 1, the escape line is spoken and Toyol stays queued.
                beaten = SpiritWar.ToyolsLeft == 0;
                if (!beaten && SpiritWar.ToyolsLeft < 3)
                    Speech.Say(SpiritWar.ToyolsLeft == 1 ? "One toyol got away. It will be back."
                        : $"{SpiritWar.ToyolsLeft} toyols got away. They will be back.");
                if (beaten) Speech.SaySubtitled("The toyol gang is gone.", "All three toyols are bottled. The toyol gang is gone.");
            }
            _out = false;
            // An empty queue after this removal makes the next spawn the jin, after the shorter
            // JIN delay.
            if (beaten) _queue.Remove(s.Is);
            _nextAt = Time.time + (beaten
                ? (_queue.Count == 0 ? UnityEngine.Random.Range(JIN_MIN, JIN_MAX) : UnityEngine.Random.Range(GAP_MIN, GAP_MAX))
                : UnityEngine.Random.Range(RETURN_MIN, RETURN_MAX));
        }

        /// <summary>
        /// Ends the spawn cycle for good and stops the Evil Forest clock.
        /// </summary>
        void OnSmashed()
        {
            _jinDone = true;
            _out = false;
            EvilForestClock.Stop();
            StartCoroutine(FadeEvil());
            Speech.SayUrgent("The lamp shatters. The Evil Forest falls silent; its power is broken.");
        }

        /// <summary>
        /// Only sources playing at the start are faded; the player's own and JinVanish ones keep
        /// going, and any started later are untouched.
        /// </summary>
        System.Collections.IEnumerator FadeEvil()
        {
            Transform player = _player;
            var sources = new List<(AudioSource s, float baseVol)>();
            foreach (AudioSource s in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                if (s == null || !s.isPlaying) continue;
                if (player != null && s.transform.IsChildOf(player)) continue;
                if (s.gameObject.name.StartsWith("JinVanish")) continue;
                sources.Add((s, s.volume));
            }
            const float FADE = 8f;
            // Linear fade from each captured volume: 4 s in, a source that was at 0.6 plays at
            // 0.3.
            for (float t = 0; t < FADE; t += Time.deltaTime)
            {
                foreach (var (s, v) in sources)
                    if (s != null) s.volume = v * (1f - t / FADE);
                yield return null;
            }
            foreach (var (s, _) in sources)
                if (s != null) s.Stop();
            // The dead-forest sounds are turned off only after the fade ends.
            PathwayToMiririx.Audio.EvilForestDeadSounds dead = UnityEngine.Object.FindFirstObjectByType<PathwayToMiririx.Audio.EvilForestDeadSounds>();
            if (dead != null)
                dead.enabled = false;
        }
    }
}
