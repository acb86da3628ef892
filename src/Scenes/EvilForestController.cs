/*
 * Builds the Evil Forest scene in Start, then keeps the player inside it on every frame. Start
 * runs in a fixed order: ground, three ruins, great and filler dead trees, an invisible boundary
 * wall, bones, rocks and boulders, then lighting and fog. After that come item spawns, the surface
 * map, sounds and, outside the demo, the hostile behaviours. The placement steps share the static
 * ForestKeepOut zones, which ruins and great trees fill first so that later trees and debris avoid
 * them. OnDestroy clears those zones, clears GroundMap and resets the raised area danger.
 */
using System.Collections;
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;
using PathwayToMiririx.Licensing;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PathwayToMiririx.Scenes;

/// <summary>
/// Built geometry is parented under this object's transform.
/// </summary>
public sealed class EvilForestController : MonoBehaviour
{
    /// <summary>
    /// Half the side of the square ground; also passed as the forest extent to ForestGather,
    /// EvilAmbience and GroundMap.
    /// </summary>
    public const float HALF = 125f;
    /// <summary>
    /// Radius of the clearing at the origin where no grid tree is placed.
    /// </summary>
    private const float SPAWN_SAFE_RADIUS = 5f;

    /// <summary>
    /// Grid spacing for filler trees: 250 / 7 rounds to 36 cells per side.
    /// </summary>
    private const float TREE_STEP = 7f;
    /// <summary>
    /// Inset from HALF to the perimeter ring, so Walkable = 125 - 3.5 = 121.5.
    /// </summary>
    private const float RING_OFFSET = 3.5f;
    private const float FAR_DRAW = 40f;
    /// <summary>
    /// Draw distance given to the branch and canopy renderers of ordinary dead trees.
    /// </summary>
    private const float CROWN_DRAW = 26f;
    /// <summary>
    /// The area danger multiplier.
    /// </summary>
    private const float DANGER = 1.5f;
    /// <summary>
    /// Used instead of DANGER when PlayerStats.GoreMarked is set on arrival.
    /// </summary>
    private const float GORE_DANGER = 1.9f;
    /// <summary>
    /// Side of the square cells that BatchByArea groups placements into.
    /// </summary>
    private const float BATCH_AREA = 24f;
    /// <summary>
    /// Attempt counts for ScatterRemains; a failed RandomPoint skips an attempt, so fewer may
    /// appear.
    /// </summary>
    private const int REMAINS_BODIES = 30;
    private const int REMAINS_LONE = 60;
    private const int DEAD_SKELETONS = 6;
    /// <summary>
    /// GroundMap cell size; BuildFloorMap makes its tiles this wide.
    /// </summary>
    private const float CELL = 8f;

    /// <summary>
    /// Found lazily in Update by the Player tag.
    /// </summary>
    private Transform _playerT;
    /// <summary>
    /// Last position recorded well inside the bounds; only meaningful once _haveSafe is true.
    /// </summary>
    private Vector3 _lastSafe;
    private bool _haveSafe;
    /// <summary>
    /// Great tree positions from BuildTrees, used in Start to place coffer points around their
    /// roots.
    /// </summary>
    private readonly List<Vector3> _greatTrees = new List<Vector3>();

    /// <summary>
    /// Radius of the perimeter ring and boundary wall (121.5); most placement radii are measured
    /// inward from it.
    /// </summary>
    private static float Walkable => HALF - RING_OFFSET;

    private static readonly Color Bark = new(0.11f, 0.10f, 0.10f);
    private static readonly Color DeadCanopy = new(0.07f, 0.07f, 0.07f);
    private static readonly Color LeafColor = new(0.17f, 0.12f, 0.08f);
    private static readonly Color MudColor = new(0.10f, 0.08f, 0.06f);
    private static readonly Color RockColor = new(0.20f, 0.19f, 0.19f);
    private static readonly Color BoneTint = new(0.70f, 0.68f, 0.66f);
    private static readonly Color StoneTint = new(0.42f, 0.40f, 0.42f);

    /// <summary>
    /// Surface palette passed to GroundMap.Build; DeadLeaves is listed twice among the four
    /// entries.
    /// </summary>
    private static readonly SurfaceType[] Shares =
    {
        SurfaceType.DeadLeaves, SurfaceType.DeadLeaves, SurfaceType.Mud, SurfaceType.Rocks
    };

