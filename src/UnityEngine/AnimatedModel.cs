using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using IxnoDor;

namespace UnityEngine
{
    /// <summary>A GLB scene instanced under the host with its own AnimationPlayer. Build assembles a body, the parts it wears and
    /// one clip library merged from the given animation files; BuildCreature uses a scene that brings its own player.</summary>
    public sealed class AnimatedModel : Behaviour
    {
        internal Node3D           Root;
        internal AnimationPlayer  Player;
        internal Skeleton3D       Skeleton;
        internal float            YawOffset;
        public string Current { get; private set; } = "";
        public float  Speed = 1f;
        float _oneShotUntil = -1f;
        string _resume;
        float  _lift;
        DroopModifier _droop;
        static string Dir => Path.Combine(GameData.Root, "Models");
        static readonly Dictionary<string, Node3D> _templates =
            new Dictionary<string, Node3D>(StringComparer.OrdinalIgnoreCase); // source scenes, freed at quit

        /// <summary>Instances the body, moves the meshes of every worn part onto its skeleton, and gives it a new AnimationPlayer
        /// whose single library holds the clips of all the animation files (the first one of a name wins).</summary>
        public static AnimatedModel Build(GameObject host, string body, string[] wear, bool headOnly, string[] anims, float yawOffset = 180f)
        {
            // With models unloaded, a node-less component is returned so callers still get facing
            // data.
            if (Models.Unloaded) return Hollow(host, yawOffset);
            var root = Instantiate(body);
            if (root == null)
            {
                Debug.LogWarning($"[CHARACTER] body not found: {body}");
                // Callers must handle null when the body file is missing or fails to import.
                return null;
            }
            var skel = FindFirst<Skeleton3D>(root);
            if (skel == null)
            {
                // The instance was never added to the tree, so it is freed directly.
                root.Free();
                Debug.LogWarning($"[CHARACTER] {body} has no skeleton");
                return null;
            }
            // The head cut runs before the worn parts are moved onto the skeleton, so parts are
            // never cut.
            if (headOnly) CutToHead(body, skel);
            if (wear != null)
                foreach (var part in wear)
                {
                    var src = Instantiate(part);
                    if (src == null)
                    {
                        Debug.LogWarning($"[CHARACTER] part not found: {part}");
                        continue;
                    }
                    foreach (var m in FindAll<MeshInstance3D>(src))
                    {
                        // The owner points into the part's scene, which is freed below, so it is
                        // cleared before reparenting.
                        m.Owner = null;
                        m.GetParent().RemoveChild(m);
                        skel.AddChild(m);
                        // ".." is the body's skeleton, so the part's skin is resolved against the
                        // body's bones.
                        m.Skeleton = new NodePath("..");
                    }
                    // Only the meshes have been moved out; everything else in the part scene goes
                    // with it.
                    src.Free();
                }
            var player = new AnimationPlayer { Name = "AnimationPlayer" };
            root.AddChild(player);
            // Clip track paths resolve from the body's scene root, so clips must match the body's
            // node hierarchy.
            player.RootNode = new NodePath("..");
            var lib = new AnimationLibrary();
            if (anims != null)
                foreach (var rel in anims)
                {
                    var l = Library(rel);
                    if (l == null) continue;
                    // The first file listing a name supplies that clip, and later duplicates are
                    // skipped.
                    foreach (var n in l.GetAnimationList())
                        if (!lib.HasAnimation(n)) lib.AddAnimation(n, l.GetAnimation(n));
                }
            // The empty library name lets clips be addressed by their bare name.
            player.AddAnimationLibrary("", lib);
            var anim = host.AddComponent<AnimatedModel>();
            anim.Root     = root;
            anim.Player   = player;
            anim.Skeleton = skel;
            anim.YawOffset = yawOffset;
            Bridge.Attach(anim);
            Debug.Log($"[CHARACTER] {host.name}: {Path.GetFileName(body)} + {(wear != null ? wear.Length : 0)} parts, {lib.GetAnimationList().Count} animations");
            foreach (var m in FindAll<MeshInstance3D>(root))
                Debug.Log($"[CHARACTER]   {m.Name}: {m.Mesh?.GetSurfaceCount()} surfaces, aabb {m.Mesh?.GetAabb().Size}, skeleton {m.Skeleton}, skin {m.Skin != null}, root scale {root.Scale}, skel scale {skel.Scale}");
            return anim;
        }

