/*
 * Batches brush meshes into one set of dynamic vertex and index buffers so they can be drawn with
 * a single indexed draw call. Initialize sums the vertex and index counts of every mesh in the
 * list to size the GPU buffers and CPU arrays, then zeroes the counters so they can serve as write
 * cursors. Each Draw call appends one mesh's vertices, rebased indices and a per-vertex copy of
 * its world matrix. InstancedDraw uploads what was appended, binds both vertex streams, draws once
 * with the first mesh's effect and resets the cursors.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using BSPLoader;

namespace Abducted
{
    class BaseMeshManager : List<BaseMesh>
    {
        public int instanceCount;

        VertexBuffer vertexBuffer, instanceVertexBuffer;
        IndexBuffer indexBuffer;

        BrushVertex[] vertices;
        short[] indicies;
        Matrix[] instanceTransforms;

        int vertexCount, indexCount;

        /// <summary>
        /// One Matrix per vertex, split into four Vector4 rows at offsets 0, 16, 32 and 48 bytes
        /// and exposed to the shader as BlendWeight usages 0 to 3.
        /// </summary>
        protected static VertexDeclaration instanceVertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0),
            new VertexElement(16, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 1),
            new VertexElement(32, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 2),
            new VertexElement(48, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 3)
        );

        public void Initialize(GraphicsDevice graphics)
        {
            // The cast requires every entry to be a BrushMesh, or it throws InvalidCastException.
            foreach (BaseMesh mesh in this)
            {
                BrushMesh m = (BrushMesh)mesh;
                vertexCount += m.Vertices.Length;
                indexCount += m.Indicies.Length;
            }
            vertexBuffer = new DynamicVertexBuffer(graphics, BrushVertex.VertexDeclaration, vertexCount, BufferUsage.WriteOnly);
            indexBuffer = new DynamicIndexBuffer(graphics, IndexElementSize.SixteenBits, indexCount, BufferUsage.WriteOnly);
            vertices = new BrushVertex[vertexCount];
            indicies = new short[indexCount];
            // Sized by vertex count because Draw stores one matrix per vertex.
            instanceTransforms = new Matrix[vertexCount];
            instanceVertexBuffer = new DynamicVertexBuffer(graphics, instanceVertexDeclaration, vertexCount, BufferUsage.WriteOnly);
            // From here on the counters mark how much of the arrays Draw has filled.
            vertexCount = 0;
            indexCount = 0;
        }

        public void Draw(BaseMesh mesh, Matrix world)
        {
            if (mesh.meshType == BaseMesh.MeshType.Brush)
            {
                BrushMesh m = (BrushMesh)mesh;
                Array.Copy(m.Vertices, 0, vertices, vertexCount, m.Vertices.Length);
                // Indices are shifted past the vertices already batched: with 8 vertices appended,
                // a mesh index of 2 becomes 10.
                for (int i = 0; i < m.Indicies.Length; i++)
                    indicies[indexCount + i] = (short)(mesh.Indicies[i] + vertexCount);
                // Every vertex of the mesh carries the same world matrix for the shader.
                for (int i = 0; i < m.Vertices.Length; i++)
                    instanceTransforms[vertexCount + i] = world;
                vertexCount += m.Vertices.Length;
                indexCount += mesh.Indicies.Length;
            }
            // Counts calls of any mesh type and is cleared only by InstancedDraw.
            instanceCount++;
        }

        VertexBufferBinding[] instancedVertextBuffers = new VertexBufferBinding[2];
        public void InstancedDraw(GraphicsDevice graphics, Camera camera)
        {
            vertexBuffer.SetData<BrushVertex>(vertices, 0, vertexCount);
            instanceVertexBuffer.SetData(instanceTransforms, 0, vertexCount);
            instancedVertextBuffers[0] = new VertexBufferBinding(vertexBuffer, 0);
            instancedVertextBuffers[1] = new VertexBufferBinding(instanceVertexBuffer, 0);
            // The whole index array is uploaded, but only the first indexCount / 3 triangles are
            // drawn.
            indexBuffer.SetData(indicies);

            graphics.SetVertexBuffers(instancedVertextBuffers);
            graphics.Indices = indexBuffer;

            // The first list entry's effect renders the whole batch, so the list must be
            // non-empty.
            this[0].Effect.Parameters["View"].SetValue(camera.View);
            this[0].Effect.Parameters["Projection"].SetValue(camera.Projection);
            this[0].Effect.CurrentTechnique.Passes[0].Apply();
            GameMgr.drawPrimitivesCount++;
            graphics.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, vertexCount, 0, indexCount / 3);

            // Resetting lets the next round of Draw calls refill the arrays from the start.
            vertexCount = 0;
            indexCount = 0;
            instanceCount = 0;
        }
    }
}
