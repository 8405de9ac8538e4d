/*
 * Derives background colours by passing a colour through Drawsplus.HLS_Transform with fixed
 * offsets: (-50, -30) for FondFoncer and (-15, -10) for FondClair, starting from the current
 * user's ParamsCouleurfond1 unless FondClair is given a colour.
 */
using System.Drawing;
using System.Windows.Forms;
using Parametre;
using utilitaires;

namespace MelnoBex.Block
{
    public class MetroColor
    {
        public static Color FondFoncer()
        {

            return Drawsplus.HLS_Transform(CurrentUser.Params.Theme.ParamsCouleurfond1, -50, -30);
        }

        public static Color FondClair()
        {
            return Drawsplus.HLS_Transform(CurrentUser.Params.Theme.ParamsCouleurfond1, -15, -10);
        }
        public static Color FondClair(Color Color)
        {
            return Drawsplus.HLS_Transform(Color, -15, -10);
        }
    }
}
