using System;
using Godot;

namespace IxnoDor
{
    /// <summary>
    /// Bends the spine, neck, head and collarbones by Amount (0..1) after the animation has
    /// written the pose, so the meshes follow.
    /// </summary>
    public partial class DroopModifier : SkeletonModifier3D
    {
        // Bone name and its bend in degrees at Amount 1.
        private static readonly (string, float)[] Bends =
        {
            ("spine_02", 6f), ("spine_03", 10f),
            ("neck_01", 16f), ("Head", 22f),
            ("clavicle_l", 14f), ("clavicle_r", 14f),
        };

        // -droopsign on the command line turns the bend the other way.
        private static readonly float Sign =
            Array.IndexOf(System.Environment.GetCommandLineArgs(), "-droopsign") >= 0 ? -1f : 1f;

        /// <summary>
        /// Expected 0..1. At or below 0.001 nothing bends.
        /// </summary>
        public float Amount;
        private int[] _ids;

        public override void _ProcessModificationWithDelta(double delta)
        {
            var skel = GetSkeleton();
            if (skel == null || Amount <= 0.001f) return;
            // Bone ids are looked up once, on the first frame with a skeleton and a bend, and kept
            // after that.
            if (_ids == null)
            {
                _ids = new int[Bends.Length];
                for (int i = 0; i < Bends.Length; i++) _ids[i] = skel.FindBone(Bends[i].Item1);
            }
            // Each bone turns about the skeleton's right axis, expressed in its parent's space.
            for (int i = 0; i < Bends.Length; i++)
            {
                int id = _ids[i];
                // FindBone gives -1 for a bone the rig lacks, and that bone is skipped.
                if (id < 0) continue;
                int parent = skel.GetBoneParent(id);
                Basis parentBasis = parent >= 0 ? skel.GetBoneGlobalPose(parent).Basis : Basis.Identity;
                // A pose rotation is relative to the parent bone, so the skeleton's right axis is
                // carried into the parent's space.
                Vector3 axisInParent = (parentBasis.Inverse() * Vector3.Right).Normalized();
                // Head at Amount 0.5 bends 22 × 0.5 = 11 degrees, reversed by -droopsign.
                float rad = Mathf.DegToRad(Bends[i].Item2 * Amount * Sign);
                var arc = new Quaternion(axisInParent, rad);
                // The bend goes on top of the animated rotation, and normalising keeps rounding
                // from building up over frames.
                skel.SetBonePoseRotation(id, (arc * skel.GetBonePoseRotation(id)).Normalized());
            }
        }
    }
}
