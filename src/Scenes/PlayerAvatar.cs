/*
 * Drives the player's animated body from her movement and from static calls made by other scenes.
 * Start builds the model and stores the live instance in _i, and every static entry point checks
 * Active, and in all but SetSoiled that she is alive, before touching it. Each frame Update
 * derives a smoothed horizontal speed from the change in position, lets a recent step reported
 * through Stepped raise it, and picks one animation by priority. Stepped pushes the visible body
 * back by the step in local space, and Update glides that offset back to zero. LateUpdate then
 * places the wand and the score at the hand bones.
 */
using System.Collections;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// The player's visible body: the Superhero_Male figure in the Wayfarer
    /// dress, standing, walking, jogging or sprinting the way she moves, the
    /// sword shown while a blade is held, the wand and the score carried in
    /// hand, and one-shot clips for what scenes call for: a swing, a shot, a
    /// throw, a hit, eating, picking up, interacting, dying.
    /// </summary>
    public sealed class PlayerAvatar : MonoBehaviour
    {
        /// <summary>
        /// The live avatar; OnDestroy clears it only while it still points to this instance, so a
        /// newer avatar's registration survives an older one being destroyed.
        /// </summary>
        private static PlayerAvatar _i;
        private AnimatedModel _model;
        private CharacterController _cc;
        /// <summary>
        /// Position from the previous Update; the frame's movement and speed come from the
        /// difference.
        /// </summary>
        private Vector3 _last;
        private float _speed;
        private bool _hasBlade;
        private bool _dead;

        /// <summary>How tired she is, 0 rested to 1 spent: the whole body
        /// droops as this climbs.</summary>
        public static float Weariness;

        // Where the feet landed and how fast they were coming: the sway is how
        // she was travelling, not how fast the body has moved since.
        private float _stepAt = -10f;
        /// <summary>
        /// Smoothed time between steps; Stepped clamps each new sample to 0.15 to 1 s before
        /// blending it in.
        /// </summary>
        private float _stepInterval = 0.5f;
        /// <summary>
        /// Local-space lag of the body behind the player, at most 2 units long.
        /// </summary>
        private Vector3 _visOffset;
        private float _stepSpeed;
        private float _glideSpeed = 4f;
        private bool _stepBack;
        private float _diveUntil;
        private float _dejectedUntil;

        // Soil: the tint of the dress and the skin while she is soiled.
        private static readonly Color Soil      = new Color(0.55f, 0.45f, 0.32f);
        private static readonly Color HairBrown = new Color(0.32f, 0.22f, 0.15f);
        private bool _soiled;

        private const float SWORD_SCALE = 0.19f;

        // The sword's grip in the right hand; "-grip x,y,z[,x,y,z]" on the
        // command line overrides it.
        private static Vector3 GripEuler = new Vector3(90f, 0f, 0f);
        private static Vector3 GripPos = new Vector3(0f, 0.05f, 0.02f);

        private Transform _wand;
        private Transform _score;

        public static bool Active => _i != null && _i._model != null;

        /// <summary>
        /// How far the body still trails behind the player after a step, in
        /// world space.
        /// </summary>
        public static Vector3 VisualOffsetWorld
        {
            get
            {
                // The offset is kept in local axes, so it is rotated into world axes by the
                // avatar's current facing.
                if (!Active || _i._dead) return Vector3.zero;
                return _i.transform.TransformDirection(_i._visOffset);
            }
        }

        /// <summary>
        /// A step was taken: the body is left behind by the step and glides
        /// after it over most of the step interval.
        /// </summary>
        public static void Stepped(Vector3 worldDelta)
        {
            if (!Active || _i._dead) return;
            var now = Time.time;
            // Example: a 0.6 m step 0.4 s after the last, with a previous interval of 0.5, gives
            // an interval of 0.45, a step speed of 0.6 / 0.45 ≈ 1.33, a glide time of 0.4275 and,
            // from zero offset, a glide speed of about 1.40. The first step sees _stepAt at -10,
            // so its sample clamps to 1 s.
            var interval = Mathf.Clamp(now - _i._stepAt, 0.15f, 1f);
            _i._stepInterval = Mathf.Lerp(_i._stepInterval, interval, 0.5f);
            _i._stepAt = now;
            var flat = new Vector3(worldDelta.x, 0f, worldDelta.z);
            var length = flat.magnitude;
            _i._stepSpeed = length / Mathf.Max(0.25f, _i._stepInterval);
            // A step counts as backward when its component along her facing is below minus 0.3 of
            // its horizontal length.
            _i._stepBack = Vector3.Dot(worldDelta, _i.transform.forward) < -0.3f * length;
            // Subtracting the step leaves the body where it was, so it visibly trails and then
            // catches up.
            _i._visOffset -= _i.transform.InverseTransformDirection(flat);
            if (_i._visOffset.magnitude > 2f) _i._visOffset = _i._visOffset.normalized * 2f;
            var glide = Mathf.Clamp(_i._stepInterval * 0.95f, 0.15f, 0.45f);
            _i._glideSpeed = _i._visOffset.magnitude / glide;
        }

        /// <summary>
        /// Reads the values after "-grip" as comma-separated invariant-culture numbers; missing
        /// ones become 0, and the position is replaced only when six are given.
        /// </summary>
        static PlayerAvatar()
        {
            var args = System.Environment.GetCommandLineArgs();
            var at = System.Array.IndexOf(args, "-grip");
            if (at < 0 || at + 1 >= args.Length) return;
            var v = args[at + 1].Split(',');
            float f(int k) => k < v.Length ? float.Parse(v[k], System.Globalization.CultureInfo.InvariantCulture) : 0f;
            GripEuler = new Vector3(f(0), f(1), f(2));
            if (v.Length >= 6) GripPos = new Vector3(f(3), f(4), f(5));
        }

        private void Start()
        {
            _i = this;
            _cc = GetComponent<CharacterController>();
            CameraKeeper.Attach(transform);
            _model = AnimatedModel.Build(gameObject, "Characters/Body/Superhero_Male_FullBody.gltf",
                ZorcanDress.Wayfarer(), true,
                new[] { "Characters/Anims/UAL1_Standard.glb", "Characters/Anims/UAL2_Standard.glb" }, 180f);
            // When the model fails to load, Active stays false and Update, LateUpdate and every
            // static call do nothing.
            if (_model == null) return;
            _model.Tint("Hair", HairBrown);
            ZorcanDress.MuddyFeet(_model);
            // Restores the soiled look when the stench flag was already set before this avatar
            // existed.
            if (PathwayToMiririx.Game.PlayerStats.Stench) SetSoiled(true);
            // The sword is attached once and hidden; Update shows it whenever a blade is held.
            _model.Hold("hand_r", "Sword", GripPos, GripEuler, SWORD_SCALE);
            _model.ShowHeld("Sword", false);
            _model.Play("Idle_Loop", 0f, 1f);
            _last = transform.position;
            StartCoroutine(PreviewCastSoon());
        }

        private IEnumerator PreviewCastSoon()
        {
            yield return new WaitForSeconds(1f);
            // Runs one second after Start through the coroutine.
            MiririxCast.PreviewIfAsked(transform);
            MalaySpirits.PreviewIfAsked(transform);
        }

        private void LateUpdate()
        {
            if (_model == null) return;
            UpdateScoreInHand();
            // The wand object is created on first need and then only toggled, never rebuilt.
            var show = PathwayToMiririx.Game.Supplies.WandInHand && !_dead;
            if (show && _wand == null)
            {
                _wand = new GameObject("WandInHand").transform;
                ItemLooks.MakeWand(_wand, new Vector3(0f, -0.12f, 0f), 0.45f);
            }
            if (_wand == null) return;
            if (_wand.gameObject.activeSelf != show) _wand.gameObject.SetActive(show);
            if (!show) return;
            // When the bone lookup fails the wand keeps its last position, while its rotation
            // still follows her facing.
            if (_model.BoneWorldPosition("hand_r", out var hand)) _wand.position = hand;
            _wand.rotation = transform.rotation * Quaternion.Euler(55f, 0f, 0f);
        }

        private void UpdateScoreInHand()
        {
            var show = PathwayToMiririx.Game.Instruments.HasScore && !_dead;
            if (show && _score == null)
            {
                _score = new GameObject("ScoreInHand").transform;
                ItemLooks.MakeScore(_score, Vector3.zero, 0.75f);
            }
            if (_score == null) return;
            if (_score.gameObject.activeSelf != show) _score.gameObject.SetActive(show);
            if (!show) return;
            // The score sits 0.12 units ahead of the left hand along her facing.
            if (_model.BoneWorldPosition("hand_l", out var hand)) _score.position = hand + transform.forward * 0.12f;
            _score.rotation = transform.rotation * Quaternion.Euler(-70f, 0f, 0f);
        }

        private void OnDestroy()
        {
            if (_i == this) _i = null;
            if (_wand != null) Destroy(_wand.gameObject);
            if (_score != null) Destroy(_score.gameObject);
        }

        private void Update()
        {
            if (_model == null || _dead) return;
            // Dejection forces a full droop; otherwise the droop follows Weariness.
            _model.SetDroop(Time.time < _dejectedUntil ? 1f : Weariness);
            // With the wand in hand the sword stays hidden even while a blade is held.
            var blade = PathwayToMiririx.Game.Weapons.HasBlade() && !PathwayToMiririx.Game.Supplies.WandInHand;
            if (blade != _hasBlade)
            {
                _hasBlade = blade;
                _model.ShowHeld("Sword", blade);
            }

            // The floor keeps the speed division and the smoothing defined on a zero-length frame.
            var dt = Mathf.Max(0.0001f, Time.deltaTime);
            var moved = transform.position - _last;
            _last = transform.position;
            var flat = new Vector3(moved.x, 0f, moved.z);
            var speed = flat.magnitude / dt;
            // A jump this fast is a teleport, not a walk.
            if (speed > 20f) speed = 0f;
            // Exponential smoothing at rate 10 per second: at 60 fps each frame moves about 15% of
            // the way to the measured speed.
            _speed = Mathf.Lerp(_speed, speed, 1f - Mathf.Exp(-dt * 10f));

            if (_visOffset.sqrMagnitude > 1e-6f)
            {
                _visOffset = Vector3.MoveTowards(_visOffset, Vector3.zero, dt * _glideSpeed);
                _model.SetOffset(_visOffset);
            }
            // A step stays current for 1.25 step intervals, at least 0.35 s; an interval of 0.5
            // keeps it for 0.625 s.
            var stepping = Time.time - _stepAt < Mathf.Max(0.35f, _stepInterval * 1.25f);
            if (stepping && _stepSpeed > _speed) _speed = _stepSpeed;

            // Order of precedence: a one-shot, dejection, a dive, airborne motion, standing, then
            // a gait chosen by speed.
            if (_model.InOneShot) return;
            if (Time.time < _dejectedUntil) { _model.Play("Idle_Loop", 0.3f, 0.4f); return; }
            if (Time.time < _diveUntil) { _model.Play("Crouch_Idle_Loop", 0.08f, 1f); return; }
            // Airborne needs both no ground contact and a vertical speed above 0.6, so brief
            // ungrounded frames with little rise or fall keep the ground gait.
            if (_cc != null && !_cc.isGrounded && Mathf.Abs(moved.y) / dt > 0.6f)
            {
                _model.Play("Jump_Loop", 0.15f, 1f);
                return;
            }
            if (_speed < 0.25f) { _model.Play(blade ? "Sword_Idle" : "Idle_Loop", 0.25f, 1f); return; }

            // During a step the step's own direction decides; otherwise motion more than 120
            // degrees from her facing counts as backward.
            var back = stepping
                ? _stepBack
                : flat.sqrMagnitude > 1e-8f && Vector3.Dot(flat.normalized, transform.forward) < -0.5f;
            var dir = back ? -1f : 1f;
            // Example: speed 2.5 with Weariness 0.5 gives a rate of min(1.47, 1.2) × 0.85 = 1.02,
            // still the walk loop.
            if (PlayerController.StepIntervalScale > 1.01f)
            {
                _model.Play("Walk_Loop", 0.25f, dir * Mathf.Clamp(_speed / 1.7f, 0.55f, 1.2f) * (1f - 0.3f * Weariness));
                return;
            }
            // Walk below 1.8, jog below 3.4, sprint above; at speed 2.6 the jog plays at rate 1.0,
            // and a negative rate plays the loop backwards.
            if (_speed < 1.8f)
            {
                _model.Play("Walk_Loop", 0.2f, dir * Mathf.Clamp(_speed / 1.3f, 0.5f, 1.5f));
                return;
            }
            if (_speed < 3.4f)
            {
                _model.Play("Jog_Fwd_Loop", 0.2f, dir * Mathf.Clamp(_speed / 2.6f, 0.7f, 1.4f));
                return;
            }
            // Fast backward motion uses the reversed jog loop, not a sprint.
            _model.Play(back ? "Jog_Fwd_Loop" : "Sprint_Loop", 0.2f, dir * Mathf.Clamp(_speed / 4f, 0.8f, 1.3f));
        }

        public static void Swing(PathwayToMiririx.Audio.SwordClash.Side side)
        {
            if (!Active || _i._dead) return;
            string clip;
            switch (side)
            {
                case PathwayToMiririx.Audio.SwordClash.Side.Left: clip = "Sword_Regular_A"; break;
                case PathwayToMiririx.Audio.SwordClash.Side.Right: clip = "Sword_Regular_B"; break;
                case PathwayToMiririx.Audio.SwordClash.Side.Down: clip = "Sword_Attack"; break;
                // Up reuses the Left clip.
                case PathwayToMiririx.Audio.SwordClash.Side.Up: clip = "Sword_Regular_A"; break;
                default: clip = "Sword_Attack"; break;
            }
            _i._model.OneShot(clip, 0.08f, 1.5f, false);
        }

        public static void Shoot()
        {
            if (Active && !_i._dead) _i._model.OneShot("Pistol_Shoot", 0.08f, 1f, false);
        }

        public static void Throw()
        {
            if (Active && !_i._dead) _i._model.OneShot("OverhandThrow", 0.08f, 1.3f, false);
        }

        public static void Dejected(float seconds)
        {
            if (Active && !_i._dead) _i._dejectedUntil = Time.time + seconds;
        }

        /// <summary>She crouches low for the given time.</summary>
        public static void Dive(float seconds)
        {
            if (Active && !_i._dead) _i._diveUntil = Time.time + seconds;
        }

        public static void Hit()
        {
            if (Active && !_i._dead) _i._model.OneShot("Hit_Chest", 0.05f, 1f, false);
        }

        public static void WaveScore()
        {
            if (Active && !_i._dead) _i._model.OneShot("Spell_Simple_Shoot", 0.08f, 1.3f, false);
        }

        public static void Eat()
        {
            if (Active && !_i._dead) _i._model.OneShot("Consume", 0.15f, 1.2f, false);
        }

        public static void PickUp()
        {
            if (Active && !_i._dead) _i._model.OneShot("PickUp_Table", 0.1f, 1f, false);
        }

        public static void SetSoiled(bool on)
        {
            if (!Active || _i._soiled == on) return;
            _i._soiled = on;
            // Clean again is the inverse tint of the soil.
            var tint = on ? Soil : new Color(1f / Soil.r, 1f / Soil.g, 1f / Soil.b);
            ZorcanDress.Tint(_i._model, tint);
            ZorcanDress.TintSkin(_i._model, tint);
        }

        public static void Interact()
        {
            if (Active && !_i._dead) _i._model.OneShot("Interact", 0.1f, 1.4f, false);
        }

        public static void Die()
        {
            if (!Active || _i._dead) return;
            // Setting the flag before the clip starts makes Update and every later call return
            // early, so no other animation replaces the death clip.
            _i._dead = true;
            _i._model.OneShot("Death01", 0.1f, 1f, true);
        }
    }
}
