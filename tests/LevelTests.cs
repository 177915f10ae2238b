/*
 * Packs the levels into a temporary pak zip with LevelWriter and loads each named level through
 * PakContentManager. For each level it checks the entities and BSP data the level needs, then
 * reads the level's navmesh file. It closes the polygon nearest the rotating door and checks that
 * a path across the room still reaches its goal. Load reads the navmesh set header and then a
 * single tile, using the same readers as NavMeshTests.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using BSPLoader;
using ContentBuilder;
using EasyPak;
using Microsoft.Xna.Framework;
using Xunit;

namespace Abducted.Tests
{
    public class LevelTests
    {
        /// <summary>
        /// Reads the set header and checks its magic, then initialises the mesh from the header's
        /// parameters. It reads only one tile header and its data, so it only suits navmesh files
        /// with a single tile. Each Detour call is asserted not to return a failed status.
        /// </summary>
        static Detour Load(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            NavMeshSetHeader header = NavMeshSetHeader.Read(reader);
            Assert.Equal(NavMesh.NAVMESHSET_MAGIC, header.magic);
            dtNavMesh mesh = new dtNavMesh();
            Assert.False(dtStatus.dtStatusFailed(mesh.Init(header.parameters)));
            NavMeshTileHeader tile = NavMeshTileHeader.Read(reader);
            uint tileRef;
            // The tile is added under the ref stored in the file, so it gets the same ref it was
            // saved with.
            Assert.False(dtStatus.dtStatusFailed(mesh.addTile(reader, tile.dataSize, (int)dtTileFlags.DT_TILE_FREE_DATA, tile.tileRef, 0, out tileRef)));
            return new Detour(mesh);
        }

        [Fact]
        public void EveryLevelLoadsFromThePakWithTheEntitiesItsJobsNeedAndANavMeshAcrossTheRoom()
        {
            string pak = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pak");
            using (ZipArchive zip = ZipFile.Open(pak, ZipArchiveMode.Create))
                LevelWriter.AddTo(zip, null);
            PakContentManager content = new PakContentManager(new GameServiceContainer(), pak);

            foreach (string name in LevelWriter.Names)
            {
                Level level = content.Load<Level>("maps/" + name);
                // Entities are grouped by the first value of their classname key, since each key
                // maps to a list of values.
                ILookup<string, Level.Entity> byClass = level.Entities.ToLookup(e => e.keyvalues["classname"][0]);
                Assert.True(byClass.Contains("light") && level.WorldLights.Length == 1);
                Assert.Equal(6, level.CollisionModels[0].planes.Length);
                Assert.Equal(Level.Node.Type.Leaf, level.Nodes[0].type);
                Assert.Equal(level.Geometry[0].Tag.bounds, level.Geometry[0].Meshes[0].Tag.bounds);
                // The background level is checked only for the shared BSP data above, not for any
                // gameplay entities.
                if (name == "background")
                    continue;

                foreach (string classname in new[] { "info_player_start", "npc_spawner", "item_pickup", "func_door_rotating" })
                    Assert.True(byClass.Contains(classname), name + " lacks " + classname);
                if (name == "intro")
                    Assert.Equal("scripted_sequence", level.Entities.Single(e => e.keyvalues.ContainsKey("targetname") && e.keyvalues["targetname"][0] == "sequence").keyvalues["classname"][0]);
                else if (name.StartsWith("arena"))
                    Assert.Equal(2, byClass["ai_arena_manager"].Single().keyvalues["OnSpawn"].Count);
                else
                    Assert.Equal(name == "colloseum" ? 0 : 1, byClass["trigger_changelevel"].Count());

                // a closed door switches off only its own corner of the floor
                Detour detour = Load(content.OpenFile("maps/" + name + "_navmesh.bin"));
                // The origin string is parsed to a vector, passed through
                // BSPConvert.ConvertVector3, and divided by 32, the scale the path points below
                // are given in.
                Vector3 door = BSPConvert.ConvertVector3(BSPConvert.ConvertToVector3(byClass["func_door_rotating"].Single().keyvalues["origin"][0])) / 32;
                // This is the same call NavMeshTests makes to close a door: the polygon nearest
                // the door is blocked for paths that are not in arena mode.
                Assert.True(detour.SetNearestPoly(door, false, false));
                Vector3[] path = new Vector3[16];
                uint[] polyPath = new uint[16];
                int count;
                // The start is given at y 0.2 and is snapped onto the floor. The path's last point
                // must be the goal itself at y 0, not a stop short of it.
                Assert.True(detour.FindPath(new Vector3(-14, 0.2f, 0), new Vector3(14, 0.2f, -10), path, polyPath, false, out count));
                Assert.Equal(new Vector3(14, 0, -10), path[count - 1]);
            }
            content.Dispose();
            File.Delete(pak);
        }
    }
}
