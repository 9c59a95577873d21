using System;
using System.Text.RegularExpressions;

namespace BelmeVo.PlugIns
{
    /// <summary>
    /// Efficiency of the power supplies PmbusNode knows. AX models measure their input power;
    /// HX and RM models report only output, so their input comes from the series' efficiency
    /// curve: the 80 PLUS minimums at 20, 50 and 100 % load, for 115 V and 230 V mains.
    /// </summary>
    public static class PowerCurves
    {
        private static readonly double[] loads = { 0.2, 0.5, 1.0 };

        // 80 PLUS levels, in percent at 20/50/100 % load: { 115 V internal, 230 V EU internal }.
        private static readonly double[][] gold = { new double[] { 87, 90, 87 }, new double[] { 90, 92, 89 } };
        private static readonly double[][] platinum = { new double[] { 90, 92, 89 }, new double[] { 92, 94, 90 } };

        /// <summary>
        /// Returns the efficiency in percent. For HX and RM, inPower is set from outPower and the
        /// curve at this load; mains below 180 V takes the 115 V curve.
        /// </summary>
        public static double Interpolate(ref double outPower, ref double inPower, double volts, string psuName)
        {
            string name = psuName.ToUpperInvariant();
            if (!name.StartsWith("HX") && !name.StartsWith("RM"))
            {
                return inPower > 0 ? 100.0 * outPower / inPower : 0;
            }

            double rated = double.Parse(Regex.Match(name, "[0-9]+").Value);
            double[] curve = (name.StartsWith("RM") ? gold : platinum)[volts < 180 ? 0 : 1];
            double load = Math.Min(Math.Max(outPower / rated, loads[0]), loads[2]);
            int i = load <= loads[1] ? 0 : 1;
            double eff = curve[i] + (curve[i + 1] - curve[i]) * (load - loads[i]) / (loads[i + 1] - loads[i]);

            inPower = outPower * 100.0 / eff;
            return eff;
        }
    }
}
