// Stand-in for a C-Link USB bridge and the nodes behind it, which cannot be had here: a Stream
// that Hid is built on. It reads the packets of the UsbClink stand-in (stubs/UsbClink.c) and
// keeps one register map per channel, loaded from a text file of lines
// "<channel> <register in hex> <bytes in hex>" ('#' starts a comment), and a line "pid <hex>" that
// gives the bridge's USB product id (Pid, default 0C04, the C-Link bridge; 1C00 and 1C03 to 1C0D
// are PMBus power supplies, whose node is channel 0). A read answers the bytes
// stored for the register, as many as the command asks, zeros where nothing is stored; a write
// stores its bytes and is acknowledged with 0xAC 0xE1; a channel with no map does not answer.
// Boot loader packets (SimpleIO.Send and SendWithCRC) are acknowledged, and each S-record line
// sent with a good checksum is kept in Flashed. No register has any meaning to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BelmeVo.PlugIns;

namespace Stubs
{
    public class StandInBridge : Stream
    {
        public readonly SortedDictionary<int, SortedDictionary<int, byte[]>> Channels = new SortedDictionary<int, SortedDictionary<int, byte[]>>();
        public readonly List<string> Flashed = new List<string>();
        public readonly int Size;
        public readonly int Pid = 0x0C04;
        private byte[] answer;

        public StandInBridge(string registerFile, int size = 64)
        {
            Size = size;
            foreach (string line in File.ReadAllLines(registerFile))
            {
                string[] parts = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                if (parts[0] == "pid")
                {
                    Pid = Convert.ToInt32(parts[1], 16);
                    continue;
                }
                int channel = int.Parse(parts[0]);
                if (!Channels.ContainsKey(channel))
                {
                    Channels[channel] = new SortedDictionary<int, byte[]>();
                }
                string hex = parts.Length > 2 ? string.Concat(parts.Skip(2)) : "";
                Channels[channel][Convert.ToInt32(parts[1], 16)] = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] p = new byte[count];
            Array.Copy(buffer, offset, p, 0, count);
            List<byte> a = new List<byte>();
            answer = null;
            if (p[0] == 0x09)
            {
                if (!Checksum.CheckChecksum(p))
                {
                    return;
                }
                Flashed.Add(Encoding.ASCII.GetString(p, 1, p.Length - 2).TrimEnd('\0'));
                byte[] ack = new byte[Size - 1];
                ack[0] = 0x09;
                Checksum.AddChecksum(ref ack);
                answer = ack;
                return;
            }
            if (p[0] == 0x0F)
            {
                a.Add(0x0F);
            }
            else
            {
                a.Add((byte)'R');
                a.Add(p[1]);
                int q = 2;
                for (int i = 0; i < p[1]; i++)
                {
                    int channel = p[q], type = p[q + 1], register = p[q + 3], length = p[q + 4];
                    CommandSize size = (CommandSize)p[q + 2];
                    q += 5;
                    SortedDictionary<int, byte[]> map;
                    if (!Channels.TryGetValue(channel, out map))
                    {
                        a.AddRange(new byte[] { 1, 0 });
                    }
                    else if (type == (int)CommandType.Write)
                    {
                        map[register] = p.Skip(q).Take(length).ToArray();
                        a.AddRange(new byte[] { 0, 2, 0xAC, 0xE1 });
                    }
                    else
                    {
                        int want = (size == CommandSize.Byte || size == CommandSize.CmdByte) ? 1 : size == CommandSize.CmdWord ? 2 : length;
                        byte[] stored;
                        map.TryGetValue(register, out stored);
                        a.Add(0);
                        a.Add((byte)want);
                        a.AddRange((stored ?? new byte[0]).Concat(new byte[want]).Take(want));
                    }
                    if (type == (int)CommandType.Write)
                    {
                        q += length;
                    }
                }
            }
            answer = a.Concat(new byte[Math.Max(0, Size - a.Count)]).ToArray();
        }

        /// <summary>
        /// Gives the answer to the last packet once; with none, the read times out.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (answer == null)
            {
                throw new TimeoutException();
            }
            int n = Math.Min(count, answer.Length);
            Array.Copy(answer, 0, buffer, offset, n);
            answer = null;
            return n;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
