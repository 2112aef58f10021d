/*
 * Rescales the particle systems under an effect root about a world-space center, by a relative
 * factor. Capture snapshots each owned system's live particles together with the matrix of its
 * simulation space. When a system's scaling mode is not Hierarchy, Resize scales its module
 * settings. It then maps each snapshot particle to world space through the snapshot's stored matrix and
 * scales its position about the center and its velocity. Finally it writes each particle back
 * through the current space. Each call multiplies the current values, so repeated calls compound.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class EffectRadiusParticles
    {
        internal sealed class State
        {
            internal ParticleSystem System;
            internal Matrix4x4 Space;
            internal ParticleSystem.Particle[] Particles;
        }

        internal static List<State> Capture(GameObject root)
        {
            List<State> systems = new List<State>();
            foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!EffectRadiusVisuals.Owned(root.transform, system.transform)) continue;
                // Sized to the particle count at capture time; this array is what Resize later
                // writes back.
                ParticleSystem.Particle[] particles = new ParticleSystem.Particle[system.particleCount];
                system.GetParticles(particles);
                systems.Add(new State { System = system, Space = Space(system), Particles = particles });
            }
            return systems;
        }

        private static Matrix4x4 Space(ParticleSystem system)
        {
            ParticleSystem.MainModule main = system.main;
            // World simulation keeps positions in world space. A custom space without a transform
            // falls through to the system's own transform.
            if (main.simulationSpace == ParticleSystemSimulationSpace.World) return Matrix4x4.identity;
            if (main.simulationSpace == ParticleSystemSimulationSpace.Custom && main.customSimulationSpace != null)
                return main.customSimulationSpace.localToWorldMatrix;
            return system.transform.localToWorldMatrix;
        }

        internal static void Resize(List<State> systems, Vector3 center, float factor)
        {
            foreach (State state in systems)
            {
                ParticleSystem system = state.System;
                if (system == null) continue;
                ParticleSystem.MainModule main = system.main;
                // With Hierarchy scaling, the transform scale already resizes the system, so
                // module values are scaled only in the other modes.
                bool scaled = main.scalingMode != ParticleSystemScalingMode.Hierarchy;
                if (scaled)
                {
                    // Unity module structs write through to their system, so assigning to these
                    // local copies changes the system itself.
                    main.startSizeX = Scale(main.startSizeX, factor);
                    if (main.startSize3D)
                    {
                        main.startSizeY = Scale(main.startSizeY, factor);
                        main.startSizeZ = Scale(main.startSizeZ, factor);
                    }
                    main.startSpeed = Scale(main.startSpeed, factor);
                    main.gravityModifier = Scale(main.gravityModifier, factor);
                    ParticleSystem.ShapeModule shape = system.shape;
                    shape.scale *= factor;
                    shape.position *= factor;
                    ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
                    velocity.x = Scale(velocity.x, factor);
                    velocity.y = Scale(velocity.y, factor);
                    velocity.z = Scale(velocity.z, factor);
                    velocity.radial = Scale(velocity.radial, factor);
                    velocity.orbitalOffsetX = Scale(velocity.orbitalOffsetX, factor);
                    velocity.orbitalOffsetY = Scale(velocity.orbitalOffsetY, factor);
                    velocity.orbitalOffsetZ = Scale(velocity.orbitalOffsetZ, factor);
                    ParticleSystem.ForceOverLifetimeModule force = system.forceOverLifetime;
                    force.x = Scale(force.x, factor);
                    force.y = Scale(force.y, factor);
                    force.z = Scale(force.z, factor);
                    ParticleSystem.LimitVelocityOverLifetimeModule limit = system.limitVelocityOverLifetime;
                    if (limit.separateAxes)
                    {
                        limit.limitX = Scale(limit.limitX, factor);
                        limit.limitY = Scale(limit.limitY, factor);
                        limit.limitZ = Scale(limit.limitZ, factor);
                    }
                    else limit.limit = Scale(limit.limit, factor);
                    ParticleSystem.NoiseModule noise = system.noise;
                    // strengthX is always scaled because it is the single strength when the axes
                    // are not separate.
                    noise.strengthX = Scale(noise.strengthX, factor);
                    if (noise.separateAxes)
                    {
                        noise.strengthY = Scale(noise.strengthY, factor);
                        noise.strengthZ = Scale(noise.strengthZ, factor);
                    }
                    ParticleSystem.TrailModule trails = system.trails;
                    // When particle size drives trail width, the scaled sizes already widen the
                    // trails, so the width curve is scaled only otherwise.
                    if (!trails.sizeAffectsWidth) trails.widthOverTrail = Scale(trails.widthOverTrail, factor);
                }
                // Particles are mapped back through the system's current space, which may have
                // moved or scaled since capture.
                Matrix4x4 inverse = Space(system).inverse;
                for (int i = 0; i < state.Particles.Length; i++)
                {
                    ParticleSystem.Particle particle = state.Particles[i];
                    Vector3 world = state.Space.MultiplyPoint3x4(particle.position);
                    // Scales the world position about the center. A particle 3 units from the
                    // center ends 6 units away with a factor of 2, in the same direction.
                    particle.position = inverse.MultiplyPoint3x4(center + (world - center) * factor);
                    particle.velocity = inverse.MultiplyVector(state.Space.MultiplyVector(particle.velocity) * factor);
                    if (scaled)
                    {
                        // Only the start size field in use is scaled, matching the startSize3D
                        // setting.
                        if (main.startSize3D) particle.startSize3D *= factor;
                        else particle.startSize *= factor;
                    }
                    state.Particles[i] = particle;
                }
                // Replaces the live particles with the scaled snapshot. The snapshot array is
                // updated in place, so later calls start from these values.
                system.SetParticles(state.Particles, state.Particles.Length);
                state.Space = Space(system);
            }
        }

        private static ParticleSystem.MinMaxCurve Scale(ParticleSystem.MinMaxCurve curve, float factor)
        {
            // Constant modes are multiplied directly, and curve modes scale through
            // curveMultiplier. For example, TwoConstants of 1 to 3 with a factor of 2 become 2 to
            // 6.
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant: curve.constant *= factor; break;
                case ParticleSystemCurveMode.TwoConstants:
                    curve.constantMin *= factor; curve.constantMax *= factor; break;
                default: curve.curveMultiplier *= factor; break;
            }
            return curve;
        }
    }
}
