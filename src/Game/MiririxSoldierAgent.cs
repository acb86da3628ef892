/*
 * Moves one soldier each frame. Init builds his model with a sword and a positional footstep
 * source. Update then asks Goal for a target point and walks him toward it on the ground plane,
 * switching between walk, jog and idle animations. Goal chooses the point by mode: company
 * soldiers chase the nearest hostile minion or keep a three-wide formation, elites wander between
 * battle places, and post soldiers stand beside their post. BeginTells overrides Goal, and Flee
 * and Remove set Leaving so that Goal is no longer consulted. Two serializable records for place
 * state and account lines follow.
 */
using System;
using PathwayToMiririx.Audio;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// A soldier on the ground. He follows the company, stands at a post or patrols the battle places,
    /// and can be sent to a battle place, flee, or be removed.
    /// </summary>
    public sealed class SoldierAgent : MonoBehaviour
    {
        public enum Mode { Company, Post, Elite }

        private Mode _mode;
        private Vector3 _post;
        private int _slot;
        private Transform _player;
        private AnimatedModel _model;

        public Soldier S { get; private set; }
        public bool Telling { get; private set; }
        public bool Leaving { get; private set; }
        public BattlePlace TellTarget { get; private set; }

        public void Init(Soldier s, Mode mode, Vector3 post, int slot, Transform player)
        {
            S = s;
            _mode = mode;
            _post = post;
            _slot = slot;
            _player = player;
            // Both start at the spawn point, so he does not walk anywhere or play a footstep
            // before Goal first runs.
            _target = transform.position;
            _lastStep = transform.position;
            _model = AnimatedModel.Build(gameObject, "Characters/Body/Superhero_Male_FullBody.gltf",
                new[] { "Characters/Outfits/Male_Ranger.gltf", "Characters/Hair/Hair_Buzzed.gltf" }, true,
                new[] { "Characters/Anims/UAL1_Standard.glb", "Characters/Anims/UAL2_Standard.glb" }, 180f);
            // Build may return null, so every model call here and in Update is guarded.
            if (_model != null)
            {
                _model.Tint("Male_Ranger", new Color(0.36f, 0.38f, 0.42f));
                _model.Hide("Male_Ranger_Head_Hood");
                _model.Hold("hand_r", "Sword", new Vector3(0f, 0.05f, 0.02f), new Vector3(90f, 0f, 0f), 0.19f);
                _model.Play("Idle_Loop", 0f, 1f);
            }

            _stepClip = Footsteps.ClipFor(SurfaceType.Dirt);
            _steps = gameObject.AddComponent<AudioSource>();
            _steps.spatialBlend = 1f;
            _steps.rolloffMode = AudioRolloffMode.Logarithmic;
            _steps.minDistance = 1.5f;
            _steps.maxDistance = 30f;
            _steps.spatialize = true;
            _steps.spatializePostEffects = false;
            _steps.playOnAwake = false;
            SpatialSource.Ensure(_steps);
            BoundAudioSource bs = gameObject.AddComponent<BoundAudioSource>();
            bs.Bus = "SFX";
            bs.SetBaseline(0.4f);
        }

        public void BeginTells(BattlePlace target)
        {
            // A null target is ignored, so Telling and TellTarget keep their earlier values.
            if (target == null) return;
            Telling = true;
            TellTarget = target;
            Debug.Log($"[SPY] soldier {S.Id} leaves his post for {target.Name}");
        }

        public void Flee()
        {
            Leaving = true;
            Vector3 away = transform.position - (_player != null ? _player.position : Vector3.zero);
            away.y = 0f;
            // If he stands within 0.1 units of the player, he runs along world forward instead.
            // The target is 60 units away, but the object is destroyed after 10 seconds, and at
            // 4.5 units per second he covers only 45.
            _target = transform.position + (away.sqrMagnitude > .01f ? away.normalized : Vector3.forward) * 60f;
            Destroy(gameObject, 10f);
        }

        public void Remove()
        {
            Leaving = true;
            Destroy(gameObject);
        }

        private Vector3 _target;
        private Vector3 _lastStep;
        private float _nextWander;
        private AudioSource _steps;
        private AudioClip _stepClip;
        private bool _walking;

        private void Update()
        {
            // Without a player nothing moves, including fleeing soldiers.
            if (_player == null) return;
            float speed = 2.2f;
            // While Leaving, _target stays where Flee put it and speed rises to 4.5.
            if (!Leaving) _target = Goal(ref speed); else speed = 4.5f;
            Vector3 d = _target - transform.position;
            d.y = 0f;
            // Within 0.6 units he counts as arrived, which keeps him from jittering around the
            // point.
            bool moving = d.magnitude > .6f;
            if (moving)
            {
                // The step is clamped to the remaining distance; at speed 2.2 and a 0.02 s frame
                // he moves 0.044 units.
                Vector3 flat = d.normalized * Mathf.Min(d.magnitude, speed * Time.deltaTime);
                transform.position += flat;
                transform.rotation = Quaternion.LookRotation(d.normalized);
                if (Vector3.Distance(_lastStep, transform.position) > .9f)
                {
                    _lastStep = transform.position;
                    // About every 0.9 units a footstep plays, but a company soldier simply
                    // following stays silent.
                    if ((_mode != Mode.Company || Telling || Leaving) && _stepClip != null)
                        _steps.PlayOneShot(_stepClip);
                }
            }
            else if (_mode == Mode.Company || Telling)
            {
                // standing still: face the player, or the place he was sent to
                var at = (_mode == Mode.Company && !Telling) ? _player.position
                       : TellTarget != null ? TellTarget.Pos : _post;
                Vector3 f = at - transform.position;
                f.y = 0f;
                // Skips turning when the facing point is almost on top of him, since LookRotation
                // needs a non-zero direction.
                if (f.sqrMagnitude > .01f)
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(f), 4f * Time.deltaTime);
            }

            // Animation changes only when moving starts or stops; speeds above 3 (3.6, 4.2, 4.5)
            // pick the jog, 2.2 picks the walk.
            if (_model != null && moving != _walking)
            {
                _walking = moving;
                _model.Play(moving ? (speed > 3f ? "Jog_Fwd_Loop" : "Walk_Loop") : "Idle_Loop", .2f, 1f);
            }
        }

        private Vector3 Goal(ref float speed)
        {
            // Offset so he stands beside the place rather than on it.
            if (Telling && TellTarget != null) return TellTarget.Pos + new Vector3(2f, 0f, 1f);
            // The player's sideways direction on the ground plane, used for formation columns.
            Vector3 side = Vector3.Cross(Vector3.up, _player.forward).normalized;
            switch (_mode)
            {
                case Mode.Company:
                {
                    // Unless the company holds, whoever is near a live hostile enemy runs to meet it.
                    // Otherwise they close back up.
                    Transform foe = NearestFoe(12f);
                    if (foe != null && MiririxArmy.Order != CompanyOrder.Hold)
                    {
                        speed = 3.6f;
                        Vector3 away = transform.position - foe.position;
                        away.y = 0f;
                        // A spy keeps his distance; a soldier closes in.
                        return foe.position + away.normalized * (S.Kind == SoldierKind.Spy ? 9f : 1.8f);
                    }
                    // Column is _slot % 3 minus 1 (-1, 0, 1) at 1.6 spacing, and rows go back 1.6
                    // per _slot / 3. Slot 4 is centred and 4.6 units behind the player. Under Hold
                    // the anchor is HoldAt, but it is still oriented by the player's facing.
                    Vector3 slot = (MiririxArmy.Order == CompanyOrder.Hold ? MiririxArmy.HoldAt : _player.position - _player.forward * 3f)
                                   + side * ((_slot % 3) - 1) * 1.6f
                                   - _player.forward * (_slot / 3) * 1.6f;
                    if (MiririxBattle.FlatDistance(transform.position, slot) > 8f) speed = 4.2f;   // keep up
                    // Inside 1.5 units he returns his own position and stays put, a wider dead
                    // zone than the 0.6 arrival check.
                    return MiririxBattle.FlatDistance(transform.position, slot) > 1.5f ? slot : transform.position;
                }
                case Mode.Elite:
                {
                    // Patrols between random battle places.
                    if (Time.time >= _nextWander || MiririxBattle.FlatDistance(transform.position, _post) < 1f)
                    {
                        _nextWander = Time.time + UnityEngine.Random.Range(20f, 40f);
                        if (MiririxBattle.Places.Count > 0)
                            _post = MiririxBattle.Places[UnityEngine.Random.Range(0, MiririxBattle.Places.Count)].Pos
                                    + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f));
                    }
                    return _post;
                }
                default:
                    // Post soldiers stand 2 units apart per column and 2.5 units along world z
                    // from the post; slot 0 lands at (-2, 0, 2.5) from it.
                    return _post + new Vector3(((_slot % 3) - 1) * 2f, 0f, 2.5f);
            }
        }

        private Transform NearestFoe(float range)
        {
            Transform best = null;
            // bd starts at range, so only live hostile minions strictly closer than range count;
            // null means none.
            float bd = range;
            foreach (var e in ForestEnemyBase.Live)
            {
                if (!(e is BribableMinion b) || b.IsDead || b.Gang == null || b.Gang.CurrentState != CroniesGang.State.Hostile) continue;
                float d = MiririxBattle.FlatDistance(b.transform.position, transform.position);
                if (d < bd) { bd = d; best = b.transform; }
            }
            return best;
        }
    }

    [Serializable]
    public sealed class PlaceState
    {
        public int Zone;
        public string Name;
        public int Holders;
        public bool Raid;
        public bool Burning;
        public int BurnCause;
        public bool Destroyed;
        public int Health = 100;
        public bool PlayerHit;
        public bool SoldierHit;
        /// <summary>
        /// True as soon as Health drops below its starting value of 100.
        /// </summary>
        public bool Damaged => Health < 100;
    }

    [Serializable]
    public sealed class AccountLine { public string Text; public int Points; }
}