        /// <summary>Instances a creature GLB into the host; the scene brings its own AnimationPlayer.</summary>
        public static AnimatedModel BuildCreature(GameObject host, string file, float yawOffset = 180f)
        {
            if (Models.Unloaded) return Hollow(host, yawOffset);
            var src = Instantiate(file);
            if (src == null)
            {
                Debug.LogWarning($"[CHARACTER] creature not found: {file}");
                return null;
            }
            // The creature may have no player or skeleton. The matching methods then no-op.
            var player = FindFirst<AnimationPlayer>(src);
            var anim = host.AddComponent<AnimatedModel>();
            anim.Root     = src;
            anim.Player   = player;
            anim.Skeleton = FindFirst<Skeleton3D>(src);
            anim.YawOffset = yawOffset;
            Bridge.Attach(anim);
            return anim;
        }

        /// <summary>Models unloaded: the host gets the component and its facing, but no scene tree.
        /// Root/Player/Skeleton stay null; every method below no-ops on the missing nodes.</summary>
        static AnimatedModel Hollow(GameObject host, float yawOffset)
        {
            var a = host.AddComponent<AnimatedModel>();
            a.YawOffset = yawOffset;
            return a;
        }

        /// <summary>Frees the bodies, then the template scenes, and drops the clip libraries.</summary>
        internal static void FreeAll()
        {
            int n = Bridge.FreeChars();
            foreach (var t in _templates.Values)
                if (GodotObject.IsInstanceValid(t)) t.Free();
            _templates.Clear();
            // FreeAll keeps the head cuts, while ReleaseTemplates clears them too.
            _libs.Clear();
            Debug.Log($"[CHARACTER] picture off: {n} bodies freed");
        }

        /// <summary>Drops the node references, so every method below no-ops once the scene is gone.</summary>
        internal void Forget() { Root = null; Player = null; Skeleton = null; }

        public bool Has(string anim) => Player != null && Player.HasAnimation(anim);

        /// <summary>Loop into a clip by name; blend crossfades, speed is the clip's playback rate (-1 plays it backwards).
        /// An unchanged state only updates the speed.</summary>
        public void Play(string anim, float blend = 0.2f, float speed = 1f)
        {
            if (Player == null || !Player.HasAnimation(anim)) return;
            if (Time.time < _oneShotUntil) { _resume = anim; return; }        // a one-shot outranks the state
            if (anim == Current && System.Math.Abs(Player.SpeedScale - speed) < 0.01f && Player.IsPlaying()) { Speed = speed; return; }
            var a = Player.GetAnimation(anim);
            // The Animation resources are the ones held by the cached libraries, so other models
            // playing the same clip see this loop mode too. That is why both Play and OneShot set
            // it each time.
            a.LoopMode = Godot.Animation.LoopModeEnum.Linear;
            Speed = speed;
            // The direction goes in as the custom speed of ±1, and Tick sets the magnitude through
            // SpeedScale. fromEnd is set for negative speeds so a reversed loop starts at its last
            // frame.
            Player.Play(anim, blend, speed >= 0f ? 1f : -1f, speed < 0f);
            Current = anim;
        }

        /// <summary>Plays the clip once over whatever the actor is doing; the loop resumes when it finishes.
        /// hold=true freezes on the last frame instead.</summary>
        public void OneShot(string anim, float blend = 0.1f, float speed = 1f, bool hold = false)
        {
            if (Player == null || !Player.HasAnimation(anim)) return;
            // The resume target is captured only when no one-shot is running, so chained one-shots
            // return to the original loop, not to the previous one-shot.
            if (Time.time >= _oneShotUntil) _resume = Current;
            var a = Player.GetAnimation(anim);
            a.LoopMode = Godot.Animation.LoopModeEnum.None;
            Speed = speed;
            Player.Play(anim, blend, 1f, false);                              // speed applies every tick (Tick)
            Current = anim;
            // Example: a 1.2 s clip at speed 2 with blend 0.1 ends at now + 1.2 / 2 - 0.1 = now +
            // 0.5 s. Subtracting the blend starts the resume crossfade before the last frame.
            // Speeds below 0.05, including 0 and negatives, count as 0.05, so speed 0 gives twenty
            // times the clip length. hold never expires, and Play keeps only recording the loop
            // until another OneShot replaces it.
            _oneShotUntil = hold ? float.MaxValue : Time.time + a.Length / System.Math.Max(0.05f, speed) - blend;
        }

