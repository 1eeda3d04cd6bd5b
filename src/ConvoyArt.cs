/*
 * Builds the game's characters, weapons and harbour scenery from code. Each part is drawn into a
 * PaintMesh, which collects flat-shaded or revolved primitives with vertex colours whose alpha
 * carries a surface code. Piece caches each finished mesh under its node name, so every later node
 * with that name reuses it. The Animate methods only rotate, move and swap meshes on the
 * hierarchies the builders made, so they depend on the child order those builders create.
 * Materials, weapon meshes and baked marching cycles are created lazily and held in static fields.
 * SetHarborSector and SetHarborReflection have effect only once Bridge has built the harbour.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public static class ConvoyArt
{
    /// <summary>
    /// Colours are packed 24-bit RGB integers. Builders can OR a layer flag (Woven or Tread) into
    /// bits 24 and up, and Paint later turns that flag into vertex alpha.
    /// </summary>
    const int midnight = 0x112A38, carbon = 0x18202B, armorGraphite = 0x344653;
    const int glacier = 0xC4CBBF, armorBlue = 0x206893, darkSea = 0x174A65, aqua = 0x46DAD7;
    const int amber = 0xE69A4C, signal = 0xCD542E, chrome = 0x859EA8, violet = 0xA898FF;
    const int carmine = 0xA22949, coral = 0xCD4443, garnet = 0x51273C, bone = 0xCCA889;

    /// <summary>
    /// Both are created lazily by ArmorMaterial. armour is the shared base; hotArmour is a copy
    /// with _Flash raised, which AnimateEnemy swaps in while a hit is strong.
    /// </summary>
    static Material armour, hotArmour;
    /// <summary>
    /// Peak thigh swing in degrees for marching intruders. AnimateEnemy subtracts 7 for the heavy
    /// kind, giving 26.
    /// </summary>
    const float RaiderStride = 33f;
    const int iron = 0x26323D, steel = 0x677780, oxblood = 0x713342;
    const int rigRed = 0xA04541, vermilion = 0xBD5344, ochre = 0xCE884D;
    const int parchment = 0xB7AC8D, window = 0x13292C, cyan = 0x77DFF0, brass = 0xFFC668;

    /// <summary>
    /// Filled on first use through the SurfaceSwatches property.
    /// </summary>
    static Texture2D surfaceSwatches;
    /// <summary>
    /// Filled on first use through the HarborEnamel property.
    /// </summary>
    static Material harborEnamel;
    /// <summary>
    /// On the first call, creates the base armour material with instancing on and the swatch
    /// texture bound. It uses the ConvoyArmor shader from Resources, or Standard when that does not
    /// load. With hot set, it returns a second material copied from the base, so the copy inherits
    /// the texture, with _Flash at 0.85. Each material is built once and then returned on every
    /// call.
    /// </summary>
    static Material ArmorMaterial(bool hot = false)
    {
        if (!armour)
        {
            var paint = Resources.Load<Shader>("ConvoyArmor");
            armour = new Material(paint ? paint : Shader.Find("Standard"));
            armour.name = "Émail marin et alliages";
            armour.enableInstancing = true;
            armour.SetTexture("_SurfaceSwatches", SurfaceSwatches);
        }
        if (!hot) return armour;
        if (!hotArmour)
        {
            // Copied from armour, which the block above has already created, so the flash variant
            // always starts from the initialised base.
            hotArmour = new Material(armour);
            hotArmour.SetFloat("_Flash", 0.85f);
        }
        return hotArmour;
    }
    /// <summary>
    /// Shorthand for Piece with the base armour material instead of the HarborEnamel default.
    /// Meshes are still cached by the part name.
    /// </summary>
    static Transform ArmorPart(Transform parent, string name, Vector3 position, System.Action<PaintMesh> draw)
        => Piece(parent, name, position, draw, ArmorMaterial());
    /// <summary>
    /// Layer flags ORed into colours: rgb &gt;&gt; 24 is 1 for Woven and 2 for Tread. Under the
    /// Plate finish, Paint writes alpha 0 for Woven, 128 for Tread and 255 when no flag is set.
    /// </summary>
    const int Woven = 0x1000000, Tread = 0x2000000;
    /// <summary>
    /// Assembles the rifleman hierarchy that AnimateSoldier addresses by index. The root's child 0
    /// is the torso. The torso's children 0 and 1 are the left and right thighs, each holding its
    /// shin, and child 2 is the arm piece. The arm carries the weapon node as its own child 0. The
    /// weapon starts as kind 0 with no modules; AnimateSoldier swaps its mesh later.
    /// </summary>
    public static Transform Soldier(Transform parent)
    {
        var body = Node(parent, "Fusilier", Vector3.zero);
        body.localScale = Vector3.one * 1.12f;
        var torso = ArmorPart(body, "Fusilier · armure", Vector3.zero, DrawGuard);
        // side 0 becomes -1, the left leg, so the torso's children 0 and 1 are left then right.
        for (int side = 0; side < 2; side++) MakeLeg(torso, side == 0 ? -1 : 1, false);
        // Created after both legs, so the arm lands at torso child index 2. The rifle node is
        // placed at the grip offset inside it.
        var rifle = MountedWeapon(ArmorPart(torso, "Fusilier · bras", new Vector3(0f, 1.04f, 0.04f), DrawGuardArms),
            new Vector3(0.328f, -0.055f, 0.19f), 0);
        rifle.localRotation = Quaternion.Euler(-3f, 4f, -9f);
        rifle.localScale = new Vector3(1.05f, 1.08f, 1.08f);
        return body;
    }
    /// <summary>
    /// Draws the rifleman's waist, chest, back pack, cape and helmet in one mesh, in the torso's
    /// local frame; Hip places the thighs at height 0.66 in this frame. All riflemen share this
    /// mesh because Piece caches it under the part name.
    /// </summary>
    static void DrawGuard(PaintMesh m)
    {
        m.Pod(new Vector3(0f, 0.71f, 0f), new Vector3(0.43f, 0.36f, 0.36f), carbon);
        m.Plate(new Vector3(0f, 0.68f, 0.015f), new Vector3(0.50f, 0.14f, 0.38f), armorGraphite, Quaternion.identity);
        // Shell revolves these four profile points into a 14-sided chest shell. The Woven flag
        // gives its vertices the layer-1 alpha.
        m.Shell(new Vector3(0f, 0.92f, 0.015f), new Vector3[] {
            new Vector3(0.200f, -0.20f, 0.150f), new Vector3(0.255f, -0.09f, 0.190f),
            new Vector3(0.290f, 0.08f, 0.205f), new Vector3(0.235f, 0.16f, 0.180f)}, darkSea | Woven, Quaternion.identity, 14);
        m.Plate(new Vector3(0f, 1.02f, 0.150f), new Vector3(0.49f, 0.31f, 0.15f), glacier, Quaternion.Euler(10f, 0f, 0f));
        m.Pod(new Vector3(0f, 1.19f, 0f), new Vector3(0.26f, 0.20f, 0.23f), carbon);
        m.Plate(new Vector3(0f, 1.095f, -0.04f), new Vector3(0.64f, 0.135f, 0.46f), darkSea, Quaternion.identity);
        m.Plate(new Vector3(0f, 0.94f, -0.195f), new Vector3(0.46f, 0.40f, 0.25f), midnight, Quaternion.Euler(-8f, 0f, 0f));
        m.Plate(new Vector3(0f, 0.96f, -0.302f), new Vector3(0.31f, 0.33f, 0.10f), darkSea, Quaternion.Euler(-8f, 0f, 0f));
        // These two beams meet at (0, 0.98, -0.365) and form a chevron on the back, one half in
        // each colour.
        m.Beam(new Vector3(-0.125f, 1.03f, -0.352f), new Vector3(0f, 0.98f, -0.365f), 0.048f, 0.025f, signal);
        m.Beam(new Vector3(0f, 0.98f, -0.365f), new Vector3(0.125f, 1.03f, -0.352f), 0.048f, 0.025f, glacier);
        m.Box(new Vector3(0f, 0.90f, -0.367f), new Vector3(0.128f, 0.042f, 0.025f), aqua);
        // side takes -1 then 1, mirroring each part across x. The same loop form recurs throughout
        // the file.
        for (int side = -1; side <= 1; side += 2)
        {
            m.Sleeve(new Vector3(side * 0.205f, 0.78f, -0.22f), new Vector3(side * 0.205f, 1.03f, -0.23f), 0.059f, 0.064f, armorBlue);
            m.Plate(new Vector3(side * 0.225f, 0.721f, -0.022f), new Vector3(0.135f, 0.16f, 0.17f), armorGraphite, Quaternion.identity);
        }
        // Three stacked pods form the helmet layers, pitched forward by 9, 10 and 12 degrees.
        // Pod's fourth argument is the pitch.
        m.Pod(new Vector3(0f, 1.325f, 0.02f), new Vector3(0.475f, 0.35f, 0.48f), midnight, 9f);
        m.Pod(new Vector3(0f, 1.351f, 0.104f), new Vector3(0.468f, 0.216f, 0.425f), 0x18536C, 10f);
        m.Pod(new Vector3(0f, 1.365f, 0.180f), new Vector3(0.345f, 0.081f, 0.290f), aqua, 12f);
        // Six profile points revolved with 18 sides and tilted back 7 degrees form the helmet
        // shell. The Woven flag applies here as well.
        m.Shell(new Vector3(0f, 1.385f, -0.024f), new Vector3[] {
            new Vector3(0.24f, -0.075f, 0.243f), new Vector3(0.265f, -0.025f, 0.26f),
            new Vector3(0.244f, 0.073f, 0.24f), new Vector3(0.19f, 0.15f, 0.187f),
            new Vector3(0.095f, 0.19f, 0.10f), new Vector3(0.015f, 0.2f, 0.025f)}, armorBlue | Woven, Quaternion.Euler(-7f, 0f, 0f), 18);
        m.Pod(new Vector3(-0.082f, 1.556f, -0.060f), new Vector3(0.133f, 0.090f, 0.322f), midnight, -11f);
        m.Plate(new Vector3(-0.088f, 1.590f, -0.079f), new Vector3(0.105f, 0.042f, 0.142f), glacier, Quaternion.Euler(-19f, 0f, -12f));
        m.Plate(new Vector3(-0.081f, 1.563f, -0.194f), new Vector3(0.102f, 0.035f, 0.055f), signal, Quaternion.Euler(-34f, 0f, -12f));
        m.Plate(new Vector3(0.139f, 1.497f, -0.154f), new Vector3(0.179f, 0.050f, 0.211f), darkSea, Quaternion.Euler(-28f, -4f, -27f));
        // A thin rod runs from the back up past the helmet, and the next, shorter amber sleeve
        // overlaps its top end.
        m.Sleeve(new Vector3(-0.151f, 1.052f, -0.264f), new Vector3(-0.286f, 1.518f, -0.304f), 0.024f, 0.012f, armorGraphite, 7);
        m.Sleeve(new Vector3(-0.28f, 1.49f, -0.304f), new Vector3(-0.294f, 1.54f, -0.309f), 0.018f, 0.011f, amber, 7);
        // Adds the cape panels and their straps to this same mesh.
        DrawMantle(m);
        m.Fin(new Vector3(-0.190f, 1.515f, -0.080f), new Vector3(-0.257f, 1.358f, -0.280f), 0.079f, 0.026f, glacier);
        m.Fin(new Vector3(0.190f, 1.515f, -0.080f), new Vector3(0.257f, 1.358f, -0.280f), 0.079f, 0.026f, glacier);
        // Mirrored side pieces of the helmet: a pod plus two short sleeves sticking out along x.
        for (int side = -1; side <= 1; side += 2)
        {
            m.Pod(new Vector3(side * 0.234f, 1.346f, -0.038f), new Vector3(0.075f, 0.212f, 0.188f), glacier, -12f);
            m.Sleeve(new Vector3(side * 0.234f, 1.335f, -0.060f), new Vector3(side * 0.278f, 1.335f, -0.060f), 0.057f, 0.055f, darkSea);
            m.Sleeve(new Vector3(side * 0.275f, 1.335f, -0.060f), new Vector3(side * 0.280f, 1.335f, -0.060f), 0.026f, 0.027f, aqua);
        }
    }
    /// <summary>
    /// Builds a two-panel cape on the left of the back from six corners: c0–c2 along the top edge
    /// and c3–c5 below them. Each panel is emitted twice with opposite corner order. Face derives
    /// the normal from the winding, so the thin panel gets a face toward each side. Two amber
    /// straps then cross both panels slightly behind them.
    /// </summary>
    static void DrawMantle(PaintMesh m)
    {
        Vector3 c0 = new Vector3(-0.354f, 1.170f, -0.073f), c1 = new Vector3(-0.227f, 1.200f, -0.145f);
        Vector3 c2 = new Vector3(-0.060f, 1.128f, -0.215f), c3 = new Vector3(-0.431f, 0.750f, -0.254f);
        Vector3 c4 = new Vector3(-0.243f, 0.650f, -0.395f), c5 = new Vector3(-0.095f, 0.775f, -0.326f);
        m.Quad(c0, c1, c4, c3, 0x245768 | Woven);
        m.Quad(c1, c2, c5, c4, 0x183D50 | Woven);
        m.Quad(c1, c0, c3, c4, 0x254557 | Woven);
        m.Quad(c2, c1, c4, c5, 0x254557 | Woven);
        // Straps sit at t = 0.61 and 0.715 down the outer and inner edges. The middle point is
        // taken 0.035 further down, so each strap bends slightly at the panel seam. The -0.008 z
        // offset keeps the strap off the panel surface.
        for (int i = 0; i < 2; i++)
        {
            float t = 0.61f + i * 0.105f;
            Vector3 off = new Vector3(0f, 0f, -0.008f);
            Vector3 p0 = Vector3.Lerp(c0, c3, t) + off, p1 = Vector3.Lerp(c1, c4, t + 0.035f) + off;
            Vector3 p2 = Vector3.Lerp(c2, c5, t) + off;
            m.Beam(p0, p1, 0.021f, 0.017f, amber);
            m.Beam(p1, p2, 0.021f, 0.017f, amber);
        }
        m.Plate(new Vector3(-0.268f, 1.170f, -0.110f), new Vector3(0.255f, 0.068f, 0.189f), signal, Quaternion.Euler(-14f, 0f, -15f));
        m.Plate(new Vector3(0.205f, 0.948f, -0.270f), new Vector3(0.115f, 0.234f, 0.124f), armorGraphite, Quaternion.Euler(-12f, 0f, 10f));
        m.Plate(new Vector3(0.205f, 0.999f, -0.327f), new Vector3(0.089f, 0.074f, 0.026f), glacier, Quaternion.Euler(-12f, 0f, 10f));
    }
    /// <summary>
    /// Thigh pivot in torso space. MakeLeg and BakeMarchCycle both use it, so rigged and baked legs
    /// line up.
    /// </summary>
    static Vector3 Hip(int side) => V(side * 0.146f, 0.66f, 0f);
    /// <summary>
    /// Shin pivot relative to the thigh. It is used both as the shin node's position and as the
    /// translation of the baked shin matrix.
    /// </summary>
    static readonly Vector3 Knee = new Vector3(0f, -0.27f, 0.023f);
    /// <summary>
    /// Adds a thigh node at the hip and a shin node as its only child, the structure Stride
    /// expects. The part names differ for foe and rifleman, so the name-keyed mesh cache keeps the
    /// two colour schemes apart.
    /// </summary>
    static void MakeLeg(Transform body, int side, bool foe)
    {
        string who = foe ? "Intrus" : "Fusilier";
        var thigh = ArmorPart(body, $"{who} · cuisse", Hip(side), (PaintMesh m) => DrawThigh(m, foe));
        ArmorPart(thigh, $"{who} · tibia", Knee, (PaintMesh m) => DrawShin(m, foe));
    }
    /// <summary>
    /// Upper leg in thigh space, hanging down from the hip. Only the colours change with foe.
    /// </summary>
    static void DrawThigh(PaintMesh m, bool foe)
    {
        m.Pod(new Vector3(0f, -0.139f, -0.015f), new Vector3(0.224f, 0.330f, 0.235f), (foe ? garnet : midnight) | Woven);
        m.Plate(new Vector3(0f, -0.13f, 0.045f), new Vector3(0.215f, 0.265f, 0.210f), foe ? carmine : darkSea, Quaternion.Euler(-10f, 0f, 0f));
        m.Pod(new Vector3(0f, -0.288f, 0.026f), new Vector3(0.19f, 0.14f, 0.18f), carbon);
    }
    /// <summary>
    /// Lower leg in shin space, starting at the knee. The foe flag swaps three of its colours.
    /// </summary>
    static void DrawShin(PaintMesh m, bool foe)
    {
        m.Sleeve(new Vector3(0f, -0.040f, 0f), new Vector3(0f, -0.28f, -0.045f), 0.083f, 0.073f, armorGraphite);
        m.Pod(new Vector3(0f, -0.083f, 0.053f), new Vector3(0.202f, 0.217f, 0.177f), foe ? coral : glacier, 8f);
        m.Plate(new Vector3(0f, -0.185f, 0.034f), new Vector3(0.158f, 0.21f, 0.134f), foe ? garnet : armorBlue, Quaternion.Euler(10f, 0f, 0f));
        m.Pod(new Vector3(0f, -0.287f, 0.034f), new Vector3(0.191f, 0.14f, 0.309f), carbon);
        m.Plate(new Vector3(0f, -0.297f, 0.130f), new Vector3(0.195f, 0.105f, 0.205f), foe ? garnet : armorGraphite, Quaternion.identity);
    }
    /// <summary>
    /// Draws both shoulder pads plus the forearms and hands of the two-handed grip. The left
    /// forearm crosses to the right side and ends at the hand pod drawn at (0.304, -0.118, 0.465),
    /// so both hands sit on that side.
    /// </summary>
    static void DrawGuardArms(PaintMesh m)
    {
        for (int side = -1; side <= 1; side += 2)
        {
            m.Pod(new Vector3(side * 0.256f, 0.020f, 0.035f), new Vector3(0.217f, 0.220f, 0.238f), midnight);
            // The pads are deliberately asymmetric: side < 0 takes one colour pair and side > 0
            // the other.
            m.Plate(new Vector3(side * 0.268f, 0.085f, 0.012f), new Vector3(0.259f, 0.152f, 0.317f), side < 0 ? glacier : armorBlue, Quaternion.Euler(-9f, 0f, -13f * side));
            m.Plate(new Vector3(side * 0.294f, 0.099f, -0.006f), new Vector3(0.165f, 0.108f, 0.215f), side < 0 ? signal : glacier, Quaternion.Euler(-9f, 0f, -17f * side));
        }
        m.Sleeve(new Vector3(-0.292f, 0.005f, 0.060f), new Vector3(-0.304f, -0.117f, 0.178f), 0.084f, 0.082f, darkSea | Woven, 10);
        m.Sleeve(new Vector3(-0.304f, -0.117f, 0.178f), new Vector3(0.294f, -0.130f, 0.486f), 0.084f, 0.069f, midnight | Woven, 10);
        m.Sleeve(new Vector3(-0.254f, -0.115f, 0.220f), new Vector3(-0.010f, -0.122f, 0.335f), 0.101f, 0.104f, glacier, 10);
        m.Sleeve(new Vector3(0.283f, -0.012f, 0.020f), new Vector3(0.287f, -0.171f, 0.110f), 0.085f, 0.086f, darkSea, 10);
        m.Sleeve(new Vector3(0.287f, -0.171f, 0.110f), new Vector3(0.331f, -0.109f, 0.248f), 0.083f, 0.071f, glacier, 10);
        m.Pod(new Vector3(0.304f, -0.118f, 0.465f), new Vector3(0.130f, 0.134f, 0.174f), armorGraphite);
        m.Pod(new Vector3(0.335f, -0.100f, 0.232f), new Vector3(0.132f, 0.137f, 0.160f), armorGraphite);
    }
    /// <summary>
    /// Converts a gait phase in radians into hip and knee pitch. The thigh swings by ±amount around
    /// 6 degrees. The knee bends only in the half cycle where cos is positive, up to 40 degrees.
    /// Example: cycle 0 gives thigh 6 and knee 40; cycle π/2 with amount 33 gives thigh 39 and knee
    /// 6.
    /// </summary>
    static void LegPose(float cycle, float amount, out Quaternion thigh, out Quaternion shin)
    {
        thigh = Quaternion.Euler(6f + Mathf.Sin(cycle) * amount, 0f, 0f);
        shin = Quaternion.Euler(6f + 34f * Mathf.Max(0f, Mathf.Cos(cycle)), 0f, 0f);
    }
    /// <summary>
    /// Applies LegPose to a thigh and to its child 0. That child is the shin built by MakeLeg, or
    /// the lower leg built by MakeDredgerLeg.
    /// </summary>
    static void Stride(Transform thigh, float cycle, float amount)
    {
        LegPose(cycle, amount, out var hip, out var knee);
        thigh.localRotation = hip; thigh.GetChild(0).localRotation = knee;
    }
    /// <summary>
    /// Poses a rifleman built by Soldier for one frame and keeps its gun mesh matched to the
    /// equipped weapon. step is the gait phase and change runs 0 to 1 over a weapon swap. lateral
    /// and forward are movement inputs, and recoil pushes the torso and arm back. The method reads
    /// the hierarchy by fixed child indices, so Soldier's construction order must be kept.
    /// fanModules and railModules only alter the mesh for weapon kinds 7 and up.
    /// </summary>
    public static void AnimateSoldier(Transform soldier, float step, float change, int weapon,
        float lateral = 0f, float recoil = 0f, int fanModules = 0, int railModules = 0, float forward = 0f)
    {
        var trunk = soldier.GetChild(0);
        // Sum of the absolute inputs, clamped to 1. Example: lateral 0.6 and forward 0.7 give 1;
        // lateral 0.3 alone gives 0.3.
        float locomotion = Mathf.Clamp01(Mathf.Abs(lateral) + Mathf.Abs(forward));
        // breath depends on Time.time as well as step, so it keeps cycling while step stands
        // still.
        float stride = Mathf.Sin(step), breath = Mathf.Sin(Time.time * 1.65f + step * 0.47f);
        // Sideways sway follows stride scaled by lateral. The vertical bob adds 0.024 × |stride| ×
        // locomotion to a small breath term. Each unit of recoil pulls the torso back 0.023.
        trunk.localPosition = new Vector3(0.031f * lateral * stride, 0.007f * breath + 0.024f * locomotion *
            Mathf.Abs(stride), -0.023f * recoil);
        trunk.localRotation = Quaternion.Euler(3f + 10f * forward - 3.5f * recoil, -9f + 3f * lateral * stride, -2f - 6f * lateral);
        for (int side = 0; side < 2; side++)
        {
            float sign = side == 0 ? -1f : 1f;
            // push is the half of the stride that favours this side, and it is zero on the other
            // half and when standing still. Example: stride 0.5 with locomotion 1 gives push 0.5
            // for the right leg (sign 1) and 0 for the left.
            float push = Mathf.Max(0f, stride * sign) * locomotion;
            var hip = trunk.GetChild(side);
            // The soldier's legs are posed directly here rather than through LegPose. Hip pitch
            // mixes push with a forward swing of up to 35 degrees, and roll spreads the legs by 8
            // degrees plus a lateral term.
            hip.localRotation = Quaternion.Euler(-9f - 9f * push + stride * sign * 35f * forward, 0f, sign * (8f + stride * lateral * 23f));
            // The knee bends from 14 degrees up to 39 as push goes from 0 to 1.
            hip.GetChild(0).localRotation = Quaternion.Euler(14f + 25f * push, 0f, -sign * 5f);
        }
        var arm = trunk.GetChild(2);
        // raise is sin(π × change) for change in 0..1. It rises from 0 to 1 at the middle of a
        // swap and returns to 0 at the end. Example: change 0.25 gives about 0.71.
        float raise = Mathf.Sin(Mathf.Clamp01(change) * Mathf.PI);
        arm.localRotation = Quaternion.Euler(-5f + breath + 27f * raise - 4f * recoil, 10f - 2f * lateral * stride - 16f * raise, 11f * raise);
        // Recomputed every frame from the same base (0, 1.04, 0.04) that Soldier gave the arm. The
        // arm drops 0.05 at the peak of a swap and moves back 0.058 per unit of recoil.
        arm.localPosition = new Vector3(0f, 1.04f - 0.05f * raise, 0.04f - 0.058f * recoil);
        var gunMesh = arm.GetChild(0).GetComponent<MeshFilter>();
        // WeaponMesh caches its results, so a mesh is built only the first time a kind and module
        // combination appears. The comparison below avoids reassigning the same mesh every frame.
        var weaponMesh = WeaponMesh(weapon, fanModules, railModules);
        if (gunMesh.sharedMesh != weaponMesh) gunMesh.sharedMesh = weaponMesh;
    }
    /// <summary>
    /// Trim colour per weapon kind. Kinds 7, 8 and 9 each have their own colour; kinds 1–6 pair up
    /// as 1/4, 2/5 and 3/6. Kind 0, or any other value, falls through to cyan.
    /// </summary>
    static int EquipmentColor(int kind) =>
        kind == 7 ? 0xFF643B : kind == 8 ? 0xA3E970 : kind == 9 ? 0xF469AA :
        kind == 1 || kind == 4 ? amber : kind == 2 || kind == 5 ? aqua : kind == 3 || kind == 6 ? violet : cyan;
    /// <summary>
    /// Draws a weapon in its own frame, with the barrels extending toward +z. It first draws the
    /// receiver, stock and grip common to every kind, with trim from EquipmentColor. It then adds
    /// the kind-specific barrel assembly from the switch. A kind outside 0..9 gets only the common
    /// body; WeaponMesh clamps the kind before calling.
    /// </summary>
    static void DrawEmitter(PaintMesh m, int kind)
    {
        int trim = EquipmentColor(kind);
        m.Forging(new Vector3(0f, 0.044f, 0.137f), new Vector3(0.420f, 0.193f, 0.208f), Quaternion.Euler(0, 90, 7), 0x253B4A, 0x405764, carbon);
        m.Forging(new Vector3(0f, 0.102f, 0.147f), new Vector3(0.390f, 0.104f, 0.218f), Quaternion.Euler(0, 90, 3), darkSea, armorGraphite, midnight);
        m.Hull(new Vector3(0f, 0.064f, -0.292f), new Vector3(0.157f, 0.085f, 0.360f), carbon, 0.035f);
        m.Beam(new Vector3(0f, 0.077f, -0.449f), new Vector3(0f, -0.139f, -0.432f), 0.166f, 0.068f, armorGraphite);
        m.Beam(new Vector3(0f, -0.138f, -0.426f), new Vector3(0f, -0.032f, -0.087f), 0.126f, 0.055f, midnight);
        m.Beam(new Vector3(0f, -0.031f, -0.057f), new Vector3(0f, -0.285f, -0.153f), 0.142f, 0.119f, carbon);
        m.Beam(new Vector3(0.007f, -0.227f, -0.132f), new Vector3(0.007f, -0.281f, -0.150f), 0.154f, 0.127f, armorGraphite);
        m.Beam(new Vector3(0f, -0.201f, -0.124f), new Vector3(0f, -0.141f, 0.083f), 0.041f, 0.039f, armorGraphite);
        m.Beam(new Vector3(0f, -0.141f, 0.083f), new Vector3(0f, -0.024f, 0.110f), 0.041f, 0.040f, armorGraphite);
        m.Forging(new Vector3(0f, -0.130f, 0.209f), new Vector3(0.138f, 0.216f, 0.141f), Quaternion.Euler(-14f, 0f, 0f), 0x334553, armorGraphite, carbon);
        for (int side = -1; side <= 1; side += 2)
        {
            m.Box(new Vector3(side * 0.107f, 0.065f, 0.165f), new Vector3(0.018f, 0.060f, 0.217f), midnight);
            m.Box(new Vector3(side * 0.119f, 0.071f, 0.209f), new Vector3(0.012f, 0.026f, 0.096f), trim);
            m.Box(new Vector3(side * 0.069f, 0.071f, -0.313f), new Vector3(0.024f, 0.049f, 0.103f), armorBlue);
        }
        m.Hull(new Vector3(0f, 0.153f, 0.159f), new Vector3(0.118f, 0.077f, 0.151f), carbon, 0.02f);
        m.Box(new Vector3(0f, 0.193f, 0.195f), new Vector3(0.051f, 0.012f, 0.032f), trim);
        // Each case adds one kind's barrel assembly in front of the common receiver.
        switch (kind)
        {
            case 0:
                m.Sleeve(new Vector3(0f, 0.045f, 0.320f), new Vector3(0f, 0.045f, 0.88f), 0.077f, 0.064f, armorGraphite, 12);
                m.Hull(new Vector3(0f, 0.078f, 0.510f), new Vector3(0.183f, 0.138f, 0.350f), armorBlue, 0.045f);
                m.Sleeve(new Vector3(-0.103f, 0.014f, 0.460f), new Vector3(-0.103f, 0.014f, 0.630f), 0.051f, 0.051f, carbon, 8);
                m.Sleeve(new Vector3(0f, 0.045f, 0.770f), new Vector3(0f, 0.045f, 0.900f), 0.090f, 0.075f, chrome, 12);
                m.Box(new Vector3(0f, 0.155f, 0.48f), new Vector3(0.032f, 0.018f, 0.24f), aqua);
                break;
            case 1:
                // Kind 1: a single fan of three barrels.
                FanEmitter(m, 0f, 0.330f, 0.98f, 0.257f, 0f);
                break;
            case 2:
                // Kind 2: a single needle barrel.
                Needle(m, 0f, 0.32f, 1.30f, 0.110f, 0f);
                break;
            case 3:
                // Kind 3: two outward-angled side arms at x ±0.356, each with a fin and a glowing
                // sleeve, around a slim central needle.
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 root = new Vector3(side * 0.356f, 0.091f, 0.81f);
                    m.Sleeve(new Vector3(side * 0.065f, 0.052f, 0.295f), root, 0.109f, 0.089f, midnight);
                    m.Sleeve(new Vector3(side * 0.081f, 0.121f, 0.356f), root + new Vector3(0f, 0.075f, -0.030f), 0.042f, 0.036f, violet, 8);
                    m.Fin(root, new Vector3(side * 0.455f, 0.146f, 1.170f), 0.173f, 0.115f, side < 0 ? amber : chrome);
                    m.Sleeve(root, new Vector3(side * 0.414f, 0.099f, 1.110f), 0.071f, 0.043f, side < 0 ? signal : aqua, 9);
                }
                Needle(m, 0f, 0.330f, 1.22f, 0.065f, 0.006f);
                m.Plate(new Vector3(0f, 0.147f, 0.379f), new Vector3(0.288f, 0.086f, 0.260f), violet, Quaternion.Euler(-8, 0, 0));
                break;
            case 4:
                // Kind 4: two narrower fans side by side at x ±0.147, under a shared housing with
                // three amber strips.
                for (int side = -1; side <= 1; side += 2) FanEmitter(m, side * 0.147f, 0.310f, 1.080f, 0.142f, 0.018f);
                m.Hull(new Vector3(0f, 0.141f, 0.620f), new Vector3(0.440f, 0.105f, 0.288f), carbon, 0.061f);
                m.Hull(new Vector3(0f, 0.205f, 0.620f), new Vector3(0.324f, 0.056f, 0.196f), signal, 0.034f);
                for (int i = -1; i <= 1; i++) m.Box(new Vector3(i * 0.078f, 0.238f, 0.625f), new Vector3(0.032f, 0.018f, 0.118f), amber);
                break;
            case 5:
                // Kind 5: two needle barrels at x ±0.149, joined by a plate.
                for (int side = -1; side <= 1; side += 2) Needle(m, side * 0.149f, 0.310f, 1.38f, 0.085f, 0f);
                m.Plate(new Vector3(0f, 0.145f, 0.64f), new Vector3(0.404f, 0.095f, 0.165f), carbon, Quaternion.identity);
                m.Box(new Vector3(0f, 0.177f, 0.64f), new Vector3(0.232f, 0.022f, 0.055f), aqua);
                break;
            case 6:
                m.Pod(new Vector3(0f, 0.120f, 0.580f), new Vector3(0.465f, 0.370f, 0.670f), 0x443B62);
                // Eight sleeves, one every 45 degrees around an ellipse 0.214 wide and 0.166 tall
                // at z 0.74, form a closed ring of alternating chrome and amber. Segment i runs
                // from angle i·π/4 to (i+1)·π/4.
                for (int i = 0; i < 8; i++)
                {
                    float a0 = i * Mathf.PI / 4f, a1 = (i + 1) * Mathf.PI / 4f;
                    Vector3 p0 = new Vector3(0.214f * Mathf.Cos(a0), 0.136f + 0.166f * Mathf.Sin(a0), 0.740f);
                    Vector3 p1 = new Vector3(0.214f * Mathf.Cos(a1), 0.136f + 0.166f * Mathf.Sin(a1), 0.740f);
                    m.Sleeve(p0, p1, 0.034f, 0.038f, i % 2 == 0 ? chrome : amber, 6);
                }
                m.Shell(new Vector3(0f, 0.190f, 0.600f), new Vector3[] {
                    new Vector3(0.082f, -0.110f, 0.144f), new Vector3(0.176f, 0.018f, 0.243f),
                    new Vector3(0.103f, 0.198f, 0.146f), new Vector3(0.009f, 0.276f, 0.025f)}, violet, Quaternion.Euler(9f, 0f, 0f), 6);
                // Two guide arms per side, each ending in a chrome fin, with a coloured pod
                // between them.
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 guideRoot = new Vector3(side * 0.122f, 0.060f, 0.280f);
                    Vector3 guideTip = new Vector3(side * 0.253f, 0.095f, 0.540f);
                    m.Sleeve(guideRoot, guideTip, 0.073f, 0.092f, carbon, 8);
                    m.Fin(guideTip, new Vector3(side * 0.244f, 0.168f, 0.980f), 0.139f, 0.111f, chrome);
                    m.Pod(new Vector3(side * 0.245f, 0.124f, 0.560f), new Vector3(0.139f, 0.152f, 0.260f), side < 0 ? amber : aqua);
                }
                for (int side = -1; side <= 1; side += 2)
                {
                    m.Sleeve(new Vector3(side * 0.095f, 0.100f, 0.770f), new Vector3(side * 0.046f, 0.100f, 1.260f), 0.062f, 0.042f, midnight, 8);
                    m.Sleeve(new Vector3(side * 0.097f, 0.147f, 0.820f), new Vector3(side * 0.057f, 0.148f, 1.150f), 0.025f, 0.021f, aqua, 7);
                }
                m.Sleeve(new Vector3(0f, 0.100f, 0.790f), new Vector3(0f, 0.100f, 1.400f), 0.062f, 0.010f, violet, 8);
                break;
            case 7:
                m.Sleeve(new Vector3(0f, 0.075f, 0.28f), new Vector3(0f, 0.075f, 0.82f), 0.135f, 0.26f, carbon, 14);
                // Three stepped rings at z 0.38, 0.52 and 0.66. The radius grows by 0.036 per
                // ring, and the middle ring takes the trim colour.
                for (int ring = 0; ring < 3; ring++)
                {
                    float z = 0.38f + ring * 0.14f, r = 0.159f + ring * 0.036f;
                    m.Sleeve(new Vector3(0f, 0.075f, z), new Vector3(0f, 0.075f, z + 0.066f), r, r + 0.014f, ring == 1 ? trim : chrome, 12);
                }
                // The flared muzzle widens from 0.224 to 0.334 and is then capped by a flat collar
                // and an inner trim ring.
                m.Sleeve(new Vector3(0f, 0.075f, 0.83f), new Vector3(0f, 0.075f, 1.04f), 0.224f, 0.334f, 0xC45035, 12);
                m.Sleeve(new Vector3(0f, 0.075f, 1.041f), new Vector3(0f, 0.075f, 1.067f), 0.289f, 0.289f, carbon, 12);
                m.Sleeve(new Vector3(0f, 0.075f, 1.068f), new Vector3(0f, 0.075f, 1.081f), 0.183f, 0.166f, trim, 12);
                for (int side = -1; side <= 1; side += 2)
                    m.Fin(new Vector3(side * 0.120f, 0.135f, 0.32f), new Vector3(side * 0.299f, 0.170f, 1.010f), 0.103f, 0.085f, signal);
                break;
            case 8:
                m.Forging(new Vector3(0f, 0.065f, 0.49f), new Vector3(0.420f, 0.190f, 0.44f), Quaternion.identity, armorGraphite, chrome, carbon);
                for (int side = -1; side <= 1; side += 2)
                {
                    float x = side * 0.19f;
                    m.Sleeve(new Vector3(x, 0.1f, 0.46f), new Vector3(x, 0.22f, 0.95f), 0.070f, 0.056f, carbon, 10);
                    // Four coil bands per side, at 0.082 spacing along z and rising 0.022 each.
                    // They alternate between the trim colour and a fixed colour.
                    for (int ring = 0; ring < 4; ring++)
                    {
                        Vector3 p = new Vector3(x, 0.13f + 0.022f * ring, 0.55f + 0.082f * ring);
                        m.Sleeve(p, p + new Vector3(0f, 0.008f, 0.034f), 0.102f, 0.102f, ring % 2 == 0 ? trim : 0x85975A);
                    }
                    m.Pod(new Vector3(x, 0.23f, 0.95f), new Vector3(0.160f, 0.165f, 0.160f), chrome);
                }
                m.Sleeve(new Vector3(0f, 0.075f, 0.55f), new Vector3(0f, 0.255f, 1.24f), 0.100f, 0.044f, midnight);
                m.Pod(new Vector3(0f, 0.26f, 1.25f), new Vector3(0.16f, 0.16f, 0.18f), trim);
                break;
            case 9:
                m.Forging(new Vector3(0f, 0.078f, 0.49f), new Vector3(0.530f, 0.130f, 0.46f), Quaternion.identity, armorGraphite, chrome, carbon);
                // Three rings stacked upward and narrowing. Ring's arguments are the bottom x/z
                // radii, the top x/z radii, then the height.
                m.Ring(new Vector3(0f, 0.125f, 0.69f), 0.325f, 0.325f, 0.325f, 0.325f, 0.090f, carbon, 16);
                m.Ring(new Vector3(0f, 0.183f, 0.69f), 0.250f, 0.250f, 0.230f, 0.230f, 0.043f, trim, 12);
                m.Ring(new Vector3(0f, 0.215f, 0.69f), 0.110f, 0.110f, 0.095f, 0.095f, 0.038f, chrome, 10);
                // Six fins at 60-degree steps run from radius 0.255 out to 0.354. Each outer end
                // is turned 0.23 radians further round, so all fins lean the same way.
                for (int i = 0; i < 6; i++)
                {
                    float a = i * Mathf.PI / 3f;
                    Vector3 p0 = new Vector3(0.255f * Mathf.Cos(a), 0.177f, 0.69f + 0.255f * Mathf.Sin(a));
                    Vector3 p1 = new Vector3(0.354f * Mathf.Cos(a + 0.23f), 0.180f, 0.69f + 0.354f * Mathf.Sin(a + 0.23f));
                    m.Fin(p0, p1, 0.115f, 0.047f, chrome);
                }
                for (int side = -1; side <= 1; side += 2)
                {
                    m.Sleeve(new Vector3(side * 0.21f, 0.09f, 0.43f), new Vector3(side * 0.33f, 0.09f, 0.71f), 0.061f, 0.063f, midnight, 8);
                    m.Fin(new Vector3(side * 0.330f, 0.090f, 0.710f), new Vector3(side * 0.210f, 0.110f, 1.21f), 0.115f, 0.105f, 0xAC527D);
                }
                break;
        }
    }
    /// <summary>
    /// Draws a spread of three barrels from begin to end along z, centred at x and raised by y.
    /// This loop steps by one, so side takes -1, 0 and 1. Each outer barrel stops 0.08 short of end
    /// and spreads to x ± radius. Muzzle bands are placed by stepping back from the tip along the
    /// barrel's own unit axis, so they stay on the barrel whatever its angle.
    /// </summary>
    static void FanEmitter(PaintMesh m, float x, float begin, float end, float radius, float y)
    {
        // A single housing pod at the root, widened to 1.65 × radius, covers the roots of all
        // three barrels.
        m.Pod(new Vector3(x, 0.055f + y, begin + 0.160f), new Vector3(radius * 1.65f, 0.237f, 0.460f), signal);
        for (int side = -1; side <= 1; side++)
        {
            Vector3 root = new Vector3(x + side * radius * 0.240f, y + 0.060f, begin + 0.12f);
            Vector3 tip = new Vector3(x + side * radius, y + 0.100f, end - Mathf.Abs(side) * 0.080f);
            m.Sleeve(root, tip, radius * 0.285f, radius * 0.258f, carbon);
            Vector3 axis = (tip - root).normalized;
            m.Sleeve(tip - axis * 0.21f, tip - axis * 0.06f, radius * 0.327f, radius * 0.309f, amber);
            m.Sleeve(tip - axis * 0.068f, tip, radius * 0.295f, radius * 0.275f, armorGraphite);
            m.Sleeve(tip - axis * 0.003f, tip + axis * 0.012f, radius * 0.18f, radius * 0.158f, signal);
            m.Fin(root + Vector3.up * 0.063f, tip - axis * 0.092f + Vector3.up * 0.034f, radius * 0.4f, 0.065f, amber);
        }
    }
    /// <summary>
    /// Draws a tapered central barrel and two side rails that start 0.03 behind begin and end 0.036
    /// past end. Each rail carries a small fin and a light strip. Three cross plates sit at 13, 30
    /// and 47 percent of the length, and the middle plate uses the darker colour.
    /// </summary>
    static void Needle(PaintMesh m, float x, float begin, float end, float radius, float y)
    {
        m.Sleeve(new Vector3(x, 0.070f + y, begin), new Vector3(x, 0.070f + y, end - 0.04f), radius * 0.74f, radius * 0.245f, aqua, 12);
        for (int side = -1; side <= 1; side += 2)
        {
            Vector3 root = new Vector3(x + side * radius * 0.64f, 0.068f + y, begin - 0.03f);
            Vector3 tip = new Vector3(x + side * radius * 0.47f, 0.077f + y, end + 0.036f);
            m.Sleeve(root, tip, radius * 0.63f, radius * 0.30f, armorGraphite, 8);
            m.Fin(root + Vector3.up * 0.044f, tip, radius * 0.7f, radius * 0.61f, darkSea);
            m.Sleeve(Vector3.Lerp(root, tip, 0.45f) + Vector3.up * .035f,
                Vector3.Lerp(root, tip, 0.81f) + Vector3.up * 0.025f, radius * 0.21f, radius * 0.12f, aqua, 6);
        }
        for (int i = 0; i < 3; i++)
        {
            float z = Mathf.Lerp(begin, end, 0.13f + 0.17f * i);
            m.Plate(new Vector3(x, 0.086f + y, z), new Vector3(radius * 2.9f, radius * 1.8f, 0.065f), i == 1 ? armorGraphite : darkSea, Quaternion.identity);
        }
    }
    /// <summary>
    /// Creates an intruder rig. kind is clamped to 0..2, so negative values give kind 0 and large
    /// ones kind 2. The rig's child 0 is the carapace piece, turned 180 degrees about y and scaled
    /// per kind. AnimateEnemy later infers the kind from that scale. Kind 1 gets its limbs at once.
    /// Kinds 0 and 2 start as one mesh holding a baked marching pose, and AnimateEnemy adds their
    /// limbs later.
    /// </summary>
    public static Transform Enemy(Transform parent, int kind)
    {
        int type = Mathf.Clamp(kind, 0, 2);
        string name = type == 1 ? "Bathyscaphe" : type == 2 ? "Éclaireur" : "Maraudeur";
        var rig = Node(parent, name, Vector3.zero);
        var t = ArmorPart(rig, name + " · carapace", Vector3.zero, (PaintMesh m) => DrawIntruder(m, type));
        t.localRotation = Quaternion.Euler(0f, 180f, 0f);
        // Scale x is 2.94 for kind 1, 1.10 for kind 2 and 1.29 for kind 0. AnimateEnemy's
        // thresholds (above 1.3 is heavy, below 1.2 is kind 2) separate exactly these three
        // values.
        t.localScale = type == 1 ? new Vector3(2.94f, 2.87f, 2.74f) : type == 2 ? new Vector3(1.10f, 1.24f, 1.16f)
            : Vector3.one * 1.29f;
        if (type == 1) RigEnemy(t, type, name);
        else t.GetComponent<MeshFilter>().sharedMesh = MarchPose(type, 0f);
        return rig;
    }
    /// <summary>
    /// Adds limbs under the carapace in a fixed order: left and right legs first (children 0 and
    /// 1), then left and right shoulders (children 2 and 3). AnimateEnemy addresses them by these
    /// indices. For kind 1, each shoulder also gets a hand as its own child 0. label prefixes the
    /// shoulder names, and because meshes are cached by name, it must differ between kinds whose
    /// arms differ.
    /// </summary>
    static void RigEnemy(Transform body, int type, string label)
    {
        if (type == 1)
        {
            MakeDredgerLeg(body, -1);
            MakeDredgerLeg(body, 1);
        }
        else
        {
            MakeLeg(body, -1, true);
            MakeLeg(body, 1, true);
        }
        for (int index = 0; index < 2; index++)
        {
            int side = index == 0 ? -1 : 1;
            // side is declared inside the loop body, so each lambda captures its own value of -1
            // or 1.
            var shoulder = ArmorPart(body, label + (side < 0 ? " · bâbord" : " · tribord"), Shoulder(type, side),
                (PaintMesh m) =>
                {
                    if (type == 1) DredgerShoulder(m, side);
                    else DrawRaiderArm(m, type, side);
                });
            // Only kind 1 has a separate hand node, hung below and slightly outward from the
            // shoulder pivot.
            if (type == 1) ArmorPart(shoulder, side < 0 ? "Bathyscaphe · brise-lames" : "Bathyscaphe · grappin",
                new Vector3(side * 0.092f, -0.286f, 0.035f), (PaintMesh m) => DredgerHand(m, side));
        }
    }
    /// <summary>
    /// Shoulder pivot in carapace space, wider and higher for kind 1. BakeMarchCycle uses it too,
    /// so baked arms sit where rigged ones do.
    /// </summary>
    static Vector3 Shoulder(int type, int side) => new Vector3(side * (type == 1 ? 0.4f : 0.265f), type == 1 ? 1.21f : 1.04f, 0f);
    /// <summary>
    /// Arm pitch swings ±24 degrees around -10, mirrored by side. Roll opens the arm outward by 6
    /// degrees, or 11 when weight is 1. Example: side 1, swing 0.5 and weight 0 give pitch 2 and
    /// roll 6.
    /// </summary>
    static Quaternion ShoulderSwing(int side, float swing, float weight) =>
        Quaternion.Euler(side * 24f * swing - 10f, 0f, side * (6f + weight * 5f));
    /// <summary>
    /// Draws the carapace of kinds 0 and 2 in one mesh; kind 1 goes to DrawDredger instead. The
    /// scout variant (kind 2) narrows the shoulders and swaps several colours.
    /// </summary>
    static void DrawIntruder(PaintMesh m, int type)
    {
        if (type == 1) { DrawDredger(m); return; }
        bool scout = type == 2;
        // Half-width of the upper chest shell. It also scales the shoulder plates drawn in the
        // loop below.
        float shoulder = scout ? 0.218f : 0.285f;
        m.Pod(new Vector3(0f, 0.670f, 0f), new Vector3(0.46f, 0.34f, 0.375f), carbon);
        m.Shell(new Vector3(0f, 0.92f, 0.020f), new Vector3[] {
            new Vector3(0.200f, -0.22f, 0.150f), new Vector3(shoulder * 0.85f, -0.08f, 0.195f),
            new Vector3(shoulder, 0.12f, 0.243f), new Vector3(shoulder * 0.78f, 0.24f, 0.204f)}, garnet | Woven, Quaternion.Euler(7, 0, 0), 14);
        for (int side = -1; side <= 1; side += 2)
        {
            m.Plate(new Vector3(side * shoulder * 0.50f, 1.015f, 0.181f), new Vector3(shoulder * 1.28f, 0.245f, 0.168f),
                scout ? bone : coral, Quaternion.Euler(-14, side * 18, side * -22));
            m.Plate(new Vector3(side * 0.120f, 0.827f, 0.182f), new Vector3(0.213f, 0.144f, 0.112f), garnet,
                Quaternion.Euler(3, side * 12, side * -19));
            m.Beam(new Vector3(side * 0.230f, 1.077f, 0.260f), new Vector3(side * 0.057f, 0.985f, 0.292f), 0.043f, 0.025f, bone);
        }
        m.Pod(new Vector3(0f, 1.183f, 0.033f), new Vector3(0.278f, 0.200f, 0.29f), carbon);
        DrawRaiderHelm(m, scout);
    }
    static void DrawRaiderHelm(PaintMesh m, bool scout)
    {
        m.Pod(new Vector3(0f, 1.334f, 0.067f), new Vector3(0.421f, 0.377f, 0.433f), carbon, 10f);
        m.Shell(new Vector3(0f, 1.400f, 0.012f), new Vector3[] {
            new Vector3(0.218f, -0.095f, 0.176f), new Vector3(0.219f, 0.015f, 0.223f),
            new Vector3(0.140f, 0.125f, 0.167f), new Vector3(0.042f, 0.184f, 0.068f)}, (scout ? bone : carmine) | Woven, Quaternion.Euler(10, 0, 0), 12);
        for (int side = -1; side <= 1; side += 2)
        {
            m.Plate(new Vector3(side * 0.092f, 1.350f, 0.239f), new Vector3(0.181f, 0.115f, 0.112f),
                scout ? glacier : coral, Quaternion.Euler(10, side * -21, side * 17));
            m.Beam(new Vector3(side * 0.152f, 1.372f, 0.298f), new Vector3(side * 0.030f, 1.325f, 0.314f), 0.035f, 0.023f, 0xFFCA61);
            m.Fin(new Vector3(side * 0.162f, 1.461f, -0.039f), new Vector3(side * (scout ? 0.335f : 0.234f), scout ? 1.722f : 1.550f, -0.212f),
                0.146f, 0.076f, scout ? glacier : coral);
        }
        if (!scout)
        {
            m.Sleeve(new Vector3(-0.110f, 1.470f, -0.080f), new Vector3(-0.29f, 1.650f, -0.14f), 0.066f, 0.032f, bone, 8);
            m.Fin(new Vector3(0.103f, 1.487f, -0.055f), new Vector3(0.249f, 1.698f, -0.195f), 0.143f, 0.094f, carmine);
            m.Plate(new Vector3(0f, 1.454f, 0.162f), new Vector3(0.312f, 0.072f, 0.181f), coral, Quaternion.Euler(21, 0, 0));
        }
        m.Pod(new Vector3(0f, 1.266f, 0.225f), new Vector3(0.195f, 0.169f, 0.175f), armorGraphite, 15f);
        for (int i = -1; i <= 1; i++)
            m.Box(new Vector3(i * 0.046f, 1.269f, 0.307f), new Vector3(0.023f, 0.066f, 0.016f), bone, Quaternion.Euler(8, 0, i * 6));
    }
    /// <summary>
    /// Torso of the heavy kind-1 intruder, built from hulls, forgings and sleeves. The Tread flag
    /// on the large chest forging gives its wall faces layer-2 alpha, which is 128 under Plate.
    /// </summary>
    static void DrawDredger(PaintMesh m)
    {
        m.Hull(new Vector3(0f, 0.70f, -0.015f), new Vector3(0.510f, 0.200f, 0.300f), iron, 0.068f);
        m.Hull(new Vector3(0f, 0.850f, -0.020f), new Vector3(0.310f, 0.290f, 0.300f), carbon, 0.050f);
        for (int i = 0; i < 3; i++)
            m.Forging(new Vector3(0f, 0.786f + 0.070f * i, 0.116f), new Vector3(0.256f - 0.029f * i, 0.063f, 0.105f),
                Quaternion.Euler(-14f, 0f, 0f), i == 0 ? steel : armorGraphite, iron, carbon);
        for (int side = -1; side <= 1; side += 2)
        {
            m.Sleeve(new Vector3(side * 0.235f, 0.724f, 0.034f), new Vector3(side * 0.149f, 0.951f, 0.060f), 0.055f, 0.050f, steel, 8);
            m.Forging(new Vector3(side * 0.241f, 0.703f, 0.090f), new Vector3(0.163f, 0.195f, 0.190f), Quaternion.Euler(-11, side * 16, side * -9),
                oxblood, rigRed, iron);
        }
        m.Forging(new Vector3(0f, 1.100f, -0.013f), new Vector3(0.780f, 0.409f, 0.404f), Quaternion.Euler(-6f, 0f, 0f), armorGraphite | Tread, steel, iron);
        for (int side = -1; side <= 1; side += 2)
        {
            var sphereAngle = Quaternion.Euler(-29f, side * 17f, side * 16f);
            m.Forging(new Vector3(side * 0.164f, 1.141f, 0.170f), new Vector3(0.302f, 0.276f, 0.171f), sphereAngle,
                side < 0 ? rigRed : vermilion, side < 0 ? oxblood : rigRed, iron);
            m.Forging(new Vector3(side * 0.225f, 1.218f, 0.166f), new Vector3(0.164f, 0.103f, 0.150f), sphereAngle,
                side < 0 ? oxblood : parchment, steel, iron);
            m.Sleeve(new Vector3(side * 0.276f, 1.110f, 0.227f), new Vector3(side * 0.276f, 1.121f, 0.252f), 0.022f, 0.023f, steel, 6);
        }
        m.Forging(new Vector3(0f, 1.008f, 0.190f), new Vector3(0.220f, 0.146f, 0.136f), Quaternion.Euler(-18f, 0f, 0f), rigRed, oxblood, iron);
        m.Hull(new Vector3(0f, 1.282f, -0.013f), new Vector3(0.390f, 0.154f, 0.348f), iron, 0.081f);
        m.Forging(new Vector3(0.014f, 1.362f, 0.056f), new Vector3(0.335f, 0.214f, 0.226f), Quaternion.Euler(-12, 0, 0), window, steel, iron);
        m.Forging(new Vector3(0.014f, 1.390f, 0.165f), new Vector3(0.257f, 0.094f, 0.069f), Quaternion.Euler(-16, 0, 0), window, armorGraphite, iron);
        m.Box(new Vector3(-0.029f, 1.400f, 0.208f), new Vector3(0.127f, 0.033f, 0.016f), 0xF5A354, Quaternion.Euler(-16, 0, 0));
        m.Box(new Vector3(0.067f, 1.400f, 0.208f), new Vector3(0.042f, 0.033f, 0.016f), 0xE98A48, Quaternion.Euler(-16, 0, 0));
        m.Forging(new Vector3(0f, 1.458f, 0.044f), new Vector3(0.416f, 0.093f, 0.350f), Quaternion.Euler(-15, 0, -5), rigRed, vermilion, iron);
        for (int side = -1; side <= 1; side += 2)
        {
            m.Forging(new Vector3(side * 0.137f, 1.319f, 0.155f), new Vector3(0.095f, 0.094f, 0.099f),
                Quaternion.Euler(-17, side * 22, side * -19), oxblood, steel, iron);
            m.Beam(new Vector3(side * 0.240f, 1.22f, -0.086f), new Vector3(side * 0.148f, 1.480f, -0.114f), 0.052f, 0.055f, iron);
        }
        m.Hull(new Vector3(0.242f, 1.247f, -0.179f), new Vector3(0.205f, 0.330f, 0.212f), iron, 0.035f);
        // Four thin hulls at 0.056 spacing lay ridges over the box on the right of the back. A
        // stack of three sleeves then rises from it to an ochre tip.
        for (int i = 0; i < 4; i++) m.Hull(new Vector3(0.243f, 1.200f + i * 0.056f, -0.182f), new Vector3(0.228f, 0.023f, 0.231f), steel, 0.037f);
        m.Sleeve(new Vector3(0.227f, 1.388f, -0.187f), new Vector3(0.286f, 1.542f, -0.218f), 0.056f, 0.050f, armorGraphite, 8);
        m.Sleeve(new Vector3(0.286f, 1.542f, -0.218f), new Vector3(0.347f, 1.819f, -0.238f), 0.026f, 0.014f, iron, 7);
        m.Sleeve(new Vector3(0.343f, 1.797f, -0.237f), new Vector3(0.353f, 1.849f, -0.239f), 0.018f, 0.015f, ochre, 7);
    }
    /// <summary>
    /// Builds kind 1's leg as an upper part at the hip, with the lower part as its child 0, the
    /// shape Stride needs. Both lambdas capture side, and the names include the side label, so left
    /// and right legs keep separate cached meshes.
    /// </summary>
    static void MakeDredgerLeg(Transform body, int side)
    {
        string label = side < 0 ? " · bâbord" : " · tribord";
        var coxa = ArmorPart(body, "Bathyscaphe · vérin de hanche" + label,
            new Vector3(side * 0.207f, 0.72f, -0.018f), m =>
            {
                m.Sleeve(new Vector3(-0.095f, -0.017f, -0.006f), new Vector3(0.095f, -0.017f, -0.006f), 0.091f, 0.091f, carbon, 10);
                m.Beam(new Vector3(0f, -0.061f, -0.018f), new Vector3(side * 0.018f, -0.248f, 0.019f), 0.150f, 0.145f, iron);
                m.Sleeve(new Vector3(side * 0.092f, -0.090f, 0.005f), new Vector3(side * 0.113f, -0.273f, 0.054f), 0.048f, 0.031f, steel, 8);
                m.Forging(new Vector3(0f, -0.152f, 0.073f), new Vector3(0.196f, 0.195f, 0.105f), Quaternion.Euler(-16f, side * 12f, -side * 7f), oxblood, rigRed, iron);
            });
        ArmorPart(coxa, "Bathyscaphe · jambe de force" + label, new Vector3(side * 0.021f, -0.283f, 0.037f), m =>
        {
            m.Sleeve(new Vector3(-0.113f, 0f, 0f), new Vector3(0.113f, 0f, 0f), 0.087f, 0.087f, iron, 10);
            m.Sleeve(new Vector3(side * 0.103f, 0f, 0f), new Vector3(side * 0.132f, 0f, 0f), 0.056f, 0.052f, steel, 8);
            m.Beam(new Vector3(0f, -0.070f, 0.004f), new Vector3(0f, -0.315f, -0.064f), 0.146f, 0.147f, iron);
            m.Sleeve(new Vector3(side * 0.076f, -0.078f, -0.023f), new Vector3(side * 0.090f, -0.296f, -0.071f), 0.036f, 0.026f, steel, 8);
            m.Forging(new Vector3(0f, -0.132f, 0.075f), new Vector3(0.210f, 0.206f, 0.143f), Quaternion.Euler(-25f, 0f, -side * 5f), vermilion, rigRed, iron);
            m.Hull(new Vector3(0f, -0.342f, 0.034f), new Vector3(0.246f, 0.137f, 0.335f), carbon, 0.041f);
            m.Forging(new Vector3(0f, -0.320f, 0.124f), new Vector3(0.247f, 0.124f, 0.226f), Quaternion.Euler(-18, 0, 0), armorGraphite, steel, iron);
        });
    }
    /// <summary>
    /// Left and right shoulders differ. The left gets a large two-layer guard, with the Tread flag
    /// on the upper layer; the right gets a small guard with a box hung below it.
    /// </summary>
    static void DredgerShoulder(PaintMesh m, int side)
    {
        m.Sleeve(new Vector3(-0.108f, 0f, -0.032f), new Vector3(0.108f, 0f, -0.032f), 0.147f, 0.147f, iron, 12);
        m.Sleeve(new Vector3(side * 0.100f, 0f, -0.032f), new Vector3(side * 0.154f, 0f, -0.032f), 0.097f, 0.088f, steel);
        m.Beam(new Vector3(0f, -0.038f, 0.004f), new Vector3(side * 0.093f, -0.244f, 0.040f), 0.134f, 0.129f, armorGraphite);
        m.Sleeve(new Vector3(-side * 0.045f, -0.069f, 0.070f), new Vector3(side * 0.045f, -0.245f, 0.105f), 0.036f, 0.027f, steel, 8);
        if (side < 0)
        {
            var padAngle = Quaternion.Euler(-34, -14f, -13f);
            var backAngle = Quaternion.Euler(-41, -14f, -13f);
            m.Forging(new Vector3(-0.058f, 0.121f, -0.048f), new Vector3(0.365f, 0.244f, 0.388f), padAngle, oxblood, rigRed, iron);
            m.Forging(new Vector3(-0.106f, 0.213f, -0.049f), new Vector3(0.347f, 0.156f, 0.327f), backAngle, vermilion | Tread, rigRed, iron);
            m.Beam(new Vector3(-0.235f, 0.188f, 0.105f), new Vector3(-0.126f, 0.241f, 0.126f), 0.043f, 0.037f, parchment);
        }
        else
        {
            m.Forging(new Vector3(0.059f, 0.075f, 0.007f), new Vector3(0.227f, 0.160f, 0.211f), Quaternion.Euler(-36, 10, 11),
                rigRed, vermilion, iron);
            m.Hull(new Vector3(0.037f, -0.151f, -0.079f), new Vector3(0.105f, 0.134f, 0.087f), ochre, 0.021f);
        }
    }
    /// <summary>
    /// Hand of kind 1 in hand space. The left is a layered block, with Tread on one layer. The
    /// right is a pair of jointed prongs mirrored by i = -1 and 1, each made of a root beam, a tip
    /// beam and a small end fin.
    /// </summary>
    static void DredgerHand(PaintMesh m, int side)
    {
        m.Sleeve(new Vector3(-0.106f, 0f, 0f), new Vector3(0.106f, 0f, 0f), 0.088f, 0.088f, steel, 10);
        m.Beam(new Vector3(0f, -0.015f, 0f), new Vector3(side * 0.055f, -0.228f, 0.132f), 0.147f, 0.144f, iron);
        if (side < 0)
        {
            var bluntAngle = Quaternion.Euler(-23f, -13f, 9f);
            m.Forging(new Vector3(-0.070f, -0.132f, 0.120f), new Vector3(0.344f, 0.584f, 0.203f), bluntAngle, rigRed, oxblood, iron);
            m.Forging(new Vector3(-0.087f, -0.046f, 0.213f), new Vector3(0.279f, 0.281f, 0.102f), bluntAngle, vermilion | Tread, rigRed, iron);
            m.Forging(new Vector3(-0.062f, -0.265f, 0.267f), new Vector3(0.239f, 0.183f, 0.078f), bluntAngle, armorGraphite, steel, iron);
            m.Beam(new Vector3(-0.181f, -0.110f, 0.267f), new Vector3(0.038f, 0.007f, 0.262f), 0.047f, 0.023f, parchment);
            m.Beam(new Vector3(-0.149f, -0.147f, 0.279f), new Vector3(-0.044f, -0.093f, 0.275f), 0.018f, 0.020f, ochre);
            for (int i = -1; i <= 1; i += 2) m.Sleeve(new Vector3(-0.080f + i * 0.106f, 0.024f, 0.198f), new Vector3(-0.080f + i * 0.106f, 0.026f, 0.236f), 0.023f, 0.025f, iron, 6);
        }
        else
        {
            m.Forging(new Vector3(0.037f, -0.156f, 0.129f), new Vector3(0.205f, 0.228f, 0.160f), Quaternion.Euler(-28f, 11f, 8f), rigRed, ochre, iron);
            m.Sleeve(new Vector3(-0.090f, -0.202f, 0.158f), new Vector3(0.178f, -0.202f, 0.158f), 0.058f, 0.054f, steel, 8);
            for (int i = -1; i <= 1; i += 2)
            {
                Vector3 tip = new Vector3(0.041f + i * 0.176f, -0.337f, 0.316f);
                m.Beam(new Vector3(0.041f + i * 0.091f, -0.206f, 0.157f), tip, 0.080f, 0.084f, ochre);
                m.Beam(tip, new Vector3(0.041f + i * 0.108f, -0.401f, 0.449f), 0.052f, 0.060f, iron);
                m.Fin(new Vector3(0.041f + i * 0.119f, -0.393f, 0.428f), new Vector3(0.041f + i * 0.074f, -0.400f, 0.473f), 0.058f, 0.029f, steel);
            }
        }
    }
    /// <summary>
    /// One arm of kind 0 or 2 in shoulder space, mirrored by side. Kind 2 swaps some colours and
    /// stretches the forearm blade forward by 7 percent (span 1.07).
    /// </summary>
    static void DrawRaiderArm(PaintMesh m, int type, int side)
    {
        bool scout = type == 2;
        float span = scout ? 1.07f : 1f;
        m.Pod(new Vector3(0f, -0.035f, 0f), new Vector3(0.230f, 0.250f, 0.245f), armorGraphite);
        m.Sleeve(new Vector3(0f, -0.070f, 0.025f), new Vector3(side * 0.048f, -0.309f, -0.014f), 0.075f, 0.079f, garnet | Woven);
        m.Sleeve(new Vector3(side * 0.050f, -0.299f, -0.016f), new Vector3(side * 0.071f, -0.457f, 0.163f), 0.084f, 0.075f, armorGraphite);
        m.Plate(new Vector3(side * 0.024f, 0.025f, 0f), new Vector3(0.254f, 0.16f, 0.275f), scout ? garnet : coral,
            Quaternion.Euler(-12, 0, side * -16));
        m.Fin(new Vector3(side * 0.054f, 0.087f, -0.025f), new Vector3(side * 0.159f, 0.160f, -0.095f), 0.110f, 0.093f, coral);
        m.Plate(new Vector3(side * 0.069f, -0.355f, 0.098f), new Vector3(0.172f, 0.163f, 0.250f), scout ? bone : carmine,
            Quaternion.Euler(29, 0, 0));
        m.Pod(new Vector3(side * 0.078f, -0.449f, 0.147f), new Vector3(0.139f, 0.151f, 0.174f), garnet);
        m.Fin(new Vector3(side * 0.081f, -0.399f, 0.143f), new Vector3(side * 0.138f, -0.566f, 0.407f * span), 0.129f, 0.060f,
            scout ? glacier : bone);
    }
    /// <summary>
    /// Animates one intruder for a frame from its gait phase step and hit strength. Kind and weight
    /// are recovered from the carapace scale set by Enemy. An unrigged intruder of kind 0 or 2
    /// shows a baked marching frame while its local z is above 23. On the first frame at or below
    /// 23, it gets the detailed carapace mesh and its rig, and from then on its limbs are posed
    /// every frame.
    /// </summary>
    public static void AnimateEnemy(Transform enemy, float step, float hit)
    {
        var body = enemy.GetChild(0); float s = Mathf.Sin(step), c = Mathf.Cos(step * 2f);
        // Only kind 1, with scale x 2.94, counts as heavy.
        float heavy = body.localScale.x > 1.3f ? 1f : 0f;
        // The bob (1 - cos 2·step) ranges from 0 to 2, so height varies from 0 to 0.056, or to
        // 0.084 for the heavy kind, twice per stride cycle.
        body.localPosition = new Vector3(0.022f * s, (0.028f + 0.014f * heavy) * (1f - c), 0f);
        // Yaw keeps the 180 degrees Enemy set, plus a ±4 degree sway. Pitch leans back by up to 8
        // degrees as hit reaches 1.
        body.localRotation = Quaternion.Euler(-8f + 8f * hit, 180f + 4f * s, 2.4f * s);
        // When hit exceeds 0.25 the renderer uses the flash material, otherwise the base. All
        // intruders share these two materials.
        var rend = body.GetComponent<MeshRenderer>(); var flash = ArmorMaterial(hit > 0.25f);
        if (rend.sharedMaterial != flash) rend.sharedMaterial = flash;
        // No children means the limbs have not been built yet. Enemy leaves kinds 0 and 2 in this
        // state.
        if (body.childCount == 0)
        {
            // Carapace scale x is 1.10 for kind 2 and 1.29 for kind 0.
            int type = body.localScale.x < 1.2f ? 2 : 0;
            var filter = body.GetComponent<MeshFilter>();
            if (enemy.localPosition.z > 23f)
            {
                // MarchPose returns a cached baked frame, so this only swaps a mesh reference.
                var pose = MarchPose(type, step);
                if (filter.sharedMesh != pose) filter.sharedMesh = pose;
                return;
            }
            // The detailed carapace mesh is cached under the carapace node's name, stored there by
            // Piece when Enemy ran. It replaces the baked pose, which contained limbs, before the
            // separate limbs are added.
            filter.sharedMesh = meshes[body.name];
            // enemy.name is the rig name Enemy assigned, so the shoulder names match those used
            // for every other intruder of this kind.
            RigEnemy(body, type, enemy.name);
        }
        // The legs move half a cycle apart. The heavy kind strides 26 degrees, the others 33.
        Stride(body.GetChild(0), step, RaiderStride - heavy * 7f);
        Stride(body.GetChild(1), step + Mathf.PI, RaiderStride - heavy * 7f);
        body.GetChild(2).localRotation = ShoulderSwing(-1, s, heavy);
        body.GetChild(3).localRotation = ShoulderSwing(1, s, heavy);
        // Only kind 1 has hands under its shoulders, and their pitch follows the same sway term s.
        if (heavy > 0f)
        {
            body.GetChild(2).GetChild(0).localRotation = Quaternion.Euler(-14f - 5f * s, -8f, -5f);
            body.GetChild(3).GetChild(0).localRotation = Quaternion.Euler(-25f + 16f * s, 6f, 7f);
        }
    }
    /// <summary>
    /// Returns the cached mesh for a weapon kind and module counts, building it on first request.
    /// kind is clamped to the GunNames range. Fan and rail modules count only for kinds 7 and up
    /// and are clamped to 0..2. For example, kind 3 with 2 fans shares one mesh with plain kind 3.
    /// The mesh is kept readable by Finish.
    /// </summary>
    static Mesh WeaponMesh(int id, int fanModules, int railModules)
    {
        int kind = Mathf.Clamp(id, 0, GunNames.Length - 1);
        int fans = kind >= 7 ? Mathf.Clamp(fanModules, 0, 2) : 0;
        int rails = kind >= 7 ? Mathf.Clamp(railModules, 0, 2) : 0;
        // The cache is indexed [kind, fans, rails], 10 × 3 × 3 entries, matching the clamp ranges
        // above.
        var mesh = weaponMeshes[kind, fans, rails];
        if (mesh) return mesh;
        var paint = new PaintMesh();
        DrawEmitter(paint, kind);
        if (fans != 0) BuildFanSocket(paint, fans);
        if (rails != 0) BuildRailSocket(paint, rails);
        string name = GunNames[kind];
        // Module counts are appended to the mesh name only when present. Example: kind 8 with one
        // fan and two rails gets suffix E1 P2.
        if (fans != 0 || rails != 0) name += " · E" + fans + " P" + rails;
        mesh = paint.Finish(name, true);
        weaponMeshes[kind, fans, rails] = mesh;
        return mesh;
    }
    /// <summary>
    /// Adds a fan module on the left of the weapon: a strut, a housing, and 2 barrels for count 1
    /// or 4 for count 2. offset centres barrel i; with 4 barrels it is -1.5, -0.5, 0.5 and 1.5.
    /// Each step spreads the tips by 0.111 in x, and larger |offset| lifts the tips and pulls them
    /// back.
    /// </summary>
    static void BuildFanSocket(PaintMesh m, int count)
    {
        m.Sleeve(V(-.06f, .12f, .25f), V(-.29f, .19f, .46f), .085f, .079f, armorGraphite);
        m.Forging(V(-.31f, .18f, .52f), V(.23f, .16f, .31f), Quaternion.Euler(0f, -12f, 0f), carbon, signal, midnight);
        int barrels = count == 2 ? 4 : 2;
        for (int i = 0; i < barrels; i++)
        {
            float offset = i - (barrels - 1) * .5f;
            var root = V(-.33f + offset * .035f, .18f, .54f);
            var tip = V(-.4f + offset * .111f, .22f + .032f * Mathf.Abs(offset), .97f - .055f * Mathf.Abs(offset));
            m.Sleeve(root, tip, .064f, .052f, carbon, 8);
            m.Sleeve(Vector3.Lerp(root, tip, .54f), Vector3.Lerp(root, tip, .89f), .08f, .074f, amber, 8);
            m.Sleeve(Vector3.Lerp(root, tip, .9f), tip, .058f, .059f, signal, 8);
        }
    }
    /// <summary>
    /// Adds count rail barrels on the right, each 0.133 further out, 0.043 higher and reaching 0.1
    /// further forward than the last. Each is linked back to the receiver at (0.077, 0.076, 0.26).
    /// Three chrome bands wrap it at 20, 39 and 58 percent of its length.
    /// </summary>
    static void BuildRailSocket(PaintMesh m, int count)
    {
        m.Forging(V(.2f, .073f, .38f), V(.33f, .14f, .22f), Quaternion.Euler(0f, -6f, 0f), carbon, chrome, midnight);
        for (int i = 0; i < count; i++)
        {
            float x = .334f + i * .133f;
            var root = V(x, .133f + i * .043f, .345f);
            var tip = V(x + .01f, .199f + i * .043f, 1.09f + i * .1f);
            m.Sleeve(V(.077f, .076f, .26f), root, .051f, .071f, darkSea, 9);
            m.Sleeve(root, tip, .074f, .046f, midnight, 10);
            m.Sleeve(root + V(0f, .048f, 0f), tip + V(0f, .029f, 0f), .032f, .024f, aqua, 8);
            for (int band = 0; band < 3; band++)
            {
                float t = .2f + .19f * band;
                m.Sleeve(Vector3.Lerp(root, tip, t), Vector3.Lerp(root, tip, t + .051f), .085f, .082f, chrome, 8);
            }
        }
    }
    /// <summary>
    /// Adds a weapon node with its own MeshFilter and MeshRenderer using the base armour material.
    /// kind indexes GunNames directly, unlike WeaponMesh, which clamps.
    /// </summary>
    static Transform MountedWeapon(Transform parent, Vector3 position, int kind, int fan = 0, int rail = 0)
    {
        var node = Node(parent, GunNames[kind], position);
        node.gameObject.AddComponent<MeshFilter>().sharedMesh = WeaponMesh(kind, fan, rail);
        node.gameObject.AddComponent<MeshRenderer>().sharedMaterial = ArmorMaterial();
        return node;
    }
    /// <summary>
    /// Builds a stand node with the weapon as its child. The weapon is shifted by the negated
    /// centre of its mesh bounds, so the stand's origin sits at the weapon's visual centre.
    /// </summary>
    public static Transform DisplayWeapon(Transform parent, int weapon, int fanModules = 0, int railModules = 0)
    {
        int kind = Mathf.Clamp(weapon, 0, GunNames.Length - 1);
        var stand = Node(parent, "Arsenal · " + GunNames[kind], Vector3.zero);
        var gun = MountedWeapon(stand, Vector3.zero, kind, fanModules, railModules);
        gun.localPosition = -gun.GetComponent<MeshFilter>().sharedMesh.bounds.center;
        return stand;
    }
    /// <summary>
    /// Convenience overload that discards the sample weapon node.
    /// </summary>
    public static Transform Crate(Transform parent, int weapon, int fanModules = 0, int railModules = 0)
        => Crate(parent, weapon, fanModules, railModules, out _);
    /// <summary>
    /// Builds a crate with a sample weapon mounted above it, turned 80 degrees and scaled 1.32;
    /// sample returns that weapon node. The crate mesh is cached once per kind, because the part
    /// name carries the kind and the trim colour depends on it.
    /// </summary>
    public static Transform Crate(Transform parent, int weapon, int fanModules, int railModules, out Transform sample)
    {
        int kind = Mathf.Clamp(weapon, 0, GunNames.Length - 1);
        int trim = EquipmentColor(kind);
        var crate = Node(parent, GunNames[kind] + " · caisse", Vector3.zero);
        ArmorPart(crate, "Atelier naval · " + kind, Vector3.zero, m =>
        {
            m.Plate(V(0f, .16f, 0f), V(1.88f, .28f, 1.23f), midnight, Quaternion.identity);
            m.Hull(V(0f, .379f, 0f), V(1.65f, .35f, 1.02f), armorGraphite, .12f);
            m.Plate(V(0f, .592f, 0f), V(1.91f, .17f, 1.19f), glacier, Quaternion.identity);
            m.Plate(V(0f, .697f, 0f), V(1.58f, .065f, 1.01f), midnight, Quaternion.identity);
            for (int side = -1; side <= 1; side += 2)
            {
                m.Plate(V(side * .732f, .46f, -.44f), V(.245f, .51f, .225f), darkSea, Quaternion.Euler(-9f, 0f, 0f));
                m.Box(V(side * .732f, .49f, -.557f), V(.116f, .167f, .03f), trim);
                m.Box(V(side * .691f, .725f, 0f), V(.078f, .025f, .62f), trim);
                m.Beam(V(side * .363f, .426f, -.527f), V(side * .135f, .299f, -.527f), .067f, .026f, glacier);
            }
            m.Box(V(0f, .205f, -.512f), V(.69f, .04f, .034f), trim);
        });
        sample = MountedWeapon(crate, V(-.61f, .84f, .012f), kind, fanModules, railModules);
        sample.localRotation = Quaternion.Euler(0f, 80f, 0f);
        sample.localScale = Vector3.one * 1.32f;
        return crate;
    }
    // Every marching intruder stepping cycle, baked once per kind and model on first use
    static readonly Mesh[,] marchPoses = new Mesh[2, MarchFrames];
    /// <summary>
    /// BakeMarchCycle fills, and MarchPose indexes, exactly this many frames per model.
    /// </summary>
    const int MarchFrames = 24;
    static readonly string[] GunNames = { "Fusil · standard", "Éventail · volée", "Perforant · glissière",
        "Prisme · hybride", "Tempête · double éventail", "Harpon · double glissière", "Couronne · hybride évolué",
        "Nova · chambre de choc", "Tesla · bobines", "Cyclone · rotor" };
    /// <summary>
    /// Cache filled by WeaponMesh, one slot per clamped kind, fan count and rail count.
    /// </summary>
    static readonly Mesh[,,] weaponMeshes = new Mesh[GunNames.Length, 3, 3];
    /// <summary>
    /// Cache used by Mat, keyed by exact Color value.
    /// </summary>
    static readonly Dictionary<Color, Material> materials = new Dictionary<Color, Material>();
    /// <summary>
    /// Mesh cache used by Piece, keyed by node name. Two Piece calls with the same name get the
    /// first mesh even if their build actions differ. AnimateEnemy also reads it by name to restore
    /// a detailed carapace.
    /// </summary>
    static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

    static readonly int graphite = 0x293F49, enamel = 0xD5D5BC, oxide = 0xC5673D, pipe = 0x577480;
    const int Rope = 0xA99165, Tar = 0x26373C, Galvanised = 0x9FAEAB;

    /// <summary>
    /// Default material for Piece: a copy of the armour material with _HarborStructure set to 1,
    /// created once.
    /// </summary>
    static Material HarborEnamel
    {
        get
        {
            if (!harborEnamel)
            {
                harborEnamel = new Material(ArmorMaterial());
                harborEnamel.name = "Émail des ouvrages portuaires";
                harborEnamel.SetFloat("_HarborStructure", 1f);
            }
            return harborEnamel;
        }
    }

    /// <summary>
    /// Loads the swatch texture on first access. If the load fails the field stays null, so the
    /// next access tries again.
    /// </summary>
    static Texture2D SurfaceSwatches
    {
        get
        {
            return surfaceSwatches ? surfaceSwatches : surfaceSwatches = Resources.Load<Texture2D>("MarineSurfaceSwatches");
        }
    }

    /// <summary>
    /// Returns one material per distinct Color, created on first request from the ConvoyPaint
    /// shader (or Standard) with instancing on. The colour is written to _Tint and/or _Color,
    /// whichever the shader has. Later calls with an equal Color get the same instance.
    /// </summary>
    public static Material Mat(Color color)
    {
        if (materials.TryGetValue(color, out var material)) return material;
        var paint = Resources.Load<Shader>("ConvoyPaint");
        material = new Material(paint ? paint : Shader.Find("Standard"));
        material.name = "Convoy paint " + ColorUtility.ToHtmlStringRGB(color);
        material.enableInstancing = true;
        if (material.HasProperty("_Tint")) material.SetColor("_Tint", color);
        if (material.HasProperty("_Color")) material.color = color;
        materials[color] = material;
        return material;
    }

    /// <summary>
    /// Surface code that Paint writes into vertex alpha. Plate uses the layer flags; each other
    /// finish maps to 255 - 51 × its index, for example Stone 204 and Glass 51.
    /// </summary>
    enum PortFinish { Plate, Stone, Timber, Corrugated, Glass }
    /// <summary>
    /// Tile index into the 2x2 panel atlas; Panel derives the UV corner from it.
    /// </summary>
    enum ServicePanel { Louvre, Drain, Hatch, Cabinet }

    /// <summary>
    /// Accumulates one mesh's vertices, normals, vertex colours and triangle indices in parallel
    /// lists. Each primitive appends its own vertices, so primitives never share vertices. finish
    /// and coarseRings are state read by later calls: builders set finish before a group of
    /// primitives and set it back to Plate afterwards. Finish turns the lists into a Mesh.
    /// </summary>
    sealed class PaintMesh
    {
        /// <summary>
        /// Read by Paint for every vertex added, so it applies to all primitives drawn while it is
        /// set.
        /// </summary>
        public PortFinish finish;
        List<Vector2> panelUVs;
        /// <summary>
        /// When set, Shell caps ring resolution at 6 sides. BakeMarchCycle sets it on its parts.
        /// </summary>
        internal bool coarseRings;
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Vector3> normals = new List<Vector3>();
        readonly List<Color32> colors = new List<Color32>();
        readonly List<int> indices = new List<int>();

        // Radially symmetric revolution of a profile about the up axis (y).
        public void Shell(Vector3 center, Vector3[] profile, int color, Quaternion rotation, int sides = 14)
        {
            // Each profile point becomes one ring of sides vertices. The first profile entry gives
            // the first ring and the last entry the closing ring.
            if (coarseRings) sides = Mathf.Min(sides, 6);
            int start = vertices.Count;
            Color32 paint = Paint(color);
            for (int band = 0; band < profile.Length; band++)
            {
                Vector3 p = profile[band];
                // The local slope comes from the neighbouring profile points, clamped to the point
                // itself at either end, and is used for the normal. Example: band 0 uses
                // profile[1] - profile[0].
                Vector3 axis = profile[Mathf.Min(band + 1, profile.Length - 1)] - profile[Mathf.Max(0, band - 1)];
                for (int i = 0; i < sides; i++)
                {
                    float theta = i * 2f * Mathf.PI / sides;
                    float cos = Mathf.Cos(theta), sin = Mathf.Sin(theta);
                    Vector3 local = V(p.x * cos, p.y, p.z * sin);
                    Vector3 slope = V(axis.x * cos, axis.y, axis.z * sin);
                    // Tangent around the ring. The radii are floored at 0.001, so a point on the
                    // axis still yields a non-zero tangent and a usable normal.
                    Vector3 around = V(-Mathf.Max(.001f, p.x) * sin, 0f, Mathf.Max(.001f, p.z) * cos);
                    vertices.Add(center + rotation * local);
                    normals.Add(rotation * Vector3.Cross(slope, around).normalized);
                    colors.Add(paint);
                }
            }
            // Joins each ring to the next with two triangles per side.
            for (int band = 0; band < profile.Length - 1; band++)
                for (int i = 0; i < sides; i++)
                {
                    // b wraps from the last vertex of a ring back to its first, closing the strip.
                    int a = start + band * sides + i, b = start + band * sides + (i + 1) % sides;
                    indices.Add(a); indices.Add(a + sides); indices.Add(b + sides);
                    indices.Add(a); indices.Add(b + sides); indices.Add(b);
                }
            // Fan caps over the first and last rings, wound in opposite directions. A profile of n
            // points gives n-1 strips plus two caps of sides-2 triangles each.
            for (int i = 1; i < sides - 1; i++)
            {
                indices.Add(start); indices.Add(start + i); indices.Add(start + i + 1);
                int cap = start + (profile.Length - 1) * sides; indices.Add(cap); indices.Add(cap + i + 1); indices.Add(cap + i);
            }
        }

        /// <summary>
        /// Revolves a six-point egg profile of the given full size with 12 sides, rotated by tilt
        /// (pitch) and yaw. The last point sits on the axis, closing the top.
        /// </summary>
        public void Pod(Vector3 at, Vector3 size, int color, float tilt = 0f, float yaw = 0f)
        {
            Vector3 s = size * .5f;
            Vector3[] profile = {
                V(s.x * .20f, -s.y, s.z * .20f), V(s.x * .81f, -s.y * .72f, s.z * .81f),
                V(s.x, 0f, s.z), V(s.x * .84f, s.y * .68f, s.z * .84f), V(s.x * .32f, s.y * .96f, s.z * .32f),
                V(.001f, s.y, .001f) };
            Shell(at, profile, color, Quaternion.Euler(tilt, yaw, 0f), 12);
        }

        /// <summary>
        /// Tapered tube from a to b, with radius r0 near a and r1 near b, narrowed at the two ends
        /// by 16 and 15 percent. The profile is built along +y and turned onto b - a by
        /// FromToRotation.
        /// </summary>
        public void Sleeve(Vector3 a, Vector3 b, float r0, float r1, int color, int sides = 10)
        {
            Vector3 axis = b - a; float length = axis.magnitude;
            Vector3[] profile = { V(r0 * .84f, 0f, r0 * .84f), V(r0, length * .12f, r0),
                V(r1, length * .88f, r1), V(r1 * .85f, length, r1 * .85f) };
            Shell(a, profile, color, Quaternion.FromToRotation(Vector3.up, axis), sides);
        }

        /// <summary>
        /// Rounded slab: a four-point profile revolved with 8 sides, so size gives its overall
        /// width, height and depth.
        /// </summary>
        public void Plate(Vector3 center, Vector3 size, int color, Quaternion rotation)
        {
            Vector3 s = size * .5f;
            Vector3[] edge = { V(s.x * .72f, -s.y, s.z * .78f), V(s.x, -s.y * .45f, s.z),
                V(s.x, s.y * .36f, s.z), V(s.x * .74f, s.y, s.z * .79f) };
            Shell(center, edge, color, rotation, 8);
        }

        /// <summary>
        /// Faceted block made from an eight-point outline in x/y, extruded along local z. The
        /// outline appears at three stations: back at -hz scaled 0.92, collar at 0.32·hz, and front
        /// at 0.84·hz scaled 0.87. The front closes to a point at 1.26·hz and the back to a point
        /// at -hz. wall colours the back band and floor, lip the collar-to-front band, and paint
        /// the front facets. topWidth narrows the upper edge.
        /// </summary>
        public void Forging(Vector3 c, Vector3 size, Quaternion rotation, int paint, int lip, int wall, float topWidth = .73f)
        {
            float hx = size.x * .5f, hy = size.y * .5f, hz = size.z * .5f;
            Vector3[] ring = {
                V(-hx * .6f, -hy, 0f), V(hx * .6f, -hy, 0f), V(hx, -.38f * hy, 0f), V(hx, .50f * hy, 0f),
                V(hx * topWidth, hy, 0f), V(-hx * topWidth, hy, 0f), V(-hx, .50f * hy, 0f), V(-hx, -.38f * hy, 0f) };
            Vector3[] bottom = new Vector3[8], collar = new Vector3[8], top = new Vector3[8];
            for (int i = 0; i < ring.Length; i++)
            {
                bottom[i] = c + rotation * (ring[i] * .92f - V(0f, 0f, hz));
                collar[i] = c + rotation * (ring[i] + V(0f, 0f, hz * .32f));
                top[i] = c + rotation * (ring[i] * .87f + V(0f, 0f, hz * .84f));
            }
            Vector3 cap = c + rotation * V(0f, .18f * hy, hz * 1.26f), floor = c - rotation * V(0f, 0f, hz);
            for (int i = 0; i < ring.Length; i++)
            {
                int j = (i + 1) % ring.Length;
                Quad(bottom[i], bottom[j], collar[j], collar[i], wall);
                Quad(collar[i], collar[j], top[j], top[i], lip);
                Tri(top[i], top[j], cap, paint);
                Tri(bottom[j], bottom[i], floor, wall);
            }
        }
        /// <summary>
        /// Triangular blade. Its base spans width across the root and rises by height straight up,
        /// it runs to tip, and it is closed by a point pulled width × 0.45 behind the root, giving
        /// six triangles. When the axis is nearly vertical the cross product with up is tiny, so x
        /// is used as the sideways direction instead.
        /// </summary>
        public void Fin(Vector3 root, Vector3 tip, float width, float height, int color)
        {
            Vector3 axis = (tip - root).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, axis);
            if (side.sqrMagnitude < .02f) side = Vector3.right;
            side = side.normalized * width * .5f;
            Vector3 top = root + Vector3.up * height, below = root - axis * width * .45f;
            Tri(root - side, tip, top, color); Tri(top, tip, root + side, color);
            Tri(root + side, tip, root - side, color); Tri(root - side, top, below, color);
            Tri(below, top, root + side, color); Tri(root + side, root - side, below, color);
        }
        /// <summary>
        /// Splits a packed colour into RGB bytes and an alpha code. Under Plate, bits 24 and up of
        /// rgb select alpha 0 (Woven), 128 (Tread) or 255 (no flag). Under any other finish the
        /// flags are ignored and alpha is 255 - 51 × finish. Example: Timber (2) gives 153.
        /// </summary>
        Color32 Paint(int rgb)
        {
            int layer = rgb >> 24;
            byte alpha;
            if (finish == PortFinish.Plate) alpha = layer == 2 ? (byte)128 : layer == 1 ? (byte)0 : (byte)255;
            else alpha = (byte)(255 - (int)finish * 51);
            return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, alpha);
        }
        /// <summary>
        /// Octagonal box: a rectangle of size x by z with its corners cut by k, extruded over
        /// height y, with top and bottom closed by fans from the centre. k is limited to 80 percent
        /// of either half-width, so a bevel too large for a thin box is shrunk. Example: width 0.28
        /// with bevel 0.2 gives k 0.112.
        /// </summary>
        public void Hull(Vector3 center, Vector3 size, int color, float bevel)
        {
            float hx = size.x * .5f, hy = size.y * .5f, hz = size.z * .5f;
            float k = Mathf.Min(bevel, hx * .8f, hz * .8f);
            Vector3[] column = {
                V(hx, 0f, -hz + k), V(hx, 0f, hz - k), V(hx - k, 0f, hz),
                V(-hx + k, 0f, hz), V(-hx, 0f, hz - k), V(-hx, 0f, -hz + k),
                V(-hx + k, 0f, -hz), V(hx - k, 0f, -hz) };
            Vector3 top = center + V(0f, hy, 0f), bottom = center - V(0f, hy, 0f);
            for (int i = 0; i < 8; i++)
            {
                Vector3 a = column[i], b = column[(i + 1) % 8];
                Quad(bottom + a, top + a, top + b, bottom + b, color);
                Tri(top, top + b, top + a, color);
                Tri(bottom, bottom + a, bottom + b, color);
            }
        }
        /// <summary>
        /// Frustum with sides facets, centred on center over height. The base has elliptical radii
        /// baseX/baseZ and the top capX/capZ, and both ends are fanned shut. Angles start half a
        /// facet in, so a flat facet rather than a corner faces +x.
        /// </summary>
        public void Ring(Vector3 center, float baseX, float baseZ, float capX, float capZ, float height, int color, int sides)
        {
            Vector3 bottom = center - V(0f, height * .5f, 0f), top = center + V(0f, height * .5f, 0f);
            for (int i = 0; i < sides; i++)
            {
                float a = (i + .5f) * Mathf.PI * 2f / sides, b = (i + 1.5f) * Mathf.PI * 2f / sides;
                Vector3 d0 = bottom + V(Mathf.Cos(a) * baseX, 0f, Mathf.Sin(a) * baseZ);
                Vector3 d1 = bottom + V(Mathf.Cos(b) * baseX, 0f, Mathf.Sin(b) * baseZ);
                Vector3 t0 = top + V(Mathf.Cos(a) * capX, 0f, Mathf.Sin(a) * capZ);
                Vector3 t1 = top + V(Mathf.Cos(b) * capX, 0f, Mathf.Sin(b) * capZ);
                Quad(d0, t0, t1, d1, color);
                Tri(top, t1, t0, color); Tri(bottom, d0, d1, color);
            }
        }
        /// <summary>
        /// Creates the Mesh from the lists, switching to 32-bit indices above 65534 vertices. UVs
        /// are uploaded only if Panel was used. UploadMeshData(!keepReadable) drops the CPU copy
        /// unless keepReadable is set; the march parts keep it because CombineMeshes reads their
        /// data.
        /// </summary>
        public Mesh Finish(string name, bool keepReadable = false)
        {
            var mesh = new Mesh { name = name };
            if (vertices.Count > 65534) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetColors(colors);
            UploadPanelUVs(mesh);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            mesh.UploadMeshData(!keepReadable);
            return mesh;
        }

        // A textured, coplanar plate: its UVs select one tile of the 2x2 service panel atlas.
        public void Panel(Vector3 center, Vector3 right, Vector3 up, ServicePanel tile)
        {
            // Pads the UV list with zeros to line it up with the vertices of earlier primitives,
            // which never add UVs. The four UVs added below must then directly follow the four
            // vertices Quad adds.
            panelUVs = panelUVs ?? new List<Vector2>();
            while (panelUVs.Count < vertices.Count) panelUVs.Add(Vector2.zero);
            // Tile 0 maps to (u 0, v 0.5), tile 1 to (0.5, 0.5), tile 2 to (0, 0) and tile 3 to
            // (0.5, 0). The 0.004 inset keeps sampling inside the chosen tile.
            float u = (int)tile % 2 * .5f, v = (1 - (int)tile / 2) * .5f;
            Quad(center - right - up, center + right - up, center + right + up, center - right + up, 0x899A99);
            panelUVs.Add(new Vector2(u + .004f, v + .004f)); panelUVs.Add(new Vector2(u + .496f, v + .004f));
            panelUVs.Add(new Vector2(u + .496f, v + .496f)); panelUVs.Add(new Vector2(u + .004f, v + .496f));
        }
        void UploadPanelUVs(Mesh mesh)
        {
            // A mesh that never called Panel gets no UV channel. Otherwise, vertices added after
            // the last panel are padded with zero UVs.
            if (panelUVs == null) return;
            while (panelUVs.Count < vertices.Count) panelUVs.Add(Vector2.zero);
            mesh.SetUVs(0, panelUVs);
        }

        /// <summary>
        /// Torus lying in the plane of right and up. It has 16 segments of 22.5 degrees round the
        /// hoop, each a tube of 5 bands of 72 degrees with radius gauge. With quarterBands,
        /// segments 0, 4, 8 and 12 take the enamel colour.
        /// </summary>
        public void Hoop(Vector3 center, Vector3 right, Vector3 up, float radius, float gauge, int tint, bool quarterBands = false)
        {
            Vector3 axis = Vector3.Cross(right, up).normalized;
            Vector3 Point(int i, int j) {
                float plane = i * Mathf.PI / 8f, angle = j * Mathf.PI / 2.5f;
                Vector3 outward = right * Mathf.Cos(plane) + up * Mathf.Sin(plane);
                return center + outward * (radius + gauge * Mathf.Cos(angle)) + axis * (gauge * Mathf.Sin(angle));
            }
            for (int outer = 0; outer < 16; outer++)
                for (int band = 0; band < 5; band++)
                    Quad(Point(outer, band), Point(outer + 1, band), Point(outer + 1, band + 1), Point(outer, band + 1),
                        quarterBands && outer % 4 == 0 ? enamel : tint);
        }

        /// <summary>
        /// Appends a flat-shaded triangle or quad with its own vertices and a single normal from
        /// the winding of a, b, c, so reversing the corner order flips the facing. A quad adds its
        /// fourth corner as a second triangle a, c, d.
        /// </summary>
        void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 extra, int color, bool quad)
        {
            int start = vertices.Count; Vector3 normal = Vector3.Cross(b - a, c - a).normalized; Color32 paint = Paint(color);
            vertices.Add(a); vertices.Add(b); vertices.Add(c); normals.Add(normal); normals.Add(normal); normals.Add(normal);
            colors.Add(paint); colors.Add(paint); colors.Add(paint);
            indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
            if (!quad) return;
            vertices.Add(extra); normals.Add(normal); colors.Add(paint);
            indices.Add(start); indices.Add(start + 2); indices.Add(start + 3);
        }
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int color) => Face(a, b, c, d, color, true);
        /// <summary>
        /// The extra corner is passed as c but ignored, because quad is false.
        /// </summary>
        public void Tri(Vector3 a, Vector3 b, Vector3 c, int color) => Face(a, b, c, c, color, false);
        public void Box(Vector3 center, Vector3 size, int color) => Box(center, size, color, Quaternion.identity);
        /// <summary>
        /// Oriented box from three rotated half-extent vectors. Corners a–d form the bottom face
        /// and e–h lie directly above them; six quads close the box.
        /// </summary>
        public void Box(Vector3 center, Vector3 size, int color, Quaternion rotation)
        {
            Vector3 hx = rotation * V(size.x * .5f, 0f, 0f), hy = rotation * V(0f, size.y * .5f, 0f), hz = rotation * V(0f, 0f, size.z * .5f);
            Vector3 a = center - hx - hy - hz, b = center + hx - hy - hz, c = center + hx - hy + hz, d = center - hx - hy + hz;
            Vector3 e = a + hy * 2f, f = b + hy * 2f, g = c + hy * 2f, h = d + hy * 2f;
            Quad(a, e, f, b, color); Quad(d, c, g, h, color); Quad(a, d, h, e, color);
            Quad(b, f, g, c, color); Quad(e, h, g, f, color); Quad(a, b, c, d, color);
        }
        /// <summary>
        /// Box spanning from to to: its height is the distance between them, its y axis is turned
        /// onto the direction, and width and depth lie across it.
        /// </summary>
        public void Beam(Vector3 from, Vector3 to, float width, float depth, int color)
        {
            Vector3 axis = to - from; Quaternion rotation = Quaternion.FromToRotation(Vector3.up, axis);
            Box((to + from) * .5f, V(width, axis.magnitude, depth), color, rotation);
        }
    }

    static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }
    /// <summary>
    /// Creates an empty GameObject under parent at the given local position; SetParent with false
    /// keeps the local coordinates unchanged.
    /// </summary>
    static Transform Node(Transform parent, string name, Vector3 position)
    { var node = new GameObject(name).transform; node.SetParent(parent, false); node.localPosition = position; return node; }
    /// <summary>
    /// Adds a node rendering the mesh cached under name, running build into a new PaintMesh only on
    /// the first request for that name. Without a material the node uses HarborEnamel. The name
    /// therefore fixes the geometry, so callers whose build depends on a parameter include that
    /// parameter in the name.
    /// </summary>
    static Transform Piece(Transform parent, string name, Vector3 position, System.Action<PaintMesh> build, Material finish = null)
    {
        if (!meshes.TryGetValue(name, out var mesh)) { var paint = new PaintMesh(); build(paint); mesh = paint.Finish(name); meshes.Add(name, mesh); }
        var node = Node(parent, name, position);
        node.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        node.gameObject.AddComponent<MeshRenderer>().sharedMaterial = finish ? finish : HarborEnamel;
        return node;
    }
    /// <summary>
    /// Half-distance between the tunnel walls. BuildTerminal places the walls here, and TidalGrid
    /// cuts the tunnel footprint out of the sea with it.
    /// </summary>
    const float TerminalWallX = 7.26f;
    const int TerminalLength = 32;
    /// <summary>
    /// Z positions along the approach. The floor is 0 at the tunnel mouth and falls to -14 by the
    /// ramp foot; EntryZ lies on the low part of the ramp.
    /// </summary>
    internal const float EntryZ = 76f, RampFootZ = 60f, TunnelMouthZ = 48f;
    internal const int HarborReflectionLayer = 28;
    internal const float TideHeight = -1.62f;
    /// <summary>
    /// Floor height of the ramp: 0 up to TunnelMouthZ (48), -14 from RampFootZ (60) onward, eased
    /// with SmoothStep in between. Example: z 54 is halfway, SmoothStep keeps 0.5, giving -7.
    /// </summary>
    internal static float EntryFloor(float z)
    {
        float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(TunnelMouthZ, RampFootZ, z));
        return -14f * t;
    }
    /// <summary>
    /// At EntryZ 76, beyond the ramp foot, the height is -14.
    /// </summary>
    internal static Vector3 EntryPoint(float x) => V(x, EntryFloor(EntryZ), EntryZ);

    /// <summary>
    /// Builds the whole harbour under one root: five deck spans, six pairs of buoys, the
    /// checkpoint, the gantry and the tunnel mouth. BuildHarbor then adds the sea, lights, service
    /// strips and three districts. Spans start at z -32, -16, 0, 16 and 32 and cover -32 to 48,
    /// where the tunnel begins. BuildHarbor finds the buoys by the node name used here.
    /// </summary>
    public static Transform Bridge(Transform parent)
    {
        var bridge = Node(parent, "Embarcadère", Vector3.zero);
        var deck = Node(bridge, "Tablier", Vector3.zero);
        // Every span is the same cached mesh, drawn from local z 0 to 16.
        for (int i = -2; i < 3; i++) Piece(deck, "Tablier · travée", V(0f, 0f, i * 16), BuildDeck);
        var water = Node(bridge, "Chenaux de marée", Vector3.zero);
        var buoys = Node(bridge, "Balises de chenal", Vector3.zero);
        // Left buoys sit at z i·32+4 and right ones at i·32+20, so they alternate sides every 16
        // along the channel.
        for (int i = -2; i < 4; i++)
        {
            // Both sides use the same name, so all buoys share one cached mesh.
            Piece(buoys, "Balise orange", V(-10.8f, TideHeight, i * 32 + 4), BuildBeacon, HarborCladding);
            Piece(buoys, "Balise orange", V(12.4f, TideHeight, i * 32 + 20), BuildBeacon, HarborCladding);
        }
        Piece(bridge, "Poste de défense", V(0f, 0f, -2.05f), BuildCheckpoint, HarborCladding);
        // The gantry mesh is drawn at its base height and stretched 1.52 times in y on the node.
        Piece(bridge, "Portique du chenal", V(0f, 0f, 35f), BuildApproach, HarborCladding).localScale = V(1f, 1.52f, 1f);
        // Placed at the mouth, so its local z 0..32 maps to world z 48..80 along the ramp.
        Piece(bridge, "Bouche du tunnel de desserte", V(0f, 0f, TunnelMouthZ), BuildTerminal, HarborCladding);
        BuildHarbor(bridge, deck, water);
        return bridge;
    }
    /// <summary>
    /// Guard posts mirrored at x ±6.05, each with a stacked base, a lamp ring and three painted
    /// stripes angled 27 degrees on the deck.
    /// </summary>
    static void BuildCheckpoint(PaintMesh m)
    {
        for (int side = -1; side <= 1; side += 2)
        {
            float x = side * 6.05f;
            m.Hull(V(x, .12f, 0f), V(.83f, .34f, 1.58f), graphite, .1f);
            m.Hull(V(x, .47f, 0f), V(.58f, .52f, 1.32f), pipe, .13f);
            m.Hull(V(x, .79f, -.15f), V(.62f, .14f, .99f), enamel, .08f);
            m.Box(V(x, .87f, -.15f), V(.41f, .045f, .54f), 0x215B62);
            for (int i = -1; i <= 1; i++) m.Box(V(x, .897f, -.15f + i * .14f), V(.28f, .016f, .04f), 0x7CE3C7);
            m.Ring(V(x, .9f, .44f), .16f, .16f, .13f, .13f, .42f, graphite, 12);
            m.Ring(V(x, 1.15f, .44f), .12f, .12f, .12f, .12f, .16f, 0xF5AE61, 12);
            for (int stripe = 0; stripe < 3; stripe++)
                m.Box(V(side * 5.26f, .04f, -.37f - .19f * stripe), V(.8f, .018f, .075f), 0xCAB987, Quaternion.Euler(0f, side * 27f, 0f));
        }
        CheckpointFittings(m);
    }
    /// <summary>
    /// Gantry over the channel: posts at x ±6.48 with diagonal arms, two crossbars at heights 4.14
    /// and 4.7, and braces between them.
    /// </summary>
    static void BuildApproach(PaintMesh m)
    {
        for (int side = -1; side <= 1; side += 2)
        {
            float x = side * 6.48f;
            m.Hull(V(x, .32f, 0f), V(.82f, .83f, 1.25f), graphite, .15f);
            m.Box(V(x, 2.1f, 0f), V(.54f, 3.8f, .55f), pipe);
            m.Box(V(x, 1.25f, -.29f), V(.4f, .53f, .07f), oxide);
            m.Beam(V(x, 3.02f, 0f), V(side * 4.74f, 4.52f, 0f), .21f, .28f, enamel);
        }
        m.Box(V(0f, 4.14f, 0f), V(13.45f, .13f, .3f), graphite);
        m.Box(V(0f, 4.7f, 0f), V(13.45f, .17f, .36f), pipe);
        // Thirteen diagonal braces, one per metre from x -6 to 6, each spanning 0.96 between the
        // crossbars.
        for (int i = -6; i <= 6; i++) m.Beam(V(i - .48f, 4.2f, 0f), V(i + .48f, 4.63f, 0f), .085f, .12f, pipe);
        ApproachFittings(m);
    }
    /// <summary>
    /// Cached under a fixed name, so every call shares one mesh; it uses the default HarborEnamel.
    /// </summary>
    public static Transform RecruitBeacon(Transform parent) => Piece(parent, "Navette de renfort", Vector3.zero, m =>
    {
        m.Hull(V(0f, .06f, 0f), V(1.63f, .1f, .98f), 0x23434C, .2f);
        m.Hull(V(0f, .23f, 0f), V(1.34f, .33f, .98f), 0x318D86, .17f);
        m.Hull(V(0f, .46f, 0f), V(1.33f, .18f, .91f), 0x23434C, .17f);
        for (int side = -1; side <= 1; side += 2)
        {
            m.Hull(V(side * .83f, .19f, -.044f), V(.23f, .27f, 1.31f), graphite, .09f);
            m.Hull(V(side * .83f, .335f, -.16f), V(.103f, .04f, .79f), 0x65EDC6, .04f);
            m.Beam(V(side * .67f, .33f, .2f), V(side * .51f, .82f, .24f), .14f, .22f, 0x318D86);
            m.Box(V(side * .53f, .73f, .22f), V(.17f, .11f, .27f), 0x65EDC6);
            m.Hull(V(side * .21f, .66f, -.06f), V(.34f, .25f, .28f), enamel, .06f);
            m.Ring(V(side * .21f, .92f, -.06f), .13f, .13f, .135f, .14f, .2f, 0x318D86, 8);
            m.Box(V(side * .21f, .95f, -.194f), V(.17f, .055f, .036f), 0x65EDC6);
        }
        // Two flat chevrons, 0.3 apart, drawn just above the base at the back end.
        for (int chevron = 0; chevron < 2; chevron++)
        {
            float z = -.82f - .3f * chevron;
            m.Beam(V(-.44f, .039f, z + .22f), V(0f, .039f, z), .078f, .032f, 0x65EDC6);
            m.Beam(V(0f, .039f, z), V(.44f, .039f, z + .22f), .078f, .032f, 0x65EDC6);
        }
    });
    /// <summary>
    /// One deck span from local z 0 to 16. Kerbs, rails and supports are mirrored by side, and each
    /// side has four posts at z 1, 5, 9 and 13.
    /// </summary>
    static void BuildDeck(PaintMesh m)
    {
        m.Box(V(0f, -.55f, 8f), V(13.45f, .86f, 16f), 0x445661);
        m.Box(V(0f, -.14f, 8f), V(12.36f, .25f, 16f), 0x8B9696);
        for (int side = -1; side <= 1; side += 2)
        {
            m.Box(V(side * 6.37f, -.04f, 8f), V(.7f, .28f, 16f), 0xB6B7A8);
            m.Box(V(side * 5.87f, .003f, 8f), V(.07f, .01f, 16f), 0xE2D9AE);
            m.Box(V(side * 6.56f, .4f, 8f), V(.096f, .11f, 16f), 0xD6DBCD);
            m.Box(V(side * 6.56f, .18f, 8f), V(.06f, .055f, 16f), 0x657980);
            m.Box(V(side * 6.68f, -.56f, 8f), V(.21f, .17f, 16f), 0xC79567);
            for (int post = 0; post < 4; post++)
            {
                // Posts every 4 units; the marker beside each alternates between two colours by
                // parity.
                float z = 1f + 4 * post;
                m.Box(V(side * 6.55f, .205f, z), V(.14f, .57f, .17f), 0x667B80);
                m.Box(V(side * 6.55f, .48f, z), V(.19f, .065f, .21f), 0xDA9867);
                m.Box(V(side * 6.26f, .105f, z), V(.26f, .018f, .63f), post % 2 == 0 ? 0x4C626A : 0xDAA566);
            }
            m.Box(V(side * 5.58f, .012f, 2f), V(.11f, .012f, .75f), 0xE1D2A9);
            for (int i = 0; i < 4; i++)
                m.Box(V(side * 5.48f, .012f, 11f + i * .32f), V(.48f, .014f, .12f), 0xE1D2A9, Quaternion.Euler(0f, side * 27, 0f));
            m.Box(V(side * 6.3f, -1.45f, 4f), V(.65f, 2.4f, .78f), 0x415962);
            m.Beam(V(side * 6.48f, -1.5f, 4f), V(side * 6.48f, -.43f, 6f), .21f, .22f, 0xC48962);
        }
        m.Box(V(0f, -.004f, .17f), V(12.28f, .018f, .085f), 0x687A7D);
        m.Box(V(0f, .006f, .24f), V(12.28f, .017f, .034f), 0xA7B0A8);
        for (int i = 0; i < 4; i++) m.Box(V(0f, .007f, 1.3f + 4 * i), V(.055f, .015f, 1.5f), 0xBAC0AC);
        PierSteelwork(m);
    }
    /// <summary>
    /// Stacked rings for a channel buoy. The lamp ring is drawn under the Glass finish, then finish
    /// returns to Plate for the top cap and the fittings.
    /// </summary>
    static void BuildBeacon(PaintMesh m)
    {
        m.Ring(V(0f, .06f, 0f), .78f, .78f, .6f, .6f, .17f, 0x374D56, 10);
        m.Ring(V(0f, .26f, 0f), .57f, .57f, .42f, .42f, .3f, 0xE98755, 10);
        m.Ring(V(0f, .58f, 0f), .37f, .37f, .23f, .23f, .35f, 0xDAC1A0, 10);
        m.Ring(V(0f, .9f, 0f), .15f, .15f, .12f, .12f, .3f, 0x394F5A, 8);
        m.finish = PortFinish.Glass;
        m.Ring(V(0f, 1.18f, 0f), .14f, .14f, .14f, .14f, .25f, brass, 8);
        m.finish = PortFinish.Plate;
        m.Ring(V(0f, 1.34f, 0f), .19f, .19f, .07f, .07f, .12f, 0x354956, 8);
        BeaconFittings(m);
    }

    /// <summary>
    /// Unit quad shared by every Surface call that is not given its own geometry.
    /// </summary>
    static Mesh panel;
    /// <summary>
    /// Built once by TidalGrid.
    /// </summary>
    static Mesh tidalGrid;
    /// <summary>
    /// Sea rectangle in world units: 190 wide, 180 long, starting at z -55. TidalGrid works in
    /// fractions of it, and Surface scales the grid back up.
    /// </summary>
    const float SeaWidth = 190f, SeaLength = 180f, SeaStart = -55f;
    // Open grid over the sea rectangle, with the tunnel's footprint left out.
    static Mesh TidalGrid()
    {
        // Builds, once, a 64-column by 60-row grid in unit coordinates (x -0.5..0.5, z 0..1),
        // later scaled to 190 × 180. Cells over the tunnel get no triangles, and the grid lines
        // bounding that hole are moved exactly onto the tunnel walls and ends. The outermost rows
        // and columns are pushed far out so the sea reaches well beyond the rectangle.
        if (tidalGrid) return tidalGrid;
        const int rows = 60, columns = 64;
        float wall = TerminalWallX / SeaWidth;
        float mouth = (TunnelMouthZ - SeaStart) / SeaLength, end = (TunnelMouthZ + TerminalLength - SeaStart) / SeaLength;
        // With these constants wall = 7.26 / 190 ≈ 0.038, so left = round(29.55) = 30 and right =
        // 34.
        int left = Mathf.RoundToInt((.5f - wall) * columns), right = columns - left;
        // mouth = 103 / 180 ≈ 0.572 and end = 135 / 180 = 0.75, so near = 34 and far = 45. That
        // leaves a hole of 4 × 11 cells.
        int near = Mathf.RoundToInt(mouth * rows), far = Mathf.RoundToInt(end * rows);
        var vertices = new Vector3[(rows + 1) * (columns + 1)];
        // Six indices for each cell left after removing the hole: (60 × 64 - 44) × 6.
        var triangles = new int[(rows * columns - (right - left) * (far - near)) * 6];
        for (int row = 0; row <= rows; row++)
        {
            // Rows near and far take the exact mouth and end values instead of the regular
            // spacing.
            float z = row == near ? mouth : row == far ? end : row / (float)rows;
            // The first and last rows move to z -2 and 4 in unit terms, that is -360 and 720 from
            // SeaStart after scaling.
            if (row == 0) z = -2f; if (row == rows) z = 4f;
            for (int column = 0; column <= columns; column++)
            {
                float x = column == left ? -wall : column == right ? wall : column / (float)columns - .5f;
                // Edge columns are multiplied by 16, so they reach ±8 in unit terms.
                if (column == 0 || column == columns) x *= 16f;
                vertices[row * (columns + 1) + column] = V(x, 0f, z);
            }
        }
        int index = 0;
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
            {
                // Skips cells inside the tunnel footprint.
                if (row >= near && row < far && column >= left && column < right) continue;
                int corner = row * (columns + 1) + column;
                int opposite = corner + columns + 1;
                triangles[index++] = corner; triangles[index++] = opposite; triangles[index++] = opposite + 1;
                triangles[index++] = corner; triangles[index++] = opposite + 1; triangles[index++] = corner + 1;
            }
        tidalGrid = new Mesh { name = "Houle du chenal" }; tidalGrid.vertices = vertices; tidalGrid.triangles = triangles;

        var bounds = tidalGrid.bounds;
        // Bounds.Expand adds 0.32 to the size, so the flat grid's bounds gain ±0.16 in y.
        bounds.Expand(V(0f, .32f, 0f));
        tidalGrid.bounds = bounds;
        // Passing true frees the CPU copy; the grid is not edited afterwards.
        tidalGrid.UploadMeshData(true);
        return tidalGrid;
    }
    static Material harborCladding;
    /// <summary>
    /// Created on first access from the HarborCladding shader, with the port atlas and service
    /// panel textures bound and instancing on.
    /// </summary>
    static Material HarborCladding
    {
        get
        {
            if (harborCladding) return harborCladding;
            harborCladding = new Material(Resources.Load<Shader>("HarborCladding"));
            harborCladding.name = "Pierre, bordés et bardages du port";
            harborCladding.SetTexture("_PortAtlas", Resources.Load<Texture2D>("HarborMasonryAndHull"));
            harborCladding.SetTexture("_ServicePanels", Resources.Load<Texture2D>("HarborServicePanels"));
            harborCladding.enableInstancing = true;
            return harborCladding;
        }
    }
    /// <summary>
    /// Created by BuildHarbor; SetHarborSector and SetHarborReflection update pavement and sea
    /// afterwards.
    /// </summary>
    static Material pavement, sea, waterline, portLamp, starboardLamp, lantern;
    /// <summary>
    /// Adds a node showing a unit quad that spans x -0.5..0.5 and z 0..1, or the given geometry,
    /// scaled to width × length. The quad therefore extends forward from the node's origin. Shadow
    /// casting is off.
    /// </summary>
    static Transform Surface(Transform parent, string name, float width, float length, Material material, Mesh geometry = null)
    {
        if (!panel)
        {
            panel = new Mesh { name = "Plaque de surface" };
            panel.vertices = new[] { V(-.5f, 0f, 0f), V(-.5f, 0f, 1f), V(.5f, 0f, 1f), V(.5f, 0f, 0f) };
            panel.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
            panel.triangles = new[] { 0, 1, 2, 0, 2, 3 }; panel.RecalculateNormals();
        }
        var node = Node(parent, name, Vector3.zero);
        node.localScale = V(width, 1f, length);
        node.gameObject.AddComponent<MeshFilter>().sharedMesh = geometry ? geometry : panel;
        var rend = node.gameObject.AddComponent<MeshRenderer>();
        rend.sharedMaterial = material; rend.shadowCastingMode = ShadowCastingMode.Off;
        return node;
    }
    static Material vesselCladding;
    /// <summary>
    /// Creates the harbour materials, the sea, lamps on every buoy, pavement and service strips on
    /// each deck span, and three districts of scenery with only one active at a time. Renderers
    /// whose material queue is below 2500 are moved to the reflection layer, except the sea's.
    /// District 1 is selected at the end.
    /// </summary>
    static void BuildHarbor(Transform bridge, Transform deck, Transform water)
    {
        // The vessel material is made once, as a copy of HarborCladding with _ShipRoofs set.
        if (!vesselCladding)
        {
            vesselCladding = new Material(HarborCladding);
            vesselCladding.name = "Peinture antireflet des navires";
            vesselCladding.SetFloat("_ShipRoofs", 1f);
        }

        // These materials are created anew on every call, and the static fields point to the
        // latest ones.
        pavement = new Material(Resources.Load<Shader>("HarborDeck"));
        pavement.SetTexture("_SurfaceSwatches", SurfaceSwatches);
        sea = new Material(Resources.Load<Shader>("TidalSurface"));
        sea.SetTexture("_WaveSpectrum", Resources.Load<Texture2D>("TideSpectrum"));
        waterline = new Material(Resources.Load<Shader>("HarborWaterline"));
        // The sea uses the holed grid instead of the unit quad and sits at TideHeight, starting at
        // SeaStart.
        Surface(water, "Mer", SeaWidth, SeaLength, sea, TidalGrid()).localPosition = V(0f, TideHeight, SeaStart);
        var lampShader = Resources.Load<Shader>("HarborSignal");
        portLamp = SignalMaterial(lampShader, new Color(.98f, .30f, .11f), false);
        starboardLamp = SignalMaterial(lampShader, new Color(.16f, .92f, .65f), false);
        lantern = SignalMaterial(lampShader, new Color(1f, .77f, .35f), true);
        var lamps = bridge.Find("Balises de chenal");
        // Buoys on the negative-x side get the port lamp and the others the starboard lamp; each
        // also gets a round waterline.
        foreach (Transform buoy in lamps)
        {
            Signal(buoy, 1.19f, 1.65f, buoy.localPosition.x < 0f ? portLamp : starboardLamp);
            Waterline(buoy, 1.35f, 1.4f, true);
        }
        // One pavement strip and one service strip for each of the five deck spans, aligned with
        // their z starts.
        for (int i = -2; i < 3; i++)
        {
            Surface(deck, "Plaques antidérapantes", 12.32f, 16f, pavement)
                .localPosition = V(0f, -0.004f, i * 16);
            Piece(deck, "Balisage et réseaux", V(0f, 0f, i * 16), BuildServices, HarborCladding);
        }

        scenery = Node(bridge, "Stations littorales", Vector3.zero);
        for (int d = 0; d < 3; d++)
        {
            // sector copies d so each lambda captures this district's value.
            int sector = d;
            var district = Node(scenery, $"District {d + 1}", Vector3.zero);
            // Four repeats per district, at z -80, 0, 80 and 160.
            for (int x = -1; x <= 2; x++)
            {
                float z = x * 80f;
                // The name carries d, so each district's outpost style is cached separately. The
                // crane below uses style (d + 1) mod 3 under its own name.
                var outpost = Piece(district, "Sémaphore " + d, V(-12.2f, -1.55f, z + 15f),
                    m => BuildOutpost(m, sector), HarborCladding);
                outpost.localRotation = Quaternion.Euler(0f, -9f, 0f); Waterline(outpost, 4.2f, 5.3f);
                // Only district 0 puts the lantern on its outposts; district 2 puts it on its
                // cranes instead.
                if (d == 0) Signal(outpost, 4.35f, 3.8f, lantern);
                var vessel = Piece(district, "Caboteur " + d, V(12.7f, -1.55f, z + 6f), m => BuildVessel(m, sector), vesselCladding);
                vessel.localRotation = Quaternion.Euler(0f, d == 1 ? -17f : 13f, 0f); Waterline(vessel, 3.3f, 8f);
                var crane = Piece(district, "Grue de radoub " + d, V(13.5f, -1.55f, z + 45f),
                    m => BuildOutpost(m, (sector + 1) % 3), HarborCladding);
                Waterline(crane, 4.2f, 5.3f);
                if (d == 2) Signal(crane, 4.35f, 3.8f, lantern);
                // Every district and repeat shares one breakwater mesh, since the name is fixed.
                Piece(district, "Brise-lames", V(-14.6f, -1.6f, z + 51f), BuildBreakwater, HarborCladding);
                // Districts 1 and 2 add one extra structure per repeat: a lock on the left for
                // district 1, a fort on the right for district 2.
                if (d > 0)
                {
                    var structure = Piece(district, d == 1 ? "Écluse à crémaillères" : "Fort des courants", V(d == 1 ? -12.1f : 13.9f, -1.54f, z + 23f),
                        d == 1 ? (System.Action<PaintMesh>)BuildLock : BuildFort, HarborCladding);
                    structure.localRotation = Quaternion.Euler(0f, d == 1 ? 0f : -7f, 0f);
                    Waterline(structure, d == 1 ? 3.3f : 6.5f, d == 1 ? 18.8f : 9.1f);
                }
            }
            // Two deck stencils per district, at z 5 and 43, showing the district's stamp.
            Stamp(district, d, 5f);
            Stamp(district, d, 43f);
            // Only district 0 starts active; SetHarborSector switches between districts later.
            district.gameObject.SetActive(d == 0);
        }
        // Skips renderers without a material and the sea itself. A queue below 2500 covers the
        // opaque queues, so transparent surfaces keep their layer.
        foreach (var renderer in bridge.GetComponentsInChildren<MeshRenderer>(true))
            if (renderer.sharedMaterial && renderer.sharedMaterial != sea && renderer.sharedMaterial.renderQueue < 2500)
                renderer.gameObject.layer = HarborReflectionLayer;
        // Runs after the districts exist. Level 1 selects district 0, the one already active, and
        // sets the shaders' _Sector.
        SetHarborSector(1);
    }
    /// <summary>
    /// One material per lamp colour; _Sweep is 1 only for the lantern.
    /// </summary>
    static Material SignalMaterial(Shader shader, Color color, bool sweep)
    {
        var material = new Material(shader);
        material.SetColor("_Color", color);
        material.SetFloat("_Sweep", sweep ? 1f : 0f);
        return material;
    }
    /// <summary>
    /// Adds a lamp quad of the given diameter, centred on the owner at the given height. The quad
    /// starts at z 0, so it is shifted back by half its length.
    /// </summary>
    static void Signal(Transform owner, float height, float diameter, Material material)
    {
        var lamp = Surface(owner, "Feu de navigation", diameter, diameter, material);
        lamp.localPosition = V(0f, height, -diameter * .5f);
        lamp.GetComponent<MeshRenderer>().receiveShadows = false;
    }
    /// <summary>
    /// Adds a foam quad under a structure, enlarged to width / 0.68 by length / 0.72 and centred in
    /// z. Its local y is -1.59 minus the structure's world height, which puts it near world height
    /// -1.59 when the parent chain is unscaled. circular sets _RoundHull through a per-renderer
    /// property block, leaving the shared material unchanged.
    /// </summary>
    static void Waterline(Transform structure, float width, float length, bool circular = false)
    {
        float reach = length / .72f;
        var drift = Surface(structure, "Remous au pied de la coque", width / .68f, reach, waterline);
        drift.localPosition = V(0f, -1.59f - structure.position.y, -reach * .5f);
        var renderer = drift.GetComponent<MeshRenderer>();
        renderer.receiveShadows = false;
        if (!circular) return;
        var block = new MaterialPropertyBlock();
        block.SetFloat("_RoundHull", 1f);
        renderer.SetPropertyBlock(block);
    }
    static Transform scenery;
    /// <summary>
    /// Activates one district and passes its index to the pavement and sea shaders. level is
    /// 1-based and clamped, so 0 or less picks district 0 and 4 or more picks district 2. Does
    /// nothing before Bridge has built the scenery.
    /// </summary>
    public static void SetHarborSector(int level)
    {
        if (!scenery) return;
        int district = Mathf.Clamp(level - 1, 0, 2);
        for (int i = 0; i < scenery.childCount; i++)
            scenery.GetChild(i).gameObject.SetActive(i == district);
        pavement.SetFloat("_Sector", district); sea.SetFloat("_Sector", district);
    }
    /// <summary>
    /// A null texture is accepted: it clears the reflection and sets _HasReflection to 0.
    /// </summary>
    internal static void SetHarborReflection(RenderTexture texture)
    {
        if (!sea) return;
        sea.SetTexture("_HarborReflection", texture);
        sea.SetFloat("_HasReflection", texture ? 1f : 0f);
    }
    /// <summary>
    /// Service strip for one deck span. Each side gets 16 cross markers at z 0.5..15.5, a bollard
    /// at every fourth one, an edge trough and four hinges. Two pairs of chevrons sit near mid-span
    /// at x ±4.05.
    /// </summary>
    static void BuildServices(PaintMesh m)
    {
        for (int side = -1; side <= 1; side += 2)
        {
            float q = side * 6.06f;
            m.Box(V(side * 6.12f, .018f, 8), V(.34f, .055f, 16), graphite);
            for (int line = 0; line < 16; line++)
            {
                float z = line + .5f;
                m.Box(V(q, .055f, z), V(.29f, .02f, .075f), 0x9CAB9F);
                if (line % 4 == 0)
                {
                    m.Hull(V(side * 6.43f, .35f, z), V(.29f, .72f, .42f), graphite, .055f);
                    m.Hull(V(side * 6.43f, .74f, z), V(.24f, .105f, .28f), 0xFFF2AB, .04f);
                    m.Box(V(side * 6.29f, .55f, z), V(.03f, .075f, .35f), 0xEAAF56);
                }
            }
            m.Box(V(side * 6.89f, -.41f, 8), V(.27f, .25f, 16), 0x677E7E);
            m.Box(V(side * 6.88f, -.78f, 8), V(.19f, .17f, 16), oxide);
            for (int hinge = 0; hinge < 4; hinge++) m.Box(V(side * 6.87f, -.6f, hinge * 4 + .3f), V(.42f, .74f, .17f), graphite);
        }
        for (int side = -1; side <= 1; side += 2)
            for (int seam = 0; seam < 2; seam++)
            {
                float q = side * 4.05f, z = 8 + seam * .42f;
                m.Beam(V(q - .35f, .009f, z), V(q, .009f, z + .22f), .085f, .018f, 0xC6C7AB);
                m.Beam(V(q, .009f, z + .22f), V(q + .35f, .009f, z), .085f, .018f, 0xC6C7AB);
            }
        ServiceFittings(m);
    }
    /// <summary>
    /// Railing along z, centred at z: top and middle bars plus five posts at quarter steps of
    /// length.
    /// </summary>
    static void Rail(PaintMesh m, float x, float z, float length)
    {
        m.Box(V(x, 1.43f, z), V(.06f, .06f, length), enamel);
        m.Box(V(x, 1.08f, z), V(.045f, .04f, length), pipe);
        for (int i = 0; i <= 4; i++) m.Box(V(x, 1f, z + length * (i / 4f - .5f)), V(.065f, .86f, .065f), graphite);
    }
    /// <summary>
    /// Three outpost styles chosen by sector. Sector 0 is a tower of stone rings with a glazed ring
    /// on top, sector 1 a corrugated hut with a sloping lattice boom, and sector 2 a corrugated
    /// block with rising ribs. Each style switches finish for its parts and returns to Plate, so
    /// OutpostFittings draws in Plate.
    /// </summary>
    static void BuildOutpost(PaintMesh m, int sector)
    {
        m.finish = PortFinish.Stone;
        m.Hull(V(0f, .15f, 0f), V(4.4f, 1.05f, 5.5f), graphite, .6f);
        m.finish = PortFinish.Timber;
        m.Hull(V(0f, .62f, 0f), V(4.45f, .13f, 5.52f), 0xADA898, .58f);
        m.finish = PortFinish.Plate;
        Rail(m, -2.05f, 0f, 4.4f); Rail(m, 2.05f, 0f, 4.4f);
        for (int side = -1; side <= 1; side += 2) m.Box(V(side * 2.18f, .12f, 0f), V(.12f, .23f, 4.65f), oxide);
        if (sector == 0)
        {
            m.finish = PortFinish.Stone;
            m.Ring(V(0f, 1.1f, 0f), 1.18f, 1.18f, .96f, .96f, .93f, enamel, 12);
            m.Ring(V(0f, 2.22f, 0f), .96f, .96f, .8f, .8f, 1.35f, oxide, 12);
            m.Ring(V(0f, 3.38f, 0f), .8f, .8f, .67f, .67f, 1.03f, enamel, 12);
            m.finish = PortFinish.Plate;
            m.Ring(V(0f, 3.98f, 0f), .95f, .95f, .96f, .96f, .19f, graphite, 14);
            m.finish = PortFinish.Glass;
            m.Ring(V(0f, 4.34f, 0f), .54f, .54f, .52f, .52f, .56f, 0xF5CD76, 12);
            m.finish = PortFinish.Plate;
            // Eight posts at 45-degree steps on radius 0.59 around the glazed ring.
            for (int i = 0; i < 8; i++) { float t = i * Mathf.PI / 4f; m.Box(V(Mathf.Sin(t) * .59f, 4.36f, Mathf.Cos(t) * .59f), V(.07f, .65f, .07f), graphite); }
            m.Ring(V(0f, 4.78f, 0f), .85f, .85f, .18f, .18f, .3f, oxide, 12);
            m.Beam(V(0f, 4.9f, 0f), V(0f, 5.65f, 0f), .07f, .07f, graphite);
        }
        else if (sector == 1)
        {
            m.finish = PortFinish.Corrugated;
            m.Hull(V(-.5f, 1.18f, -.35f), V(2.4f, 1.15f, 2.6f), 0x777A64, .14f);
            m.finish = PortFinish.Glass;
            m.Hull(V(-.38f, 1.67f, -.52f), V(2.3f, .38f, 2.1f), 0x314F59, .14f);
            m.finish = PortFinish.Plate;
            m.Ring(V(.65f, 1.24f, .5f), .6f, .6f, .49f, .49f, 1.3f, oxide, 8);
            Vector3 roof = V(.65f, 1.86f, .5f), backEnd = V(-2.2f, 4.7f, 1.7f);
            m.Beam(roof, backEnd, .3f, .32f, oxide);
            m.Beam(roof + V(0f, .7f, 0f), backEnd + V(0f, .36f, 0f), .13f, .13f, enamel);
            // Five diagonal struts between the two boom beams, each running from point i/5 on the
            // lower beam to (i+1)/5 on the upper one.
            for (int i = 0; i < 5; i++)
                m.Beam(Vector3.Lerp(roof, backEnd, i / 5f), Vector3.Lerp(roof + V(0f, .7f, 0f), backEnd + V(0f, .36f, 0f), (i + 1) / 5f), .085f, .085f, oxide);
            m.Beam(backEnd, backEnd - V(0f, 2f, 0f), .038f, .04f, graphite);
            m.Box(backEnd - V(0f, 2.1f, 0f), V(.28f, .22f, .28f), oxide);
        }
        else
        {
            m.finish = PortFinish.Corrugated;
            m.Hull(V(0f, 1.37f, 0f), V(3.12f, 1.40f, 3.5f), 0x59656C, .42f);
            m.finish = PortFinish.Plate;
            m.Hull(V(0f, 1.92f, 0f), V(3.24f, .22f, 3.58f), enamel, .42f);
            m.Ring(V(0f, 2.39f, 0f), .59f, .59f, .4f, .4f, .81f, oxide, 9);
            // Seven ribs at x spacing 0.42. The terms 0.07·i² and 0.06·i² raise the outer ribs;
            // for example, i = ±3 lifts the lower end by 0.63.
            for (int i = -3; i <= 3; i++)
                m.Beam(V(i * .42f, 2.90f + .07f * i * i, -.33f), V(i * .42f, 3.56f + .06f * i * i, .31f), .17f, .11f, 0xA8BFBE);
            m.Beam(V(-1.45f, 3.15f, -.5f), V(1.45f, 3.15f, -.5f), .14f, .17f, graphite);
            m.Beam(V(0f, 2.8f, 0f), V(0f, 4.65f, -.7f), .08f, .1f, oxide);
        }
        OutpostFittings(m, sector);
    }
    /// <summary>
    /// Coaster hull with layered deck, wheelhouse, two cargo covers and side fenders. The sector
    /// changes the wheelhouse colour here and the deck gear in VesselFittings.
    /// </summary>
    static void BuildVessel(PaintMesh m, int sector)
    {
        m.Hull(V(0f, .15f, 0f), V(3.42f, 1.05f, 8.35f), 0x233640, .75f);
        m.Hull(V(0f, .41f, 0f), V(3.46f, .16f, 8.42f), oxide, .75f);
        m.finish = PortFinish.Timber;
        m.Hull(V(0f, .70f, 0f), V(3.21f, .33f, 8.04f), 0xA6A497, .65f);
        m.finish = PortFinish.Plate;
        m.Hull(V(0f, 1.32f, 1.75f), V(2.42f, .98f, 2.22f), sector == 1 ? oxide : enamel, .24f);
        m.finish = PortFinish.Glass;
        m.Hull(V(0f, 1.88f, 1.72f), V(2.22f, .42f, 1.9f), 0x2F535C, .22f);
        m.finish = PortFinish.Plate;
        m.Hull(V(0f, 2.15f, 1.76f), V(2.49f, .16f, 2.1f), enamel, .25f);
        m.Beam(V(0f, 2.17f, 1.72f), V(0f, 3.13f, 1.78f), .095f, .095f, graphite);
        m.Box(V(0f, 3.05f, 1.76f), V(.91f, .08f, .15f), 0xC8D1C0);
        for (int side = -1; side <= 1; side += 2)
        {
            for (int i = 0; i < 3; i++) m.Box(V(side * 1.14f, 1.88f, 1.10f + i * .52f), V(.044f, .30f, .044f), enamel);
            m.Beam(V(side * 1.19f, 1.72f, .6f), V(side * 1.19f, 1.72f, 2.78f), .044f, .043f, oxide);
            m.Beam(V(side * 1.49f, .95f, -3.04f), V(side * 1.49f, 1.06f, -.21f), .062f, .044f, enamel);
            m.Beam(V(side * .9f, .96f, 3.03f), V(side * .93f, 1.3f, 3.17f), .12f, .09f, graphite);
            m.Sleeve(V(side * .89f, 1.25f, 3.06f), V(side * .93f, 1.25f, 3.25f), .092f, .092f, pipe, 9);
        }
        m.Beam(V(-.93f, 2.16f, 1.97f), V(-.88f, 2.98f, 1.91f), .105f, .11f, graphite);
        m.Sleeve(V(-.88f, 2.77f, 1.91f), V(-.88f, 3.02f, 1.91f), .1f, .1f, oxide, 8);
        for (int i = 0; i < 2; i++)
        {
            float lz = -2.64f + i * 1.63f;
            // Corrugated finish is set only for this cover and restored immediately after.
            m.finish = PortFinish.Corrugated; m.Hull(V(0f, 1.23f, lz), V(2.49f, .79f, 1.34f), i == 0 ? oxide : 0x376471, .06f); m.finish = PortFinish.Plate;
            for (int side = -1; side <= 1; side += 2)
                m.Box(V(side * 1.19f, 1.65f, lz), V(.07f, .055f, 1.24f), i == 0 ? 0xDE9A69 : 0x68878A);
        }
        for (int side = -1; side <= 1; side += 2)
            for (int z = -2; z <= 2; z++) m.Hull(V(side * 1.65f, .47f, z * 1.3f), V(.29f, .52f, .42f), 0x233039, .09f);
        VesselFittings(m, sector);
    }
    /// <summary>
    /// Paints a two-digit stencil flat on the deck at x -4.42 and the given z, cached per sector
    /// through its name.
    /// </summary>
    static void Stamp(Transform owner, int sector, float z)
    {
        Piece(owner, "Pochoir 0" + (sector + 1), V(-4.42f, .036f, z), m =>
        {
            // The first digit lights segments 1–32, every stroke except the middle bar. The second
            // digit's mask depends on sector; for example, 0b0000110 lights only strokes 2 and 4,
            // the two on the +x side.
            StencilDigit(m, -.36f, 0b0111111); StencilDigit(m, .36f, sector == 0 ? 0b0000110 : sector == 1 ? 0b1011011 : 0b1001111);
        });
    }
    /// <summary>
    /// Draws a seven-segment digit flat on the deck, centred at x, with +z toward its top. Each bit
    /// of segments enables one stroke: 1 top, 2 upper right, 4 lower right, 8 bottom, 16 lower
    /// left, 32 upper left, 64 middle. Each stroke is a quad 0.09 wide around its centre line.
    /// </summary>
    static void StencilDigit(PaintMesh m, float x, int segments)
    {
        void Stroke(int flag, float x1, float z1, float x2, float z2)
        {
            if ((segments & flag) == 0) return;
            var a = V(x + x1, 0f, z1); var b = V(x + x2, 0f, z2);
            // Perpendicular to the stroke direction in the x/z plane, with half-width 0.045.
            var side = V(z1 - z2, 0f, x2 - x1).normalized * .045f;
            m.Quad(a - side, a + side, b + side, b - side, 0xA6AA97);
        }
        Stroke(1, -.215f, .54f, .215f, .54f);
        Stroke(2, .26f, .495f, .26f, .045f);
        Stroke(4, .26f, -.045f, .26f, -.495f);
        Stroke(8, .215f, -.54f, -.215f, -.54f);
        Stroke(16, -.26f, -.495f, -.26f, -.045f);
        Stroke(32, -.26f, .045f, -.26f, .495f);
        Stroke(64, -.215f, 0f, .215f, 0f);
    }
    /// <summary>
    /// Lock wall 19 long in stone. Five plate buttresses at 3.48 spacing each carry a diagonal arm,
    /// a ring and four stacked bars.
    /// </summary>
    static void BuildLock(PaintMesh m)
    {
        m.finish = PortFinish.Stone;
        m.Hull(V(0f, .14f, 0f), V(3.2f, 1.56f, 19f), 0x52646B, .33f);
        m.Box(V(-.7f, 1.5f, 0f), V(1.48f, 1.69f, 18.3f), 0x87908B);
        m.Box(V(-.71f, 2.38f, 0f), V(1.63f, .19f, 18.6f), 0xBAB9A5);
        m.finish = PortFinish.Plate;
        for (int i = -2; i <= 2; i++)
        {
            float z = i * 3.48f;
            m.Hull(V(.15f, .97f, z), V(1.22f, 2.3f, .43f), graphite, .09f);
            m.Beam(V(-.18f, 2.5f, z), V(1.18f, .61f, z), .31f, .32f, oxide);
            m.Ring(V(-.66f, 2.63f, z), .24f, .24f, .25f, .25f, .45f, oxide, 8);
            for (int t = 0; t < 4; t++) m.Box(V(.18f, .61f + t * .28f, z + 1.6f), V(.23f, .18f, 2.76f), 0x465B62);
        }
        m.Box(V(-.71f, 2.8f, 0f), V(.094f, .08f, 18f), enamel);
        LockFittings(m);
    }
    /// <summary>
    /// Fort block with a faceted dome over its turret ring. DomePoint(level, facet) lies on a
    /// half-ellipsoid of radius 1.62 and height 1.52 centred at (0, 3.28, 0.65), with 18-degree
    /// level steps and 14 facets. Levels 0..4 reach 72 degrees, and a fan to (0, 4.8, 0.65) closes
    /// the top.
    /// </summary>
    static void BuildFort(PaintMesh m)
    {
        Vector3 DomePoint(int level, int facet)
        {
            float lift = level * Mathf.PI / 10f, turn = facet * 2 * Mathf.PI / 14f;
            float radius = 1.62f * Mathf.Cos(lift);
            return V(radius * Mathf.Cos(turn), 3.28f + 1.52f * Mathf.Sin(lift), .65f + radius * Mathf.Sin(turn));
        }
        m.finish = PortFinish.Stone;
        m.Hull(V(0f, .86f, 0f), V(6.7f, 2.95f, 9.3f), 0x535A62, 1.24f);
        m.finish = PortFinish.Plate;
        m.Hull(V(0f, 2.29f, 0f), V(6.8f, .21f, 9.4f), oxide, 1.22f);
        m.Hull(V(0f, 2.56f, 0f), V(6.17f, .36f, 8.52f), 0x869390, 1.09f);
        m.Ring(V(0f, 3f, .65f), 1.89f, 1.89f, 1.66f, 1.66f, .58f, graphite, 16);
        for (int facet = 0; facet < 14; facet++)
        {
            for (int level = 0; level < 4; level++)
                m.Quad(DomePoint(level, facet), DomePoint(level + 1, facet), DomePoint(level + 1, facet + 1), DomePoint(level, facet + 1),
                    level % 2 == 0 ? 0xB9C9C4 : 0x9EAEAF);
            // facet + 1 reaches 14 for the last facet, giving an angle of 2π, the same point as
            // facet 0, so the dome closes.
            m.Tri(DomePoint(4, facet), V(0f, 4.8f, .65f), DomePoint(4, facet + 1), 0xB9C9C4);
        }
        for (int i = -2; i <= 2; i++)
        {
            m.Box(V(-3.29f, 1.54f, i * 1.12f), V(.11f, .36f, .72f), 0x162E39);
            m.Box(V(-3.36f, 1.59f, i * 1.12f), V(.03f, .055f, .59f), 0xD5A76B);
        }
        m.Beam(V(-1.9f, 2.57f, -2.5f), V(-1.9f, 6.2f, -2.5f), .1f, .12f, enamel);
        m.Box(V(-1.9f, 5.79f, -2.5f), V(.91f, .07f, .075f), graphite);
        // Six struts at 60-degree steps, each rising from the dome base to a joint twisted 0.21
        // radians, then meeting at the top.
        for (int i = 0; i < 6; i++)
        {
            float a = i * Mathf.PI / 3f;
            var foot = V(1.59f * Mathf.Cos(a), 3.29f, .65f + 1.59f * Mathf.Sin(a));
            var joint = V(.99f * Mathf.Cos(a + .21f), 4.45f, .65f + .99f * Mathf.Sin(a + .21f));
            m.Beam(foot, joint, .047f, .047f, pipe);
            m.Beam(joint, V(0f, 4.83f, .65f), .044f, .044f, pipe);
        }
        for (int i = 0; i < 5; i++)
        {
            float z = -2.68f + i * .29f;
            m.Beam(V(-2.01f, 2.76f, z), V(-.68f, 2.76f, z), .13f, .1f, graphite);
        }
        FortFittings(m);
    }

    /// <summary>
    /// Horizontal panel facing up: right runs along x and up along -z, so Quad's winding gives a +y
    /// normal.
    /// </summary>
    static void TopPanel(PaintMesh m, Vector3 center, float width, float length, ServicePanel tile)
        => m.Panel(center, Vector3.right * (.5f * width), Vector3.back * (.5f * length), tile);
    /// <summary>
    /// Vertical panel facing -z: right runs along -x and up along +y.
    /// </summary>
    static void FrontPanel(PaintMesh m, Vector3 center, float width, float height, ServicePanel tile)
        => m.Panel(center, Vector3.left * (.5f * width), Vector3.up * (.5f * height), tile);
    /// <summary>
    /// Two rails height tall, with rungs spread over the height at fractions (i + 0.35) / rungs.
    /// </summary>
    static void Ladder(PaintMesh m, Vector3 from, Vector3 across, float height, int rungs)
    {
        m.Beam(from - across * .5f, from - across * .5f + Vector3.up * height, .07f, .07f, graphite);
        m.Beam(from + across * .5f, from + across * .5f + Vector3.up * height, .07f, .07f, graphite);
        for (int i = 0; i < rungs; i++)
        {
            var rung = from + Vector3.up * (height * ((i + .35f) / rungs));
            m.Beam(rung - across * .5f, rung + across * .5f, .064f, .064f, Galvanised);
        }
    }
    /// <summary>
    /// Winch on a base: a rope drum along x between two flanges with radius radius, each braced
    /// down to the base.
    /// </summary>
    static void Winch(PaintMesh m, Vector3 foot, float radius)
    {
        m.Hull(foot + V(0f, .09f, 0f), V(radius * 2.9f, .18f, radius * 2.05f), graphite, .09f);
        var axle = foot + Vector3.up * (radius + .12f);
        m.Sleeve(axle - Vector3.right * radius, axle + Vector3.right * radius, radius * .66f, radius * .66f, Rope);
        for (int side = -1; side <= 1; side += 2)
        {
            var cheek = axle + Vector3.right * (side * .95f * radius);
            m.Sleeve(cheek - Vector3.right * .06f, cheek + Vector3.right * .06f, radius, radius, oxide, 12);
            m.Beam(foot + V(side * radius, .1f, radius * .36f), cheek, .105f, .125f, graphite);
        }
    }
    /// <summary>
    /// Underside steel of a deck span: pier caps at z 4 and a side rail with four V-braces per
    /// side, each pair spanning 3.75 of the 4-unit bay.
    /// </summary>
    static void PierSteelwork(PaintMesh m)
    {
        for (int side = -1; side <= 1; side += 2)
        {
            float rail = side * 6.79f;
            m.Hull(V(side * 6.3f, -1.47f, 4f), V(1.43f, .53f, 2.24f), 0x637773, .33f);
            m.Hull(V(side * 6.3f, -.79f, 4f), V(1.3f, .38f, 2.83f), 0x76807B, .24f);
            m.Box(V(rail, -.98f, 8), V(.19f, .13f, 16), graphite);
            for (int panel = 0; panel < 4; panel++)
            {
                float z = panel * 4 + .08f;
                m.Beam(V(rail, -.93f, z), V(rail, -.28f, z + 1.92f), .1f, .13f, pipe);
                m.Beam(V(rail, -.28f, z + 1.92f), V(rail, -.93f, z + 3.83f), .1f, .13f, pipe);
                m.Hull(V(rail, -.87f, z + .08f), V(.24f, .27f, .43f), oxide, .05f);
            }
            m.Beam(V(rail, -1.4f, 4), V(rail, -.43f, 2.2f), .18f, .18f, oxide);
        }
    }
    /// <summary>
    /// Drain covers, a hatch, a cabinet and a hoop on each side of a deck span. The right side's
    /// drains are offset 0.51 in z from the left's.
    /// </summary>
    static void ServiceFittings(PaintMesh m)
    {
        for (int side = -1; side <= 1; side += 2)
        {
            for (int line = 0; line < 3; line++)
            {
                // Three drains per side, 5.03 apart, starting at z 1.65.
                float z = 1.65f + line * 5.03f + (side > 0 ? .51f : 0f);
                var kerbstone = V(side * 5.38f, .016f, z);
                m.Hull(kerbstone, V(.64f, .026f, .96f), graphite, .06f);
                TopPanel(m, kerbstone + Vector3.up * .015f, .58f, .91f, ServicePanel.Drain);
            }
            var postbox = V(side * 4.77f, .018f, side > 0 ? 6.2f : 12.95f);
            m.Hull(postbox, V(.74f, .026f, .74f), Galvanised, .08f);
            TopPanel(m, postbox + Vector3.up * .016f, .69f, .69f, ServicePanel.Hatch);
            m.Hull(V(side * 6.8f, .17f, 9.25f), V(.57f, .73f, 1.05f), pipe, .08f);
            TopPanel(m, V(side * 6.8f, .539f, 9.25f), .48f, .89f, ServicePanel.Cabinet);
            m.Hoop(V(side * 6.94f, .035f, 9.96f), Vector3.forward, Vector3.up, .32f, .075f, oxide, true);
        }
    }
    /// <summary>
    /// Cabinets, hoops and posts beside the checkpoint, mirrored at x ±6.07.
    /// </summary>
    static void CheckpointFittings(PaintMesh m)
    {
        for (int side = -1; side <= 1; side += 2)
        {
            float rail = side * 6.07f;
            m.Hull(V(rail, .39f, -1.12f), V(.78f, .72f, .66f), 0x687D7C, .08f);
            FrontPanel(m, V(rail, .41f, -1.454f), .63f, .58f, ServicePanel.Cabinet);
            TopPanel(m, V(rail, .754f, -1.12f), .58f, .47f, ServicePanel.Louvre);
            m.Hoop(V(side * 6.49f, .65f, -.63f), Vector3.forward, Vector3.up, .24f, .055f, oxide, true);
            m.Hull(V(side * 6.54f, .39f, 1.02f), V(.28f, .8f, .42f), graphite, .055f);
            m.Ring(V(side * 6.54f, .91f, 1.02f), .16f, .16f, .12f, .12f, .22f, 0xF5AE61, 10);
        }
    }
    /// <summary>
    /// Extra gantry bracing: a rear bar at z 0.48 and paired braces every 2 units from x -6 to 6,
    /// plus ladders and platforms on both posts.
    /// </summary>
    static void ApproachFittings(PaintMesh m)
    {
        m.Box(V(0f, 4.4f, .48f), V(13.45f, .13f, .15f), graphite);
        for (int i = -6; i <= 6; i += 2)
        {
            m.Beam(V(i, 4.2f, -.03f), V(i + .46f, 4.4f, .48f), .08f, .095f, Galvanised);
            m.Beam(V(i + .46f, 4.4f, .48f), V(i, 4.68f, -.03f), .08f, .095f, pipe);
        }
        for (int side = -1; side <= 1; side += 2)
        {
            float x = side * 6.48f;
            Ladder(m, V(x, .55f, -.36f), Vector3.right * .49f, 3.54f, 8);
            m.Hull(V(side * 5.3f, 4.72f, .2f), V(1.47f, .14f, .95f), Galvanised, .09f);
            TopPanel(m, V(side * 5.3f, 4.795f, .2f), 1.25f, .76f, ServicePanel.Drain);
            m.Hull(V(side * 4.39f, 4.15f, -.2f), V(.76f, .48f, .42f), graphite, .11f);
            m.Box(V(side * 4.39f, 4.13f, -.418f), V(.49f, .16f, .04f), 0xCBAC72);
        }
    }
    /// <summary>
    /// Ring collar, horizontal hoop, four struts and a hatch panel on the buoy.
    /// </summary>
    static void BeaconFittings(PaintMesh m)
    {
        m.Ring(V(0f, .37f, 0f), .56f, .56f, .55f, .55f, .077f, graphite, 16);
        m.Hoop(V(0f, .77f, 0f), Vector3.right, Vector3.forward, .33f, .044f, enamel);
        for (int quarter = 0; quarter < 4; quarter++)
        {
            // 0.7853982 is π/4, so the four struts sit at 45, 135, 225 and 315 degrees.
            float angle = quarter * Mathf.PI * .5f + .7853982f;
            var outward = V(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            m.Beam(outward * .42f + Vector3.up * .4f, outward * .22f + Vector3.up * 1.35f, .052f, .052f, oxide);
        }
        m.Hoop(V(0f, 1.48f, 0f), Vector3.right, Vector3.up, .11f, .033f, graphite);
        // The up vector tilts 0.05 toward +z, so this panel leans back on the buoy body.
        m.Panel(V(0f, .59f, -.35f), Vector3.left * .146f, V(0f, .12f, .05f), ServicePanel.Hatch);
    }
    /// <summary>
    /// A ladder, winch, two hoops and two rings common to every outpost, then extra parts matching
    /// the style BuildOutpost drew for this sector.
    /// </summary>
    static void OutpostFittings(PaintMesh m, int sector)
    {
        Ladder(m, V(1.16f, -.23f, -2.81f), Vector3.right * .53f, 1.38f, 5);
        Winch(m, V(-1.32f, .69f, -1.91f), .24f);
        for (int side = -1; side <= 1; side += 2)
        {
            m.Hoop(V(side * 2.16f, .43f, -1.13f), Vector3.forward, Vector3.up, .28f, .09f, Tar);
            m.Ring(V(side * 1.47f, .8f, 2.19f), .19f, .19f, .135f, .135f, .31f, graphite, 9);
        }
        if (sector == 0)
        {
            m.Hoop(V(0f, 4.49f, 0f), Vector3.right, Vector3.forward, .93f, .048f, Galvanised);
            for (int i = 0; i < 8; i++)
            {
                float theta = i * Mathf.PI * .25f; var outward = V(Mathf.Sin(theta), 0f, Mathf.Cos(theta));
                m.Beam(outward * .93f + Vector3.up * 4.02f, outward * .93f + Vector3.up * 4.49f, .055f, .055f, graphite);
                m.Beam(outward * .63f + Vector3.up * 3.59f, outward * .9f + Vector3.up * 3.93f, .072f, .072f, graphite);
            }
            m.Hull(V(0f, 1.21f, -1.01f), V(.71f, 1.06f, .23f), graphite, .07f);
            FrontPanel(m, V(0f, 1.21f, -1.132f), .59f, .88f, ServicePanel.Cabinet);
            TopPanel(m, V(1.38f, .69f, .6f), .7f, .76f, ServicePanel.Hatch);
        }
        else if (sector == 1)
        {
            // Reuses the sector-1 boom endpoints from BuildOutpost as feet and hilltop, and adds a
            // second truss offset by (0.22, 0, 0.49).
            var feet = V(.65f, 1.86f, .5f); var hilltop = V(-2.2f, 4.7f, 1.7f); var offset = V(.22f, 0f, .49f);
            m.Beam(feet + offset, hilltop + offset, .15f, .17f, oxide);
            m.Beam(feet + offset + Vector3.up * .65f, hilltop + offset + Vector3.up * .32f, .12f, .12f, enamel);
            for (int i = 0; i < 5; i++)
            {
                var p0 = Vector3.Lerp(feet, hilltop, i / 5f); var p1 = Vector3.Lerp(feet, hilltop, (i + 1) / 5f);
                m.Beam(p0 + offset, p1 + offset + Vector3.up * (.62f - i * .058f), .073f, .073f, oxide);
                m.Beam(p0, p1 + offset, .068f, .068f, graphite);
            }
            m.Hull(feet + V(.76f, .6f, .06f), V(.9f, .62f, .98f), graphite, .14f);
            m.Sleeve(hilltop, hilltop + offset, .2f, .2f, graphite, 12); m.Beam(hilltop + offset * .8f, hilltop + offset * .36f - Vector3.up * 2, .045f, .045f, graphite);
            m.Hoop(hilltop + offset * .36f - Vector3.up * 2.25f, Vector3.right, Vector3.up, .16f, .052f, oxide, false);
            TopPanel(m, V(-.55f, 1.866f, -.5f), 1.41f, 1.17f, ServicePanel.Louvre);
            FrontPanel(m, V(-.53f, 1.2f, -1.657f), .84f, .71f, ServicePanel.Cabinet);
        }
        else
        {
            m.Hull(V(-.94f, 2.15f, -.73f), V(.77f, .32f, .76f), graphite, .08f);
            TopPanel(m, V(-.94f, 2.316f, -.73f), .66f, .65f, ServicePanel.Louvre);
            m.Hull(V(.8f, 2.13f, -1.12f), V(.58f, .33f, .58f), pipe, .09f);
            m.Ring(V(.8f, 2.42f, -1.12f), .32f, .32f, .44f, .44f, .19f, enamel, 12);
            FrontPanel(m, V(.53f, 1.32f, -1.757f), .9f, 1f, ServicePanel.Cabinet);
            for (int side = -1; side <= 1; side += 2)
            {
                m.Beam(V(0f, 2.62f, .15f), V(side * 1.29f, 3.49f, .19f), .13f, .13f, graphite);
                m.Beam(V(side * 1.28f, 3.47f, .19f), V(0f, 4.43f, -.63f), .055f, .055f, Galvanised);
            }
        }
    }
    /// <summary>
    /// Deck gear common to every coaster: a bow winch, rails, hoops and cover fittings. Then one
    /// sector-specific item: a cross drum for sector 0, a derrick for sector 1 and a raised cover
    /// for sector 2.
    /// </summary>
    static void VesselFittings(PaintMesh m, int sector)
    {
        Winch(m, V(0f, .87f, 3.25f), .31f);
        for (int side = -1; side <= 1; side += 2)
        {
            var step = V(side * 1.4f, .86f, 2.72f);
            m.Beam(step, step + V(0f, .44f, 0f), .062f, .062f, enamel);
            m.Beam(step + V(0f, .44f, 0f), V(side * .79f, 1.3f, 3.73f), .065f, .065f, enamel);
            m.Beam(V(side * .79f, 1.3f, 3.73f), V(side * .28f, 1.32f, 3.92f), .065f, .065f, enamel);
            m.Beam(V(side * .79f, .87f, 3.73f), V(side * .79f, 1.3f, 3.73f), .058f, .058f, graphite);
            m.Hoop(V(side * 1.236f, 1.42f, 2.13f), Vector3.forward, Vector3.up, .236f, .06f, oxide, true);
            for (int i = 0; i < 2; i++)
            {
                // Matches the z positions of the two cargo covers in BuildVessel.
                float lx = -2.64f + i * 1.63f;
                for (int end = -1; end <= 1; end += 2)
                    m.Box(V(side * 1.247f, 1.21f, lx + end * .57f), V(.082f, .74f, .093f), enamel);
                m.Box(V(side * .99f, 1.21f, lx - .683f), V(.043f, .72f, .069f), Galvanised);
            }
        }
        TopPanel(m, V(.4f, 2.235f, 1.58f), .82f, .91f, ServicePanel.Hatch);
        m.Hull(V(-.37f, 2.34f, 1.22f), V(.63f, .22f, .72f), graphite, .06f);
        TopPanel(m, V(-.37f, 2.455f, 1.22f), .56f, .64f, ServicePanel.Louvre);
        FrontPanel(m, V(0f, 1.39f, .633f), .67f, .65f, ServicePanel.Cabinet);
        m.Beam(V(-.86f, 2.69f, 1.93f), V(-.5f, 3.36f, 2.23f), .068f, .068f, graphite);
        m.Sleeve(V(-.49f, 3.32f, 2.22f), V(-.45f, 3.43f, 2.23f), .15f, .17f, sector == 1 ? oxide : enamel, 8);
        for (int i = 0; i < 2; i++)
        {
            float lx = -2.64f + i * 1.63f;
            for (int grommet = -2; grommet <= 2; grommet++) m.Box(V(grommet * .44f, 1.638f, lx), V(.07f, .033f, 1.17f), i == 0 ? 0xB77757 : 0x507682);
        }
        if (sector == 0)
        {
            m.Sleeve(V(-.8f, 2.46f, 2.38f), V(.32f, 2.46f, 2.38f), .21f, .21f, 0xC5C6B3, 12);
            for (int i = 0; i < 2; i++)
            {
                var post = V(-.61f + i * .71f, 2.46f, 2.38f);
                m.Hoop(post, Vector3.forward, Vector3.up, .2f, .033f, oxide, false);
                m.Box(post - Vector3.up * .15f, V(.1f, .14f, .34f), graphite);
            }
        }
        else if (sector == 1)
        {
            var sling = V(-.65f, 3.55f, -1.62f);
            var bottle = V(1.27f, .9f, -.08f);
            m.Sleeve(bottle, sling, .17f, .085f, oxide, 8); m.Beam(bottle, bottle + V(0f, 1.85f, 0f), .14f, .14f, graphite);
            m.Beam(bottle + V(0f, 1.85f, 0f), sling, .053f, .053f, Galvanised); m.Beam(sling, sling - Vector3.up * .98f, .055f, .055f, graphite);
            m.Hoop(sling - Vector3.up * 1.07f, Vector3.right, Vector3.up, .12f, .048f, oxide, false);
        }
        else
        {
            m.Hull(V(.15f, 1.82f, -2.62f), V(1.91f, .38f, .95f), 0xAF5937, .37f);
            m.Hull(V(.15f, 2.01f, -2.62f), V(1.80f, .12f, .87f), Tar, .33f);
            m.Hull(V(.15f, 2.09f, -2.62f), V(1.45f, .085f, .59f), 0x979780, .23f);
            for (int i = 0; i < 2; i++) m.Box(V(-.29f + i * .76f, 2.145f, -2.62f), V(.17f, .035f, .64f), Rope);
        }
    }
    /// <summary>
    /// Three hand wheels at z -5.76, 0 and 5.76, each a hoop with six spokes and a hub, plus a rail
    /// of eight posts and a control box.
    /// </summary>
    static void LockFittings(PaintMesh m)
    {
        for (int i = -1; i <= 1; i++)
        {
            float z = i * 5.76f;
            var hub = V(.79f, 1.86f, z);
            m.Sleeve(hub - Vector3.right * .28f, hub + Vector3.right * .18f, .21f, .21f, graphite);
            var wheel = hub + Vector3.right * .22f;
            m.Hoop(wheel, Vector3.forward, Vector3.up, .53f, .084f, oxide);
            for (int spoke = 0; spoke < 6; spoke++)
            {
                float a = spoke * Mathf.PI / 3f;
                m.Beam(wheel, wheel + V(0f, Mathf.Sin(a) * .49f, Mathf.Cos(a) * .49f), .067f, .067f, Galvanised);
            }
            TopPanel(m, V(-.82f, 2.481f, z + .77f), .84f, 1.1f, ServicePanel.Drain);
        }
        for (int post = 0; post <= 7; post++) m.Box(V(-1.39f, 2.83f, -8.8f + post * 2.5f), V(.09f, .76f, .09f), graphite);
        m.Box(V(-1.39f, 3.21f, 0f), V(.09f, .085f, 17.69f), Galvanised);
        m.Hull(V(-.66f, 2.95f, -6.8f), V(1.26f, .96f, 1.47f), 0x6E8584, .11f);
        FrontPanel(m, V(-.66f, 2.95f, -7.545f), .8f, .78f, ServicePanel.Cabinet);
        TopPanel(m, V(-.66f, 3.436f, -6.8f), 1.05f, 1.17f, ServicePanel.Louvre);
    }
    /// <summary>
    /// Vents, mast posts, a door cabinet, a ladder and a hatch on the fort. A hoop of radius 1.72
    /// circles the dome base.
    /// </summary>
    static void FortFittings(PaintMesh m)
    {
        for (int side = -1; side <= 1; side += 2)
        {
            m.Hull(V(side * 1.47f, 2.94f, -2.78f), V(.98f, .39f, 1.08f), graphite, .11f);
            TopPanel(m, V(side * 1.47f, 3.141f, -2.78f), .84f, .9f, ServicePanel.Louvre);
            var post = V(side * 2.48f, 2.76f, 2.19f);
            m.Beam(post, post + Vector3.up * .72f, .085f, .085f, graphite);
            m.Beam(post + Vector3.up * .72f, V(side * 2.04f, 3.48f, 3.35f), .08f, .08f, Galvanised);
            m.Beam(V(side * 2.04f, 2.76f, 3.35f), V(side * 2.04f, 3.48f, 3.35f), .085f, .085f, graphite);
        }
        m.Hull(V(.88f, 1.04f, -4.65f), V(1.13f, 1.75f, .3f), graphite, .11f);
        FrontPanel(m, V(.88f, 1.04f, -4.808f), .89f, 1.47f, ServicePanel.Cabinet);
        Ladder(m, V(-1.3f, .23f, -4.67f), Vector3.right * .59f, 2.81f, 8);
        TopPanel(m, V(1.99f, 2.747f, -.22f), .72f, .85f, ServicePanel.Hatch);
        m.Hoop(V(0f, 3.28f, .65f), Vector3.right, Vector3.forward, 1.72f, .053f, oxide);
    }
    /// <summary>
    /// Eight stone rings at 1.6 spacing along z, with six sides each. They are jittered in x by
    /// 0.38 × sin(1.3 i) and alternate between two colours.
    /// </summary>
    static void BuildBreakwater(PaintMesh m)
    {
        m.finish = PortFinish.Stone;
        for (int i = 0; i < 8; i++)
        {
            float z = (i - 4) * 1.6f;
            m.Ring(V(Mathf.Sin(i * 1.3f) * .38f, .06f, z), 1.32f, 1.6f, .68f, .95f, .82f, i % 2 == 0 ? 0x5C7270 : 0x73847A, 6);
        }
        m.finish = PortFinish.Plate;
        m.Ring(V(0f, .81f, -3f), .32f, .32f, .22f, .22f, .9f, oxide, 8);
        m.Ring(V(0f, 1.4f, -3f), .24f, .24f, .25f, .25f, .25f, enamel, 8);
        BreakwaterArmour(m);
    }
    /// <summary>
    /// Nine stone blocks alternating sides along z. Each is one upward sleeve plus three sleeves
    /// splayed 120 degrees apart below it, with orientation and colour varying with i.
    /// </summary>
    static void BreakwaterArmour(PaintMesh m)
    {
        m.finish = PortFinish.Stone;
        for (int i = 0; i < 9; i++)
        {
            int side = i % 2 == 0 ? 1 : -1;
            float z = -6.75f + i * 1.48f;
            var crest = V(side * (1.02f + .2f * Mathf.Sin(i)), .2f + .15f * Mathf.Cos(i * 2.5f), z);
            var orientation = Quaternion.Euler(13 * i, 32 * i, side * (15 + 6 * i));
            int color = i % 3 == 0 ? 0x819087 : i % 3 == 1 ? 0x666E67 : 0x79827A;
            m.Sleeve(crest, crest + orientation * Vector3.up * .8f, .36f, .25f, color, 6);
            for (int ring = 0; ring < 3; ring++)
            {
                float radius = ring * Mathf.PI * 2f / 3f;
                var buried = V(Mathf.Sin(radius) * .78f, -.32f, Mathf.Cos(radius) * .78f);
                m.Sleeve(crest, crest + orientation * buried, .31f, .23f, color, 6);
            }
        }
        m.finish = PortFinish.Plate;
        m.Hull(V(.52f, .51f, -3.11f), V(.7f, .15f, .71f), graphite, .08f);
        TopPanel(m, V(.52f, .59f, -3.11f), .59f, .59f, ServicePanel.Hatch);
        m.Hoop(V(0f, 1.63f, -3f), Vector3.right, Vector3.up, .16f, .047f, oxide, false);
    }
    /// <summary>
    /// Maps a gait phase to one of 24 baked frames. Kind 2 uses model 1 and any other kind model 0.
    /// On the first miss the whole cycle for that model is baked. Example: step π gives 0.5 × 24 =
    /// 12; a step just under 2π rounds to 24 and wraps to frame 0.
    /// </summary>
    static Mesh MarchPose(int kind, float step)
    {
        int model = kind == 2 ? 1 : 0;
        int frame = Mathf.RoundToInt(Mathf.Repeat(step / (2f * Mathf.PI), 1f) * MarchFrames) % MarchFrames;
        // BakeMarchCycle fills all 24 frames at once, so one missing frame means the model was
        // never baked.
        if (!marchPoses[model, frame]) BakeMarchCycle(kind, model);
        return marchPoses[model, frame];
    }
    /// <summary>
    /// Draws the torso, one thigh, one shin and both arms once in coarse form. For each of the 24
    /// frames it combines them into one mesh with transforms that copy the rig: thighs at Hip with
    /// LegPose rotations, legs half a cycle apart, shins offset by Knee through the thigh matrix,
    /// and arms at Shoulder swung with weight 0. The frames go into marchPoses, and the temporary
    /// parts are destroyed.
    /// </summary>
    static void BakeMarchCycle(int kind, int model)
    {
        Mesh Part(System.Action<PaintMesh> draw)
        {
            var paint = new PaintMesh { coarseRings = true };
            draw(paint);
            return paint.Finish("Élément du cycle de marche", true);
        }
        var torso = Part(m => DrawIntruder(m, kind));
        var thigh = Part(m => DrawThigh(m, true));
        var shin = Part(m => DrawShin(m, true));
        var leftArm = Part(m => DrawRaiderArm(m, kind, -1));
        var rightArm = Part(m => DrawRaiderArm(m, kind, 1));
        // Slot 0 is the torso, 1–2 the left thigh and shin, 3–4 the right thigh and shin, and 5–6
        // the left and right arms.
        var parts = new CombineInstance[7];
        parts[0] = new CombineInstance { mesh = torso, transform = Matrix4x4.identity };
        for (int frame = 0; frame < MarchFrames; frame++)
        {
            // π/12 per frame, so 24 frames span one full cycle, matching MarchPose's step-to-frame
            // mapping.
            float cycle = frame * (Mathf.PI / 12f);
            float swing = Mathf.Sin(cycle);
            for (int leg = 0; leg < 2; leg++)
            {
                int side = leg == 0 ? -1 : 1;
                LegPose(leg == 0 ? cycle : cycle + Mathf.PI, RaiderStride, out var hip, out var bend);
                var hipMatrix = Matrix4x4.TRS(Hip(side), hip, Vector3.one);
                parts[1 + leg * 2] = new CombineInstance { mesh = thigh, transform = hipMatrix };
                // Multiplying by the hip matrix places the shin in thigh space, like the shin node
                // under the thigh node.
                parts[2 + leg * 2] = new CombineInstance { mesh = shin, transform = hipMatrix * Matrix4x4.TRS(Knee, bend, Vector3.one) };
                parts[5 + leg] = new CombineInstance
                {
                    mesh = leg == 0 ? leftArm : rightArm,
                    transform = Matrix4x4.TRS(Shoulder(kind, side), ShoulderSwing(side, swing, 0f), Vector3.one)
                };
            }
            var pose = new Mesh { name = (kind == 2 ? "Éclaireur" : "Maraudeur") + " · foulée " + frame };
            pose.CombineMeshes(parts);
            pose.UploadMeshData(true);
            marchPoses[model, frame] = pose;
        }
        // The sources are only needed for CombineMeshes, which copies their data into each pose.
        foreach (var part in new[] { torso, thigh, shin, leftArm, rightArm }) Object.Destroy(part);
    }
    /// <summary>
    /// Tunnel drawn in local z 0..32 from the mouth. A floor strip per metre follows EntryFloor at
    /// TunnelMouthZ + z, with two guide lines. Walls stand at ±TerminalWallX with ribs and lights,
    /// a back wall closes z 32, and a corrugated roof covers the top.
    /// </summary>
    static void BuildTerminal(PaintMesh m)
    {
        m.finish = PortFinish.Stone;
        for (int z = 0; z < TerminalLength; z++)
        {
            // Example: z 6 spans world z 54 to 55, with heights -7 and about -8.73.
            float y0 = EntryFloor(TunnelMouthZ + z), y1 = EntryFloor(TunnelMouthZ + z + 1f);
            m.Quad(V(-6.9f, y0, z), V(-6.9f, y1, z + 1), V(6.9f, y1, z + 1), V(6.9f, y0, z), 0x526266);
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * 5.45f;
                m.Quad(V(x - .075f, y0 + .018f, z), V(x - .075f, y1 + .018f, z + 1), V(x + .075f, y1 + .018f, z + 1), V(x + .075f, y0 + .018f, z), 0xD6B86C);
            }
        }
        foreach (int side in new[] { -1, 1 })
        {
            float x = side * TerminalWallX;
            m.Box(V(x, -3.6f, 16f), V(.92f, 21.6f, 32f), 0x657277);
            for (int rib = 0; rib < 5; rib++)
            {
                float z = .6f + 4.8f * rib;
                m.Hull(V(x, 2.4f, z), V(1.23f, 9.3f, .64f), 0x334D57, .12f);
                m.Box(V(x, 6.7f, z), V(1.34f, .33f, .92f), 0xB9B8A0);
            }
            m.Box(V(x, 3.8f, -.21f), V(.44f, 2.54f, .24f), 0x334D57);
            for (int i = 0; i < 3; i++) m.Box(V(x, 3.16f + i * .53f, -.35f), V(.22f, .13f, .1f), 0xD6B86C);
        }
        // The deep slab under the walls starts 11.2 units in and runs to the back wall at 32.
        float slabStart = 11.2f;
        m.Box(V(0f, -6.25f, (slabStart + 32f) * .5f), V(14.55f, .42f, 32f - slabStart), 0x334D57);
        // Wall lights at z 2.7, 5.4 and 8.1, lifted 2.2 above the ramp floor at each position.
        for (int bay = 1; bay <= 3; bay++)
        {
            float z = bay * 2.7f;
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * 6.79f;
                float y = EntryFloor(TunnelMouthZ + z) + 2.2f;
                m.Box(V(x, y, z), V(.23f, .47f, 1.1f), 0x334D57);
                m.Box(V(x - side * .13f, y, z), V(.06f, .19f, .89f), 0xE2B36E);
            }
        }
        m.Box(V(0f, -4f, 32f), V(15.1f, 22f, .8f), 0x657277);
        m.finish = PortFinish.Corrugated;
        m.Box(V(0f, 7.22f, 16f), V(15.75f, .49f, 32.85f), 0x567078);
        m.finish = PortFinish.Plate;
        for (int i = 0; i < 5; i++) m.Box(V(0f, 7.48f, .65f + 4.9f * i), V(15.8f, .14f, .22f), 0x334D57);
        for (int side = -1; side <= 1; side += 2)
        {
            var vent = V(side * 5.7f, 7.86f, 6.7f);
            m.Hull(vent, V(1.47f, .67f, 3.55f), 0x334D57, .18f);
            TopPanel(m, vent + Vector3.up * .348f, 1.21f, 3.14f, ServicePanel.Louvre);
            m.Beam(V(side * 7.11f, 5.09f, -.23f), V(side * 5.47f, 6.73f, -.23f), .21f, .31f, 0xB9B8A0);
        }
        m.Box(V(0f, 6.86f, -.24f), V(15.8f, .64f, .6f), 0x334D57);
        m.Box(V(0f, 7.18f, -.57f), V(15.85f, .12f, .09f), 0xB9B8A0);
        // Three slanted hazard boards on each side of the portal beam, plus a small box with a lit
        // face.
        foreach (int side in new[] { -1, 1 })
        {
            for (int i = 0; i < 3; i++)
            {
                float x = side * (4.8f + i * .57f);
                m.Box(V(x, 6.85f, -.565f), V(.31f, .43f, .045f), 0xD9AA52, Quaternion.Euler(0f, 0f, -side * 24f));
            }
            m.Box(V(side * 7.23f, 5.63f, -.32f), V(.55f, .3f, .36f), graphite);
            m.Box(V(side * 7.23f, 5.64f, -.51f), V(.39f, .17f, .08f), 0x89E3CB);
        }
    }
}
