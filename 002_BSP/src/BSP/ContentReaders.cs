/*
 * Rebuilds a compiled BSP level and studio models from XNA content binaries. Each
 * ContentTypeReader subclass recreates one type by reading its fields in a fixed order, and
 * BSPReader drives a full level load by calling ReadObject section by section, which hands each
 * nested type to the matching reader here. The stream holds no field names, so each reader's read
 * order must match the order the data was written. BSPConvert holds shared helpers for axis
 * swapping, gamma, packed exponent colors and invariant-culture parsing, and the lighting readers
 * use its color helper. LoadTimer wraps one static Stopwatch that BSPReader starts and stops
 * around a load, and BSPReader.LoadingStage is a static label naming the section being read.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Diagnostics;
using System.Globalization;


namespace BSPLoader
{
    /// <summary>
    /// Frame-based animation settings for a studio mesh; AnimationMeshReader fills only XFrames,
    /// YFrames and FrameRate, so Frame and elapsed start at zero after loading.
    /// </summary>
    public class AnimationMesh
    {
        public int XFrames;
        public int YFrames;
        public int FrameRate;
        public int Frame;
        public float elapsed;

    }


    /// <summary>
    /// One drawable piece of a studio model, holding the first mesh of a loaded Model plus its
    /// bounds and flags; animationMesh stays null unless the stream marks the mesh as animated.
    /// </summary>
    public class StudioMesh
    {
        public ModelMesh modelMesh;
        public bool transparent;
        public bool instanced;
        public BoundingBox bounds;
        public AnimationMesh animationMesh;

    }

    public class StudioModel
    {
        public StudioMesh[] meshes; // complete mesh of model
        public bool instanced;      // model uses hardware instancing
        public BoundingBox bounds;

    }


    /// <summary>
    /// Process-wide timing for loads, shared by every caller through one static Stopwatch; Start
    /// resumes from the current total, so time from repeated loads adds up until Reset is called.
    /// </summary>
    public static class LoadTimer
    {
        static Stopwatch stopWatch = new Stopwatch();

        public static void Start()
        {
            stopWatch.Start();
        }

        public static void Stop()
        {
            stopWatch.Stop();
        }

        public static void Reset()
        {
            stopWatch.Reset();
        }

        public static TimeSpan Elapsed
        {
            get
            {
                return stopWatch.Elapsed;
            }
        }

    }

    public class LightCubeReader : ContentTypeReader<Level.LightCube>
    {
        /// <summary>
        /// Reads six faces, each as separate r, g, b and signed exponent values, decodes each with
        /// ColorRGBExp32ToVector and multiplies by 256.
        /// </summary>
        protected override Level.LightCube Read(ContentReader input, Level.LightCube existingInstance)
        {
            Level.LightCube result = new Level.LightCube();
            result.Color = new Vector3[6];
            for (int i = 0; i < 6; ++i)
            {
                byte r = input.ReadObject<byte>();
                byte g = input.ReadObject<byte>();
                byte b = input.ReadObject<byte>();
                sbyte exp = input.ReadObject<sbyte>();
                result.Color[i] = BSPConvert.ColorRGBExp32ToVector(exp, r, g, b) * 256.0f;
            }
            return result;
        }

    }

    public class LeafAmbientLightingReader : ContentTypeReader<Level.LeafAmbientLighting>
    {
        /// <summary>
        /// Unlike LightCubeReader, each value here comes packed into one int rather than as
        /// separate objects.
        /// </summary>
        protected override Level.LeafAmbientLighting Read(ContentReader input, Level.LeafAmbientLighting existingInstance)
        {
            // x, y and z are bytes packed into an 32bit int
            Level.LeafAmbientLighting result = new Level.LeafAmbientLighting();
            int combinedxyz = input.ReadObject<int>();
            // Position bytes are taken from the top three bytes: x from bits 24-31, y from 16-23,
            // z from 8-15; the lowest byte is ignored.
            result.x = (byte)((combinedxyz >> 24) & 0xff);
            result.y = (byte)((combinedxyz >> 16) & 0xff);
            result.z = (byte)((combinedxyz >> 8) & 0xff);
            result.cube = new Level.LightCube();
            result.cube.Color = new Vector3[6];
            for (int i = 0; i < 6; ++i)
            {
                // Each face color is one int with the exponent in the high byte and r, g, b below
                // it; for 0xFE102030 this gives exp = (sbyte)0xFE = -2, r = 16, g = 32, b = 48.
                combinedxyz = input.ReadObject<int>();
                byte r = (byte)((combinedxyz >> 16) & 0xff);
                byte g = (byte)((combinedxyz >> 8) & 0xff);
                byte b = (byte)((combinedxyz >> 0) & 0xff);
                sbyte exp = (sbyte)((combinedxyz >> 24) & 0xff);
                result.cube.Color[i] = BSPConvert.ColorRGBExp32ToVector(exp, r, g, b) * 256.0f;
            }
            return result;
        }
    }

    public class LeafAmbientIndexReader : ContentTypeReader<Level.LeafAmbientIndex>
    {
        /// <summary>
        /// Both counts are read as ushort, so each lies in 0..65535.
        /// </summary>
        protected override Level.LeafAmbientIndex Read(ContentReader input, Level.LeafAmbientIndex existingInstance)
        {
            Level.LeafAmbientIndex result = new Level.LeafAmbientIndex();
            result.ambientSampleCount = input.ReadObject<ushort>();
            result.firstAmbientSample = input.ReadObject<ushort>();
            return result;
        }
    }

    public class WorldLightReader : ContentTypeReader<Level.WorldLight>
    {
        protected override Level.WorldLight Read(ContentReader input, Level.WorldLight existingInstance)
        {
            Level.WorldLight result = new Level.WorldLight();
            result.origin = input.ReadObject<Vector3>();
            result.radius = input.ReadObject<float>();
            result.intensity = input.ReadObject<Vector3>();
            result.normal = input.ReadObject<Vector3>();
            // Type and style are stored as ints and cast straight to the enums; no range check is
            // made on the value.
            result.type = (Level.WorldLight.Type)input.ReadObject<int>();
            result.style = (Level.WorldLight.Style)input.ReadObject<int>();
            result.attenuation0 = input.ReadObject<float>();
            result.attenuation1 = input.ReadObject<float>();
            result.attenuation2 = input.ReadObject<float>();
            return result;
        }
    }

    public class VisDataReader : ContentTypeReader<Level.VisData>
    {
        /// <summary>
        /// Reads numclusters first, then exactly that many int arrays for bitofs, one per cluster,
        /// then a single byte array for visArray; a count of zero yields an empty bitofs and still
        /// reads visArray.
        /// </summary>
        protected override Level.VisData Read(ContentReader input, Level.VisData existingInstance)
        {
            Level.VisData result = new Level.VisData();
            result.numclusters = input.ReadObject<int>();
            result.bitofs = new int[result.numclusters][];
            for (int i = 0; i < result.numclusters; ++i)
            {
                result.bitofs[i] = input.ReadObject<int[]>();
            }
            result.visArray = input.ReadObject<byte[]>();
            return result;
        }
    }

    public class NodeReader : ContentTypeReader<Level.Node>
    {
        /// <summary>
        /// Node type is read as an int and cast to the enum; children is read as a length-prefixed
        /// int array, so its size comes from the stream.
        /// </summary>
        protected override Level.Node Read(ContentReader input, Level.Node existingInstance)
        {
            Level.Node result = new Level.Node();
            result.type = (Level.Node.Type)input.ReadObject<int>();
            result.children = input.ReadObject<int[]>();
            result.bounds = input.ReadObject<BoundingBox>();
            result.plane = input.ReadObject<Plane>();
            result.cluster = input.ReadObject<int>();
            result.firstFace = input.ReadObject<int>();
            result.numFaces = input.ReadObject<int>();
            result.area = input.ReadObject<int>();
            return result;
        }
    }

    public class AreaReader : ContentTypeReader<Level.Area>
    {
        protected override Level.Area Read(ContentReader input, Level.Area existingInstance)
        {
            Level.Area result = new Level.Area();
            result.firstareaportal = input.ReadObject<int>();
            result.numareaportals = input.ReadObject<int>();
            return result;
        }
    }

    public class AreaPortalReader : ContentTypeReader<Level.AreaPortal>
    {
        protected override Level.AreaPortal Read(ContentReader input, Level.AreaPortal existingInstance)
        {
            Level.AreaPortal result = new Level.AreaPortal();
            result.OtherArea = input.ReadObject<ushort>();
            result.PortalKey = input.ReadObject<ushort>();
            return result;
        }
    }

    public class StaticMeshLightingReader : ContentTypeReader<StaticMeshLighting.Mesh>
    {
        protected override StaticMeshLighting.Mesh Read(ContentReader input, StaticMeshLighting.Mesh existingInstance)
        {
            StaticMeshLighting.Mesh result = new StaticMeshLighting.Mesh();
            result.vertexLighting = input.ReadObject<Vector3[]>();
            return result;
        }
    }

    public class StaticModelLightingReader : ContentTypeReader<StaticMeshLighting.Model>
    {
        protected override StaticMeshLighting.Model Read(ContentReader input, StaticMeshLighting.Model existingInstance)
        {
            StaticMeshLighting.Model result = new StaticMeshLighting.Model();
            // Reads an array of per-mesh lighting, with each element decoded by
            // StaticMeshLightingReader.
            result.pMesh = input.ReadObject<StaticMeshLighting.Mesh[]>();
            return result;
        }
    }

    public class DecalReader : ContentTypeReader<Level.Decal>
    {
        protected override Level.Decal Read(ContentReader input, Level.Decal existingInstance)
        {
            Level.Decal result = new Level.Decal();
            result.Origin = input.ReadObject<Vector3>();
            result.Normal = input.ReadObject<Vector3>();
            // Scale is read as a Vector3 array, not a single vector, so its length comes from the
            // stream.
            result.Scale = input.ReadObject<Vector3[]>();
            result.TextureScale = input.ReadObject<float>();
            result.Texture = input.ReadObject<String>();
            return result;
        }
    }

    public class CollisionPlaneReader : ContentTypeReader<Level.CollisionPlane>
    {
        protected override Level.CollisionPlane Read(ContentReader input, Level.CollisionPlane existingInstance)
        {
            Level.CollisionPlane result = new Level.CollisionPlane();
            result.bounds = input.ReadObject<BoundingBox>();
            result.plane = input.ReadObject<Plane>();
            result.reflectivity = input.ReadObject<Vector3>();
            result.vertices = input.ReadObject<Vector3[]>();
            result.flags = input.ReadObject<int>();
            result.rectangle = input.ReadObject<bool>();

            for (int i = 0; i < result.vertices.Length; ++i)
            {
                Vector3 v = result.vertices[i];
                if (!result.rectangle)
                    break;
            }
            return result;
        }
    }

    public class CollisionModelReader : ContentTypeReader<Level.CollisionModel>
    {
        /// <summary>
        /// enabled and owner are not in the stream; every loaded model starts enabled with no
        /// owner.
        /// </summary>
        protected override Level.CollisionModel Read(ContentReader input, Level.CollisionModel existingInstance)
        {
            Level.CollisionModel result = new Level.CollisionModel();
            result.enabled = true;
            result.owner = null;
            result.bounds = input.ReadObject<BoundingBox>();
            result.contents = input.ReadObject<int>();
            // The plane array is decoded element by element through CollisionPlaneReader.
            result.planes = input.ReadObject<Level.CollisionPlane[]>();
            return result;
        }
    }

    public class EntityReader : ContentTypeReader<Level.Entity>
    {
        protected override Level.Entity Read(ContentReader input, Level.Entity existingInstance)
        {
            Level.Entity result = new Level.Entity();
            // Each key maps to a list, so a key can carry several string values.
            result.keyvalues = input.ReadObject<Dictionary<string, List<String>>>();
            return result;
        }
    }

    public class PropInfoReader : ContentTypeReader<Level.PropInfo>
    {
        protected override Level.PropInfo Read(ContentReader input, Level.PropInfo existingInstance)
        {
            Level.PropInfo result = new Level.PropInfo();
            result.position = input.ReadObject<Vector3>();
            result.lposition = input.ReadObject<Vector3>();
            result.rotation = input.ReadObject<Vector3>();
            return result;
        }
    }

    public class DisplacementReader : ContentTypeReader<Level.DisplacementInfo>
    {
        /// <summary>
        /// Builds a width by height grid of triangle lists over the displacement's X/Z extent so a
        /// lookup only needs the cells under a point; each grid quad is added to every cell its
        /// bounding box overlaps.
        /// </summary>
        protected override Level.DisplacementInfo Read(ContentReader input, Level.DisplacementInfo existingInstance)
        {
            Level.DisplacementInfo result = new Level.DisplacementInfo();
            result.positions = input.ReadObject<Vector3[]>();
            result.width = input.ReadObject<int>();
            result.height = input.ReadObject<int>();
            result.min = input.ReadObject<Vector3>();
            result.max = input.ReadObject<Vector3>();

            // One list per vertex position, indexed row-major as z * width + x, so a 4x4
            // displacement has 16 lists at indices 0..15.
            result.triangles = new Level.DisplacementTriangleList[result.width * result.height];

            // Cell size is the X or Z extent divided by the vertex count along that axis; with
            // min.X = 0, max.X = 400 and width = 4, each cell is 100 units wide.
            float gridCellWidth = (result.max.X - result.min.X) / result.width;
            float gridCellHeight = (result.max.Z - result.min.Z) / result.height;

            // Every list is created before the fill pass below, because any quad may add itself to
            // any cell.
            for (int zz = 0; zz < result.height; ++zz)
            {
                for (int xx = 0; xx < result.width; ++xx)
                {
                    result.triangles[zz * result.width + xx] = new Level.DisplacementTriangleList();
                }
            }

            // Quads span neighbouring vertices, so both loops stop one short of width and height;
            // a 4x4 grid gives 3x3 = 9 quads.
            for (int zz = 0; zz < result.height - 1; ++zz)
            {
                for (int xx = 0; xx < result.width - 1; ++xx)
                {
                    Level.DisplacementTriangle triangle = new Level.DisplacementTriangle();
                    triangle.indicies = new int[4];

                    // The four corners are the current vertex, its +x neighbour, its +z neighbour
                    // and the diagonal one; at zz = 1, xx = 2 with width 4 they are 6, 7, 10 and
                    // 11.
                    triangle.indicies[0] = zz * result.width + xx;
                    Vector3 min = result.positions[triangle.indicies[0]];
                    Vector3 max = min;

                    triangle.indicies[1] = zz * result.width + xx + 1;
                    min = Vector3.Min(min, result.positions[triangle.indicies[1]]);
                    max = Vector3.Max(max, result.positions[triangle.indicies[1]]);

                    triangle.indicies[2] = (zz + 1) * result.width + xx;
                    min = Vector3.Min(min, result.positions[triangle.indicies[2]]);
                    max = Vector3.Max(max, result.positions[triangle.indicies[2]]);

                    triangle.indicies[3] = (zz + 1) * result.width + xx + 1;
                    min = Vector3.Min(min, result.positions[triangle.indicies[3]]);
                    max = Vector3.Max(max, result.positions[triangle.indicies[3]]);

                    // The quad's bounds are shifted by the displacement min, then divided by the
                    // cell size and truncated to cell indices; the end indices are clamped to the
                    // last row or column.
                    Vector3 tileRangeMin = min - result.min;
                    Vector3 tileRangeMax = max - result.min;
                    // Example with cell width 100: a quad spanning X 150..260 gives tileBeginX = 1
                    // and tileEndX = 2, so it is added to columns 1 and 2.
                    int tileBeginX = (int)(tileRangeMin.X / gridCellWidth);
                    int tileEndX = (int)MathHelper.Clamp((tileRangeMax.X / gridCellWidth), 0, result.width - 1);
                    int tileBeginZ = (int)(tileRangeMin.Z / gridCellHeight);
                    int tileEndZ = (int)MathHelper.Clamp((tileRangeMax.Z / gridCellHeight), 0, result.height - 1);

                    // Both bounds are inclusive, so a quad that fits inside one cell is still
                    // added to that cell.
                    for (int n = tileBeginZ; n <= tileEndZ; ++n)
                    {
                        for (int m = tileBeginX; m <= tileEndX; ++m)
                        {
                            result.triangles[n * result.width + m].Add(triangle);
                        }
                    }
                }
            }
            return result;
        }
    }

    public class StaticPropReader : ContentTypeReader<Level.StaticProps>
    {
        protected override Level.StaticProps Read(ContentReader input, Level.StaticProps existingInstance)
        {
            Level.StaticProps result = new Level.StaticProps();
            result.name = input.ReadObject<String>();
            // The model type is stored as a short and cast to the enum.
            result.modelType = (Level.ModelType)input.ReadObject<short>();
            result.info = input.ReadObject<Level.PropInfo[]>();
            return result;
        }
    }

    public class BSPReader : ContentTypeReader<Level>
    {
        /// <summary>
        /// Static and shared across all loads; it names the section being read during
        /// BSPReader.Read and is set back to null once the read finishes.
        /// </summary>
        public static string LoadingStage;
        protected override Level Read(ContentReader input, Level existingInstance)
        {
            // Sections are read in a fixed sequence that must match the order they were written;
            // moving or removing any ReadObject call shifts every later read onto the wrong bytes.
            Level level = new Level();

            // The timer is started and stopped but never reset here, so LoadTimer.Elapsed totals
            // all level loads since the last Reset.
            LoadTimer.Start();

            LoadingStage = "Loading Level: Geometry ...";
            level.Geometry = input.ReadObject<BrushModel[]>();

            LoadingStage = "Loading Level: Materials ...";
            level.Materials = input.ReadObject<Effect[]>();

            // The collision Model, cube maps and their positions are read under the Materials
            // label, since the label is only changed before some sections.
            level.CollisionMdl = input.ReadObject<Model>();
            level.CubeMaps = input.ReadObject<TextureCube[]>();
            level.CubeMapPositions = input.ReadObject<Vector3[]>();

            LoadingStage = "Loading Level: Entities ...";
            level.Props = input.ReadObject<Level.StaticProps[]>();

            level.Entities = input.ReadObject<Level.Entity[]>();

            LoadingStage = "Loading Level: Collision ...";
            level.CollisionModels = input.ReadObject<Level.CollisionModel[]>();

            level.Decals = input.ReadObject<Level.Decal[]>();

            level.ModelLighting = input.ReadObject<StaticMeshLighting.Model[]>();

            // A single int read between the model lighting and the node array; it is stored as-is.
            level.FirstLeaf = input.ReadObject<int>();

            LoadingStage = "Loading Level: Areas ...";
            level.Nodes = input.ReadObject<Level.Node[]>();
            level.Areas = input.ReadObject<Level.Area[]>();
            level.AreaPortals = input.ReadObject<Level.AreaPortal[]>();

            LoadingStage = "Loading Level: Lighting ...";
            level.WorldLights = input.ReadObject<Level.WorldLight[]>();
            level.LeafAmbientIndicies = input.ReadObject<Level.LeafAmbientIndex[]>();
            level.LeafAmbientLights = input.ReadObject<Level.LeafAmbientLighting[]>();

            LoadingStage = "Loading Level: Visibility ...";
            level.m_VisData = input.ReadObject<Level.VisData>();

            level.Displacements = input.ReadObject<Level.DisplacementInfo[]>();
            // Cleared before the timer stops so a null stage means no level read is running.
            LoadingStage = null;

            LoadTimer.Stop();
            return level;
        }
    }

    public class BSPConvert
    {
        /// <summary>
        /// Rotation built from half a turn about Vector3.Up combined with a quarter turn about
        /// Vector3.Left; ConvertDVector3 applies it, while ConvertVector3 swaps axes directly.
        /// </summary>
        private static Quaternion BSP2XNA = Quaternion.CreateFromAxisAngle(Vector3.Up, MathHelper.Pi)
            * Quaternion.CreateFromAxisAngle(Vector3.Left, MathHelper.PiOver2);

        /// <summary>
        /// Raises the value to 1/2.2; GammaToLinearFullRange raises it to 2.2, so each undoes the
        /// other for non-negative input.
        /// </summary>
        public static float LinearToGammaFullRange(float linear)
        {
            return (float)(Math.Pow(linear, 1 / 2.2f));
        }

        public static float GammaToLinearFullRange(float gamma)
        {
            return (float)(Math.Pow(gamma, 2.2f));
        }

        /// <summary>
        /// Negates X and swaps Y and Z: (1, 2, 3) becomes (-1, 3, 2).
        /// </summary>
        public static Vector3 ConvertVector3(Vector3 i)
        {
            return new Vector3(-i.X, i.Z, i.Y);
        }

        public static Vector3 ConvertDVector3(Vector3 i)
        {
            return Vector3.Transform(i, BSP2XNA);
        }

        /// <summary>
        /// Same mapping as the Vector3 version, from the first three elements of a short array; the
        /// array needs at least three entries.
        /// </summary>
        public static Vector3 ConvertVector3(short[] i)
        {
            return new Vector3(-i[0], i[2], i[1]);
        }

        /// <summary>
        /// Uses the invariant culture so "1.5" parses the same whatever the machine's locale;
        /// invalid text throws as float.Parse does.
        /// </summary>
        public static float ToSingle(string str)
        {
            return float.Parse(str, CultureInfo.InvariantCulture);
        }

        public static int ToInt32(string str)
        {
            return Int32.Parse(str, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The signed exponent indexes the table at exp + 128, mapping -128..127 onto 0..255, and
        /// the same factor multiplies each of r, g and b.
        /// </summary>
        public static Vector3 ColorRGBExp32ToVector(sbyte exp, byte r, byte g, byte b)
        {
            Vector3 res = Vector3.Zero;
            res.X = r * (float)BSPConstants.power2_n[exp + 128];
            res.Y = g * (float)BSPConstants.power2_n[exp + 128];
            res.Z = b * (float)BSPConstants.power2_n[exp + 128];
            return res;
        }

        /// <summary>
        /// Splits on single spaces: "1 2 3" gives X = 1, then the rest "2 3" gives Y = 2, then "3"
        /// gives Z = 3. With fewer than two spaces IndexOf returns -1 and Substring throws; a
        /// doubled space leaves an empty piece that Convert.ToSingle rejects.
        /// </summary>
        public static Vector3 ConvertToVector3(string str) // converts a string of numbers to a 3 element vector ( value value value )
        {
            int n = str.IndexOf(" ");

            Vector3 result = Vector3.Zero;
            result.X = Convert.ToSingle(str.Substring(0, str.IndexOf(" ")), CultureInfo.InvariantCulture);
            // Drops the first value and its space, keeping everything after the first space for
            // the next step.
            str = str.Substring(str.IndexOf(" ") + 1, str.Length - str.IndexOf(" ") - 1);
            result.Y = Convert.ToSingle(str.Substring(0, str.IndexOf(" ")), CultureInfo.InvariantCulture);
            str = str.Substring(str.IndexOf(" ") + 1, str.Length - str.IndexOf(" ") - 1);
            result.Z = Convert.ToSingle(str, CultureInfo.InvariantCulture);

            return result;
        }

        /// <summary>
        /// Parses X and Y like ConvertToVector3, then chooses three or four values by whether
        /// another space follows: "1 2 3 4" gives W = 4, while "255 128 0" gives Z = 0 and W = 0.
        /// </summary>
        public static Vector4 ConvertToVector4(string str) // converts a string of numbers to a 4 element vector ( value value value value ) or ( value value value )
        {
            int n = str.IndexOf(" ");

            Vector4 result = Vector4.Zero;
            result.X = Convert.ToSingle(str.Substring(0, str.IndexOf(" ")), CultureInfo.InvariantCulture);
            str = str.Substring(str.IndexOf(" ") + 1, str.Length - str.IndexOf(" ") - 1);
            result.Y = Convert.ToSingle(str.Substring(0, str.IndexOf(" ")), CultureInfo.InvariantCulture);
            str = str.Substring(str.IndexOf(" ") + 1, str.Length - str.IndexOf(" ") - 1);

            // IndexOf returns -1 when no space remains and 0 when the rest starts with one; both
            // cases take the three-value path and parse the whole remainder as Z.
            if (str.IndexOf(" ") <= 0) // only three elements 
            {
                result.Z = Convert.ToSingle(str, CultureInfo.InvariantCulture);
                result.W = 0;
            }
            else // four elements
            {
                result.Z = Convert.ToSingle(str.Substring(0, str.IndexOf(" ")), CultureInfo.InvariantCulture);
                str = str.Substring(str.IndexOf(" ") + 1, str.Length - str.IndexOf(" ") - 1);
                result.W = Convert.ToSingle(str, CultureInfo.InvariantCulture);
            }
            return result;
        }
    }

    public class AnimationMeshReader : ContentTypeReader<AnimationMesh>
    {
        /// <summary>
        /// Reads only the three frame settings; the frame counter and elapsed time are left for
        /// runtime code.
        /// </summary>
        protected override AnimationMesh Read(ContentReader input, AnimationMesh existingInstance)
        {
            AnimationMesh Mesh = new AnimationMesh();
            Mesh.XFrames = input.ReadObject<int>();
            Mesh.YFrames = input.ReadObject<int>();
            Mesh.FrameRate = input.ReadObject<int>();
            return Mesh;
        }
    }

    public class StudioMeshReader : ContentTypeReader<StudioMesh>
    {
        protected override StudioMesh Read(ContentReader input, StudioMesh existingInstance)
        {

            StudioMesh mesh = new StudioMesh();

            // The stream holds a full Model, but only its first mesh is kept, so the model needs
            // at least one mesh.
            Model m = input.ReadObject<Model>();
            mesh.modelMesh = m.Meshes[0];
            mesh.bounds = input.ReadObject<BoundingBox>();
            mesh.instanced = input.ReadObject<bool>();
            mesh.transparent = input.ReadObject<bool>();
            // The animated flag decides whether an AnimationMesh block follows; when false nothing
            // more is read and animationMesh stays null.
            bool Animated = input.ReadObject<bool>();
            if (Animated) mesh.animationMesh = input.ReadObject<AnimationMesh>();

            return mesh;
        }
    }

    public class StudioModelReader : ContentTypeReader<StudioModel>
    {
        protected override StudioModel Read(ContentReader input, StudioModel existingInstance)
        {

            StudioModel model = new StudioModel();

            // Meshes come first and are each decoded by StudioMeshReader, then the model-wide
            // bounds and instancing flag follow.
            model.meshes = input.ReadObject<StudioMesh[]>();
            model.bounds = input.ReadObject<BoundingBox>();
            model.instanced = input.ReadObject<bool>();
            return model;
        }
    }

    /// <summary>
    /// Baked vertex lighting grouped by model and then by mesh; StaticModelLightingReader and
    /// StaticMeshLightingReader fill these from the stream.
    /// </summary>
    public class StaticMeshLighting
    {
        public class Mesh
        {
            public Vector3[] vertexLighting;
        }

        public class Model
        {
            public Mesh[] pMesh;
        }
    }

}
