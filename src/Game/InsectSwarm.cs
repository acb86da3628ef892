using UnityEngine;
using PathwayToMiririx.Scenes;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Game
{
    // One ambush species: a cluster of small nettle-bugs that STING the player.
    // Like ShadowBird, harmless in itself; the threat is the poison applied when
    // they land on the player.
    // A completed swarm flies off and re-ambushes later.
    public abstract class InsectSwarm : CanopyDweller
    {
        /// <summary>
        /// The members are purely visual; their colliders are destroyed so they take no part in
        /// physics.
        /// </summary>
        const int SWARM_MEMBER_COUNT = 5;

        UnityEngine.AudioSource _diveSrc;  // the dive clip, stopped if the swarm dies mid-dive

        protected abstract string SwarmName { get; }
        protected abstract Color BodyColor { get; }
        protected abstract float BuzzBaseFreq { get; }            // Hz; bigger swarm = lower hum
        protected virtual float PoisonSecondsPerEnergy { get { return 6f; } }
        protected virtual int TouchDamage { get { return 1; } }   // CanopyDweller reads this for the drop

        // The nuisance cost is the touch damage; stings have their own verb,
        // so there is no nuisance word.
        protected override int NuisanceEnergy => TouchDamage;
        protected override string NuisanceWord => null; // stings, its own verb

        public override string DisplayName { get { return SwarmName; } }

        protected override void SubclassInit()
        {
            // A single hit kills the swarm.
            MaxHealth = 1; _health = MaxHealth;
            DamageOnTouch = TouchDamage;
            ProximityTriggerRadius = 3.2f;
            DropDuration = 1.0f;
            RetreatDuration = 1.8f;
            CooldownBetweenDrops = 10f;

            // The swarm: a few small spheres around the body.
            for (int i = 0; i < SWARM_MEMBER_COUNT; i++)
            {
                var bug = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                bug.name = "Bug";
                bug.transform.SetParent(transform);
                bug.transform.localPosition = UnityEngine.Random.insideUnitSphere * 0.35f;
                bug.transform.localScale = new Vector3(0.09f, 0.09f, 0.09f);
                var r = bug.GetComponent<MeshRenderer>();
                r.material.color = BodyColor;
                Object.Destroy(bug.GetComponent<Collider>());
            }

            // The tell is a synthesised buzz; the dive itself is the
            // recorded clip.
            TellClip = MakeBuzzClip(BuzzBaseFreq);
            // A blade struck near the landing spot while
            // the swarm is diving or landed sends it off.
            PlayerController.BladeStruck += OnBladeStruck;
        }

        void OnDestroy()
        {
            PlayerController.BladeStruck -= OnBladeStruck;
        }

        protected override bool OnWarningBegins(Vector3 perch, Vector3 target,
                                                float secondsToLand)
        {
            _diveSrc = SwarmSounds.PlayDive(perch, target, secondsToLand);
            return _diveSrc != null;
        }

        protected override void OnRetreatBegins() { SwarmSounds.PlayFlyAway(transform); }

        void OnBladeStruck(ForestEnemyBase struck)
        {
            // A strike on this swarm itself, on a dead swarm, or outside the dive and landing is
            // ignored.
            if (struck == this || _state == State.Dead || !DivingOrLanded) return;
            if (_playerT == null) return;
            // Only a blade within 3 m of the landing spot counts.
            Vector2 d = new Vector2(_playerT.position.x - DropTarget.x,
                                    _playerT.position.z - DropTarget.z);
            if (d.magnitude > 3.0f) return;   // she was not here: not this swarm's business
            Debug.Log(
                $"[SWARM] the blade missed the {SwarmName}: it flies off");
            FlyOffAtOnce();
        }

        protected override void OnDeath()
        {
            // The insect clip must not run on past the end of the fight.
            if (_diveSrc != null) _diveSrc.Stop();
            // The swarm falls where it died.
            SwarmDeathFall.Begin(transform.position, _playerT);
            base.OnDeath();
        }

        protected override void OnLandImpact()
        {
            SwarmSounds.PlaySting(_playerT);
            Speech.SaySubtitled(
                "You are stung. Poison.",
                "You are stung by the " + SwarmName
                    + ". Poison. A medicinal plant will treat it.");
            // Poison length comes from the species: Bee 7 s, Wasp 5 s, Hornet 3.5 s, default 6 s.
            PlayerStats.Poison(PoisonSecondsPerEnergy);
        }

        // A 0.6 s buzz with wing-beat amplitude modulation; the base
        // frequency tells the species apart by ear.
        static AudioClip MakeBuzzClip(float baseFreq)
        {
            // 0.6s loop
            int len = Mathf.CeilToInt(44100 * 0.6f);
            float[] data = new float[len];
            for (int i = 0; i < len; i++)
            {
                float t = (float)i / 44100f;
                // The envelope rises with a 15/s attack and decays at 2.5/s, falling to about 0.22
                // by 0.6 s. The 55 Hz wing term dips the level to zero 55 times a second.
                float env = Mathf.Exp(-2.5f * t) * (1f - Mathf.Exp(-15f * t));
                float wing = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 55f * t);  // wing flutter
                float tone = Mathf.Sin(2f * Mathf.PI * baseFreq * t) * 0.3f;
                // UnityEngine.Random is unseeded here, so each species' clip gets different noise.
                float noise = UnityEngine.Random.Range(-1f, 1f) * 0.35f;
                data[i] = (tone + noise) * env * wing * 0.55f;
            }
            var clip = AudioClip.Create($"SwarmBuzz_{baseFreq}", len, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
