/*
 * A motionless, unkillable body tied to a SpiritFoe head. It builds a headless torso from
 * primitives, plays a looping drip, and gives a vinegar smell line once, when the player first
 * comes within 9 m. Every hit is refused. Only a glass tool used on it with no weapon active,
 * while Head is set, spends a glass and calls Head.Glassed.
 */
using UnityEngine;
using PathwayToMiririx.Scenes;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Game
{
    /// <summary>
    ///   PENANGGAL'S BODY: the body the head left behind. It lies still and
    ///   cannot be harmed; the vinegar in her jar is smelled at close range.
    ///   Glass in hand, used on the body, is the head's undoing.
    /// </summary>
    public sealed class PenanggalBody : ForestEnemyBase
    {
        /// <summary>The head that owns this body.</summary>
        public SpiritFoe Head;

        public override string DisplayName { get { return "penanggal's body"; } }
        public override bool IsSmallNuisance { get { return true; } }
        private bool _smelt;

        protected override void Start()
        {
            base.Start();
            MaxHealth = 999; _health = MaxHealth;
            // A random yaw, so each body lies at a different angle.
            transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

            // headless torso shape: flesh-grey capsule, wet neck, round jar
            var flesh = new Color(0.72f, 0.68f, 0.6f);
            // Each primitive loses its own collider, so hits land only on the single capsule
            // collider added below.
            void Part(PrimitiveType t, Vector3 pos, Vector3 scale, Vector3 rot, Color c)
            {
                var p = GameObject.CreatePrimitive(t);
                Destroy(p.GetComponent<Collider>());
                p.transform.SetParent(transform, false);
                p.transform.localPosition = pos;
                p.transform.localScale = scale;
                p.transform.localRotation = Quaternion.Euler(rot);
                p.GetComponent<MeshRenderer>().material.color = c;
            }
            // The capsule turned 90° on x lies flat as the torso. The red cylinder at its far end
            // is the neck, and the brown one beside it is the jar.
            Part(PrimitiveType.Capsule, new Vector3(0f, 0.18f, 0f), new Vector3(0.42f, 0.8f, 0.3f), new Vector3(90f, 0f, 0f), flesh);
            Part(PrimitiveType.Cylinder, new Vector3(0f, 0.2f, 0.8f), new Vector3(0.12f, 0.06f, 0.12f), new Vector3(90f, 0f, 0f), new Color(0.4f, 0.08f, 0.08f));
            Part(PrimitiveType.Cylinder, new Vector3(0.45f, 0.12f, 0.6f), new Vector3(0.14f, 0.12f, 0.14f), Vector3.zero, new Color(0.3f, 0.25f, 0.18f));

            var col = gameObject.AddComponent<CapsuleCollider>();
            col.height = 1.0f; col.radius = 0.6f; col.center = new Vector3(0f, 0.4f, 0f);

            // the vinegar jar: a faint drip, heard only while close
            var jarGo = new GameObject("VinegarJar");
            jarGo.transform.SetParent(transform, false);
            var src = jarGo.AddComponent<AudioSource>();
            src.clip = SpiritSounds.Drip(); src.loop = true;
            // The drip fades out past 18 m, so the jar is heard only near the body.
            src.spatialBlend = 1f; src.minDistance = 1f; src.maxDistance = 18f;
            src.spatialize = true;
            SpatialSource.Ensure(src);
            src.Play();
            _state = State.Idle;
        }

        protected override void RunAI()
        {
            // _smelt lets the smell line play only once per body.
            if (!_smelt && DistToPlayer() < 9f)
            {
                _smelt = true;
                Speech.SaySubtitled("A sharp smell of vinegar.",
                                    "A sharp smell of vinegar. Her empty body lies close by.");
            }
        }

        public override bool ApplyDamage(int amount)
        {
            // All three conditions must hold. An active weapon, any other tool or an unset Head
            // falls through to the refusal line.
            if (Weapons.Active() == null && Supplies.ToolInHand == "Glass" && Head != null)
            {
                if (!SpiritTools.Use("Glass")) { Speech.Say("You have no glass left."); return false; }
                Head.Glassed();
                // Returns false even on success, since the body is never counted as damaged; what
                // happens to the head is left to Head.Glassed.
                return false;
            }
            Speech.Say("Her empty body. Only something sharp in its neck will end her.");
            return false;
        }
        protected override void OnDeath() { }
    }
}
