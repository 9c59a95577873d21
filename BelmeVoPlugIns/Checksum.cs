namespace BelmeVo.PlugIns
{
    /// <summary>
    /// CRC-8 (polynomial 0x07, initial value 0) carried in the last byte of a report.
    /// </summary>
    public static class Checksum
    {
        private static byte Crc8(byte[] data, int length)
        {
            byte crc = 0;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// Appends the CRC of the whole report, so the report grows by one byte.
        /// </summary>
        public static void AddChecksum(ref byte[] report)
        {
            int length = report.Length;
            System.Array.Resize(ref report, length + 1);
            report[length] = Crc8(report, length);
        }

        /// <summary>
        /// True when the last byte is the CRC of the bytes before it.
        /// </summary>
        public static bool CheckChecksum(byte[] report)
        {
            return report.Length > 1 && report[report.Length - 1] == Crc8(report, report.Length - 1);
        }
    }
}
