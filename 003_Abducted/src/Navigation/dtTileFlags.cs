namespace Abducted
{
    /// <summary>
    /// Tile flag bits; DT_TILE_FREE_DATA is the 0x01 bit, combinable by OR.
    /// </summary>
    enum dtTileFlags
    {
        DT_TILE_FREE_DATA = 0x01,   // the navigation mesh owns the tile data
    }
}
