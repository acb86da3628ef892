using UnityEngine;

namespace PathwayToMiririx.Scenes;

// The picture items that come with their own model file. For those the real thing stands in
// the item's place, turning slowly so it can be told apart from every other thing.
//
// A label with no look keeps its card. Several labels share one file: the bows, the gold, and
// the Lance with the Magical Spear.
public static class ItemLooks
{
    /// <summary>
    /// Matching is exact and case-sensitive ("Super wand" has a small w). Metres is the wanted
    /// height along the file's own y axis. Lance and Magical Spear differ only in glow.
    /// </summary>
    private static (string Look, float Metres, bool Glows)? For(string label) =>
        label switch
        {
            "Sword" => ("Sword", 1.0f, false),
            "Long Sword" => ("Claymore", 1.3f, false),
            "Magical Sword" => ("Sword_Big", 1.2f, true),
            "Elders' Sword" => ("Sword_Golden", 1.1f, false),
            "Axe" => ("Axe", 0.9f, false),
            "Magical Axe" => ("Axe_Double", 1.0f, true),
            "Bow 1" or "Bow 2" or "Bow" => ("Bow_Wooden", 1.1f, false),
            "Better Bow" => ("Bow_Wooden2", 1.2f, false),
            "Magical Bow" => ("Bow_Golden", 1.2f, true),
            "Lance" => ("Spear", 1.9f, false),
            "Magical Spear" => ("Spear", 1.9f, true),
            "Shield" => ("Shield_Heater", 0.8f, false),
            "Bag of Gold" or "Gold 1" or "Gold 2" => ("Chest_gold", 0.45f, false),
            "Fruit" => ("LowApple", 0.25f, false),
            "Wand" => ("Wand", 0.45f, true),
            "Super wand" => ("SuperWand", 0.9f, false),
            _ => null,
        };

    // Stand the real thing where its card was. False if it has no file after all, in which case
    // the card is left alone.
    //
    // `SlowTurn` lives on the spawned child rather than on the item itself.
    public static bool Dress(Transform item, string label, float baseLocalY)
    {
        var look = For(label);
        // Labels not in the table give null here, so the card stays.
        if (look is not (var name, var metres, var glows)) return false;

        // Scale by the height the file reports about itself rather than guessing, so each look
        // ends up at its wanted length in metres.
        var size = Models.Size(name);
        // Only the plain Wand falls back to shapes when its file reports no size. Its length then
        // comes from the table, and SlowTurn goes on the built root.
        if (size == Vector3.zero && label == "Wand")
        {
            MakeWand(item, new Vector3(0, baseLocalY, 0), metres).gameObject.AddComponent<SlowTurn>();
            return true;
        }
        // Any other look whose file reports no size keeps its card.
        if (size == Vector3.zero) return false;

        // The floor of 0.01 keeps a near-flat file from blowing the scale up without limit. A file
        // 2.0 high for a 1.0 m sword gives 0.5, and one 0.005 high is treated as 0.01.
        var scale = metres / Mathf.Max(0.01f, size.y);
        // A random yaw keeps items that share a file from all facing the same way.
        var made = Models.Spawn(name, item, new Vector3(0, baseLocalY, 0),
            yawDeg: Random.Range(0f, 360f), uniformScale: scale, tint: glows ? MagicGlow : null,
            glowMaterials: glows ? new[] { "" } : null);
        // If the spawn fails, nothing is added and the card stays.
        if (made == null) return false;
        made.AddComponent<SlowTurn>();
        Debug.Log($"[ITEMS] {label}: {name} file size {size}, scale {scale:0.###}, at {item.position}");
        return true;
    }

    // ------------------------------------------------------------- individual models

