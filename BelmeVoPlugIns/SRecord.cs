/*
 * Loads a Motorola S-record firmware image into a 64 KiB memory image and checks it, so that a
 * node update can send it back out as records of a fixed size. The constructor parses S1, S2 and
 * S3 records into ProgROM and tracks the lowest and highest addresses they write. It then checks a
 * CRC-16 over part of the image against the word stored at 0x200C and throws on a mismatch. Line
 * and Lines then rebuild the bytes between StartAddress and EndAddress as S3 records of 16 data
 * bytes each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace BelmeVo.PlugIns
{
    public class SRecord
    {
        private const ushort poly = 0x1021;
        /// <summary>
        /// Lookup table shared by all instances for the MSB-first CRC-16 with polynomial 0x1021;
        /// entry i is the register after shifting byte i through eight steps from zero.
        /// </summary>
        private static ushort[] table;
        public const int ERR_THRESHOLD = 20;
        public const int SIZE_ROM = 65536;
        public const int PACKET_SIZE = 32;

        /// <summary>
        /// Both bounds start at opposite extremes so that the first data record sets each of them.
        /// </summary>
        public volatile int StartAddress = 0xFFFF;
        public volatile int EndAddress = 0;

        public string Name;

        byte[] progROM;
        public byte[] ProgROM
        {
            get { return progROM; }
        }
        public ushort CRC
        {
            get;
            private set;
        }

        static SRecord()
        {
            table = new ushort[256];
            ushort temp, a;
            for (int i = 0; i < table.Length; i++)
            {
                temp = 0;
                a = (ushort)(i << 8);
                for (int j = 0; j < 8; j++)
                {
                    if (((temp ^ a) & 0x8000) != 0)
                        temp = (ushort)((temp << 1) ^ poly);
                    else
                        temp <<= 1;
                    a <<= 1;
                }
                table[i] = temp;
            }
        }

        public SRecord(string Name, byte[] filedata)
        {
            List<string> file_lines = new List<string>();
            this.Name = Name;
            using (var ms = new MemoryStream(filedata))
            {
                using (StreamReader reader = new StreamReader(ms))
                {
                    while (!reader.EndOfStream)
                        file_lines.Add(reader.ReadLine());
                }
            }
            // Sometimes we have an S-Record without all the line feeds
            // We need to handle it anyway
            if (file_lines.Count == 1)
            {
                string[] lines = file_lines[0].Split(new string[] { "S1" }, StringSplitOptions.RemoveEmptyEntries);
                // A piece before the first "S1", such as an S0 header, keeps its own type.
                for (int i = 0; i < lines.Length; i++)
                    if (i > 0 || file_lines[0].StartsWith("S1"))
                        lines[i] = "S1" + lines[i];
                file_lines = lines.ToList();
            }

            // Any byte that no record covers stays 0xFF.
            progROM = new byte[SIZE_ROM];
            for (int i = 0; i < SIZE_ROM; i++)
                progROM[i] = 0xFF;
            for (int i = 0; i < file_lines.Count; i++)
            {
                string line = file_lines[i];
                if (line.StartsWith("S1") || line.StartsWith("S2") || line.StartsWith("S3"))
                {
                    // The count covers the address, data and checksum bytes, so the loop reads all
                    // of them; with the count added in, a correct checksum byte, which is the
                    // complement of the rest, brings the byte sum to 0xFF.
                    int Len = Convert.ToInt32(line.Substring(2, 2), 16);
                    byte[] Data = new byte[Len];
                    byte sum = (byte)Len;
                    byte b;
                    for (int j = 0; j < Len; j++)
                    {
                        b = Convert.ToByte(line.Substring(4 + j * 2, 2), 16);
                        Data[j] = b;
                        sum += b;
                    }
                    if (sum != 0xFF)
                        throw new BadImageFormatException("S19 has bad checksum on line " + i);

                    // S1, S2 and S3 carry 2, 3 and 4 address bytes; e.g. an S1 with count 0x13
                    // holds 0x13 - 1 - 2 = 16 data bytes.
                    int addr_size = int.Parse(line.Substring(1, 1)) + 1;
                    int data_len = Len - 1 - addr_size;
                    int addr = Convert.ToInt32(line.Substring(4, addr_size * 2), 16);
                    if (addr < StartAddress)
                        StartAddress = addr;
                    if ((addr + data_len) > EndAddress)
                        EndAddress = addr + data_len;
                    for (int k = 0; k < data_len; k++)
                        progROM[(addr + k) % SIZE_ROM] = Data[k + addr_size];
                }
            }

            // On a little-endian machine the swap gives the big-endian word at 0x200C and 0x200D;
            // the CRC then covers 0x2010 up to 0x8FFF, skipping the four bytes from 0x200C.
            ushort CRCFromS19 = BitConverter.ToUInt16(progROM, 0x200C);
            CRCFromS19 = (ushort)((CRCFromS19 >> 8) | (CRCFromS19 << 8));
            ushort init = 0xFFFF;
            for (int i = 0x200C + 4; i < 0x9000; i++)
                init = (ushort)((init << 8) ^ table[(init >> 8) ^ (0xff & progROM[i])]);
            if (CRCFromS19 != init)
                throw new BadImageFormatException("S19 has bad CRC");
            CRC = init;
        }

        public string Line(int line)
        {
            uint addr = (uint)(StartAddress + (line * 0x10));
            // The count 0x15 is 4 address bytes plus 16 data bytes plus 1 checksum byte; the
            // checksum sums the count, address and data bytes, then complements the low byte.
            byte crc = (byte)(0x15 + (addr & 0xFF) + ((addr >> 8) & 0xFF) + ((addr >> 16) & 0xFF) + (addr >> 24));

            string ret = "S315" + addr.ToString("X8");
            byte data;
            for (int i = 0; i < 0x10; i++)
            {
                data = progROM[(addr + i) % SIZE_ROM];
                crc += data;
                ret += data.ToString("X2");
            }

            crc ^= 0xFF;
            ret += crc.ToString("X2");
            return ret;
        }

        public int Lines()
        {
            // Rounds up to whole 16-byte records; e.g. start 0x2000 and end 0x2021 give (0x21 +
            // 0x0F) / 0x10 = 3.
            return ((EndAddress - StartAddress + 0x0F) / 0x10);
        }

    }
}
