using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;
using UnityEngine;
namespace PathwayToMiririx.Scenes;

/// <summary>The battle village: granaries, a farm in the open, a mill
/// wheel at the stream, the village fire, a pen behind fences, a ring
/// of trees holding it in the forest. The east and west villages differ
/// only by their seed and their mirroring.</summary>
public sealed class BattleVillageController : MonoBehaviour
{
    const float FENCE = 45, CLEARING = 120;
    ZoneKit _k = null!;

    /// <summary>
    /// Any zone other than the west village is forced to the east village, so a stray value still
    /// gets a valid layout.
    /// </summary>
    void Start()
    {
        bool west = MiririxBattle.Zone == BattleZone.WestVillage;
        if (!west && MiririxBattle.Zone != BattleZone.EastVillage)
            MiririxBattle.Zone = BattleZone.EastVillage;
        // The sign must be set before Build and Sounds, since M reads it: +1 builds east, -1
        // mirrors everything to the west.
        _s = west ? -1f : 1f;
        _k = new ZoneKit(new GameObject("BattleVillage").transform);
        MiririxBattle.EnterZone(MiririxBattle.Zone,
            west ? "The west village" : "The east village", Vector3.zero, CLEARING + 5);
        Footsteps.DefaultSurfaceOverride = null;
        ZoneKit.Atmosphere(new Color(.27f, .27f, .26f), new Color(.17f, .18f, .15f),
            .012f, new Color(.75f, .68f, .55f), .5f);
        // Every layout draw comes from this seed in call order, so adding or reordering an R call
        // reshuffles trees, stakes and huts.
        Build(west ? 20261029 : 20261028);
        // A forest village at night: distant hills hold the horizon.
        Landscape.Build(transform, Landscape.Style.RollingHills, 210f,
            west ? 20261029 : 20261028, true);
        Sounds();
        // The player starts on the path outside the gate.
        GameObject? player = GameObject.FindGameObjectWithTag("Player");
        if (player != null)
            CastleHunt.Place(player.transform, new Vector3(-_s * 85f, 1f, 0f),
                west ? 270f : 90f);
        StartCoroutine(ZoneKit.Say(west
            ? "The west village. Its gate lies straight ahead."
            : "The east village. Its gate lies straight ahead."));
        BattleDirector.Attach(gameObject);
    }

    float _s;

    // Authored on the +x side; the west village is built mirrored.
    Vector3 M(float x, float z) => new(x * _s, 0, z);