    private void Start()
    {
        Footsteps.DefaultSurfaceOverride = SurfaceType.DeadLeaves;
        PlayerStats.AreaDanger = PlayerStats.GoreMarked ? GORE_DANGER : DANGER;
        // Cleared first because BuildRuins and BuildTrees add zones and every later placement
        // tests them.
        ForestKeepOut.Clear();

        // Order matters: ruins reserve space before great trees, great trees before the grid, and
        // all of them before ground detail calls RandomPoint.
        BuildGround();
        int ruins = BuildRuins();
        var trees = BuildTrees();
        BuildBoundary();
        BuildGroundDetail(trees);
        ApplyAtmosphere();

        Landscape.Build(transform, Landscape.Style.DeadMountains, 170f, 20261023, true);
        FadeMusic();

        var coffers = new List<Vector3>();
        foreach (var tree in _greatTrees)
            for (int i = 0; i < 8; i++)
            {
                // Eight points per great tree, 2.8 out from the trunk, at 22.5° plus multiples of
                // 45°.
                float a = (i * 45f + 22.5f) * Mathf.Deg2Rad;
                coffers.Add(tree + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 2.8f);
            }

        // Coffer points are repeated until they make up about 7/10 of the list. With 900 grid
        // trees and 10 great trees (80 coffers): 900·7/3/80 = 26.25, ceiling 27 copies, giving
        // 2160 coffer entries beside 900 tree entries. The loop limit is recomputed on each pass
        // but does not change.
        var spawns = new List<Vector3>(trees);
        if (coffers.Count > 0)
            for (int i = 0; i < Mathf.CeilToInt(trees.Count * 7f / 3f / coffers.Count); i++)
                spawns.AddRange(coffers);

        var gather = new GameObject("ForestGather").AddComponent<ForestGather>();
        gather.transform.SetParent(transform);
        gather.ScatterMagicalSwords = true;
        gather.GoldBags = 10;
        gather.Initialize(spawns, HALF);
        // Each unique placement picks a coffer point independently, so both can land on the same
        // point.
        if (coffers.Count > 0)
            gather.PlaceUnique(coffers[Random.Range(0, coffers.Count)], Random.value < 0.5f, false);
        // The second placement needs at least two coffers, no super wand yet and a 40% roll.
        if (coffers.Count > 1 && !Supplies.HasSuperWand && Random.value < 0.4f)
            gather.PlaceUnique(coffers[Random.Range(0, coffers.Count)], true, true);

        BuildFloorMap();
        EvilForestDeadSounds.Attach(transform);
        EvilAmbience.AttachEvilForest(transform, HALF);
        ScatterMuck();

        // The demo stops here, with no clock, spirits, risers, lure or arrival speech.
        if (Edition.IsDemo)
        {
            Debug.Log($"[EVIL] forest built (demo end): {trees.Count} dead trees");
            DemoForestEnd.Begin(gameObject);
            return;
        }

        gameObject.AddComponent<EvilForestClock>();
        gameObject.AddComponent<SpiritDirector>();
        var risers = gameObject.AddComponent<MayatHidupRiser>();
        // Set right after AddComponent, which runs Awake but not Start, so these values are in
        // place before the riser's first Start and Update.
        risers.MinDelay = 180f;
        risers.MaxDelay = 360f;
        gameObject.AddComponent<OrangBunianLure>();

        Debug.Log(
            $"[EVIL] forest built: {trees.Count} dead trees, {_greatTrees.Count} great trees, {ruins} ruins, danger x{PlayerStats.AreaDanger}");

        SpeakArrival();
    }

    /// <summary>
    /// Puts 40 muck spots in a disc of radius 117.5, rejecting the inner 10; the spots are not
    /// tested against keep-out zones.
    /// </summary>
    private void ScatterMuck()
    {
        var spots = new List<Vector3>();
        // Rejection loop; the rejected inner disc is under 1% of the area, so it ends quickly.
        while (spots.Count < 40)
        {
            Vector2 p = Random.insideUnitCircle * (Walkable - 4f);
            if (p.magnitude > 10f) spots.Add(new Vector3(p.x, 0f, p.y));
        }
        CreatureMuck.Scatter(transform, spots, new Color(0.09f, 0.08f, 0.07f), 0.11f);
    }

    /// <summary>
    /// Resets the static state this scene sets or fills: danger back to 1, GroundMap and
    /// ForestKeepOut emptied.
    /// </summary>
    private void OnDestroy()
    {
        PlayerStats.AreaDanger = 1f;
        GroundMap.Clear();
        ForestKeepOut.Clear();
    }

