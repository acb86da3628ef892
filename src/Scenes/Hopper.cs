using UnityEngine;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Scenes
{
    // ---------------------------------------------------------------------
    // Hopper - the hopping critter: TreeFrog, PondFrog or BellCricket.
    // Small creatures that guard a pickup. When calm they rest and hop
    // about. The player's footsteps startle them into a hop away. A moving
    // player who is close to one and facing it catches it. Its voice lets
    // the player HEAR where it is, and every hop takes off and LANDS with
    // its own sound. Sourced clips are used where they exist; synthesized
    // ones are used otherwise. It pauses while the LocaterConductor has its
    // label switched off.

    public sealed class Hopper : MonoBehaviour
    {
        public enum Kind { TreeFrog, PondFrog, BellCricket }
        private Kind _kind;

        private Vector3 _centre;
        private float _half;
        private LocaterConductor _conductor;
        private string _label;
        private StarterItemTrigger _pickup;
        private Transform _player;
        private AudioSource _voice;      // croak, chirp, or takeoff
        private AudioClip _takeoff;      // synth pop
        private AudioClip _landing;      // synth thump or click
        private AudioClip _call;         // idle voice: croak or chirp
        private Transform _body;         // the creature's dressed skin
        private float _baseY;            // ground height to return to

        // The net frog's lunge: two in five of its startles it hops to close
        // the distance instead. If the player is still near and has not moved
        // when it lands, it traps them (PlayerController.HoldPlayer) before
        // hopping away.
        private const float LUNGE_RANGE = 4f;
        private const float LUNGE_CHANCE = 0.4f;
        // how far short of the player it lands
        private const float LUNGE_LAND_SHORT = 1.5f;
        // how long it sits after a lunge, the window to catch it or slip off,
        // pace-scaled so harder paces give less of it.
        private static float LungeHold { get { return CastlePace.Pick(1f, 0.8f, 0.6f); } }
        private const float WRAP_SECONDS = 1.5f;
        private bool _lunging;
        private Vector3 _playerAtLanding; // where the player stood when it landed
        private AudioClip _netWhoosh;     // the net frog's swing sound

        private bool _caught;
        private bool _airborne;
        private Vector3 _from, _to;
        private float _hopStart, _hopAir, _hopHeight;
        private float _restUntil;
        private float _nextCall;

        private float CalmHop
        {
            get
            {
                switch (_kind)
                {
                    case Kind.PondFrog:    return CastlePace.Pick(1.6f, 2f, 2.4f); // slow and steady
                    case Kind.BellCricket: return CastlePace.Pick(3f, 3.6f, 4.2f);  // quick calm hops
                    default:               return CastlePace.Pick(2f, 2.4f, 2.8f);
                }
            }
        }
        private float Leap
        {
            get
            {
                switch (_kind)
                {
                    case Kind.PondFrog:    return CastlePace.Pick(3.5f, 4.2f, 5f);
                    case Kind.BellCricket: return CastlePace.Pick(5f, 6f, 7f);
                    default:               return CastlePace.Pick(4.5f, 5.5f, 5.5f);
                }
            }
        }
        // hang time per kind, scaled by pace: shorter on harder paces.
        private float AirTime
        {
            get
            {
                float b; switch (_kind) { case Kind.PondFrog: b = 0.55f; break; case Kind.BellCricket: b = 0.5f; break; default: b = 0.45f; break; }
                return b * CastlePace.Pick(1f, 0.9f, 0.8f);
            }
        }
        private float ArcHeight
        {
            get
            {
                switch (_kind)
                {
                    case Kind.PondFrog:    return 0.7f;
                    case Kind.BellCricket: return 1.4f;
                    default:               return 1f;
                }
            }
        }

        // Startled by footsteps, it does not react the instant the player
        // moves. The delay is the window to slip away before it jumps. It is
        // scaled by pace, so easy gives you more of it.
        private static float StartleRadius { get { return CastlePace.Pick(5f, 6f, 7f); } }
        private static float ReactDelay    { get { return CastlePace.Pick(0.6f, 0.45f, 0.35f); } }
        /// <summary>
        /// -1 means not startled.
        /// </summary>
        private float _startledAt = -1f;

        // The rest between calm hops, scaled by pace.
        private static float RestMin { get { return CastlePace.Pick(2f, 1.6f, 1.2f); } }
        private static float RestMax { get { return CastlePace.Pick(3.5f, 3f, 2.4f); } }

        /// <summary>
        /// Configure is the only place that sets _voice and _call, and Update plays them, so it has
        /// to run before the hopper's first Update.
        /// </summary>
        public void Configure(Kind kind, float halfExtent, float wallMargin, Vector3 centre, LocaterConductor conductor, string label)
        {
            _kind = kind;
            _conductor = conductor;
            _label = label;
            // Flattened to floor level, since every landing is worked out on the flat and clamped
            // against this point.
            _centre = new Vector3(centre.x, 0, centre.z);
            // The usable half-width of the square floor. With halfExtent 10 and wallMargin 1.5,
            // landings stay within 8.5 m of the centre on each axis.
            _half = halfExtent - wallMargin;
            // Read once here. Every hop and lunge lands back at this height, so the hopper must
            // already stand on its ground when configured.
            _baseY = transform.position.y;
            _pickup = GetComponent<StarterItemTrigger>();
            var col = GetComponent<SphereCollider>();
            if (col != null) col.enabled = false;

            _voice = ChamberCatch.MakeSource(transform, kind == Kind.PondFrog ? 0.8f : 0.7f);
            _takeoff = MakeTakeoff();
            _landing = kind == Kind.BellCricket ? MakeCricketLanding() : MakeFrogLanding(kind == Kind.PondFrog);
            // Resources.Load returns null for a missing clip, and the ?? then falls back to the
            // synthesized call.
            _call = Resources.Load<AudioClip>(kind == Kind.PondFrog
                         ? "Audio/Creatures/PondFrog/PondFrog_Croak"
                         : kind == Kind.BellCricket
                           ? "Audio/Creatures/BellCricket/BellCricket_Chirp"
                           : "Audio/Creatures/TreeFrog/TreeFrog_Croak") ??
                       (kind == Kind.BellCricket ? MakeCricketChirp() : MakeCroak(kind == Kind.PondFrog));

            // The net frog's own whoosh. Its song's words go to the subtitle
            // track while the song plays.
            if (kind == Kind.TreeFrog)
            {
                // This may stay null. The lunge is gated on this clip, so without it the tree frog
                // only ever hops away.
                _netWhoosh = Resources.Load<AudioClip>("Audio/SFX/Net/Net_Swing_Front");
                var cue = transform.Find("Cue");
                var song = cue != null ? cue.GetComponent<AudioSource>() : null;
                if (song != null) cue.gameObject.AddComponent<SongCaptions>().Song = song;
            }

            // Dress the hopper as its game creature (sourced model). Its other
            // children stay on it and move with it as it hops.
            string model = kind == Kind.PondFrog ? "Animals/PondFrog"
                         : kind == Kind.BellCricket ? "Animals/BellCricket"
                         : "Animals/TreeFrog";
            float span = kind == Kind.PondFrog ? 0.8f : kind == Kind.BellCricket ? 0.9f : 0.55f;
            // The origin sits above the ground. Drop the skin by a metre and
            // lift the other pieces to match.
            var looks = CreatureLooks.Dress(transform, model, span, new Vector3(0, -1f, 0), new string[0]);
            if (looks != null)
            {
                _body = looks.transform;
                // How far the skin sits above the ground at span size, taken
                // from its scaled height.
                Vector3 full = Models.Size(model);
                // Scale the model's height by the factor that makes its depth equal span, then
                // take 90% of it. A model 0.5 m tall and 1.1 m deep at span 0.55 gives 0.5 × 0.5 ×
                // 0.9 = 0.225 m. A zero depth falls back to 0.3 m rather than dividing by zero.
                float lift = full.z > 0 ? full.y * (span / full.z) * 0.9f : 0.3f;
                for (int i = 0; i < transform.childCount; i++)
                {
                    var child = transform.GetChild(i);
                    // The skin itself and the sound-carrying children keep their positions.
                    if (child == _body || child.name == "CreatureVoice" || child.name == "Cue") continue;
                    if (child.name == "Visual")
                    {
                        // The placeholder cube shrinks to half size and sits
                        // just above the skin.
                        child.localScale *= 0.5f;
                        child.localPosition = new Vector3(0, -1f + lift + 0.15f, 0);
                    }
                    else child.localPosition += new Vector3(0, lift, 0);
                }
            }
            // Stagger the first rest and the first call so hoppers don't all
            // start in step.
            _restUntil = Time.time + UnityEngine.Random.Range(RestMin, RestMax);
            _nextCall = Time.time + UnityEngine.Random.Range(2f, 5f);
            Debug.Log($"[CASTLE] {label} guarded by a hopping {kind}");
        }

        private void Update()
        {
            // _caught is never cleared, so a caught hopper stays still and silent for good.
            if (_caught) return;
            // While paused, the hopper sits still until its sound is turned
            // back on.
            var cond = _conductor != null ? _conductor : FindFirstObjectByType<LocaterConductor>();
            // Timers keep running while paused. Fly measures from _hopStart, so a hop paused
            // mid-air finishes on the first frame after resuming.
            if (cond != null && !cond.IsActive(_label)) { return; }
            if (_player == null) _player = ChamberCatch.Player();

            // In the air it neither calls nor can be caught or startled.
            if (_airborne)
            {
                Fly();
                return;
            }

            // A chirp or a croak every few seconds is how you FIND it.
            if (Time.time >= _nextCall)
            {
                _nextCall = Time.time + UnityEngine.Random.Range(3f, 6f);
                _voice.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
                _voice.PlayOneShot(_call);
            }

            // With no player it still calls, but it never hops or gets caught.
            if (_player == null) return;
            float dist = ChamberCatch.FlatDistance(_player, transform.position);
            bool moving = ChamberCatch.PlayerMoving(_player);

            // It sits after a lunge. A player who has moved since it landed,
            // and is close and facing it, catches it. A player who stayed put
            // near it gets wrapped when the hold runs out.
            if (_holdUntil >= 0f)
            {
                var moved = Flat(_player.position) - _playerAtLanding;
                // More than 0.3 m of flat movement since the landing counts as having moved.
                bool drifted = moved.magnitude > 0.3f;
                // This catch checks drift rather than current movement, so a player who moved and
                // then stopped can still take it.
                if (drifted && dist <= CATCH_RADIUS && ChamberCatch.Facing(_player, transform.position, CATCH_CONE)
                    && _pickup != null && _pickup.TryPickup())
                {
                    _caught = true;
                    _holdUntil = -1f;
                    Debug.Log($"[CASTLE] caught the {_kind} in its lunge: {_label}");
                    _voice.pitch = 1.2f;
                    _voice.PlayOneShot(_call);
                    return;
                }
                if (Time.time < _holdUntil) return; // sits in place while the hold lasts
                _holdUntil = -1f;
                // The wrap uses its own 2.5 m reach, wider than the 2 m catch radius.
                if (!drifted && dist <= 2.5f)
                {
                    PlayerController.HoldPlayer(WRAP_SECONDS);
                    // The whoosh and the spoken words both tell the player
                    // the net has closed.
                    if (_netWhoosh != null) { _voice.pitch = 0.85f; _voice.PlayOneShot(_netWhoosh, 1f); }
                    Speech.SayUrgent("The net wraps around you.");
                    Debug.Log("[CASTLE] the net frog wraps the frozen player");
                }
                else Debug.Log("[CASTLE] the lunge passes: the player moved off");
                // Either way, the hold ends in a full leap away.
                Hop(Leap, true);
                return;
            }

            // A moving player who is close and facing it catches it.
            if (moving && dist <= CATCH_RADIUS && ChamberCatch.Facing(_player, transform.position, CATCH_CONE)
                && _pickup != null && _pickup.TryPickup())
            {
                _caught = true;
                Debug.Log($"[CASTLE] caught the {_kind}: {_label}");
                _voice.pitch = 1.2f;
                _voice.PlayOneShot(_call);
                return;
            }

            // Footsteps startle it into a hop away, but not the instant you
            // move. It waits a beat, which gives you a window to slip away
            // before it jumps.
            if (moving && dist <= StartleRadius && _startledAt < 0f)
                _startledAt = Time.time;

            if (_startledAt >= 0f && Time.time - _startledAt >= ReactDelay)
            {
                _startledAt = -1f;
                // The net frog, when close, sometimes lunges in instead of
                // hopping away.
                if (_kind == Kind.TreeFrog && _netWhoosh != null
                    && dist <= LUNGE_RANGE && UnityEngine.Random.value < LUNGE_CHANCE)
                {
                    Lunge();
                    return;
                }
                Hop(Leap, true);
                Debug.Log($"[CASTLE] the {_kind} leaps away: {(_to - _from).magnitude:0.0} m");
            }
            else if (_startledAt < 0f && Time.time >= _restUntil)
            {
                // Calm hop: a random landing that keeps away from a player
                // who is standing still.
                Hop(CalmHop, false);
            }
        }

        // Where a hop in dir of length len lands, kept on the encounter floor.
        private Vector3 Landing(Vector3 dir, float len)
        {
            // Clamped to the square floor, so a hop toward a wall comes up short, and its shorter
            // length scores lower in Hop.
            var p = new Vector3(transform.position.x, 0, transform.position.z) + dir * len;
            p.x = Mathf.Clamp(p.x, _centre.x - _half, _centre.x + _half);
            p.z = Mathf.Clamp(p.z, _centre.z - _half, _centre.z + _half);
            return p;
        }

        private void Hop(float len, bool awayFromPlayer)
        {
            // Sample twelve headings around the compass and take the best
            // landing. A startle has to take it AWAY from the player. A calm
            // hop roams a little, but never lands near a player who is
            // standing still.
            Vector3 to = default;
            // best starts at float.MinValue so the first heading is always taken. The twelve
            // headings are 30° apart from a random start.
            float best = float.MinValue;
            // Aim off the player's flat position, or the chamber centre when
            // there is no player.
            var aim = _player != null
                ? new Vector3(_player.position.x, 0, _player.position.z)
                : _centre;
            // Only a calm hop uses this, to keep clear of a player who is standing still.
            bool playerSit = _player != null && !ChamberCatch.PlayerMoving(_player);
            float heading = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < 12; i++)
            {
                var dir = Quaternion.Euler(0, heading + i * 30f, 0) * Vector3.forward;
                var p = Landing(dir, len);
                float dist = (p - new Vector3(transform.position.x, 0, transform.position.z)).magnitude;
                float awayFromAim = (p - aim).magnitude;
                float score;
                if (awayFromPlayer)
                {
                    // Prefer landing far from the player, with a small bonus
                    // for the length of the hop. The starting heading is
                    // re-rolled on every hop.
                    score = awayFromAim + 0.3f * dist;
                }
                else
                {
                    // A calm hop picks a random landing. It prefers ones that
                    // cover at least half the leap, and it strongly avoids
                    // landing within 4 m of a player who is standing still.
                    score = UnityEngine.Random.value + (dist > len * 0.5f ? 1f : 0f);
                    if (playerSit && awayFromAim < 4f)
                        score -= 5f;
                }
                if (score > best) { best = score; to = p; }
            }
            _from = transform.position;
            _to = new Vector3(to.x, _baseY, to.z);
            var dir3 = _to - _from;
            dir3.y = 0;
            // A move under 0.1 m keeps the old facing, since LookRotation of a near-zero vector
            // has no usable direction.
            if (dir3.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(dir3.normalized);

            // Hang time and arc height grow with the length of the leap.
            _hopAir = AirTime * Mathf.Lerp(0.8f, 1.2f, Mathf.Clamp01(dir3.magnitude / Mathf.Max(0.1f, Leap)));
            _hopHeight = ArcHeight * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(dir3.magnitude / Mathf.Max(0.1f, Leap)));
            _hopStart = Time.time;
            _airborne = true;
            _voice.pitch = UnityEngine.Random.Range(0.95f, 1.05f);
            _voice.PlayOneShot(_takeoff);  // the push-off
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

        // The net frog's lunge: it hops toward the player and lands a little
        // short, inside the encounter floor.
        private void Lunge()
        {
            var from = Flat(transform.position);
            // Called only from Update, after the player null check.
            var to = Flat(_player.position);
            var dir = to - from;
            float gap = dir.magnitude;
            // Too close to have a direction, so it hops away instead, with no hold afterwards.
            if (gap < 0.1f) { Hop(Leap, true); return; }
            dir /= gap;
            // It lands 1.5 m short, so a 3 m gap gives a 1.5 m lunge. At least 0.3 m is covered,
            // so a 1 m gap lands 0.7 m short of the player.
            var landing = from + dir * Mathf.Max(0.3f, gap - LUNGE_LAND_SHORT);
            // Clamping may pull the landing further from the player.
            landing.x = Mathf.Clamp(landing.x, _centre.x - _half, _centre.x + _half);
            landing.z = Mathf.Clamp(landing.z, _centre.z - _half, _centre.z + _half);

            _from = transform.position;
            _to = new Vector3(landing.x, _baseY, landing.z);
            // It faces the player even when clamping has moved the landing elsewhere.
            transform.rotation = Quaternion.LookRotation(dir);
            _hopAir = AirTime * 1.1f;
            _hopHeight = ArcHeight * 0.8f;
            _hopStart = Time.time;
            _airborne = true;
            _lunging = true;
            _voice.pitch = 1f;
            // _netWhoosh is non-null here, since the lunge is gated on it.
            _voice.PlayOneShot(_netWhoosh, 1f);
            _voice.PlayOneShot(_call, 0.8f);
            Debug.Log("[CASTLE] the net frog lunges at the player");
        }

        private void Fly()
        {
            // t runs from 0 to 1 over the hang time. 4h·t(1-t) is 0 at both ends and peaks at h
            // when t = 0.5.
            float t = Mathf.Clamp01((Time.time - _hopStart) / _hopAir);
            var p = Vector3.Lerp(_from, _to, t);
            p.y = _baseY + 4f * _hopHeight * t * (1f - t);
            transform.position = p;
            if (t < 1f) return;

            _airborne = false;
            transform.position = _to;
            _voice.pitch = UnityEngine.Random.Range(0.95f, 1.05f);
            _voice.PlayOneShot(_landing);  // thump or click at the far spot
            // Every landing, lunge or not, restarts the rest timer.
            _restUntil = Time.time + UnityEngine.Random.Range(RestMin, RestMax);
            if (_lunging)
            {
                _lunging = false;
                // The hold window starts at the landing, and any startle from before the lunge is
                // dropped.
                _holdUntil = Time.time + LungeHold;
                _startledAt = -1f;
                if (_player != null) _playerAtLanding = Flat(_player.position);
            }
        }

        // --- synthesized sounds --------------------------------------------

        private static AudioClip Clip(string name, float dur, System.Func<float, float> f)
        {
            // Mono at 44100 Hz. 0.12 s gives roughly 5292 samples, and CeilToInt rounds a
            // fractional count up.
            int n = Mathf.CeilToInt(dur * 44100f);
            var d = new float[n];
            for (int i = 0; i < n; i++) d[i] = f(i / 44100f);
            var c = AudioClip.Create(name, n, 1, 44100, false);
            c.SetData(d, 0);
            return c;
        }

        // white noise sample
        private static float Noise(float t) => (UnityEngine.Random.value * 2f) - 1f;

        // takeoff: a dry pop, a noise burst with a fast attack and decay
        private static AudioClip MakeTakeoff() => Clip("Hop_Takeoff_Synth", 0.12f, t =>
            Noise(t) * Mathf.Exp(-28f * t) * (1f - Mathf.Exp(-300f * t)) * 0.25f);

        // landing: a tone thump plus a noise slap, deeper and longer for
        // the heavier pond frog
        private static AudioClip MakeFrogLanding(bool heavy) => Clip(
            heavy ? "PondFrog_Land_Synth" : "TreeFrog_Land_Synth",
            heavy ? 0.26f : 0.16f, t =>
        {
            float f = heavy ? 75f : 150f;
            float body = Mathf.Sin(2f * Mathf.PI * f * t) * Mathf.Exp(-(heavy ? 18f : 30f) * t);
            float slap = Noise(t) * Mathf.Exp(-(heavy ? 45f : 70f) * t);
            return (0.7f * body + 0.45f * slap) * (heavy ? 0.9f : 0.6f);
        });

        // cricket landing: a brittle click + a short wire ring
        private static AudioClip MakeCricketLanding() => Clip("Cricket_Land_Synth", 0.2f, t =>
        {
            float click = Noise(t) * Mathf.Exp(-160f * t) * 0.6f;
            // The ring starts 40 ms after the click, at 4600 Hz with its level swinging at 60 Hz,
            // and decays from that start.
            float ring = t > 0.04f
                ? Mathf.Sin(2f * Mathf.PI * 4600f * t) * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 60f * t))
                  * Mathf.Exp(-14f * (t - 0.04f)) * 0.25f
                : 0f;
            return click + ring;
        });

        // croak: a two-tone call gated by a pulsing envelope
        private static AudioClip MakeCroak(bool heavy) => Clip(
            heavy ? "PondFrog_Croak_Synth" : "TreeFrog_Croak_Synth",
            heavy ? 0.45f : 0.3f, t =>
        {
            float f = heavy ? 280f : 900f;
            float wob = heavy ? 22f : 38f;
            float dur = heavy ? 0.45f : 0.3f;
            // A half sine across the clip, zero at both ends, so the clip starts and ends silent.
            float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / dur));          // swell and fade
            // Negative half-cycles are cut to zero, giving 22 or 38 bursts per second.
            float pulse = Mathf.Max(0f, Mathf.Sin(2f * Mathf.PI * wob * t));   // the pulsing call
            return (Mathf.Sin(2f * Mathf.PI * f * t) + 0.4f * Mathf.Sin(2f * Mathf.PI * f * 2.1f * t))
                   * pulse * env * 0.35f;
        });

        // cricket chirp: a brisk pulsed sine
        private static AudioClip MakeCricketChirp() => Clip("BellCricket_Chirp_Synth", 0.35f, t =>
        {
            float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 0.35f));
            float pulse = Mathf.Max(0f, Mathf.Sin(2f * Mathf.PI * 30f * t)); // 30 pulses/sec
            return Mathf.Sin(2f * Mathf.PI * 4200f * t) * pulse * env * 0.3f;
        });

        private const float CATCH_RADIUS = 2f;   // close enough to take hold
        private const float CATCH_CONE = 40f;    // a fair catch, not a side swipe
        /// <summary>
        /// -1 means no hold is running.
        /// </summary>
        private float _holdUntil = -1f;          // the net frog's post-lunge hold
    }
}
