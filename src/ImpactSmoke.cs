/*
 * Spawns short smoke and debris bursts at hit points on request. Awake builds two child particle
 * systems, a vapor plume and a debris emitter pulled by gravity. Each gets its own material made
 * from the same shader, and both are left playing with emission off. EmitImpact and EmitDeckImpact
 * fill one EmitParams per fragment and emit it to the plume. They then overwrite velocity, size,
 * lifetime and color on the same struct for debris, which EmitImpact does only on fatal hits.
 * OnDestroy frees the runtime materials.
 */
using UnityEngine;

public sealed class ImpactSmoke : MonoBehaviour
{
    ParticleSystem plume, debris;
    Material vapor, metal;
    float lastSmall;

    void Awake()
    {
        vapor = new Material(Resources.Load<Shader>("ImpactVapor"));
        metal = new Material(Resources.Load<Shader>("ImpactVapor"));
        metal.SetFloat("_Shards", 1f);
        // Both materials must exist before these calls, because Emitter compares its argument with
        // metal to choose gravity and the size curve.
        plume = Emitter("Condensation", vapor);
        debris = Emitter("Éclats", metal);
    }

    ParticleSystem Emitter(string name, Material material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var particles = go.AddComponent<ParticleSystem>();
        // Configured while stopped and cleared; the Play at the end starts a simulation that stays
        // empty until Emit is called.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main;
        main.loop = true;
        main.playOnAwake = false;
        main.startLifetime = 0.47f;
        main.maxParticles = 320;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startSpeed = 0f;
        main.gravityModifier = material == metal ? 0.48f : 0f;
        var emission = particles.emission;
        // Emission and shape are off, so the only particles are those passed to Emit, at exactly
        // the given positions and velocities.
        emission.enabled = false;
        var shape = particles.shape;
        shape.enabled = false;
        var output = go.GetComponent<ParticleSystemRenderer>();
        output.sharedMaterial = material;
        output.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        output.receiveShadows = false;
        output.sortingFudge = 1f;
        var fade = particles.colorOverLifetime;
        fade.enabled = true;
        var gradient = new Gradient();
        // Alpha multiplier: .75 at birth, .7 at 48% of life, then fading to 0; the white keys
        // leave each particle's start color as emitted.
        gradient.SetKeys(
            new[] {new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)},
            new[] {new GradientAlphaKey(.75f, 0f), new GradientAlphaKey(.7f, .48f), new GradientAlphaKey(0f, 1f)});
        fade.color = gradient;
        var scale = particles.sizeOverLifetime;
        scale.enabled = true;
        // Size multiplier over life: debris shrinks from 1 to .42, while the plume grows from .4
        // to 1.45.
        scale.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0, material == metal ? 1f : .4f, 1, material == metal ? .42f : 1.45f));
        particles.Play();
        return particles;
    }

    public void EmitImpact(Vector3 p, bool heavy, int weapon, Vector3 incoming, bool fatal)
    {
        // Any impact that is not both heavy and fatal is dropped within .075 s of the last
        // accepted one; heavy fatal impacts always pass and never reset the timer.
        if (!(heavy && fatal) && Time.time - lastSmall < .075f) return;
        if (!(heavy && fatal)) lastSmall = Time.time;
        bool prism = weapon == 6;
        // 9 fragments for heavy fatal, 4 for light fatal, 2 otherwise.
        int fragments = fatal ? (heavy ? 9 : 4) : 2;
        Vector3 side = Vector3.Cross(Vector3.up, incoming).normalized;
        for (int i = 0; i < fragments; i++)
        {
            // Each fragment advances the angle by 2.39996 rad, offset by the hit's x; at p.x = 0,
            // fragment 1 gets cos ≈ -.74 and sin ≈ .68, so it leans to the other side and up.
            float angle = i * 2.39996f + p.x * .72f;
            Vector3 d = side * Mathf.Cos(angle) + Vector3.up * (.4f + Mathf.Sin(angle) * .58f) -
                        incoming * (.42f + .08f * (i % 4));
            var particle = new ParticleSystem.EmitParams
            {
                position = p + d * (fatal ? .13f : .055f),
                velocity = d * (fatal ? (heavy ? 1.47f : .91f) : .61f),
                startColor = prism ? (i % 2 == 0 ? new Color(.14f,.22f,.33f,.71f) : new Color(.34f,.45f,.48f,.59f))
                                    : (i % 3 == 0 ? new Color(.43f,.39f,.32f,.64f) : new Color(.14f,.16f,.18f,.67f)),
                startSize = fatal ? (heavy ? 1.48f : .8f) : .46f,
                startLifetime = fatal ? (heavy ? .58f : .4f) : .21f,
                rotation = i * 37 + p.z * 8
            };
            plume.Emit(particle, 1);
            if (fatal)
            {
                // Debris keeps the plume's position and rotation; these three-argument colors have
                // alpha 1.
                particle.velocity = d * (heavy ? 5.8f : 3.6f) + Vector3.up * (.9f + (i % 3) * .52f);
                particle.startLifetime = heavy ? .49f : .35f;
                particle.startSize = (heavy ? .25f : .14f) * (1 + (i % 3) * .1f);
                particle.startColor = i % 2 == 0 ? new Color(.38f,.19f,.095f) : new Color(.1f,.14f,.17f);
                debris.Emit(particle, 1);
            }
        }
    }

    public void EmitDeckImpact(Vector3 at)
    {
        for (int i = 0; i < 15; i++)
        {
            float angle = 2.39996f * i;
            Vector3 side = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
            var particle = new ParticleSystem.EmitParams
            {
                position = at + side * (.55f + .11f * (i % 4)),
                velocity = side * (2.1f + .41f * (i % 4)) + Vector3.up * (.35f + .2f * (i % 3)),
                startColor = i % 3 == 0 ? new Color(.4f,.38f,.31f,.68f) : new Color(.22f,.24f,.24f,.71f),
                startSize = 1.07f + .24f * (i % 3),
                startLifetime = .57f + .09f * (i % 5),
                rotation = angle * Mathf.Rad2Deg
            };
            plume.Emit(particle, 1);
            // Added to the plume velocity, so debris keeps the outward push and rises faster.
            particle.velocity += Vector3.up * (1.4f + .65f * (i % 4));
            particle.startColor = i % 3 == 0 ? new Color(.61f,.39f,.21f) : new Color(.19f,.22f,.24f);
            particle.startSize = .2f + .055f * (i % 3);
            particle.startLifetime = .48f;
            debris.Emit(particle, 1);
        }
    }

    void OnDestroy()
    {
        // Materials from new Material are not freed with the GameObject, unlike the child
        // emitters.
        if (vapor) Destroy(vapor);
        if (metal) Destroy(metal);
    }
}
