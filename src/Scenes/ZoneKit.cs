using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;
using UnityEngine;
namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// Building bricks for the battle zones. It gives a designer a Block and a
    /// Place, and it keeps the map, the collider and the label consistent.
    /// </summary>
    internal sealed class ZoneKit
    {
        private readonly Transform _root;
        public ZoneKit(Transform root) { _root = root; }
        public Transform Root { get { return _root; } }

        public static readonly Color Earth = new Color(0.24f, 0.21f, 0.18f);
        public static readonly Color Stone = new Color(0.36f, 0.34f, 0.35f);
        public static readonly Color DarkStone = new Color(0.22f, 0.21f, 0.23f);
        public static readonly Color Roof = new Color(0.18f, 0.13f, 0.11f);
        public static readonly Color Wood = new Color(0.26f, 0.19f, 0.13f);
        public static readonly Color Thatch = new Color(0.33f, 0.27f, 0.17f);
        public static readonly Color Door = new Color(0.16f, 0.11f, 0.08f);
        public static readonly Color Water = new Color(0.14f, 0.19f, 0.22f);

        public GameObject Block(string name, Vector3 centre, Vector3 size,
            Color colour, bool solid = true)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(_root, false);
            go.transform.position = centre;
            go.transform.localScale = size;
            go.GetComponent<MeshRenderer>().material.color = colour;
            // Without a collider the block can be walked through, and OnMap leaves it off the
            // building layer.
            if (!solid)
                Object.Destroy(go.GetComponent<Collider>());
            OnMap(name, centre, size, solid);
            return go;
        }

        /// <summary>
        /// Everything with an outline goes on the map, so a blind player who
        /// never reads the log line can see the castle gate and the road.
        /// </summary>
        private static void OnMap(string name, Vector3 centre, Vector3 size, bool solid)
        {
            // Names are matched exactly, so prefixed names such as "Building_..." or "Door_..."
            // fall through to the size test.
            bool ground = name == "Field" || name == "Road" || name == "Path" ||
                          name == "Quay" || name == "Pier" || name == "Breakwater" || name == "Bridge";
            // Water is tested first. Only solid blocks taller than 0.9 and under 200 on both sides
            // count as buildings: the 150-long walls do, but not the 0.5-high Ground or any
            // non-solid roof, door or arch.
            if (name == "Sea" || name == "River" || name == "Stream" || name == "RiverMouth")
                MiririxBattle.MapShape(centre, size, MiririxBattle.MapWater);
            else if (name == "Hull")
                MiririxBattle.MapShape(centre, size, new Color(0.32f, 0.24f, 0.18f, 0.95f));
            else if (ground)
                MiririxBattle.MapShape(centre, size, MiririxBattle.MapGround);
            else if (solid && size.y > 0.9f && size.x < 200f && size.z < 200f)
                MiririxBattle.MapShape(centre, size, MiririxBattle.MapBuilding);
        }

        public GameObject Cylinder(string name, Vector3 centre, Vector3 scale,
            Color colour, bool solid = true)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = name;
            go.transform.SetParent(_root, false);
            go.transform.position = centre;
            go.transform.localScale = scale;
            go.GetComponent<MeshRenderer>().material.color = colour;
            if (!solid)
            {
                Object.Destroy(go.GetComponent<Collider>());
            }
            else
            {
                // The map gets only the footprint, and every solid cylinder is drawn as a building
                // whatever its size.
                MiririxBattle.MapShape(centre, new Vector3(scale.x, 1f, scale.z),
                    MiririxBattle.MapBuilding);
            }
            return go;
        }

        /// <summary>
        /// An invisible wall along a line between two points, put where it
        /// should stop someone, and it says so on the map.
        /// </summary>
        public void Wall(Vector3 a, Vector3 b, float height = 4f)
        {
            var go = new GameObject("EdgeWall");
            go.transform.SetParent(_root, false);
            Vector3 d = b - a;
            // Flattening keeps the wall upright when the two points differ in height.
            d.y = 0f;
            // Raising it by half the height makes the collider stand from the midpoint's height
            // upward.
            go.transform.position = (a + b) * 0.5f + Vector3.up * height * 0.5f;
            go.transform.rotation = Quaternion.LookRotation(d.normalized);
            // The collider runs 0.3 past each end, so neighbouring segments overlap at their
            // joints. On the river banks this puts the wall ends at x = ±3.7, exactly where the
            // bridge rails stand.
            go.AddComponent<BoxCollider>().size = new Vector3(0.6f, height, d.magnitude + 0.6f);
            MiririxBattle.MapLines.Add(System.ValueTuple.Create(a, b));
        }

        /// <summary>A ring of wall, built from straight segments.</summary>
        public void Ring(Vector3 centre, float radius, int segments = 48)
        {
            for (int i = 0; i < segments; i++)
            {
                // Sin gives x and Cos gives z, so segment 0 starts due north (+z). With 48
                // segments each spans 7.5 degrees, about 1.31 long at radius 10.
                float a = i * Mathf.PI * 2f / segments;
                float b = (i + 1) * Mathf.PI * 2f / segments;
                Wall(centre + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * radius,
                     centre + new Vector3(Mathf.Sin(b), 0f, Mathf.Cos(b)) * radius);
            }
        }

        /// <summary>
        /// A position the player can navigate and a key reads the description.
        /// The collider is a trigger sitting ON the spot, so walking into the
        /// building announces it; the position is what J finds it by.
        /// </summary>
        public BattlePlace Place(string line, string kind, PlaceTier tier,
            Vector3 at, float reach = 4f, float trigger = 5f)
        {
            var trig = new GameObject("Place_" + line);
            trig.transform.SetParent(_root, false);
            // The trigger spans y 0 to 4, whatever height at has.
            trig.transform.position = new Vector3(at.x, 2f, at.z);
            var col = trig.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = new Vector3(trigger, 4f, trigger);
            trig.AddComponent<CastlePlace>().Line = line;
            // reach goes to the place itself; trigger only sizes the box that announces it.
            return MiririxBattle.AddPlace(line, kind, tier, at, reach);
        }

        /// <summary>
        /// A building with walls (so it is solid) and a door (so it has to be
        /// entered): returns the door spot, which is where entering it happens.
        /// </summary>
        public Vector3 Building(string line, string kind, PlaceTier tier,
            Vector3 foot, Vector3 size, Vector3 doorFacing, Color colour, Color roof)
        {
            Block("Building_" + line, foot + Vector3.up * size.y * 0.5f, size, colour, true);
            // The roof is 1 thick and sits on top of the walls, with 0.6 of overhang on each side.
            // It is non-solid, so it stays off the map.
            Block("Roof_" + line, foot + Vector3.up * (size.y + 0.5f),
                  new Vector3(size.x + 1.2f, 1f, size.z + 1.2f), roof, false);
            // the door faces out, with the sill in front of it
            float depth = Mathf.Abs(doorFacing.x) > 0.5f ? size.x * 0.5f : size.z * 0.5f;
            // Putting the door 0.05 beyond the wall face keeps the door slab from sitting inside
            // the wall.
            Vector3 door = foot + doorFacing * (depth + 0.05f);
            // These are full sizes: 2.4 wide and 3 high, and thin along the facing axis. Raised by
            // 1.5, the slab stands from 0 to 3.
            Vector3 doorSize = Mathf.Abs(doorFacing.x) > 0.5f ? new Vector3(0.2f, 3f, 2.4f) : new Vector3(2.4f, 3f, 0.2f);
            Block("Door_" + line, door + Vector3.up * 1.5f, doorSize, Door, false);
            // The place lies 2 further out. The west granary door is at x -49.95 and its spot at x
            // -47.95.
            Vector3 at = door + doorFacing * 2f;
            Place(line, kind, tier, at);
            return at;
        }

        /// <summary>
        /// The look of the place: the ambient light, the fog and the sun as
        /// this battle has them.
        /// </summary>
        public static void Atmosphere(Color ambient, Color fog, float density,
            Color sunColour, float sun)
        {
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = ambient;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = fog;
            RenderSettings.fogDensity = density;
            // Find and adjust the sun if it exists.
            var sunObj = GameObject.Find("Sun");
            // Without an object named "Sun" carrying a Light, only the ambient light and the fog
            // change.
            var light = sunObj != null ? sunObj.GetComponent<Light>() : null;
            if (light != null)
            {
                light.color = sunColour;
                light.intensity = sun;
            }
        }

        public void FireLight(Vector3 at, float range)
        {
            var go = new GameObject("Firelight");
            go.transform.SetParent(_root, false);
            go.transform.position = at;
            var lamp = go.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(1f, 0.55f, 0.25f);
            lamp.range = range;
            lamp.shadows = LightShadows.None;
            go.AddComponent<FireFlicker>().Light = lamp;
        }

        /// <summary>Say a line once, after a wait, and stop: a zone's first word.</summary>
        public static System.Collections.IEnumerator Say(string line)
        {
            // This runs only as a coroutine started from a MonoBehaviour, as Start does.
            yield return new WaitForSeconds(1.5f);
            Speech.SayUrgent(line);
        }

        public static AudioClip Clip(string path)
        {
            // Resources.Load returns null when no clip lies at that path under a Resources folder.
            return Resources.Load<AudioClip>(path);
        }
    }

    public sealed class BattleCastleController : MonoBehaviour
    {
        private const float W = 75f;          // the bailey: 150 across
        private ZoneKit _k;

        private void Start()
        {
            // _k must exist before Build and Sounds, which both use its root.
            _k = new ZoneKit(new GameObject("BattleCastle").transform);
            // The zone centre z -65 matches the Ground block. Its 360 by 350 extent (z -240 to
            // 110) covers the edge walls at x ±170 and at z -230 and 100.
            MiririxBattle.EnterZone(BattleZone.Castle, "The castle grounds",
                new Vector3(0f, 0f, -65f), 170f);
            Footsteps.DefaultSurfaceOverride = null;
            // A castle siege: grey stone, soot, a red sky under the gate tower.
            ZoneKit.Atmosphere(new Color(0.29f, 0.28f, 0.30f),
                new Color(0.22f, 0.18f, 0.16f), 0.008f,
                new Color(0.80f, 0.62f, 0.50f), 0.55f);
            Build();
            Landscape.Build(transform, Landscape.Style.RollingHills, 320f, 20261027, true);
            Sounds();

            var player = GameObject.FindGameObjectWithTag("Player");
            // With no From value the player starts in the courtyard at z -55. Otherwise the player
            // starts on the road at z -212, the spot of "The road to the city.".
            bool outside = !MiririxBattle.From.HasValue;
            if (player != null)
                CastleHunt.Place(player.transform, outside
                    ? new Vector3(0f, 1f, -55f)
                    : new Vector3(0f, 1f, -212f), 0f);
            StartCoroutine(ZoneKit.Say(outside
                ? "The castle courtyard, your headquarters for the battle for Miririx. Press J for the places around you."
                : "The road below the castle. The castle gate lies straight ahead."));

            BattleDirector.Attach(gameObject);
        }

        private void Build()
        {
            var k = _k;
            // Ground, and the bailey inside it.
            GroundLook.Keep(k.Block("Ground", new Vector3(0f, -0.25f, -65f),
                new Vector3(360f, 0.5f, 350f), ZoneKit.Earth), GroundLook.Kind.Earth, 2.3f, 4.5f);
            // The flat layers stack slightly apart: Ground tops out at 0, Bailey spans 0 to 0.02,
            // Road 0.002 to 0.022 and River 0.005 to 0.025. The river therefore shows over the
            // road where they cross.
            GroundLook.Keep(k.Block("Bailey", new Vector3(0f, 0.01f, 0f),
                new Vector3(150f, 0.02f, 150f), new Color(0.31f, 0.29f, 0.28f), false),
                GroundLook.Kind.Cobble, 2f, 0f);

            // The bailey walls: the enclosure, with the gate on the south wall.
            k.Block("WallN", new Vector3(0f, 5f, W), new Vector3(150f, 10f, 3f), ZoneKit.Stone);
            k.Block("WallE", new Vector3(W, 5f, 0f), new Vector3(3f, 10f, 150f), ZoneKit.Stone);
            k.Block("WallW", new Vector3(-W, 5f, 0f), new Vector3(3f, 10f, 150f), ZoneKit.Stone);
            const float gateGap = 12f;           // the way into the bailey
            // side is 69, so each half runs from x ±6 to ±75. The gate towers (x ±8.5, 5 wide)
            // cover the wall ends at the gap.
            float side = (150f - gateGap) / 2f;
            k.Block("WallS", new Vector3(-gateGap / 2f - side / 2f, 5f, -W),
                new Vector3(side, 10f, 3f), ZoneKit.Stone);
            k.Block("WallS", new Vector3(gateGap / 2f + side / 2f, 5f, -W),
                new Vector3(side, 10f, 3f), ZoneKit.Stone);
            k.Block("GateTower", new Vector3(-gateGap / 2f - 2.5f, 7f, -W),
                new Vector3(5f, 14f, 5f), ZoneKit.Stone);
            k.Block("GateTower", new Vector3(gateGap / 2f + 2.5f, 7f, -W),
                new Vector3(5f, 14f, 5f), ZoneKit.Stone);
            // The arch spans y 10 to 14 over the gap and has no collider, so it neither blocks the
            // gate nor shows on the map.
            k.Block("GateArch", new Vector3(0f, 12f, -W), new Vector3(gateGap, 4f, 3f),
                ZoneKit.Stone, solid: false);
            foreach (float cx in new[] { -W, W })
                foreach (float cz in new[] { -W, W })
                    k.Block("CornerTower", new Vector3(cx, 8f, cz),
                        new Vector3(9f, 16f, 9f), ZoneKit.Stone);

            // The tower at the centre of the bailey.
            k.Block("Tower", new Vector3(0f, 19.5f, 0f), new Vector3(36f, 39f, 36f),
                ZoneKit.DarkStone);
            k.Block("TowerTop", new Vector3(0f, 39.5f, 0f), new Vector3(40f, 1f, 40f),
                ZoneKit.Stone, solid: false);
            // The door sits 0.1 outside the tower's south face at z -18.
            k.Block("TowerDoor", new Vector3(0f, 2f, -18.1f), new Vector3(3f, 4f, 0.3f),
                ZoneKit.Door, solid: false);

            // The keep and the two halls beside the tower.
            k.Block("Keep", new Vector3(0f, 9f, 42f), new Vector3(56f, 18f, 26f), ZoneKit.DarkStone);
            k.Block("KeepRoof", new Vector3(0f, 18.6f, 42f), new Vector3(58f, 1.2f, 28f),
                ZoneKit.Roof, solid: false);
            k.Block("HallW", new Vector3(-40f, 7f, 0f), new Vector3(24f, 14f, 60f), ZoneKit.DarkStone);
            k.Block("HallE", new Vector3(40f, 7f, 0f), new Vector3(24f, 14f, 60f), ZoneKit.DarkStone);
            k.Block("HallRoofW", new Vector3(-40f, 14.6f, 0f), new Vector3(26f, 1.2f, 62f),
                ZoneKit.Roof, solid: false);
            k.Block("HallRoofE", new Vector3(40f, 14.6f, 0f), new Vector3(26f, 1.2f, 62f),
                ZoneKit.Roof, solid: false);

            // Places: the gate, the courtyard and the tower door.
            k.Place("The castle gate.", "gate", PlaceTier.Castle, new Vector3(0f, 0f, -W - 2f), 7f, 12f);
            k.Place("The castle courtyard.", "courtyard", PlaceTier.Castle, new Vector3(0f, 0f, -48f), 6f, 10f);
            k.Place("The tower door.", "tower", PlaceTier.Castle, new Vector3(0f, 0f, -20.5f), 4f, 5f);
            // The climb is a trigger at the tower's foot: once the ground is
            // held, walking into it takes the player up.
            var climb = new GameObject("TowerClimb");
            climb.transform.SetParent(k.Root, false);
            // The climb box spans z -20.75 to -18.25, just in front of the door and inside the
            // tower door place's 5-wide trigger centred on z -20.5.
            climb.transform.position = new Vector3(0f, 2f, -19.5f);
            var climbCol = climb.AddComponent<BoxCollider>();
            climbCol.isTrigger = true;
            climbCol.size = new Vector3(4f, 4f, 2.5f);
            climb.AddComponent<TowerClimb>();
            k.Building("The castle's west granary.", "granary", PlaceTier.Vital,
                new Vector3(-58f, 0f, -55f), new Vector3(16f, 9f, 18f), Vector3.right,
                new Color(0.44f, 0.40f, 0.35f), ZoneKit.Roof);
            k.Building("The castle's east granary.", "granary", PlaceTier.Vital,
                new Vector3(58f, 0f, -55f), new Vector3(16f, 9f, 18f), Vector3.left,
                new Color(0.44f, 0.40f, 0.35f), ZoneKit.Roof);
            k.Building("The castle stables.", "stables", PlaceTier.Castle,
                new Vector3(-55f, 0f, 55f), new Vector3(24f, 5f, 10f), Vector3.back,
                ZoneKit.Wood, ZoneKit.Thatch);
            k.Cylinder("Well", new Vector3(-14f, 0.5f, -48f), new Vector3(2.6f, 0.5f, 2.6f),
                ZoneKit.Stone);
            k.Place("The castle well.", "well", PlaceTier.Vital, new Vector3(-14f, 0f, -48f), 4f, 5f);

            // The road south from the gate, and the river it crosses.
            k.Block("Road", new Vector3(0f, 0.012f, -150f), new Vector3(8f, 0.02f, 150f),
                new Color(0.30f, 0.27f, 0.23f), false);
            k.Block("River", new Vector3(0f, 0.015f, -150f), new Vector3(360f, 0.02f, 14f),
                ZoneKit.Water, false);
            k.Block("Bridge", new Vector3(0f, 0.08f, -150f), new Vector3(7f, 0.16f, 18f),
                ZoneKit.Wood);
            k.Block("BridgeRail", new Vector3(-3.7f, 0.6f, -150f), new Vector3(0.4f, 1.2f, 18f),
                ZoneKit.Wood);
            k.Block("BridgeRail", new Vector3(3.7f, 0.6f, -150f), new Vector3(0.4f, 1.2f, 18f),
                ZoneKit.Wood);
            // Walls along both river banks, so the river is crossed only by the bridge.
            foreach (float z in new[] { -150f + 7.5f, -150f - 7.5f })
            {
                // The bank walls stand at z -142.5 and -157.5, just outside the 14-wide river (z
                // -157 to -143). They stop at x = ±4, so the only way across is the 7-wide bridge,
                // whose 18 length reaches 2 past each bank.
                k.Wall(new Vector3(-180f, 0f, z), new Vector3(-4f, 0f, z));
                k.Wall(new Vector3(4f, 0f, z), new Vector3(180f, 0f, z));
            }
            k.Place("The bridge.", "bridge", PlaceTier.Vital, new Vector3(0f, 0f, -150f), 8f, 8f);
            k.Place("The road to the city.", "road", PlaceTier.Land, new Vector3(0f, 0f, -212f), 8f, 10f);

            // The edge of the zone.
            k.Wall(new Vector3(-170f, 0f, -230f), new Vector3(170f, 0f, -230f));
            k.Wall(new Vector3(-170f, 0f, 100f), new Vector3(170f, 0f, 100f));
            k.Wall(new Vector3(-170f, 0f, -230f), new Vector3(-170f, 0f, 100f));
            k.Wall(new Vector3(170f, 0f, -230f), new Vector3(170f, 0f, 100f));
        }

        private void Sounds()
        {
            var root = _k.Root;
            var fire = ZoneKit.Clip("Audio/Ambiance/Battle/Fire_Crackle");
            // The torches flank the 12-wide gate at x ±7, level with the gate place at z -77.
            PlaceSound.Loop(root, "GateTorch", fire, new Vector3(-7f, 4f, -W - 2f), 0.35f,
                2f, 60f, "SFX");
            PlaceSound.Loop(root, "GateTorch", fire, new Vector3(7f, 4f, -W - 2f), 0.35f, 2f, 60f, "SFX");
            PlaceSound.Loop(root, "CampFire", fire, new Vector3(8f, 1f, -48f), 0.45f, 3f, 80f, "SFX");
            // The light hangs 1.5 above the campfire sound.
            _k.FireLight(new Vector3(8f, 2.5f, -48f), 16f);
            var creak = ZoneKit.Clip("Audio/Ambiance/Battle/Granary_Creak");
            // x -48 is beside the west granary's door spot (-47.95, -55); the east one mirrors it.
            PlaceSound.Loop(root, "GranaryCreak", creak,
                new Vector3(-W + 27f, 1.5f, -55f), 0.45f, 3f, 90f, "SFX");
            PlaceSound.Loop(root, "GranaryCreak", creak,
                new Vector3(W - 27f, 1.5f, -55f), 0.45f, 3f, 90f, "SFX");
            // The stables: a horse now and then.
            PlaceSound.Sparse(this, root, "Stables", ZoneKit.Clip("Audio/SFX/Creatures/Shot Horse Snort"),
                new Vector3(-W + 20f, 1.5f, W - 27f), 0.5f, 3f, 90f, "SFX", 5f, 12f);
            PlaceSound.Loop(root, "Well", ZoneKit.Clip("Audio/Ambiance/Stream_Left"),
                new Vector3(-14f, 1f, -48f), 0.3f, 2f, 30f, "Environment");
            PlaceSound.Loop(root, "River", ZoneKit.Clip("Audio/Ambiance/Stream_Left"),
                new Vector3(-30f, 0.5f, -150f), 0.5f, 6f, 120f, "Environment");
            PlaceSound.Loop(root, "River", ZoneKit.Clip("Audio/Ambiance/Stream_Right"),
                new Vector3(30f, 0.5f, -150f), 0.5f, 6f, 120f, "Environment");
            // The wind at the top of the tower.
            PlaceSound.Loop(root, "TowerWind", ZoneKit.Clip("Audio/Ambiance/Wind/Wind_Front"),
                new Vector3(0f, 42f, 0f), 0.4f, 20f, 220f, "Environment");
        }
    }

    /// <summary>
    /// The tower's door. Walking into it is climbing aloft, once the ground
    /// is won.
    /// </summary>
    internal sealed class TowerClimb : MonoBehaviour
    {
        /// <summary>
        /// Starting 10 seconds in the past lets the first entry pass the 6-second cooldown, even at
        /// time zero.
        /// </summary>
        private float _last = -10f;

        private void OnTriggerEnter(Collider other)
        {
            // The cooldown is taken before the battle and ground checks, so the barred line is
            // spoken at most once every 6 seconds. Colliders without a PlayerController never
            // touch it.
            if (other.GetComponent<PlayerController>() == null || Time.time - _last < 6f) return;
            _last = Time.time;
            if (!MiririxBattle.InBattle) return;
            if (!BattleWar.GroundWon)
            {
                Speech.SayUrgent("The tower door is barred while the enemy holds any part of Miririx.");
                return;
            }
            MiririxBattle.FinaleActive = true;
            Speech.SayUrgent("You climb the tower.");
            SceneFader.FadeToScene("CastleSummit", null, 2f);
        }
    }
}
