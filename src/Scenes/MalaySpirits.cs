using System;
using System.Collections.Generic;
using Godot;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;
using Quaternion = UnityEngine.Quaternion;
using Mathf = UnityEngine.Mathf;
using Models = UnityEngine.Models;
using AnimatedModel = UnityEngine.AnimatedModel;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// Folklore spirits: modular mannequins wearing the fantasy outfits, posed with
    /// Universal Animation Library motions, then tinted, washed with ghost-light or given
    /// extra parts.  The pontianak and langsuir are long black-haired women with long nails;
    /// the penanggal is a floating head trailing its innards; the toyol is a small crouching
    /// imp with ember eyes; the hantu raya is a dark giant in a villager's clothes; the hantu
    /// galah is a gaunt, stretched-tall figure; the jembalang is the helmed warden; the hantu
    /// pemburu hunts with a pack of spectral hounds; the orang minyak is oil-black; the polong
    /// is a tiny woman over her bottle; the pelesit is a cricket; the bajang is a small ghostly
    /// wolf; the orang bunian are a translucent golden pair; the pocong is a shrouded corpse
    /// that hops; and the jins are coloured lamp-genies whose bodies end in smoke.
    /// </summary>
    public static class MalaySpirits
    {
        const string Female = "Characters/Body/Superhero_Female_FullBody.gltf";
        const string Male = "Characters/Body/Superhero_Male_FullBody.gltf";
        const string LongHair = "Characters/Hair/Hair_Long.gltf";

        /// <summary>
        /// The full preview builds exactly these names, in this order, and each must match a case
        /// in Build. JinPuteh, JinHijau, JinBiru and JinKuning can be built by name but are not
        /// listed here. TreeSpirit and BeautifulWoman have no name at all.
        /// </summary>
        public static readonly string[] Names =
        {
            "Pontianak", "Langsuir", "LangsuirOwl", "Penanggal", "Toyol", "HantuRaya",
            "HantuGalah", "Jembalang", "HantuPemburu", "OrangMinyak", "Polong", "Pelesit", "Bajang",
            "OrangBunian", "Pocong", "RajaJin", "JinHitam"
        };

        // Universal Animation Library (CC0) animation sheets.
        static readonly string[] Anims = { "Characters/Anims/UAL1_Standard.glb", "Characters/Anims/UAL2_Standard.glb" };

        static readonly Color Black = new Color(0.07f, 0.06f, 0.06f);
        static readonly Color Ember = new Color(1.0f, 0.15f, 0.05f);   // eyes
        static readonly Color Pale = new Color(0.86f, 0.88f, 0.9f);    // a ghost fades into the light
        static readonly Color Nail = new Color(0.8f, 0.76f, 0.66f);    // keratin-colour

        public static AnimatedModel Build(string name, GameObject host)
        {
            switch (name)
            {
                case "Pontianak": return Pontianak(host);
                case "Langsuir": return Langsuir(host);
                // LangsuirOwl, Pelesit and Pocong build plain GameObjects, so Build returns null
                // for them even when they succeed. A null from Build does not by itself mean
                // failure.
                case "LangsuirOwl": LangsuirOwl(host); return null;
                case "Penanggal": return Penanggal(host);
                case "Toyol": return Toyol(host);
                case "HantuRaya": return HantuRaya(host);
                case "HantuGalah": return HantuGalah(host);
                case "Jembalang": return Jembalang(host);
                case "HantuPemburu": return HantuPemburu(host);
                case "OrangMinyak": return OrangMinyak(host);
                case "Polong": return Polong(host);
                case "Pelesit": Pelesit(host); return null;
                case "Bajang": return Bajang(host);
                case "OrangBunian": return OrangBunian(host);
                case "Pocong": Pocong(host); return null;
                case "RajaJin": return Jin(host, JinKind.Raja);
                case "JinHitam": return Jin(host, JinKind.Hitam);
                case "JinPuteh": return Jin(host, JinKind.Puteh);
                case "JinHijau": return Jin(host, JinKind.Hijau);
                case "JinBiru": return Jin(host, JinKind.Biru);
                case "JinKuning": return Jin(host, JinKind.Kuning);
                default:
                    // An unknown name only logs, and the host is left with nothing attached.
                    UnityEngine.Debug.LogWarning("[SPIRITS] no spirit called " + name);
                    return null;
            }
        }

        // ------------------------------------------------------------ the pontianak

        /// <summary>
        /// The Malay ghost's standard appearance - white gown, long black hair, long nails,
        /// red eyes, hovering a little above the ground.
        /// </summary>
        public static AnimatedModel Pontianak(GameObject host)
        {
            var m = AnimatedModel.Build(host, Female,
                new[] { "Characters/Outfits/Female_Wizard.gltf", LongHair },
                true, Anims);
            // If the body fails to load, nothing else is added to the host: no tint, nails or
            // hover.
            if (m == null) return null;

            // Pure white gown, pale skin, deep black hair, red eyes.
            m.Tint("Female_Wizard", new Color(2.4f, 2.4f, 2.4f));
            m.Tint("Superhero", new Color(1.25f, 1.22f, 1.2f));
            m.Tint("Hair", Black);
            m.Ghostly("Female_Wizard", Pale, 0.82f, new Color(0.75f, 0.8f, 0.85f), 0.35f);
            m.Ghostly("Superhero", Color.white, 0.9f, new Color(0.6f, 0.62f, 0.65f), 0.2f);
            m.Glow("Eyes", Ember, 4f);

            // Fingernails that pass for claws at a glance.
            Nails(m, 0.07f);

            m.Play("Idle_Loop", 0f, 0.6f);
            Hover(host, m, 0.25f, 0.06f, 0.35f);
            return m;
        }

        /// <summary>
        /// A woman who looks like any other woman: deep black hair, a white gown - or, for the
        /// langsuir reading, a green noble's dress without its crown - standing about and talking.
        /// </summary>
        /// <param name="langsuir">The langsuir reading rather than any woman you pass on the road.</param>
        public static AnimatedModel BeautifulWoman(GameObject host, bool langsuir)
        {
            var body = langsuir ? "Female_Noble" : "Female_Wizard";
            var m = AnimatedModel.Build(host, Female,
                new[] { "Characters/Outfits/" + body + ".gltf", LongHair },
                true, Anims);
            if (m == null) return null;
            // Only the noble dress has crown and accessory parts to hide. The tint below uses the
            // same outfit name chosen above.
            if (langsuir) { m.Hide("Female_Noble_Head_Crown"); m.Hide("Female_Noble_Acc"); }
            m.Tint(body, langsuir ? new Color(0.35f, 0.75f, 0.42f) : new Color(2.4f, 2.4f, 2.4f));
            m.Tint("Hair", Black);
            // A person: standing about, not the wind-borne drift.
            m.Play("Idle_Talking_Loop", 0f, 1f);
            return m;
        }

        public static AnimatedModel Langsuir(GameObject host)
        {
            var m = AnimatedModel.Build(host, Female,
                new[] { "Characters/Outfits/Female_Noble.gltf", LongHair },
                true, Anims);
            if (m == null) return null;

            m.Hide("Female_Noble_Head_Crown");
            m.Hide("Female_Noble_Acc");
            m.Tint("Female_Noble", new Color(0.35f, 0.75f, 0.42f));
            m.Tint("Superhero", new Color(1.2f, 1.18f, 1.15f));
            m.Tint("Hair", Black);
            m.Ghostly("Female_Noble", Color.white, 0.85f, new Color(0.2f, 0.45f, 0.25f), 0.3f);
            m.Glow("Eyes", Ember, 3f);

            // Long black tresses hanging from the back of the head.
            for (int side = -1; side <= 1; side++)
                m.Tube("Head", new Vector3(0.045f * side, 0.06f, -0.09f), new Vector3(180, 0, 4f * side),
                    0.06f, 0.035f, 1.45f, Black);

            // These nails are more than twice the length of the pontianak's 0.07.
            Nails(m, 0.16f);                         // the bird's talons showing through
            m.Play("Idle_Loop", 0f, 0.5f);
            Hover(host, m, 1.4f, 0.15f, 0.25f);
            return m;
        }

        /// <summary>
        /// The owl she is said to appear as - pale, wide-eyed - with ear tufts.
        /// </summary>
        public static GameObject LangsuirOwl(GameObject host)
        {
            var owl = Models.Spawn("Animals/Owl", host.transform, Vector3.zero, 0f, 1.6f,
                new Color(0.62f, 0.7f, 0.62f));
            // Without the owl, no tufts are added.
            if (owl == null) return null;
            // Ear tufts.
            foreach (float side in new[] { -0.035f, 0.035f })
                for (int i = 0; i < 3; i++)
                {
                    var tuft = GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Cylinder);
                    // The tufts hang from the host, not the owl, so their positions are in host
                    // space. Their colliders are removed so the decoration blocks nothing.
                    UnityEngine.Object.Destroy(tuft.GetComponent<Collider>());
                    tuft.transform.SetParent(host.transform, false);
                    // Three tufts per side step 0.012 across and 0.004 forward. With the yaws of
                    // -15, 0 and 15 they fan out, all pitched 70°.
                    tuft.transform.localPosition = new Vector3(side + (i - 1) * 0.012f, 0f,
                                                               0.04f + i * 0.004f);
                    tuft.transform.localRotation = Quaternion.Euler(70, (i - 1) * 15, 0);
                    tuft.transform.localScale = new Vector3(0.006f, 0.04f, 0.006f);
                }
            return owl;
        }

        /// <summary>
        /// A severed head, trailing its innards out below the neck.
        /// The guts are tubes that sway as she floats.
        /// </summary>
        public static AnimatedModel Penanggal(GameObject host)
        {
            var m = AnimatedModel.Build(host, Female, new[] { LongHair },
                true, Anims);
            if (m == null) return null;

            m.Tint("Superhero", new Color(1.1f, 0.98f, 0.95f));
            m.Tint("Hair", Black);
            m.Glow("Eyes", Ember, 4f);

            var wet = new Color(0.55f, 0.12f, 0.14f);
            var inside = new Color(0.35f, 0.02f, 0.03f);

            // The neck: a cap over the stump, and a few ribboned vessels around it, children of
            // the neck bone.
            m.Blob("neck_01", new Vector3(0f, -0.14f, 0.01f), 0.075f, wet, 1f, inside, 0.6f);
            var guts = new List<Godot.Node3D>();
            for (int i = 0; i < 5; i++)
            {
                // Five vessels set 72° apart (0, 72, 144, 216, 288) ring the stump at radius
                // 0.035. The lengths array is indexed by i, so it must keep one entry per vessel.
                float a = i * 72f;
                var t = m.Tube("neck_01",
                    new Vector3(0.035f * Mathf.Cos(a * Mathf.Deg2Rad), -0.16f,
                                0.035f * Mathf.Sin(a * Mathf.Deg2Rad)),
                    new Vector3(180 + 8f * Mathf.Sin(a), a, 6f * Mathf.Cos(a)),
                    0.022f, 0.012f, new[] { 0.55f, 0.8f, 0.42f, 0.95f, 0.66f }[i],
                    wet, 1f, inside, 0.5f);
                // Only tubes that were actually made go into the sway list, so the hover never
                // receives null entries from here.
                if (t != null) guts.Add(t);
            }

            m.Play("Idle_Loop", 0f, 0.3f);
            // The vessels are handed to the hover so they sway as she floats.
            Hover(host, m, 1.9f, 0.2f, 0.5f, guts);
            return m;
        }

        /// <summary>
        /// A small crouching imp with ember eyes, built on the Puglin rig with its stick and
        /// tusks hidden.
        /// </summary>
        public static AnimatedModel Toyol(GameObject host)
        {
            var m = AnimatedModel.Build(host, "Creatures/Bestiary/Puglin.glb", null,
                false, Anims);
            if (m == null) return null;

            m.Hide("Puglin_Stick");
            m.Hide("Puglin_Tusks");
            m.SetScale(0.6f);
            m.Tint("Puglin", new Color(0.62f, 0.78f, 0.6f));
            // Mirrored at x ±0.045 on the head, these two ember blobs are the eyes, with emission
            // 5.
            m.Blob("Head", new Vector3(0.045f, 0.09f, 0.13f), 0.018f, Ember, 1f, Ember, 5f);
            m.Blob("Head", new Vector3(-0.045f, 0.09f, 0.13f), 0.018f, Ember, 1f, Ember, 5f);

            m.Play("Crouch_Fwd_Loop", 0f, 0.8f);
            return m;
        }

        /// <summary>
        /// A giant in a villager's clothes - the peasant tunic, nearly twice a person's
        /// height - dark and shadowy, with burning eyes, arms folded.
        /// </summary>
        public static AnimatedModel HantuRaya(GameObject host)
        {
            var r = AnimatedModel.Build(host, Male,
                new[] { "Characters/Outfits/Male_Peasant.gltf", "Characters/Hair/Hair_SimpleParted.gltf" },
                true, Anims);
            if (r == null) return null;
            r.SetScale(1.75f);
            r.Ghostly("", new Color(0.12f, 0.1f, 0.11f), 0.78f, default(Color), 0f);
            r.Glow("Eyes", Ember, 6f);
            r.Play("Idle_FoldArms_Loop", 0f, 0.7f);
            return r;
        }

        /// <summary>
        /// A tiny woman, a twentieth of a person's height, hovering over the bottle she is kept
        /// in and glowing blood-red.
        /// </summary>
        public static AnimatedModel Polong(GameObject host)
        {
            Models.Spawn("Potion", host.transform, Vector3.zero, 0f, 0.22f, new Color(0.7f, 0.65f, 0.55f));
            // The figure hangs from its own child node 0.3 up, so it floats over the bottle. If
            // the figure fails to build, the bottle and the empty node remain and null is
            // returned.
            var fig = new GameObject("PolongFigure");
            fig.transform.SetParent(host.transform, false);
            fig.transform.localPosition = new Vector3(0f, 0.3f, 0f);
            var p = AnimatedModel.Build(fig, Female,
                new[] { "Characters/Outfits/Female_Peasant.gltf", LongHair },
                true, Anims);
            if (p == null) return null;
            // A scale of 0.05 gives the twentieth of a person's height.
            p.SetScale(0.05f);
            p.Ghostly("", new Color(0.9f, 0.15f, 0.12f), 0.85f, new Color(0.9f, 0.08f, 0.05f), 2.2f);
            p.Play("Idle_Loop", 0f, 1f);
            Hover(fig, p, 0f, 0.012f, 0.9f);
            return p;
        }

        /// <summary>
        /// The pelesit, a sorcerer's small familiar, here a reddish cricket.
        /// </summary>
        public static GameObject Pelesit(GameObject host)
        {
            return Models.Spawn("Animals/BellCricket", host.transform, Vector3.zero, 0f, 40f,
                new Color(0.55f, 0.12f, 0.1f));
        }

        /// <summary>
        /// The bajang, a familiar shrunk to pocket size: a small, dim, ghostly wolf with its
        /// head low.
        /// </summary>
        public static AnimatedModel Bajang(GameObject host)
        {
            var m = AnimatedModel.BuildCreature(host, "Creatures/Wolf.gltf");
            if (m == null) return null;
            m.SetScale(0.2f);                        // pocket-sized
            m.Ghostly("", new Color(0.35f, 0.3f, 0.26f), 0.8f, new Color(0.25f, 0.2f, 0.15f), 0.2f);
            m.Play("Idle_2_HeadLow", 0f, 1f);
            return m;
        }

        /// <summary>
        /// The pole ghost: a gaunt villager stretched thin and very tall, grey and half-seen,
        /// with pale eyes high above the path.
        /// </summary>
        public static AnimatedModel HantuGalah(GameObject host)
        {
            var m = AnimatedModel.Build(host, Male,
                new[] { "Characters/Outfits/Male_Peasant.gltf", LongHair },
                true, Anims);
            if (m == null) return null;
            // The figure is 2.7 times as tall but only 0.55 as wide and deep, which gives the
            // gaunt pole shape.
            m.SetStretch(new Vector3(0.55f, 2.7f, 0.55f));
            m.Ghostly("", new Color(0.45f, 0.47f, 0.42f), 0.8f,
                      new Color(0.2f, 0.22f, 0.18f), 0.25f);
            m.Tint("Hair", Black);
            m.Glow("Eyes", new Color(0.9f, 0.85f, 0.6f), 2f);
            m.Play("Zombie_Idle_Loop", 0f, 0.5f);
            return m;
        }

        /// <summary>
        /// The earth spirit as a helmed warden, lit from within with ember-coloured light.
        /// </summary>
        public static AnimatedModel Jembalang(GameObject host)
        {
            // The Hellwarden: sword hidden - scenery shouldn't menace - pauldrons tinted green,
            // skull glowing, and set lower on his footprint.
            var j = AnimatedModel.Build(host, "Creatures/Bestiary/Hellwarden.glb", null,
                false, Anims);
            if (j == null) return null;
            j.Hide("Hellwarden_Sword");
            j.Ghostly("Hellwarden", new Color(1.1f, 0.9f, 0.6f), 1f, new Color(0.35f, 0.22f, 0.08f), 0.35f);
            j.Tint("Hellwarden_Pauldrons", new Color(0.7f, 1f, 0.55f));
            j.Glow("Hellwarden_Skull", new Color(0.9f, 0.55f, 0.15f), 0.8f);
            // This sets him 0.9 lower on his footprint.
            j.SetLift(-0.9f);
            j.Play("Zombie_Idle_Loop", 0f, 0.6f);
            return j;
        }

        /// <summary>
        /// The spectral huntsman: a pale blue ghost of a bearded ranger holding a spear, with
        /// three ghostly hounds in front of him and a crow perched above.
        /// </summary>
        public static AnimatedModel HantuPemburu(GameObject host)
        {
            // The ranger as the pack leader: hood off, spear in hand, three hounds at his feet.
            var p = AnimatedModel.Build(host, Male,
                new[] { "Characters/Outfits/Male_Ranger.gltf", LongHair, "Characters/Hair/Hair_Beard.gltf" },
                true, Anims);
            if (p == null) return null;
            var ghostBlue = new Color(0.62f, 0.75f, 0.9f);
            p.Hide("Male_Ranger_Head_Hood");   // the hood is for a living ranger
            p.Ghostly("", ghostBlue, 0.7f, new Color(0.3f, 0.42f, 0.6f), 0.5f);
            p.Glow("Eyes", new Color(0.7f, 0.9f, 1f), 3f);
            p.Hold("hand_r", "Spear", new Vector3(0, 0.05f, 0.02f), new Vector3(90, 0, 0), 0.2f);
            p.Play("Idle_Loop", 0f, 0.8f);

            for (int i = 0; i < 3; i++)
            {
                var hound = new GameObject("PemburuHound" + i);
                hound.transform.SetParent(host.transform, false);
                // The hounds stand at x -1.1, 0 and 1.1, with the middle one 0.5 further forward
                // at z 1.6, forming a shallow arc in front of the huntsman.
                hound.transform.localPosition = new Vector3(-1.1f + i * 1.1f, 0f, 1.1f + (i == 1 ? 0.5f : 0f));
                var h = AnimatedModel.BuildCreature(hound, "Creatures/Wolf.gltf");
                // A hound that fails to load leaves its empty holder behind, and the other hounds
                // still build.
                if (h == null) continue;
                h.SetScale(0.3f);
                h.Ghostly("", ghostBlue, 0.6f, new Color(0.3f, 0.42f, 0.6f), 0.5f);
                // The middle hound uses a different idle, and speeds of 0.8, 0.9 and 1.0 keep the
                // three out of step.
                h.Play(i == 1 ? "Idle" : "Idle_2", 0f, 0.8f + 0.1f * i);
            }

            // the crow perched above the hunt
            var crow = new GameObject("Baberek");
            crow.transform.SetParent(host.transform, false);
            // The crow sits 2.9 up, above the huntsman, and is turned 30°.
            crow.transform.localPosition = new Vector3(0.6f, 2.9f, 0.3f);
            Models.Spawn("Animals/Crow", crow.transform, Vector3.zero, 30f, 1f, new Color(0.25f, 0.25f, 0.3f));
            return p;
        }

        /// <summary>
        /// An oil-black man: a plain male rig solidly black and wet-glossy, with ember eyes,
        /// crouching.
        /// </summary>
        public static AnimatedModel OrangMinyak(GameObject host)
        {
            var m = AnimatedModel.Build(host, Male, null, false, Anims);
            if (m == null) return null;
            // wet-black skin and eyebrows at a low metallic, or he'd read as chrome rather than oil.
            m.Gloss("Superhero", new Color(0.03f, 0.03f, 0.035f), 0.08f, 0.35f);
            m.Gloss("Eyebrows", new Color(0.03f, 0.03f, 0.035f), 0.08f, 0.35f);
            m.Glow("Eyes", Ember, 3f);
            m.Play("Crouch_Idle_Loop", 0f, 1f);
            return m;
        }

        // ------------------------------------------------------ orang bunian-kind spirits
        //
        // Translucent nobles without their crowns, washed with coloured ghost-light.

        /// <summary>
        /// A tree-spirit: mossy, gentle, watching - the orang bunian of the jungle.
        /// </summary>
        public static AnimatedModel TreeSpirit(GameObject host, bool woman)
        {
            var moss = new Color(0.55f, 0.95f, 0.6f);
            var m = woman
                ? AnimatedModel.Build(host, Female,
                      new[] { "Characters/Outfits/Female_Noble.gltf", LongHair },
                      true, Anims)
                : AnimatedModel.Build(host, Male,
                      new[] { "Characters/Outfits/Male_Noble.gltf", "Characters/Hair/Hair_SimpleParted.gltf" },
                      true, Anims);
            if (m == null) return null;
            // The crown's part name follows the chosen sex, and only the female outfit has its
            // accessory part hidden.
            m.Hide(woman ? "Female_Noble_Head_Crown" : "Male_Noble_Head_Crown");
            if (woman) m.Hide("Female_Noble_Acc");
            m.Ghostly("", new Color(0.8f, 1f, 0.85f), 0.35f, moss, 0.9f);
            m.Play("Crouch_Idle_Loop", 0f, 0.8f);

            return m;
        }

        /// <summary>
        /// The orang bunian proper: one translucent golden man and, just beside him,
        /// one woman with her hair in buns.
        /// </summary>
        public static AnimatedModel OrangBunian(GameObject host)
        {
            var gold = new Color(0.9f, 0.8f, 0.55f);
            var man = AnimatedModel.Build(host, Male,
                new[] { "Characters/Outfits/Male_Noble.gltf", "Characters/Hair/Hair_SimpleParted.gltf" },
                true, Anims);
            if (man == null) return null;
            man.Hide("Male_Noble_Head_Crown");
            man.Ghostly("", Color.white, 0.28f, gold, 0.6f);
            man.Play("Idle_Talking_Loop", 0f, 0.7f);

            var g = new GameObject("BunianWoman");
            g.transform.SetParent(host.transform, false);
            // She stands 0.9 to his side and 0.1 forward, turned -25° towards him.
            g.transform.localPosition = new Vector3(0.9f, 0f, 0.1f);
            g.transform.localRotation = Quaternion.Euler(0, -25, 0);
            var woman = AnimatedModel.Build(g, Female,
                new[] { "Characters/Outfits/Female_Noble.gltf", "Characters/Hair/Hair_Buns.gltf" },
                true, Anims);
            // If the woman fails to build, the man stands alone. The man is returned either way.
            if (woman != null)
            {
                woman.Hide("Female_Noble_Head_Crown");
                woman.Hide("Female_Noble_Acc");
                woman.Ghostly("", Color.white, 0.28f, gold, 0.6f);
                woman.Play("Idle_Loop", 0f, 0.7f);
            }
            return man;
        }

        /// <summary>
        /// The pocong: a shrouded corpse that hops about on its bound ankles - a wrapped body
        /// with tied bindings, a dark face showing through the cloth and glowing red eyes.
        /// </summary>
        public static GameObject Pocong(GameObject host)
        {
            // Every part hangs from this one child, so PocongHop on it moves the whole figure
            // together.
            var body = new GameObject("PocongBody");
            body.transform.SetParent(host.transform, false);
            var cloth = new Color(0.86f, 0.84f, 0.78f);
            var slack = new Color(0.7f, 0.68f, 0.62f);

            // the body, wrapped tight
            Part(body.transform, UnityEngine.PrimitiveType.Capsule, new Vector3(0, 0.88f, 0),
                new Vector3(0.55f, 0.88f, 0.48f), cloth, null);
            // the folded head-piece and its tied top
            Part(body.transform, UnityEngine.PrimitiveType.Sphere, new Vector3(0, 1.79f, 0),
                new Vector3(0.13f, 0.1f, 0.13f), slack, null);
            // Two tall lobes at x ±0.05 above the head-piece make the tied top.
            Part(body.transform, UnityEngine.PrimitiveType.Sphere, new Vector3(0.05f, 1.86f, 0),
                new Vector3(0.07f, 0.12f, 0.05f), cloth, null);
            Part(body.transform, UnityEngine.PrimitiveType.Sphere, new Vector3(-0.05f, 1.86f, 0),
                new Vector3(0.07f, 0.12f, 0.05f), cloth, null);
            // the bindings
            Part(body.transform, UnityEngine.PrimitiveType.Cylinder, new Vector3(0, 1.45f, 0),
                new Vector3(0.57f, 0.015f, 0.5f), slack, null);
            // The bindings are flat discs (0.015 high) slightly wider than the body, 0.57 against
            // 0.55 and 0.5 against 0.48, so they show on its surface. The lowest, at 0.18, is
            // narrower (0.54 by 0.47) where the body tapers toward its base.
            Part(body.transform, UnityEngine.PrimitiveType.Cylinder, new Vector3(0, 0.95f, 0),
                new Vector3(0.57f, 0.015f, 0.5f), slack, null);
            Part(body.transform, UnityEngine.PrimitiveType.Cylinder, new Vector3(0, 0.18f, 0),
                new Vector3(0.54f, 0.015f, 0.47f), slack, null);
            // the face
            Part(body.transform, UnityEngine.PrimitiveType.Sphere, new Vector3(0, 1.6f, 0.2f),
                new Vector3(0.2f, 0.24f, 0.1f), new Color(0.3f, 0.27f, 0.24f), null);
            // The eyes sit 0.05 in front of the face sphere. Their glow is Ember times 2.5, i.e.
            // (2.5, 0.375, 0.125).
            Part(body.transform, UnityEngine.PrimitiveType.Sphere, new Vector3(0.045f, 1.63f, 0.25f),
                Vector3.one * 0.03f, Ember, Ember * 2.5f);
            Part(body.transform, UnityEngine.PrimitiveType.Sphere, new Vector3(-0.045f, 1.63f, 0.25f),
                Vector3.one * 0.03f, Ember, Ember * 2.5f);

            // The hop itself.
            body.AddComponent<PocongHop>();
            return body;
        }

        static void Part(Transform parent, UnityEngine.PrimitiveType shape, Vector3 local, Vector3 scale,
                         Color colour, Color? glow)
        {
            var p = GameObject.CreatePrimitive(shape);
            p.transform.SetParent(parent, false);
            p.transform.localPosition = local;
            p.transform.localScale = scale;
            // The collider is removed so these scenery parts collide with nothing.
            UnityEngine.Object.Destroy(p.GetComponent<Collider>());
            var mat = p.GetComponent<MeshRenderer>().material;
            mat.color = colour;
            // With no glow, the material's emission is left as it was. The keyword is switched on
            // and the colour set only when a glow is given.
            if (glow.HasValue)
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", glow.Value);
            }
        }

        // ------------------------------------------------------ the Jin

        /// <summary>Colour family of the spirit's body.  Hitam (and any unlisted kind) is the dark
        /// one; the others are coloured.</summary>
        public enum JinKind { Raja, Hitam, Puteh, Hijau, Biru, Kuning }

        /// <summary>
        /// A Jin: a bearded giant whose legs give way to a trail of smoke, holding a brass lamp.
        /// The raja wears the noble's clothes and a gilded crown; the rest wear the wizard's.
        /// </summary>
        public static AnimatedModel Jin(GameObject host, JinKind kind)
        {
            bool raja = kind == JinKind.Raja;
            string body = raja ? "Male_Noble" : "Male_Wizard";
            var m = AnimatedModel.Build(host, Male,
                new[] { "Characters/Outfits/" + body + ".gltf", LongHair, "Characters/Hair/Hair_Beard.gltf" },
                true, Anims);
            if (m == null) return null;

            // The legs and feet of whichever outfit was chosen are hidden so the smoke trail below
            // takes their place. The part names follow body, e.g. "Male_Wizard_Legs".
            m.Hide(body + "_Legs"); m.Hide(body + "_Feet");
            if (raja) m.Hide("Male_Noble_Acc_Pauldron_Lion");   // the lion badge reads as a hostile crest
            Color smoke;
            Color warm;
            Color glow;
            switch (kind)
            {
                case JinKind.Raja:
                    smoke = new Color(0.45f, 0.2f, 0.6f); warm = new Color(0.5f, 0.25f, 0.7f); glow = new Color(1, 0.8f, 0.2f); break;
                case JinKind.Puteh:
                    smoke = new Color(1.6f, 1.6f, 1.6f); warm = new Color(0.7f, 0.72f, 0.75f); glow = new Color(0.7f, 0.9f, 1f); break;
                case JinKind.Hijau:
                    smoke = new Color(0.3f, 0.7f, 0.35f); warm = new Color(0.15f, 0.5f, 0.2f); glow = new Color(0.8f, 1f, 0.4f); break;
                case JinKind.Biru:
                    smoke = new Color(0.3f, 0.45f, 0.95f); warm = new Color(0.15f, 0.3f, 0.8f); glow = new Color(0.6f, 0.9f, 1f); break;
                case JinKind.Kuning:
                    smoke = new Color(1f, 0.85f, 0.3f); warm = new Color(0.7f, 0.55f, 0.1f); glow = new Color(1f, 0.4f, 0.1f); break;
                // Hitam lands here, and so does any JinKind value not listed above, giving the
                // dark smoke and ember eyes.
                default:
                    smoke = new Color(0.12f, 0.1f, 0.12f); warm = new Color(0.08f, 0.04f, 0.06f); glow = Ember; break;
            }

            m.SetScale(2f);                              // taller than life
            m.Ghostly("", smoke, 0.85f, warm, 0.45f);
            // Only the noble outfit has a crown, so the gilding applies to the raja alone.
            if (raja) m.Gloss("Male_Noble_Head_Crown", new Color(0.95f, 0.72f, 0.2f), 0.3f, 0.9f);
            m.Tint("Hair", kind == JinKind.Puteh ? new Color(1.4f, 1.4f, 1.4f) : Black);
            m.Glow("Eyes", glow, 5f);

            // smoke trailing where the clothes stop, thinning as it goes down
            var trail = new List<Godot.Node3D>();
            // There are four segments placed 0.22 apart, each 0.3 long, so neighbours overlap by
            // 0.08 and the column shows no gaps. Their tops sit at -0.05, -0.27, -0.49 and -0.71
            // below the pelvis. Widths run from 0.2 down to 0.05, the second thickness is 70% of
            // the first, and the value after the smoke colour falls 0.75, 0.6, 0.45, 0.3.
            float[] thick = { 0.2f, 0.15f, 0.1f, 0.05f };
            for (int i = 0; i < thick.Length; i++)
            {
                var t = m.Tube("pelvis", new Vector3(0, -0.05f - 0.22f * i, 0), new Vector3(180, 0, 0),
                    thick[i], thick[i] * 0.7f, 0.3f, smoke, 0.75f - 0.15f * i, warm, 0.45f);
                if (t != null) trail.Add(t);
            }

            // The lamp in the left hand, built from meshes at hand scale.
            var lh = m.BoneNode("hand_l", new Vector3(0, 0.1f, 0.02f), Vector3.zero);
            // If the hand bone is missing, no lamp is built. JinLamp is still added below, with
            // Lamp left null.
            if (lh != null)
            {
                // The 1.8 scale on the bone node enlarges every lamp part together, so BuildLamp's
                // sizes stay in hand-scale units.
                lh.Scale = Godot.Vector3.One * 1.8f;
                BuildLamp(lh);
            }

            m.Play("Idle_Lantern_Loop", 0f, 0.6f);
            Hover(host, m, 0.5f, 0.12f, 0.3f, trail);

            // The lamp behaviour, told which model, lamp node and smoke colour it belongs to.
            var lamp = host.AddComponent<JinLamp>();
            lamp.Model = m;
            lamp.Lamp = lh;
            lamp.Smoke = smoke;
            return m;
        }

        /// <summary>A teapot-style brass lamp with a flame at the spout, eyeballed at hand scale.</summary>
        static void BuildLamp(Godot.Node3D at)
        {
            var brass = new Godot.StandardMaterial3D { AlbedoColor = new Godot.Color(0.85f, 0.62f, 0.2f), Metallic = 0.9f, Roughness = 0.3f };
            var flame = new Godot.StandardMaterial3D { AlbedoColor = new Godot.Color(1f, 0.7f, 0.3f), EmissionEnabled = true, Emission = new Godot.Color(1f, 0.55f, 0.15f), EmissionEnergyMultiplier = 4f };
            void P(Godot.Mesh mesh, Godot.Material m, Godot.Vector3 pos, Godot.Vector3 scale, Godot.Vector3 rot) =>
                at.AddChild(new Godot.MeshInstance3D { Mesh = mesh, MaterialOverride = m, Position = pos, Scale = scale, RotationDegrees = rot });
            // Radius 0.5 and height 1 make a sphere one unit across, so each part's scale is its
            // size: the belly is 0.09 by 0.045 by 0.13. This one mesh and the two materials are
            // shared by every part.
            var sphere = new Godot.SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 16, Rings = 8 };
            // the belly and a spout curving out at the front
            P(sphere, brass, Godot.Vector3.Zero, new Godot.Vector3(0.09f, 0.045f, 0.13f), Godot.Vector3.Zero);
            // The spout is centred at z 0.1, is 0.1 long and is pitched 70° so its narrow top tips
            // forward. Its tip reaches about z 0.147, where the flame sits at 0.15.
            P(new Godot.CylinderMesh { TopRadius = 0.006f, BottomRadius = 0.016f, Height = 0.1f, RadialSegments = 8 },
              brass, new Godot.Vector3(0, 0.012f, 0.1f), Godot.Vector3.One, new Godot.Vector3(70, 0, 0));
            // the flame at the spout
            P(sphere, flame, new Godot.Vector3(0, 0.04f, 0.15f), new Godot.Vector3(0.018f, 0.035f, 0.018f), Godot.Vector3.Zero);
            // lid, knob and the ring handle at the back
            P(sphere, brass, new Godot.Vector3(0, 0.03f, -0.01f), new Godot.Vector3(0.05f, 0.025f, 0.05f), Godot.Vector3.Zero);
            P(sphere, brass, new Godot.Vector3(0, 0.05f, -0.01f), Godot.Vector3.One * 0.016f, Godot.Vector3.Zero);
            // Rolled 90° on z, the ring stands upright behind the belly at z -0.075 as the handle.
            P(new Godot.TorusMesh { InnerRadius = 0.022f, OuterRadius = 0.03f, Rings = 12, RingSegments = 6 },
              brass, new Godot.Vector3(0, 0.005f, -0.075f), Godot.Vector3.One, new Godot.Vector3(0, 0, 90));
            // the lamp's own glow
            at.AddChild(new Godot.OmniLight3D { LightColor = new Godot.Color(1f, 0.65f, 0.3f), LightEnergy = 0.8f, OmniRange = 3f,
                Position = new Godot.Vector3(0, 0.06f, 0.15f) });
        }

        // ------------------------------------------------------------------ helpers

        static void Nails(AnimatedModel m, float length)
        {
            // This makes eight nails, one on the tip bone of each finger of both hands except the
            // thumb, e.g. "index_03_l". Each tapers from 0.006 to 0.0005 over the given length.
            foreach (string side in new[] { "_l", "_r" })
                foreach (string f in new[] { "index", "middle", "ring", "pinky" })
                    m.Tube(f + "_03" + side, new Vector3(0f, 0.015f, 0f), Vector3.zero,
                        0.006f, 0.0005f, length, Nail);
        }

        /// <summary>
        /// Spirits don't walk. Adds the hover - height, bob and rate, and the parts that
        /// sway with it - as a component on the host.
        /// </summary>
        static void Hover(GameObject host, AnimatedModel m, float height, float bob, float rate,
                          List<Godot.Node3D> sway = null)
        {
            // Each call adds another SpiritHover, so calling this twice on one host stacks two.
            // Polong passes its figure node rather than the host, so only the figure bobs and the
            // bottle stays put.
            var h = host.AddComponent<SpiritHover>();
            h.Model = m;
            h.Height = height;
            h.Bob = bob;
            h.Rate = rate;
            h.Sway = sway;
        }

        // ------------------------------------------------------------------ preview

        /// <summary>
        /// -spiritpreview[=Name]: lines the spirits up in front of the player's spawn so
        /// they can be looked at without walking to each one.
        /// </summary>
        public static void PreviewIfAsked(Transform player)
        {
            string only = null;
            bool asked = false;
            foreach (string a in System.Environment.GetCommandLineArgs())
            {
                // A bare "-spiritpreview" lines up every name, and "-spiritpreview=Name" builds
                // just that one. The prefix "-spiritpreview=" is 15 characters, so Substring(15)
                // leaves the name: "-spiritpreview=Toyol" gives "Toyol". If the switch is given
                // more than once, the last "=Name" wins, and a bare switch after it does not clear
                // the name.
                if (a == "-spiritpreview") asked = true;
                else if (a.StartsWith("-spiritpreview=")) { asked = true; only = a.Substring(15); }
            }
            if (!asked) return;

            // Flattened onto the ground plane so the line-up stays level whatever the player's
            // pitch. The cross product then gives the horizontal direction at right angles to it.
            var fwd = player.forward; fwd.y = 0; fwd.Normalize();
            var side = Vector3.Cross(Vector3.up, fwd);

            if (only != null)
            {
                var h = new GameObject("Spirit_" + only);
                // A single spirit stands 3.2 ahead and 1.3 to the side, nearer than either rank of
                // the full preview.
                h.transform.position = player.position + fwd * 3.2f + side * 1.3f;
                // LookRotation(-fwd) turns the spirit back to face the player.
                h.transform.rotation = Quaternion.LookRotation(-fwd);
                Build(only, h);
                UnityEngine.Debug.Log("[SPIRITS] preview: " + only);
                return;
            }

            // Two staggered rows in front of the player, all facing her.
            int rows = (Names.Length + 1) / 2;
            // With 17 names, rows is 9. Even indices stand in the far rank at 8 units and odd ones
            // in the near rank at 4.5, two per row. along = (row - 4) * 2.2 spreads the rows from
            // -8.8 to +8.8 across the player's line of sight. An odd count leaves the last name
            // alone in the far rank.
            for (int i = 0; i < Names.Length; i++)
            {
                bool second = i % 2 == 1;
                int row = i / 2;
                float along = (row - (rows - 1) * 0.5f) * 2.2f;
                float fwdGap = second ? 4.5f : 8f;
                var h = new GameObject("Spirit_" + Names[i]);
                h.transform.position = player.position + fwd * fwdGap + side * along;
                h.transform.rotation = Quaternion.LookRotation(-fwd);
                Build(Names[i], h);
            }
            UnityEngine.Debug.Log($"[SPIRITS] preview: all {Names.Length}");
        }
    }
}