        public bool InOneShot => Time.time < _oneShotUntil;

        internal void Tick()
        {
            if (Player == null) return;
            // Tick must run every frame for Speed to take effect. Example: Speed -1.5 at timeScale
            // 0.5 gives SpeedScale 0.75, with direction already fixed by Play.
            Player.SpeedScale = System.Math.Abs(Speed) * Time.timeScale;
            // The > 0 test skips the -1 idle value, and float.MaxValue marks a held one-shot that
            // never resumes by itself.
            if (_oneShotUntil > 0f && _oneShotUntil != float.MaxValue && Time.time >= _oneShotUntil)
            {
                _oneShotUntil = -1f;
                // "Idle_Loop" is used when no loop was recorded. If that clip does not exist, Play
                // returns early and the one-shot's last frame stays.
                var resume = string.IsNullOrEmpty(_resume) ? "Idle_Loop" : _resume;
                Current = "";                                                  // force Play to restart the loop
                // The resumed loop always runs at speed 1, whatever speed it had before the
                // one-shot.
                Play(resume, 0.25f);
            }
        }

        /// <summary>Multiplies the albedo of every surface on the meshes whose name matches the prefix by the colour.</summary>
        public void Tint(string prefix, Color c)
        {
            if (Root == null) return;
            foreach (var m in FindAll<MeshInstance3D>(Root))
            {
                if (!m.Name.ToString().StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                for (int s = 0; s < m.Mesh.GetSurfaceCount(); s++)
                {
                    // The existing override is used first, so repeated calls compound: tinting
                    // twice by 0.5 gives 0.25. Duplicate leaves the source material alone for
                    // other meshes using it.
                    var orig = (m.GetSurfaceOverrideMaterial(s) ?? m.Mesh.SurfaceGetMaterial(s)) as BaseMaterial3D;
                    // Surfaces whose material is not a BaseMaterial3D are left untouched.
                    if (orig == null) continue;
                    var mat = (BaseMaterial3D)orig.Duplicate();
                    // Example: albedo (0.8, 0.6, 0.4) × colour (0.5, 1, 1) gives (0.4, 0.6, 0.4).
                    // Alpha is kept.
                    mat.AlbedoColor = new Godot.Color(mat.AlbedoColor.R * c.r, mat.AlbedoColor.G * c.g, mat.AlbedoColor.B * c.b, mat.AlbedoColor.A);
                    m.SetSurfaceOverrideMaterial(s, mat);
                }
            }
        }

        /// <summary>The clip's running length in seconds, 0 when there is no such clip.</summary>
        public float AnimLength(string anim) => (Player != null && Player.HasAnimation(anim)) ? Player.GetAnimation(anim).Length : 0f;

        /// <summary>Uniform scale applied over the asset's own transform.</summary>
        public void SetScale(float s)
        {
            // SetScale and SetStretch both overwrite Root.Scale, and the last call wins.
            if (Root != null) Root.Scale = Godot.Vector3.One * s;
        }

        /// <summary>Height the model is lifted by; SetOffset keeps it.</summary>
        public void SetLift(float y) { _lift = y; if (Root != null) Root.Position = new Godot.Vector3(0f, y, 0f); }

        /// <summary>The asset's offset with Z flipped, turned by the yaw offset, on top of the lift.</summary>
        public void SetOffset(Vector3 local)
        {
            if (Root != null)
                Root.Position = new Godot.Vector3(local.x, local.y, -local.z).Rotated(Godot.Vector3.Up, Godot.Mathf.DegToRad(-YawOffset)) + new Godot.Vector3(0f, _lift, 0f);
        }

        /// <summary>Re-textures the character's mesh parts: every surface gets the given PNG, the tint, and emission
        /// (driven by the same texture) when glowEnergy > 0.</summary>
        public void Retexture(string texture, Color tint, Color glow, float glowEnergy)
        {
            if (Root == null) return;
            Godot.Texture2D tex = null;
            var p = Path.Combine(Dir, texture);
            // A missing file leaves the texture null, so surfaces get the flat tint only.
            if (File.Exists(p))
                tex = ImageTexture.CreateFromImage(Godot.Image.LoadFromFile(p));
            // This covers every mesh under Root, including worn parts and anything already
            // attached to bones.
            foreach (var m in FindAll<MeshInstance3D>(Root))
                for (int s = 0; s < m.Mesh.GetSurfaceCount(); s++)
                {
                    var mat = new StandardMaterial3D();
                    mat.AlbedoTexture = tex;
                    mat.AlbedoColor   = new Godot.Color(tint.r, tint.g, tint.b, 1f);
                    mat.Roughness     = 0.7f;
                    if (glowEnergy > 0f)
                    {
                        mat.EmissionEnabled          = true;
                        mat.Emission                 = new Godot.Color(glow.r, glow.g, glow.b, 1f);
                        // The glow colour is modulated by the same texture, and with no texture it
                        // is flat.
                        mat.EmissionTexture          = tex;
                        mat.EmissionEnergyMultiplier = glowEnergy;
                    }
                    m.SetSurfaceOverrideMaterial(s, mat);
                }
        }

        /// <summary>A coloured omnidirectional light parked on a bone, so it rides the animation.</summary>
        public void BoneLight(string bone, Color c, float energy, float range, Vector3 offset)
        {
            // An unknown bone attaches nothing and logs nothing. Each call adds another light.
            if (Skeleton == null || Skeleton.FindBone(bone) < 0) return;
            var att = new BoneAttachment3D { BoneName = bone, Name = "Light_" + bone };
            Skeleton.AddChild(att);
            var l = new OmniLight3D { LightColor = new Godot.Color(c.r, c.g, c.b, 1f), LightEnergy = energy, OmniRange = range };
            l.Position = new Godot.Vector3(offset.x, offset.y, offset.z);
            att.AddChild(l);
        }

        /// <summary>Emission-glow pass over the meshes matching the prefix, on top of their own albedo.</summary>
        public void Glow(string prefix, Color c, float energy)
        {
            if (Root == null) return;
            foreach (var m in FindAll<MeshInstance3D>(Root))
            {
                if (!m.Name.ToString().StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                for (int s = 0; s < m.Mesh.GetSurfaceCount(); s++)
                {
                    var orig = (m.GetSurfaceOverrideMaterial(s) ?? m.Mesh.SurfaceGetMaterial(s)) as BaseMaterial3D;
                    // A surface without a BaseMaterial3D gets a default StandardMaterial3D, so its
                    // original look is replaced.
                    var mat  = orig != null ? (BaseMaterial3D)orig.Duplicate() : new StandardMaterial3D();
                    mat.EmissionEnabled = true;
                    mat.Emission        = new Godot.Color(c.r, c.g, c.b, 1f);
                    mat.EmissionEnergyMultiplier = energy;
                    m.SetSurfaceOverrideMaterial(s, mat);
                }
            }
        }

        /// <summary>A cone parked on a bone, in the bone's space with its tip along +Y.</summary>
        public void Cone(string bone, Vector3 localPos, Vector3 localEuler, float radius, float length, Color c)
        {
            if (Skeleton == null || Skeleton.FindBone(bone) < 0) return;
            var att = new BoneAttachment3D { BoneName = bone, Name = "Cone_" + bone };
            Skeleton.AddChild(att);
            var anchor = new Node3D { Position = new Godot.Vector3(localPos.x, localPos.y, localPos.z), RotationDegrees = new Godot.Vector3(localEuler.x, localEuler.y, localEuler.z) };
            att.AddChild(anchor);
            var mi = new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0f, BottomRadius = radius, Height = length, RadialSegments = 10 },
                Position = new Godot.Vector3(0f, length * 0.5f, 0f),  // cone base at the anchor, tip along +Y
            };
            mi.MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Godot.Color(c.r, c.g, c.b, 1f),
                Roughness = 0.35f, Metallic = 0.2f,
            };
            anchor.AddChild(mi);
        }

