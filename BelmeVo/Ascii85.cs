using System;
using System.IO;
using System.Text;

namespace BelmeVo
{
    /// <summary>
    /// Standard Ascii85: every four bytes become five characters from '!' to 'u', a group of four
    /// zero bytes becomes 'z', and a short last group is padded and cut back.
    /// </summary>
    public class Ascii85
    {
        private const string PrefixMark = "<~";
        private const string SuffixMark = "~>";

        /// <summary>
        /// When true, Encode wraps the text in "&lt;~" and "~&gt;" and Decode requires them.
        /// </summary>
        public bool EnforceMarks = true;

        public string Encode(byte[] ba)
        {
            StringBuilder sb = new StringBuilder((ba.Length * 5) / 4 + 4);
            if (EnforceMarks)
            {
                sb.Append(PrefixMark);
            }

            for (int i = 0; i < ba.Length; i += 4)
            {
                int count = Math.Min(4, ba.Length - i);
                uint tuple = 0;
                for (int j = 0; j < 4; j++)
                {
                    tuple = (tuple << 8) | (j < count ? ba[i + j] : (uint)0);
                }

                // Only a whole group of zeros takes the short form.
                if (tuple == 0 && count == 4)
                {
                    sb.Append('z');
                    continue;
                }

                char[] chars = new char[5];
                for (int j = 4; j >= 0; j--)
                {
                    chars[j] = (char)(tuple % 85 + '!');
                    tuple /= 85;
                }
                sb.Append(chars, 0, count + 1);
            }

            if (EnforceMarks)
            {
                sb.Append(SuffixMark);
            }
            return sb.ToString();
        }

        public byte[] Decode(string s)
        {
            if (EnforceMarks)
            {
                if (!s.StartsWith(PrefixMark) || !s.EndsWith(SuffixMark))
                {
                    throw new Exception("Ascii85 text must start with " + PrefixMark + " and end with " + SuffixMark);
                }
                s = s.Substring(PrefixMark.Length, s.Length - PrefixMark.Length - SuffixMark.Length);
            }

            using (MemoryStream ms = new MemoryStream())
            {
                uint tuple = 0;
                int count = 0;
                foreach (char c in s)
                {
                    if (char.IsWhiteSpace(c))
                    {
                        continue;
                    }
                    if (c == 'z' && count == 0)
                    {
                        ms.Write(new byte[4], 0, 4);
                        continue;
                    }
                    if (c < '!' || c > 'u')
                    {
                        throw new Exception("Bad character '" + c + "' in Ascii85 text");
                    }

                    tuple = tuple * 85 + (uint)(c - '!');
                    count++;
                    if (count == 5)
                    {
                        WriteTuple(ms, tuple, 4);
                        tuple = 0;
                        count = 0;
                    }
                }

                if (count == 1)
                {
                    throw new Exception("Ascii85 text ends with a single character");
                }
                if (count > 1)
                {
                    // The missing characters are taken as 'u', the highest digit, so the cut
                    // bytes round back to what was encoded.
                    for (int j = count; j < 5; j++)
                    {
                        tuple = tuple * 85 + 84;
                    }
                    WriteTuple(ms, tuple, count - 1);
                }
                return ms.ToArray();
            }
        }

        private static void WriteTuple(Stream stream, uint tuple, int bytes)
        {
            for (int j = 0; j < bytes; j++)
            {
                stream.WriteByte((byte)(tuple >> (24 - j * 8)));
            }
        }
    }
}
