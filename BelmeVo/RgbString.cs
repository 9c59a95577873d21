/*
 * Converts between "#RRGGBB" hex strings and three-byte RGB values, scaling each channel by an
 * optional per-channel gamma factor.
 */
using System;
using System.Globalization;

namespace BelmeVo
{
    public class RgbString
    {
        public static byte[] ToRgb(string s_rgb, double[] gamma = null)
        {
            if (gamma == null)
            {
                gamma = new double[] { 1, 1, 1 };
            }
            NumberStyles styles = NumberStyles.HexNumber;

            s_rgb = s_rgb.Trim('#');
            // For "#FF8000", v is 0xFF8000, giving R=255, G=128 and B=0 before gamma is applied.
            uint v = uint.Parse(s_rgb, styles);
            byte R = (byte)(((v >> 16) & 0xFF) * gamma[0]);
            byte G = (byte)(((v >> 8) & 0xFF) * gamma[1]);
            byte B = (byte)(((v >> 0) & 0xFF) * gamma[2]);
            return new byte[] { R, G, B };
        }


        public static string FromRgb(byte[] data, int start = 0, double[] gamma = null)
        {
            if (gamma == null)
            {
                gamma = new double[] { 1, 1, 1 };
            }
            if (data == null) return "#000000";

            // For example, start=1 with a three-byte array gives 4 > 3, so the method returns
            // black.
            if ((start + 3) > data.Length) return "#000000";

            byte R = (byte)(data[start] / gamma[0]);
            byte G = (byte)(data[start+1] / gamma[1]);
            byte B = (byte)(data[start+2] / gamma[2]);
            return string.Format("#{0:X2}{1:X2}{2:X2}", R, G, B);
        }
    }
}
