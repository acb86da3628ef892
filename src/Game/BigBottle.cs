using UnityEngine;

namespace PathwayToMiririx.Game
{
    // The big bottle of plague (a shounak): found away from the rayas at a distance, 400 points.
    // After that, hold it in your hand (weapon wheel) and interact with a plague monster — the
    // crowd rushes into the bottle and you are cured.
    // The locater tone is loaded from Resources/Audio/SFX/Forest/BigBottle_Locater, with a
    // synthesized fallback.
    public static class BigBottle
    {
        public const string Id = "BigBottle";
        public const string Label = "Big Bottle";
        public const int FIND_POINTS = 400;
        /// <summary>
        /// Static, so it outlives scenes, and only ResetForNewGame clears it. While it is true,
        /// Spawn places no bottle.
        /// </summary>
        public static bool Has;
        public const float KNOB_Y_SCALE = 0.8f;
        public static void ResetForNewGame()
        {
            Has = false;
        }
        public static void Spawn(Transform parent, float forestRadius)
        {
            if (Has)
                return;
            // Guard posts of live enemies, copied once by ToList. Enemies added afterwards are not
            // avoided.
            var guardPosts = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(ForestEnemyBase.Live, e => e != null && e.HasGuardPost),
                e => e.GuardPost));
            // At most 60 m out and 10 m inside the forest edge; for example, radius 50 gives 40.
            float maxR = Mathf.Min(60f, forestRadius - 10f);
            // Used when all 80 tries fail.
            Vector3 pos = new Vector3(0f, 0f, 30f);
            for (int t = 0; t < 80; t++)
            {
                float ang = Random.Range(0f, 360f) * Mathf.Deg2Rad;
                // Max(31, maxR) keeps the range non-empty for small forests: radius 35 gives maxR
                // 25, so r lands between 30 and 31.
                float r = Random.Range(30f, Mathf.Max(31f, maxR));
                var p = new Vector3(Mathf.Sin(ang) * r, 0f, Mathf.Cos(ang) * r);
                if (ForestKeepOut.Contains(p, 6f)) continue;
                // Needs at least 15 m from every guard post, measured flat on x and z. With no
                // posts, the first candidate that passes the keep-out test is taken.
                if (!System.Linq.Enumerable.Any(guardPosts, s => new Vector2(s.x - p.x, s.z - p.z).magnitude < 15f))
                { pos = p; break; }
            }

            var go = new GameObject(Id);
            // worldPositionStays is false, but the next line sets the position in world space, so
            // the parent does not move the bottle.
            if (parent != null)
                go.transform.SetParent(parent, false);
            go.transform.position = pos + Vector3.up * 0.3f;
            Look(go.transform);
            // Trigger pickup, like the rayas.
            var col = go.AddComponent<SphereCollider>();
            // A trigger, so BigBottlePickup gets OnTriggerEnter instead of a solid hit. Unity
            // sends that only when one of the two colliders has a Rigidbody.
            col.isTrigger = true;
            col.radius = 1f;
            go.AddComponent<BigBottlePickup>();

