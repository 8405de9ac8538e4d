/*
 * Nests in the SaisiePLan form a class holding a list of boolean flags, derived from the generic
 * SerializableXml base with itself as type argument.
 */
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;
using TemplateObjet;
namespace PlanAchat
{
	/// <summary>
	/// Description résumée de SaisiePLan.
	/// </summary>
	public partial class SaisiePLan : AvForm.VForm
	{
        #region classe serialisation
        public class Serial_Visible : SerializableXml<Serial_Visible>
        {
            public List<bool> Visible;
            /// <summary>
            /// Keeps the given list reference, so caller and object share one list, and a null
            /// argument leaves Visible null.
            /// </summary>
            public Serial_Visible(List<bool> Visible)
            {
                this.Visible = Visible;
            }
            /// <summary>
            /// Starts with an empty list, so Visible is non-null after this constructor.
            /// </summary>
            public Serial_Visible()
            {
                Visible = new List<bool>();
            }
        }
        #endregion
	}
}
