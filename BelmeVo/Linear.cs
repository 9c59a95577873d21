using System;

namespace BelmeVo
{
    public class Linear
    {
        /// <summary>
        /// Decodes a 16-bit value as a signed 5-bit exponent in the top bits and a signed 11-bit
        /// mantissa in the rest. For example, 0xF810 gives exp -1 and mant 16, which decodes to
        /// 8.0. The result is rounded to one decimal place.
        /// </summary>
        public static double ToFloat(UInt16 input_val)
        {
            int exp = input_val >> 11;
            int mant = input_val & 0x7ff;

            if (exp > 0xF)
            {
                exp = -(0x20 - exp);
            }

            if (mant > 0x3FF)
            {
                mant = -(0x800 - mant);
            }

            double result = mant * Math.Pow(2, exp);
            // Halves round away from zero, the same way for negative and positive values.
            result = Math.Round(result, 1, MidpointRounding.AwayFromZero);

            return result;
        }

        public static double ToFloat(byte[] data, int start_index = 0)
        {
            // The two bytes at start_index are decoded; a buffer too short for them gives 0.
            if (data == null || data.Length < start_index + 2)
            {
                return 0.0;
            }

            return ToFloat(BitConverter.ToUInt16(data, start_index));
        }

        /// <summary>
        /// Picks the largest exponent whose mantissa still fits, which keeps the most precision.
        /// For example, 8.0 gets exponent 7 and mantissa 0x400 does not fit, so 6 and 0x200.
        /// </summary>
        public static byte[] FromFloat(double value)
        {
            int exponent = 16;
            while (exponent > -15 && Math.Abs(Math.Round(value * Math.Pow(2, exponent))) > 0x3FF)
            {
                exponent--;
            }
            return FromFloat(value, exponent);
        }

        /// <summary>
        /// The mantissa is value times 2^exponent, clamped to ±0x3FF and masked to 11 bits. The
        /// stored exponent is the negated shift in 5-bit two's complement, packed into the top bits
        /// of the high byte.
        /// </summary>
        public static byte[] FromFloat(double value, int exponent)
        {
            byte[] b = new byte[2];
            int input_val;

            if (value >= 0)
            {
                input_val = (int)Math.Round(value * Math.Pow(2, exponent));
                if (input_val > 0x3FF)
                {
                    input_val = 0x3FF;
                }
            }
            else
            {
                input_val = (int)Math.Round(value * Math.Pow(2, exponent));
                if (input_val < -(0x3FF))
                {
                    input_val = -(0x3FF);
                }
                input_val &= 0x7FF;
            }

            b[0] = (byte)(input_val & 0xFF);

            if (exponent > 0)
            {
                exponent = 0x100 - exponent;
            }
            else
            {
                exponent = -exponent;
            }

            exponent = (byte)((exponent << 3) & 0xFF);
            b[1] = (byte)(((input_val >> 8) & 0xFF) | exponent);

            return b;
        }
    }
}
