using System.Collections;
using UnityEngine;
using PathwayToMiririx.Scenes;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// The shared shape of the forest predators: close on the ground,
    /// telegraph in the clear, then strike or spring.
    /// </summary>
    public abstract class Predator : ForestEnemyBase
    {
        // Close read: the slot's width, and how much it may twist after
        // you, in metres at the end.
        protected float CentreWidth = 0f;
        protected float ReAim = 0f;
        // The spring's last 0.33 s: the animal re-aims at where you are
        // now, not where you stood. Centre by itself is too easy to
        // stand clear of; this is the pressure that keeps it honest.
        private const float REAIM_SECONDS = 0.33f;


        private Vector3 _springFrom;
        private Vector3 _springDir;

        /// <summary>
        /// TestDodge must stay declared before TestDodgeAt, and TestDodgeAt must keep no
        /// initializer. Static fields initialise in text order, so an initializer would overwrite
        /// the value TestArg writes through out.
        /// </summary>
        private static readonly string TestDodge = TestArg(out TestDodgeAt);
        private static readonly float TestDodgeAt;
        private static string TestArg(out float at)
        {
            at = 0.30f; // before typical landing at Sprint speed
            var args = System.Environment.GetCommandLineArgs();
            // Expects "-springdodge kind" or "-springdodge kind:seconds". With no value after the
            // flag, the test stays off (null).
            int i = System.Array.IndexOf(args, "-springdodge");
            if (i < 0 || i + 1 >= args.Length) return null;
            var parts = args[i + 1].Split(':');
            // Without a time part, the 0.30 s default stands. An unparsable time leaves at as 0,
            // since TryParse writes 0 on failure.
            if (parts.Length > 1)
                float.TryParse(parts[1],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out at);
            return parts[0];
        }

        protected AudioClip StrikeTelegraphClip;
        protected AudioClip PounceTelegraphClip;
        protected string PresenceLine;
        protected string NoticedLine;

        /// <summary>
        /// An animal given a guard post never hunts.
        /// </summary>
        public override bool CanHunt => !HasGuardPost;
        protected virtual float GuardRange => GUARD_RANGE;
        private const float GUARD_RANGE = 8f;

        public override void BeginHunt()
        {
            // The int overload excludes 3, giving 0 to 2 for the three styles. A new style needs
            // this bound raised.
            _huntStyle = (HuntStyle)Random.Range(0, 3);
            _circleUntil = Time.time + Random.Range(3f, 6f);
            _circleDir = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            _circleAngle = float.NaN;      // angle set from own position
            _presenceAnnounced = false;
        }
        protected void PatrolTick(float d, float wanderRadius)
        {
            if (IsHunter)
            {
                HuntApproach(d);
                // A lurker gives nothing away until close; the others let
                // you track them by the sound they send.
                if (_huntStyle != HuntStyle.Lurk)
                    TickPresence(d);

                // Each character notices from its own range: a lurker
                // only when close, the others at full sight.
                float noticeAt = _huntStyle == HuntStyle.Lurk ? LURK_NOTICE : SightRange;
                if (d < noticeAt && !HoldAggro)
                {
                    _state = State.Aggro;
                    Noticed();
                }
                return;
            }
            WanderTick(wanderRadius);
            TickPresence(d);

            // Flank a post, don't stock it: keep your distance until close.
            float noticeRange = HasGuardPost ? GuardRange : 5f;
            if (d < noticeRange && !HoldAggro)
            {
                _state = State.Aggro;
                Noticed();
            }

        }

        // Three hunting characters, rolled at the start of a hunt: a prowl,
        // a circler that orbits before it comes in, and a lurker that
        // stays quiet until it is close.
        private enum HuntStyle { Prowl, Circle, Lurk }
        private HuntStyle _huntStyle;
        private float _circleUntil;
        private float _circleAngle;
        private float _circleDir;
        private const float CIRCLE_RADIUS = 14f;
        private const float PROWL_PACE = 1.0f;
        private const float LURK_PACE = 0.8f;
        private const float LURK_NOTICE = 7f;
        private void HuntApproach(float d)
        {
            // MoveSpeed is scaled per style and restored after the switch, so no case may return
            // early.
            float saved = MoveSpeed;
            switch (_huntStyle)
            {
                case HuntStyle.Circle:
                    // Circling runs only within 18 m and until the 3 to 6 s window from BeginHunt
                    // ends. Otherwise the explicit goto default takes the prowl approach, since C#
                    // allows no fall-through.
                    if (Time.time < _circleUntil && d < 18f)
                    {
                        // Lock the orbit radius from wherever it is —
                        // snapping to 14 m in one frame was a teleport.
                        Vector3 off = transform.position - _playerT.position;
                        off.y = 0f;
                        if (float.IsNaN(_circleAngle))
                            _circleAngle = Mathf.Atan2(off.z, off.x);
                        // The angular step is linear speed over radius, so the orbit point travels
                        // the circle at the prowl pace. At 3 m/s that is 3 / 14 ≈ 0.21 rad/s.
                        _circleAngle += _circleDir
                            * (MoveSpeed * PROWL_PACE / CIRCLE_RADIUS) * Time.deltaTime;
                        MoveSpeed = saved * PROWL_PACE;
                        MoveToward(_playerT.position
                            + new Vector3(Mathf.Cos(_circleAngle), 0f,
                                          Mathf.Sin(_circleAngle)) * CIRCLE_RADIUS);
                        break;
                    }
                    // The circling time is up: it comes in for the fight.
                    goto default;
                case HuntStyle.Lurk:
                    MoveSpeed = saved * LURK_PACE;
                    MoveToward(_playerT.position);
                    break;
                default:
                    MoveSpeed = saved * PROWL_PACE;
                    MoveTowardWithEvasion(_playerT.position, 0.45f, 2f);
                    break;
            }
            MoveSpeed = saved;
        }

        // ---- Presence voices --------------------------------------------

        [SerializeField] protected AudioClip PresenceClip;   // inspector-assigned when a stinger is recorded
        private const float PRESENCE_HEAR = 25f;
        private const float PRESENCE_VOLUME = 0.35f;
        private const float STALK_CALL_EVERY = 1.6f;       // between its calls, beat by beat
        private float _nextPresenceCall;
        private bool _presenceAnnounced;

        protected void TickPresence(float d)
        {
            // Beyond 25 m the timer is left alone, so it can call as soon as it comes in range.
            // Otherwise calls from one animal are at least 5 to 9 s apart.
            if (d > PRESENCE_HEAR || Time.time < _nextPresenceCall) return;
            _nextPresenceCall = Time.time + Random.Range(5f, 9f);

            // Mid-hunt: the animal notices and shows itself.
            if (IsHunter)
            {
                if (_voice != null && PresenceClip != null)
                    _voice.PlayOneShot(PresenceClip, PRESENCE_VOLUME);
                // The line is spoken once per hunt. BeginHunt clears the flag, and Noticed sets
                // it.
                if (!_presenceAnnounced && !string.IsNullOrEmpty(PresenceLine))
                {
                    _presenceAnnounced = true;
                    Accessibility.Speech.Say(PresenceLine);
                }
                return;
            }

            // Not yet spotted: calls as it closes, but rarely — within
            // 25 m of any animal the murmur must not drown the birdsong.
            if (Time.time < _nextAmbientCall) return;
            // _nextAmbientCall is static, so all non-hunting predators share one 10 to 25 s gap
            // between ambient calls.
            _nextAmbientCall = Time.time + Random.Range(10f, 25f);
            if (_voice != null && PresenceClip != null)
                _voice.PlayOneShot(PresenceClip, AMBIENT_VOLUME);
        }
        protected void Noticed()
        {
            // Stalking lasts StalkSeconds from now. The first stalk call waits a full gap because
            // the noticing call plays here.
            _stalkUntil = Time.time + StalkSeconds;
            _nextStalkCall = Time.time + StalkCallGap;
            _presenceAnnounced = true;

            if (_voice != null && PresenceClip != null)
                _voice.PlayOneShot(PresenceClip);

            if (!string.IsNullOrEmpty(NoticedLine))
                Accessibility.Speech.SayUrgent(NoticedLine);
        }


        // ---- Attack shapes ------------------------------------------------

        protected float DeathZone = 1.0f;

        protected float StrikeWindup = 0.3f;

        protected float PounceMin = 3f, PounceMax = 5f;
        protected float PounceTelegraph = 0.5f;
        protected float PounceDistance = 3.5f;
        protected float PounceSpeed = 9.0f;
        protected float PounceStopShort = 1f;
        protected float PounceCooldown = 4f;
        protected float StalkSeconds = 2.0f;
        private const float PROVOKE_RANGE = 5f;

        protected virtual bool DiveSaves { get { return true; } }

        protected bool AttackInProgress => _busy;

        protected override void Start()
        {
            base.Start();
            // No spring comes in the first 1.5 to 3 s after spawning.
            _nextPounceAt = Time.time + Random.Range(1.5f, 3f);
        }

        protected override TerrainTactics.Body Body => TerrainTactics.Body.Bulky;

        // A predator is not a target. It commits to the shape of an attack:
        // close on the ground, announce, then strike or spring.
        protected void PredatorAggroTick(float d)
        {
            if (_busy) return;        // committed to the current attack

            // Flinching after a hit — give it a beat before coming on.
            if (Time.time < _staggerUntil) return;

            // Just landed a blow or took one and backed off: hold off for a
            // moment before the next close.
            if (Time.time < _repositionUntil)
            {
                // The target is a point REPOSITION_DIST from the player along _repositionDir, not
                // a distance from the animal itself.
                MoveToward(_playerT.position + _repositionDir * REPOSITION_DIST);
                return;
            }

            // Stalking: it has noticed, and the rush is coming. It calls
            // as it creeps in, and strikes only once in reach — no spring.
            if (Stalking)
            {
                if (Time.time >= _nextStalkCall)
                {
                    _nextStalkCall = Time.time + StalkCallGap;
                    if (_voice != null && PresenceClip != null)
                        _voice.PlayOneShot(PresenceClip, 0.7f);
                }
                if (d < AttackRange)
                {
                    // The reservation covers only the strike's tell. If it is refused, the animal
                    // stands in reach until a later tick.
                    if (CooledDown && ForestEnemyBase.TryReserveStrike(ForestEnemyBase.Tell(StrikeWindup)))
                        StartCoroutine(Strike());
                }
                else
                {
                    float saved = MoveSpeed;
                    MoveSpeed = saved * 0.5f;          // a stalk, not a charge
                    MoveTowardWithEvasion(_playerT.position, 0.45f, 2f);
                    MoveSpeed = saved;
                }
                return;
            }

            if (d < AttackRange)
            {
                if (CooledDown && ForestEnemyBase.TryReserveStrike(ForestEnemyBase.Tell(StrikeWindup)))
                    StartCoroutine(Strike());
            }
            else if (d >= PounceMin && d <= PounceMax
                     && Time.time >= _nextPounceAt && WillSpring()
                     && ForestEnemyBase.TryReserveStrike(ForestEnemyBase.Tell(PounceTelegraph) + PounceDistance / (PounceSpeed * ForestEnemyBase.Tempo)))
            {
                // Reached only with a 3 to 5 m gap; between AttackRange and 3 m it just closes in.
                // The reservation spans the coil plus the flight: 3.5 m at 9 m/s and Tempo 1 adds
                // about 0.39 s, reserved in full even when the actual leap is shorter.
                StartCoroutine(Pounce());
            }
            else
            {
                MoveTowardWithEvasion(ApproachPoint(d), 0.45f, 2f); // close in; edges around what's there
            }
        }

        // A spring is committed once launched, so it rarely leaps across a
        // hazard lying between it and the player; otherwise it looks again
        // shortly.
        private bool WillSpring()
        {
            if (!SpringCrossesHazard()) return true;
            // One roll in four leaps anyway. Otherwise the refusal blocks the spring for 1.5 s.
            if (Random.value < 0.25f)
            {
                Debug.Log($"[GROUND] {DisplayName} springs across a hazard");
                return true;
            }
            _nextPounceAt = Time.time + 1.5f;    // look again shortly
            return false;
        }

        private bool SpringCrossesHazard()
        {
            if (TerrainTactics.Hazard == null) return false;
            Vector3 from = transform.position, to = _playerT.position;
            // Samples four points at 20, 40, 60 and 80% of the way. Neither end is tested.
            for (int i = 1; i <= 4; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, i / 5f);
                if (TerrainTactics.Hazard(p)) return true;
            }
            return false;
        }

        // When another engaged ground animal is already nearer the player,
        // this one hangs back at a point behind the player instead of
        // piling onto the same spot. Once it is close it goes straight in.
        private Vector3 ApproachPoint(float d)
        {
            if (d < 4f) return _playerT.position;   // already nearly on top: no hanging back
            var live = ForestEnemyBase.Live;
            bool someoneClose = false;
            for (int i = 0; i < live.Count; i++)
            {
                var o = live[i];
                // Only other engaged animals on the ground count, and only when they are flatly
                // nearer the player than this one.
                if (o == null || o == this || !o.Engaged) continue;
                if (o is CanopyDweller) continue;     // nothing above ground counts
                var to = o.transform.position - _playerT.position; to.y = 0f;
                if (to.magnitude < d) { someoneClose = true; break; }
            }

            if (!someoneClose) return _playerT.position;

            Vector3 toward = _playerT.forward; toward.y = 0f;
            // A player facing straight up or down gives no "behind", so it goes straight in.
            if (toward.sqrMagnitude < 0.0001f) return _playerT.position;
            Vector3 waiting = _playerT.position - toward.normalized * FLANK_BEHIND;
            Vector3 gap = waiting - transform.position; gap.y = 0f;
            // Once within 1.5 m of the waiting point it heads for the player rather than idling on
            // the spot.
            return gap.magnitude > 1.5f ? waiting : _playerT.position;
        }


        // The wind-up — the window where the stance is the reward — then the land.
        // Most attacks are preceded by a testable tell; the feint is the
        // exception, a tell that fakes.
        private bool _feinting;
        private bool _feintBaited;
        private const float FEINT_CHANCE = 0.2f;

        private System.Collections.IEnumerator Strike(bool mayFeint = true)
        {
            _busy = true;
            _interrupted = false;
            _lastAttackTime = Time.time;

            // Usually a true tell; occasionally a feint that pulls away
            // instead of landing.
            _feinting = mayFeint && Random.value < FEINT_CHANCE;
            _feintBaited = false;
            // The follow-up strike passes false, so two feints never run back to back. A feint
            // leaves _telegraphing off, so a swing at it lands in the feint branch of ApplyDamage
            // and does not count as a counter.
            _telegraphing = !_feinting;
            AnnounceTelegraph(TelegraphKind.Strike, Tell(StrikeWindup));

            // The tell's sound, so the ear can take the telegraph away
            // from the eyes.
            if (_voice != null && StrikeTelegraphClip != null)
                _voice.PlayOneShot(StrikeTelegraphClip);

            yield return new WaitForSeconds(Tell(StrikeWindup));
            _telegraphing = false;

            if (_feinting)
            {
                _feinting = false;
                // If the player swung at the feint, it follows up with a
                // real strike after a short pause.
                yield return new WaitForSeconds(FEINT_PAUSE);
                // _busy is cleared before the follow-up starts, since Strike sets it again.
                // Without a fresh reservation the follow-up is dropped.
                _busy = false;
                if (_feintBaited && _state != State.Dead && TryReserveStrike(Tell(StrikeWindup)))
                    StartCoroutine(Strike(false));
                yield break;
            }

            // A counter in ApplyDamage during the tell sets _interrupted and cancels the blow.
            if (_state != State.Dead && !_interrupted)
            {
                // Sometimes the attack stumbles and lands nothing.
                if (RollStumble())
                    _staggerUntil = Time.time + 1.1f;
                else
                    LandBlow();
            }
            _busy = false;
        }

        private const float FEINT_PAUSE = 0.4f;
        private const float REPOSITION_CHANCE = 0.6f;
        private const float REPOSITION_SECONDS = 1.2f;     // after a hit lands
        private const float REPOSITION_DIST = 4.5f;        // how far the short arc
        private const float FLANK_BEHIND = 3f;        // metres behind while another is in

        // ---- Reposition (restraint) ----------------------------------------
        //
        // On a roll after a hit it takes, the animal slips a short arc to
        // one side and holds off, rather than re-attacking the instant it
        // recovers. Rolled in ApplyDamage, once the hit is known to have
        // connected. An arc through a hazard is avoided in favour of a
        // clear side.
        private bool _telegraphing;          // inside the readable wind-up (after the feint roll)

        private float _repositionUntil;
        private Vector3 _repositionDir;

        private const float SPRING_MISJUDGE = 0.25f;

        private const float DRAW_BACK_SECONDS = 1.3f;

        private bool _busy;
        private bool _interrupted;
        private float _staggerUntil;
        private float _nextPounceAt;

        // The pounce: a brief pause to coil (the fair tell), then a fast
        // lunge at where the player stood. The line is locked at lift-off,
        // apart from one late re-aim for animals with ReAim.
        private IEnumerator Pounce()
        {
            _busy = true;
            _telegraphing = true;
            _interrupted = false;

            AnnounceTelegraph(TelegraphKind.Spring, Tell(PounceTelegraph));
            if (_voice != null && PounceTelegraphClip != null)
                _voice.PlayOneShot(PounceTelegraphClip);

            yield return new WaitForSeconds(Tell(PounceTelegraph));
            _telegraphing = false;
            // Death or a counter during the coil still charges the full cooldown, scaled by Tempo:
            // 4 s at Tempo 2 is 2 s.
            if (_state == State.Dead || _interrupted) { _busy = false; _nextPounceAt = Time.time + PounceCooldown / ForestEnemyBase.Tempo; yield break; }

            if (RollStumble())
            {
                _staggerUntil = Time.time + 1.1f;
                _nextPounceAt = Time.time + PounceCooldown / ForestEnemyBase.Tempo;
                _busy = false;
                yield break;
            }

            // Measure the gap to where the player stood, then travel & land.
            Vector3 to = _playerT.position - transform.position; to.y = 0f;
            // Travel stops PounceStopShort before the player and never exceeds PounceDistance. A
            // player 4.2 m away gives 3.2 m, 6 m gives 3.5 m, and 0.8 m gives 0, so it lands where
            // it stands.
            float total = Mathf.Clamp(to.magnitude - PounceStopShort, 0f, PounceDistance);
            // A zero gap falls back to the animal's facing, so LookRotation gets a usable
            // direction.
            Vector3 dir = to.sqrMagnitude > 0.0001f ? to.normalized : transform.forward;
            transform.rotation = Quaternion.LookRotation(dir, Vector3.up);

            float moved = 0f;
            bool reaimed = ReAim <= 0f;     // animals without ReAim never twist
            bool testDodged = TestDodge == null;
            _springFrom = transform.position;
            // _springDir keeps the lift-off line. The re-aim changes dir but not this field, so
            // LandSpring measures across the original line.
            _springDir = dir;
            while (moved < total && _state != State.Dead)
            {
                // The close read: in its last beats it re-aims at where you
                // are now — standing still no longer buys a free dodge.
                if (!reaimed && (total - moved) / (PounceSpeed * ForestEnemyBase.Tempo) <= REAIM_SECONDS)
                {
                    reaimed = true;
                    // Time left is distance left over speed. At 9 m/s the twist comes with about 3
                    // m to go, so a leap of 3 m or less twists on its first frame.
                    Vector3 at = transform.position + dir * (total - moved);
                    Vector3 off = _playerT.position - at; off.y = 0f;
                    Vector3 side = Vector3.Cross(Vector3.up, dir);
                    // Only the player's sideways offset from the projected landing point counts,
                    // clamped to ±ReAim. The rest of the travel becomes the straight line to the
                    // shifted point. Example: 2 m left, ReAim 0.8, player 1.5 m aside gives a 0.8
                    // m shift and 2.15 m of travel.
                    float shift = Mathf.Clamp(Vector3.Dot(off, side), -ReAim, ReAim);
                    Vector3 corrected = at + side * shift - transform.position; corrected.y = 0f;
                    if (corrected.sqrMagnitude > 0.0001f)
                    {
                        total = moved + corrected.magnitude;
                        dir = corrected.normalized;
                        transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
                        Debug.Log($"[CENTRE] {DisplayName} twists {Mathf.Abs(shift):0.0} m towards you");
                    }
                }

                // Test only: with -springdodge, press the chosen dodge a set
                // time before the spring lands.
                if (!testDodged && (total - moved) / (PounceSpeed * ForestEnemyBase.Tempo) <= TestDodgeAt)
                {
                    testDodged = true;
                    // The test dodges sideways — face it first, as a player
                    // reads the approach and sidesteps.
                    Vector3 tp = transform.position - _playerT.position; tp.y = 0f;
                    if (tp.sqrMagnitude > 0.01f)
                        _playerT.rotation = Quaternion.LookRotation(tp.normalized, Vector3.up);
                    Debug.Log($"[TEST] {TestDodge} {TestDodgeAt:0.00} s before the {DisplayName} lands");
                    if (TestDodge == "side") SelfTest.PressNow(KeyCode.LeftArrow);
                    else if (TestDodge == "jump") SelfTest.PressNow(KeyCode.LeftControl, KeyCode.LeftArrow);
                    else if (TestDodge == "dive") SelfTest.PressNow(KeyCode.LeftControl, KeyCode.DownArrow);
                }

                // The step is capped at the distance left, so it stops exactly at total however
                // long the frame.
                float step = Mathf.Min(PounceSpeed * ForestEnemyBase.Tempo * Time.deltaTime, total - moved);
                transform.position += dir * step;
                moved += step;
                yield return null;
            }

            // Animals with a centre width judge the landing by the line;
            // the others keep the plain reach rule.
            if (_state != State.Dead)
            {
                if (CentreWidth > 0f) LandSpring();
                else LandBlow();
            }
            // Unlike Strike, a spring stamps _lastAttackTime at landing, not at lift-off.
            _lastAttackTime = Time.time;
            _nextPounceAt = Time.time + PounceCooldown / ForestEnemyBase.Tempo;
            _busy = false;
        }

        // The spring's grammar: where it landed decides the outcome.
        //   centred on the line, with a death zone → the dead-on landing;
        //   centred, or within reach               → an ordinary hit;
        //   otherwise                              → a miss.
        private void LandSpring()
        {
            Vector3 off = _playerT.position - transform.position; off.y = 0f;
            // across is the distance off the lift-off line; along is how far ahead of the animal.
            // Centred needs across within CentreWidth and along between -1 m and AttackRange + 0.5
            // m. With CentreWidth 0.6, a player 0.4 m aside and 1 m ahead is centred.
            float across = Mathf.Abs(Vector3.Dot(off, Vector3.Cross(Vector3.up, _springDir)));
            float along = Vector3.Dot(off, _springDir);
            bool centred = across <= CentreWidth && along > -1f && along < AttackRange + 0.5f;
            // The dive is checked after the line is judged but before any damage. While DiveSaves
            // holds, a dive clears even a dead-on landing.
            Debug.Log($"[CENTRE] {DisplayName} lands {across:0.0} m off its line ({(centred ? "centred" : "off centre")}, zone {CentreWidth:0.00} m)");

            // A dive takes it clean whatever the line said.
            if (DiveSaves && PlayerController.Diving)
            {
                Debug.Log($"[CENTRE] you dived: the {DisplayName} goes over you");
                return;
            }

            // Dead-on also needs a non-zero DeathZone. Off centre but inside AttackRange is still
            // an ordinary hit. A miss does nothing, not even DrawBack.
            if (centred && DeathZone > 0f) LandDeadOn();
            else if (centred || off.magnitude < AttackRange) { ApplyPlayerDamage(); OnPlayerStruck(false); DrawBack(); }
        }

        // Landing dead-on: faced with a weapon out, the player turns it
        // aside; without the fight-on rule it is an ordinary heavy hit;
        // otherwise the player is mauled.
        private void LandDeadOn()
        {
            // Fending off needs a weapon active and the player facing within 45° of the animal.
            if (PlayerFendsOff())
            {
                MarkExchange();
                PlayerStats.OnPlayerHit(this, true, true);   // turned aside
                DrawBack();
            }
            else if (!FightOn)
            {
                MarkExchange();
                PlayerStats.OnPlayerHit(this, true, false);
                DrawBack();
            }
            else
            {
                PlayerStats.OnPlayerMauled(this);
                OnPlayerStruck(true);
                return;                  // the whole mauling is the read
            }
            OnPlayerStruck(false);
        }

        protected virtual void OnPlayerStruck(bool fatal) { }

        private void LandBlow()
        {
            float d = DistToPlayer();
            // Reach is measured at the moment of landing, so stepping out during the wind-up
            // avoids the blow. With the default DeathZone of 1 m, anything closer lands dead-on.
            if (d >= AttackRange) return;
            // Inside the death zone it lands dead-on.
            if (d < DeathZone) LandDeadOn();
            else { ApplyPlayerDamage(); OnPlayerStruck(false); DrawBack(); }
        }

        private void DrawBack()
        {
            if (_playerT == null || _state == State.Dead) return;
            Vector3 away = transform.position - _playerT.position; away.y = 0f;
            // If the animal stands on the player, it backs off opposite the player's facing.
            if (away.sqrMagnitude < 0.0001f) away = -_playerT.forward;
            _repositionDir = TerrainTactics.PreferDir(_playerT.position, away.normalized, REPOSITION_DIST, false);
            _repositionUntil = Time.time + DRAW_BACK_SECONDS;
        }

        // Turned to face the animal, with a weapon out. Exposed statically
        // so other attackers can make the same face-check.

        public static bool FacesWithWeapon(Transform player, Vector3 attackerPos)
        {
            if (player == null || Weapons.Active() == null) return false;
            Vector3 to = attackerPos - player.position; to.y = 0f;
            Vector3 fw = player.forward; fw.y = 0f;
            // Degenerate vectors count as facing: coincident positions, or a player looking
            // straight up or down.
            if (to.sqrMagnitude < 0.0001f || fw.sqrMagnitude < 0.0001f) return true;
            return Vector3.Angle(fw, to) <= FEND_HALF_CONE;
        }
        private bool PlayerFendsOff() { return FacesWithWeapon(_playerT, transform.position); }
        private const float FEND_HALF_CONE = 45f;
        private const float STAGGER_SECONDS = 1f;
        public const float WOUND_FLINCH = 0.65f;

        /// <summary>
        /// The feint check comes first. While feinting, no damage is applied and false is returned.
        /// </summary>
        public override bool ApplyDamage(int amount)
        {
            // A blow during a feint finds nothing: it sways clear, and the
            // feint turns into a real strike.
            if (_feinting && _state != State.Dead)
            {
                _feintBaited = true;
                Accessibility.Speech.Say("It sways clear.");
                return false;
            }
            // Meeting a telegraphed attack with a swing stops it: the
            // wind-up is broken and no blow lands.
            bool countering = _telegraphing && _state != State.Dead;
            // countering is captured before the hit and interrupts whether or not the hit lowered
            // health.
            int before = _health;
            bool died = base.ApplyDamage(amount);
            // A first hit gives a 0.65 s flinch and extends the stagger to at least its end. A
            // second hit inside the flinch ends both at once, so the animal can come on again
            // straight away.
            if (!died && _health < before)
            {
                // Wound feedback: a brief flinch; a second hit during it
                // cuts the flinch short.
                if (Time.time < FlinchUntil) { FlinchUntil = Time.time; _staggerUntil = Time.time; }
                else { FlinchUntil = Time.time + WOUND_FLINCH; if (_staggerUntil < FlinchUntil) _staggerUntil = FlinchUntil; }
            }
            if (countering && !died)
            {
                _interrupted = true;
                // The counter's 1 s stagger replaces whatever the flinch set.
                _staggerUntil = Time.time + STAGGER_SECONDS;
                Accessibility.Speech.Say("You beat it back.");
            }
            else if (!died && _playerT != null && Random.value < REPOSITION_CHANCE)
            {
                // Reposition rolls only on a non-fatal hit that was not a counter. In 60% of those
                // it arcs 50 to 90° to a random side of straight away and holds off for 0.65 + 1.2
                // = 1.85 s.
                Vector3 away = transform.position - _playerT.position; away.y = 0f;
                if (away.sqrMagnitude < 0.0001f) away = -_playerT.forward;
                float side = Random.Range(50f, 90f) * (Random.value < 0.5f ? -1f : 1f);
                _repositionDir = TerrainTactics.PreferDir(_playerT.position, Quaternion.Euler(0f, side, 0f) * away.normalized, REPOSITION_DIST, false);
                _repositionUntil = Time.time + WOUND_FLINCH + REPOSITION_SECONDS;
            }
            return died;
        }

        // ---- Presence ambience -------------------------------------------
        // Rare random calls so a roaming predator is not silent before it
        // closes.
        private static float _nextAmbientCall;
        private const float AMBIENT_VOLUME = 0.25f;

        // Once it has noticed you it stalks for a while, calling beat by
        // beat, before the rush.
        private float _nextStalkCall;
        /// <summary>
        /// The gap is at least 1.6 s and never shorter than the clip plus 0.3 s, so calls do not
        /// overlap: a 2.1 s clip gives 2.4 s.
        /// </summary>
        private float StalkCallGap => PresenceClip != null
            ? Mathf.Max(STALK_CALL_EVERY, PresenceClip.length + 0.3f)
            : STALK_CALL_EVERY;
        private float _stalkUntil;
        public float FlinchUntil { get; private set; }
        protected bool Stalking => Time.time < _stalkUntil;

    }
}
