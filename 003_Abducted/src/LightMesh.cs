/*
 * Bakes level lighting into a per-vertex color array: ComputeLighting adds a fraction of the
 * global ambient color, a six-direction ambient light cube weighted by the normal and the
 * ComputeIntensity contribution of every world light, then scales the sum. ParseModel and the
 * ParseArray overloads differ in where positions, normals and the ambient cube come from. These
 * are a model's vertex data moved by a world matrix, a caller array sharing one normal, or a
 * per-vertex leaf lookup in a GameLevel. Overloads taking a GraphicsDevice also upload the colors
 * into a DynamicVertexBuffer with a single color element, which ReloadBuffer refills from the
 * array.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BSPLoader;

using String = System.String;
using StringComparison = System.StringComparison;

using SMath = System.Math;

namespace Abducted
{
    class LightMesh
    {
        /// <summary>
        /// Baked color per source vertex, in the same order as the positions that produced it.
        /// </summary>
        public Vector3[] vertices;
        public DynamicVertexBuffer VertexBuffer;
        public VertexDeclaration VertexDeclaration;

        /// <summary>
        /// Result = (0.2 × GameMgr.AmbientColor + cube term + each world light's ComputeIntensity)
        /// × 1.5. The cube term adds each of the six cube colors weighted by how far the normal
        /// faces that direction, clamped at zero, so a face pointing away from a direction gets
        /// none of its color; a null cube skips the term.
        /// </summary>
        Vector3 ComputeLighting(Vector3 position, Vector3 normal, Level level,
            Level.LightCube ambient, bool transparent)
        {
            Vector3 result = GameMgr.AmbientColor * .2f;

            // Sum ambient light component
            if (ambient != null)
            {
                for (int i = 0; i < 6; ++i)
                {
                    float dot = Vector3.Dot(normal, level.AmbientLightDirections[i]);
                    result += (float)SMath.Max(dot, 0) * ambient.Color[i];
                }
            }

            // Sum dynamic light components
            foreach (Level.WorldLight light in level.WorldLights)
                result += ComputeIntensity(position, normal, light, transparent);

            // Example: terms summing to (0.4, 0.4, 0.4) return (0.6, 0.6, 0.6); nothing clamps the
            // result to 1.
            return result * 1.5f;           
        }

        /// <summary>
        /// Only point lights and spotlights contribute; directional and any other type return zero.
        /// Spotlights skip the radius test, and no cone is applied here.
        /// </summary>
        public static Vector3 ComputeIntensity(Vector3 position, Vector3 normal, Level.WorldLight light, bool transparent)
        {
            Vector3 result = Vector3.Zero;

            if (light.type == Level.WorldLight.Type.Point ||
                light.type == Level.WorldLight.Type.Spotlight)
            {
                float distSquared = Vector3.DistanceSquared(light.origin, position);

                // A positive radius selects attenuated, styled, gamma-corrected lighting;
                // otherwise the raw intensity times the facing term is used.
                if (light.radius > 0.0f)
                {
                    // Test light radius
                    if (light.type == Level.WorldLight.Type.Point &&
                        distSquared > light.radius * light.radius)
                        return result;

                    Vector3 lightDir = Vector3.Normalize(
                        light.origin - position);

                    Vector3 intensity;

                    switch (light.style)
                    {
                        case Level.WorldLight.Style.Fast_Strobe:	// 4 flashes per second
                            intensity = light.intensity * 4;
                            break;
                        case Level.WorldLight.Style.Gentle_Pulse:
                            intensity = light.intensity / 5;
                            break;
                        default:
                            intensity = light.intensity;
                            break;
                    }

                    float gamma = 1.0f / 2.2f;
                    
                    // Compute radial attenuation
                    float attenuation = 0;

                    // All-zero coefficients fall back to pure inverse-square falloff.
                    if (light.attenuation0 + light.attenuation1 + light.attenuation2 == 0)
                        light.attenuation2 = 1;

                    // attenuation = a0 + a1·d + a2·d², where d is the light-to-vertex distance.
                    // Example: a2 = 1 at distance 10 gives 100, so a light of intensity 1 facing
                    // the vertex yields 0.01 before gamma.
                    if (light.attenuation0 > 0)
                        attenuation += light.attenuation0;
                    if (light.attenuation1 > 0)
                        attenuation += light.attenuation1 * (float)SMath.Sqrt(distSquared);
                    if (light.attenuation2 > 0)
                        attenuation += light.attenuation2 * distSquared;

                    // Zero attenuation would divide by zero below, so the light contributes
                    // nothing instead.
                    if (attenuation <= 0)
                        return result;

                    // Transparent surfaces ignore orientation and take the full intensity from
                    // every side.
                    float cosAngle = (transparent) ? 1 : SMath.Max(Vector3.Dot(Vector3.Normalize(lightDir), normal), 0);

                    Vector3 att = new Vector3(1 / attenuation);

                    result = att * cosAngle * intensity;
                    

                    // Each channel is raised to 1/2.2, lifting dim values: the 0.01 above becomes
                    // about 0.12.
                    result = new Vector3((float)SMath.Pow(result.X, gamma),
                                        (float)SMath.Pow(result.Y, gamma),
                                        (float)SMath.Pow(result.Z, gamma));
                }
                else
                {
                    Vector3 lightDir = Vector3.Normalize(
                        light.origin - position);

                    // The facing term is clamped at zero so back-facing vertices gain no light.
                    float cosAngle = (transparent) ? 1.0f : Vector3.Dot(lightDir, normal);
                    Vector3 val = light.intensity * (float)SMath.Max(0, cosAngle);

                    // Ignore attenuation and just sum
                    result += val;
                }
            }
            else if (light.type == Level.WorldLight.Type.Directional)
            {
                return result;
            }

            return result;
        }

        /// <summary>
        /// Geometry-free variant: there is no facing term, and Fast_Strobe scales by
        /// flickerLightScale rather than 4. dist is used unchanged both in the squared-radius test
        /// and as the a1 term, and dist² feeds the a2 term.
        /// </summary>
        public static Vector3 ComputeIntensity(float dist, Level.WorldLight light,
            float flickerLightScale)
        {
            Vector3 result = Vector3.Zero;

            if (light.type == Level.WorldLight.Type.Point ||
                light.type == Level.WorldLight.Type.Spotlight)
            {
                float distSquared = dist;

                if (light.radius > 0.0f)
                {
                    // Test light radius
                    if (light.type == Level.WorldLight.Type.Point &&
                        distSquared > light.radius * light.radius)
                        return result;

                    Vector3 intensity;

                    switch (light.style)
                    {
                        case Level.WorldLight.Style.Fast_Strobe:	// 4 flashes per second
                            intensity = light.intensity * flickerLightScale;
                            break;
                        case Level.WorldLight.Style.Gentle_Pulse:
                            intensity = light.intensity / 5;
                            break;
                        default:
                            intensity = light.intensity;
                            break;
                    }

                    float gamma = 1.0f / 2.2f;

                    // Compute radial attenuation
                    float attenuation = 0;

                    if (light.attenuation0 + light.attenuation1 + light.attenuation2 == 0)
                        light.attenuation2 = 1;

                    if (light.attenuation0 > 0)
                        attenuation += light.attenuation0;
                    if (light.attenuation1 > 0)
                        attenuation += light.attenuation1 * distSquared;
                    if (light.attenuation2 > 0)
                        attenuation += light.attenuation2 * distSquared * distSquared;

                    // Any attenuation below 10 drops the light, so each channel is at most
                    // (intensity / 10)^(1/2.2). Example: a2 = 1 and dist 3 give 9 and no light;
                    // dist 4 gives 16, so intensity 1 becomes (1/16)^(1/2.2), about 0.28.
                    if (attenuation < 10) //prevents divide by zero later
                        return result;

                    Vector3 att = new Vector3(1 / attenuation);

                    result = att * intensity;


                    result = new Vector3((float)SMath.Pow(result.X, gamma),
                                        (float)SMath.Pow(result.Y, gamma),
                                        (float)SMath.Pow(result.Z, gamma));
                }
                else
                {
                    // Without a radius the raw intensity is returned, unaffected by style or
                    // distance.
                    Vector3 val = light.intensity;

                    // Ignore attenuation and just sum
                    result += val;
                }
            }
            else if (light.type == Level.WorldLight.Type.Directional)
            {
                return result;
            }

            return result;
        }

        /// <summary>
        /// Transforms each vertex of the mesh's first part by world and each normal by its
        /// rotation, lights them with the default cube from Level.LightCube.Ambient(), and uploads
        /// the colors.
        /// </summary>
        public static LightMesh ParseModel(GraphicsDevice graphics, Matrix world,
            ModelMesh mesh, GameLevel level, bool transparent)
        {
            LightMesh result = new LightMesh();

            // Get the translation component out of the model transform matrix
            Vector3 worldPosition = world.Translation;

            // Find the cluster at this position
            level.FindLeaf(worldPosition);

            Level.LightCube ambient = Level.LightCube.Ambient();

            // Get the transform quaternion (used for transforming normals)
            Quaternion rotation;
            // Normals are rotated by a quaternion rather than the full matrix, so the translation
            // does not shift them.
            Quaternion.CreateFromRotationMatrix(ref world, out rotation);

            // Only MeshParts[0] is read; normals are indexed by position index, so the buffer must
            // hold a normal for every position.
            VertexDataAccessor accessor = new VertexDataAccessor(
                mesh.MeshParts[0].VertexBuffer,
                mesh.MeshParts[0].VertexBuffer.VertexDeclaration);
            Vector3[] positions = accessor.GetData<Vector3>(VertexElementUsage.Position);
            Vector3[] normals = accessor.GetData<Vector3>(VertexElementUsage.Normal);

            result.vertices = new Vector3[positions.Length];

            for (int i = 0; i < positions.Length; ++i)
            {
                // Compute world position and normal of model
                Vector3 posWorld = Vector3.Transform(positions[i], world);
                Vector3 normWorld = Vector3.Transform(normals[i], rotation);

                // Compute world lighting at that position
                result.vertices[i] = result.ComputeLighting(posWorld,
                    normWorld, level.level, ambient, transparent);
            }

            // One Vector3 color element at offset 0, matching the layout of the vertices array
            // uploaded below.
            VertexElement[] mElements = new VertexElement[]
            {
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Color,0),
            };
            result.VertexDeclaration = new VertexDeclaration(mElements);
            result.VertexBuffer = new DynamicVertexBuffer(graphics, result.VertexDeclaration, 12 * positions.Length, BufferUsage.WriteOnly);
            // Discard lets the dynamic buffer take the whole array without waiting on earlier
            // draws that still use it.
            result.VertexBuffer.SetData<Vector3>(result.vertices, 0, positions.Length, SetDataOptions.Discard);

            return result;
        }

        /// <summary>
        /// Needs VertexBuffer, which only ParseModel and the ParseArray overloads taking a
        /// GraphicsDevice create; the other overloads leave it null, so this throws for their
        /// meshes.
        /// </summary>
        public void ReloadBuffer()
        {
            VertexBuffer.SetData<Vector3>(vertices, 0, vertices.Length, SetDataOptions.Discard);
        }

        /// <summary>
        /// Lights every position with one shared normal and a uniform cube whose six faces all hold
        /// Ambient; no GPU buffer is built.
        /// </summary>
        public static LightMesh ParseArray(Vector3 center, Vector3[] positions, Vector3 normal, Level level, Vector3 Ambient)
        {
            LightMesh result = new LightMesh();

            Level.LightCube ambient = new Level.LightCube();
            ambient.Color = new Vector3[6];
            for (int i = 0; i < ambient.Color.Length; i++)
                ambient.Color[i] = Ambient;

            result.vertices = new Vector3[positions.Length];

            for (int i = 0; i < positions.Length; ++i)
                result.vertices[i] = result.ComputeLighting(positions[i],
                     normal, level, ambient, false);

            return result;
        }

        /// <summary>
        /// One ambient cube, sampled at the leaf containing center, serves all positions, which
        /// also share one normal; no GPU buffer is built.
        /// </summary>
        public static LightMesh ParseArray(Vector3 center, Vector3[] positions, Vector3 normal, GameLevel level)
        {
            LightMesh result = new LightMesh();

            Vector3 worldPosition = center;
            int leaf = level.FindLeaf(worldPosition);
            Level.LightCube ambient = level.GetLightCube(leaf - level.FirstLeaf, level.Nodes[leaf], worldPosition);

            // solution seems to be: fewer, bigger clusters that can have ambient lighting hopefully lifted off the wall
            // using calculation from above for ambient lighting
            result.vertices = new Vector3[positions.Length];
            for (int i = 0; i < positions.Length; ++i)
                result.vertices[i] = result.ComputeLighting(positions[i],
                     normal, level.level, ambient, false);

            return result;
        }

        /// <summary>
        /// Same lighting as the overload above, plus an upload into a new dynamic vertex buffer.
        /// </summary>
        public static LightMesh ParseArray(GraphicsDevice graphics, Vector3 center, Vector3[] positions, Vector3 normal, GameLevel level)
        {
            LightMesh result = new LightMesh();

            Vector3 worldPosition = center;
            int leaf = level.FindLeaf(worldPosition);
            Level.LightCube ambient = level.GetLightCube(leaf - level.FirstLeaf, level.Nodes[leaf], worldPosition);

            // solution seems to be: fewer, bigger clusters that can have ambient lighting hopefully lifted off the wall
            // using calculation from above for ambient lighting
            result.vertices = new Vector3[positions.Length];
            
            for (int i = 0; i < positions.Length; ++i)
                result.vertices[i] = result.ComputeLighting(positions[i],
                     normal, level.level, ambient, false);

            VertexElement[] mElements = new VertexElement[]
            {
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Color,0),
            };
            result.VertexDeclaration = new VertexDeclaration(mElements);
            result.VertexBuffer = new DynamicVertexBuffer(graphics, result.VertexDeclaration, 12 * positions.Length, BufferUsage.WriteOnly);
            result.VertexBuffer.SetData<Vector3>(result.vertices, 0, positions.Length, SetDataOptions.Discard);

            return result;
        }

        /// <summary>
        /// Per-vertex variant: each vertex uses its own normal, and the final color is multiplied
        /// by scale, so 0.5 halves it.
        /// </summary>
        public static LightMesh ParseArray(GraphicsDevice graphics, VertexPositionNormalTexture[] positions, GameLevel level, float scale)
        {
            LightMesh result = new LightMesh();

            result.vertices = new Vector3[positions.Length];

            for (int i = 0; i < positions.Length; i++)
            {
                // Each vertex looks up its own leaf and ambient cube, unlike the center-based
                // overloads, so lighting can vary across a large surface.
                int leaf = level.FindLeaf(positions[i].Position);
                Level.LightCube ambient = level.GetLightCube(leaf - level.FirstLeaf, level.Nodes[leaf], positions[i].Position);

                result.vertices[i] = result.ComputeLighting(positions[i].Position,
                    positions[i].Normal, level.level, ambient, false) * scale;
            }

            VertexElement[] mElements = new VertexElement[]
            {
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Color,0),
            };
            result.VertexDeclaration = new VertexDeclaration(mElements);
            result.VertexBuffer = new DynamicVertexBuffer(graphics, result.VertexDeclaration, 12 * positions.Length, BufferUsage.WriteOnly);
            result.VertexBuffer.SetData(result.vertices, 0, positions.Length, SetDataOptions.Discard);

            return result;
        }
    }
}