    // A sheet ruled in four groups of five short lines.
    public static void MakeScore(Transform parent, Vector3 at, float scale)
    {
        var all = new GameObject("Score").transform;
        all.SetParent(parent, false);
        all.localPosition = at;
        all.localScale = Vector3.one * scale;
        ScorePart(all, new Vector3(0, 0.000f, 0.000f), new Vector3(0.30f, 0.006f, 0.40f), new Color(0.82f, 0.74f, 0.55f));
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 5; c++)
                ScorePart(all, new Vector3(0, 0.005f, 0.15f - r * 0.095f - c * 0.012f), new Vector3(0.26f, 0.002f, 0.003f), new Color(0.12f, 0.09f, 0.06f));
    }

    static void ScorePart(Transform root, Vector3 pos, Vector3 size, Color color)
    {
        var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Decoration takes no part in physics. Destroy takes effect at the end of the frame.
        Object.Destroy(part.GetComponent<Collider>());
        part.transform.SetParent(root, false);
        part.transform.localPosition = pos;
        part.transform.localScale = size;
        // Reading .material gives this renderer its own copy, so the colour does not reach other
        // parts.
        part.GetComponent<MeshRenderer>().material.color = color;
    }

    // A magic wand: a stem and two bent sections, each thinner than the last, with bands around
    // the grip and a glowing knob at the top.
    public static Transform MakeWand(Transform parent, Vector3 local, float length)
    {
        var root = new GameObject("Wand").transform;
        root.SetParent(parent, false);
        root.localPosition = local;
        // The fractions sum to 1.0, so the three segments together come to `length`. A 0.45 m wand
        // gets 0.18, 0.1485 and 0.1215.
        float[] seg = { 0.4f, 0.33f, 0.27f }, rad = { 0.026f, 0.019f, 0.013f };
        var bend = new Vector3[] { new(0,0,0), new(7, 0, -6), new(-9, 0, 8) };
        var cur = root; float h = 0;
        for (int i = 0; i < 3; i++)
        {
            var seg_go = new GameObject("WandWood" + i).transform;
            // Each segment hangs from the one before it and starts at that one's tip (h is the
            // previous L), so the bends add up along the wand.
            seg_go.SetParent(cur, false);
            seg_go.localPosition = new Vector3(0, h, 0);
            seg_go.localRotation = Quaternion.Euler(bend[i]);
            float L = length * seg[i];
            // The cylinder primitive is 2 units tall, so a y scale of L/2 gives a height of L. A
            // centre at L/2 puts its base on the pivot.
            Part(seg_go, PrimitiveType.Cylinder, new Vector3(0, L/2, 0), new Vector3(rad[i], L/2, rad[i]), WandWood, false);
            if (i == 0)
                // Short bands around the grip.
                for (int g = 0; g < 3; g++)
                    Part(seg_go, PrimitiveType.Cylinder, new Vector3(0, L*(0.25f+g*0.18f), 0), new Vector3(rad[0]*1.35f, 0.008f, rad[0]*1.35f), WandBinding, false);
            cur = seg_go; h = L;
        }

        Part(cur, PrimitiveType.Sphere, new Vector3(0, h + 0.012f, 0), Vector3.one * 0.034f, WandBone, true);
        // A little light of its own.
        var bulb = new GameObject("WandLight");
        bulb.transform.SetParent(cur, false);
        bulb.transform.localPosition = new Vector3(0, h + 0.03f, 0);
        var light = bulb.AddComponent<Light>();
        light.type = LightType.Point; light.color = WandGlow; light.intensity = 0.8f; light.range = 1.6f;
        return root;
    }

    // The Witch's wands, three variants. Variant 0 is dark wood with a bone knob and a green
    // light; 1 is a long, thin pale rod with five grip rings, a three-prong glowing tip and a
    // blue light; 2 is a thick, bent rod wrapped in twine with a tilted cube tip and a fire light.
    public static Transform MakeWitchWand(Transform parent, Vector3 local, int variant)
    {
        // Any int maps onto 0–2, for example -4 gives 1 and 5 gives 2.
        variant = Mathf.Abs(variant) % 3;
        var wood  = new[] { new Color(0.07f, 0.05f, 0.05f), new Color(0.62f, 0.60f, 0.55f), new Color(0.22f, 0.26f, 0.12f) }[variant];
        var bind  = new[] { new Color(0.30f, 0.22f, 0.14f), new Color(0.55f, 0.06f, 0.06f), new Color(0.62f, 0.50f, 0.18f) }[variant];
        var bone  = new[] { new Color(0.78f, 0.76f, 0.66f), new Color(0.85f, 0.88f, 0.92f), new Color(0.90f, 0.25f, 0.08f) }[variant];
        var light = new[] { new Color(0.45f, 0.95f, 0.40f), new Color(0.45f, 0.75f, 1.00f), new Color(1.00f, 0.50f, 0.15f) }[variant];
        float length = new[] { 0.42f, 0.58f, 0.50f }[variant];
        // Variant 2 is the thickest, variant 1 the thinnest.
        var rad = variant == 2 ? new[] { 0.036f, 0.029f, 0.021f }
                : variant == 1 ? new[] { 0.020f, 0.017f, 0.014f }
                : new[] { 0.026f, 0.019f, 0.013f };
        var bend = variant == 2 ? new[] { new Vector3(0, 0, 0), new Vector3(9, 0, 9), new Vector3(-6, 0, -11) }
                 : variant == 1 ? new[] { new Vector3(0, 0, 0), new Vector3(-14, 0, 3), new Vector3(16, 0, -4) }
                                : new[] { new Vector3(0, 0, 0), new Vector3(7, 0, -6), new Vector3(-9, 0, 8) };
        float[] seg = { 0.4f, 0.33f, 0.27f };
        var root = new GameObject("WitchWand" + variant).transform;
        root.SetParent(parent, false);
        root.localPosition = local;
        var cur = root; float h = 0;
        for (int i = 0; i < 3; i++)
        {
            var part = new GameObject("WitchWandWood" + i).transform;
            part.SetParent(cur, false);
            part.localPosition = new Vector3(0, h, 0);
            part.localRotation = Quaternion.Euler(bend[i]);
            float L = length * seg[i];
            Part(part, PrimitiveType.Cylinder, new Vector3(0, L/2, 0), new Vector3(rad[i], L/2, rad[i]), wood, false);
            if (i == 0)
                for (int g = 0; g < (variant == 1 ? 5 : 3); g++)
                    // The grip rings: variant 1 has 5 closely spaced bands, the others 3.
                    Part(part, PrimitiveType.Cylinder, new Vector3(0, L*(0.20f+g*(variant == 1 ? 0.120f : 0.18f)), 0), new Vector3(rad[0]*1.35f, 0.008f, rad[0]*1.35f), bind, false);
            if (variant == 2)
                for (int g = 0; g < 4; g++)
                    Rot(part, PrimitiveType.Cube, new Vector3(0, L*(0.2f+g*.2f), 0), new Vector3(.006f,.006f, rad[i]*2.6f), new Vector3(0, i*50+g*97, 0), new Color(.30f,.24f,.12f));
            cur = part; h = L;
        }

        // The knob's glow always comes from WandGlow inside Part, not from this variant's light
        // colour. It matches the green light only because both colours are equal now, so changing
        // one leaves the other as it is.
        if (variant == 0) Part(cur, PrimitiveType.Sphere, new Vector3(0, h + 0.012f, 0), Vector3.one * 0.034f, bone, true);
        else if (variant == 1)
            for (int i = 0; i < 3; i++) GlowIn(Rot(cur, PrimitiveType.Cylinder, new Vector3((i-1)*0.012f, h+0.03f, 0), new Vector3(0.007f, 0.03f, 0.007f), new Vector3(0, 0, (i-1)*-22), bone), light);
        else GlowIn(Rot(cur, PrimitiveType.Cube, new Vector3(0, h+0.02f, 0), Vector3.one * 0.038f, new Vector3(35, 45, 20), bone), light);

        var bulb = new GameObject("WitchWandLight");
        bulb.transform.SetParent(cur, false);
        bulb.transform.localPosition = new Vector3(0, h + 0.04f, 0);
        var l2 = bulb.AddComponent<Light>();
        l2.type = LightType.Point; l2.color = light; l2.intensity = 0.9f; l2.range = 1.8f;
        return root;
    }

    // A tool for the spirit, laid on a small dark base: each kind is built from a few simple
    // shapes, and a kind that isn't known gets only the base.
    public static void MakeSpiritTool(string kind, Transform parent)
    {
        var metal = new Color(0.42f, 0.42f, 0.45f);
        var wood = new Color(0.40f, 0.27f, 0.14f);
        var setting = new Color(0.22f, 0.12f, 0.10f);
        // The base is laid before the switch, so an unknown kind still gets it.
        Part(parent, PrimitiveType.Cube, new Vector3(0, 0.01f, 0), new Vector3(0.6f, 0.02f, 0.45f), setting, false);
        switch (kind)
        {
            case "Nails":
                // Five nails lying down, each with a flat head.
                for (int i = 0; i < 5; i++)
                    Part(Rot(parent, PrimitiveType.Cylinder, new Vector3(-0.12f + i * 0.06f, 0.04f, (i % 2) * 0.05f),
                        new Vector3(0.012f, 0.07f, 0.012f), new Vector3(90, i * 23, 0), metal), PrimitiveType.Cylinder, new Vector3(0, 1, 0), new Vector3(2.5f, 0.06f, 2.5f), metal, false);
                break;
            case "Hammer":
                Rot(parent, PrimitiveType.Cylinder, new Vector3(0, 0.04f, 0), new Vector3(0.025f, 0.16f, 0.025f), new Vector3(90, 30, 0), wood);
                Rot(parent, PrimitiveType.Cube, new Vector3(0.08f, 0.05f, 0.14f), new Vector3(0.16f, 0.06f, 0.06f), new Vector3(0, 30, 0), metal);
                break;
            case "Bottle":
                // A potion bottle.
                Models.Spawn("Potion", parent, new Vector3(0, 0.02f, 0), yawDeg: 0, uniformScale: 0.22f, tint: new Color(0.55f, 0.75f, 0.60f));
                break;
            case "Thorns":
                // A row of six thorny green strips, fanned out.
                for (int i = 0; i < 6; i++)
                    Rot(parent, PrimitiveType.Cube, new Vector3(-0.15f + i * 0.06f, 0.03f, 0),
                        new Vector3(0.03f, 0.01f, 0.4f), new Vector3(0, -20 + i * 8, 0), new Color(0.25f, 0.4f, 0.18f));
                break;
            case "Glass":
                // A lump with four small glass shards beside it.
                Part(parent, PrimitiveType.Sphere, new Vector3(0, 0.06f, 0), new Vector3(0.16f, 0.10f, 0.13f), new Color(0.35f, 0.30f, 0.22f));
                for (int i = 0; i < 4; i++)
                    Rot(parent, PrimitiveType.Cube, new Vector3(0.14f + i * 0.03f, 0.03f, -0.08f + i * 0.05f),
                        new Vector3(0.04f, 0.01f, 0.03f), new Vector3(0, i * 40, 15), new Color(0.7f, 0.85f, 0.85f));
                break;
            case "Needles":
                // A row of sewing needles on a pincushion.
                Part(parent, PrimitiveType.Cube, new Vector3(0, 0.025f, 0), new Vector3(0.14f, 0.01f, 0.10f), new Color(0.8f, 0.75f, 0.6f));
                for (int i = 0; i < 5; i++)
                    Rot(parent, PrimitiveType.Cylinder, new Vector3(-0.05f + i * 0.025f, 0.035f, 0),
                        new Vector3(0.004f, 0.045f, 0.004f), new Vector3(90, 0, 0), new Color(0.75f, 0.76f, 0.80f));
                break;
            case "Toys":
                // Children's toys: coloured balls and a small drum.
                var toy = new[] { new Color(0.8f, 0.2f, 0.2f), new Color(0.2f, 0.4f, 0.85f), new Color(0.9f, 0.8f, 0.2f), new Color(0.2f, 0.7f, 0.3f) };
                for (int i = 0; i < 6; i++)
                    Part(parent, PrimitiveType.Sphere, new Vector3(-0.15f + i * 0.06f, 0.03f, (i % 3) * 0.05f - 0.05f), Vector3.one * 0.035f, toy[i % 4]);
                Part(parent, PrimitiveType.Cylinder, new Vector3(0.12f, 0.05f, 0.10f), new Vector3(0.08f, 0.03f, 0.08f), new Color(0.75f, 0.35f, 0.15f));
                break;
            case "Bamboo":
                // A bamboo stalk lying down, with a leafy ball beside it.
                Rot(parent, PrimitiveType.Cylinder, new Vector3(0, 0.05f, 0), new Vector3(0.07f, 0.17f, 0.07f), new Vector3(90, 20, 0), new Color(0.55f, 0.6f, 0.3f));
                Rot(parent, PrimitiveType.Sphere, new Vector3(0.06f, 0.05f, 0.16f), Vector3.one * 0.07f, Vector3.zero, new Color(0.3f, 0.45f, 0.2f));
                break;
            case "Scissors":
                Rot(parent, PrimitiveType.Cube, new Vector3(0, 0.025f, 0), new Vector3(0.02f, 0.008f, 0.22f), new Vector3(0, 15, 0), metal);
                // This blade is raised 0.005 above the other so the two do not lie in one plane.
                Rot(parent, PrimitiveType.Cube, new Vector3(0, 0.030f, 0), new Vector3(0.02f, 0.008f, 0.22f), new Vector3(0, -15, 0), metal);
                break;
            case "Offering":
                // A plate with a yellow mound on it.
                Part(parent, PrimitiveType.Cylinder, new Vector3(0, 0.03f, 0), new Vector3(0.36f, 0.015f, 0.36f), new Color(0.55f, 0.42f, 0.22f));
                Part(parent, PrimitiveType.Sphere, new Vector3(0, 0.06f, 0), new Vector3(0.22f, 0.06f, 0.22f), new Color(0.95f, 0.78f, 0.15f));
                break;
        }
    }

    // Rot: Part, but the whole of it turned — for the hammer's cross-grain and the needles lying
    // down rather than standing up.
    static Transform Rot(Transform parent, PrimitiveType shape, Vector3 local, Vector3 scale, Vector3 euler, Color colour)
    {
        var p = GameObject.CreatePrimitive(shape);
        p.transform.SetParent(parent, false);
        p.transform.localPosition = local;
        p.transform.localRotation = Quaternion.Euler(euler);
        p.transform.localScale = scale;
        Object.Destroy(p.GetComponent<Collider>());
        p.GetComponent<MeshRenderer>().material.color = colour;
        return p.transform;
    }

    static void GlowIn(Transform t, Color glow)
    {
        var m = t.GetComponent<MeshRenderer>().material;
        // The emission colour shows only once this keyword is on, on shaders that use it.
        m.EnableKeyword("_EMISSION");
        m.SetColor("_EmissionColor", glow * 1.4f);
    }

    static void Part(Transform parent, PrimitiveType shape, Vector3 local, Vector3 scale, Color colour, bool glow = false)
    {
        var p = GameObject.CreatePrimitive(shape);
        p.name = shape.ToString();
        p.transform.SetParent(parent, false);
        p.transform.localPosition = local;
        p.transform.localScale = scale;
        Object.Destroy(p.GetComponent<Collider>());
        var m = p.GetComponent<MeshRenderer>().material;
        m.color = colour;
        if (glow) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", WandGlow * 1.4f); }
    }

    private static readonly Color MagicGlow = new(0.55f, 0.75f, 1.0f);
    private static readonly Color WandWood = new(0.16f, 0.11f, 0.08f);
    private static readonly Color WandBinding = new(0.30f, 0.22f, 0.14f);
    private static readonly Color WandBone = new(0.78f, 0.76f, 0.66f);
    private static readonly Color WandGlow = new(0.45f, 0.95f, 0.40f);
}

// Turns the thing on its pedestal slowly.
public sealed class SlowTurn : MonoBehaviour
{
    // Degrees per second. Slow enough to ignore, fast enough that it is plainly a model rather
    // than a poster.
    private const float DEGREES_PER_SECOND = 25f;

    /// <summary>
    /// Scaling by deltaTime keeps the speed independent of frame rate: 25° a second is one turn
    /// every 14.4 s.
    /// </summary>
    private void Update() => transform.Rotate(0f, DEGREES_PER_SECOND * Time.deltaTime, 0f);
}
