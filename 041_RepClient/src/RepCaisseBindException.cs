using System;
using LoadResources;

namespace RepClient
{
	/// <summary>
	/// La caisse demandée est déjà affectée
	/// </summary>
	public class RepCaisseBindException : Exception
	{
		public RepCaisseBindException() : base(LoadPack.Translate("Cette caisse est déjà affectée à un autre poste !")) { }
	}
}
