using System;

namespace United.DM.SDM.CbiPlatform.Util
{
    /// <summary>
    /// IEEE CRC-32 (reflected polynomial 0xEDB88320), continued from a previous value the way
    /// zlib's crc32() is, so an initial value of 0 starts a new CRC.
    /// </summary>
    public class Crc32Calculator
    {
        private static readonly UInt32[] table = BuildTable();

        private static UInt32[] BuildTable()
        {
            var result = new UInt32[256];
            for (UInt32 n = 0; n < 256; n++)
            {
                UInt32 c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                result[n] = c;
            }
            return result;
        }

        public UInt32 GenCrc32(UInt32 initial, byte[] data, int offset, UInt32 length)
        {
            UInt32 crc = ~initial;
            for (int i = offset; i < offset + length; i++)
            {
                crc = table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }
            return ~crc;
        }
    }
}
