/*
 * Builds the castle-summit scene in Start and then watches the player each frame. Start lights the
 * scene and builds the solid tower platform, the castle and ground below without colliders, the
 * mountain landscape and four looping winds. It then puts the player on the platform and starts
 * the edge-wind loop. Update moves that loop to the point just past the nearest edge and makes it
 * louder as the player closes in. It also kills the player once if they drop below the platform
 * while neither flying nor carried. The static Active flag is true from Start until this component
 * is destroyed.
 */
using UnityEngine;
using UnityEngine.Rendering;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// The castle top. The tower platform stands forty metres up, forty metres
    /// square, and around it the dead mountains roll down to the castle below,
    /// keep and curtain walls and all. Run off the side and you fall. The wind
    /// rising off the nearest edge grows louder as you near it.
    /// </summary>
    public sealed class CastleSummitController : MonoBehaviour
    {
        /// <summary>
        /// TOP is the height of the platform's walking surface. HALF is half its width, so the
        /// floor spans -20 to 20 on both x and z.
        /// </summary>
        public const float TOP = 40f;
        public const float HALF = 20f;
        /// <summary>
        /// Set only in Start, after the player is placed, and cleared in OnDestroy.
        /// </summary>
        public static bool Active { get; private set; }

        private static readonly Color Stone = new Color(0.33f, 0.31f, 0.34f);
        private static readonly Color DarkStone = new Color(0.22f, 0.21f, 0.23f);
        private static readonly Color Roof = new Color(0.16f, 0.12f, 0.11f);

        /// <summary>
        /// Stays null if no object tagged Player exists, and then Update does nothing at all.
        /// </summary>
        private Transform _player;
        private AudioSource _edgeWind;
        private BoundAudioSource _edgeBound;
        /// <summary>
        /// Latches after the first fall, so KillPlayer runs at most once per scene.
        /// </summary>
        private bool _fell;
        /// <summary>
        /// Distance from the edge, in metres, at which the edge wind starts to rise from silence.
        /// </summary>
        private const float EDGE_WARN = 4f;
        /// <summary>
        /// Every block and wind source is parented here. It is a new scene object, not a child of
        /// this transform, whereas the landscape is built under this transform.
        /// </summary>
        private Transform _root;

        private void Start()
        {
            // Must exist before BuildTower, BuildCastleBelow, Winds and EdgeWind, since each
            // parents what it makes to it.
            _root = new GameObject("CastleSummit").transform;
            Footsteps.DefaultSurfaceOverride = null;
            ApplyAtmosphere();
            BuildTower();
            BuildCastleBelow();
            Landscape.Build(transform, Landscape.Style.DeadMountains, 260f, 20261026, true);
            Winds();
            var go = GameObject.FindGameObjectWithTag("Player");
            if (go != null)
            {
                // Puts the player 0.6 above the platform top and 12 metres toward -z from the
                // centre, well inside the 20-metre half-width.
                CastleHunt.Place(go.transform, new Vector3(0f, TOP + 0.6f, -12f), 0f);
                _player = go.transform;
            }
            Active = true;
            EdgeWind();
            // The finale counts as on either when it is flagged directly or during a battle whose
            // ground war is won. It adds the SummitFinale component and changes the arrival line.
            bool finale = Game.MiririxBattle.FinaleActive || (Game.MiririxBattle.InBattle && Game.BattleWar.GroundWon);
            if (finale)
            {
                gameObject.AddComponent<SummitFinale>();
            }
            StartCoroutine(Arrive(finale));
        }

        private void OnDestroy() { Active = false; }

        /// <summary>
        /// Metres of clear air from a spot, walking flat along a direction, until the
        /// tower's edge. (-1 for no direction.)
        /// </summary>
        public static int StepsToEdge(Vector3 pos, Vector3 forward)
        {
            // Height is dropped, so only horizontal travel counts and pos.y is ignored. A
            // near-vertical or zero direction gives -1.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) return -1;
            forward.Normalize();
            // Each axis gives the distance along forward to the wall it is heading toward, and an
            // axis with no motion never limits the result. From (0, y, -12) facing +z, tz = (20 +
            // 12) / 1 = 32 and tx is MaxValue, so the result is 32. From the centre facing (1, 0,
            // 1), both distances are 20 / 0.7071 = 28.28, giving 28.
            float tx = forward.x > 0.0001f ? (HALF - pos.x) / forward.x
                : (forward.x < -0.0001f ? (-HALF - pos.x) / forward.x : float.MaxValue);
            float tz = forward.z > 0.0001f ? (HALF - pos.z) / forward.z
                : (forward.z < -0.0001f ? (-HALF - pos.z) / forward.z : float.MaxValue);
            // The nearer wall wins. A spot already past the edge gives a negative distance, which
            // is clamped to 0.
            return Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(tx, tz)));
        }

        private void Update()
        {
            if (_player == null) return;
            var p = _player.position;
            // The off-air spot nearest that edge. The wind loop follows you there.
            float cx = HALF - Mathf.Abs(p.x), cz = HALF - Mathf.Abs(p.z);
            float edge = Mathf.Min(cx, cz);
            Vector3 wind = cx < cz
                ? new Vector3(Mathf.Sign(p.x) * (HALF + 1f), TOP - 1f, p.z)
                : new Vector3(p.x, TOP - 1f, Mathf.Sign(p.z) * (HALF + 1f));
            if (_edgeWind != null)
            {
                _edgeWind.transform.position = wind;
                // The volume rises with the square of closeness. At 5 metres from the edge it is
                // 0, and at 1 metre closeness is 0.75, giving 0.9 × 0.5625 ≈ 0.51. Past the edge,
                // edge goes negative and closeness clamps to 1.
                float closeness = Mathf.Clamp01(1f - edge / EDGE_WARN);
                _edgeBound.SetBaseline(0.9f * closeness * closeness);
            }
            // Four metres below the floor counts as falling, so small drops and jumps on the
            // platform never trigger it.
            if (!_fell && p.y < TOP - 4f && !PlayerController.Flying && !SummitFinale.Carried)
            {
                _fell = true;
                Debug.Log("[SUMMIT] the player fell from the tower");
                Game.PlayerStats.KillPlayer("You fall from the tower.", Game.PlayerStats.DeathCry("Fall"), null);
            }
        }

        /// <summary>The wind off the edge, rising toward you as you near it.</summary>
        private void EdgeWind()
        {
            // The second path is tried when the first loads nothing. With neither, _edgeWind stays
            // null and Update skips the wind step.
            var clip = Resources.Load<AudioClip>("Audio/Ambiance/Wind/Wind_Below")
                       ?? Resources.Load<AudioClip>("Audio/Ambiance/Wind/Wind_Front");
            if (clip == null) return;
            var go = new GameObject("EdgeWind");
            go.transform.SetParent(_root, false);
            _edgeWind = go.AddComponent<AudioSource>();
            _edgeWind.clip = clip;
            _edgeWind.loop = true;
            _edgeWind.spatialBlend = 1f;
            _edgeWind.rolloffMode = AudioRolloffMode.Logarithmic;
            _edgeWind.minDistance = 2f;
            _edgeWind.maxDistance = 30f;
            _edgeWind.playOnAwake = false;
            _edgeWind.spatialize = true;
            _edgeWind.spatializePostEffects = false;
            SpatialSource.Ensure(_edgeWind);
            SourceGain.Add(_edgeWind, 4f);
            // _edgeBound is created only alongside _edgeWind, so Update's null check on _edgeWind
            // also covers it.
            _edgeBound = go.AddComponent<BoundAudioSource>();
            _edgeBound.Bus = "SFX";
            // Starts silent, and Update raises the volume only within EDGE_WARN of an edge.
            _edgeBound.SetBaseline(0f);
            _edgeWind.Play();
        }

        private System.Collections.IEnumerator Arrive(bool finale)
        {
            // Speaks 1.5 seconds after arrival, using the urgent speech call.
            yield return new WaitForSeconds(1.5f);
            Accessibility.Speech.SayUrgent(finale
                ? "The top of the tower. The Boss waits for you."
                : "The top of the tower.");
        }

        private static void ApplyAtmosphere()
        {
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.26f, 0.25f, 0.28f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = new Color(0.2f, 0.15f, 0.13f);
            RenderSettings.fogDensity = 0.006f;
            // The sun is recoloured only if a GameObject named Sun with a Light is present;
            // otherwise only the ambient light and fog change.
            var sun = GameObject.Find("Sun");
            var light = sun != null ? sun.GetComponent<Light>() : null;
            if (light != null) { light.color = new Color(0.85f, 0.55f, 0.38f); light.intensity = 0.45f; }
        }

        private GameObject Block(string name, Vector3 centre, Vector3 size, Color colour, bool solid = true)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = name;
            g.transform.SetParent(_root, false);
            g.transform.position = centre;
            g.transform.localScale = size;
            g.GetComponent<MeshRenderer>().material.color = colour;
            // With solid false the collider is removed, so the block can be seen but not stood on.
            if (!solid) Destroy(g.GetComponent<Collider>());
            return g;
        }

        /// <summary>
        /// The tower: one block from the ground up to the platform at forty metres,
        /// and the platform itself, forty metres square, with one-metre rims around
        /// its edges.
        /// </summary>
        private void BuildTower()
        {
            // The shaft is only for looks, so it is not solid.
            Block("TowerShaft", new Vector3(0f, TOP / 2f - 0.5f, 0f), new Vector3(38f, TOP - 1f, 38f), DarkStone, false);
            // The platform is the only solid block here. Its one-metre slab runs from y 39 to 40,
            // so its top is exactly TOP.
            GroundLook.Keep(Block("Platform", new Vector3(0f, TOP - 0.5f, 0f), new Vector3(2f * HALF, 1f, 2f * HALF), Stone),
                GroundLook.Kind.Cobble, 1.9f, 0f);
            // The rims are edge edging, not floor: no ground markings on them.
            foreach (var n in new[] { Vector3.forward, Vector3.back, Vector3.right, Vector3.left })
            {
                // For n = forward, the rim centre is (0, 40.01, 19.5) with size (40, 0.02, 1).
                // That is a thin strip over the outer metre, lying just above the floor.
                var pos = n * (HALF - 0.5f) + Vector3.up * (TOP + 0.01f);
                var size = Mathf.Abs(n.x) > 0.5f ? new Vector3(1f, 0.02f, 2f * HALF) : new Vector3(2f * HALF, 0.02f, 1f);
                Block("EdgeRim", pos, size, DarkStone, false);
            }
        }

        /// <summary>
        /// The castle below the tower: keep, halls, curtain wall and corner towers.
        /// </summary>
        private void BuildCastleBelow()
        {
            // The ground's top face sits at y = 0, forty metres below the platform, and it has no
            // collider.
            GroundLook.Keep(Block("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(600f, 1f, 600f),
                new Color(0.13f, 0.11f, 0.1f), false), GroundLook.Kind.CaveRock, 2.4f, 6f);
            // The keep and its roof.
            Block("CastleKeep", new Vector3(0f, 9f, 40f), new Vector3(60f, 18f, 30f), DarkStone, false);
            Block("CastleKeepRoof", new Vector3(0f, 18.6f, 40f), new Vector3(62f, 1.2f, 32f), Roof, false);
            // The halls run either side.
            Block("CastleHallW", new Vector3(-40f, 7f, 0f), new Vector3(24f, 14f, 60f), DarkStone, false);
            Block("CastleHallE", new Vector3(40f, 7f, 0f), new Vector3(24f, 14f, 60f), DarkStone, false);
            Block("CastleHallRoofW", new Vector3(-40f, 14.6f, 0f), new Vector3(26f, 1.2f, 62f), Roof, false);
            Block("CastleHallRoofE", new Vector3(40f, 14.6f, 0f), new Vector3(26f, 1.2f, 62f), Roof, false);
            // The curtain wall and its four corner towers.
            foreach (var d in new[] { Vector3.forward, Vector3.back, Vector3.right, Vector3.left })
            {
                // Each wall is 150 long and centred 75 out, so neighbouring walls meet at the
                // (±75, ±75) corners where the towers stand.
                var along = Mathf.Abs(d.x) > 0.5f ? new Vector3(3f, 10f, 150f) : new Vector3(150f, 10f, 3f);
                Block("CurtainWall", d * 75f + Vector3.up * 5f, along, Stone, false);
            }
            foreach (float x in new[] { -75f, 75f })
            {
                foreach (float z in new[] { -75f, 75f })
                {
                    Block("CornerTower", new Vector3(x, 8f, z), new Vector3(9f, 16f, 9f), Stone, false);
                }
            }
        }

        /// <summary>The four winds around the top.</summary>
        private void Winds()
        {
            string[] clips = { "Wind_Front", "Wind_Back", "Wind_Left", "Wind_Right" };
            // Each position pairs by index with the clip name above it: 25 metres out from the
            // centre on one side, 3 metres above the floor.
            Vector3[] at = { new Vector3(0f, TOP + 3f, 25f), new Vector3(0f, TOP + 3f, -25f),
                new Vector3(-25f, TOP + 3f, 0f), new Vector3(25f, TOP + 3f, 0f) };
            for (int i = 0; i < 4; i++)
            {
                var clip = Resources.Load<AudioClip>("Audio/Ambiance/Wind/" + clips[i]);
                // A missing clip skips only its own wind, and the other three are still built.
                if (clip == null) continue;
                var go = new GameObject("SummitWind");
                go.transform.SetParent(_root, false);
                go.transform.position = at[i];
                var src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.loop = true;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = 15f;
                src.maxDistance = 120f;
                src.playOnAwake = false;
                src.spatialize = true;
                src.spatializePostEffects = false;
                SpatialSource.Ensure(src);
                var bound = go.AddComponent<BoundAudioSource>();
                bound.Bus = "Environment";
                bound.SetBaseline(0.45f);
                src.Play();
                // Jumps to a random point in the first 90% of the clip, so the loops do not start
                // in step.
                src.time = Random.Range(0f, clip.length * 0.9f);
            }
        }
    }
}
