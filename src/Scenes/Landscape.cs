/*
 * Builds the distant scenery around a hub as up to three vertex-coloured meshes under one parent:
 * a procedural height ring, an optional batch of placed hill models, and an optional ring of cliff
 * faces. Build picks a Params set for the style and seed, samples its Height function on a polar
 * grid and colours each vertex through Shade. It then hands the same Params to PlacePackHills,
 * which takes positions from Plan, pushes each model out of the KeepOut boxes and colours it
 * through ShadeNormal. CliffRing is called separately and rebuilds the same Params only for their
 * sun direction and fog colour. KeepOut is shared static state and must be filled before Build for
 * it to affect pack hills.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PathwayToMiririx.Scenes;

/// The hub's distant terrain: a vertex-coloured ring mesh of hills or mountains around the town,
/// optionally dressed with pack hills built from the game's own models, plus an optional ring of
/// cliff faces. All of it is shadowless and shaded per vertex against a fixed sun, with haze
/// towards the fog colour further out.
public static class Landscape
{
    /// <summary>
    /// Chooses between HillParams and MountainParams, and in Plan between the two placement lists.
    /// </summary>
    public enum Style
    {
        RollingHills,
        DeadMountains,
    }

    private const int ANGULAR = 160;   ///< segments around — 2.25°
    /// <summary>
    /// Number of rings from Inner to Outer inclusive: ring 0 sits exactly on Inner and ring 15 on
    /// Outer.
    /// </summary>
    private const int RADIAL = 16;
    /// <summary>
    /// Multiplies the final output of both Height functions, so the profile amplitudes in
    /// HillParams and MountainParams are unscaled.
    /// </summary>
    private const float SKIRT = 0.55f; ///< overall height scale
    /// <summary>
    /// Inner radius that the fixed Plan radii assume; PlacePackHills adds any excess of Inner over
    /// it to every placement radius.
    /// </summary>
    private const float DESIGN_INNER = 150f;

    /// <summary>
    /// Returns the ring node. When requested, the pack hills become a child of that node rather
    /// than of parent.
    /// </summary>
    public static GameObject Build(Transform parent, Style style, float innerRadius, int seed, bool packHills = true)
    {
        var P = style == Style.RollingHills ? HillParams(innerRadius, seed) : MountainParams(innerRadius, seed);
        // With the -landscapetest command-line argument the palette turns magenta and haze is
        // switched off. P is a fresh instance per call, so this change stays inside this build.
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "-landscapetest") >= 0) // magenta
        {
            P.Shadow = new Color(0.6f, 0, 0.6f); P.Lit = new Color(1, 0, 1); P.Crest = new Color(1, 0.6f, 1); P.HazeNear = 0; P.HazeFar = 0;
        }
        var mesh = new Mesh
        {
            name = style == Style.RollingHills ? "Hills" : "Mountains",
        };

        // Vertex index is ring * ANGULAR + segment, a layout the triangle loop below relies on; 16
        // * 160 = 2560 vertices.
        var vertices = new Vector3[RADIAL * ANGULAR];
        var colors = new Color[vertices.Length];
        for (int r = 0; r < RADIAL; r++)
        {
            // Example: with Inner 150 and the hill Outer of 430, rings are 280 / 15 ≈ 18.7 m
            // apart.
            float radius = P.Inner + (P.Outer - P.Inner) * r / (RADIAL - 1);
            for (int a = 0; a < ANGULAR; a++)
            {
                // The angle runs from +x towards +z, matching the x = cos, z = sin placement
                // below.
                float th = a * (2 * Mathf.PI / ANGULAR);
                float h = P.Height(th, radius);

                vertices[r * ANGULAR + a] = new Vector3(Mathf.Cos(th) * radius, h, Mathf.Sin(th) * radius);
                colors[r * ANGULAR + a] = Shade(P, th, radius, h);
            }
        }

        // Each quad between ring r and r + 1 gives two triangles. The modulo wraps the last
        // segment to segment 0, closing the ring, while the inner and outer edges stay open; 15 *
        // 160 * 6 = 14400 indices.
        var triangles = new int[(RADIAL - 1) * ANGULAR * 6];
        int t = 0;
        for (int r = 0; r < RADIAL - 1; r++)
        {
            for (int a = 0; a < ANGULAR; a++)
            {
                int i = r * ANGULAR + a;
                int j = r * ANGULAR + (a + 1) % ANGULAR;
                int k = i + ANGULAR;
                int l = j + ANGULAR;

                // The order (i, k, j), (j, k, l) sets each triangle's facing; reversing it flips
                // which side is front.
                triangles[t++] = i; triangles[t++] = k; triangles[t++] = j;
                triangles[t++] = j; triangles[t++] = k; triangles[t++] = l;
            }
        }

        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.SetColors(new List<Color>(colors));

        var node = new GameObject(mesh.name);
        node.transform.SetParent(parent, false);
        node.transform.localPosition = Vector3.zero;
        node.AddComponent<MeshFilter>().mesh = mesh;

        var render = node.AddComponent<MeshRenderer>();
        render.sharedMaterial = Resources.Load<Material>("Visual/DistantLand");
        render.shadowCastingMode = ShadowCastingMode.Off;
        render.receiveShadows = false;
        render.drawDistance = -1;

        // The logged crest figure is Params.Peak, the crest-colour reference height, not a
        // measured maximum of the mesh.
        Debug.Log("[LANDSCAPE] "+mesh.name+": ring "+P.Inner.ToString("0")+".."+P.Outer.ToString("0")+" m, "+vertices.Length+" vertices, crest up to "+P.Peak.ToString("0")+" m");

        if (packHills)
        {
            PlacePackHills(node.transform, P, style, seed);
        }
        return node;
    }

    /// <summary>
    /// Merges cliff models spaced around a circle of radius ringR into one mesh, scaled so a face
    /// is about height tall. The cliff palette is fixed. If the first model can't be loaded, it
    /// logs a warning and builds nothing.
    /// </summary>
    public static void CliffRing(Transform parent, Style style, float innerRadius, int seed, float ringR, float height)
    {
        var P = style == Style.RollingHills ? HillParams(innerRadius, seed) : MountainParams(innerRadius, seed);
        var names = new[] { "HayqArt/SM_Cliff_02", "HayqArt/SM_Cliff_01" };
        var shapes = new Models.Geometry[2];
        for (int n = 0; n < 2; n++)
        {
            shapes[n] = Models.GetGeometry(names[n]);
        }
        // Only the first model is required; if the second is missing, every face uses the first
        // (see gi below).
        if (shapes[0] == null)
        {
            Debug.LogWarning("[LANDSCAPE] no cliff models");
            return;
        }
        // measure the first model's height and half-width, then scale so a face reaches `height`
        float apexH = 0;
        float extent = 0;
        foreach (var v in shapes[0].Vertices)
        {
            apexH = Mathf.Max(apexH, v.y);
            extent = Mathf.Max(extent, Mathf.Abs(v.x));
        }
        // Example: a model 10 high and 5 to either side, with height 40, gives scale 4 and
        // meanFace 5 * 2 * 4 * 0.78 = 31.2 m. At ringR 300 that is 2π·300 / 31.2 ≈ 60.4, rounded
        // up to 61 faces; the 0.78 makes neighbours overlap.
        float scale = height / apexH;
        float meanFace = extent * 2 * scale * 0.78f; // flush-spacing estimate
        int faces = Mathf.CeilToInt(2 * Mathf.PI * ringR / meanFace);
        // All jitter comes from this stream, so a seed always gives the same layout as long as the
        // loop draws numbers in the same order.
        var rng = new System.Random(seed);
        var vertices = new List<Vector3>();
        var tris = new List<int>();
        var colors = new List<Color>();
        for (int i = 0; i < faces; i++)
        {
            // Uses the second model at i = 2, 7, 12, … whenever it loaded.
            int gi = i % 5 == 2 && shapes[1] != null ? 1 : 0; // every 5th face uses the second model
            var shape = shapes[gi];
            float faceH = 0;
            foreach (var v in shape.Vertices) faceH = Mathf.Max(faceH, v.y);
            // Each face sits in its own slot of 2π / faces, shifted forward by up to 30% of the
            // slot, so faces keep their order around the ring.
            float th = (i + (float)rng.NextDouble() * 0.3f) / faces * 2 * Mathf.PI;
            // The radius is jittered 0 to 6 m outward only, never inside ringR.
            float r = ringR + (float)rng.NextDouble() * 6;
            var pos = new Vector3(Mathf.Cos(th) * r, -0.5f, Mathf.Sin(th) * r);
            // With Unity's Y rotation, a yaw of 90° − θ turns the model's +z onto the outward
            // radial (cos θ, sin θ); ±15° of jitter breaks up the line.
            float yaw = 90 - th * Mathf.Rad2Deg + (float)(rng.NextDouble() * 30 - 15); // facing outward
            // Each face is scaled from its own model's height, so the second model also reaches
            // about height, then varied between 0.85 and 1.3 times that.
            float s = height / faceH * (float)(0.85 + rng.NextDouble() * 0.45);
            var q = Quaternion.Euler(0, yaw, 0);
            int start = vertices.Count;
            var world = new Vector3[shape.Vertices.Length];
            for (int j = 0; j < world.Length; j++) world[j] = pos + q * (shape.Vertices[j] * s);
            // Unnormalised cross products weight each face by its area, giving area-weighted
            // vertex normals once normalised below.
            var normals = new Vector3[world.Length];
            for (int t = 0; t + 2 < shape.Triangles.Length; t += 3)
            {
                int a = shape.Triangles[t];
                int b = shape.Triangles[t + 1];
                int c = shape.Triangles[t + 2];
                var normal = Vector3.Cross(world[b] - world[a], world[c] - world[a]);
                normals[a] += normal;
                normals[b] += normal;
                normals[c] += normal;
            }
            for (int j = 0; j < world.Length; j++)
            {
                vertices.Add(world[j]);
                var nv = normals[j].normalized;
                if (nv.y < 0)
                {
                    // Mirrors a downward normal upward at 30% of its vertical part rather than
                    // leaving it unlit.
                    nv.y = -nv.y * 0.3f; // a downward face still catches some light
                }
                float light = Mathf.Clamp01(Vector3.Dot(nv, P.SunDir));
                var color = Color.Lerp(CliffShadow, CliffLit, light);
                // Brightens towards 1.25 times the lit colour with height, up to half way at 1.3 ×
                // height; every vertex then takes 30% fog.
                color = Color.Lerp(color, CliffLit * 1.25f, Mathf.Clamp01(world[j].y / (height * 1.3f)) * 0.5f);
                color = Color.Lerp(color, P.Fog, 0.3f);
                color.a = 1;
                colors.Add(color);
            }
            // Indices are offset by start because all faces share one growing vertex list.
            foreach (int t in shape.Triangles)
            {
                tris.Add(start + t);
            }
        }
        var mesh = new Mesh { name = "EdgeCliffs" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(tris, 0);
        mesh.SetColors(colors);
        var node = new GameObject("EdgeCliffs");
        node.transform.SetParent(parent, false);
        node.AddComponent<MeshFilter>().mesh = mesh;
        var render = node.AddComponent<MeshRenderer>();
        render.sharedMaterial = Resources.Load<Material>("Visual/DistantLand");
        render.shadowCastingMode = ShadowCastingMode.Off;
        render.receiveShadows = false;
        render.drawDistance = -1;
        Debug.Log("[LANDSCAPE] edge cliffs: "+faces+" rock faces at "+ringR.ToString("0")+" m, "+vertices.Count+" vertices");
    }

    /// <summary>
    /// Cliff palette, the same for both styles.
    /// </summary>
    static readonly Color CliffShadow = new Color(0.03f, 0.032f, 0.036f);
    static readonly Color CliffLit = new Color(0.085f, 0.086f, 0.09f);
    /// <summary>Deliberate gaps for the walls — (min corner, max corner), meters.</summary>
    public static readonly List<(Vector3 MinP, Vector3 MaxP)> KeepOut = new List<(Vector3, Vector3)>();

    /// <summary>
    /// Bearing and Yaw are in degrees; Radius is in metres before the DESIGN_INNER adjustment.
    /// </summary>
    private struct Placement { public string Model; public float Radius, Bearing, Yaw, Scale; }

    /// <summary>
    /// Combines hand-set placements with jittered rings of models for the style. Seeding with seed
    /// * 7 + 3 keeps this stream apart from the Params one. Every draw, including the Yaw of fixed
    /// entries, advances rng, so reordering or inserting entries changes all later placements.
    /// </summary>
    private static List<Placement> Plan(Style style, Params p, int seed)
    {
        var rng = new System.Random(seed * 7 + 3);
        // Uniform value in [a, v).
        float R(float a, float v) => a + (float)rng.NextDouble() * (v - a);
        var list = new List<Placement>();
        if (style == Style.RollingHills)
        {
            list.Add(new Placement { Model = "Hills/HillCenterTower1", Radius = 215, Bearing = 45, Yaw = R(0, 360), Scale = 1.7f });
            list.Add(new Placement { Model = "Hills/HillCenter2", Radius = 185, Bearing = 70, Yaw = R(0, 360), Scale = 1.9f });
            list.Add(new Placement { Model = "Hills/HillBig", Radius = 190, Bearing = 20, Yaw = R(0, 360), Scale = 1.8f });
            string[] hillNames = { "Hills/Hill1", "Hills/Hill2", "Hills/Hill3", "Hills/Hill4", "Hills/Hill5", "Hills/Hill6", "Hills/Hill7", "Hills/Hill8", "Hills/Hill9", "Hills/HillCenter1" };
            // Bearings run from 100° to below 380°, so after wrapping the loop also covers 0–20°.
            for (float bearing = 100; bearing < 380; bearing += R(24, 34))
            {
                // Skips bearings between 285° and 345°.
                if (Mathf.Abs(Mathf.DeltaAngle(bearing, 315)) < 30)
                {
                    continue; // leave the sector around 315° open
                }
                // hills facing the south side come out smaller
                float front = Mathf.Cos((bearing - 180f) * Mathf.Deg2Rad);
                // front is 1 at 180° and zero or negative from 270° round to 90°, so hills at 180°
                // get 1.3–2.0 instead of 1.7–2.4.
                float scale = R(1.7f, 2.4f) - 0.4f * Mathf.Max(0, front);
                list.Add(new Placement { Model = hillNames[rng.Next(hillNames.Length)], Radius = R(170, 250), Bearing = bearing, Yaw = R(0, 360), Scale = scale });
            }
            list.Add(new Placement { Model = "Hills/Hill", Radius = 400, Bearing = 350, Yaw = R(0, 360), Scale = 1.100f });
            list.Add(new Placement { Model = "Hills/Hill", Radius = 410, Bearing = 230, Yaw = R(0, 360), Scale = 1.0f });
        }
        else
        {
            // Starting at 0–90° and stepping 80–100° gives three to five mountains.
            for (float bearing = R(0, 90); bearing < 360; bearing += R(80, 100))
            {
                list.Add(new Placement { Model = "Hills/Mountain", Radius = R(330, 380), Bearing = bearing, Yaw = R(0, 360), Scale = R(0.50f, 0.62f) });
            }
            list.Add(new Placement { Model = "Hills/HillCenterTower2", Radius = 240, Bearing = R(0, 360), Yaw = R(0, 360), Scale = 1.6f });
            list.Add(new Placement { Model = "Hills/HillCenterTower1", Radius = 250, Bearing = R(0, 360), Yaw = R(0, 360), Scale = 1.4f });
            string[] rimpile = { "Hills/Hill2", "Hills/Hill3", "Hills/Hill7", "Hills/Hill8", "Hills/Hill9", "Hills/HillBig", "Hills/HillWallBig" };
            // Steps of 28–40° give 9 to 13 rim pieces.
            for (float bearing = 0; bearing < 360; bearing += R(28, 40))
            {
                list.Add(new Placement { Model = rimpile[rng.Next(rimpile.Length)], Radius = R(195, 270), Bearing = bearing, Yaw = R(0, 360), Scale = R(1.9f, 2.8f) });
            }
        }
        return list;
    }

    /// <summary>
    /// True when any vertex lies strictly inside any KeepOut box; points on a box face don't count,
    /// and an empty KeepOut always gives false.
    /// </summary>
    private static bool IntoKeepOut(Vector3[] world)
    {
        foreach (var box in KeepOut)
        {
            var min = box.MinP;
            var max = box.MaxP;
            foreach (var v in world)
            {
                if (v.x > min.x && v.x < max.x && v.y > min.y && v.y < max.y && v.z > min.z && v.z < max.z)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Merges every placement whose model loads into one PackHills mesh; placements with a missing
    /// model are skipped. Only when none load is a warning logged and no node made.
    /// </summary>
    private static void PlacePackHills(Transform parent, Params p, Style style, int seed)
    {
        var vertices = new List<Vector3>();
        var tris = new List<int>();
        var colors = new List<Color>();
        int placed = 0;
        foreach (var pl in Plan(style, p, seed))
        {
            var g = Models.GetGeometry(pl.Model);
            if (g == null) continue;
            // Here the bearing runs from +z towards +x (x = sin, z = cos).
            float th = pl.Bearing * Mathf.Deg2Rad;
            // Example: Inner 200 moves every hill out by 50 m; an Inner below 150 leaves the plan
            // radii unchanged.
            float r = pl.Radius + Mathf.Max(0, p.Inner - DESIGN_INNER); // keep the distance under a larger inner radius
            var rot = Quaternion.Euler(0, pl.Yaw, 0);
            int start = vertices.Count;
            Vector3[] world;
            // push the hill outward until it no longer reaches into a keep-out box
            for (int pushes = 0; ; pushes++)
            {
                var c = new Vector3(Mathf.Sin(th) * r, -1.5f * pl.Scale, Mathf.Cos(th) * r);
                world = new Vector3[g.Vertices.Length];
                for (int i = 0; i < world.Length; i++) world[i] = c + rot * (g.Vertices[i] * pl.Scale);
                // Tries up to 31 radii 10 m apart; after the 30th push the hill stays at +300 m
                // even if it still overlaps a box.
                if (pushes >= 30 || !IntoKeepOut(world)) break;
                r += 10;
            }
            // smooth normals, all facing up
            var normals = new Vector3[world.Length];
            for (int t = 0; t + 2 < g.Triangles.Length; t += 3)
            {
                int a = g.Triangles[t], b = g.Triangles[t + 1], c = g.Triangles[t + 2];
                var n = Vector3.Cross(world[b] - world[a], world[c] - world[a]);
                // Flipping downward faces makes overhangs add to an upward normal too, so every
                // hill vertex is lit as if facing the sky.
                if (n.y < 0) n = -n;
                normals[a] += n; normals[b] += n; normals[c] += n;
            }
            // vertices of faces whose material name contains "rock"
            bool[] rock = new bool[world.Length];
            for (int t = 0; t + 2 < g.Triangles.Length; t += 3)
            {
                // SurfaceOf is indexed per triangle; a surface index beyond SurfaceMaterial counts
                // as not rock.
                int surface = g.SurfaceOf[t / 3];
                bool isRock = surface < g.SurfaceMaterial.Length && g.SurfaceMaterial[surface].IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0;
                // A vertex shared by rock and non-rock triangles takes the flag of the last
                // triangle that touches it.
                rock[g.Triangles[t]] = isRock; rock[g.Triangles[t + 1]] = isRock; rock[g.Triangles[t + 2]] = isRock;
            }
            for (int i = 0; i < world.Length; i++)
            {
                vertices.Add(world[i]);
                // Haze uses horizontal distance from the ring centre, so hills beyond Outer clamp
                // to HazeFar.
                var horiz = new Vector2(world[i].x, world[i].z);
                colors.Add(ShadeNormal(p, normals[i].normalized, horiz.magnitude, world[i].y, rock[i]));
            }
            foreach (int t in g.Triangles) { tris.Add(start + t); }
            placed++;
        }
        if (placed == 0)
        {
            Debug.LogWarning("[LANDSCAPE] no pack hills found (GameData/Models/Hills)");
            return;
        }
        var mesh = new Mesh { name = "PackHills" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(tris, 0);
        mesh.SetColors(colors);
        var node = new GameObject("PackHills");
        node.transform.SetParent(parent, false);
        node.AddComponent<MeshFilter>().mesh = mesh;
        var render = node.AddComponent<MeshRenderer>();
        render.sharedMaterial = Resources.Load<Material>("Visual/DistantLand");
        render.shadowCastingMode = ShadowCastingMode.Off;
        render.receiveShadows = false;
        render.drawDistance = -1;
        Debug.Log("[LANDSCAPE] pack hills: "+placed+" placed, "+vertices.Count+" vertices");
    }

    /// <summary>Shades a vertex from a given normal against the same sun as the ring, with rock
    /// faces pulled towards the crest colour, the crest lift by height and haze by distance.</summary>
    private static Color ShadeNormal(Params p, Vector3 n, float r, float h, bool rock)
    {
        float light = Mathf.Clamp01(Vector3.Dot(n, p.SunDir));
        var shadow = p.Shadow;
        var lit = p.Lit;
        if (rock)
        {
            // Rock pulls shadow 12% and lit 20% towards the crest colour, so it reads lighter than
            // other surfaces at any light level.
            shadow = Color.Lerp(p.Shadow, p.Crest, 0.12f);
            lit = Color.Lerp(p.Lit, p.Crest, 0.2f);
        }
        var shaded = Color.Lerp(shadow, lit, light);
        // From here the colouring matches Shade: crest lift by height, then haze by distance.
        float cw = Mathf.Clamp01((h - p.CrestFrom) / Mathf.Max(1, p.Peak - p.CrestFrom));
        var lifted = Color.Lerp(shaded, p.Crest, cw * cw);
        float hz = Mathf.Clamp01((r - p.Inner) / (p.Outer - p.Inner));
        float t = Mathf.Lerp(p.HazeNear, p.HazeFar, hz);
        var result = Color.Lerp(lifted, p.Fog, t);
        result.a = 1;
        return result;
    }

    /// <summary>
    /// Colours a ring vertex from a normal estimated by central differences of Height, because the
    /// ring mesh is given no normals.
    /// </summary>
    static Color Shade(Params p, float th, float r, float h)
    {
        // An angular step of 4 / r radians is an arc of about 4 m at radius r, so both differences
        // span about 8 m; Max(r, 1) bounds the step near r = 0.
        float step = 4 / Mathf.Max(r, 1);
        float dH_dr = p.Height(th, r + 4) - p.Height(th, r - 4);
        float dH_dth = p.Height(th + step, r) - p.Height(th - step, r);
        var radial = new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th));
        var tangent = new Vector3(-Mathf.Sin(th), 0, Mathf.Cos(th));
        // Crossing the tangent and radial slope vectors, each 8 m across, gives the surface
        // normal, flipped up if it came out pointing down.
        var n = Vector3.Cross((tangent * 8) + (Vector3.up * dH_dth), (radial * 8) + (Vector3.up * dH_dr)).normalized;
        if (n.y < 0) n = -n;
        float light = Mathf.Clamp01(Vector3.Dot(n, p.SunDir));
        var shaded = Color.Lerp(p.Shadow, p.Lit, light);
        // Squaring cw makes the lift start gently: with the hill CrestFrom 55 and Peak 96, a
        // height of 75.5 gives cw 0.5 and a 25% blend; Max(1, …) keeps the divisor at least 1.
        float cw = Mathf.Clamp01((h - p.CrestFrom) / Mathf.Max(1, p.Peak - p.CrestFrom));
        var lifted = Color.Lerp(shaded, p.Crest, cw * cw);
        // hz runs from 0 at Inner to 1 at Outer; hills half way out get Lerp(0.05, 0.7, 0.5) =
        // 0.375 fog.
        float hz = Mathf.Clamp01((r - p.Inner) / (p.Outer - p.Inner));
        float t = Mathf.Lerp(p.HazeNear, p.HazeFar, hz);
        var result = Color.Lerp(lifted, p.Fog, t);
        result.a = 1;
        return result;
    }

    /// <summary>Rolling hills: a smooth sine profile with one broad hill towards 45°, rising from
    /// the inner edge to the crest radius and falling off gently outside it.</summary>
    static Params HillParams(float inner, int seed)
    {
        // The seed fixes the four phases, so Build and CliffRing with equal arguments get
        // identical Params.
        var rng = new System.Random(seed);
        float a1 = (float)rng.NextDouble() * Mathf.PI * 2, a2 = (float)rng.NextDouble() * Mathf.PI * 2;
        float a3 = (float)rng.NextDouble() * Mathf.PI * 2, a4 = (float)rng.NextDouble() * Mathf.PI * 2;
        // Example: inner 150 gives outer 430 and crestR 150 + 280 * 0.45 = 276.
        float outer = inner + 280;
        float crestR = inner + (outer - inner) * 0.45f;
        // Base 26 plus four sines whose amplitudes sum to 27, plus a Gaussian bump of 58 centred
        // on 45° with width 0.55 rad. Wrap keeps the bump continuous across the 0/2π seam.
        float Profile(float th) => 26 + 11 * Mathf.Sin(2 * th + a1) + 8 * Mathf.Sin(5 * th + a2) + 5 * Mathf.Sin(9 * th + a3) + 3 * Mathf.Sin(17 * th + a4)
                                      + 58 * Mathf.Exp(-Sq(Wrap(th - MathF.PI / 4) / 0.55f));
        return new Params
        {
            Inner = inner,
            Outer = outer,
            Peak = 96,
            CrestFrom = 55,
            Fog = new Color(0.110f, 0.108f, 0.092f),
            Shadow = new Color(0.024f, 0.028f, 0.020f), Lit = new Color(0.062f, 0.068f, 0.048f),
            Crest = new Color(0.15f, 0.148f, 0.128f),
            HazeNear = 0.05f, HazeFar = 0.7f,
            SunDir = SunFrom(75, -25),
            Height = (th, r) =>
            {
                // rise is 0 at the inner edge, where the terrain meets the ground, and 1 from
                // crestR outward, since SmoothStep clamps.
                float rise = Mathf.SmoothStep(0, 1, (r - inner) / (crestR - inner));
                // Beyond crestR the height falls linearly to 65% at Outer.
                float roll = r > crestR ? 1f - 0.35f * (r - crestR) / (outer - crestR) : 1f;
                float ripple = 3 * Mathf.Sin(r / 23f + 3 * th);
                // Negative sums are clamped to 0 before the SKIRT scale.
                return Mathf.Max(0, (Profile(th) + ripple) * rise * roll) * SKIRT;
            },
        };
    }

    /// <summary>Dead mountains: a jagged profile of rectified sines plus five random peaks,
    /// rising from the inner edge to the crest radius and falling off outside it.</summary>
    static Params MountainParams(float inner, int seed)
    {
        var rng = new System.Random(seed);
        float a1 = (float)rng.NextDouble() * Mathf.PI * 2, a2 = (float)rng.NextDouble() * Mathf.PI * 2;
        float a3 = (float)rng.NextDouble() * Mathf.PI * 2, a4 = (float)rng.NextDouble() * Mathf.PI * 2;
        float outer = inner + 320;
        // Example: inner 150 gives outer 470 and crestR 150 + 320 * 0.4 = 278.
        float crestR = inner + (outer - inner) * 0.4f;
        int peaks = 5;
        var peakH = new float[peaks];
        var peakT = new float[peaks];
        var peakW = new float[peaks];
        for (int i = 0; i < peaks; i++)
        {
            // One peak per fifth of the circle, offset up to 60% into its slot, so neighbouring
            // peak centres are at least 0.4 of a slot (28.8°) apart.
            peakT[i] = (i + (float)rng.NextDouble() * 0.6f) * (2 * Mathf.PI / peaks);
            peakH[i] = 32 + (float)rng.NextDouble() * 40;
            peakW[i] = 0.12f + (float)rng.NextDouble() * 0.14f; // ~7-15 degrees wide
        }
        float Profile(float th)
        {
            // Absolute sines give sharp creases at their zeros instead of smooth valleys; this
            // base ranges from 32 to 74 before the peaks are added.
            float h = 32 + 19 * Mathf.Abs(Mathf.Sin(4 * th + a1)) + 12 * Mathf.Abs(Mathf.Sin(7 * th + a2)) + 7 * Mathf.Abs(Mathf.Sin(13 * th + a3)) + 4 * Mathf.Abs(Mathf.Sin(29 * th + a4));
            for (int i = 0; i < peaks; i++) h += peakH[i] * Mathf.Exp(-Sq(Wrap(th - peakT[i]) / peakW[i]));
            return h;
        }
        return new Params
        {
            Inner = inner,
            Outer = outer,
            Peak = 140,
            CrestFrom = 70,
            Fog = new Color(0.020f, 0.020f, 0.025f),
            Shadow = new Color(0.006f, 0.006f, 0.008f), Lit = new Color(0.034f, 0.032f, 0.044f), Crest = new Color(0.072f, 0.070f, 0.092f),
            HazeNear = 0.1f, HazeFar = 0.7f,
            SunDir = SunFrom(70, 30),
            Height = (th, r) =>
            {
                float rise = Mathf.SmoothStep(0, 1, (r - inner) / (crestR - inner));
                // Beyond crestR the height falls linearly to 70% at Outer.
                float roll = r > crestR ? 1f - 0.3f * (r - crestR) / (outer - crestR) : 1f;
                float ridges = 5 * Mathf.Abs(Mathf.Sin(r / 11f + 5 * th));
                return Mathf.Max(0, (Profile(th) + ridges) * rise * roll) * SKIRT;
            },
        };
    }

    /// <summary>Direction towards the sun for a given pitch and yaw in degrees.</summary>
    private static Vector3 SunFrom(float pitch, float yaw) => (-(Quaternion.Euler(pitch, yaw, 0) * Vector3.forward)).normalized;
    private static float Sq(float x) => x * x;
    /// <summary>
    /// Brings an angle into [−π, π] by whole turns, so the Gaussian bumps are measured the short
    /// way round.
    /// </summary>
    private static float Wrap(float a) { while (a > MathF.PI) a -= 2 * MathF.PI; while (a < -MathF.PI) a += 2 * MathF.PI; return a; }

    /// <summary>
    /// Height closes over the seeded phases, peaks and radii, so it matches only the Inner and
    /// Outer it was built with.
    /// </summary>
    private sealed class Params
    {
        public float Inner, Outer;
        public float Peak;           // height at which the crest colour is full
        public float CrestFrom;      // crest lift starts here
        public Color Fog;            // the horizon color the distance fades into
        /// <summary>
        /// Shadow and Lit are blended by the sun's dot product with the normal; Crest is blended in
        /// by height.
        /// </summary>
        public Color Shadow, Lit, Crest;
        /// <summary>
        /// Fog fraction at Inner and at Outer; haze between them is interpolated by radius.
        /// </summary>
        public float HazeNear, HazeFar;
        /// <summary>
        /// Unit vector towards the sun, produced by SunFrom.
        /// </summary>
        public Vector3 SunDir;
        public Func<float, float, float> Height;
    }
}
