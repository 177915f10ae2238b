using Microsoft.Xna.Framework;

namespace BSPLoader
{
    public class ModelInfo
    {
        public int materialIndex;
        public Vector3 origin;
        public int cubeMap;
        public bool useOffset;      // material scrolls its texture by an offset
    }
}