    private void SpeakArrival()
    {
        Speech.SayUrgent(
            "The Evil Forest. Nothing lives here. Dead trees crowd in on every side, and the dark is almost complete. What is worth having lies buried at the roots of the great trees. Keep your bearings, or lose your way.");
        // The follow-up waits 15.5 seconds so it comes after the arrival speech.
        if (PlayerStats.GoreMarked)
            StartCoroutine(SayLater(15.5f, "The gore of the tunnel is still on you. Everything here knows you for its enemy."));
    }

    /// <summary>
    /// Runs as a coroutine on this component, so it stops if the forest object is destroyed before
    /// the delay ends.
    /// </summary>
    private IEnumerator SayLater(float seconds, string line)
    {
        yield return new WaitForSeconds(seconds);
        Speech.SayUrgent(line);
    }

    private void FadeMusic()
    {
        // Skips quietly when no music player exists.
        if (MusicPlayer.Instance == null) return;
        // The crossfade time is set before SwitchTo so that this switch uses it.
        MusicPlayer.Instance.switchCrossfadeSeconds = 2f;
        MusicPlayer.Instance.SwitchTo(Resources.Load<AudioClip>("Audio/Music/Evil_Forest"));
    }

    private void BuildGround()
    {
        var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ground.name = "Ground";
        ground.transform.SetParent(transform);
        // A 0.5-high cube centred at y -0.25 puts its top face at y 0; it spans 254, which is 2
        // beyond HALF on each side.
        ground.transform.position = new Vector3(0f, -0.25f, 0f);
        ground.transform.localScale = new Vector3(2f * HALF + 4f, 0.5f, 2f * HALF + 4f);
        var mr = ground.GetComponent<MeshRenderer>();
        mr.material.color = new Color(0.09f, 0.08f, 0.07f);
        mr.drawDistance = -1f;
        GroundLook.Keep(ground, GroundLook.Kind.ForestFloor, 3f, 0f);
    }

    /// <summary>
    /// Places three ruins about 120° apart (±25° jitter) at 35 to 85 from the centre, each
    /// reserving keep-out radius 7 and laying a 5.5 rock surface patch. Always returns 3.
    /// </summary>
    private int BuildRuins()
    {
        int n = 0;
        float baseAngle = Random.Range(0f, 360f);
        for (int c = 0; c < 3; c++)
        {
            float a = (baseAngle + c * 120f + Random.Range(-25f, 25f)) * Mathf.Deg2Rad;
            float dist = Random.Range(35f, 85f);
            var center = new Vector3(Mathf.Cos(a) * dist, 0f, Mathf.Sin(a) * dist);
            ForestKeepOut.Add(center, 7f);

            var root = new GameObject("Ruin").transform;
            root.SetParent(transform);
            root.position = center;

            // Only the two broken columns go through SolidModel and get a Wall-tagged box.
            SolidModel(root, "Column_Broken2", new Vector3(-2.2f, 0f, 0.5f), Random.Range(0f, 360f), 1.0f, StoneTint, new Vector3(1.6f, 2.8f, 1.6f));
            SolidModel(root, "Column_Broken2", new Vector3(2.4f, 0f, -0.8f), Random.Range(0f, 360f), 0.8f, StoneTint, new Vector3(1.3f, 2.3f, 1.3f));
            Models.Spawn("Column_Broken", root, new Vector3(0.3f, 0f, 2.6f), Random.Range(0f, 360f), 1.0f, StoneTint, null);
            Models.Spawn("WallRocks", root, new Vector3(-0.5f, 0f, -2.8f), Random.Range(0f, 360f), 1.0f, StoneTint, null);
            // Random.Range with ints excludes the maximum, so the names run Rock1 to Rock5.
            for (int i = 0; i < 4; i++)
                Models.Spawn("Rock" + Random.Range(1, 6), root,
                    new Vector3(Random.Range(-4f, 4f), 0f, Random.Range(-4f, 4f)),
                    Random.Range(0f, 360f), Random.Range(0.7f, 1.2f), StoneTint, null);
            Models.Spawn("Bones", root, new Vector3(1.5f, 0f, 1.4f), Random.Range(0f, 360f), 0.8f, BoneTint, null);

            GroundSurface.CreatePatch(transform, "RuinStone", center, 5.5f, RockColor, SurfaceType.Rocks);
            n++;
        }
        return n;
    }

