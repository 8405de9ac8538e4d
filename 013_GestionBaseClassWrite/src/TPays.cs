/*
 * Sealed concrete country record that adds nothing to APays.
 */
using GestionBase.ClassWrite.StuctureTable;

namespace GestionBase.ClassWrite
{
	public sealed class TPays : APays
	{
		public TPays()
		{
		}
	}
}
