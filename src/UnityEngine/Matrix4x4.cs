/*
 * A 4x4 float matrix whose 16 fields sit in memory column by column, so both indexers reach any
 * element by its offset from m00. TRS builds a matrix by writing scaled, rotated axes straight
 * into columns. The MultiplyPoint3x4 and MultiplyVector methods apply the matrix to points and
 * directions. The * operator and inverse go through the row/column indexer, and inverse works in
 * doubles before casting back.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    // ==================== Matrix4x4 =================================================================
    // Unity's layout: mRC is row R, column C; points are column vectors, so the translation sits in
    // m03/m13/m23. Fields are stored column by column, as Unity stores them.
    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix4x4
    {
        /// <summary>
        /// The order of these fields is what the flat index relies on: element i is the i-th float
        /// after m00, so i = row + column * 4. For example, m13 (row 1, column 3) is index 13.
        /// </summary>
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        // Element by row and column.
        public float this[int row, int column]
        {
            // Row and column are not range-checked on their own. Only the combined index must fall
            // in 0..15.
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }

        // Element by column-major index 0..15.
        public float this[int i]
        {
            get
            {
                // Casting to uint turns a negative index into a huge value, so this one test
                // rejects both i < 0 and i > 15.
                if ((uint)i > 15) throw new IndexOutOfRangeException("Invalid matrix index!");
                return Unsafe.Add(ref m00, i);
            }
            set
            {
                if ((uint)i > 15) throw new IndexOutOfRangeException("Invalid matrix index!");
                Unsafe.Add(ref m00, i) = value;
            }
        }

        /// <summary>
        /// The other twelve fields keep their default of 0.
        /// </summary>
        public static Matrix4x4 identity => new() { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        // Translation * rotation * scale: scales first, then rotates, then moves.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            // Each column is a basis axis turned by q and stretched by its own scale. This gives T
            // * R * S directly. For example, an identity rotation with s = (2,1,1) makes column 0
            // equal (2,0,0).
            Vector3 r = q * Vector3.right * s.x, u = q * Vector3.up * s.y, f = q * Vector3.forward * s.z;
            return new Matrix4x4
            {
                m00 = r.x, m10 = r.y, m20 = r.z,
                m01 = u.x, m11 = u.y, m21 = u.z,
                m02 = f.x, m12 = f.y, m22 = f.z,
                m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1f,
            };
        }

        /// <summary>
        /// Treats the point's w as 1 and ignores the bottom row, so there is no perspective divide.
        /// </summary>
        public Vector3 MultiplyPoint3x4(Vector3 p) => new(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        // Direction: rotation and scale, no translation.
        public Vector3 MultiplyVector(Vector3 v) => new(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new Matrix4x4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return m;
        }

        // General inverse by Gauss-Jordan elimination with partial pivoting; a singular matrix gives zero,
        // as Unity's does.
        public Matrix4x4 inverse
        {
            get
            {
                var a = new double[4, 8];
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 4; c++) a[r, c] = this[r, c];
                    a[r, 4 + r] = 1.0;
                }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    // Partial pivoting takes the row with the largest magnitude in this column to
                    // keep the division well-conditioned.
                    for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                    // If even the best pivot is below 1e-12, the matrix counts as singular and the
                    // all-zero default is returned.
                    if (Math.Abs(a[p, c]) < 1e-12) return new Matrix4x4();
                    for (int k = 0; k < 8; k++) (a[c, k], a[p, k]) = (a[p, k], a[c, k]);
                    double d = a[c, c];
                    for (int k = 0; k < 8; k++) a[c, k] /= d;
                    for (int r = 0; r < 4; r++)
                    {
                        // Rows that already hold 0 in the pivot column need no elimination.
                        if (r == c || a[r, c] == 0.0) continue;
                        double f = a[r, c];
                        for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
                    }
                }
                var m = new Matrix4x4();
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 4; c++) m[r, c] = (float)a[r, 4 + c];
                return m;
            }
        }
    }
}