        /// <summary>Ghost pass: the matching meshes get a tinted, optionally translucent and glowing copy of their
        /// materials and cast no shadow.</summary>
        public void Ghostly(string prefix, Color tint, float alpha, Color glow, float glowEnergy)
        {
            if (Root == null) return;
            foreach (var m in FindAll<MeshInstance3D>(Root))
            {
                if (!m.Name.ToString().StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                // Shadows go off even when alpha is 1.
                m.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                for (int s = 0; s < m.Mesh.GetSurfaceCount(); s++)
                {
                    var orig = (m.GetSurfaceOverrideMaterial(s) ?? m.Mesh.SurfaceGetMaterial(s)) as BaseMaterial3D;
                    var mat  = orig != null ? (BaseMaterial3D)orig.Duplicate() : new StandardMaterial3D();
                    // Alpha replaces the material's own alpha rather than multiplying it.
                    mat.AlbedoColor = new Godot.Color(mat.AlbedoColor.R * tint.r, mat.AlbedoColor.G * tint.g, mat.AlbedoColor.B * tint.b, alpha);
                    // Alpha from 0.999 up counts as opaque. Because repeated calls start from the
                    // previous override, transparency set once stays on.
                    if (alpha < .999f) mat.Transparency = BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass;
                    if (glowEnergy > 0f)
                    {
                        mat.EmissionEnabled = true;
                        mat.Emission = new Godot.Color(glow.r, glow.g, glow.b, 1f);
                        mat.EmissionEnergyMultiplier = glowEnergy;
                    }
                    m.SetSurfaceOverrideMaterial(s, mat);
                }
            }
        }

        /// <summary>Plain PBR material (colour, roughness, metallic) over the matching meshes.</summary>
        public void Gloss(string prefix, Color c, float roughness, float metallic)
        {
            if (Root == null) return;
            foreach (var m in FindAll<MeshInstance3D>(Root))
            {
                if (!m.Name.ToString().StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                for (int s = 0; s < m.Mesh.GetSurfaceCount(); s++)
                    m.SetSurfaceOverrideMaterial(s, new StandardMaterial3D
                    {
                        AlbedoColor = new Godot.Color(c.r, c.g, c.b, 1f),
                        Roughness = roughness, Metallic = metallic, MetallicSpecular = 1f
                    });
            }
        }

        /// <summary>Per-axis scale over the asset.</summary>
        public void SetStretch(Vector3 s) { if (Root != null) Root.Scale = new Godot.Vector3(s.x, s.y, s.z); }

        /// <summary>A tapered tube parked on a bone, from base to tip along the bone's +Y. The anchor is returned.</summary>
        public Node3D Tube(string bone, Vector3 localPos, Vector3 localEuler, float baseRadius, float tipRadius, float length,
            Color c, float alpha = 1f, Color glow = default, float glowEnergy = 0f)
        {
            // Null means no skeleton or no such bone, and nothing was attached.
            if (Skeleton == null || Skeleton.FindBone(bone) < 0) return null;
            var att = new BoneAttachment3D { BoneName = bone, Name = "Tube_" + bone };
            Skeleton.AddChild(att);
            var anchor = new Node3D { Position = new Godot.Vector3(localPos.x, localPos.y, localPos.z), RotationDegrees = new Godot.Vector3(localEuler.x, localEuler.y, localEuler.z) };
            att.AddChild(anchor);
            var mi = new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = tipRadius, BottomRadius = baseRadius, Height = length, RadialSegments = 8 },
                Position = new Godot.Vector3(0f, length * 0.5f, 0f)
            };
            mi.MaterialOverride = SpiritMaterial(c, alpha, glow, glowEnergy);
            mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            anchor.AddChild(mi);
            return anchor;
        }

