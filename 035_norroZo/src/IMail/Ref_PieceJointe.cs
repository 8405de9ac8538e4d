using RepMetier;

namespace norroZo
{
	namespace IMail
	{
		/// <summary>
		/// Pièce jointe (table piece_jointe), rattachée à un message par Ref_PieceJointeMessage ; ses blocs de
		/// données sont dans piece_jointe_data.
		/// </summary>
		internal class Ref_PieceJointe : TRefTable
		{
			public Ref_PieceJointe() : base("piece_jointe")
			{
			}
		}
	}
}
