/*
 * Collects the lights submitted during a frame into a fixed-size static buffer and turns them into
 * a separate "current" set for drawing. Lights are queued through AddLight. UpdateLights copies
 * the buffer into currentLights, records the count and clears the pending count, and DrawLights
 * then works from that current count. All of this state is static, so it is shared by every
 * DeferredLight instance, and the calls are meant to run in the order add, update, draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System;

namespace Abducted
{
    class DeferredLight
    {
        /// <summary>
        /// Capacity of both light buffers; once 30 lights are queued in a frame, AddLight drops any
        /// further ones without reporting it.
        /// </summary>
        const int MaxLights = 30;
        static int currentLightCount;
        static int newLightCount;
        static DeferredLight[] newLights = new DeferredLight[MaxLights];
        static DeferredLight[] currentLights = new DeferredLight[MaxLights];
        
        /// <summary>
        /// Clears only the pending count; the current set stays as it is until UpdateLights runs.
        /// </summary>
        public static void ResetLights()
        {
            newLightCount = 0;
        }

        public static void AddLight(DeferredLight light)
        {
            if (newLightCount < newLights.Length)
            {
                newLights[newLightCount++] = light;
            }
        }

        /// <summary>
        /// Copies the whole array, including entries past newLightCount, but only the first
        /// currentLightCount entries are read afterwards. Resetting newLightCount here means the
        /// next frame starts with an empty queue even if ResetLights is not called.
        /// </summary>
        public static void UpdateLights()
        {
            newLights.CopyTo(currentLights, 0);
            currentLightCount = newLightCount;
            newLightCount = 0;
        }

        public static void DrawLights(DeferredRenderer renderer, GameTime gameTime, Camera camera)
        {
            if (currentLightCount > 0)
            {
                DrawInstancedPointLight(currentLightCount);
            }

            for (int i = 0; i < currentLightCount; i++)
            {
                if (currentLights[i].type != LightType.Directional)
                    continue;
                // The light's falloff serves as the radius of the culling sphere.
                if (camera.Frustum.Intersects(new BoundingSphere(currentLights[i].position, currentLights[i].falloff)))
                {
                    // The single direction value is used as yaw, with a fixed pitch of π/8 (22.5
                    // degrees) and no roll.
                    Quaternion q = Quaternion.CreateFromYawPitchRoll(currentLights[i].direction, (float)Math.PI / 8, 0);
                    Vector3 v = Vector3.Transform(Vector3.Backward, q);
                    v.Normalize();
                }
                else
                {
                    continue;
                }
            }

        }

        /// <summary>
        /// Starts with room for MaxLights and is replaced by a larger array when a call needs more.
        /// </summary>
        static Matrix[] instanceLocations = new Matrix[MaxLights];

        public static void DrawInstancedPointLight(int count)
        {
            int instanceCount = 0;

            if (count > instanceLocations.Length)
            {
                // For example, count 35 replaces the array with one of 45 entries, which leaves
                // ten spare slots.
                instanceLocations = new Matrix[count + 10];
            }

            for (int i = 0; i < count; i++)
            {
                // Only point lights are packed, and instanceCount advances only for them, so the
                // packed entries have no gaps.
                if (newLights[i].type == LightType.Point)
                {
                    // Per-instance layout: the scale diagonal holds falloff as the radius, M41 to
                    // M43 hold the position, M14 to M34 hold the colour scaled to 0..1 (R 255
                    // becomes 1.0), and M44 holds intensity.
                    instanceLocations[instanceCount].M11 = newLights[i].falloff;
                    instanceLocations[instanceCount].M22 = newLights[i].falloff;
                    instanceLocations[instanceCount].M33 = newLights[i].falloff;
                    instanceLocations[instanceCount].M41 = newLights[i].position.X;
                    instanceLocations[instanceCount].M42 = newLights[i].position.Y;
                    instanceLocations[instanceCount].M43 = newLights[i].position.Z;
                    instanceLocations[instanceCount].M14 = newLights[i].color.R / 255f;
                    instanceLocations[instanceCount].M24 = newLights[i].color.G / 255f;
                    instanceLocations[instanceCount].M34 = newLights[i].color.B / 255f;
                    instanceLocations[instanceCount].M44 = newLights[i].intensity;

                    instanceCount++;
                }

            }
        }
        /// <summary>
        /// New lights are point lights unless the caller sets a different type.
        /// </summary>
        public LightType type = LightType.Point;
        public Vector3 position;
        public float direction;
        public Color color;
        public float intensity;
        /// <summary>
        /// Serves as the light's radius, both for frustum culling and as the instance scale.
        /// </summary>
        public float falloff;
    }
}
