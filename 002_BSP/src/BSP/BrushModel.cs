namespace BSPLoader
{
    public class BrushModel
    {
        public BaseMesh[] Meshes;
        public Level.ModelInfo Tag;
        public object Owner;        // game entity that draws the model itself (door, ...)
    }
}