    void Build(int seed)
    {
        var k = _k; var r = new System.Random(seed);
        // Uniform in [a, b).
        float R(float a, float b) => a + (float)r.NextDouble() * (b - a);
        // Ground, trampled dark, kept as forest floor.
        GroundLook.Keep(k.Block("Ground", new Vector3(0, -.25f, 0),
            new Vector3(360, .5f, 360), new Color(.22f, .20f, .15f), true),
            GroundLook.Kind.ForestFloor, 2.4f, 0);
        k.Ring(Vector3.zero, CLEARING, 48);
        // Trees stand in the forest, outside the clearing.
        for (int i = 0; i < 200; i++)
        {
            // A radius of 122 to 165 keeps every tree outside the 120 clearing.
            float a = R(0, 6.2831855f), d = R(122, 165);
            var p = new Vector3(Mathf.Sin(a) * d, 0, Mathf.Cos(a) * d);
            float h = R(9, 16);
            k.Cylinder("Trunk", p + Vector3.up * h * .5f,
                new Vector3(.7f, h * .5f, .7f), new Color(.2f, .15f, .11f), false);
            var crown = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            crown.name = "Crown"; crown.transform.SetParent(k.Root, false);
            crown.transform.position = p + Vector3.up * (h + 1);
            float w = R(5, 8); crown.transform.localScale = new Vector3(w, w * .8f, w);
            crown.GetComponent<MeshRenderer>().material.color = new Color(.12f, .17f, .10f) * R(.8f, 1.15f);
            // Only the trunk blocks movement; the crown is visual.
            Destroy(crown.GetComponent<Collider>());
        }
        // The stockade: a stake every .8 along the circle, open at the
        // gate, which faces the path.
        float gateAng = Mathf.Atan2(-_s, 0);
        // 2π·45/.8 ≈ 353.4, so 353 stakes about .8 apart.
        int steps = Mathf.RoundToInt(Mathf.PI * 2f * FENCE / .8f);
        for (int i = 0; i < steps; i++)
        {
            float a = i * Mathf.PI * 2f / steps;
            // Stakes within 6° of the gate are skipped, a gap of about 9.4 at radius 45.
            if (Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg,
                gateAng * Mathf.Rad2Deg)) < 6) continue;
            float h = R(2.2f, 2.9f);
            k.Cylinder("Stake", new Vector3(Mathf.Sin(a) * FENCE,
                h * .5f, Mathf.Cos(a) * FENCE), new Vector3(.22f, h * .5f, .22f),
                ZoneKit.Wood * R(.85f, 1.15f), false);
        }
        // The stockade's wall segments, open at the gate.
        for (int i = 0; i < 64; i++)
        {
            float a = i * Mathf.PI * 2f / 64;
            float a2 = (i + 1) * Mathf.PI * 2f / 64;
            // Tested at the segment's midpoint: each segment spans 5.625°, so the two segments
            // astride the gate are dropped.
            if (Mathf.Abs(Mathf.DeltaAngle((a + a2) * .5f * Mathf.Rad2Deg,
                gateAng * Mathf.Rad2Deg)) < 6) continue;
            k.Wall(new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * FENCE,
                new Vector3(Mathf.Sin(a2), 0, Mathf.Cos(a2)) * FENCE, 3f);
        }
        k.Place("The village gate.", "gate", PlaceTier.Vital, M(-FENCE, 0f), 6f, 9f);
        // 75 long centred at 82.5, so it runs from the stockade at 45 to the clearing edge at 120.
        k.Block("Path", M(-82.5f, 0), new Vector3(75, .02f, 5), new Color(.28f, .24f, .19f), false);
        // The village fire, a bonfire in the middle of the village.
        var fire = new GameObject("VillageFire"); fire.transform.SetParent(k.Root, false);
        if (Resources.Load<Material>("Visual/VillageGlow") is { } glow)
            ForestVillages.Bonfire(fire.transform, glow);
        k.FireLight(new Vector3(0, 3, 0), 22);
        k.Place("The village fire.", "fire", PlaceTier.HomesTrade, Vector3.zero, 5f, 8f);
        // Granaries north and south of the fire.
        var granary = new Color(.36f, .29f, .20f);
        k.Building("The village's north granary.", "granary", PlaceTier.Vital,
            M(0, 31), new Vector3(12, 7, 10), Vector3.back, granary, ZoneKit.Thatch);
        k.Building("The village's south granary.", "granary", PlaceTier.Vital,
            M(0, -31), new Vector3(12, 7, 10), Vector3.forward, granary, ZoneKit.Thatch);
        // The well beside the fire.
        k.Cylinder("Well", M(13, 12) + Vector3.up * .5f,
            new Vector3(2.4f, .5f, 2.4f), ZoneKit.Stone, true);
        k.Place("The village well.", "well", PlaceTier.Vital, M(13, 12), 4f, 5f);
        // Huts scattered around the fire, kept apart from each other
        // and from the landmarks.
        var huts = new System.Collections.Generic.List<Vector3> {
            M(0, 31), M(0, -31), M(13, 12), M(-FENCE, 0), M(-25, 0), Vector3.zero };
        var smoke = Resources.Load<Material>("Visual/VillageSmoke");
        int built = 0;
        // The attempt cap ends the loop even if 14 huts never fit.
        for (int i = 0; i < 400 && built < 14; i++)
        {
            // 13 to 37 from the centre keeps huts clear of the fire and inside the 45 stockade.
            float a = R(0, 6.2831855f), d = R(13, 37);
            var p = new Vector3(Mathf.Sin(a) * d, 0, Mathf.Cos(a) * d);
            bool clear = true;
            foreach (var h in huts) if (Vector3.Distance(p, h) < 10) { clear = false; break; }
            if (!clear) continue;
            huts.Add(p);
            // A hut from the forest village kit.
            var go = new GameObject("HutSite");
            go.transform.SetParent(k.Root, false);
            float half = R(2.4f, 3.2f);
            ForestVillages.BuildHut(go.transform, p, half, R(2.2f, 2.8f));
            // Its core as a collider only.
            k.Cylinder("HutWall", p + Vector3.up * 1.2f,
                new Vector3(half * 2, 1.2f, half * 2), ZoneKit.Wood, true)
                .GetComponent<MeshRenderer>().enabled = false;
            // Only the first three huts smoke.
            if (smoke != null && built < 3) ForestVillages.Smoke(go.transform,
                p + Vector3.up * 4, smoke);
            built++;
        }
        // The farm, in the open: three fields between fences, and a pen.
        for (int i = 0; i < 3; i++)
            k.Block("Field", M(-30 + i * 22f, 78) + Vector3.up * .015f,
                new Vector3(19, .03f, 32),
                new Color(.30f, .24f, .15f) * (.9f + .1f * i), false);
        for (float fx = -42; fx <= 42; fx += 3)
        {
            k.Block("FencePost", M(fx, 60) + Vector3.up * .6f, new Vector3(.15f, 1.2f, .15f), ZoneKit.Wood, false);
            k.Block("FencePost", M(fx, 96) + Vector3.up * .6f, new Vector3(.15f, 1.2f, .15f), ZoneKit.Wood, false);
        }
        k.Block("Pen", M(32, 66) + Vector3.up * .6f, new Vector3(12, 1.2f, 8), ZoneKit.Wood * .9f, true);
        k.Place("The farm.", "farm", PlaceTier.Land, M(0, 60), 8f, 12f);
        // The stream and its mill wheel, on the side away from the gate.
        k.Block("Stream", M(84, 0) + Vector3.up * .015f, new Vector3(8, .02f, 240), ZoneKit.Water, false);
        // A 4-high barrier at x = 80, between the mill at 70 and the stream at 84, spanning the
        // whole clearing.
        k.Wall(M(80, -CLEARING), M(80, CLEARING), 4f);
        k.Building("The mill.", "mill", PlaceTier.HomesTrade,
            M(70, -20), new Vector3(10, 8, 10), new Vector3(-_s, 0, 0),
            new Color(.40f, .36f, .31f), ZoneKit.Roof);
        GameObject wheel = k.Cylinder("MillWheel", M(76, -20) + Vector3.up * 3,
            new Vector3(6, .4f, 6), ZoneKit.Wood, false);
        // Lays the cylinder on its side so its local up is the horizontal axle WheelTurn spins
        // around.
        wheel.transform.rotation = Quaternion.Euler(0, 0, 90);
        wheel.AddComponent<WheelTurn>();
    }

    void Sounds()
    {
        var root = _k.Root;
        PlaceSound.Loop(root, "VillageFire", ZoneKit.Clip("Audio/Ambiance/Battle/Fire_Crackle"),
            new Vector3(0, 1, 0), .5f, 3, 90, "SFX");
        var creak = ZoneKit.Clip("Audio/Ambiance/Battle/Granary_Creak");
        // Seven units from each granary's centre toward the fire, the side each one faces.
        PlaceSound.Loop(root, "GranaryCreak", creak, M(0, 24) + Vector3.up * 1.5f, .45f, 3, 80, "SFX");
        PlaceSound.Loop(root, "GranaryCreak", creak, M(0, -24) + Vector3.up * 1.5f, .45f, 3, 80, "SFX");
        PlaceSound.Loop(root, "Well", ZoneKit.Clip("Audio/Ambiance/Stream_Left"),
            M(13, 12) + Vector3.up, .3f, 2, 30, "Environment");
        PlaceSound.Loop(root, "Farm", ZoneKit.Clip("Audio/Ambiance/Villages/Village_Life_1"),
            M(10, 75) + Vector3.up * 1.5f, .5f, 6, 130, "Environment");
        PlaceSound.Loop(root, "MillWheel", ZoneKit.Clip("Audio/Ambiance/Battle/Mill_Wheel"),
            M(76, -20) + Vector3.up * 2, .55f, 4, 110, "SFX");
        PlaceSound.Loop(root, "Stream", ZoneKit.Clip("Audio/Ambiance/Stream_Right"),
            M(84, 50), .4f, 5, 90, "Environment");
        PlaceSound.Loop(root, "Stream", ZoneKit.Clip("Audio/Ambiance/Stream_Left"),
            M(84, -70), .4f, 5, 90, "Environment");
        PlaceSound.Loop(root, "Canopy", ZoneKit.Clip("Audio/Ambiance/Light Rustling wind, and distant birds from above"),
            new Vector3(0, 25, 0), .25f, 60, 300, "Environment");
    }
}
sealed class WheelTurn : MonoBehaviour
{
    /// <summary>
    /// 40° a second about the local up axis, the axle after the 90° roll.
    /// </summary>
    void Update() => transform.Rotate(Vector3.up, 40 * Time.deltaTime, Space.Self);
}
