using System;
using TemplateObjet;
using TemplateObjet.API;
using MelnoBex;

using AvSaisie;
using AvSaisie.Champs;

using Parametre;

namespace Ventes
{
	/// <summary>
	/// Payment amount box holding either a decimal or the cancel keyword as a string.
	/// </summary>
	public class EditBoxReg : EditBoxVte
	{
        public override Object Donnee
        {
            get
            {
                return _Donnee;
            }
            set
            {
                // The separators are normalised before parsing, so "1 234.5" and "1 234,5" both
                // read as 1234.5 under a French locale.
                String valeur = value.ToString();
                // Virer les séparateurs de millier.
                valeur = valeur.Replace(System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator, "").Trim();
                // Convertir le "." en "," selon la langue courante pour la conversion de double valeur
                valeur = valeur.Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator);
                
                if (FormatString.IsNumeric(valeur))
                {
                    _Donnee = Convert.ToDecimal(valeur, System.Globalization.NumberFormatInfo.CurrentInfo);
                    // On affiche avec le séparateur de millier
                    int usrsep = CurrentUser.Params.Comportement.TailleDecimal;
                    decimal val = Convert.ToDecimal(_Donnee);
                    decimal p = Convert.ToDecimal(Math.Pow(10, usrsep));
                    // If the amount has more decimals than the user setting, it is shown with 4 so
                    // the extra digits are not hidden: 12.345 with a setting of 2 gives 12.3450.
                    if (val * p != Math.Truncate(val * p))
                        usrsep = 4;
                    _Edit.Text = String.Format("{0:n" + usrsep + "}", _Donnee);
                }
                else
                {
                    // Input that is not numeric, such as the cancel keyword, is kept as it stands.
                    _Donnee = value;
                    _Edit.Text = _Donnee.ToString();
                }
            }
        }

		/// <summary>
		/// Returns true for a parseable amount or the cancel keyword; any other text restores the
		/// display of the last good value and returns false.
		/// </summary>
		public override bool OnValidating()
		{
			string _donnee = _Edit.Text.Trim();
			try
			{
				// Virer les séparateurs de millier.
                _donnee = _donnee.Replace(System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator, "").Trim();
				// Convertir le "." en "," selon la langue courante pour la conversion de double valeur
				_donnee = _donnee.Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator);
				_Donnee  = Convert.ToDecimal(_donnee, System.Globalization.NumberFormatInfo.CurrentInfo);
				return true;
			}
			catch
			{
				// on verifie si c'est un abandon du montant de l'avoir
				if (_donnee.ToUpper() == OVentes.Abandon)
				{
					_Donnee = _donnee;
					return true;
				}
                // Rewrites the box from the last accepted value, which discards what the user
                // typed.
                this.Donnee = this._Donnee;
			}   
			return false;
		}

        public override void Defaut()
        {
            this.Donnee = 0.0d;
        }

        #region Private Members
        // pour les types
        private Object _Donnee = 0;
        #endregion Private Members
    }
}
