/*
 * An undying shambler that walks at the player, winds up a claw, and hits only if the player is
 * still close and on the line it aimed at. Health is never spent. Instead ApplyDamage counts blows
 * in _blows, and the second blow sets _downUntil, which makes Down true for a while. RunAI and
 * Strike both stand idle while Down holds, and a blow that lands while Down holds is the only path
 * to death. Rise only announces the end of the down time; the creature is up again because Down is
 * time-based.
 */
using System.Collections;
using UnityEngine;
using PathwayToMiririx.Scenes;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Game
{
    /// <summary>
    ///   MAYAT HIDUP: the living dead. It comes on slowly, groaning, and
    ///   claws at the player after a telegraphed wind-up. Two blows put it
    ///   down for a few seconds; a blow while it is down ends it. A tool in
    ///   hand that is no weapon does nothing to it. Worth 4,000 points.
    /// </summary>
    public sealed class MayatHidup : ForestEnemyBase
    {
        /// <summary>
        /// Both waits go through Tell, so these are base values rather than the exact seconds
        /// always used.
        /// </summary>
        private const float WINDUP = 0.9f;
        private const float DOWN_SECONDS = 3.0f;

        /// <summary>
        /// Example: the first blow makes 1 and it staggers; the second makes 2, it drops, and the
        /// count returns to 0.
        /// </summary>
        private int _blows;            // blows taken since it last went down
        /// <summary>
        /// True only during the wind-up. It keeps RunAI from moving, turning or starting a second
        /// strike meanwhile.
        /// </summary>
        private bool _striking;
        private AudioClip _groan;      // the rasping attack moan
        private AudioClip _scratch;    // scratching at the blow
        /// <summary>
        /// Starts at zero, so the first RunAI call groans at once. Later groans come 4 to 8 seconds
        /// apart.
        /// </summary>
        private float _nextGroan;
        public override string DisplayName { get { return "mayat hidup"; } }
        /// <summary>
        /// Since _downUntil starts at -1, this is false until the first knockdown.
        /// </summary>
        private bool Down { get { return Time.time < _downUntil; } }

        protected override void Start()
        {
            base.Start();
            Tier = PlayerStats.EnemyTier.Monster;
            Wound = PlayerStats.WoundTier.Large;
            KillPointsOverride = 4000;
            MaxHealth = 999; _health = MaxHealth;     // damage never wears it down
            MoveSpeed = 0.9f;                         // a slow shamble
            AttackRange = 1.7f;
            AttackCooldown = 1.8f;
            SightRange = 80f; LoseSightRange = 999f;

            // a rigged body, its skin tinted grave-green, moving on the
            // zombie clips
            var model = AnimatedModel.Build(gameObject,
                "Characters/Body/Superhero_Male_FullBody.gltf",
                new[] { "Characters/Outfits/Male_Peasant.gltf",
                        "Characters/Hair/Hair_Buzzed.gltf" }, true,
                new[] { "Characters/Anims/UAL1_Standard.glb",
                        "Characters/Anims/UAL2_Standard.glb" }, 180f);
            if (model != null)
            {
                model.Tint("Superhero", new Color(0.62f, 0.7f, 0.58f));
                model.Tint("Male_Peasant", new Color(0.4f, 0.36f, 0.3f));
                model.Tint("Hair", new Color(0.25f, 0.24f, 0.22f));
                var anim = CreatureAnimator.Attach(this, model);
                anim.Idle = "Zombie_Idle_Loop"; anim.Walk = "Zombie_Walk_Fwd_Loop";
                anim.Run = anim.Walk; anim.Attack = "Zombie_Scratch";
                anim.Die = "Death01"; anim.Sleep = "Death01";
                // While Down holds, the Death01 pose is shown, so it lies as if dead until the
                // window ends. Without a model, all of this setup is skipped and only the logic
                // runs.
                anim.IsAsleep = () => Down;
                anim.WalkSpeedRef = 0.9f;
            }

            var col = gameObject.AddComponent<CapsuleCollider>();
            col.height = 2f; col.radius = 0.4f;
            col.center = new Vector3(0f, 1f, 0f);

            _groan = Resources.Load<AudioClip>("Audio/Enemies/MayatHidup/MayatHidup_Groan") ?? SpiritSounds.Groan();
            _scratch = Resources.Load<AudioClip>("Audio/Enemies/MayatHidup/MayatHidup_Attack")
                       ?? SpiritSounds.Attack(SpiritFoe.Kind.Pontianak);
            _state = State.Aggro;
            Debug.Log("[MAYAT] the mayat hidup rises");
        }

        protected override void RunAI()
        {
            // Nothing moves, turns or groans while it is down or mid wind-up.
            if (Down || _striking) return;
            if (Time.time >= _nextGroan)
            {
                _nextGroan = Time.time + Random.Range(4f, 8f);
                if (_voice != null) _voice.PlayOneShot(_groan, 0.6f);
            }
            if (DistToPlayer() > AttackRange) { MoveToward(_playerT.position); return; }
            var face = _playerT.position - transform.position; face.y = 0f;
            if (face.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(face.normalized, Vector3.up);
            // If either check fails, no attack starts now, and it is tried again on a later frame.
            if (!CooledDown || !TryReserveStrike(Tell(WINDUP))) return;
            StartCoroutine(Strike());
        }

        private IEnumerator Strike()
        {
            _striking = true;
            _lastAttackTime = Time.time;
            // The aim is taken before the wait, so a player who moves off that line during the
            // wind-up is missed.
            var aim = AimLine();
            AnnounceTelegraph(TelegraphKind.Strike, Tell(WINDUP));
            if (_voice != null) _voice.PlayOneShot(_groan);
            yield return new WaitForSeconds(Tell(WINDUP));
            // Cleared before the early exits below, so RunAI resumes even when the blow is
            // dropped.
            _striking = false;
            // A knockdown during the wind-up drops the blow.
            if (_state == State.Dead || Down) yield break;
            if (_voice != null) _voice.PlayOneShot(_scratch);
            // The 0.6 m of grace beyond AttackRange still catches a player who stepped back
            // slightly.
            if (DistToPlayer() <= AttackRange + 0.6f && OnCentreLine(aim, HUMAN_CENTRE))
            {
                MarkExchange();
                PlayerStats.OnPlayerHit(this, false, false);
            }
            else Speech.Say("Its hands claw at nothing.");
        }

        public override bool ApplyDamage(int amount)
        {
            if (_state == State.Dead) return false;
            // a tool in hand that is no weapon does nothing
            if (Supplies.ToolInHand != null && Weapons.Active() == null)
            {
                Speech.Say("That is no weapon against the living dead.");
                return false;
            }
            // A refused tool blow returns before this point, so it never counts as an exchange.
            MarkExchange();
            // Reached only while the down window is open; the blow count is left alone here.
            if (Down)
            {
                // the kill: a blow to the head while it is down
                Speech.SaySubtitled("A blow to the head.",
                                    "A blow to the head. The mayat hidup lies still at last.");
                _state = State.Dead;
                OnDeath();
                return true;
            }
            // A non-killing blow cancels any wind-up in progress and clears _striking itself,
            // since the cancelled coroutine never reaches its own reset.
            StopAllCoroutines(); _striking = false;
            if (++_blows >= 2)
            {
                _blows = 0;
                _downUntil = Time.time + Tell(DOWN_SECONDS);
                Speech.SayUrgent("The mayat hidup crashes to the ground. Its stiff body struggles to rise.");
                StartCoroutine(Rise());
            }
            else Speech.Say("It staggers, and comes on.");
            // Only the killing blow returns true; staggers and knockdowns report false.
            return false;
        }

        private IEnumerator Rise()
        {
            // Waits the same Tell(DOWN_SECONDS) as the window, so the line is spoken about when
            // Down turns false.
            yield return new WaitForSeconds(Tell(DOWN_SECONDS));
            if (_state != State.Dead) Speech.Say("The mayat hidup drags itself up again.");
        }

        private float _downUntil = -1f;
    }
}
