using System;

namespace BSPLoader
{
    public static class BSPConstants
    {
        // power2_n[i] = 2^(i - 128), indexed with the exponent of a ColorRGBExp32 + 128
        public static readonly double[] power2_n = CreatePower2Table();

        static double[] CreatePower2Table()
        {
            // 256 entries cover every exponent from -128 to 127; for example, table[130] = 2^2 =
            // 4.
            double[] table = new double[256];
            for (int i = 0; i < table.Length; ++i)
                table[i] = Math.Pow(2, i - 128);
            return table;
        }
    }
}