            // The locater tone: a hollow, droning bug-zap. A placeholder until a CC0 layer lands.
            var a = go.AddComponent<AudioSource>();
            // The synthesized clip is made only when the resource is absent.
            a.clip = Resources.Load<AudioClip>("Audio/SFX/Forest/BigBottle_Locater") ?? Call();
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Logarithmic;
            // Full level within 3 m. maxDistance is also the range passed to
            // ItemSoundTurns.Register below, so changing it changes both.
            a.minDistance = 3f;
            a.maxDistance = 30f;
            // Not started on awake, and nothing here calls Play.
            a.playOnAwake = false;
            var bound = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(0.5f);
            PathwayToMiririx.Audio.SpatialSource.Ensure(a); // outdoor falloff + LowPass muffling
            // Sparse, thickly random call.
            go.AddComponent<PathwayToMiririx.Scenes.SparseRepeat>().TakesTurns = true;
            PathwayToMiririx.Audio.ItemSoundTurns.Register(go.transform, a.maxDistance);
            // Same as a raya: gives peripheral cues a target to walk toward.
            PathwayToMiririx.Audio.AttentionFocus.AddCallingItem(go.transform, null);
            Debug.Log("[BIGBOTTLE] lies at (" + pos.x.ToString("0") + "," + pos.z.ToString("0") + "), "
                + pos.magnitude.ToString("0") + " m from the landing");
        }

        public static void Taken()
        {
            // Set first, so a later Spawn in this game places nothing.
            Has = true;
            PathwayToMiririx.Accessibility.Speech.SayUrgent("You find a big bottle and its cork. Take it in hand from your weapons, and trap the toyols in it.");
            PlayerStats.OnForestItemCollected(Label);
        }

        // The interaction: the bottle appears upright in front of the player for a few seconds.
        public static void ShowTrap(Transform player)
        {
            if (player == null)
                return;
            var root = new GameObject("BigBottleTrap");
            // A safe 1.1 m in front of the player.
            root.transform.position = player.position + player.forward * 1.1f + Vector3.up * 0.45f;
            // The -90° about X here cancels the body's 90° in Look(upright), which leaves the
            // bottle's axis along world up when the player faces level.
            root.transform.rotation = Quaternion.LookRotation(player.forward, Vector3.up) * Quaternion.Euler(-90f, 0f, 0f);
            root.transform.localScale = Vector3.one * 1.6f;
            Look(root.transform, upright: true);
            // The trap display is removed after 5 s.
            Object.Destroy(root, 5f);
        }
        // The bottle from placeholder parts: a glassy green body with two brown rings, a glassy
        // stopper with a neck and a cap ring, and a red knob on top. upright = the interaction
        // pose (axis vertical); otherwise the pickup's on-the-ground lean.
        static void Look(Transform parent, bool upright = false)
        {
            var glass = new Color(0.16f, 0.3f, 0.2f);
            var ringGrey = new Color(0.22f, 0.22f, 0.24f);
            Color knobRed = new Color(0.55f, 0.08f, 0.06f);
            var body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(parent, false);
            body.transform.localPosition = Vector3.zero;
            // Unity's cylinder stands along local Y. 90° about X lays it down, and 20° about Y
            // angles it on the ground.
            body.transform.localRotation = upright ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.Euler(90f, 20f, 0f);
            // The primitive is 2 units tall and 1 wide, so the body is 0.72 tall and 0.5 wide
            // before the parent's scale.
            body.transform.localScale = new Vector3(0.5f, 0.36f, 0.5f);
            Glassy(body, glass);
            foreach (float y in new[] { -0.55f, 0.55f })
            {
                var ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Object.Destroy(ring.GetComponent<Collider>());
                ring.transform.SetParent(body.transform, false);
                ring.transform.localPosition = new Vector3(0f, y, 0f);
                // Children inherit the body's scale, so 1.06 makes each band about 6% wider than
                // the glass and it shows. y ±0.55 sits inside the body's ±1 extent.
                ring.transform.localScale = new Vector3(1.06f, 0.06f, 1.06f);
                ring.GetComponent<MeshRenderer>().material.color = ringGrey;
            }
            // The stopper in the mouth.
            var stopper = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(stopper.GetComponent<Collider>());
            stopper.transform.SetParent(body.transform, false);
            // At 1.25 in body space, just past the body's top at 1.0, it sits in the mouth.
            stopper.transform.localPosition = new Vector3(0f, 1.25f, 0f);
            stopper.transform.localScale = new Vector3(0.42f, 0.3f, 0.42f);
            Glassy(stopper, glass);
            var neck = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(neck.GetComponent<Collider>());
            neck.transform.SetParent(stopper.transform, false);
            neck.transform.localPosition = new Vector3(0f, -0.3f, 0f);
            neck.transform.localScale = new Vector3(1.12f, 0.35f, 1.12f);
            neck.GetComponent<MeshRenderer>().material.color = new Color(0.55f, 0.45f, 0.3f);
            var capRing = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(capRing.GetComponent<Collider>());
            capRing.transform.SetParent(stopper.transform, false);
            capRing.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            capRing.transform.localScale = new Vector3(0.9f, 0.5f, 0.9f);
            capRing.GetComponent<MeshRenderer>().material.color = new Color(0.62f, 0.45f, 0.26f);
            // A big red knob on the cap.
            var knob = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(knob.GetComponent<Collider>());
            knob.transform.SetParent(capRing.transform, false);
            knob.transform.localPosition = new Vector3(0f, 0.7f, 0f);
            // KNOB_Y_SCALE is this knob's Y scale; 0.8 against 1.25 sideways flattens it.
            knob.transform.localScale = new Vector3(1.25f, KNOB_Y_SCALE, 1.25f);
            knob.GetComponent<MeshRenderer>().material.color = knobRed;
        }

        static void Glassy(GameObject g, Color c)
        {
            // .material gives this renderer its own material instance, so the colour stays on this
            // part only.
            var m = g.GetComponent<MeshRenderer>().material;
            m.color = c;
            // _Glossiness is the Standard shader's smoothness. Under a shader without it, the call
            // has no visible effect.
            m.SetFloat("_Glossiness", 0.9f);
        }

        static AudioClip Call()
        {
            // The locater tone, synthesized when no Resources clip is present: a hollow
            // droning bug-zap — a low tone with two octave overtones and slight FM wobble,
            // built on a quiet noise rush.
            const int rate = 44100;
            const float callLen = 1.8f; // outlasts the 1.5 s repeat cycle
            int n = Mathf.CeilToInt(rate * callLen);
            var d = new float[n];
            // Fixed seed, so the fallback noise is the same on every call.
            var rng = new System.Random(9);
            float lp = 0f, lpSlow = 0f, ph = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                // A linear rise to full over 0.35 s, a hold until 1.1 s, then a decay. At 1.8 s
                // the level is e^-2.8, about 6%.
                float env = Mathf.Min(1f, t / 0.35f) * (t < 1.1f ? 1f : Mathf.Exp(-4f * (t - 1.1f)));
                // A 4.5 Hz wobble of ±0.6%, about 109.3 to 110.7 Hz.
                float f0 = 110f * (1f + 0.006f * Mathf.Sin(2f * Mathf.PI * 4.5f * t));
                // Phase is summed step by step so the changing frequency causes no jumps.
                ph += 2f * Mathf.PI * f0 / rate;
                // Harmonics at 2× and 3× f0, about 220 and 330 Hz.
                float tone = Mathf.Sin(ph) + 0.35f * Mathf.Sin(2f * ph) + 0.08f * Mathf.Sin(3f * ph);
                // Two-stage noise low-pass, high minus low: a darker, mellower rush.
                float w = (float)(rng.NextDouble() * 2 - 1);
                // Two one-pole low-passes; their difference keeps the band between the two
                // cutoffs.
                lp += 0.12f * (w - lp);
                lpSlow += 0.03f * (w - lpSlow);
                float rush = (lp - lpSlow) * 0.9f;
                // The rush starts at 35% and reaches full after 0.15 s. The clamp keeps samples
                // within [-1, 1].
                d[i] = Mathf.Clamp((tone * 0.55f + rush * (0.35f + 0.65f * Mathf.Min(1f, t / 0.15f))) * env * 0.5f, -1f, 1f);
            }
            var clip = AudioClip.Create("BigBottle_Call_Synth", n, 1, rate, false);
            clip.SetData(d, 0);
            return clip;
        }
    }

    public sealed class BigBottlePickup : MonoBehaviour
    {
        bool _taken;
        void OnTriggerEnter(Collider other)
        {
            // Only the player picks it up.
            if (_taken || other.GetComponent<PathwayToMiririx.Scenes.PlayerController>() == null)
                return;
            // Set before Destroy, which takes effect only after the frame. This way a second
            // trigger contact in that window cannot collect twice.
            _taken = true;
            BigBottle.Taken();
            Destroy(gameObject);
        }
    }
}
