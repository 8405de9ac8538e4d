using System.Collections.Generic;
using TemplateObjet.ParamsControl;
using RepCommon;
using System;

namespace RepGestionBase.Utilitaire.MessageLog
{
	/// <summary>
	/// Provides all method for using interface
	/// </summary>

	public abstract class MsgHtml:IMsgHtml
	{
		#region IMsgHtml Members

		/// <summary>
		/// Returns an HTML fragment for the journal. The bracketed tokens such as [(VEN n)] are
		/// left in the output for later resolution.
		/// </summary>
		public abstract string ToStringForHtml(IParamsValues UserParam);

		/// <summary>
		/// Magasin;O/N(debit);O/N(en attente);O/N(Modification);Profil courant;[(VEN codeVendeur)];Code;Carte de fidélisation;Client;[(SYM Magasin)]
		/// </summary>
		/// <returns></returns>
		public abstract List<string> ToStringForCSV(IParamsValues UserParam, DateTime datetime, Typeligne typeligne, string entete);

		#endregion
	}
}
