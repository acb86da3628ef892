using System.Collections;
using UnityEngine;
using PathwayToMiririx.Scenes;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Game
{
    /// <summary>
    ///   THE JIN. No weapon harms him. He keeps his distance and casts a
    ///   spell after a gathering tell; a player who has moved off the
    ///   casting line is missed. After each cast he steps up close, and for
    ///   a short window his lamp is open: a strike at it, within reach and
    ///   in front of the player, smashes it. The jin is then gone for good,
    ///   and the woods go quiet.
    /// </summary>
    public sealed class JinFoe : ForestEnemyBase
    {
        /// <summary>The jin that is out now.</summary>
        public static JinFoe Risen { get; private set; }

        private const float CAST_RANGE = 22f;          // he closes to this before casting
        private const float KEEP = 7f;
        private const float GATHER = 1f;               // the gathering tell
        private const float MISS_LATERAL = 1f;         // off the casting line by this, the spell misses
        private const float WINDOW = 1.8f;             // how long the lamp stays open
        private const float LAMP_REACH = 3.2f;         // an arm's length and more
        private const float LAMP_CONE = 35f;           // the swing of the arm, roughly

        private PathwayToMiririx.Scenes.JinLamp _lamp;   // the lamp prop
        private bool _casting;
        private Vector3 _aimFrom, _aimAt;              // the casting line
        private AudioClip _gather, _bolt, _hum, _guffaw;
        private AudioSource _humSrc;

        /// <summary>Raised when the lamp is smashed.</summary>
        public static event System.Action Smashed;

        public override string DisplayName { get { return "jin"; } }

        /// <summary>The window after a cast in which the lamp can be struck.</summary>
        public bool LampOpen { get { return Time.time < _windowUntil; } }

        protected override void Start()
        {
            base.Start();
            // Cleared in OnDestroy only while it still points here, so removing an older jin never
            // unsets a newer one.
            Risen = this;
            Tier = PlayerStats.EnemyTier.Dragon;
            Wound = PlayerStats.WoundTier.Large;
            KillPointsOverride = 2000;
            MaxHealth = 999; _health = MaxHealth;      // never sticks: nothing kills the jin
            MoveSpeed = 2.4f;
            SightRange = 80f; LoseSightRange = 999f;
            AttackCooldown = 3.2f;

            // his body and lamp
            PathwayToMiririx.Scenes.MalaySpirits.Jin(gameObject,
                PathwayToMiririx.Scenes.MalaySpirits.JinKind.Raja);
            _lamp = GetComponent<PathwayToMiririx.Scenes.JinLamp>();
            // Kept off until the smash, where it is enabled to run Vanish.
            if (_lamp != null) _lamp.enabled = false;
            var col = gameObject.AddComponent<CapsuleCollider>();
            col.height = 2.8f; col.radius = 0.5f; col.center = new Vector3(0f, 1.6f, 0f);

            _gather = Resources.Load<AudioClip>("Audio/SFX/Spirits/Jin_Spell_Gather") ?? SpiritSounds.JinGather();
            _bolt = Resources.Load<AudioClip>("Audio/SFX/Spirits/Jin_Spell") ?? SpiritSounds.JinBolt();
            _hum = Resources.Load<AudioClip>("Audio/SFX/Spirits/Jin_Lamp_Hum") ?? SpiritSounds.LampHum();
            // No fallback: the guffaw plays only when the clip ships.
            _guffaw = Resources.Load<AudioClip>("Audio/SFX/Spirits/Jin_Guffaw");
            var humGo = new GameObject("LampHum");
            humGo.transform.SetParent(transform, false);
            humGo.transform.localPosition = new Vector3(0f, 2f, 0f);
            _humSrc = humGo.AddComponent<AudioSource>();
            _humSrc.clip = _hum; _humSrc.loop = true;
            // Quiet at 0.25. Raised to 1 while the lamp is open and set back when the window
            // closes.
            _humSrc.spatialBlend = 1f; _humSrc.minDistance = 1.5f; _humSrc.maxDistance = 25f; _humSrc.volume = 0.25f;
            _humSrc.spatialize = true;
            SpatialSource.Ensure(_humSrc);
            _humSrc.Play();
            _state = State.Aggro;
            if (_voice != null && _guffaw != null) _voice.PlayOneShot(_guffaw);
            Speech.SayUrgent("The ground shudders. The jin rises, his lamp burning in his hand.");
            Debug.Log("[SPIRITS] the jin rises");
        }

        private void OnDestroy() { if (Risen == this) Risen = null; }

        protected override void RunAI()
        {
            // No moves or new casts until Cast finishes.
            if (_casting) return;
            var to = _playerT.position - transform.position; to.y = 0f;
            float near = to.magnitude;
            // While the lamp is open he only follows, stopping within 2.2 m, and never casts.
            if (LampOpen)
            {
                // the open window: he stays close to the player
                if (near > 2.2f) MoveToward(_playerT.position);
                return;
            }
            _humSrc.volume = 0.25f;
            if (near > CAST_RANGE) { MoveToward(_playerT.position); return; }
            // in casting range he backs off when close, else faces the player
            if (near < 6f) MoveToward(transform.position - to.normalized * 2f);
            else if (to.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(to.normalized, Vector3.up);

            if (!CooledDown) return;
            if (!TryReserveStrike(Tell(GATHER))) return;
            StartCoroutine(Cast());
        }

        private IEnumerator Cast()
        {
            _casting = true; _lastAttackTime = Time.time;
            // The casting line is fixed when the gather starts, from where he stood to where the
            // player stood.
            _aimFrom = transform.position; _aimAt = _playerT.position;
            AnnounceTelegraph(TelegraphKind.Cast, Tell(GATHER));
            if (_voice != null && _gather != null) _voice.PlayOneShot(_gather);
            yield return new WaitForSeconds(Tell(GATHER));
            if (_state == State.Dead || _playerT == null) { yield break; }
            if (_voice != null && _bolt != null) _voice.PlayOneShot(_bolt);
            // a player off the casting line is missed
            if (OffLine() > MISS_LATERAL) Speech.Say("The spell misses you.");
            else { MarkExchange(); PlayerStats.OnPlayerHit(this, true, false); }
            // then he steps up close to the player and faces them, the lamp open
            var away = _playerT.position - transform.position; away.y = 0f;
            // Set down 2.2 m from the player when farther than 2.4 m. This is a jump, not a walk.
            if (away.magnitude > 2.4f)
                transform.position = _playerT.position - away.normalized * 2.2f;
            transform.rotation = Quaternion.LookRotation(
                away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward, Vector3.up);
            _windowUntil = Time.time + Tell(WINDOW);
            _humSrc.volume = 1f;
            _casting = false;
        }

        /// <summary>
        /// The ground distance from the player to the infinite line through the aim points. Aim
        /// from (0, 0) to (10, 0), player at (5, 1.5): 1.5 m, so the spell misses. Points under 0.1
        /// m apart use the distance to the aim point instead.
        /// </summary>
        private float OffLine()
        {
            var a = new Vector2(_aimFrom.x, _aimFrom.z);
            var b = new Vector2(_aimAt.x, _aimAt.z);
            var p = new Vector2(_playerT.position.x, _playerT.position.z);
            var ab = b - a;
            if (ab.sqrMagnitude < 0.01f) return (p - b).magnitude;
            var dir = ab.normalized;
            var ap = p - a;
            return Mathf.Abs(ap.x * dir.y - ap.y * dir.x);
        }

        /// <summary>
        ///   A strike at the lamp. Only while the lamp is open, within reach
        ///   and in a forward cone, is it smashed: this is what ends him.
        ///   Always returns true.
        /// </summary>
        public bool StrikeLamp(Transform player)
        {
            // Measured from 1 m above the player's feet to the lamp, or to 2 m above the jin if no
            // lamp prop was found.
            var to = (_lamp != null ? _lamp.LampPosition : transform.position + Vector3.up * 2f)
                   - (player.position + Vector3.up);
            var flat = new Vector3(to.x, 0f, to.z);
            // A lamp straight above or below counts as in front.
            bool inReach = to.magnitude <= LAMP_REACH
                && (flat.sqrMagnitude < 0.01f
                    || Vector3.Angle(flat, new Vector3(player.forward.x, 0f, player.forward.z)) <= LAMP_CONE);
            // Reach is worked out first but used only once the lamp is open; each refusal is
            // spoken.
            if (_state == State.Dead) return true;
            if (!LampOpen) { Speech.Say("He holds the lamp out of reach."); return true; }
            if (!inReach) { Speech.Say("The wand misses the lamp."); return true; }
            // Marked dead and coroutines stopped, so a cast under way cannot land after the smash.
            _state = State.Dead;
            StopAllCoroutines();
            _humSrc.Stop();
            // the woods go quiet, the jin gone
            SpiritWar.LampSmashed = true;
            if (_lamp != null) { _lamp.enabled = true; _lamp.Vanish(); }
            Debug.Log("[SPIRITS] the lamp is smashed; the jin is gone");
            // counted as a kill
            PlayerStats.OnEnemyKilled(this, -1f);
            Smashed?.Invoke();
            // removed a few seconds later
            Destroy(gameObject, 3f);
            return true;
        }

        /// <summary>
        /// Every weapon hit is refused: the amount is ignored and no exchange is marked.
        /// </summary>
        public override bool ApplyDamage(int amount)
        {
            Speech.Say("It passes straight through him.");
            return false;
        }

        private float _windowUntil = -1f;

        protected override void OnDeath() { /* nothing kills the jin */ }
    }
}
