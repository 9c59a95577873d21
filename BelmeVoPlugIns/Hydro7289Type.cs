/*
 * Declares a two-member enum with implicit values H80iGT = 0 and H100iGTX = 1.
 */
using System.Windows.Forms;



namespace BelmeVo.PlugIns
{
    public enum Hydro7289Type
    {
        H80iGT,
        H100iGTX
    }

}
