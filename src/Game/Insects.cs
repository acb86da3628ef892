using UnityEngine;

namespace PathwayToMiririx.Game
{
    // The three canopy insect ambushes. Each one is its own body that drops a
    // swarm on top of the player to sting them, then flies away and comes back
    // later.
    // They are distinguishable by sound alone, so each has its own buzz
    // frequency. What is shared is the mechanics: a fixed perch, a
    // player-seeking dive, a poison on landing, a fly-away.
    public sealed class Bee : InsectSwarm
    {
        protected override string SwarmName { get { return "bee swarm"; } }
        protected override Color BodyColor { get { return new Color(0.85f, 0.65f, 0.1f); } }
        /// <summary>
        /// The buzzes are 180 Hz for the hornet, 250 Hz for the bee and 340 Hz for the wasp; no two
        /// species share a pitch.
        /// </summary>
        protected override float BuzzBaseFreq { get { return 250f; } }
        protected override float PoisonSecondsPerEnergy { get { return 7f; } }
    }

    public sealed class Wasp : InsectSwarm
    {
        protected override string SwarmName { get { return "wasp swarm"; } }
        protected override Color BodyColor { get { return new Color(0.9f, 0.8f, 0.15f); } }
        protected override float BuzzBaseFreq { get { return 340f; } }
        protected override float PoisonSecondsPerEnergy { get { return 5f; } }
    }

    public sealed class Hornet : InsectSwarm
    {
        protected override string SwarmName { get { return "hornet swarm"; } }
        protected override Color BodyColor { get { return new Color(0.55f, 0.12f, 0.08f); } }
        protected override float BuzzBaseFreq { get { return 180f; } }
        protected override float PoisonSecondsPerEnergy { get { return 3.5f; } }
        /// <summary>
        /// Hornet alone overrides TouchDamage, which also sets its touch damage and nuisance energy
        /// in InsectSwarm.
        /// </summary>
        protected override int TouchDamage { get { return 2; } }    // biggest sting: 2 energy + 3.5 s poison
    }
}
