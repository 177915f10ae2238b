/*
 * Loads a saved navigation mesh from a game-supplied stream. It checks the set header's magic and
 * version, initialises a dtNavMesh from the header parameters, then reads tiles from the same
 * reader in sequence. Each early rejection closes the stream and returns null.
 */
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Abducted
{
    class NavMesh
    {
        // default header info
        public static int NAVMESHSET_MAGIC = 'M' << 24 | 'S' << 16 | 'E' << 8 | 'T'; //'MSET';
        public static int NAVMESHSET_VERSION = 1;
        public static dtNavMesh loadAll(AbductedGame game, string path)
        {
            Stream fp = game.LoadMesh(path);
            if (fp != null)
            {
                // Read header.
                BinaryReader reader = new BinaryReader(fp);

                NavMeshSetHeader header = NavMeshSetHeader.Read(reader);
                if (header.magic != NAVMESHSET_MAGIC)
                {
                    fp.Close();
                    return null;
                }
                if (header.version != NAVMESHSET_VERSION)
                {
                    fp.Close();
                    return null;
                }

                dtNavMesh mesh = new dtNavMesh();
                if (mesh == null)
                {
                    fp.Close();
                    return null;
                }
                uint status = mesh.Init(header.parameters);
                if (dtStatus.dtStatusFailed(status))
                {
                    fp.Close();
                    return null;
                }


                // Read tiles.
                for (int i = 0; i < header.numTiles; ++i)
                {
                    NavMeshTileHeader tileHeader = NavMeshTileHeader.Read(reader);
                    // A zero reference or size stops the loop early; tiles already added are kept,
                    // and the mesh is still returned.
                    if (tileHeader.tileRef == 0 || tileHeader.dataSize == 0)
                        break;

                    uint tileRef;
                    // The next tile header is read from wherever addTile leaves the shared reader.
                    mesh.addTile(reader, tileHeader.dataSize, (int)dtTileFlags.DT_TILE_FREE_DATA,tileHeader.tileRef, (uint)i, out tileRef);

                }

                fp.Close();

                return mesh;
            }

            // Reached when LoadMesh supplies no stream.
            return null;
        }
    }
}