    /// <summary>
    /// Spawns the visual model plus a separate Wall-tagged BoxCollider sized by box. The collider
    /// is raised by half its height so its base sits at the model's local origin; a box height of
    /// 2.8 puts its centre at 1.4.
    /// </summary>
    private static void SolidModel(Transform root, string model, Vector3 local, float yaw, float scale, Color tint, Vector3 box)
    {
        Models.Spawn(model, root, local, yaw, scale, tint, null);
        var solid = new GameObject("Solid_" + model);
        solid.transform.SetParent(root, false);
        solid.transform.localPosition = local + Vector3.up * box.y * 0.5f;
        solid.AddComponent<BoxCollider>().size = box;
        solid.tag = "Wall";
    }

    /// <summary>
    /// Returns only the grid trees' positions; great trees go into _greatTrees, and perimeter trees
    /// are not returned.
    /// </summary>
    private List<Vector3> BuildTrees()
    {
        var group = new GameObject("DeadTrees").transform;
        group.SetParent(transform);
        var positions = new List<Vector3>();

        float phase = Random.Range(0f, 360f);
        // Up to ten great trees, one per 36° sector with ±12° jitter, at 18 to 107.5 from the
        // centre. A candidate near a ruin is dropped rather than moved, so fewer than ten may
        // appear.
        for (int i = 0; i < 10; i++)
        {
            float a = (phase + i * 36f + Random.Range(-12f, 12f)) * Mathf.Deg2Rad;
            float dist = Random.Range(18f, Walkable - 14f);
            var p = new Vector3(Mathf.Cos(a) * dist, 0f, Mathf.Sin(a) * dist);
            if (ForestKeepOut.Contains(p, 6f)) continue;
            GreatTree(group, p);
            _greatTrees.Add(p);
            // Reserved so that grid trees and later debris keep away from the great trunk.
            ForestKeepOut.Add(p, 5f);
        }

        float cell = TREE_STEP;
        // round(250 / 7) = 36, giving 36 × 36 candidate cells.
        int cells = Mathf.RoundToInt((HALF * 2f) / cell);
        for (int cx = 0; cx < cells; cx++)
        for (int cz = 0; cz < cells; cz++)
        {
            // Cell centres run from -121.5 to 123.5 with ±2.4 jitter. Points inside the spawn
            // clearing, or beyond 120 (Walkable - 1.5), are dropped.
            float x = -HALF + (cx + 0.5f) * cell + Random.Range(-2.4f, 2.4f);
            float z = -HALF + (cz + 0.5f) * cell + Random.Range(-2.4f, 2.4f);
            var p = new Vector3(x, 0f, z);
            float r = new Vector2(x, z).magnitude;
            if (r < SPAWN_SAFE_RADIUS || r > Walkable - 1.5f) continue;
            // Grid trees skip ruins and great trees, which were reserved earlier.
            if (ForestKeepOut.Contains(p, 2.5f)) continue;
            DeadTree(group, p, false);
            positions.Add(p);
        }

        // Perimeter trees about 2.2 apart: 2π·121.5/2.2 rounds to 347. The radius jitter of -0.8
        // to +1.5 keeps them between 120.7 and 123.
        int ring = Mathf.RoundToInt(2f * Mathf.PI * Walkable / 2.2f);
        for (int i = 0; i < ring; i++)
        {
            float a = i * 2f * Mathf.PI / ring;
            float r = Walkable + Random.Range(-0.8f, 1.5f);
            var p = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
            DeadTree(group, p, true);
        }

        return positions;
    }

