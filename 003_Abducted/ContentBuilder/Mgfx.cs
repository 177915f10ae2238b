using System.IO;
using System.Linq;
using System.Text;

namespace ContentBuilder
{
    /// <summary>
    /// Writes the placeholder effects in MonoGame's OpenGL effect format (MGFX version 10, profile 0) with every parameter and
    /// technique the code sets or selects by name: the flat one transforms the position by World * View * Projection and
    /// draws one colour; the screen one, for effects drawn through SpriteBatch, keeps SpriteBatch's vertex shader and draws
    /// the sprite's texture as it is.
    /// </summary>
    static class Mgfx
    {
        const byte Scalar = 0, Vector = 1, Matrix = 2, Object = 3;
        const byte Single = 3, Texture = 5;

        static readonly string[] Matrices = { "World", "View", "Projection", "WorldInverseTranspose", "InvertViewProjection" };

        static readonly string[] Textures =
        {
            "AmbientTexture", "BaseTexture", "colorMap", "depthMap", "DiffuseTexture", "EnvmapTexture", "lightMap", "MaskTexture",
            "normalMap", "particleTexture", "SceneTexture",
        };

        /// <summary>Floats, ints and vectors: a float4 takes SetValue of each.</summary>
        static readonly string[] Vectors =
        {
            "Alpha", "AmbientColor", "AmbientLightColor", "AmbientOffset", "AmbientScale", "BaseIntensity", "BaseSaturation",
            "BloomIntensity", "BloomSaturation", "BloomThreshold", "Brightness", "CameraPosition", "cameraPosition", "Color",
            "CurrentTime", "EdgeIntensity", "EdgeWidth", "EyePosition", "Frame", "Glow", "halfPixel", "LightColor1", "LightColor2",
            "lightDirection", "lightIntensity", "LightPosition1", "LightPosition2", "lightPosition", "lightRadius", "MaskOffset",
            "meterValue", "NumXFrames", "NumYFrames", "Offset", "offset", "ScreenResolution", "ShadowBounds", "Shininess",
            "SpecularPower", "Time", "ViewPosition", "width", "xFrame", "XFrames", "yFrame", "YFrames",
        };

        static readonly string[] Techniques = { "DefaultTechnique", "TransparentTechnique", "ShadowTechnique", "HardwareInstancing", "NoInstancing" };

        const string PixelShader =
            "#ifdef GL_ES\nprecision mediump float;\n#endif\n\nvoid main()\n{\n\tgl_FragColor = vec4(0.35, 0.35, 0.4, 1.0);\n}\n";

        const string ScreenShader =
            "#ifdef GL_ES\nprecision mediump float;\n#endif\n\nuniform sampler2D ps_s0;\nvarying vec4 vFrontColor;\nvarying vec4 vTexCoord0;\n\n" +
            "void main()\n{\n\tgl_FragColor = texture2D(ps_s0, vTexCoord0.xy) * vFrontColor;\n}\n";

        const string VertexShader =
            "#ifdef GL_ES\nprecision highp float;\n#endif\n\nuniform vec4 vs_uniforms_vec4[12];\nuniform vec4 posFixup;\nattribute vec4 vs_v0;\n\n" +
            "vec4 transform(vec4 v, int c)\n{\n\treturn vec4(dot(v, vs_uniforms_vec4[c]), dot(v, vs_uniforms_vec4[c + 1]), " +
            "dot(v, vs_uniforms_vec4[c + 2]), dot(v, vs_uniforms_vec4[c + 3]));\n}\n\n" +
            "void main()\n{\n\tgl_Position = transform(transform(transform(vs_v0, 0), 4), 8);\n" +
            "\tgl_Position.y = gl_Position.y * posFixup.y;\n\tgl_Position.xy += posFixup.zw * gl_Position.ww;\n" +
            "\tgl_Position.z = gl_Position.z * 2.0 - gl_Position.w;\n}\n";

