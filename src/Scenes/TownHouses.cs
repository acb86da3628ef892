using System;
using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    // Houses built from a village kit: walls, corners and roof parts,
    // tinted and optionally ruined. House shapes are merged once and
    // placed many times.
    public static class TownHouses
    {
        /// <summary>
        /// Null outside a Begin–End batch; House starts a batch when needed.
        /// </summary>
        private static List<(Mesh mesh, Vector3 at, float yaw)> _pending;

        public static void Begin() => _pending = new List<(Mesh, Vector3, float)>();

        // Every pending house becomes a child of the parent; returns how
        // many were placed.
        public static int End(Transform parent)
        {
            // End without a batch places nothing.
            if (_pending == null) return 0;
            int n = 0;
            foreach (var (mesh, at, yaw) in _pending)
            {
                // Null meshes are skipped and not counted.
                if (mesh == null) { continue; }
                var g = new GameObject("House");
                // False keeps local values, so each house's position and yaw are relative to the
                // parent.
                g.transform.SetParent(parent, false);
                g.transform.localPosition = at;
                g.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
                // Houses of the same kind share one cached mesh.
                g.AddComponent<MeshFilter>().mesh = mesh;
                g.AddComponent<MeshRenderer>();
                n++;
            }
            // Cleared so the next House call opens a fresh batch.
            _pending = null;
            return n;
        }

        // Tints applied to differentiate building "types" deterministically.
        private static readonly Color[] Tints =
        {
            Color.white,                              // kept
            new Color(0.9f, 0.84f, 0.78f),            // pale
            new Color(0.2f, 0.18f, 0.17f),            // blackened
            new Color(0.12f, 0.11f, 0.1f),            // charred (ruin)
        };

        // Footprints in metres: modules of 2 m by 2 m.
        public static readonly (int w, int d)[] Sizes =
        {
            (4, 4), (4, 6), (4, 8), (6, 4), (6, 6), (6, 8), (8, 8),
        };

        // House shapes are merged meshes, cached by every input that changes
        // their appearance: footprint, storeys, style, ruin level, tint.
        private static readonly Dictionary<(int, int, int, Style, int, int), Mesh> _kinds = new Dictionary<(int, int, int, Style, int, int), Mesh>();
        /// <summary>
        /// One wall piece spans 2 m, so footprints must be multiples of 2.
        /// </summary>
        private const float CELL = 2f;
        private const float STOREY = 3.12f;
        private const string V = "Village/";

        private static void AddPiece(string model, Vector3 pos, float yaw,
            float scale, Color? c, ref PieceSet set)
            => set.items.Add((V + model, new Models.Placement(pos, yaw, Vector3.one * scale), c ?? set.t));

        // One wall piece, placed if it survives the band's keep roll.
        private static void WallPiece(float x, float z, float wallYaw, string piece, ref PieceSet set, ref StoreyBand band)
        {
            // NextDouble is always below 1, so a keep of 1 always places the piece.
            if (set.rng.NextDouble() > band.keep) return;
            AddPiece(piece, new Vector3(x, band.y, z), wallYaw, 1f, default, ref set);
        }

        // The piece list being filled, its default tint and the random source.
        private struct PieceSet
        {
            public List<(string model, Models.Placement pl, Color? c)> items;
            public Color? t;
            public System.Random rng;
        }

        // One storey: its height and the chance each piece survives.
        private struct StoreyBand
        {
            public double keep;
            public float y;
        }

        // Lists the kit pieces of one house: walls, corners, then a roof or rubble.
        private static void Pieces(List<(string, Models.Placement, Color?)> items, int w, int d, int storeys, Style style, int ruin, int tint, System.Random rng)
        {
            // Tint 0 leaves pieces without a tint (null) rather than tinting them white.
            var pieceSet = new PieceSet { items = items, rng = rng, t = tint == 0 ? (Color?)null : Tints[tint] };
            string wall = style == Style.Timber ? "Wall_Plaster_WoodGrid"
                        : style == Style.Brick ? "Wall_UnevenBrick_Straight" : "Wall_Plaster_Straight";
            string winB = style == Style.Brick
                ? (rng.NextDouble() < 0.5 ? "Wall_UnevenBrick_Window_Wide_Round" : "Wall_UnevenBrick_Window_Thin_Round")
                : (rng.NextDouble() < 0.5 ? "Wall_Plaster_Window_Wide_Flat" : "Wall_Plaster_Window_Wide_Round");
            string doorB = style == Style.Brick ? "Wall_UnevenBrick_Door_Round" : (rng.NextDouble() < 0.5 ? "Wall_Plaster_Door_Round" : "Wall_Plaster_Door_Flat");
            string corner = style == Style.Brick ? "Corner_Exterior_Brick" : "Corner_Exterior_Wood";
            float W = w, D = d;
            // There is one wall piece per 2 m bay, so a 6 m side has 3.
            int bays = w / 2, bayz = d / 2;
            // The door goes in one front bay of the ground floor only.
            int doorBay = rng.Next(bays);
            for (int s = 0; s < storeys; s++)
            {
                float y = s * STOREY;
                // Ruins keep fewer pieces, fewer still above the ground floor.
                var band = new StoreyBand { y = y, keep = ruin == 0 ? 1 : s == 0 ? 0.75 : 0.3 };
                for (int j = 0; j < bays; j++)
                {
                    // Bay centres for w = 6 fall at x = -2, 0 and 2.
                    float x = -W / 2 + CELL * (j + 0.5f);
                    // Front windows fall on even bays and back ones on odd bays, so facing sides
                    // are staggered.
                    WallPiece(x, -D / 2, 180, s == 0 && j == doorBay ? doorB : j % 2 == 0 ? winB : wall, ref pieceSet, ref band);
                    WallPiece(x, D / 2, 0, j % 2 == 1 ? winB : wall, ref pieceSet, ref band);
                }
                for (int j = 0; j < bayz; j++)
                {
                    float z = -D / 2 + CELL * (j + 0.5f);
                    WallPiece(-W / 2, z, -90, j % 2 == 0 ? winB : wall, ref pieceSet, ref band);
                    WallPiece(W / 2, z, 90, j % 2 == 1 ? winB : wall, ref pieceSet, ref band);
                }
                foreach (int sx in new[] { -1, 1 })
                    foreach (int sz in new[] { -1, 1 })
                        if (rng.NextDouble() <= band.keep)
                            AddPiece(corner, new Vector3(sx * W / 2, band.y, sz * D / 2),
                                sx < 0 ? (sz < 0 ? 180 : 270) : (sz < 0 ? 90 : 0), 1f, default, ref pieceSet);
            }
            float roofY = storeys * STOREY;

            // Roof and front pieces are looked up by footprint, so each size in Sizes needs
            // matching kit models. Ruins instead get three charred rubble pieces at 1.5× size,
            // scattered within the middle 60% of the footprint.
            if (ruin == 0)
            {
                // A tiled roof with a front piece on each side, sometimes
                // with a chimney.
                AddPiece($"Roof_RoundTiles_{w}x{d}", new Vector3(0, roofY - 0.6f, 0), 0, 1f, default, ref pieceSet);
                AddPiece($"Roof_Front_Brick{w}", new Vector3(0, roofY - 0.1f, -D / 2), 180, 1f, default, ref pieceSet);
                AddPiece($"Roof_Front_Brick{w}", new Vector3(0, roofY - 0.1f, D / 2), 0, 1f, default, ref pieceSet);
                if (rng.NextDouble() < 0.6)
                    AddPiece("Prop_Chimney", new Vector3(W / 4, roofY + 0.5f, D / 4), 0, 1f, default, ref pieceSet);
            }
            else
            {
                // Ruin: shell and rubble, no roof.
                for (int i = 0; i < 3; i++)
                    AddPiece("Prop_Brick" + (1 + rng.Next(4)), new Vector3((float)(rng.NextDouble() - 0.5) * W * 0.6f, 0,
                            (float)(rng.NextDouble() - 0.5) * D * 0.6f),
                        (float)rng.NextDouble() * 360, 1.5f, Tints[3], ref pieceSet);
            }
        }

        /// <summary>
        /// For example, a 6 m wide house of 2 storeys tops out at 6.24 + 3.6 = 9.84 m.
        /// </summary>
        public static float RoofTop(int w, int storeys) => storeys * STOREY + w * 0.6f;
        public enum Style { Plaster, Timber, Brick }

        // Merging is slow, merged meshes are cached by shape, and every house
        // is a single child.
        public static void House(Vector3 at, float yaw, int w, int d, int storeys, Style style, int ruin, System.Random rng)
        {
            if (_pending == null) Begin();
            // Ruins are blackened or charred; intact houses are plain or pale. The tint is drawn
            // even on a cache hit, so the caller's random sequence advances the same either way.
            int tint = ruin > 0 ? (rng.NextDouble() < 0.5 ? 2 : 3) : (rng.NextDouble() < 0.5 ? 0 : 1);
            var key = (w, d, storeys, style, ruin, tint);
            if (!_kinds.TryGetValue(key, out Mesh mesh))
            {
                var items = new List<(string, Models.Placement, Color?)>();
                // Seeded from the key, so a kind's layout does not depend on the caller's random
                // state.
                Pieces(items, w, d, storeys, style, ruin, tint, new System.Random(key.GetHashCode()));
                mesh = Models.MergeMixed(items);
                _kinds[key] = mesh;
            }
            _pending.Add((mesh, at, yaw));
        }
    }
}
