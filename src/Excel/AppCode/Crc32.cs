/*
 * Computes a table-driven reflected CRC-32 of a string, first encoding it with the encoding named
 * by the shared language field; the 256-entry lookup table is built once, when the class is first
 * used.
 */
using System.Text;

namespace Excel.AppCode
{
    /// <summary>
    /// CRC32 校验：language 为计算前字符串所用的编码名称
    /// </summary>
    public static class Crc32
    {
        /// <summary>
        /// Sum reads this field on every call, so changing it changes the checksum of any text
        /// outside ASCII.
        /// </summary>
        public static string language = "GBK";

        private static readonly uint[] table = CreateTable();

        private static uint[] CreateTable()
        {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                t[i] = c;
            }
            return t;
        }

        public static uint Sum(string text)
        {
            // The register starts at all ones and the result is XORed with all ones again, so an
            // empty string yields 0.
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.GetEncoding(language).GetBytes(text))
            {
                crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
