// Stand-in for the Godot engine (GodotSharp): skeletons. Bones keep their names, parents, rests and poses, and a
// global pose is composed through the parents. Each frame the skeleton runs its modifiers on the pose and moves
// its bone attachments onto their bones.
using System;
using System.Linq;

namespace Godot
{
public class Skin : Resource { }

public class Skeleton3D : Node3D
{
    private struct Bone
    {
        public string Name;
        public int Parent;
        public Transform3D Rest;
        public Vector3 Position, Scale;
        public Quaternion Rotation;
    }

    private Bone[] _bones = [];
    private object _bonesOf;                 // the skeleton the array belongs to
    private Bone[] _unmodified, _modified;   // the poses before and after the last modifier pass

    // Node.Duplicate copies fields as they are, so a copy takes its own bones before its first write.
    private Bone[] Own()
    {
        if (_bonesOf != this) { _bones = (Bone[])_bones.Clone(); _bonesOf = this; _unmodified = _modified = null; }
        return _bones;
    }

    /// <summary>Adds a root bone with an identity rest and pose, and gives its index.</summary>
    public int AddBone(string name)
    {
        _bones = [.. Own(), new Bone { Name = name, Parent = -1, Rest = Transform3D.Identity, Scale = Vector3.One, Rotation = Quaternion.Identity }];
        return _bones.Length - 1;
    }

    public void SetBoneParent(int boneIdx, int parentIdx) => Own()[boneIdx].Parent = parentIdx;
    public void SetBoneRest(int boneIdx, Transform3D rest) => Own()[boneIdx].Rest = rest;
    public Transform3D GetBoneRest(int boneIdx) => _bones[boneIdx].Rest;
    public int GetBoneCount() => _bones.Length;
    public string GetBoneName(int boneIdx) => _bones[boneIdx].Name;
    public int FindBone(string name) => Array.FindIndex(_bones, b => b.Name == name);
    public int GetBoneParent(int boneIdx) => _bones[boneIdx].Parent;
    public void SetBonePosePosition(int boneIdx, Vector3 position) => Own()[boneIdx].Position = position;
    public Quaternion GetBonePoseRotation(int boneIdx) => _bones[boneIdx].Rotation;
    public void SetBonePoseRotation(int boneIdx, Quaternion rotation) => Own()[boneIdx].Rotation = rotation;

    /// <summary>The bone's pose in the skeleton's space: its own pose under those of its parents.</summary>
    public Transform3D GetBoneGlobalPose(int boneIdx)
    {
        var b = _bones[boneIdx];
        var local = new Transform3D(new Basis(b.Rotation) * Basis.FromScale(b.Scale), b.Position);
        return b.Parent >= 0 ? GetBoneGlobalPose(b.Parent) * local : local;
    }

    public override void _Process(double delta)
    {
        // Modifiers bend the pose for one frame: a bone that nothing else has set since the last pass gets its
        // pose from before that pass back, so the bends do not pile up.
        var bones = Own();
        if (_modified != null)
            for (int i = 0; i < Math.Min(bones.Length, _modified.Length); i++)
                if (bones[i].Equals(_modified[i])) bones[i] = _unmodified[i];
        var children = GetChildren();
        var mods = children.OfType<SkeletonModifier3D>().ToList();
        _unmodified = mods.Count > 0 ? (Bone[])bones.Clone() : null;
        foreach (var m in mods) m._ProcessModificationWithDelta(delta);
        _modified = mods.Count > 0 ? (Bone[])_bones.Clone() : null;
        foreach (var a in children.OfType<BoneAttachment3D>())
            if (FindBone(a.BoneName) is int i && i >= 0) a.Transform = GetBoneGlobalPose(i);
    }
}

/// <summary>Changes its parent skeleton's pose each frame, after the pose is set.</summary>
public class SkeletonModifier3D : Node3D
{
    public Skeleton3D GetSkeleton() => GetParent() as Skeleton3D;

    /// <summary>Called by the skeleton each frame. A member of Godot 4.5 that GodotSharp 4.4.1 lacks.</summary>
    public virtual void _ProcessModificationWithDelta(double delta) { }
}

/// <summary>Follows a bone of its parent skeleton: the skeleton sets its transform to the bone's pose each frame.</summary>
public class BoneAttachment3D : Node3D
{
    public string BoneName { get; set; } = "";
}
}
