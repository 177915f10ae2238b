/*
 * Keeps a fixed pool of particles sized from settings loaded at construction; LoadContent must run
 * before Draw so the device, effect, texture and vertex arrays exist. AddParticle claims a free
 * slot, or overwrites one when none is free, and fills it with randomised values from the
 * settings. Update ages, retires and moves active particles on the CPU, and Draw rebuilds four
 * vertices per active particle and issues one indexed draw per effect pass. Subclasses choose how
 * a quad is centred and stretched by overriding Orient.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Particle3D
{
    /// <summary>
    /// A pool of particles spawned, aged, moved and retired on the CPU and drawn as quads
    /// (camera facing, or turned about their Direction) with the effect and texture the settings name.
    /// </summary>
    public abstract class ParticleSystem : IBaseParticle
    {
        /// <summary>
        /// One generator shared by every system and by emitters that use it.
        /// </summary>
        protected internal static Random random = new Random();

        protected ParticleSettings settings;
        protected Particle[] particles;
        /// <summary>
        /// The default depth state reads depth without writing it, so particles do not hide each
        /// other by depth.
        /// </summary>
        protected DepthStencilState depth = DepthStencilState.DepthRead;
        protected Vector2 scale = Vector2.One;
        /// <summary>
        /// Sprite sheet layout; 1 by 1 turns animation off in Draw.
        /// </summary>
        protected int xFrames = 1, yFrames = 1;
        protected float frameRate;
        /// <summary>
        /// time is the system clock in seconds, advanced by Update; birth times and animation
        /// frames are measured against it.
        /// </summary>
        protected float time, lastElapsed;
        /// <summary>
        /// Slot where the next search for a free particle starts.
        /// </summary>
        int next;

        GraphicsDevice device;
        Effect effect;
        Texture2D texture;
        BillboardVertex[] vertices;
        short[] indices;

        protected ParticleSystem(ContentManager content, string settingsName)
        {
            settings = content.Load<ParticleSettings>(settingsName);
            particles = new Particle[settings.MaxParticles];
        }

        public abstract int ParticleType { get; }

        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            device = graphics;
            texture = content.Load<Texture2D>(settings.TextureName);
            effect = content.Load<Effect>(settings.EffectName);
            // Four vertices and six indices a slot, built once; they stay valid because Draw packs
            // active particles from slot 0 up.
            vertices = new BillboardVertex[particles.Length * 4];
            indices = new short[particles.Length * 6];
            for (int i = 0; i < particles.Length; i++)
            {
                // Each quad is the triangles (0,1,2) and (2,1,3), matching the corner order Draw
                // writes: top left, top right, bottom left, bottom right. Vertex numbers must fit
                // in a short, which holds for pools of up to 8192 particles.
                indices[i * 6] = (short)(i * 4);
                indices[i * 6 + 1] = (short)(i * 4 + 1);
                indices[i * 6 + 2] = (short)(i * 4 + 2);
                indices[i * 6 + 3] = (short)(i * 4 + 2);
                indices[i * 6 + 4] = (short)(i * 4 + 1);
                indices[i * 6 + 5] = (short)(i * 4 + 3);
            }
        }

        public int AddParticle(Vector3 position, Vector3 velocity, Vector3 acceleration)
        {
            // A random angle scatters the horizontal speed in all directions.
            return AddParticle(position, velocity, acceleration, (float)random.NextDouble() * MathHelper.TwoPi);
        }

        /// <summary>Adds a particle whose random horizontal speed points along angle; returns its index.</summary>
        public int AddParticle(Vector3 position, Vector3 velocity, Vector3 acceleration, float angle)
        {
            int index = next;
            // Searches round-robin from next for an inactive slot. Example: 4 slots, next 2, slots
            // 2 and 3 active, slot 0 free: index 0, and next becomes 1. With no free slot, slot
            // next is overwritten.
            for (int n = 0; n < particles.Length; n++)
            {
                int i = (next + n) % particles.Length;
                if (!particles[i].Active)
                {
                    index = i;
                    break;
                }
            }
            next = (index + 1) % particles.Length;

            ref Particle p = ref particles[index];
            p.Active = true;
            p.Immortal = false;
            p.Age = 0;
            p.BirthTime = time;
            // Duration grows by up to DurationRandomness times itself.
            p.Duration = settings.Duration * (1 + settings.DurationRandomness * (float)random.NextDouble());
            // Anchor starts at the position, so a plain particle has no span.
            p.Position = p.Anchor = position;
            // Emitter velocity scaled by its sensitivity, plus a random horizontal speed along
            // angle, plus a random upward speed.
            p.Velocity = velocity * settings.EmitterVelocitySensitivity
                + new Vector3((float)Math.Cos(angle), 0, (float)Math.Sin(angle)) * Lerp(settings.MinHorizontalVelocity, settings.MaxHorizontalVelocity)
                + Vector3.Up * Lerp(settings.MinVerticalVelocity, settings.MaxVerticalVelocity);
            p.Acceleration = acceleration;
            p.Direction = Vector3.Zero;
            p.Color = Color.Lerp(settings.MinColor, settings.MaxColor, (float)random.NextDouble());
            p.Rotation = 0;
            p.RotateSpeed = Lerp(settings.MinRotateSpeed, settings.MaxRotateSpeed);
            p.StartSize = Lerp(settings.MinStartSize, settings.MaxStartSize);
            p.EndSize = Lerp(settings.MinEndSize, settings.MaxEndSize);
            return index;
        }

        static float Lerp(float min, float max)
        {
            // Uniform random value between min and max.
            return MathHelper.Lerp(min, max, (float)random.NextDouble());
        }

        public bool CheckAge(int index)
        {
            // A slot reused by AddParticle reports true for its new particle as well.
            return particles[index].Active;
        }

        public void UpdateAge(int index)
        {
            // Restarting at zero gives the particle another full Duration from now.
            particles[index].Age = 0;
        }

        public void UpdatePosition(int index, Vector3 position, Vector3 direction)
        {
            particles[index].Position = position;
            particles[index].Direction = direction;
        }

        internal void Retire(int index)
        {
            particles[index].Active = false;
        }

        public void Update(TimeSpan elapsedGameTime)
        {
            float elapsed = (float)elapsedGameTime.TotalSeconds;
            time += elapsed;
            lastElapsed = elapsed;
            for (int i = 0; i < particles.Length; i++)
            {
                ref Particle p = ref particles[i];
                if (!p.Active)
                    continue;
                // Immortal particles skip aging but still move.
                if (!p.Immortal)
                {
                    p.Age += elapsed;
                    // Retired on the update its age reaches Duration, without moving that update.
                    if (p.Age >= p.Duration)
                    {
                        p.Active = false;
                        continue;
                    }
                }
                // Velocity is updated before position, so this update's acceleration already moves
                // the particle.
                p.Velocity += (settings.Gravity + p.Acceleration) * elapsed;
                p.Position += p.Velocity * elapsed;
                // Anchor moves with the same velocity, keeping a span's length.
                p.Anchor += p.Velocity * elapsed;
                p.Rotation += p.RotateSpeed * elapsed;
            }
        }

        /// <summary>Centre, stretch axis (zero: facing the camera) and height of a particle's quad.</summary>
        protected virtual void Orient(ref Particle p, float size, out Vector3 center, out Vector3 axis, out float height)
        {
            // A zero Direction leaves the axis zero, so Draw faces the quad to the camera.
            center = p.Position;
            axis = p.Direction;
            height = size * scale.Y;
        }

        public void Draw(GameTime gameTime, Vector3 cameraPosition, Matrix view, Matrix projection)
        {
            // The columns of the view matrix's rotation give the camera's right and up in world
            // space.
            Vector3 cameraRight = new Vector3(view.M11, view.M21, view.M31);
            Vector3 cameraUp = new Vector3(view.M12, view.M22, view.M32);
            int count = 0;
            for (int i = 0; i < particles.Length; i++)
            {
                ref Particle p = ref particles[i];
                if (!p.Active)
                    continue;
                // Age as a fraction of Duration, clamped at 1; it drives both size and fade.
                float age = Math.Min(p.Age / p.Duration, 1);
                float size = MathHelper.Lerp(p.StartSize, p.EndSize, age);
                Orient(ref p, size, out Vector3 center, out Vector3 axis, out float height);

                Vector3 right, up;
                if (axis == Vector3.Zero)
                {
                    // Camera-facing quad, spun in the screen plane by Rotation.
                    float cos = (float)Math.Cos(p.Rotation), sin = (float)Math.Sin(p.Rotation);
                    right = cameraRight * cos + cameraUp * sin;
                    up = cameraUp * cos - cameraRight * sin;
                }
                else
                {
                    // Stretched quad: up follows the axis and right is perpendicular to it and to
                    // the direction to the camera; with the camera on the axis line the cross
                    // product is zero and the camera's right is used.
                    up = Vector3.Normalize(axis);
                    right = Vector3.Cross(up, cameraPosition - center);
                    right = right == Vector3.Zero ? cameraRight : Vector3.Normalize(right);
                }
                Vector3 w = right * size * scale.X / 2, h = up * height / 2;

                // Frame from time since birth, wrapped over the sheet. Example: 4 by 2 frames at
                // 10 a second, 1.25 s old: frame 12 % 8 = 4, at u 0, v 0.5.
                int frame = xFrames * yFrames > 1 ? (int)((time - p.BirthTime) * frameRate) % (xFrames * yFrames) : 0;
                float u = (float)(frame % xFrames) / xFrames, v = (float)(frame / xFrames) / yFrames;
                float du = 1f / xFrames, dv = 1f / yFrames;

                // Active particles are packed from vertex 0, so only the first count quads are
                // drawn.
                int k = count * 4;
                SetVertex(k, ref p, center - w + h, new Vector2(u, v), up, size, frame, age);
                SetVertex(k + 1, ref p, center + w + h, new Vector2(u + du, v), up, size, frame, age);
                SetVertex(k + 2, ref p, center - w - h, new Vector2(u, v + dv), up, size, frame, age);
                SetVertex(k + 3, ref p, center + w - h, new Vector2(u + du, v + dv), up, size, frame, age);
                count++;
            }
            if (count == 0)
                return;

            device.BlendState = settings.AdditiveBlend ? BlendState.Additive : BlendState.NonPremultiplied;
            device.DepthStencilState = depth;
            // The effect must declare these three parameters.
            effect.Parameters["View"].SetValue(view);
            effect.Parameters["Projection"].SetValue(projection);
            effect.Parameters["particleTexture"].SetValue(texture);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // count quads: count*4 vertices and count*2 triangles.
                device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, vertices, 0, count * 4, indices, 0, count * 2);
            }
        }

        void SetVertex(int k, ref Particle p, Vector3 position, Vector2 textureCoordinate, Vector3 normal, float size, int frame, float age)
        {
            vertices[k].Position = position;
            vertices[k].TextureCoordinate = textureCoordinate;
            vertices[k].Normal = normal;
            vertices[k].Color = p.Color;
            // Fades linearly from opaque at birth to transparent at the end of Duration.
            vertices[k].AlphaValue = 1 - age;
            vertices[k].Time = p.BirthTime;
            vertices[k].SpriteSize = size;
            vertices[k].Rotation = p.Rotation;
            vertices[k].Frame = frame;
        }
    }
}
