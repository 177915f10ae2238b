namespace Abducted
{
    /// <summary>
    /// One entry of a level's "_manifest" content (an AssetInfo[]): an asset the level loads in the background.
    /// </summary>
    class AssetInfo
    {
        public enum AssetType
        {
            /// <summary>A studio model (StudioModel).</summary>
            Model,
            /// <summary>An XNA Model.</summary>
            Prop,
            /// <summary>A decal texture.</summary>
            Decal,
            StudioModel = Model
        }

        public string name;
        public AssetType assetType;
    }
}
