/*
 * Turns a string into compact text and back: UTF-8 bytes are deflated and the result is encoded
 * with the Ascii85 codec, and Decompress undoes those steps in reverse order. The marks flag is
 * passed to the codec's EnforceMarks in both directions.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BelmeVo
{
    static public class Compression
    {
        static public string Compress( string info, bool marks = false )
        {
            byte[] raw = Encoding.UTF8.GetBytes(info);
            MemoryStream mem = new MemoryStream();
            // leaveOpen is true so that closing the deflate stream, which flushes its final block
            // into mem, leaves mem readable for ToArray.
            DeflateStream df = new DeflateStream(mem, CompressionMode.Compress, true);
            df.Write(raw, 0, raw.Length);
            df.Close();
            mem.Position = 0;
            byte[] datacomp = mem.ToArray();
            mem.Close();
            Ascii85 codec = new Ascii85() { EnforceMarks = marks };
            return codec.Encode(datacomp);
        }

        static public string Decompress( string info, bool marks = false )
        {
            Ascii85 codec = new Ascii85();
            codec.EnforceMarks = marks;
            byte[] datacomp = codec.Decode(info);
            MemoryStream mem = new MemoryStream(datacomp);
            DeflateStream df = new DeflateStream(mem, CompressionMode.Decompress);
            List<byte> rawlist = new List<byte>();
            while (true)
            {
                // Reads one byte at a time until ReadByte returns -1 at end of stream, collecting
                // into a list because the inflated length is not known ahead.
                int u = df.ReadByte();
                if (u == -1) break;
                rawlist.Add((byte)u);
            }
            df.Close();
            byte[] raw = rawlist.ToArray();
            return Encoding.UTF8.GetString(raw);
        }
    }
}
