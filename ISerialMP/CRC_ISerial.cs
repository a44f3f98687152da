namespace ISerialMP
{
    /// <summary>
    /// CRC static class for custom CRC solution. There's also better ready to use solutions.
    /// </summary>
    public static class CRC
    {
        /// <summary>
        /// Generic CRC32 function
        /// </summary>
        public static uint CRC32(byte[] data, uint poly, uint firstCRC)
        {
            // Bits are processed most significant first, with no reflection of input or output and
            // no final XOR; any of those is left to the caller.
            uint crc32 = firstCRC;
            // Passing a previous result as firstCRC continues the checksum over more data.
            foreach (byte d in data)
            {
                crc32 ^= (uint)(d << 24);
                for (int i = 0; i < 8; i++)
                    if ((crc32 & 0x80000000) != 0)
                        crc32 = (crc32 << 1) ^ poly;
                    else
                        crc32 <<= 1;
            }
            return crc32;
        }

        /// <summary>
        /// CRC32 with ethernet polynumeral
        /// </summary>
        public static uint CRC32_Ethernet(byte[] data, uint firstCRC = 0xFFFFFFFF)
        {
            return CRC32(data, 0x04C11DB7, firstCRC);
        }

        /// <summary>
        /// CRC16 Generic function (poly and first)
        /// </summary>
        public static ushort CRC16(byte[] data, ushort poly, ushort firstCRC)
        {
            ushort crc = firstCRC;

            for(int i = 0; i < data.Length; i++) 
            {
                // The byte enters the top 8 bits, and the ushort casts drop bits shifted past bit
                // 15.
                crc ^= (ushort)(data[i] << 8);

                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x8000) > 0)
                        crc = (ushort)((crc << 1) ^ poly);
                    else
                        crc <<= 1;
                }
            }

            return crc;
        }

        /// <summary>
        /// CRC16 Generic CCITT polinumeral
        /// </summary>
        public static ushort CRC16_CCITT(byte[] data, ushort firstCRC)
        {
            return CRC16(data, 0x1021, firstCRC);
        }
    }
}