        /// <summary>A bare anchor on a bone.</summary>
        public Node3D BoneNode(string bone, Vector3 localPos, Vector3 localEuler)
        {
            if (Skeleton == null || Skeleton.FindBone(bone) < 0) return null;
            var att = new BoneAttachment3D { BoneName = bone, Name = "Node_" + bone };
            Skeleton.AddChild(att);
            var anchor = new Node3D { Position = new Godot.Vector3(localPos.x, localPos.y, localPos.z), RotationDegrees = new Godot.Vector3(localEuler.x, localEuler.y, localEuler.z) };
            att.AddChild(anchor);
            return anchor;
        }

        /// <summary>A ball on a bone.</summary>
        public void Blob(string bone, Vector3 localPos, float radius, Color c, float alpha = 1f, Color glow = default, float glowEnergy = 0f)
        {
            if (Skeleton == null || Skeleton.FindBone(bone) < 0) return;
            var att = new BoneAttachment3D { BoneName = bone, Name = "Blob_" + bone };
            Skeleton.AddChild(att);
            var mi = new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = radius, Height = radius * 2f, RadialSegments = 12, Rings = 6 },
                Position = new Godot.Vector3(localPos.x, localPos.y, localPos.z)
            };
            mi.MaterialOverride = SpiritMaterial(c, alpha, glow, glowEnergy);
            mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            att.AddChild(mi);
        }

        static StandardMaterial3D SpiritMaterial(Color c, float alpha, Color glow, float glowEnergy)
        {
            var mat = new StandardMaterial3D { AlbedoColor = new Godot.Color(c.r, c.g, c.b, alpha), Roughness = 0.45f };
            if (alpha < .999f) mat.Transparency = BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass;
            if (glowEnergy > 0f)
            {
                mat.EmissionEnabled = true;
                mat.Emission = new Godot.Color(glow.r, glow.g, glow.b, 1f);
                mat.EmissionEnergyMultiplier = glowEnergy;
            }
            return mat;
        }

        /// <summary>Hides the meshes matching the prefix.</summary>
        public void Hide(string prefix)
        {
            if (Root == null) return;
            foreach (var m in FindAll<MeshInstance3D>(Root))
                if (m.Name.ToString().StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) m.Visible = false;
        }

        /// <summary>Sags the skeleton through a DroopModifier, added under the Skeleton3D on first use.</summary>
        public void SetDroop(float amount)
        {
            if (Skeleton == null) return;
            if (_droop == null)
            {
                // Before first use, a zero or negative amount creates nothing. After that the
                // modifier stays and the amount is clamped to 0..1.
                if (amount <= 0f) return;                                    // nothing to droop
                _droop = new DroopModifier { Name = "Droop" };
                Skeleton.AddChild(_droop);
            }
            _droop.Amount = Mathf.Clamp01(amount);
        }

        public string[] BoneNames()
        {
            // Without a skeleton an empty array is returned, never null.
            if (Skeleton == null) return System.Array.Empty<string>();
            var n = new string[Skeleton.GetBoneCount()];
            for (int i = 0; i < n.Length; i++) n[i] = Skeleton.GetBoneName(i);
            return n;
        }

        /// <summary>Parks a model's mesh on a bone as a plain, unskinned mesh instance named after the model.</summary>
        public void Hold(string bone, string model, Vector3 localPos, Vector3 localEuler, float scale)
        {
            if (Skeleton == null) return;
            var mesh = Models.GodotMesh(model);
            if (mesh == null) return;
            // ShowHeld finds the attachment by this name among the skeleton's direct children.
            var att = new BoneAttachment3D { BoneName = bone, Name = "Held_" + model };
            Skeleton.AddChild(att);
            var mi = new MeshInstance3D { Mesh = mesh, Name = model };
            att.AddChild(mi);
            mi.Position        = new Godot.Vector3(localPos.x, localPos.y, localPos.z);
            mi.RotationDegrees = new Godot.Vector3(localEuler.x, localEuler.y, localEuler.z);
            mi.Scale           = Godot.Vector3.One * scale;
        }

        /// <summary>World-space position of a skeleton bone's pose, with Z flipped back.</summary>
        public bool BoneWorldPosition(string bone, out Vector3 pos)
        {
            pos = Vector3.zero;
            // GlobalTransform is only valid while the skeleton is in the scene tree.
            if (Skeleton == null || !Skeleton.IsInsideTree()) return false;
            int i = Skeleton.FindBone(bone);
            if (i < 0) return false;
            // The bone pose is relative to the skeleton, so the skeleton's global transform is
            // applied.
            var p = Skeleton.GlobalTransform * Skeleton.GetBoneGlobalPose(i).Origin;
            // Z is negated to undo the flip made in SetOffset.
            pos = new Vector3(p.X, p.Y, -p.Z);
            return true;
        }

        public void ShowHeld(string model, bool show)
        {
            if (Skeleton == null) return;
            foreach (var c in Skeleton.GetChildren())
                if (c is BoneAttachment3D att && att.Name == (StringName)("Held_" + model)) att.Visible = show;
        }

        /// <summary>Detaches from the bridge when the native is destroyed.</summary>
        internal override void EngineDestroy() { Bridge.Detach(this); }

        static readonly Dictionary<string, AnimationLibrary> _libs =
            new Dictionary<string, AnimationLibrary>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Warms the model templates and clip libraries ahead of use; headOnlyBodies also get their head cuts cached.</summary>
        public static void Preload(string[] files, string[] anims, string[] headOnlyBodies = null)
        {
            if (files != null)
                foreach (var f in files) Template(f);
            if (anims != null)
                foreach (var a in anims) Library(a);
            if (headOnlyBodies != null)
                foreach (var body in headOnlyBodies)
                {
                    var t = Instantiate(body);
                    var skel = t != null ? FindFirst<Skeleton3D>(t) : null;
                    // The temporary instance exists only to fill the head-cut cache.
                    if (skel != null) CutToHead(body, skel);
                    t?.Free();                                              // un-adopted temp — Free, not Dispose
                }
        }

        /// <summary>Every skinned mesh under the skeleton, except the eyes, is swapped for a copy that keeps only what the
        /// head and neck bones carry. Cuts are cached per body and mesh.</summary>
        static void CutToHead(string body, Skeleton3D skel)
        {
            HashSet<int> keep = null;
            foreach (var ch in skel.GetChildren())
                if (ch is MeshInstance3D mi && mi.Skin != null && mi.Mesh != null &&
                    !mi.Name.ToString().StartsWith("Eye", StringComparison.OrdinalIgnoreCase))
                {
                    // Cuts are keyed by body and mesh name and shared by every instance of that
                    // body.
                    var ck = (body, mi.Name.ToString());
                    if (!_headCuts.TryGetValue(ck, out var cut))
                        _headCuts[ck] = cut = KeepBones(mi.Mesh, keep ??= new HashSet<int> { skel.FindBone("Head"), skel.FindBone("neck_01") });
                    mi.Mesh = cut;
                }
        }

        static readonly Dictionary<(string, string), ArrayMesh> _headCuts = new Dictionary<(string, string), ArrayMesh>();

        static Node3D Instantiate(string rel)
        {
            return Template(rel)?.Duplicate(15) as Node3D;
        }

        /// <summary>The unadopted source scene, imported once per model file; the copies duplicate it.
        /// Freed when the application quits.</summary>
        static Node3D Template(string rel)
        {
            if (!_templates.TryGetValue(rel, out var t))
            {
                var path = Path.Combine(Dir, rel);
                if (!File.Exists(path)) return null;
                var doc = new GltfDocument();
                var state = new GltfState();
                var planned = SharedPictures.Plan(path, out var bytes);
                // With a plan, the file is parsed from the returned bytes. The forward-slash base
                // path with a trailing slash lets relative external files resolve.
                var err = planned != null ? doc.AppendFromBuffer(bytes, Path.GetDirectoryName(path).Replace('\\', '/') + "/", state)
                                          : doc.AppendFromFile(path, state);
                // Failures are not cached, so the next call retries the import.
                if (err != Godot.Error.Ok) return null;
                if (planned != null) SharedPictures.Apply(state, planned);
                t = doc.GenerateScene(state) as Node3D;
                if (t == null) return null;
                // The quit handler is added only when the first template is stored, and
                // ReleaseTemplates removes it.
                if (_templates.Count == 0) Application.quitting += ReleaseTemplates;
                _templates[rel] = t;
            }
            return t;
        }

        static void ReleaseTemplates()
        {
            Application.quitting -= ReleaseTemplates;
            foreach (var t in _templates.Values) if (GodotObject.IsInstanceValid(t)) t.Free();
            _templates.Clear();
            _libs.Clear();
            _headCuts.Clear();
        }

        static AnimationLibrary Library(string rel)
        {
            if (_libs.TryGetValue(rel, out var lib)) return lib;
            var src = Instantiate(rel);
            AnimationLibrary result = null;
            var src_player = src != null ? FindFirst<AnimationPlayer>(src) : null;
            if (src_player != null) result = src_player.GetAnimationLibrary("");   // the glTF importer's default (empty-name) library
            src?.Free();                                      // un-adopted temp — Free, not Dispose
            // A null result is cached too, so a file without clips is loaded and warned about only
            // once.
            _libs[rel] = result;
            if (result == null) Debug.LogWarning($"[CHARACTER] no animations in {rel}");
            return result;
        }

        /// <summary>
        /// Depth-first search that includes the starting node itself.
        /// </summary>
        static T FindFirst<T>(Node n) where T : Node
        {
            if (n is T t) return t;
            foreach (var c in n.GetChildren())
            {
                var f = FindFirst<T>(c);
                if (f != null) return f;
            }
            return null;
        }

        static List<T> FindAll<T>(Node n, List<T> into = null) where T : Node
        {
            into ??= new List<T>();
            if (n is T t) into.Add(t);
            foreach (var c in n.GetChildren()) FindAll(c, into);
            return into;
        }

        /// <summary>A copy of the mesh keeping only triangles whose vertices all have a kept bone as their heaviest weight.
        /// Surfaces, formats and materials carry over; the assigned Skeleton skins the copy like the original.</summary>
        static ArrayMesh KeepBones(Godot.Mesh mesh, HashSet<int> keep)
        {
            var outm = new ArrayMesh();
            for (int s = 0; s < mesh.GetSurfaceCount(); s++)
            {
                var arr = mesh.SurfaceGetArrays(s);
                var vert = arr[(int)Godot.Mesh.ArrayType.Vertex].AsVector3Array();
                var bones = arr[(int)Godot.Mesh.ArrayType.Bones].AsInt32Array();
                var wts = arr[(int)Godot.Mesh.ArrayType.Weights].AsFloat32Array();
                var tris = arr[(int)Godot.Mesh.ArrayType.Index].AsInt32Array();
                // Bone influences per vertex, for example 400 bone entries over 100 vertices gives
                // 4. An empty surface falls back to 4.
                int stride = vert.Length != 0 ? bones.Length / vert.Length : 4;
                var inside = new bool[vert.Length];
                for (int v = 0; v < vert.Length; v++)
                {
                    // Ties keep the first influence listed.
                    int best = -1; float bw = -1f;
                    for (int k = 0; k < stride; k++)
                        if (wts[v * stride + k] > bw) { bw = wts[v * stride + k]; best = bones[v * stride + k]; }
                    inside[v] = keep.Contains(best);
                }
                var kept = new List<int>(tris.Length);
                // A triangle survives only if all three corners are inside, so triangles
                // straddling the neck border are dropped.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                    if (inside[tris[i]] && inside[tris[i + 1]] && inside[tris[i + 2]])
                    { kept.Add(tris[i]); kept.Add(tris[i + 1]); kept.Add(tris[i + 2]); }
                // Only the index list shrinks. Vertex arrays stay whole, so bone and weight
                // indices still line up.
                arr[(int)Godot.Mesh.ArrayType.Index] = kept.ToArray();
                outm.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, arr, null, null,
                    mesh is ArrayMesh am ? am.SurfaceGetFormat(s) : 0);
                outm.SurfaceSetMaterial(s, mesh.SurfaceGetMaterial(s));
            }
            return outm;
        }
    }
}
