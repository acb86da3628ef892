/*
 * Sets up the bat as a CanopyDweller. SubclassInit sets its stats and drop timings, builds a
 * sphere body and two mirrored wing cubes with their colliders removed, sets a generated squeak as
 * its tell, and then dresses it in the "Animals/Bat" model.
 */
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// Bat — a canopy dweller that drops at the player from above.
    /// One HP; its touch nips, and a short high squeak gives it away.
    /// </summary>
    public sealed class Bat : CanopyDweller
    {
        public override string DisplayName => "bat";
        protected override int  NuisanceEnergy => 2;
        protected override string NuisanceWord => "Nipped.";

        protected override bool DivesFromAhead    => true;
        protected override float SwoopCentreWidth => 1.0f;

        protected override void SubclassInit()
        {
            MaxHealth   = 1;
            // Set after MaxHealth, so the bat starts at 1 HP.
            _health     = MaxHealth;
            DamageOnTouch = 4;
            ProximityTriggerRadius = 4.5f;
            DropDuration     = 0.9f;
            RetreatDuration  = 1.5f;
            CooldownBetweenDrops = 6f;

            var body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            body.name = "Body"; body.transform.SetParent(transform);
            body.transform.localPosition = Vector3.zero;
            body.transform.localScale    = new Vector3(0.35f, 0.35f, 0.4f);
            body.GetComponent<MeshRenderer>().material.color = new Color(0.12f, 0.10f, 0.14f);
            Destroy(body.GetComponent<Collider>());

            // Side takes the values -1 and 1, giving two wings mirrored at x = ±0.35 and tilted
            // ±15°.
            for (int side = -1; side <= 1; side += 2)
            {
                var wing = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wing.name = "Wing"; wing.transform.SetParent(transform);
                wing.transform.localPosition = new Vector3(side * 0.35f, 0.05f, 0f);
                wing.transform.localScale    = new Vector3(0.55f, 0.02f, 0.35f);
                wing.transform.localRotation = Quaternion.Euler(0f, 0f, side * 15f);
                wing.GetComponent<MeshRenderer>().material.color = new Color(0.15f, 0.13f, 0.17f);
                Destroy(wing.GetComponent<Collider>());
            }

            // Generated, so the bat has a tell without any audio asset.
            TellClip = MakeSqueakClip();   // short high squeak

            // Dressed in the bat's model.
            PathwayToMiririx.Scenes.CreatureLooks.Dress(transform, "Animals/Bat", 0.5f, Vector3.zero, "Body", "Wing");
        }

        static AudioClip MakeSqueakClip()
        {
            // 0.35 s at 44100 Hz gives 15435 mono samples.
            int n = Mathf.CeilToInt(44100 * 0.35f); var s = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // Fast attack (rate 30) and quick decay (rate 6), so the squeak is a short blip.
                float env = Mathf.Exp(-6f * t) * (1 - Mathf.Exp(-30f * t));
                // PingPong(t*8) sweeps the pitch from 2600 to 3800 Hz and back every 0.25 s.
                float f = Mathf.Lerp(2600f, 3800f, Mathf.PingPong(t * 8f, 1f));
                float sq = Mathf.Sin(2f * Mathf.PI * f * t) * 0.55f;
                // The peak is at most 0.55 × 0.55 ≈ 0.30, well inside ±1.
                s[i] = sq * env * 0.55f;
            }
            var clip = AudioClip.Create("BatSqueak", n, 1, 44100, false);
            clip.SetData(s, 0); return clip;
        }
    }
}