        public static byte[] FlatEffect()
        {
            return Write(PixelShader, VertexShader);
        }

        public static byte[] ScreenEffect()
        {
            return Write(ScreenShader);
        }

        /// <summary>Shader 0 is the pixel shader, shader 1 (if any) the vertex shader.</summary>
        static byte[] Write(params string[] shaders)
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(stream))
            {
                w.Write(Encoding.ASCII.GetBytes("MGFX"));
                w.Write((byte)10);
                w.Write((byte)0);
                w.Write(0x54414c46 + shaders.Length);        // effect key, one for each kind

                w.Write(1);                                  // constant buffer of the vertex shader: World, View, Projection
                w.Write("vs_uniforms_vec4");
                w.Write((short)192);
                w.Write(3);
                for (int i = 0; i < 3; i++)
                {
                    w.Write(i);
                    w.Write((ushort)(i * 64));
                }

                w.Write(shaders.Length);
                foreach (string glsl in shaders)
                {
                    bool vertex = glsl == VertexShader;
                    w.Write(vertex);
                    w.Write(glsl.Length);
                    w.Write(Encoding.ASCII.GetBytes(glsl));
                    w.Write(glsl == ScreenShader ? (byte)1 : (byte)0);
                    if (glsl == ScreenShader)
                    {
                        w.Write(new byte[4]);                // 2D sampler in texture and sampler slot 0, no sampler state
                        w.Write("ps_s0");
                        w.Write((byte)(Matrices.Length + 1));    // a texture parameter; SpriteBatch puts its texture back in slot 0
                    }
                    w.Write(vertex ? new byte[] { 1, 0, 1 } : new byte[] { 0, 0 });    // constant buffer 0; one attribute
                    if (vertex)
                    {
                        w.Write("vs_v0");
                        w.Write((byte)0);                    // VertexElementUsage.Position, index 0
                        w.Write((byte)0);
                        w.Write((short)0);
                    }
                }

                w.Write(Matrices.Length + Textures.Length + Vectors.Length + 3);
                foreach (string name in Matrices)
                    Parameter(w, Matrix, Single, name, 4, 4, 0);
                Parameter(w, Matrix, Single, "Bones", 4, 4, 80);
                foreach (string name in Textures)
                    Parameter(w, Object, Texture, name, 0, 0, 0);
                foreach (string name in Vectors)
                    Parameter(w, Vector, Single, name, 1, 4, 0);
                Parameter(w, Scalar, Single, "SampleWeights", 1, 1, 15);
                Parameter(w, Vector, Single, "SampleOffsets", 1, 2, 15);

                w.Write(Techniques.Length);
                foreach (string technique in Techniques)
                {
                    w.Write(technique);
                    w.Write(0);                              // no annotations
                    w.Write(1);
                    w.Write("P0");
                    w.Write(0);
                    w.Write(shaders.Length == 2 ? 1 : -1);   // vertex shader (none: SpriteBatch's), pixel shader
                    w.Write(0);
                    w.Write(new byte[3]);                    // no blend, depth or rasterizer state
                }
                w.Write(Encoding.ASCII.GetBytes("MGFX"));
            }
            return stream.ToArray();
        }

        /// <summary>A parameter, or with elements an array of them; a matrix's default is the identity.</summary>
        static void Parameter(BinaryWriter w, byte parameterClass, byte type, string name, byte rows, byte columns, int elements)
        {
            w.Write(parameterClass);
            w.Write(type);
            w.Write(name);
            w.Write("");
            w.Write(0);
            w.Write(rows);
            w.Write(columns);
            w.Write(elements);
            for (int i = 0; i < elements; i++)
                Parameter(w, parameterClass, type, "", rows, columns, 0);
            w.Write(0);                                      // no struct members
            if (elements == 0 && type == Single)
            {
                foreach (int i in Enumerable.Range(0, rows * columns))
                    w.Write(parameterClass == Matrix && i % 5 == 0 ? 1f : 0f);
            }
        }
    }
}