    /// <summary>
    /// Builds one dead tree from cubes: a solid trunk tagged Tree, two to four collider-less
    /// branches and, 65% of the time, a flat canopy. Perimeter trees also get PerimeterTree on the
    /// trunk.
    /// </summary>
    internal static void DeadTree(Transform parent, Vector3 pos, bool perimeter)
    {
        var t = new GameObject(perimeter ? "EdgeTree" : "DeadTree").transform;
        t.SetParent(parent);
        t.position = pos;
        // Tilts up to 4° on X and Z, with any yaw.
        t.rotation = Quaternion.Euler(Random.Range(-4f, 4f), Random.Range(0f, 360f), Random.Range(-4f, 4f));

        float height = Random.Range(6f, 10f);
        float girth = Random.Range(0.35f, 0.65f);
        // Integer range -2..2, so the bark shifts by -0.02 to +0.02 on every channel.
        float shade = Random.Range(-2, 3) * 0.01f;
        Color barkC = new(Bark.r + shade, Bark.g + shade, Bark.b + shade);
        // The trunk is 2 × girth wide (0.7 to 1.3) and centred at half height, so it stands on y
        // 0.
        var trunk = Box(t, "Trunk", new Vector3(0f, height * 0.5f, 0f), new Vector3(girth * 2f, height, girth * 2f), Vector3.zero, barkC, true);
        trunk.tag = "Tree";
        if (perimeter) trunk.AddComponent<PerimeterTree>();

        int branches = Random.Range(2, 5);
        for (int b = 0; b < branches; b++)
        {
            float y = Random.Range(height * 0.45f, height * 0.9f);
            float len = Random.Range(1.4f, 3.2f);
            float yaw = Random.Range(0f, 360f);
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
            var branch = Box(t, "Branch",
                new Vector3(0f, y, 0f) + dir * len * 0.45f + Vector3.up * len * 0.25f,
                new Vector3(len, girth * 0.4f, girth * 0.4f),
                new Vector3(0f, yaw, Random.Range(20f, 40f)), barkC, false);
            branch.GetComponent<MeshRenderer>().drawDistance = CROWN_DRAW;
        }

        if (Random.value < 0.65f)
        {
            float w = Random.Range(3f, 5.5f);
            var canopy = Box(t, "DeadCanopy", new Vector3(0f, height + 0.3f, 0f),
                new Vector3(w, Random.Range(0.8f, 1.6f), w),
                new Vector3(0f, Random.Range(0f, 90f), 0f), DeadCanopy, false);
            canopy.GetComponent<MeshRenderer>().drawDistance = CROWN_DRAW;
        }
    }

    /// <summary>
    /// Builds a great tree: a 2.4-wide solid trunk 12 to 15 high, seven roots, six branches and a 9
    /// × 9 canopy. Only the trunk keeps a collider.
    /// </summary>
    private static void GreatTree(Transform parent, Vector3 pos)
    {
        var t = new GameObject("GreatDeadTree").transform;
        t.SetParent(parent);
        t.position = pos;
        float height = Random.Range(12f, 15f);
        var trunk = Box(t, "Trunk", new Vector3(0f, height * 0.5f, 0f), new Vector3(2.4f, height, 2.4f),
            new Vector3(0f, Random.Range(0f, 90f), 0f), Bark, true);
        trunk.tag = "Tree";

        for (int r = 0; r < 7; r++)
        {
            // Seven roots roughly 51.4° apart, each jittered by up to 15°.
            float ang = r * 360f / 7f + Random.Range(-15f, 15f);
            Vector3 dir = Quaternion.Euler(0f, ang, 0f) * Vector3.right;
            float len = Random.Range(2.5f, 4f);
            Box(t, "Root", dir * (1.1f + len * 0.5f) + Vector3.up * 0.2f, new Vector3(len, 0.5f, 0.6f),
                new Vector3(0f, -ang, Random.Range(-8f, -3f)), Bark, false);
        }

        for (int b = 0; b < 6; b++)
        {
            float y = Random.Range(height * 0.5f, height * 0.95f);
            float len = Random.Range(3f, 5.5f);
            float yaw = Random.Range(0f, 360f);
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
            Box(t, "Branch",
                new Vector3(0f, y, 0f) + dir * len * 0.45f + Vector3.up * len * 0.25f,
                new Vector3(len, 0.5f, 0.5f),
                new Vector3(0f, yaw, Random.Range(20f, 40f)), Bark, false);
        }

        Box(t, "DeadCanopy", new Vector3(0f, height + 0.5f, 0f), new Vector3(9f, 2f, 9f), Vector3.zero, DeadCanopy, false);
    }

    /// <summary>
    /// Creates a tinted unit cube in parent's local space and removes its collider when solid is
    /// false. Destroy is deferred to the end of the frame, so that collider still exists for the
    /// rest of this Start.
    /// </summary>
    private static GameObject Box(Transform parent, string name, Vector3 local, Vector3 scale, Vector3 euler,
        Color colour, bool solid)
    {
        var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        body.name = name;
        body.transform.SetParent(parent, false);
        body.transform.localPosition = local;
        body.transform.localRotation = Quaternion.Euler(euler);
        body.transform.localScale = scale;
        body.GetComponent<MeshRenderer>().material.color = colour;

        if (!solid)
            Destroy(body.GetComponent<Collider>());
        return body;
    }

