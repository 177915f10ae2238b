using Microsoft.Xna.Framework;

namespace Abducted
{
    /// <summary>
    /// How a lightning bolt looks: its colours, width and how jagged it is.
    /// </summary>
    class LightningDescriptor
    {
        public Color InteriorColor = Color.White;
        public Color ExteriorColor = Color.LightBlue;
        public float InteriorWidth = 1.5f;
        public float ExteriorWidth = 6.0f;

        /// <summary>
        /// How many times each segment is split in two.
        /// </summary>
        public int Subdivisions = 5;

        /// <summary>
        /// Largest sideways offset of the first split, as a part of the bolt's length.
        /// </summary>
        public float JitterDeviation = 0.15f;

        /// <summary>
        /// The offset is divided by this at each further split.
        /// </summary>
        public float JitterDecayRate = 2.0f;

        /// <summary>
        /// A thick bolt, a new descriptor each time so callers may change it.
        /// </summary>
        public static LightningDescriptor ThickBolt2
        {
            get
            {
                LightningDescriptor descriptor = new LightningDescriptor();
                descriptor.InteriorWidth = 3.0f;
                descriptor.ExteriorWidth = 12.0f;
                descriptor.Subdivisions = 6;
                descriptor.JitterDeviation = 0.2f;
                return descriptor;
            }
        }
    }
}
