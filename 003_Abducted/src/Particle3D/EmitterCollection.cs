/*
 * Runs every emitter in the list with the same position, velocity and acceleration. AddParticles
 * emits all of a non-continuous emitter's particles at once and the first ParticlesPerFrame of a
 * continuous one, keeping the rest as a pending Emission; Update must be called each frame to
 * continue those by ParticlesPerFrame a call until each total is out. UpdatePosition and UpdateAge
 * pass each emitter's returned index on to its own particle system.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Particle3D
{
    /// <summary>
    /// Emitters fired together. An emission starts at once; what a continuous emitter has left
    /// comes out over the next updates. Index arrays hold one particle index per emitter.
    /// </summary>
    public class EmitterCollection : List<ParticleEmitter>
    {
        /// <summary>
        /// Progress of one emission; Emitted counts particles already spawned.
        /// </summary>
        struct Emission
        {
            public ParticleEmitter Emitter;
            public TimeSpan Elapsed;
            public Vector3 Position, Velocity, Acceleration;
            public int Emitted, Total;
        }

        List<Emission> pending = new List<Emission>();

        public EmitterCollection(params ParticleEmitter[] emitters)
            : base(emitters)
        {
        }

        public void AddParticles(TimeSpan elapsed, Vector3 position, Vector3 velocity, Vector3 acceleration = default(Vector3), int[] indices = null)
        {
            for (int i = 0; i < Count; i++)
            {
                Emission emission = new Emission { Emitter = this[i], Elapsed = elapsed, Position = position, Velocity = velocity, Acceleration = acceleration };
                emission.Total = this[i].Total(elapsed);
                // Example: a continuous emitter with NumParticles 10 and ParticlesPerFrame 3
                // spawns 3 here, then 3, 3 and 1 over the next three updates.
                int index = Emit(ref emission, this[i].Continuous ? this[i].ParticlesPerFrame : emission.Total);
                // Receives the first particle each emitter spawned, or -1 when it spawned none;
                // needs at least Count entries.
                if (indices != null)
                    indices[i] = index;
                if (emission.Emitted < emission.Total)
                    pending.Add(emission);
            }
        }

        /// <summary>Fires from the transform's position along its forward direction, backward when flipped.</summary>
        public void AddParticles(Matrix transform, bool flip)
        {
            AddParticles(TimeSpan.Zero, transform.Translation, flip ? transform.Backward : transform.Forward, Vector3.Zero);
        }

        int Emit(ref Emission emission, int count)
        {
            int first = -1;
            for (int n = 0; n < count && emission.Emitted < emission.Total; n++, emission.Emitted++)
            {
                int index = emission.Emitter.Emit(emission.Elapsed, emission.Emitted, emission.Total, emission.Position, emission.Velocity, emission.Acceleration);
                if (first < 0)
                    first = index;
            }
            return first;
        }

        public void Update(TimeSpan elapsedGameTime)
        {
            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                // Emission is a struct: the copy is advanced and then written back.
                Emission emission = pending[i];
                Emit(ref emission, emission.Emitter.ParticlesPerFrame);
                if (emission.Emitted < emission.Total)
                    pending[i] = emission;
                else
                    pending.RemoveAt(i);
            }
        }

        /// <summary>
        /// Hides List.Clear to drop pending emissions too; a call through a List reference reaches
        /// only the base.
        /// </summary>
        public new void Clear()
        {
            base.Clear();
            pending.Clear();
        }

        public void UpdatePosition(int[] indices, Vector3 position, Vector3 direction)
        {
            for (int i = 0; i < Count; i++)
                this[i].particleSystem.UpdatePosition(indices[i], position, direction);
        }

        public void UpdateAge(int[] indices)
        {
            for (int i = 0; i < Count; i++)
                this[i].particleSystem.UpdateAge(indices[i]);
        }
    }
}