    /// <summary>
    /// Builds an invisible ring of 6-high box colliders at radius Walkable, each with
    /// PerimeterTree. round(763.4/2.9) gives 263 segments, each 2.90 × 1.15 = 3.34 wide, so
    /// neighbours overlap.
    /// </summary>
    private void BuildBoundary()
    {
        int segments = Mathf.RoundToInt(2f * Mathf.PI * Walkable / 2.9f);
        float seg = 2f * Mathf.PI * Walkable / segments * 1.15f;
        var wall = new GameObject("BoundaryWall").transform;
        wall.SetParent(transform);
        for (int s = 0; s < segments; s++)
        {
            float a = s * 2f * Mathf.PI / segments;
            var b = new GameObject("Segment");
            b.transform.SetParent(wall, false);
            b.transform.position = new Vector3(Mathf.Cos(a) * Walkable, 3f, Mathf.Sin(a) * Walkable);
            // Faces the centre so each box's width runs along the circle.
            b.transform.rotation = Quaternion.LookRotation(new Vector3(-Mathf.Cos(a), 0f, -Mathf.Sin(a)));
            b.AddComponent<BoxCollider>().size = new Vector3(seg, 6f, 1.2f);
            b.AddComponent<PerimeterTree>();
        }
    }

    /// <summary>
    /// Within radius 122 and above y -2 nothing is moved, and a position inside 120.5 and above
    /// -0.5 is recorded as the return point. Anywhere else, outside or fallen below -2, the player
    /// is sent back to the last recorded point, or to (0, 0.1, 0) if there is none.
    /// </summary>
    private void Update()
    {
        if (_playerT == null)
        {
            var ps = GameObject.FindGameObjectWithTag("Player");
            if (ps == null) return;
            _playerT = ps.transform;
        }

        Vector3 p = _playerT.position;
        float dist = new Vector2(p.x, p.z).magnitude;
        float limit = Walkable - 1f;

        // The band from 120.5 to 122 is tolerated but never recorded, so the return point always
        // lies at least 1 inside the wall radius.
        if (dist <= limit + 1.5f && p.y >= -2f)
        {
            if (dist < limit && p.y > -0.5f) { _lastSafe = p; _haveSafe = true; }
            return;
        }

        Vector3 back = _haveSafe ? _lastSafe : new Vector3(0f, 0.1f, 0f);
        var cc = _playerT.GetComponent<CharacterController>();
        // CharacterController would overwrite a direct position change, so it is disabled around
        // the move.
        if (cc != null) cc.enabled = false;
        _playerT.position = back;
        if (cc != null) cc.enabled = true;
        Debug.Log($"[EVIL] player was outside the forest at {p}; returned to {back}");
    }

    private void BuildGroundDetail(List<Vector3> trees)
    {
        var detail = new GameObject("GroundDetail").transform;
        detail.SetParent(transform);

        // The bone count scales with area: π·121.5²/300 ≈ 154.6, rounded to 155 attempts.
        int count = Mathf.RoundToInt(Mathf.PI * Walkable * Walkable / 300f);
        // Alternate attempts go to the Bones and Bones2 models.
        var bones = new List<Models.Placement>[2] { new(), new() };
        for (int i = 0; i < count; i++)
        {
            var p = RandomPoint(3f);
            if (p == null) continue;
            float s = Random.Range(0.5f, 0.9f);
            bones[i % 2].Add(new Models.Placement(p.Value, Random.Range(0f, 360f), new Vector3(s, s, s)));
            // The patch is kept for its Bones surface, but its renderer is turned off; the batched
            // models are what show.
            GroundSurface.CreatePatch(detail, "BonePatch", p.Value, 0.5f + 0.5f * s, BoneTint, SurfaceType.Bones)
                .GetComponent<MeshRenderer>().enabled = false;
        }
        BatchByArea("Bones", detail, bones[0], BoneTint);
        BatchByArea("Bones2", detail, bones[1], BoneTint);

        ScatterRemains(detail);

        // Five rock models, 40 attempts each.
        for (int k = 1; k <= 5; k++)
        {
            var stone = new List<Models.Placement>();
            for (int i = 0; i < 40; i++)
            {
                var p = RandomPoint(2f);
                if (p == null) continue;
                float s = Random.Range(0.4f, 0.8f);
                stone.Add(new Models.Placement(p.Value, Random.Range(0f, 360f), new Vector3(s, s, s)));
            }
            BatchByArea("Rock" + k, detail, stone, StoneTint);
        }

        // The loop bound is called again on each pass; RandomPoint(4) keeps boulders further from
        // the keep-out zones.
        for (int i = 0; i < ForestScale.Count(16, HALF); i++)
        {
            var p = RandomPoint(4f);
            if (p == null) continue;
            float s = Random.Range(1.6f, 2.6f);
            var root = new GameObject("Boulder").transform;
            root.SetParent(detail);
            root.position = p.Value;
            // The boulder collider is 0.9 × 0.45 × 0.9 of the scale, with a rock patch sized 0.6·s
            // + 1 beneath it.
            SolidModel(root, "Rock" + Random.Range(1, 6), Vector3.zero, Random.Range(0f, 360f), s, StoneTint,
                new Vector3(0.9f * s, 0.45f * s, 0.9f * s));
            GroundSurface.CreatePatch(detail, "RockPatch_BoulderBase", p.Value, s * 0.6f + 1f, RockColor, SurfaceType.Rocks);
        }

        for (int i = 0; i < ForestScale.Count(30, HALF); i++)
        {
            var p = RandomPoint(2f);
            if (p == null) continue;
            GroundSurface.CreatePatch(detail, "BrushPatch", p.Value, Random.Range(0.9f, 1.6f), new Color(0.12f, 0.10f, 0.07f),
                SurfaceType.DeadBrush);
        }
    }

