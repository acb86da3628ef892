/*
 * A horse trots back and forth along a fixed z line inside a square pen. It reverses at the pen
 * edges or when the player stands ahead, and a moving player who walks up facing it can capture
 * it. Configure must run first, because it sets the pen bounds, the trot line and the audio. Each
 * frame Update hands control to the Temper state machine, which can warn, then kick or charge,
 * then gallop to the corner farthest from the player and back to the trot line; while Temper holds
 * control, trotting and capture are skipped. Capture goes through the StarterItemTrigger on the
 * same object, and once it succeeds Update does nothing more.
 */
using System;
using System.Collections;
using System.IO;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    public sealed class HorseWanderer : MonoBehaviour
    {
        /// <summary>
        /// Earliest time the horse may reverse again because the player is ahead, so it cannot flip
        /// direction every frame.
        /// </summary>
        float _nextShy;
        const float CHARGE_MAX_SECONDS = 1.4f;
        const float KICK_REACH         = 3.0f;
        /// <summary>
        /// A kick lands only when the dot of the horse's facing with the direction to the player is
        /// below this, meaning the player is behind the horse.
        /// </summary>
        const float KICK_REAR_DOT      = 0.0f;
        const float CHARGE_HIT = 1.5f;
        /// <summary>
        /// During the first 0.5 s of a charge its direction turns toward the player at up to 120
        /// degrees per second, about 2 degrees per frame at 60 fps; after that the charge line is
        /// fixed.
        /// </summary>
        const float CHARGE_STEER_SECONDS = 0.5f;
        const float CHARGE_STEER_DEG_PER_S = 120f;
        float _chargeStart;
        public AudioSource TrotSource { get; private set; }

        const int   FLESH_WOUND = 5;

        /// <summary>
        /// Temper states. Each warning lasts WarnSeconds, Kick lasts 0.7 s, Charge lasts at most
        /// CHARGE_MAX_SECONDS, and the two aftermath states move toward _aftermathTarget.
        /// </summary>
        enum Act { None, WarnKick, WarnCharge, Kick, Charge, RetreatToCorner, ChargeBackOut }

        /// <summary>
        /// Each tuning value comes from CastlePace.Pick with three candidates and is evaluated on
        /// every access, not cached.
        /// </summary>
        static float ProvokeRadius   => CastlePace.Pick(3.5f, 4.0f, 4.5f);

        static float WarnSeconds     => CastlePace.Pick(1.2f, 0.95f, 0.75f);

        /// <summary>
        /// Probability that a warning is followed by the real strike, compared against Random.value
        /// when the warning starts.
        /// </summary>
        static float FollowThrough   => CastlePace.Pick(0.5f, 0.6f, 0.7f);

        static float TemperCooldown  => CastlePace.Pick(4f, 3f, 2.5f);

        static float RUN_SPEED       => CastlePace.Pick(3.6f, 4.0f, 4.4f);

        Act   _act;
        float _actUntil;
        float _nextTemper;
        /// <summary>
        /// Whether the current warning will be carried out; it is rolled once, when the warning
        /// begins.
        /// </summary>
        bool  _strike;
        /// <summary>
        /// Set by Wound, so a charge injures at most once and then ends early.
        /// </summary>
        bool  _hitLanded;
        Vector3 _chargeDir;
        float _chargePhase;
        /// <summary>
        /// Pen bounds in z. Only the charge and the aftermath move the horse off its trot line, so
        /// only they clamp to these.
        /// </summary>
        float _minZ, _maxZ;
        Vector3 _aftermathTarget;
        const float AFTERMATH_SPEED_K        = 0.9f;
        const float AFTERMATH_REACH_RADIUS   = 0.7f;
        const float AFTERMATH_MAX_SECONDS    = 2.8f;

        AudioSource _temperVoice;
        AudioClip   _neigh;
        AudioClip   _chargeNeigh;
        AudioClip   _snort;
        AudioClip   _thud;

        NaggyGait _gait;

        static float ChargeSpeed     => CastlePace.Pick(4.5f, 5.0f, 5.5f);

        /// <summary>
        /// Swaps the looping hoof clip without changing whether it plays: a playing source restarts
        /// on the new clip and a stopped one stays stopped. A null clip keeps the current one, so
        /// with no gallop clip the trot keeps looping during charges.
        /// </summary>
        void SetGaitClip(AudioClip c)
        {
            if (TrotSource == null || c == null || TrotSource.clip == c) return;
            bool wasPlaying = TrotSource.isPlaying;
            TrotSource.clip = c;
            if (wasPlaying) TrotSource.Play();
        }

        const float CAPTURE_RADIUS = 2.0f;
        const float CAPTURE_FACING_HALF_CONE_DEG = 40f;

        float _minX, _maxX, _z;

        float _trotLineZ;

        float _halfExtent = 13f;
        float _wallMargin = 2f;

        /// <summary>
        /// Sets up the pen and the audio. Until this runs, both x bounds are zero. Only the x and z
        /// of centre are used, and without centre the pen sits on the origin.
        /// </summary>
        public void Configure(float halfExtent, float wallMargin,
                              string trotClipPath = null, Vector3? centre = null)
        {
            _halfExtent = halfExtent;
            _wallMargin = wallMargin;
            _trotClipPath = trotClipPath;

            _pickupTrigger = GetComponent<StarterItemTrigger>();
            var phys = GetComponent<SphereCollider>();
            // The SphereCollider, if there is one, is disabled; pickup then relies on CheckCapture
            // rather than on that collider.
            if (phys != null) phys.enabled = false;
            // Example: halfExtent 13, wallMargin 2 and centre x 5 give a half-width of 11, so x
            // runs from -6 to 16; z uses the same half-width around centre z.
            float r = Range();
            float cx = centre.HasValue ? centre.Value.x : 0f;
            _minX    = cx - r;
            _maxX    = cx + r;
            _z       = transform.position.z;
            // The starting z is kept as the trot line so the aftermath can bring the horse back to
            // it.
            _trotLineZ = _z;
            float cz = centre.HasValue ? centre.Value.z : 0f;
            _minZ = cz - r;
            _maxZ = cz + r;

            BuildTrotSource();

            _temperVoice = ChamberCatch.MakeSource(transform, 1f);
            // The aggressive neigh falls back to the taken neigh, and the charge neigh falls back
            // to whichever of those two loaded.
            _neigh    = Resources.Load<AudioClip>(
                            "Audio/Cues/Horse_Neigh_Aggressive")
                     ?? Resources.Load<AudioClip>(
                            "Audio/Cues/Horse_Neigh_Taken");
            _chargeNeigh = Resources.Load<AudioClip>(
                            "Audio/Creatures/Naggy/Naggy_Charge_Neigh") ?? _neigh;
            _snort    = Resources.Load<AudioClip>(
                            "Audio/Cues/Horse_Snort_Locater");
            _thud     = MakeThud();
            // The first temper can come no sooner than 2 s after configuring.
            _nextTemper = Time.time + 2f;
        }


        const string NAGGY_TROT   = "Audio/Creatures/Naggy/Naggy_Trot_Dirt";
        const string NAGGY_GALLOP = "Audio/Creatures/Naggy/Naggy_Gallop_Dirt";

        const float NAGGY_LIFT_DB = 6f;

        string    _trotClipPath;

        AudioClip _trotClip;
        AudioClip _gallopClip;

        /// <summary>
        /// Builds a child looping 3D source for hoof sounds. The Naggy trot clip takes priority
        /// over _trotClipPath. The gallop clip is loaded only when that Naggy trot exists;
        /// otherwise it stays null and charges keep the trot sound. With no path there is no source
        /// at all, and TrotSource stays null.
        /// </summary>
        void BuildTrotSource()
        {
            if (string.IsNullOrEmpty(_trotClipPath)) return;

            AudioClip naggyTrot = Resources.Load<AudioClip>(NAGGY_TROT);
            _gallopClip = naggyTrot != null ? Resources.Load<AudioClip>(NAGGY_GALLOP) : null;

            AudioClip clip = naggyTrot ?? Resources.Load<AudioClip>(_trotClipPath);
            _trotClip = clip;
            if (clip == null)
            {
                Debug.LogWarning(
                    $"[HORSE] Trot clip missing at Resources/{_trotClipPath}; horse will be silent while moving.");
                return;
            }

            var go = new GameObject("Trot");
            go.transform.SetParent(transform);
            go.transform.localPosition = Vector3.zero;

            var src = go.AddComponent<AudioSource>();
            src.clip                     = clip;
            src.loop                     = true;
            src.spatialBlend             = 1.0f;
            src.rolloffMode              = AudioRolloffMode.Logarithmic;
            src.minDistance              = 1.5f;
            src.maxDistance              = 25f;
            src.volume                   = 1.0f;
            src.playOnAwake              = false;
            src.spatialize               = true;
            src.spatializePostEffects    = false;

            // The gain is 2, or 8 once the Naggy lift is added.
            SourceGain.Add(src, 2f + (naggyTrot != null ? NAGGY_LIFT_DB : 0f));
            SpatialSource.Ensure(src);

            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(1.0f);
            // The source is created stopped (playOnAwake is off), and nothing in this method
            // starts it.
            TrotSource = src;
        }

        StarterItemTrigger _pickupTrigger;
        Transform _playerT;
        bool _captured;
        int  _direction = 1;

        const float AFTERMATH_WINDED_SECONDS = 5.6f;
        const float RECOVER_TICK = 0.5f;
        const int   RECOVER_PER_TICK = 2;

        /// <summary>
        /// Nothing runs once the horse is captured. The player is looked up by tag until it is
        /// found. When Temper returns true it owns the horse this frame, so trotting and the
        /// capture check are skipped.
        /// </summary>
        void Update()
        {
            if (_captured) return;

            if (_gait == null) _gait = GetComponentInChildren<NaggyGait>();

            if (_playerT == null)
            {
                var p = GameObject.FindGameObjectWithTag("Player");
                if (p != null) _playerT = p.transform;
            }

            if (Temper()) return;

            // Reverses when the player is still ahead in the direction of travel, at most once per
            // second.
            if (_playerT != null && Time.time >= _nextShy
                && ChamberCatch.StillPlayerAhead(_playerT, transform.position,
                                                  new Vector3(_direction, 0f, 0f)))
            {
                _direction = -_direction;
                _nextShy   = Time.time + 1.0f;
            }

            // The trot moves only in x and bounces at the pen edges; y is kept and z is pinned to
            // _z, which the aftermath resets to the trot line. Example: at speed 4.0 and 60 fps
            // each step is about 0.067.
            float step = RUN_SPEED * Time.deltaTime * _direction;
            float x    = transform.position.x + step;
            if (x >= _maxX) { x = _maxX; _direction = -1; }
            else if (x <= _minX) { x = _minX; _direction = 1; }
            transform.position = new Vector3(x, transform.position.y, _z);

            CheckCapture();
        }

        /// <summary>
        /// Capture needs every one of these: the player within 2 units on the ground plane; the
        /// player moving; the horse not kicking, charging or in the aftermath (warnings still allow
        /// capture); and the player facing the horse within a 40 degree half cone, a dot of at
        /// least cos 40, about 0.766.
        /// </summary>
        void CheckCapture()
        {
            if (_playerT == null)
            {
                var p = GameObject.FindGameObjectWithTag("Player");
                if (p == null) return;
                _playerT = p.transform;
            }

            Vector3 toHorse = transform.position - _playerT.position;
            toHorse.y = 0f;
            float dist = toHorse.magnitude;
            if (dist > CAPTURE_RADIUS) return;

            if (!ChamberCatch.PlayerMoving(_playerT)) return;

            if (_act == Act.Charge || _act == Act.Kick) return;
            if (_act == Act.RetreatToCorner || _act == Act.ChargeBackOut) return;

            bool facingHorse;
            // At near-zero distance the direction cannot be normalised reliably, so this case
            // counts as facing.
            if (dist < 0.05f)
            {
                facingHorse = true;
            }
            else
            {
                Vector3 fwd = _playerT.forward;
                fwd.y = 0f;
                // A forward vector pointing straight up or down has no ground direction, so there
                // is no capture that frame.
                if (fwd.sqrMagnitude < 0.0001f) return;
                float minDot = Mathf.Cos(CAPTURE_FACING_HALF_CONE_DEG * Mathf.Deg2Rad);
                facingHorse = Vector3.Dot(toHorse.normalized, fwd.normalized) >= minDot;
            }
            if (!facingHorse) return;

            // _captured is set only when the trigger accepts the pickup, so a refused pickup is
            // tried again on the next frame.
            if (_pickupTrigger != null && _pickupTrigger.TryPickup())
                _captured = true;
        }

        /// <summary>
        /// Returns true while a temper state controls the horse. From None, once the cooldown has
        /// passed, a moving player within ProvokeRadius who is ahead or behind triggers a warning;
        /// a player off to the side does not.
        /// </summary>
        bool Temper()
        {
            if (_playerT == null) return false;
            Vector3 toP = _playerT.position - transform.position;
            toP.y = 0f;
            Vector3 face = new(_direction, 0f, 0f);

            switch (_act)
            {
                case Act.None:
                    if (Time.time < _nextTemper) return false;
                    float dist = toP.magnitude;
                    if (dist > ProvokeRadius) return false;
                    if (!ChamberCatch.PlayerMoving(_playerT)) return false;
                    // face is plus or minus x, so ahead is the cosine of the angle to the player:
                    // above 0.5 means within 60 degrees ahead, below -0.5 within 60 degrees
                    // behind. Example: the player at (2,0,2) relative to the horse, with face
                    // (1,0,0), gives 0.707, which is a charge warning.
                    float ahead = Vector3.Dot(face, toP.normalized);
                    if      (ahead >  0.5f) _act = Act.WarnCharge;
                    else if (ahead < -0.5f) _act = Act.WarnKick;
                    else return false;
                    _actUntil   = Time.time + WarnSeconds;
                    // Whether the strike follows is decided here, and the log line below is the
                    // only place that shows it.
                    _strike     = UnityEngine.Random.value < FollowThrough;
                    _temperVoice.pitch = 1f;
                    {
                        AudioClip temperNeigh = _act == Act.WarnCharge
                            ? _chargeNeigh : _neigh;
                        if (temperNeigh != null)
                            _temperVoice.PlayOneShot(temperNeigh);
                    }
                    if (_act == Act.WarnCharge && _snort != null) _temperVoice.PlayOneShot(_snort, 0.8f);
                    // The kick warning faces away from the player (-face), while the charge
                    // warning faces toward the player.
                    SetAction(_act == Act.WarnKick ? "Idle_HitReact1" : "Idle_2",
                              _actUntil, _act == Act.WarnKick ? -face : toP);
                    Debug.Log($"[HORSE] warning neigh: {(_act == Act.WarnKick ? "a kick" : "a charge")} {(_strike ? "follows" : "may not follow")}");
                    return true;

                case Act.WarnKick:
                case Act.WarnCharge:
                    if (Time.time < _actUntil) return true;
                    // A bluff ends the act and starts the cooldown without any strike.
                    if (!_strike) { EndAct(); return false; }

                    if (_act == Act.WarnKick)
                    {
                        _act       = Act.Kick;
                        _actUntil  = Time.time + 0.7f;
                        _hitLanded = false;
                        SetAction("Attack_Kick", _actUntil, -toP);
                        // The kick is checked once, at its start, against the player's position
                        // when the warning ends: the player must be within 3 units and behind.
                        // Wound gets no push for a kick.
                        if (toP.magnitude <= KICK_REACH
                            && Vector3.Dot(face, toP.normalized) < KICK_REAR_DOT)
                            Wound("The old horse kicks you. Only a flesh wound.", Vector3.zero);
                        else
                            Debug.Log("[HORSE] the kick misses");
                    }
                    else
                    {
                        _act       = Act.Charge;
                        _actUntil  = Time.time + CHARGE_MAX_SECONDS;
                        _hitLanded = false;
                        // If the player is almost on top of the horse, the charge runs along the
                        // horse's facing instead.
                        _chargeDir = toP.sqrMagnitude > 0.01f ? toP.normalized : face;
                        _chargePhase   = 0f;
                        _chargeStart   = Time.time;
                        SetAction("Gallop", _actUntil, _chargeDir);
                        SetGaitClip(_gallopClip);
                        Debug.Log("[HORSE] he charges");
                    }
                    return true;

                case Act.Kick:
                    if (Time.time >= _actUntil) EndAct();
                    return true;

                case Act.RetreatToCorner:
                case Act.ChargeBackOut:
                    AftermathStep();
                    return true;

                // Default handles Charge, the only Act value without its own case.
                default: 
                    if (Time.time - _chargeStart < CHARGE_STEER_SECONDS)
                    {
                        Vector3 tracked = _playerT.position - transform.position;
                        tracked.y = 0f;
                        if (tracked.sqrMagnitude > 0.01f)
                            _chargeDir = Vector3.RotateTowards(_chargeDir, tracked.normalized,
                                CHARGE_STEER_DEG_PER_S * Mathf.Deg2Rad * Time.deltaTime, 0f);
                        if (_gait != null) _gait.FaceDir = _chargeDir;
                    }

                    // The phase completes one cycle every 0.7 s. speedScale is 0.75 while the sine
                    // is negative and dips to 0.40 at its peak, which gives a lunging gait.
                    // Example: ChargeSpeed 5.0 moves between 2.0 and 3.75 units per second.
                    _chargePhase += Time.deltaTime * 2f * Mathf.PI / 0.7f;
                    float speedScale = 0.75f - 0.35f * Mathf.Max(0f, Mathf.Sin(_chargePhase));

                    Vector3 next = transform.position
                                 + _chargeDir * ChargeSpeed * speedScale * Time.deltaTime;
                    next.x = Mathf.Clamp(next.x, _minX, _maxX);
                    next.z = Mathf.Clamp(next.z, _minZ, _maxZ);
                    transform.position = next;

                    Vector3 toPlayer = _playerT.position - transform.position;
                    toPlayer.y = 0f;
                    // The hit test uses the position after this frame's move, and the push goes
                    // along the charge direction.
                    if (!_hitLanded && toPlayer.magnitude <= CHARGE_HIT)
                        Wound("The old horse's charge knocks you back. Only a flesh wound.", _chargeDir);

                    // The charge ends on timeout or after a hit, and both lead into the retreat.
                    if (Time.time >= _actUntil || _hitLanded)
                        BeginRetreatToCorner();
                    return true;
            }
        }

        /// <summary>
        /// Holds the player for the winded time, starts energy recovery, and sends the horse to the
        /// pen corner farthest from the player.
        /// </summary>
        void BeginRetreatToCorner()
        {
            Vector3 h = transform.position;

            PlayerController.HoldPlayer(AFTERMATH_WINDED_SECONDS);
            PathwayToMiririx.Accessibility.Speech.SayUrgent(
                "You are winded. Catch your breath while the horse runs off.");
            StartCoroutine(RecoverDuringWinded());

            // p has y 0 while the corners have the horse's y; that adds the same amount to every
            // squared distance, so the ranking of corners does not change.
            Vector3 p = _playerT != null ? new Vector3(_playerT.position.x, 0f, _playerT.position.z) : h;
            Vector3[] corners =
            {
                new Vector3(_minX, h.y, _minZ),
                new Vector3(_minX, h.y, _maxZ),
                new Vector3(_maxX, h.y, _minZ),
                new Vector3(_maxX, h.y, _maxZ),
            };
            Vector3 target = corners[0];
            // Starting at -1 means the first corner is taken even at distance zero, and on a tie
            // the earlier corner is kept.
            float bestD2   = -1f;
            foreach (var c in corners)
            {
                float d2 = (c - p).sqrMagnitude;
                if (d2 > bestD2) { bestD2 = d2; target = c; }
            }
            _aftermathTarget = target;

            _act      = Act.RetreatToCorner;
            _actUntil = Time.time + AFTERMATH_MAX_SECONDS;

            // The gallop direction is flattened, and a zero vector (the horse already in the
            // corner) falls back to forward.
            _chargeDir = new Vector3(_aftermathTarget.x, 0f, _aftermathTarget.z)
                       - new Vector3(h.x, 0f, h.z);
            if (_chargeDir.sqrMagnitude > 0.0001f) _chargeDir.Normalize();
            else _chargeDir = Vector3.forward;
            SetAction("Gallop", _actUntil, _chargeDir);
            SetGaitClip(_gallopClip);
            Debug.Log("[HORSE] he gallops off to the far corner");
        }

        /// <summary>
        /// Second aftermath leg: straight along z back to the trot line at the current x. The
        /// gallop clip is left playing, and EndAct later switches back to the trot.
        /// </summary>
        void BeginChargeBackOut()
        {
            Vector3 h = transform.position;
            _aftermathTarget = new Vector3(h.x, h.y, _trotLineZ);

            _act      = Act.ChargeBackOut;
            _actUntil = Time.time + AFTERMATH_MAX_SECONDS;

            _chargeDir = new Vector3(_aftermathTarget.x, 0f, _aftermathTarget.z)
                       - new Vector3(h.x, 0f, h.z);
            if (_chargeDir.sqrMagnitude > 0.0001f) _chargeDir.Normalize();
            else _chargeDir = Vector3.forward;
            SetAction("Gallop", _actUntil, _chargeDir);
            Debug.Log("[HORSE] he charges back out of the corner and resumes the hunt");
        }

        void AftermathStep()
        {
            Vector3 h = transform.position;
            Vector3 toTarget = _aftermathTarget - h;
            toTarget.y = 0f;
            // Aftermath speed is 0.9 of ChargeSpeed, for example 0.075 per frame at 5.0 and 60
            // fps. Arrival is tested with squared lengths: when the target is within one step, the
            // horse snaps onto it instead of overshooting.
            float step = ChargeSpeed * AFTERMATH_SPEED_K * Time.deltaTime;
            if (toTarget.sqrMagnitude <= step * step)
            {
                transform.position = new Vector3(_aftermathTarget.x, h.y, _aftermathTarget.z);
                if (_act == Act.RetreatToCorner)
                {
                    BeginChargeBackOut();
                    return;
                }
                // Setting _z makes Update keep the horse on the trot line after the act ends.
                _z = _trotLineZ;
                EndAct();
                return;
            }
            Vector3 dir = toTarget.normalized * step;
            Vector3 next = h + dir;
            next.x = Mathf.Clamp(next.x, _minX, _maxX);
            next.z = Mathf.Clamp(next.z, _minZ, _maxZ);
            transform.position = next;

            // If AFTERMATH_MAX_SECONDS pass before arrival, the leg is cut short: the retreat
            // still moves on to the charge back, and the charge back snaps z onto the trot line.
            if (Time.time >= _actUntil)
            {
                if (_act == Act.RetreatToCorner)
                {
                    BeginChargeBackOut();
                    return;
                }
                _z = _trotLineZ;
                Vector3 back = transform.position;
                back.z = _z;
                transform.position = back;
                EndAct();
            }
        }

        /// <summary>
        /// Passes the animation, end time and flattened facing to the NaggyGait. Without a gait
        /// this does nothing, though the state machine still runs.
        /// </summary>
        void SetAction(string anim, float until, Vector3 face)
        {
            if (_gait == null) return;
            _gait.ActionAnim  = anim;
            _gait.ActionUntil = until;
            _gait.ActionSpeed = 1f;
            face.y            = 0f;
            _gait.FaceDir     = face;
        }

        /// <summary>
        /// Every act ends here: the state returns to None, the cooldown restarts, the gait action
        /// is cleared and the trot clip is restored.
        /// </summary>
        void EndAct()
        {
            _act         = Act.None;
            _nextTemper  = Time.time + TemperCooldown;
            if (_gait != null) _gait.ActionUntil = 0f;
            SetGaitClip(_trotClip);
        }

        /// <summary>
        /// Marks the hit, plays the thud, and reports FLESH_WOUND to PlayerStats and FleshWound.
        /// For a non-zero push it also moves the player's CharacterController one unit along it.
        /// </summary>
        void Wound(string line, Vector3 push)
        {
            _hitLanded = true;
            if (_thud != null) { _temperVoice.pitch = 1f; _temperVoice.PlayOneShot(_thud); }
            Debug.Log($"[HORSE] {line}");
            PlayerStats.OnHazard(line, "A flesh wound from the old horse.", FLESH_WOUND, 0);
            FleshWound.Add(FLESH_WOUND);
            if (push.sqrMagnitude > 0.01f)
            {
                var cc = _playerT.GetComponent<CharacterController>();
                if (cc != null) cc.Move(push.normalized * 1.0f);
            }
        }

        /// <summary>
        /// Builds a quarter-second mono clip of 11025 samples at 44100 Hz: a 70 Hz sine decaying
        /// with exp(-14t) plus a short noise burst decaying with exp(-60t). The noise is random, so
        /// each clip made differs slightly.
        /// </summary>
        static AudioClip MakeThud()
        {
            const int rate = 44100;
            const float secs = 0.25f;
            int n = Mathf.CeilToInt(rate * secs);
            float[] s = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                s[i] = Mathf.Sin(2f * Mathf.PI * 140f * 0.50f * t) * Mathf.Exp(-14f * t) * 0.7f
                     + (UnityEngine.Random.value * 2f - 1f) * Mathf.Exp(-60f * t) * 0.4f;
            }
            var clip = AudioClip.Create("HorseKick_Thud_Synth", n, 1, rate, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>
        /// Stops the hoof loop whenever the component is disabled, including by the trigger after a
        /// pickup.
        /// </summary>
        void OnDisable()
        {
            if (TrotSource != null) TrotSource.Stop();
        }

        /// <summary>
        /// Half-width of the pen: halfExtent minus wallMargin.
        /// </summary>
        float Range() => _halfExtent - _wallMargin;

        /// <summary>
        /// Gives back energy while the player is held, 2 every 0.5 s until the winded time has
        /// passed. The time check comes before each wait, so with waits close to 0.5 s there are 12
        /// ticks, for +24.
        /// </summary>
        IEnumerator RecoverDuringWinded()
        {
            float until = Time.time + AFTERMATH_WINDED_SECONDS;
            int total = 0;
            while (Time.time < until)
            {
                yield return new WaitForSeconds(RECOVER_TICK);
                PlayerStats.RestoreEnergy(RECOVER_PER_TICK);
                total += RECOVER_PER_TICK;
            }
            if (total > 0)
                Debug.Log($"[HORSE] winded recovery done: +{total} energy, now {PlayerStats.Energy}");
        }
    }
}
