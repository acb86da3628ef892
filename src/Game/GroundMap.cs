using System;
using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    // Which surface each spot of a sandbox scene's ground is, so the player's footsteps
    // change as they go (leaves, mud, rocks, dead brush; earth stays the default):
    // `Build` paints an exactly-even random share of ground into each variety,
    // composing with the scene's hand-placed preset patches (a mud pool / a rough stretch),
    // and `GroundSurface` patches are the runtime read-back — the highest-priority patch
    // under the player wins over the static cells.
    public static class GroundMap
    {
        static SurfaceType[,] _cells;
        static float _originX, _originZ, _cellSize;

        public static bool Active => _cells != null;

        // `inPlay` marks spots outside the playable area (water, off-map...) — those
        // stay the first surface and take NO share of the even split, so the
        // playable surfaces each keep an exactly-equal slice (e.g. Pathway to Miririx:
        // the ground the waterline doesn't cover, split equally between leaves, mud,
        // rocks, dead brush and earth).
        public static void Build(float halfExtent, float cellSize,
                                 SurfaceType[] surfaces, Func<Vector2, SurfaceType?> preset,
                                 Func<Vector2, bool> inPlay = null)
        {
            // Cells per side, at least 1. Example: halfExtent 50 and cellSize 3 give 100 / 3 ≈
            // 33.3, rounded to 33 cells.
            int dim = Mathf.Max(1, Mathf.RoundToInt(halfExtent * 2f / cellSize));
            // Cell size is recomputed from the rounded count (100 / 33 ≈ 3.03), so the grid covers
            // the square exactly.
            _cellSize = halfExtent * 2f / dim;
            // The grid is centred on the world origin and spans −halfExtent to +halfExtent on X
            // and Z.
            _originX = _originZ = -halfExtent;
            _cells = new SurfaceType[dim, dim];

            int playable = 0;
            for (int x = 0; x < dim; x++)
                for (int z = 0; z < dim; z++)
                    if (inPlay == null || inPlay(CellCentre(x, z))) playable++;

            // surfaces must hold at least one entry, since the division throws on zero. The
            // remainder goes to the earliest surfaces: 103 playable cells over 5 surfaces gives
            // 21, 21, 21, 20, 20.
            int base_ = playable / surfaces.Length;
            var quota = new Dictionary<SurfaceType, int>();
            for (int i = 0; i < surfaces.Length; i++)
                quota[surfaces[i]] = base_ + (i < playable % surfaces.Length ? 1 : 0);

            var free = new List<Vector2Int>();
            for (int x = 0; x < dim; x++)
                for (int z = 0; z < dim; z++)
                {
                    // Out-of-play cells take surfaces[0] without drawing from any quota.
                    if (inPlay != null && !inPlay(CellCentre(x, z))) { _cells[x, z] = surfaces[0]; continue; }
                    SurfaceType? p = preset != null ? preset(CellCentre(x, z)) : null;
                    if (p != null)
                    {
                        _cells[x, z] = p.Value;
                        // A preset cell uses one unit of its surface's quota, so presets count
                        // toward the even split. Presets beyond a quota, or of a surface not in
                        // the list, are kept without reducing any other quota.
                        if (quota.TryGetValue(p.Value, out int q) && q > 0) quota[p.Value] = q - 1;
                    }
                    else free.Add(new Vector2Int(x, z));
                }

            // Quotas shrink only by presets that fit, so the bag always holds at least free.Count
            // entries. The modulo below never wraps, and surplus tail entries go unused.
            var bag = new List<SurfaceType>(free.Count);
            foreach (var kv in quota)
                for (int i = 0; i < kv.Value; i++) bag.Add(kv.Key);
            // Fisher–Yates shuffle. Which free cell gets which surface is random while each
            // surface's count stays fixed.
            for (int i = bag.Count - 1; i > 0; i--)
            {
                // The integer Range upper bound is exclusive, hence i + 1.
                int j = UnityEngine.Random.Range(0, i + 1);
                (bag[i], bag[j]) = (bag[j], bag[i]);
            }
            for (int i = 0; i < free.Count; i++) _cells[free[i].x, free[i].y] = bag[i % bag.Count];
        }

        public static void Clear() => _cells = null;

        public static int Size  => _cells == null ? 0 : _cells.GetLength(0);
        public static float CellSize => _cellSize;

        /// <summary>
        /// No bounds or null check. Callers must stay within 0..Size−1 and call only while Active.
        /// </summary>
        public static SurfaceType Cell(int x, int z) => _cells[x, z];

        public static Vector2 CellCentre(int x, int z)
            => new Vector2(_originX + (x + 0.5f) * _cellSize, _originZ + (z + 0.5f) * _cellSize);

        public static SurfaceType? SurfaceAt(Vector3 p)
        {
            if (_cells == null) return null;
            // FloorToInt sends positions just below the origin to −1, where they are rejected
            // rather than truncated into cell 0.
            int x = Mathf.FloorToInt((p.x - _originX) / _cellSize);
            int z = Mathf.FloorToInt((p.z - _originZ) / _cellSize);
            int dim = _cells.GetLength(0);
            // Off-grid positions return null, so Probe falls through to the footsteps' default
            // surface.
            if (x < 0 || z < 0 || x >= dim || z >= dim) return null;
            return _cells[x, z];
        }
    }

    // Attached to each ground-texture patch: a tall trigger collider sits over the
    // patch, so the player's surface read-back finds it there.
    public sealed class GroundSurface : MonoBehaviour
    {
        public SurfaceType Surface;

        // Thin pad over each patch hugging the ground — 2cm.
        const float PATCH_THICK = 0.02f;

        // For the player's footstep read-back: patches first, then the ground map,
        // then the footsteps' default surface.
        public static SurfaceType Probe(Vector3 foot)
            => ProbePatches(foot) ?? GroundMap.SurfaceAt(foot) ?? Audio.Footsteps.DefaultSurfaceOverride.GetValueOrDefault();

        // What's under the feet right now, patches only: among overlapping patches
        // rarer walk keys win (rocks > mud > dead brush > leaves > earth in practice;
        // the Bones order — the rarest and most resonant of the set — is a guess until
        // bone patches are dressed), so a handful of stray leaf cubes can't drown out
        // the mud a player is standing in; null off every patch.
        static readonly Collider[] _probeBuffer = new Collider[8];

        public static SurfaceType? ProbePatches(Vector3 foot, float radius = 0.45f)
        {
            // ~0 searches every layer, and Collide includes triggers, which is what the patch
            // colliders are. Only the first 8 overlaps are examined.
            int n = Physics.OverlapSphereNonAlloc(foot, radius, _probeBuffer, ~0,
                                                  QueryTriggerInteraction.Collide);
            SurfaceType? found = null;
            int best = -1;
            for (int i = 0; i < n; i++)
            {
                var gs = _probeBuffer[i].GetComponent<GroundSurface>();
                if (gs == null) continue;
                int p = Priority(gs.Surface);
                // Strict > means that among patches of equal priority, the first one returned
                // wins.
                if (p > best) { best = p; found = gs.Surface; }
            }
            return found;
        }

        /// <summary>
        /// Earth and any unlisted surface score 0. That still beats the starting best of −1, so a
        /// lone earth patch is reported rather than null.
        /// </summary>
        static int Priority(SurfaceType s) => s switch
        {
            SurfaceType.Bones     => 5,
            SurfaceType.Rocks     => 4,
            SurfaceType.Mud       => 3,
            SurfaceType.DeadBrush => 2,
            SurfaceType.DeadLeaves => 1,
            _                     => 0
        };

        // One floor-level wild-floor patch: XZ-flat cube, random yaw,
        // its own hue wobbled per patch, with its own surface trigger
        public static GameObject CreatePatch(Transform parent, string kind, Vector3 pos, float radius,
                                             Color colour, SurfaceType surface)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = kind;
            go.transform.SetParent(parent);
            // Each patch gets a slightly different height, 0.02–0.026, so overlapping patches do
            // not share one plane.
            float thick = PATCH_THICK + UnityEngine.Random.Range(0f, 0.006f);
            go.transform.position   = new Vector3(pos.x, thick, pos.z);
            go.transform.localScale = new Vector3(radius * 2f, PATCH_THICK, radius * 2f);
            go.transform.rotation   = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            float r = colour.r + UnityEngine.Random.Range(-0.03f, 0.03f);
            float g = colour.g + UnityEngine.Random.Range(-0.03f, 0.03f);
            float b = colour.b + UnityEngine.Random.Range(-0.03f, 0.03f);
            var mr  = go.GetComponent<MeshRenderer>();
            mr.material.color = new Color(r, g, b, 1f);
            // the ground look follows the patch's surface
            var kindKey = surface switch
            {
                SurfaceType.DeadLeaves => Scenes.GroundLook.Kind.Leaves,
                SurfaceType.Mud => Scenes.GroundLook.Kind.Mud,
                SurfaceType.Rocks => Scenes.GroundLook.Kind.Rocky,
                SurfaceType.DeadBrush => Scenes.GroundLook.Kind.ForestFloor,
                _ => Scenes.GroundLook.Kind.Earth
            };
            mr.material.color = colour;
            Scenes.GroundLook.Keep(go, kindKey, 2.4f, 0f);
            var box = go.GetComponent<BoxCollider>();
            // As a trigger the patch never blocks movement, yet ProbePatches still finds it
            // through QueryTriggerInteraction.Collide.
            box.isTrigger = true;
            // Box size is in local units. Against a localScale.y of 0.02, a local height of 9.6
            // spans about 0.19 world units.
            box.size   = new Vector3(1f, 9.6f, 1f);
            box.center = new Vector3(0f, (0.088f - thick) / PATCH_THICK, 0f);
            go.AddComponent<GroundSurface>().Surface = surface;
            return go;
        }
    }
}