    /// <summary>
    /// Splits placements into 24-unit square cells and makes one Models.Batch per cell, with
    /// positions stored relative to the cell centre. For example, x = -5 gives floor(-0.21) = -1,
    /// so anchor x = -12 and local x = 7.
    /// </summary>
    private static void BatchByArea(string model, Transform parent, List<Models.Placement> all,
        Color tint)
    {
        var cells = new Dictionary<(int, int), List<Models.Placement>>();
        foreach (var pl in all)
        {
            var key = (Mathf.FloorToInt(pl.Pos.x / BATCH_AREA), Mathf.FloorToInt(pl.Pos.z / BATCH_AREA));
            if (!cells.TryGetValue(key, out var list)) cells[key] = list = new List<Models.Placement>();
            list.Add(pl);
        }
        foreach (var kv in cells)
        {
            Vector3 anchor = new((kv.Key.Item1 + 0.5f) * BATCH_AREA, 0f, (kv.Key.Item2 + 0.5f) * BATCH_AREA);
            var local = new List<Models.Placement>(kv.Value.Count);
            foreach (var pl in kv.Value) local.Add(new Models.Placement(pl.Pos - anchor, pl.Yaw, pl.Scale));
            var batch = Models.Batch(model, parent, local, tint, false);
            // A null batch is skipped; otherwise the batch is moved to the anchor in parent space.
            if (batch != null) batch.transform.localPosition = anchor;
        }
    }

    /// <summary>
    /// Scatters 30 fallen bodies, 60 lone bones and six dead skeletons. The log counts only what
    /// was placed, and parts adds up the piece counts that Remains returns.
    /// </summary>
    private static void ScatterRemains(Transform detail)
    {
        int parts = 0, bodies = 0, skeletons = 0;
        var group = new GameObject("Remains").transform;
        group.SetParent(detail, false);

        for (int i = 0; i < REMAINS_BODIES; i++)
        {
            var p = RandomPoint(3f);
            if (p == null) continue;
            parts += Remains.Body(group, p.Value, Random.Range(0f, 360f), BoneTint, Random.Range(0.9f, 1.1f));
            bodies++;
            GroundSurface.CreatePatch(detail, "BonePatch", p.Value, 0.9f, BoneTint, SurfaceType.Bones)
                .GetComponent<MeshRenderer>().enabled = false;
        }

        for (int i = 0; i < REMAINS_LONE; i++)
        {
            var p = RandomPoint(2f);
            if (p == null) continue;
            parts += Remains.Lone(group, p.Value, BoneTint);
        }

        for (int i = 0; i < DEAD_SKELETONS; i++)
        {
            var p = RandomPoint(3f);
            if (p == null) continue;
            var node = new GameObject("DeadSkeleton_" + i);
            node.transform.SetParent(group, false);
            node.transform.localPosition = p.Value;
            node.transform.localRotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            // Even indices use Skeleton_A, odd indices use Skeleton_B.
            var model = AnimatedModel.Build(node,
                "Creatures/Bestiary/Skeleton_" + (i % 2 == 0 ? "A" : "B") + ".glb",
                null, false, MonsterLook.Anims, 180f);
            // If the model cannot be built, the empty node is destroyed and no patch is made.
            if (model == null) { Destroy(node); continue; }
            model.SetScale(1.05f);
            model.OneShot("Death01", 0f, 4.0f, true);
            GroundSurface.CreatePatch(detail, "BonePatch", p.Value, 1.0f, BoneTint, SurfaceType.Bones)
                .GetComponent<MeshRenderer>().enabled = false;
            skeletons++;
        }

        Debug.Log($"[EVIL] remains: {bodies} fallen bodies, {parts} bone pieces, {skeletons} dead skeletons");
    }

