/*
 * Holds a loaded BSP level: brush models and their materials, collision models, entities as
 * key/value lists, the node tree with areas and portals, visibility data, world lights and ambient
 * light samples. LevelWriter stores these fields in the order declared here. Some arrays can be
 * null after loading, because the placeholder levels write CollisionMdl, ModelLighting, both leaf
 * ambient arrays and Displacements as null.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BSPLoader
{
    public class Level
    {
        public class Entity
        {
            /// <summary>
            /// Every key maps to a list because an entity may give the same key more than once, as
            /// the arena manager does with its two OnSpawn outputs.
            /// </summary>
            public Dictionary<string, List<String>> keyvalues;
        }

        /// <summary>
        /// A tree node, or a leaf when type is Leaf. The placeholder room is one leaf with children
        /// -1, -1 and bounds 32 units past the room.
        /// </summary>
        public class Node
        {
            public enum Type
            {
                Node,
                Leaf
            }

            public Type type;
            public int[] children;
            public BoundingBox bounds;
            public Plane plane;
            public int cluster;
            public int firstFace;
            public int numFaces;
            public int area;
        }

        public class Area
        {
            public int firstareaportal;
            public int numareaportals;
            public byte[] visArray;     // areas reachable through open portals, one bit per area
        }

        public class AreaPortal
        {
            public ushort OtherArea;
            public ushort PortalKey;
            public bool portalOpen;
        }

        /// <summary>
        /// LevelWriter gives each of the room's six faces one plane, holding the bounds of its four
        /// corners, the normal into the room, reflectivity 0.5, flags 0 and rectangle set.
        /// </summary>
        public class CollisionPlane
        {
            public BoundingBox bounds;
            public Plane plane;
            public Vector3 reflectivity;
            public Vector3[] vertices;
            public int flags;
            public bool rectangle;
        }

        public class CollisionModel
        {
            public bool enabled;
            public object owner;        // game entity the model belongs to (door, prop, ...)
            public BoundingBox bounds;
            public int contents;
            public CollisionPlane[] planes;
        }

        public class Decal
        {
            public Vector3 Origin;
            public Vector3 Normal;
            public Vector3[] Scale;
            public float TextureScale;
            public String Texture;
        }

        public class DisplacementTriangle
        {
            public int[] indicies;      // the four corners of a grid cell
        }

        public class DisplacementTriangleList : List<DisplacementTriangle>
        {
        }

        public class DisplacementInfo
        {
            public Vector3[] positions;
            public int width;
            public int height;
            public Vector3 min;
            public Vector3 max;
            public DisplacementTriangleList[] triangles;    // cells of the grid touched by each grid cell
        }

        public class LightCube
        {
            public Vector3[] Color;     // one color per direction of AmbientLightDirections

            /// <summary>
            /// Returns a cube with six colors, one per AmbientLightDirections entry, all zero until
            /// set.
            /// </summary>
            public static LightCube Ambient()
            {
                LightCube cube = new LightCube();
                cube.Color = new Vector3[6];
                return cube;
            }
        }

        public class LeafAmbientIndex
        {
            public ushort ambientSampleCount;
            public ushort firstAmbientSample;
        }

        public class LeafAmbientLighting
        {
            public byte x, y, z;        // position in the leaf's bounds, 0..255
            public LightCube cube;
        }

        public enum ModelType
        {
            StudioMdl,
            XModelMdl,
            /// <summary>
            /// Imported and Prop share the values of StudioMdl (0) and XModelMdl (1), so a switch
            /// cannot list both names of one value.
            /// </summary>
            Imported = StudioMdl,
            Prop = XModelMdl
        }

        public class PropInfo
        {
            public Vector3 position;
            public Vector3 lposition;
            public Vector3 rotation;
        }

        public class StaticProps
        {
            public String name;
            public ModelType modelType;
            public PropInfo[] info;
        }

        public class VisData
        {
            /// <summary>
            /// In the Source BSP layout each cluster has two byte offsets into visArray. The
            /// placeholder's single cluster has offsets 0, 0 and visArray holds 1, which sets bit 0
            /// for cluster 0.
            /// </summary>
            public int numclusters;
            public int[][] bitofs;
            public byte[] visArray;
        }

        public enum LightType
        {
            Point = 3       // as in the game's own LightType
        }

        public class WorldLight
        {
            // emittype_t of the Source engine; the game's names for the same values are aliases
            public enum Type
            {
                Point = 1,
                Spotlight = 2,
                skylight = 3,
                light = Point,
                Directional = skylight,
                Sun = skylight
            }

            // Source engine light styles; BumbAlarm and Alvin are the game's own
            public enum Style
            {
                Flicker = 1,
                Pulse = 2,
                Fast_Strobe = 4,
                Gentle_Pulse = 5,
                FastFlicker = 6,
                Electric = 10,
                BumbAlarm = 13,
                Alvin = 14
            }

            public Vector3 origin;
            public float radius;
            public Vector3 intensity;
            public Vector3 normal;
            public Type type;
            public Style style;
            /// <summary>
            /// These are the constant, linear and quadratic falloff terms. The placeholder light
            /// sets only the quadratic term, to 1, with radius 2048.
            /// </summary>
            public float attenuation0;
            public float attenuation1;
            public float attenuation2;
        }

        /// <summary>
        /// Extends BSPLoader.ModelInfo with bounds and a transparency flag. LevelWriter writes the
        /// base fields first (material 0, zero origin, cube map -1, no offset), then the bounds and
        /// transparent false, so field order matters.
        /// </summary>
        public class ModelInfo : BSPLoader.ModelInfo
        {
            public BoundingBox bounds;
            public bool transparent;
        }

        // axes of the ambient light cube (+x, -x, +y, -y, +z, -z of the BSP) in XNA space
        public Vector3[] AmbientLightDirections = new Vector3[]
        {
            new Vector3(-1, 0, 0), new Vector3(1, 0, 0),
            new Vector3(0, 0, 1), new Vector3(0, 0, -1),
            new Vector3(0, 1, 0), new Vector3(0, -1, 0)
        };

        /// <summary>
        /// An entity's model key "*n" selects Geometry[n]. Trigger entities point at entries whose
        /// Meshes array is empty and that keep only bounds in Tag.
        /// </summary>
        public BrushModel[] Geometry;
        /// <summary>
        /// Meshes are stored without an effect; ModelInfo.materialIndex picks their entry here.
        /// </summary>
        public Effect[] Materials;
        public Model CollisionMdl;
        public TextureCube[] CubeMaps;
        public Vector3[] CubeMapPositions;
        public StaticProps[] Props;
        public Entity[] Entities;
        public CollisionModel[] CollisionModels;
        public Decal[] Decals;
        public StaticMeshLighting.Model[] ModelLighting;
        public int FirstLeaf;
        public Node[] Nodes;
        public Area[] Areas;
        public AreaPortal[] AreaPortals;
        public WorldLight[] WorldLights;
        public LeafAmbientIndex[] LeafAmbientIndicies;
        public LeafAmbientLighting[] LeafAmbientLights;
        public VisData m_VisData;
        public DisplacementInfo[] Displacements;
    }
}
