using System;
using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx.Game;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// The villages in the forest. Each has a yard, a ring of houses (plain huts where the house
    /// models are missing), a palisade, smoke, a fire, firelight and the sounds of village life.
    ///
    /// A village is a keep-out place: no tree grows within its circle.
    /// </summary>
    public static class ForestVillages
    {
        /// <summary>No tree within this of a village's centre.</summary>
        public const float KEEP_OUT_RADIUS = 14f;

        /// <summary>The radius of the palisade round each village.</summary>
        public const float FENCE_RADIUS = 11f;

        private const float HUT_RING = 6.5f;

        /// <summary>The animals' share of the village's volume, and the near and far distances
        /// they are heard at.</summary>
        private const float ANIMAL_SHARE = 0.8f;
        private const float ANIMAL_MIN = 8f;
        private const float ANIMAL_MAX = 140f;

        /// <summary>The model the village houses are built from.</summary>
        private const string ATAP = "Village/Atap_House";

        /// <summary>The longhouse the first village gets, when its model is present.</summary>
        private const string GADANG = "Village/RumahGadang/scene";

        /// <summary>The shared cone mesh: hut roofs, the yard's underside and the icicles.</summary>
        private static Mesh _cone;

        // Tints for the simple shapes.
        private static readonly Color Wood = new Color(0.22f, 0.16f, 0.11f);
        private static readonly Color Thatch = new Color(0.33f, 0.27f, 0.17f);
        private static readonly Color Fire = new Color(1f, 0.55f, 0.25f);
        private static readonly Color Yard = new Color(0.58f, 0.36f, 0.24f);
        private static readonly Color Trodden = new Color(0.42f, 0.26f, 0.17f);
        private static readonly Color RockUnder = new Color(0.30f, 0.27f, 0.24f);
        private static readonly Color Root = new Color(0.25f, 0.18f, 0.12f);
        private static readonly Color IceBlue = new Color(0.78f, 0.9f, 1f, 0.62f);

        /// <summary>
        /// Registers the keep-out circles, and a lane from the centre to each village, and
        /// returns the village sites.
        /// </summary>
        public static List<Vector3> RegisterSites()
        {
            var sites = ForestPresences.VillageSites();
            foreach (var site in sites)
            {
                // The keep-out radius of 14 leaves 3 of clear ground outside the palisade at 11.
                ForestKeepOut.Add(site, KEEP_OUT_RADIUS);
                // Keeps trees off a lane from the world origin to each village.
                ForestKeepOut.AddLane(Vector3.zero, site);
            }
            return sites;
        }

        /// <summary>The eaves of the built huts: world position, rim radius and height. Recorded here
        /// rather than re-derived, because the huts are placed with a jitter.</summary>
        private static readonly List<(Vector3 at, float rim, float height)> _eaves
            = new List<(Vector3 at, float rim, float height)>();

        /// <summary>
        /// Builds a village at each site: yard, houses, palisade, smoke, fire, firelight and sound.
        /// </summary>
        public static void Build(Transform parent, List<Vector3> sites)
        {
            // The eaves are kept between calls, so they are cleared here, and GrowIcicles only
            // ever sees the latest build.
            _eaves.Clear();
            var volumes = ForestPresences.VillageVolumes();
            var clips = Resources.LoadAll<AudioClip>("Audio/Ambiance/Villages");
            var smoke = Resources.Load<Material>("Visual/VillageSmoke");
            var glow = Resources.Load<Material>("Visual/VillageGlow");
            int n = 0;
            foreach (var site in sites)
            {
                n++;
                var village = new GameObject($"Village_{n}");
                village.transform.SetParent(parent, false);
                village.transform.position = site;
                // One seed per village keeps every layout the same from run to run. Any extra or
                // reordered draw from rng reshuffles everything drawn after it, including the
                // palisade and the animals.
                var rng = new System.Random(20261007 + n);
                float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);

                VillageGround(village.transform, rng);
                // A zero size stands for a missing model, and then plain huts are built instead.
                bool models = Models.Size(ATAP) != Vector3.zero;
                var houses = new List<Vector3>();
                float turn = R(0f, 360f);
                if (models)
                {
                    // The first village gets the longhouse, in the place of two houses.
                    bool gadang = n == 1 && Models.Size(GADANG) != Vector3.zero;
                    // Next's upper bound is exclusive, so this gives 7 or 8 houses, or 5 or 6 when
                    // the longhouse takes two places.
                    int count = rng.Next(7, 9) - (gadang ? 2 : 0);
                    float step = 360f / (count + (gadang ? 2 : 0));
                    for (int s = 0; s < count; s++)
                    {
                        // With the longhouse, the ring keeps 7 or 8 slots, and the houses start at
                        // slot 2. For count = 6 and step = 45, the houses stand at turn+90 through
                        // turn+315.
                        float ang = (turn + (s + (gadang ? 2 : 0)) * step + R(-6f, 6f)) * Mathf.Deg2Rad;
                        float dist = R(7.2f, 7.7f);
                        float width = R(4.4f, 5.3f);
                        var pos = new Vector3(Mathf.Sin(ang) * dist, 0f, Mathf.Cos(ang) * dist);
                        BuildHouse(village.transform, pos, ATAP, width, R(-15f, 15f), R(0.88f, 1.08f));
                        houses.Add(pos);
                        // The model houses get fixed eave heights rather than ones measured from
                        // the model, so a different model needs these numbers changed.
                        _eaves.Add((village.transform.TransformPoint(pos), width * 0.45f + 0.5f, 4.2f));
                    }
                    if (gadang)
                    {
                        // The longhouse sits halfway between the two freed slots, and a little
                        // further in, at 6.6.
                        float ang = (turn + 0.5f * step) * Mathf.Deg2Rad;
                        var pos = new Vector3(Mathf.Sin(ang) * 6.6f, 0f, Mathf.Cos(ang) * 6.6f);
                        BuildHouse(village.transform, pos, GADANG, R(9.5f, 10.5f), 90f, 1f);
                        houses.Add(pos);
                        _eaves.Add((village.transform.TransformPoint(pos), 5f, 6f));
                    }
                    // A few smaller houses on an inner ring.
                    int inner = rng.Next(2, 4);
                    for (int s = 0; s < inner; s++)
                    {
                        float ang = (turn + 60f + s * 360f / inner + R(-15f, 15f)) * Mathf.Deg2Rad;
                        float dist = R(3.8f, 4.3f);
                        float width = R(3.2f, 3.7f);
                        var pos = new Vector3(Mathf.Sin(ang) * dist, 0f, Mathf.Cos(ang) * dist);
                        BuildHouse(village.transform, pos, ATAP, width, R(-30f, 30f), R(0.85f, 1.05f));
                        houses.Add(pos);
                        _eaves.Add((village.transform.TransformPoint(pos), width * 0.45f + 0.5f, 3.4f));
                    }
                }
                else
                {
                    int count = rng.Next(3, 6);
                    for (int s = 0; s < count; s++)
                    {
                        float ang = (turn + s * 360f / count + R(-20f, 20f)) * Mathf.Deg2Rad;
                        float dist = R(3.5f, HUT_RING);
                        var pos = new Vector3(Mathf.Sin(ang) * dist, 0f, Mathf.Cos(ang) * dist);
                        houses.Add(pos);
                        float radius = R(1.5f, 2.2f);
                        float wallH = R(1.8f, 2.4f);
                        BuildHut(village.transform, pos, radius, wallH);
                        // The rim is the roof's radius + 0.5 and the height is the wall top where
                        // the roof starts, so the icicles line up with BuildHut's roof.
                        _eaves.Add((village.transform.TransformPoint(pos), radius + 0.5f, wallH));
                    }
                }

                BuildFence(village.transform, rng);
                if (smoke != null)
                {
                    // Smoke goes over the first houses in the list, outer ring first, and never
                    // over more houses than there are.
                    int chimneys = Mathf.Min(houses.Count, rng.Next(2, 4));
                    for (int s = 0; s < chimneys; s++)
                    {
                        Smoke(village.transform, houses[s] + Vector3.up * 3.5f, smoke);
                    }
                }
                if (glow != null)
                {
                    Bonfire(village.transform, glow);
                    // Uses the glow material when no haze material loads.
                    TreetopGlow(village.transform, Resources.Load<Material>("Visual/VillageHaze") ?? glow);
                }

                var firelight = new GameObject("Firelight");
                firelight.transform.SetParent(village.transform, false);
                firelight.transform.localPosition = new Vector3(0f, 3f, 0f);
                var light = firelight.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = Fire;
                // Reaches past the palisade at 11 into the trees beyond.
                light.range = 18f;
                light.shadows = LightShadows.None;
                firelight.AddComponent<FireFlicker>().Light = light;

                // Volumes are matched to villages by order. Villages past the end of the list get
                // the fallback volume.
                float volume = n - 1 < volumes.Count ? volumes[n - 1] : 0.238f;
                if (clips.Length != 0)
                {
                    // Wraps round when there are more villages than clips, so clips repeat.
                    VillageLife(village.transform, clips[(n - 1) % clips.Length], volume, n);
                }
                VillageAnimals(village.transform, volume, n, rng);
            }
            Debug.Log($"[VILLAGES] built {sites.Count} village(s)");
            // Adds the screenshot helper only when the game is started with the "-villageshot"
            // argument, and only when there is a village to show.
            if (sites.Count > 0 && Array.IndexOf(Environment.GetCommandLineArgs(), "-villageshot") >= 0)
            {
                new GameObject("VillageShot").AddComponent<VillageShot>().Site = sites[0];
            }
        }

        /// <summary>The looping sound of village life, started at a different point in each village.</summary>
        private static void VillageLife(Transform village, AudioClip clip, float volume, int n)
        {
            var go = new GameObject("VillageLife");
            go.transform.SetParent(village, false);
            go.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            // It is started by hand below, after its start time is set.
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 15f;
            src.maxDistance = 170f;
            src.volume = volume;
            src.dopplerLevel = 0f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment";
            bound.SetBaseline(volume);
            ISpatialVoice voice = SpatialSource.Ensure(src);
            if (voice != null)
            {
                voice.ReverbSend = true;
            }
            // Starts each village's loop at a different point so neighbours never sound in step:
            // the offset is (0.17 + 0.45n) of the clip, wrapped. For n = 1, 2, 3 that is 0.62,
            // 0.07 and 0.52 of its length.
            src.time = clip.length * (0.17f + 0.45f * n) % clip.length;
            src.Play();
            VillageCuriosity.Attach(go, village.position, volume);
        }

        /// <summary>The animals and small sounds of the village, spread round it from a random start.</summary>
        private static void VillageAnimals(Transform village, float villageVol, int n, System.Random rng)
        {
            float share = villageVol * ANIMAL_SHARE;
            float start = (float)rng.NextDouble() * 360f;
            // Spots are in world space, around the village's world position and 1 above it. The
            // farmyard and dog beds share the coop and yard spots on purpose.
            Vector3 Spot(float deg, float r)
            {
                float ang = (start + deg) * Mathf.Deg2Rad;
                return village.position + new Vector3(Mathf.Sin(ang) * r, 1f, Mathf.Cos(ang) * r);
            }

            AnimalLife.Call(village, "Pen", Spot(0f, 8.5f), share, ANIMAL_MIN, ANIMAL_MAX, 6f, 18f,
                new[] { "Animal_Goat", "Animal_Lamb" });
            AnimalLife.Call(village, "Coop", Spot(120f, 8f), share, ANIMAL_MIN, ANIMAL_MAX, 25f, 70f,
                new[] { "Animal_Chicken", "Animal_Rooster" });
            AnimalLife.Call(village, "Yard", Spot(240f, 7.5f), share, ANIMAL_MIN, ANIMAL_MAX, 35f, 90f,
                new[] { "Animal_Dog", "Animal_Donkey" });
            // Odd villages get cows and even ones goats.
            AnimalLife.Bed(village, "Herd", Spot(60f, 9f),
                n % 2 == 1 ? "Animal_Bed_Cows_1" : "Animal_Bed_Goats_1", share * 0.7f, ANIMAL_MIN, ANIMAL_MAX);
            AnimalLife.LifeBed(village, "Morning", village.position + Vector3.up * 1.5f, "Village_Morning",
                share * 0.7f, ANIMAL_MIN, ANIMAL_MAX);
            AnimalLife.LifeBed(village, "Farmyard", Spot(120f, 8f), "Farmyard_Chickens",
                share * 0.6f, ANIMAL_MIN, ANIMAL_MAX);
            AnimalLife.LifeBed(village, "YardDog", Spot(240f, 7.5f), "Farmyard_Dog",
                share * 0.6f, ANIMAL_MIN, ANIMAL_MAX);
            AnimalLife.LifeCall(village, "ShopBell", Spot(180f, 5f), share, ANIMAL_MIN, ANIMAL_MAX, 30f, 90f,
                AnimalLife.ShopBells);
            AnimalLife.LifeCall(village, "HutDoor", Spot(300f, 5f), share * 0.9f, ANIMAL_MIN, ANIMAL_MAX, 40f, 120f,
                new[] { "Wooden_Door_Open" });
            AnimalLife.LifeCall(village, "Clock", village.position + Vector3.up * 3f, share, ANIMAL_MIN, ANIMAL_MAX,
                240f, 480f, new[] { "Clock_Strikes_12" });
        }

        /// <summary>A tinted primitive, without its collider unless asked to keep it.</summary>
        private static GameObject Prim(PrimitiveType t, Transform parent, string name, Color col, bool keepCollider)
        {
            var go = GameObject.CreatePrimitive(t);
            go.name = name;
            go.transform.SetParent(parent, false);
            // Reading material gives each primitive its own material instance, so the tint touches
            // only this one.
            go.GetComponent<MeshRenderer>().material.color = col;
            if (!keepCollider)
            {
                // Destroy is deferred, so the collider lasts until the end of the frame.
                UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            }
            return go;
        }

        /// <summary>A house model scaled to the given width, facing the village centre.</summary>
        private static void BuildHouse(Transform parent, Vector3 at, string model, float width, float yawJitter, float tint)
        {
            var size = Models.Size(model);
            // Fits the larger horizontal extent to the width. The 0.01 floor keeps a flat or empty
            // size from dividing by zero.
            float scale = width / Mathf.Max(0.01f, Mathf.Max(size.x, size.z));
            var hut = new GameObject("Hut");
            hut.transform.SetParent(parent, false);
            hut.transform.localPosition = at;
            // Turns the house so that its local +Z points at the village centre, before the jitter
            // is added.
            float yaw = Mathf.Atan2(-at.x, -at.z) * Mathf.Rad2Deg + yawJitter;
            var body = Models.Spawn(model, hut.transform, Vector3.zero, yaw, Vector3.one * scale,
                new Color(tint, tint * 0.97f, tint * 0.92f), null);
            if (body != null)
            {
                var look = body.GetComponent<MeshRenderer>();
                if (look != null)
                {
                    look.drawDistance = 160f;
                }
            }
        }

        /// <summary>
        /// A shallow dish of yard dirt with trodden paths across it, a rocky cone beneath it, and
        /// roots hanging from its underside. The yard is a dirt surface for footsteps.
        /// </summary>
        private static void VillageGround(Transform v, System.Random rng)
        {
            float yard = 10.85f;
            var ground = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            ground.name = "VillageYard";
            ground.transform.SetParent(v, false);
            ground.transform.localPosition = new Vector3(0f, 0.035f, 0f);
            // The cylinder primitive has radius 0.5 and height 2, so this gives a dish 21.7 across
            // and 0.02 thick, just inside the palisade at 11.
            ground.transform.localScale = new Vector3(yard * 2f, 0.01f, yard * 2f);
            ground.GetComponent<MeshRenderer>().material.color = Yard;
            GroundLook.Keep(ground, GroundLook.Kind.Earth, 2.4f, 3f);
            foreach (var col in ground.GetComponents<Collider>())
            {
                UnityEngine.Object.Destroy(col);
            }
            // The trigger is added after the loop, so the loop's deferred destroys never catch it.
            // Its size is in the yard's local units: x and z of 1 span the full 21.7 diameter as a
            // square, and y of 19 times the 0.01 scale makes a slab 0.19 tall.
            var trigger = ground.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(1f, 19f, 1f);
            trigger.center = new Vector3(0f, 2f, 0f);
            ground.AddComponent<GroundSurface>().Surface = SurfaceType.Dirt;

            int paths = rng.Next(4, 7);
            float start = (float)rng.NextDouble() * 360f;
            for (int g = 0; g < paths; g++)
            {
                float ang = (start + g * 360f / paths + (float)(rng.NextDouble() * 30d - 15d)) * Mathf.Deg2Rad;
                var path = Prim(PrimitiveType.Cube, v, "TroddenPath", Trodden, false);
                float len = yard * 0.85f;
                // The centre sits at half the length, so each path runs from the middle out to
                // 0.85 of the yard's radius. The yaw lines its long z axis up with the angle.
                path.transform.localPosition = new Vector3(Mathf.Sin(ang) * len * 0.5f, 0.042f, Mathf.Cos(ang) * len * 0.5f);
                path.transform.localRotation = Quaternion.Euler(0f, ang * Mathf.Rad2Deg, 0f);
                path.transform.localScale = new Vector3(1.1f + (float)rng.NextDouble() * 0.6f, 0.006f, len);
                GroundLook.Keep(path, GroundLook.Kind.Earth, 1.8f, 3f);
            }

            var under = Prim(PrimitiveType.Cube, v, "VillageUnderside", RockUnder, false);
            under.GetComponent<MeshFilter>().mesh = Cone(20);
            under.transform.localPosition = new Vector3(0f, -0.05f, 0f);
            // Flipped so that the cone's apex points down, 6.5 below the yard.
            under.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
            under.transform.localScale = new Vector3(yard * 1.02f, 6.5f, yard * 1.02f);
            GroundLook.Keep(under, GroundLook.Kind.Rocky, 1.6f, 4f);

            for (int j = 0; j < 18; j++)
            {
                float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
                // The square root spreads the roots evenly over the disc instead of bunching them
                // at the centre.
                float dist = (float)Math.Sqrt(rng.NextDouble()) * yard * 0.8f;
                // The cone underneath falls from 0 at its rim to 6.5 at the centre, so this puts
                // each root on its surface. For example, dist = 0.4 × yard gives hang = 3.9. The
                // root's top sits 0.05 of its length inside the rock.
                float hang = 6.5f * (1f - dist / yard);
                var root = Prim(PrimitiveType.Cylinder, v, "HangingRoot", Root, false);
                float len = 1.2f + (float)rng.NextDouble() * 2.4f;
                root.transform.localPosition = new Vector3(Mathf.Sin(ang) * dist, -hang - len * 0.45f, Mathf.Cos(ang) * dist);
                root.transform.localRotation = Quaternion.Euler(
                    (float)rng.NextDouble() * 24f - 12f, 0f, (float)rng.NextDouble() * 24f - 12f);
                root.transform.localScale = new Vector3(0.12f, len * 0.5f, 0.12f);
            }
        }

        /// <summary>
        /// A round hut of walls under a cone roof, used where the house models are missing.
        /// </summary>
        internal static void BuildHut(Transform parent, Vector3 at, float radius, float wallH)
        {
            var hut = new GameObject("Hut");
            hut.transform.SetParent(parent, false);
            hut.transform.localPosition = at;

            var wall = Prim(PrimitiveType.Cylinder, hut.transform, "Walls", Wood, false);
            wall.transform.localPosition = new Vector3(0f, wallH * 0.5f, 0f);
            wall.transform.localScale = new Vector3(radius * 2f, wallH * 0.5f, radius * 2f);

            // A cone roof: the shared cone mesh, scaled out past the walls.
            var roof = Prim(PrimitiveType.Cube, hut.transform, "Roof", Thatch, false);
            roof.GetComponent<MeshFilter>().mesh = Cone(24);
            roof.transform.localPosition = new Vector3(0f, wallH, 0f);
            // The rim reaches 0.5 past the walls, and the roof is 0.9 of the radius tall.
            roof.transform.localScale = new Vector3(radius + 0.5f, radius * 0.9f, radius + 0.5f);
        }

        /// <summary>
        /// Hangs icicles round every recorded eave. Separate from the build, so that it can be
        /// called once the weather is built.
        /// </summary>
        public static void GrowIcicles(Transform parent)
        {
            if (_eaves.Count == 0)
            {
                return;
            }
            var root = new GameObject("Icicles");
            root.transform.SetParent(parent, false);
            int spikes = 0;
            var rng = new System.Random(20261107);
            float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            foreach (var (at, rim, height) in _eaves)
            {
                // 14-21 of them round each rim.
                int perHut = rng.Next(14, 22);
                for (int p = 0; p < perHut; p++)
                {
                    // Jittered round (-0.3..0.3 of a step), so the fringe is not evenly spaced.
                    float ang = (p + R(-0.3f, 0.3f)) * 2f * Mathf.PI / perHut;
                    var ice = new GameObject("Icicle");
                    ice.transform.SetParent(root.transform, false);
                    ice.transform.position = at + new Vector3(
                        Mathf.Sin(ang) * rim * 0.97f, height + 0.02f, Mathf.Cos(ang) * rim * 0.97f);
                    // Hanging point down, at a random yaw and tilted a few degrees, so the rim reads as
                    // hanging fringe rather than a row of uniform spikes.
                    ice.transform.rotation = Quaternion.Euler(180f, R(0f, 360f), R(-4f, 4f));
                    ice.AddComponent<MeshFilter>().mesh = Cone(8);
                    var look = ice.AddComponent<MeshRenderer>();
                    // Its own material: translucent, glossy ice with a faint cold glow.
                    var m = new Material(Shader.Find("Standard"));
                    m.EnableKeyword("_ALPHABLEND_ON");
                    m.color = IceBlue;
                    m.SetFloat("_Glossiness", 0.95f);
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", new Color(0.12f, 0.17f, 0.22f));
                    look.material = m;
                    look.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // Thin and of varied length; the width is used for both horizontal axes.
                    var grow = ice.AddComponent<IcicleGrow>();
                    grow.Full = new Vector3(R(0.03f, 0.07f), R(0.25f, 0.85f), 0f);
                    // The width is copied to z so each icicle is round in section.
                    grow.Full.z = grow.Full.x;
                    spikes++;
                }
            }
            Debug.Log($"[WEATHER] {spikes} icicles on {_eaves.Count} huts");
        }

        /// <summary>Forget the recorded eaves: they live on the scene, and the scene is destroyed.</summary>
        public static void ClearEaves() => _eaves.Clear();

        /// <summary>
        /// A palisade of stakes round the village. The stakes carry no colliders; invisible walls
        /// between them do.
        /// </summary>
        private static void BuildFence(Transform parent, System.Random rng)
        {
            var fence = new GameObject("Palisade");
            fence.transform.SetParent(parent, false);
            // 2π × 11 / 0.7 rounds to 99 stakes, about 0.7 apart.
            int stakes = Mathf.RoundToInt(FENCE_RADIUS * 2f * Mathf.PI / 0.7f);
            for (int j = 0; j < stakes; j++)
            {
                float a = j * Mathf.PI * 2f / stakes;
                float h = 2f + (float)rng.NextDouble() * 0.6f;
                var st = Prim(PrimitiveType.Cylinder, fence.transform, "Stake",
                    Wood * (0.85f + 0.3f * (float)rng.NextDouble()), false);
                st.transform.localPosition = new Vector3(
                    Mathf.Sin(a) * FENCE_RADIUS, h * 0.5f, Mathf.Cos(a) * FENCE_RADIUS);
                st.transform.localScale = new Vector3(0.18f, h * 0.5f, 0.18f);
            }

            // ONE invisible box per panel, each a little wider than its share of the ring, so
            // neighbouring panels overlap and leave no gap.
            {
                // Each panel covers 2π × 11 / 32 ≈ 2.16 of arc, and widening it by 1.15 makes it
                // about 2.48. The panels follow their own 32 even angles, unrelated to the 99
                // stakes.
                float panel = FENCE_RADIUS * 2f * Mathf.PI / 32f * 1.15f;
                for (int j = 0; j < 32; j++)
                {
                    float mid = (j + 0.5f) * Mathf.PI * 2f / 32f;
                    var wall = new GameObject("PalisadeWall");
                    wall.transform.SetParent(fence.transform, false);
                    wall.transform.localPosition = new Vector3(
                        Mathf.Sin(mid) * FENCE_RADIUS, 1.5f, Mathf.Cos(mid) * FENCE_RADIUS);
                    // The box faces outward, so its 0.6 depth runs across the ring and its width
                    // runs along it.
                    wall.transform.localRotation = Quaternion.LookRotation(
                        new Vector3(Mathf.Sin(mid), 0f, Mathf.Cos(mid)));
                    wall.AddComponent<BoxCollider>().size = new Vector3(panel, 3f, 0.6f);
                }
            }
        }

        /// <summary>A stopped, cleared particle system in world space, with the given material.</summary>
        private static ParticleSystem Particles(Transform parent, string name, Vector3 at, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            var ps = go.AddComponent<ParticleSystem>();
            // A newly added system starts playing, so it is stopped and cleared until the caller
            // has set it up and calls Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var look = go.GetComponent<ParticleSystemRenderer>();
            look.sharedMaterial = mat;
            look.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            look.receiveShadows = false;
            var main = ps.main;
            // In world space the particles stay where they were emitted, so smoke trails off
            // rather than moving with its parent.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            return ps;
        }

        /// <summary>Colour from a to b over a particle's life, fading in to the peak and out again.</summary>
        private static void Fade(ParticleSystem ps, Color a, Color b, float peakAlpha)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(peakAlpha, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
        }

        /// <summary>A slow column of chimney smoke that widens and drifts as it rises.</summary>
        internal static void Smoke(Transform parent, Vector3 at, Material mat)
        {
            var ps = Particles(parent, "Smoke", at, mat);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(14f, 18f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.9f, 1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2f);
            // At 1.4 a second for up to 18 s, about 25 particles are alive at once, well under the
            // cap. The bonfire holds about 22 of its 60, and the glow about 10 of its 20.
            main.maxParticles = 60;
            var emission = ps.emission;
            emission.rateOverTime = 1.4f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 4f;
            shape.radius = 0.3f;
            // Turns the cone's emission axis from +Z to straight up.
            ps.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // The puffs grow to 3.5 times their start size, so each column widens toward the top.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 3.5f));
            var force = ps.forceOverLifetime;
            force.enabled = true;
            force.space = ParticleSystemSimulationSpace.World;
            force.x = new ParticleSystem.MinMaxCurve(0.03f);
            force.z = new ParticleSystem.MinMaxCurve(0.015f);
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.25f;
            noise.frequency = 0.2f;
            Fade(ps, new Color(0.62f, 0.48f, 0.38f), new Color(0.42f, 0.42f, 0.45f), 0.6f);
            ps.Play();
        }

        /// <summary>The bonfire at the village centre.</summary>
        internal static void Bonfire(Transform parent, Material mat)
        {
            var ps = Particles(parent, "Bonfire", new Vector3(0f, 0.4f, 0f), mat);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
            main.maxParticles = 60;
            var emission = ps.emission;
            emission.rateOverTime = 20f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 0.5f;
            ps.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            Fade(ps, new Color(1f, 0.7f, 0.3f), new Color(0.9f, 0.3f, 0.1f), 0.9f);
            ps.Play();
        }

        /// <summary>A faint warm glow high over the village, lit from the fire below.</summary>
        private static void TreetopGlow(Transform parent, Material mat)
        {
            var ps = Particles(parent, "TreetopGlow", new Vector3(0f, 9.5f, 0f), mat);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.15f);
            main.startSize = new ParticleSystem.MinMaxCurve(6f, 9f);
            main.maxParticles = 20;
            var emission = ps.emission;
            emission.rateOverTime = 2f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 4f;
            Fade(ps, Fire, new Color(0.9f, 0.4f, 0.15f), 0.35f);
            ps.Play();
        }

        /// <summary>An open cone of unit radius and height; built on first use and shared after.</summary>
        private static Mesh Cone(int sides)
        {
            if (_cone != null)
            {
                return _cone;
            }
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int s = 0; s < sides; s++)
            {
                float a0 = s * Mathf.PI * 2f / sides;
                float a1 = (s + 1) * Mathf.PI * 2f / sides;
                int first = verts.Count;
                verts.Add(new Vector3(Mathf.Sin(a0), 0f, Mathf.Cos(a0)));
                verts.Add(new Vector3(Mathf.Sin(a1), 0f, Mathf.Cos(a1)));
                verts.Add(Vector3.up);
                tris.Add(first);
                tris.Add(first + 1);
                tris.Add(first + 2);
            }
            _cone = new Mesh { name = "HutRoofCone" };
            _cone.SetVertices(verts);
            _cone.SetTriangles(tris, 0);
            _cone.RecalculateNormals();
            _cone.RecalculateBounds();
            return _cone;
        }
    }
}