    /// <summary>
    /// Tries up to ten points uniform in a disc of radius 118.5, rejecting any within 6 of the
    /// centre or caught by ForestKeepOut with margin clear. Returns null after ten failures, and
    /// callers skip that attempt.
    /// </summary>
    private static Vector3? RandomPoint(float clear)
    {
        for (int i = 0; i < 10; i++)
        {
            Vector2 v = Random.insideUnitCircle * (Walkable - 3f);
            var p = new Vector3(v.x, 0f, v.y);
            if (v.magnitude < 6f) continue;
            if (ForestKeepOut.Contains(p, clear)) continue;
            return p;
        }
        return null;
    }

    private void BuildFloorMap()
    {
        // Pushes pending transform changes to the physics engine before GroundMap.Build runs.
        Physics.SyncTransforms(); // force physics sync
        // The first lambda forces cells within 9 of the centre to DeadLeaves; the second is true
        // for cells within Walkable + 4 (125.5).
        GroundMap.Build(HALF, CELL, Shares,
            c => c.magnitude < 9f ? SurfaceType.DeadLeaves : (SurfaceType?)null,
            c => c.magnitude < Walkable + 4f);

        var tiles = new GameObject("GroundTiles").transform;
        tiles.SetParent(transform);
        for (int x = 0; x < GroundMap.Size; x++)
        for (int z = 0; z < GroundMap.Size; z++)
        {
            var s = GroundMap.Cell(x, z);
            var c = GroundMap.CellCentre(x, z);
            // Tiles are drawn only up to Walkable + CELL = 129.5, a little past the wall.
            if (c.magnitude > Walkable + CELL) continue;
            // Rocks and Mud get their own colours; any other surface uses LeafColor.
            Color tint = s == SurfaceType.Rocks ? RockColor : s == SurfaceType.Mud ? MudColor : LeafColor;
            // -1..1 times 0.012 gives a slight tile-to-tile variation.
            float shade = Random.Range(-1, 2) * 0.012f;
            // Thin 0.04 tiles centred at 0.02 sit on the ground's top face; CellCentre's y is used
            // as world z.
            Box(tiles, "Tile_" + s,
                new Vector3(c.x, 0.02f, c.y), new Vector3(CELL, 0.04f, CELL), Vector3.zero,
                new Color(tint.r + shade, tint.g + shade, tint.b + shade), false);
        }
    }

    /// <summary>
    /// Sets global lighting for a near-dark forest: flat dim ambient light, dense
    /// exponential-squared fog, and a faint shadowless Sun when an object named Sun has a Light. It
    /// also gives the main camera a matching solid background and adds a point light with range 9
    /// above the player.
    /// </summary>
    internal static void ApplyAtmosphere()
    {
        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
        RenderSettings.ambientLight = new Color(0.05f, 0.05f, 0.065f);
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.ExponentialSquared;
        RenderSettings.fogColor = new Color(0.02f, 0.02f, 0.025f);
        RenderSettings.fogDensity = 0.10f;
        RenderSettings.drawDistance = FAR_DRAW;

        var sunObj = GameObject.Find("Sun");
        var sun = sunObj != null ? sunObj.GetComponent<Light>() : null;
        if (sun != null)
        {
            sun.color = new Color(0.55f, 0.60f, 0.70f);
            sun.intensity = 0.06f;
            sun.shadows = LightShadows.None;
            sunObj.transform.rotation = Quaternion.Euler(70f, 30f, 0f);
        }

        var cam = Camera.main;
        if (cam != null)
        {
            cam.clearFlags = CameraClearFlags.Color;
            cam.backgroundColor = new Color(0.02f, 0.02f, 0.025f);
        }

        // Called from Start, so the glow is added only if a Player-tagged object exists at that
        // moment; it is parented 3 above the player so it follows them.
        var player = GameObject.FindGameObjectWithTag("Player");
        if (player != null)
        {
            var sight = new GameObject("DimSight");
            sight.transform.SetParent(player.transform, false);
            sight.transform.localPosition = new Vector3(0f, 3f, 0f);
            var glow = sight.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.55f, 0.60f, 0.75f);
            glow.intensity = 0.6f;
            glow.range = 9f;
        }
    }
}
