/*
 * Draws short-lived combat and pickup effects for a convoy run by rebuilding one dynamic mesh
 * every LateUpdate from queued effect records. Static entry points such as Muzzle, Impact, Unlock,
 * Equip, Topple and Tracer do nothing until Setup has created the single active instance, except
 * Topple, which then destroys the foe outright. Otherwise they append flecks, arcs, transfers,
 * wrecks or tracer registrations to lists owned by that instance. Each frame LateUpdate advances
 * these records by a clamped time step and emits camera-facing or ground-flat quads into submesh 0
 * and faceted crystals into submesh 1. Time advances only while the run is Playing; Paused freezes
 * everything, and any other phase with a run present clears the effects.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class ConvoyFX : MonoBehaviour
{
    /// <summary>
    /// Flight duration of a reward transfer, also reused as the length of a dredger wreck's final
    /// sink, so 0.75 + 0.57 = 1.32 s matches the heavy wreck life set in Topple.
    /// </summary>
    const float TransferTime = 0.57f;
    /// <summary>
    /// The one instance built by Setup; every static entry point checks it first and returns when
    /// it is null.
    /// </summary>
    static ConvoyFX active;
    readonly List<Display> displays = new List<Display>(4);
    readonly List<Transfer> transfers = new List<Transfer>(3);
    readonly List<Arrival> arrivals = new List<Arrival>(18);
    readonly List<Fragment> fragments = new List<Fragment>(8);
    readonly Lamp[] lamps = new Lamp[2];
    /// <summary>
    /// Lightning arcs, each living 0.16 s; TeslaLink stops adding once 192 are queued.
    /// </summary>
    readonly List<Discharge> arcs = new List<Discharge>(96);
    /// <summary>
    /// Registered projectile transforms whose own renderer is hidden so DrawTracer can redraw them;
    /// entries persist until ClearTracer removes them.
    /// </summary>
    readonly Dictionary<Transform, TracerView> beams = new Dictionary<Transform, TracerView>(256);
    readonly List<Wreck> wrecks = new List<Wreck>(40);
    /// <summary>
    /// Free particles fed by Puff, which refuses new entries once 900 exist, so the initial
    /// capacity of 600 can grow.
    /// </summary>
    readonly List<Fleck> dust = new List<Fleck>(600);
    /// <summary>
    /// Per-vertex buffers that must stay the same length: pos, uv, forms and tint each receive one
    /// entry per vertex from Quad and Face.
    /// </summary>
    readonly List<Vector3> pos = new List<Vector3>(6400);
    readonly List<Vector2> uv = new List<Vector2>(6400), forms = new List<Vector2>(6400);
    readonly List<Color> tint = new List<Color>(6400);
    /// <summary>
    /// Index lists for the two submeshes: triangles for quads drawn with lightField, facets for
    /// crystal faces drawn with crystalField.
    /// </summary>
    readonly List<int> triangles = new List<int>(9600), facets = new List<int>(2400);
    Material crystalField;
    /// <summary>
    /// State of the linear congruential generator in Next, so the random sequence is the same on
    /// every run from this starting value.
    /// </summary>
    uint seed = 120421;
    /// <summary>
    /// Effect clock, advanced only by the clamped step while Playing; tracer wiggle, arc jitter and
    /// crystal roll are driven from it so they freeze on pause.
    /// </summary>
    float clock;
    /// <summary>
    /// shooter, leader, volley and squadSize hold the arguments of the latest Muzzle call and are
    /// read by Tracer to classify prism shots; lastFrame lets Muzzle reset its per-frame count.
    /// </summary>
    int lastFrame = -1, shooter, leader, volley, squadSize;
    ImpactSmoke smoke;
    Camera lens;
    ConvoyRun run;
    Mesh mesh; Material lightField;
    /// <summary>
    /// Several components exceed 1; Illuminate divides them back into range before handing them to
    /// a Light.
    /// </summary>
    static readonly Color Mint = new Color(.06f, 1.12f, .73f), Ice = new Color(.54f, 1.1f, 1.12f), Copper = new Color(1.34f, .36f, .065f);
    /// <summary>
    /// Number of Muzzle calls seen in the current frame; only the first 12 emit particles.
    /// </summary>
    int muzzles;

    struct Arrival
    {
        public Transform soldier;
        /// <summary>
        /// Starts negative in Reinforce so recruits' effects begin after a short stagger.
        /// </summary>
        public float age;
    }
    struct Discharge
    {
        public Vector3 start, end;
        /// <summary>
        /// seed offsets the sine phase of the arc's wobble so simultaneous arcs do not move in
        /// step.
        /// </summary>
        public float age, seed;
    }
    struct Display
    {
        public Transform model, plate;
        /// <summary>
        /// Local pose captured at unlock; the reveal animation is applied as offsets from these
        /// values each frame.
        /// </summary>
        public Vector3 rest, plateRest;
        public Quaternion rotation;
        public float age;
    }
    struct Fleck
    {
        public Vector3 p, velocity;
        public float age, life, width, length;
        public Color color;
        public Shape shape;
        /// <summary>
        /// ground lays the quad flat in the XZ plane and exempts the fleck from gravity.
        /// </summary>
        public bool ground;
    }
    struct Fragment
    {
        public Transform model;
        public Vector3 start, velocity, axis;
        public Quaternion rotation;
        public float age;
    }
    struct Lamp
    {
        public Light source;
        public float age, duration, peak;
    }
    enum PrismPart { None = 0, Core = 1, Wing = 2, Cinder = 3 }
    /// <summary>
    /// The integer value of a shape is written into UV channel 1 for every vertex of its quad.
    /// </summary>
    enum Shape { Bolt = 0, Glow = 1, Ring = 2, Flash = 3, Shard = 4, Shock = 5, Wake = 6, Crystal = 7 }
    struct TracerView
    {
        public int weapon;
        public PrismPart part;
        /// <summary>
        /// Value of clock when the tracer was registered, used to age prism visuals.
        /// </summary>
        public float born;
    }
    struct Transfer
    {
        public Transform model, soldier;
        public Vector3 start, end, scale;
        public Quaternion rotation;
        public int reward;
        public float age;
    }
    struct Wreck
    {
        public Transform view;
        public Vector3 start, direction;
        public float age, life, tilt, phase;
        public bool heavy;
        /// <summary>
        /// Step counter for heavy wrecks: 0 before the part breaks off, 1 after, 2 after the ground
        /// slam, so each burst fires once.
        /// </summary>
        public byte stage;
    }

    /// <summary>
    /// Creates one disabled, shadowless point light per lamps slot as a child of the overlay, for
    /// Illuminate to borrow later.
    /// </summary>
    void SetupEventLights()
    {
        for (int i = 0; i < lamps.Length; i++)
        {
            GameObject item = new GameObject("Lueur de proximité");
            item.transform.SetParent(transform, false);
            Light lamp = item.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.shadows = LightShadows.None;
            lamp.enabled = false;
            lamps[i].source = lamp;
        }
    }
    /// <summary>
    /// Borrows a lamp: the first disabled slot wins; if both are lit, the dimmer (more faded) one
    /// is taken over. The colour is scaled so its largest component is at most 1, e.g. Mint (0.06,
    /// 1.12, 0.73) becomes about (0.054, 1, 0.652). The new Lamp record resets age to zero, and
    /// DrawEventTransitions then fades intensity quadratically over duration.
    /// </summary>
    void Illuminate(Vector3 point, Color color, float peak, float reach, float duration)
    {
        int slot = 0;
        for (int i = 0; i < lamps.Length; i++)
        {
            if (!lamps[i].source.enabled) { slot = i; break; }
            if (lamps[i].source.intensity < lamps[slot].source.intensity) slot = i;
        }
        Light lamp = lamps[slot].source;
        lamp.transform.position = point;
        lamp.color = color / Mathf.Max(1, color.maxColorComponent);
        lamp.range = reach;
        lamp.intensity = peak;
        lamp.enabled = true;
        lamps[slot] = new Lamp { source = lamp, peak = peak, duration = duration };
    }
    /// <summary>
    /// Plays the crate-opening burst and, when a sample model is given, queues it for the
    /// rise-and-hover display; plate must then also be given, since its local position is read.
    /// </summary>
    public static void Unlock(Transform crate, Transform sample, Transform plate)
    {
        if (!active) return;
        Vector3 at = crate.TransformPoint(Vector3.up * .74f);
        if (sample)
            active.displays.Add(new Display { model = sample, plate = plate, rest = sample.localPosition, rotation = sample.localRotation, plateRest = plate.localPosition });
        active.Illuminate(at + Vector3.up * .45f, Mint, 3.1f, 4.1f, .46f);
        active.Puff(at, Vector3.up * .4f, Ice, Shape.Flash, 1.55f, 1.55f, .17f);
        active.Puff(crate.position + Vector3.up * .08f, Vector3.zero, Mint, Shape.Shock, 3.6f, 3.1f, .4f, true);
        // Visits the four corners (x, z each ±1) of the crate top, each throwing one bolt and one
        // shard outward and upward.
        for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2)
        {
            Vector3 sill = at + crate.right * (.72f * x) + crate.forward * (.45f * z);
            Vector3 direction = crate.right * x + crate.forward * z;
            active.Puff(sill, direction * 1.1f + Vector3.up * 3.9f, Ice, Shape.Bolt, .15f, .79f, .41f);
            active.Puff(sill, direction * .7f + Vector3.up * 2.4f, Mint, Shape.Shard, .22f, .29f, .45f);
        }
    }
    /// <summary>
    /// Picks the squad member nearest the sample (or one unit above the crate) by squared distance,
    /// keeping the earlier member on ties, and starts a transfer flight to them. Returns early on
    /// an empty squad.
    /// </summary>
    public static void Equip(Transform crate, Transform sample, List<Transform> squad, int reward)
    {
        if (!active || squad.Count == 0) return;
        Vector3 start = sample ? sample.position : crate.position + Vector3.up;
        Transform soldier = squad[0]; float nearest = (soldier.position - start).sqrMagnitude;
        for (int i = 1; i < squad.Count; i++)
        {
            Transform candidate = squad[i]; float distance = (candidate.position - start).sqrMagnitude;
            if (distance < nearest) { soldier = candidate; nearest = distance; }
        }
        // The sample leaves the display list so AnimateDisplays stops driving it, and is
        // reparented to the overlay keeping its world pose so DrawTransfers can move it in world
        // space.
        if (sample)
        {
            for (int i = active.displays.Count - 1; i >= 0; i--)
                if (active.displays[i].model == sample) active.displays.RemoveAt(i);
            sample.SetParent(active.transform, true);
        }
        active.transfers.Add(new Transfer {
            model = sample, soldier = soldier, start = start, end = soldier.position + Vector3.up * 1.24f,
            rotation = sample ? sample.rotation : crate.rotation, scale = sample ? sample.localScale : Vector3.one,
            reward = reward
        });
        Color color = PickupColor(reward);
        active.Illuminate(start + Vector3.up * .6f, color, 3.9f, 5, .45f);
        active.Puff(crate.position + Vector3.up * .09f, Vector3.zero, color, Shape.Shock, 4.15f, 4.15f, .46f, true);
    }
    /// <summary>
    /// Negative rewards get a fixed gold colour; all others use the weapon hue.
    /// </summary>
    static Color PickupColor(int reward) { return reward < 0 ? new Color(1.18f, .79f, .21f) : Hue(reward); }
    /// <summary>
    /// Flashes at the crate and queues an arrival effect for every squad entry from firstRecruit
    /// on. Delays cycle in groups of five: offset 6 gives 6 % 5 = 1, so age starts at -0.032 s, and
    /// the largest delay is 0.128 s.
    /// </summary>
    public static void Reinforce(Transform crate, List<Transform> squad, int firstRecruit)
    {
        if (!active) return;
        Vector3 at = crate.position + Vector3.up * .12f;
        active.Illuminate(at + Vector3.up * 1.25f, Ice, 4.2f, 5.3f, .66f);
        active.Puff(at, Vector3.zero, Mint, Shape.Shock, 5.3f, 4.7f, .64f, true);
        for (int i = firstRecruit; i < squad.Count; i++)
            active.arrivals.Add(new Arrival { soldier = squad[i], age = -.032f * ((i - firstRecruit) % 5) });
    }
    /// <summary>
    /// Advances each unlocked display; records are dropped when clearing or when the model is gone
    /// or inactive.
    /// </summary>
    void AnimateDisplays(float dt, bool clear)
    {
        for (int i = displays.Count - 1; i >= 0; i--)
        {
            Display display = displays[i];
            if (clear || !display.model || !display.model.gameObject.activeInHierarchy) { displays.RemoveAt(i); continue; }
            display.age += dt;
            // Damped oscillation from 0 at age 0 towards 1, overshooting once before settling, so
            // the plate and model spring into place.
            float spin = 1 - Mathf.Exp(-8 * display.age) * Mathf.Cos(12 * display.age);
            display.plate.localPosition = display.plateRest + new Vector3(0, .66f, .4f) * spin;
            display.model.localPosition = display.rest + Vector3.back * (.25f * spin) + Vector3.up * (.45f * spin + .045f * Mathf.Sin(3.2f * display.age));
            display.model.localRotation = display.rotation * Quaternion.Euler(0, Mathf.Sin(display.age * 2.2f) * 8, -9 * spin);
            // For the first 0.62 s two bracket-shaped flashes slide outward and upward beside the
            // panel, fading in and out with sin(t·π); the plate's parent is taken as that panel.
            if (display.age < .62f)
            {
                float t = display.age / .62f; Transform panel = display.plate.parent;
                Color light = Mint; light.a = Mathf.Sin(t * Mathf.PI);
                for (int x = -1; x <= 1; x += 2)
                {
                    Vector3 handle = panel.TransformPoint(new Vector3(x * (1.02f + t * .44f), .22f + t * 1.65f, -.15f));
                    Vector3 pivot = handle - panel.right * x * .32f;
                    Segment(pivot + Vector3.up * .39f, handle, .16f, light); Segment(handle, pivot - Vector3.up * .39f, .16f, light);
                    Quad(handle, lens.transform.right * .44f, lens.transform.up * .44f, light, Shape.Flash);
                }
            }
            displays[i] = display;
        }
    }
    /// <summary>
    /// Straight line from start to end lifted by a sine arc that peaks at t = 0.5, 1.36 up and 0.42
    /// forward, and is zero at both ends.
    /// </summary>
    static Vector3 FlightPoint(Vector3 start, Vector3 end, float t)
    {
        float arc = Mathf.Sin(t * Mathf.PI);
        return Vector3.Lerp(start, end, t) + Vector3.up * (1.36f * arc) + Vector3.forward * (.42f * arc);
    }
    /// <summary>
    /// Flies each reward model along FlightPoint and draws a three-lane trail behind it; on
    /// completion it fires the arrival effects, and it always destroys the model when the record
    /// ends.
    /// </summary>
    void DrawTransfers(float dt, bool clear)
    {
        for (int i = transfers.Count - 1; i >= 0; i--)
        {
            Transfer transfer = transfers[i];
            transfer.age += dt;
            // The end is re-read from the soldier every frame so the flight follows a moving
            // target; if the soldier is gone the last end is kept.
            if (transfer.soldier) transfer.end = transfer.soldier.TransformPoint(new Vector3(.28f, 1.1f, .28f));
            Color color = PickupColor(transfer.reward);
            float t = Mathf.SmoothStep(0, 1, transfer.age / TransferTime);
            Vector3 at = FlightPoint(transfer.start, transfer.end, t);
            if (clear || transfer.age >= TransferTime)
            {
                // When clearing, the landing effects are skipped but the model is still destroyed.
                if (!clear)
                {
                    Illuminate(transfer.end + Vector3.up * .5f, color, 2.7f, 4.2f, .3f);
                    Puff(transfer.end, Vector3.up * .3f, color, Shape.Flash, 1.9f, 1.9f, .17f);
                    Vector3 feet = transfer.soldier ? transfer.soldier.position : transfer.end - Vector3.up;
                    Puff(feet + Vector3.up * .14f, Vector3.zero, color, Shape.Ring, 4.4f, 4.4f, .43f, true);
                    IgniteWeapon(transfer.end, transfer.reward, color);
                }
                if (transfer.model) Destroy(transfer.model.gameObject);
                transfers.RemoveAt(i); continue;
            }
            if (transfer.model)
            {
                transfer.model.position = at;
                transfer.model.rotation = Quaternion.Slerp(transfer.rotation, Quaternion.Euler(-22, 5, -16), t) * Quaternion.AngleAxis(44 * Mathf.Sin(t * Mathf.PI), Vector3.forward);
                // Scale shrinks from 1.13 to 0.39 of the captured scale as t goes from 0 to 1.
                transfer.model.localScale = transfer.scale * (1.13f - .74f * t * t);
            }
            // Each lane samples seven earlier points along the flight, 0.051 of t apart; the outer
            // lanes bulge sideways by up to 0.19, and width tapers from 8/9 to 2/9 of the lane
            // width.
            for (int lane = -1; lane <= 1; lane++)
            {
                Vector3 previous = at;
                for (int s = 1; s <= 7; s++)
                {
                    float back = Mathf.Max(0, t - s * .051f);
                    float offset = Mathf.Sin(s * Mathf.PI / 8) * .19f * lane;
                    Vector3 point = FlightPoint(transfer.start, transfer.end, back) + Vector3.right * offset;
                    // Early in the flight Max(0, …) pins several samples to the start, so
                    // near-coincident points are skipped rather than drawn as zero-length
                    // segments.
                    if ((point - previous).sqrMagnitude > 1e-5f) Segment(point, previous, (1 - s / 9f) * (lane == 0 ? .22f : .095f), color);
                    previous = point;
                }
            }
            transfers[i] = transfer;
        }
    }
    /// <summary>
    /// Landing flourish chosen by reward: 8 spawns five radial arcs, 9 a ring and 7 a shock, each
    /// with a rising glow; every other value fires bolts, seven in a sideways fan for 1 and three
    /// parallel ones otherwise.
    /// </summary>
    void IgniteWeapon(Vector3 at, int reward, Color color)
    {
        if (reward == 8)
        {
            for (int i = 0; i < 5; i++)
            {
                float a = i * 2f * Mathf.PI / 5;
                Vector3 end = at + new Vector3(Mathf.Cos(a) * 1.55f, .65f, Mathf.Sin(a) * 1.15f);
                arcs.Add(new Discharge { start = at, end = end, seed = Next() * 40 });
            }
            return;
        }
        if (reward == 9 || reward == 7)
        {
            bool ring = reward == 9;
            Puff(at, Vector3.up * 1.4f, color, ring ? Shape.Ring : Shape.Shock, 3.2f, 3.2f, .34f, ring);
            Puff(at + Vector3.up * .18f, Vector3.up * 2.5f, color, Shape.Glow, 1.12f, 1.12f, .3f);
            return;
        }
        bool spread = reward == 1;
        int count = spread ? 7 : 3;
        for (int i = 0; i < count; i++)
        {
            // Spreads u evenly over -1…1; with count 3 that gives -1, 0, 1.
            float u = i / (count - 1f) * 2 - 1;
            Vector3 p = at + Vector3.right * (u * (spread ? .08f : .27f));
            // Negative rewards launch their bolts upward at 5 instead of 1.65.
            Vector3 velocity = new Vector3(spread ? u * 4.7f : 0, reward < 0 ? 5 : 1.65f, 3.5f);
            Puff(p, velocity, color, Shape.Bolt, spread ? .14f : .2f, spread ? .64f : 1.11f, .25f);
        }
    }
    /// <summary>
    /// Draws each arrival as a rising ring and two shrinking beams over 0.74 s.
    /// </summary>
    void DrawArrivals(float dt, bool clear)
    {
        for (int i = arrivals.Count - 1; i >= 0; i--)
        {
            Arrival arrival = arrivals[i];
            arrival.age += dt;
            if (clear || !arrival.soldier || arrival.age >= .74f) { arrivals.RemoveAt(i); continue; }
            // Stored before the negative-age check so a delayed arrival's countdown is kept even
            // on frames where nothing is drawn.
            arrivals[i] = arrival;
            if (arrival.age < 0) continue;
            float t = arrival.age / .74f;
            Vector3 at = arrival.soldier.position + Vector3.up * .09f;
            float rise = 2.35f * Mathf.SmoothStep(0, 1, t);
            Color light = Mint; light.a = Mathf.Sin(Mathf.PI * t) * .9f;
            Quad(at + Vector3.up * rise, Vector3.right * 1.15f, Vector3.forward * 1.03f, light, Shape.Ring);
            for (int x = -1; x <= 1; x += 2)
            {
                Vector3 foot = at + Vector3.right * (.45f * x);
                Segment(foot, foot + Vector3.up * (2.65f * (1 - t)), .18f * (1 - t), light);
            }
        }
    }
    /// <summary>
    /// Burst for a heavy wreck: a copper light at a point on the model and five bolts to each side,
    /// each faster sideways than the last.
    /// </summary>
    void VentDredger(Transform view)
    {
        Vector3 vent = view.TransformPoint(new Vector3(0, 2.35f, -.62f));
        Illuminate(vent, Copper, 5.8f, 5.9f, .29f);
        for (int x = -1; x <= 1; x += 2)
        {
            Vector3 side = vent + view.right * (x * .67f);
            for (int i = 0; i < 5; i++)
            {
                Vector3 velocity = view.right * (x * (2.6f + .47f * i)) + Vector3.up * (2.9f + Next() * 2);
                Puff(side, velocity, i % 2 == 0 ? Copper : Ice, Shape.Bolt, .11f, .64f, .27f + Next() * .23f);
            }
        }
    }
    /// <summary>
    /// Drives a heavy wreck through recoil (0–0.29 s), a fall (0.26–0.74 s) and a sink (0.75–1.32
    /// s), firing the part break and the ground slam once each through stage. The caller must write
    /// the record back, since it is passed by ref from a local copy.
    /// </summary>
    void AnimateDredger(ref Wreck wreck)
    {
        float recoil = Mathf.Sin(Mathf.PI * Mathf.Clamp01(wreck.age / .29f));
        float fall = Mathf.Clamp01((wreck.age - .26f) / .48f);
        // Eases fall into slump; at fall = 1 it gives 1·(1.75 − 0.75) = 1, so the pose lands
        // exactly at its final offset.
        float slump = fall * fall * (1.75f - .75f * fall);
        float sink = Mathf.Clamp01((wreck.age - .75f) / TransferTime);
        float side = wreck.tilt < 0 ? -1 : 1;
        wreck.view.position = wreck.start + wreck.direction * (.28f * recoil + .72f * slump) + Vector3.right * (side * .34f * slump) - Vector3.up * (.27f * slump + .48f * sink * sink);
        wreck.view.rotation = Quaternion.Euler(-9 * recoil + 72 * slump, 6 * side * slump, side * (8 * recoil + 38 * slump - 6 * Mathf.Sin(sink * Mathf.PI)));
        // Calls ConvoyArt.AnimateEnemy with a third argument that falls linearly from 1 to 0 by
        // about 0.18 s.
        if (wreck.age < .26f) ConvoyArt.AnimateEnemy(wreck.view, wreck.phase, Mathf.Max(0, 1 - wreck.age * 5.5f));
        if (wreck.stage == 0 && wreck.age >= .26f)
        {
            wreck.stage = 1;
            // Relies on the model's hierarchy: child 0 of the view, then its child 2 or 3
            // depending on tilt side, then that mount's first child is detached and thrown as a
            // fragment.
            Transform body = wreck.view.GetChild(0);
            Transform mount = body.GetChild(side < 0 ? 2 : 3);
            Transform piece = mount.GetChild(0);
            piece.SetParent(transform, true);
            fragments.Add(new Fragment { model = piece, start = piece.position, rotation = piece.rotation, axis = new Vector3(.4f, .8f, side).normalized, velocity = new Vector3(-side * 3.8f, 3.1f, 1.55f) });
            Puff(mount.position, Vector3.zero, Copper, Shape.Flash, 2.4f, 2.4f, .16f);
            Vector3 outward = (piece.position - body.position).normalized;
            if (smoke) smoke.EmitImpact(mount.position, true, 0, -outward, true);
            for (int i = 0; i < 7; i++)
            {
                Vector3 velocity = outward * (2.1f + Next() * 3) + Vector3.up * (1.3f + Next() * 2.6f) + Vector3.forward * (2 * Next() - 1);
                Puff(mount.position, velocity, Copper, Shape.Bolt, .12f, .65f, .25f + Next() * .3f);
            }
        }
        if (wreck.stage == 1 && fall >= 1)
        {
            wreck.stage = 2;
            // The slam point is taken from the tipped model but dropped to 0.1 above the wreck's
            // starting height so the ground effects sit on the floor.
            Vector3 deck = wreck.view.TransformPoint(Vector3.up * 2.13f);
            deck.y = wreck.start.y + .1f;
            Illuminate(deck + Vector3.up * 1.05f, Copper, 5.4f, 6.7f, .42f);
            Puff(deck, Vector3.zero, Copper, Shape.Shock, 6.5f, 6.5f, .43f, true);
            Puff(deck + Vector3.up * .09f, Vector3.zero, new Color(.92f, .65f, .34f), Shape.Ring, 4.5f, 4.5f, .25f, true);
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI / 6 + Next() * .24f;
                Vector3 d = new Vector3(Mathf.Cos(a), .28f + Next() * .25f, Mathf.Sin(a));
                Puff(deck + d * .7f, d * (3.4f + Next() * 3.5f), Copper, Shape.Bolt, .12f, .62f, .22f + Next() * .2f);
            }
            if (smoke) smoke.EmitDeckImpact(deck);
        }
        // Shrinks the model to 0.24 of its size over the second half of the sink.
        wreck.view.localScale = Vector3.one * (1 - .76f * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.5f, 1, sink)));
    }
    /// <summary>
    /// Advances displays, transfers, arrivals, thrown fragments and lamp fades; clear ends them all
    /// without their completion effects.
    /// </summary>
    void DrawEventTransitions(float dt, bool clear)
    {
        AnimateDisplays(dt, clear);
        DrawTransfers(dt, clear);
        DrawArrivals(dt, clear);
        for (int i = fragments.Count - 1; i >= 0; i--)
        {
            Fragment f = fragments[i]; f.age += dt;
            if (clear || !f.model || f.age > 1.1f) { if (f.model) Destroy(f.model.gameObject); fragments.RemoveAt(i); continue; }
            // Ballistic path with a 6.2·t² drop, clamped to stay 0.12 above the ground; spin stops
            // after 0.91 s, and fragments are destroyed after 1.1 s.
            Vector3 thrown = f.start + f.velocity * f.age + Vector3.down * (6.2f * f.age * f.age);
            f.model.position = new Vector3(thrown.x, Mathf.Max(.12f, thrown.y), thrown.z);
            f.model.rotation = Quaternion.AngleAxis(260 * Mathf.Min(.91f, f.age), f.axis) * f.rotation; fragments[i] = f;
        }
        for (int i = 0; i < lamps.Length; i++)
        {
            Lamp lamp = lamps[i];
            if (!lamp.source.enabled) continue; lamp.age += dt; float left = 1 - Mathf.Clamp01(lamp.age / lamp.duration);
            // Intensity falls with the square of the remaining fraction, so it drops quickly at
            // first; the lamp is disabled when the fade ends or on clear, freeing its slot for
            // Illuminate.
            lamp.source.intensity = lamp.peak * left * left; if (clear || left <= 0) lamp.source.enabled = false; lamps[i] = lamp;
        }
    }
    /// <summary>
    /// Builds the overlay object once: a camera reference, an ImpactSmoke component, the ConvoyRun
    /// lookup, a dynamic mesh with 32-bit indices so it may exceed 65535 vertices, and two
    /// materials in submesh order quads then crystals.
    /// </summary>
    public static void Setup()
    {
        if (active) return;
        GameObject overlay = new GameObject("Lueurs et sillages"); active = overlay.AddComponent<ConvoyFX>(); active.lens = Camera.main;
        active.smoke = overlay.AddComponent<ImpactSmoke>(); active.run = FindAnyObjectByType<ConvoyRun>();
        active.mesh = new Mesh { name = "Impulsions optiques", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 }; active.mesh.MarkDynamic();
        active.lightField = new Material(Resources.Load<Shader>("IonLight"));
        overlay.AddComponent<MeshFilter>().sharedMesh = active.mesh;
        MeshRenderer renderer = overlay.AddComponent<MeshRenderer>();
        active.crystalField = new Material(Resources.Load<Shader>("PrismCrystal"));
        renderer.sharedMaterials = new Material[] { active.lightField, active.crystalField };
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        active.SetupEventLights();
    }
    /// <summary>
    /// Releases the mesh and materials this instance created, and clears active so a later Setup
    /// can build a new overlay.
    /// </summary>
    void OnDestroy()
    {
        if (active == this) active = null;
        if (mesh) Destroy(mesh);
        if (lightField) Destroy(lightField);
        if (crystalField) Destroy(crystalField);
    }
    /// <summary>
    /// Weapon index to colour; any value not listed, including 0 and negatives, gets the default
    /// blue.
    /// </summary>
    static Color Hue(int w)
    {
        switch (w)
        {
            case 1: case 4: return new Color(1.38f, .34f, .038f);
            case 2: case 5: return new Color(.025f, 1.04f, .78f);
            case 3: return new Color(.62f, .15f, 1.4f);
            case 6: return new Color(.23f, .65f, 1.12f);
            case 7: return new Color(1.34f, .2f, .052f);
            case 8: return new Color(.36f, 1.14f, .12f);
            case 9: return new Color(1.16f, .12f, .62f);
            default: return new Color(.065f, .52f, 1.24f);
        }
    }
    /// <summary>
    /// One LCG step that wraps modulo 2^32 through uint overflow; the top 24 bits scaled by 2^-24
    /// give a float in [0, 1).
    /// </summary>
    float Next()
    {
        seed = 1664525u * seed + 1013904223u;
        return (seed >> 8) * (1f / 16777216f);
    }
    void Puff(Vector3 p, Vector3 velocity, Color c, Shape form, float w, float l, float duration, bool ground = false)
    {
        if (dust.Count >= 900) return;
        dust.Add(new Fleck { p = p, velocity = velocity, color = c, width = w, length = l, life = duration, shape = form, ground = ground });
    }
    /// <summary>
    /// Records the shooter state that Tracer reads, whether or not a flash is drawn, so Muzzle must
    /// precede Tracer for the same shot. Leader example: count 5, volley 3 gives (3 + 2) % 5 = 0.
    /// </summary>
    public static void Muzzle(Transform parent, Vector3 position, int weapon, int soldier = 0, int count = 1, int volley = 0)
    {
        if (!active) return;
        active.shooter = soldier; active.squadSize = count; active.volley = volley;
        active.leader = (volley + count / 2) % Mathf.Max(1, count);
        if (active.lastFrame != Time.frameCount) { active.muzzles = 0; active.lastFrame = Time.frameCount; }
        // Calls 0 to 11 in a frame emit particles; the thirteenth and later calls return here.
        if (active.muzzles++ >= 12) return;
        Vector3 at = parent.TransformPoint(position); Color c = Hue(weapon);
        // For weapon 6 only the leader gets the large shock and flash; the rest of the squad shows
        // a small glow.
        if (weapon == 6)
        {
            if (soldier == active.leader)
            {
                active.Puff(at, Vector3.zero, new Color(.57f, .83f, 1.26f), Shape.Shock, 1.1f, 1.1f, .14f);
                active.Puff(at, Vector3.up * .3f, c, Shape.Flash, .78f, .78f, .085f);
            }
            else active.Puff(at, Vector3.zero, c, Shape.Glow, .32f, .32f, .075f);
            return;
        }
        active.Puff(at, Vector3.forward * .85f, c, Shape.Flash, .66f, .66f, .09f);
        // This bolt is flagged ground, so it lies flat and travels forward without gravity.
        active.Puff(at + Vector3.forward * .17f, Vector3.forward * 3, c, Shape.Bolt, .30f, .8f, .074f, true);
        Vector3 sparks = new Vector3(1.9f + active.Next(), 1.6f + active.Next(), -1.6f);
        active.Puff(at, sparks, new Color(.85f, .37f, .09f), Shape.Bolt, .054f, .13f, .19f);
    }
    /// <summary>
    /// Converts the hit to world space, hands it to ImpactSmoke, then draws a flash and a jittered
    /// fan of debris; heavy scales sizes and speeds by 1.38, and fatal hits get bigger flashes and
    /// more pieces.
    /// </summary>
    public static void Impact(Transform parent, Vector3 position, int weapon, bool heavy, Vector3 incoming, bool fatal)
    {
        if (!active) return;
        Vector3 at = parent.TransformPoint(position), incomingDirection = parent.TransformDirection(incoming).normalized;
        Color color = Hue(weapon);
        float reach = heavy ? 1.38f : 1;
        bool prism = weapon == 6;
        if (active.smoke) active.smoke.EmitImpact(at, heavy, weapon, incomingDirection, fatal);
        if (prism)
        {
            active.Puff(at, Vector3.up * .1f, new Color(.9f, .96f, 1.38f), Shape.Flash, (fatal ? 1.8f : 1.04f) * reach, (fatal ? 1.6f : .95f) * reach, .1f);
            float shock = (fatal ? 2.36f : 1.2f) * reach;
            active.Puff(at, Vector3.zero, new Color(.25f, .64f, 1.27f), Shape.Shock, shock, shock, .21f);
            if (fatal) active.Puff(at, Vector3.up * .4f, new Color(.43f, .24f, 1.05f), Shape.Glow, 2.4f * reach, 2.4f * reach, .19f);
        }
        else
        {
            Color energy = fatal ? new Color(1.3f, .7f, .27f) : Color.Lerp(color, new Color(1.15f, .89f, .56f), .39f);
            float size = (fatal ? 1.54f : .70f) * reach;
            active.Puff(at, Vector3.up * .2f, energy, Shape.Flash, size, size, .105f);
            if (fatal && heavy) active.Puff(at, Vector3.zero, color, Shape.Shock, 2.8f, 2.8f, .2f);
        }
        Vector3 spray = Vector3.Cross(Vector3.up, incomingDirection).normalized;
        // Debris count: 11 for fatal heavy hits, 7 for other fatal hits, 3 otherwise.
        int count = fatal ? heavy ? 11 : 7 : 3;
        for (int i = 0; i < count; i++)
        {
            // Each piece takes its own angular slot around the circle, offset randomly by
            // 0.25–0.73 of a slot so the fan is even but not regular.
            float angle = (i + Mathf.Lerp(.25f, .73f, active.Next())) / count * 2f * Mathf.PI;
            // Mixes a sideways swing, a flattened vertical swing, a push back against the incoming
            // direction and a small upward bias, then scales the speed by 2.2–6 and by reach.
            Vector3 direction = (spray * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle) * .73f - incomingDirection * Mathf.Lerp(.23f, .72f, active.Next()) + Vector3.up * .26f) * Mathf.Lerp(2.2f, 6, active.Next()) * reach;
            if (prism && i % 2 == 0)
            {
                float edge = (fatal ? .24f : .12f) * reach;
                active.Puff(at, direction, new Color(.71f, .92f, 1.12f), Shape.Crystal, edge, edge * 2.3f, .2f + .13f * active.Next());
            }
            else
            {
                Color shard = i % 3 == 0 ? color : prism ? new Color(.97f, .84f, .52f) : new Color(1.3f, .49f, .12f);
                active.Puff(at, direction, shard, Shape.Bolt, .095f * reach, .41f * reach, .15f + .12f * active.Next());
            }
        }
        // Heavy kills leave a flat shock mark at ground height 0.11 below the hit.
        if (fatal && heavy) { Vector3 scar = new Vector3(at.x, .11f, at.z); active.Puff(scar, Vector3.zero, color, Shape.Shock, 3.8f, 3.8f, .27f, true); }
    }
    /// <summary>
    /// Flat shock twice radius wide, a rising glow and five bolts spaced 72° apart with a little
    /// random jitter.
    /// </summary>
    public static void NovaBlast(Transform parent, Vector3 position, float radius)
    {
        if (!active) return;
        Vector3 at = parent.TransformPoint(position + Vector3.up * .21f);
        Color color = Hue(7);
        active.Puff(at, Vector3.zero, color, Shape.Shock, radius * 2, radius * 2, .31f, true);
        active.Puff(at + Vector3.up * .6f, Vector3.up * .32f, new Color(1.3f, .65f, .14f), Shape.Glow, radius * 1.44f, radius * 1.16f, .18f);
        for (int i = 0; i < 5; i++)
        {
            float a = i * Mathf.PI * .4f + active.Next() * .27f;
            Vector3 d = new Vector3(Mathf.Sin(a), .33f, Mathf.Cos(a));
            active.Puff(at + d * .22f, d * 4.4f, color, Shape.Bolt, .075f, .35f, .22f);
        }
    }
    /// <summary>
    /// Queues one lightning arc between two points in the parent's space, ignored once 192 are
    /// pending.
    /// </summary>
    public static void TeslaLink(Transform parent, Vector3 from, Vector3 to)
    {
        if (!active || active.arcs.Count >= 192) return;
        active.arcs.Add(new Discharge { start = parent.TransformPoint(from), end = parent.TransformPoint(to), seed = active.Next() * 40 });
    }
    public static void CrateImpact(Transform parent, Vector3 position, Vector3 incoming)
    {
        if (!active) return;
        // x points back against the incoming shot, so both sparks rebound toward the shooter and
        // out to either side.
        Vector3 at = parent.TransformPoint(position), x = -parent.TransformDirection(incoming).normalized; Color c = new Color(1.25f, .79f, .24f);
        active.Puff(at, Vector3.zero, c, Shape.Flash, .41f, .41f, .075f);
        for (int s = -1; s <= 1; s += 2) active.Puff(at, x * 2.6f + parent.right * (s * 1.8f) + Vector3.up, c, Shape.Bolt, .052f, .25f, .14f);
    }
    public static void Bank(Transform parent, Vector3 position)
    {
        if (!active) return;
        Vector3 at = parent.TransformPoint(position);
        active.Puff(at, Vector3.zero, Hue(9), Shape.Flash, .78f, .78f, .11f);
        active.Puff(at, Vector3.zero, Hue(9), Shape.Ring, .95f, .95f, .18f, true);
    }
    /// <summary>
    /// Draws each arc as five segments whose sideways offset lies across the view, so the zigzag
    /// stays visible on screen. The sin(t·π) factor keeps both endpoints fixed, and a wide coloured
    /// pass plus a thin bright core shrink linearly over 0.16 s.
    /// </summary>
    void DrawLinks(float dt)
    {
        for (int i = arcs.Count - 1; i >= 0; i--)
        {
            Discharge d = arcs[i]; d.age += dt;
            if (d.age >= .16f) { arcs.RemoveAt(i); continue; }
            arcs[i] = d;
            Vector3 ox = Vector3.Cross(d.end - d.start, lens.transform.forward).normalized;
            Vector3 previous = d.start;
            float strength = 1 - d.age / .16f;
            for (int s = 1; s <= 5; s++)
            {
                float t = s * .2f; Vector3 next = Vector3.Lerp(d.start, d.end, t) + ox * (Mathf.Sin(d.seed + s * 4.9f + clock * 35) * .19f * Mathf.Sin(t * Mathf.PI));
                Segment(previous, next, .19f * strength, Hue(8)); Segment(previous, next, .045f * strength, new Color(.91f, 1.28f, .61f)); previous = next;
            }
        }
    }
    /// <summary>
    /// Hands a defeated foe to the wreck animation, reparenting it with its world pose kept; heavy
    /// foes get the 1.32 s dredger sequence and its vent burst, others a 0.28 s tip-over.
    /// </summary>
    public static void Topple(Transform foe, Vector3 incoming, bool heavy, float phase)
    {
        if (!active) { Destroy(foe.gameObject); return; }
        foe.SetParent(active.transform, true);
        active.wrecks.Add(new Wreck { view = foe, start = foe.position, direction = incoming,
            age = 0, life = heavy ? 1.32f : .28f, tilt = Mathf.Sin(phase) * 22,
            heavy = heavy, phase = phase });
        if (heavy) active.VentDredger(foe);
    }
    /// <summary>
    /// Swap-removes finished wrecks, so list order is not kept; each object is deactivated before
    /// Destroy so it disappears this frame.
    /// </summary>
    void AnimateWrecks(float dt, bool clear)
    {
        for (int i = wrecks.Count - 1; i >= 0; i--)
        {
            Wreck wreck = wrecks[i];
            wreck.age += dt;
            if (clear || wreck.age >= wreck.life || !wreck.view)
            {
                if (wreck.view) { wreck.view.gameObject.SetActive(false); Destroy(wreck.view.gameObject); }
                wrecks[i] = wrecks[wrecks.Count - 1]; wrecks.RemoveAt(wrecks.Count - 1); continue;
            }
            if (wreck.heavy) AnimateDredger(ref wreck);
            else
            {
                // Light wrecks slide 0.4 along the hit direction with a small hop, drop 0.75 with
                // t², pitch to 66° and roll by their tilt.
                float t = wreck.age / wreck.life, down = t * t;
                wreck.view.position = wreck.start + wreck.direction * (t * .4f) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * .06f - down * .75f);
                wreck.view.rotation = Quaternion.Euler(66 * down, 0, wreck.tilt * t);
                ConvoyArt.AnimateEnemy(wreck.view, wreck.phase, Mathf.Max(0, 1 - t * 6));
            }
            wrecks[i] = wreck;
        }
    }
    /// <summary>
    /// Registers a projectile for custom drawing and hides its MeshRenderer. Weapon 6 shots are
    /// sorted by their sideways heading and the latest Muzzle state: the leader gives Core for a
    /// slight rightward heading and Wing for wide headings. The next soldier gives Cinder for a
    /// narrow heading whose sign alternates with volley parity. Any other weapon 6 shot stays None
    /// and DrawPrism draws nothing for it.
    /// </summary>
    public static void Tracer(Transform shot, int weapon)
    {
        if (!active) return;
        var part = PrismPart.None;
        if (weapon == 6)
        {
            float lane = shot.forward.x;
            if (active.shooter == active.leader && lane > 0 && lane < .030f) part = PrismPart.Core;
            else if (active.shooter == active.leader && Mathf.Abs(lane) > .10625f) part = PrismPart.Wing;
            else if (active.squadSize > 1 && active.shooter == (active.leader + 1) % active.squadSize &&
                     lane * (active.volley % 2 == 0 ? 1 : -1) > .048f && Mathf.Abs(lane) < .072f) part = PrismPart.Cinder;
        }
        active.beams[shot] = new TracerView { weapon = weapon, part = part, born = active.clock };
        shot.GetComponent<MeshRenderer>().enabled = false;
    }
    /// <summary>
    /// Re-shows the projectile's own renderer only if it was registered here.
    /// </summary>
    public static void ClearTracer(Transform reused)
    {
        if (active && active.beams.Remove(reused)) reused.GetComponent<MeshRenderer>().enabled = true;
    }
    /// <summary>
    /// Appends a parallelogram centred on p whose full edges are x and y, with 0–1 corner UVs, the
    /// shape index in UV1 and two triangles in submesh 0.
    /// </summary>
    void Quad(Vector3 p, Vector3 x, Vector3 y, Color c, Shape shape)
    {
        int first = pos.Count;
        x *= .5f; y *= .5f;
        pos.Add(p - x - y); pos.Add(p + x - y); pos.Add(p + x + y); pos.Add(p - x + y);
        uv.Add(Vector2.zero); uv.Add(Vector2.right); uv.Add(Vector2.one); uv.Add(Vector2.up);
        Vector2 kind = new Vector2((int)shape, 0);
        for (int i = 0; i < 4; i++) { forms.Add(kind); tint.Add(c); }
        triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 1); triangles.Add(first);
        triangles.Add(first + 3); triangles.Add(first + 2);
    }
    /// <summary>
    /// Camera-facing ribbon from a to b: the width axis is perpendicular to both the segment and
    /// the view direction.
    /// </summary>
    void Segment(Vector3 a, Vector3 b, float width, Color color)
    {
        Vector3 along = b - a;
        Vector3 side = Vector3.Cross(along, lens.transform.forward).normalized;
        Quad((a + b) * .5f, side * width, along, color, Shape.Bolt);
    }
    /// <summary>
    /// Appends one flat-coloured triangle to the crystal submesh with its own three vertices.
    /// </summary>
    void Face(Vector3 a, Vector3 b, Vector3 c, Color color)
    {
        int first = pos.Count;
        pos.Add(a); pos.Add(b); pos.Add(c);
        uv.Add(Vector2.right); uv.Add(Vector2.up); uv.Add(Vector2.zero);
        for (int i = 0; i < 3; i++) { forms.Add(Vector2.zero); tint.Add(color); facets.Add(first + i); }
    }
    /// <summary>
    /// Builds a five-sided crystal around the forward axis: a ring at width, a nose 0.65·length
    /// ahead, a tail 0.57·length behind, and a ridge ring rotated 0.37 rad and pulled back
    /// 0.3·length. That makes 20 triangles, 60 vertices, with some faces scaled by 0.83 or 0.71 in
    /// colour (alpha included) for shading.
    /// </summary>
    void Crystal(Vector3 p, Vector3 forward, Vector3 right, float width, float length, float roll, Color color)
    {
        Vector3 up = Vector3.Cross(forward, right).normalized;
        Vector3 nose = p + forward * (.65f * length), tail = p - forward * (.57f * length);
        for (int i = 0; i < 5; i++)
        {
            float a = roll + i * Mathf.PI * 2 / 5, b = a + Mathf.PI * 2 / 5;
            Vector3 left = p + (right * Mathf.Cos(a) + up * Mathf.Sin(a)) * width;
            Vector3 centre = right * Mathf.Cos(a + .37f) + up * Mathf.Sin(a + .37f), next = right * Mathf.Cos(b + .37f) + up * Mathf.Sin(b + .37f);
            Vector3 ridgeL = p - forward * length * .3f + centre * (width * .69f), ridgeR = p - forward * length * .3f + next * (width * .69f);
            Vector3 right2 = p + (right * Mathf.Cos(b) + up * Mathf.Sin(b)) * width;
            Face(left, right2, nose, color);
            Face(left, ridgeL, ridgeR, color * .83f);
            Face(left, ridgeR, right2, color);
            Face(ridgeR, ridgeL, tail, color * .71f);
        }
    }
    /// <summary>
    /// Wing and Cinder parts draw a small crystal with a wake; the Core grows a spear-shaped wake
    /// at 30 units/s from 0.27 up to 2.3 (reached after about 0.068 s), plus a glow, a throbbing
    /// white crystal and a camera-facing flare.
    /// </summary>
    void DrawPrism(Transform t, TracerView trace)
    {
        if (trace.part == PrismPart.None) return;
        Vector3 forward = t.forward, right = t.right, p = t.position;
        // The birth time also sets the starting roll, so crystals born at different times do not
        // spin in step.
        float age = Mathf.Max(0, clock - trace.born), roll = age * 15 + trace.born * 2;
        if (trace.part != PrismPart.Core)
        {
            bool wing = trace.part == PrismPart.Wing;
            float width = wing ? .112f : .067f, length = wing ? .35f : .23f;
            Crystal(p, forward, right, width, length, roll, new Color(.67f, .83f, 1.1f));
            Quad(p - forward * length * .65f, right * width * 2, forward * length * 2, new Color(.11f, .34f, .62f, .53f), Shape.Wake);
            return;
        }
        float throb = 1 + .09f * Mathf.Sin(age * 25), spear = Mathf.Min(age * 30 + .27f, 2.3f), coreWidth = .36f * throb;
        Quad(p - forward * spear * .55f, right * .86f, forward * spear, new Color(.22f, .31f, 1.2f, .69f), Shape.Wake);
        Quad(p - forward * spear * .49f + right * .048f, right * .43f, forward * spear, new Color(.16f, .74f, 1.05f, .83f), Shape.Wake);
        Quad(p, right * 1.52f, forward * 1.91f, new Color(.13f, .38f, 1.18f, .41f), Shape.Glow);
        Crystal(p, forward, right, coreWidth, 1.12f, roll, Color.white);
        Vector3 flare = p + forward * .42f + Vector3.up * .12f;
        Quad(flare, lens.transform.right * .33f, lens.transform.up * .33f, new Color(.66f, .89f, 1.06f), Shape.Flash);
    }
    void DrawTracer(Transform t, TracerView trace)
    {
        int weapon = trace.weapon;
        if (weapon == 6) { DrawPrism(t, trace); return; }
        Vector3 p = t.position, forward = t.forward, right = t.right;
        // across measures how much the shot heads sideways; phase mixes the clock with depth so
        // neighbouring shots wiggle out of step.
        float across = Mathf.Abs(forward.x), phase = clock * 19 + p.z * .72f;
        if (weapon == 7)
        {
            Quad(p - forward * .39f, right * .54f, forward * 1.35f, Hue(weapon), Shape.Wake);
            Quad(p, lens.transform.right * .68f, lens.transform.up * .68f, new Color(1.1f, .27f, .072f), Shape.Ring);
            Quad(p, lens.transform.right * .4f, lens.transform.up * .4f, new Color(1.25f, .76f, .27f), Shape.Glow);
        }
        else if (weapon == 8)
        {
            Vector3 pivot = p - forward, bend = pivot + forward * .42f + right * Mathf.Sin(phase) * .17f;
            Segment(pivot, bend, .14f, Hue(weapon)); Segment(bend, p, .16f, Hue(weapon));
            Quad(p, right * .4f, forward * .42f, new Color(.84f, 1.15f, .34f), Shape.Flash);
        }
        else if (weapon == 9)
        {
            Quad(p, right * .76f, forward * .76f, Hue(weapon), Shape.Ring);
            for (int i = 0; i < 3; i++)
            {
                float a = phase + i * 2 * Mathf.PI / 3;
                Vector3 x = right * Mathf.Cos(a) + forward * Mathf.Sin(a), y = right * Mathf.Cos(a + .48f) + forward * Mathf.Sin(a + .48f);
                Segment(p + x * .1f, p + y * .41f, .14f, new Color(1.14f, .4f, .69f));
            }
            Quad(p - forward * .39f, right * .33f, forward * .88f, Hue(weapon), Shape.Wake);
        }
        else
        {
            bool spark = weapon == 3;
            // Weapon 3 flying nearly straight draws a long zigzag in alternating hues; angled
            // shots and weapons 1 and 4 draw a short bolt with a shard head.
            if (spark && across < .035f)
            {
                Segment(p - forward * 1.72f, p + forward * .42f, .17f, Hue(2));
                Vector3 last = p - forward * 1.65f;
                for (int s = 1; s <= 6; s++)
                {
                    float u = s / 6f;
                    Vector3 next = p + forward * Mathf.Lerp(-1.65f, .43f, u) + right * Mathf.Sin(phase + u * 10) * .18f * Mathf.Sin(u * Mathf.PI);
                    Segment(last, next, .115f, s % 2 == 0 ? Hue(3) : Hue(2));
                    last = next;
                }
                Quad(p + forward * .28f, right * .44f, forward * .55f, Hue(1), Shape.Flash);
            }
            else if (across > .035f || weapon == 1 || weapon == 4)
            {
                Color bolt = spark ? (across < .21f ? Hue(1) : Hue(2)) : Hue(1);
                Quad(p - forward * .24f, right * .23f, forward * .92f, bolt, Shape.Bolt);
                Quad(p + forward * .02f, right * .22f, forward * .41f, bolt, Shape.Shard);
            }
            else
            {
                // Straight shots of weapons 2 and 5 get a 2.36-long beam with a glowing head,
                // other straight shots a 1.04-long one; weapon 5 adds a thin side streak.
                bool rail = weapon == 2 || weapon == 5; float r = rail ? 2.36f : 1.04f;
                Quad(p - forward * r * .26f, right * (rail ? .25f : .19f), forward * r, Hue(weapon), Shape.Bolt);
                if (rail)
                {
                    Quad(p + forward * .19f, right * .42f, forward * .31f, Hue(weapon), Shape.Glow);
                    if (weapon == 5) Segment(p - forward * .93f - right * .11f, p + forward * .17f - right * .08f, .095f, Hue(2));
                }
            }
        }
    }
    /// <summary>
    /// Per-frame driver: it picks the step, applies clear, rebuilds every vertex buffer from
    /// scratch and uploads the mesh. Wrecks are advanced before the buffers are reset because they
    /// only queue puffs and lights.
    /// </summary>
    void LateUpdate()
    {
        if (!lens) return;
        bool resolving = run && run.Phase == RunPhase.Playing, held = run && run.Phase == RunPhase.Paused;
        // Large frame gaps are capped at 0.065 s so effects do not jump; outside Playing the step
        // is zero, freezing all motion.
        float dt = resolving ? Mathf.Min(.065f, Time.deltaTime) : 0; clock += dt;
        // clear requires a run that is neither Playing nor Paused; without any run nothing is
        // cleared.
        bool clear = run && !resolving && !held; AnimateWrecks(dt, clear); if (clear) { arcs.Clear(); dust.Clear(); }
        pos.Clear(); uv.Clear(); tint.Clear(); forms.Clear(); triangles.Clear(); facets.Clear();
        DrawEventTransitions(dt, clear);
        // Registered shots that are destroyed or inactive are skipped but stay registered.
        DrawLinks(dt); foreach (var beam in beams) { Transform shot = beam.Key; if (shot && shot.gameObject.activeInHierarchy) DrawTracer(shot, beam.Value); }
        for (int i = dust.Count - 1; i >= 0; i--)
        {
            Fleck f = dust[i]; f.age += dt;
            if (f.age >= f.life) { dust[i] = dust[dust.Count - 1]; dust.RemoveAt(dust.Count - 1); continue; }
            // Only airborne bolts and crystals fall, at 7.4 units/s²; glows, rings, shocks,
            // flashes and ground flecks keep their initial velocity.
            f.p += f.velocity * dt; if (!f.ground && (f.shape == Shape.Bolt || f.shape == Shape.Crystal)) f.velocity += Vector3.down * (7.4f * dt);
            dust[i] = f; float t = f.age / f.life;
            if (f.shape == Shape.Crystal)
            {
                Vector3 dir = f.velocity.normalized, side = Vector3.Cross(dir, lens.transform.forward).normalized;
                float shrink = 1 - t * t; Crystal(f.p, dir, side, f.width * shrink * .5f, f.length * shrink, clock * 10 + f.life * 18, f.color);
            }
            else
            {
                // Rings and shocks expand from 0.22 to 1.35 of their size with √t, fast at first;
                // every other shape shrinks from 1 to 0.58.
                float growth = f.shape == Shape.Ring || f.shape == Shape.Shock ? .22f + Mathf.Sqrt(t) * 1.13f : Mathf.Lerp(1, .58f, t);
                Color color = f.color; color.a = (1 - t) * (f.shape == Shape.Ring ? .73f : 1);
                Vector3 cross = f.ground ? Vector3.right : lens.transform.right, plane = f.ground ? Vector3.forward : lens.transform.up;
                // Airborne bolts stretch along their velocity with their width across the view;
                // other airborne flecks face the camera and ground flecks lie in the XZ plane.
                if (f.shape == Shape.Bolt && !f.ground) { plane = f.velocity.normalized; cross = Vector3.Cross(plane, lens.transform.forward).normalized; }
                Quad(f.p, cross * (f.width * growth), plane * (f.length * growth), color, f.shape);
            }
        }
        mesh.Clear(false); mesh.SetVertices(pos); mesh.SetColors(tint); mesh.SetUVs(0, uv); mesh.SetUVs(1, forms);
        // Triangles are set without computing bounds and a fixed box is assigned instead, so
        // culling always uses that box.
        mesh.subMeshCount = 2; mesh.SetTriangles(triangles, 0, false); mesh.SetTriangles(facets, 1, false); mesh.bounds = new Bounds(new Vector3(0, 3, 15), new Vector3(70, 30, 95));
    }
}
