/*
 * Binds the piece_jointe_imessage table for multiple inserts, attaches a Ref_PieceJointe class
 * table at construction and sets its nom on each addition.
 */
using RepMetier;
using RepCommon;

namespace norroZo
{
	namespace IMail
	{
		internal class Ref_PieceJointeMessage : TRefTable
		{
			#region Constructeur
			public Ref_PieceJointeMessage() : base("piece_jointe_imessage")
			{
				TypeInsWrite = TypeInsWrite.Multiple;

				EvConstruction += CreateClassTable;

				void CreateClassTable(object sender, EventArgsConstruction e)
				{
					TClassTable ClassTable = new TClassTable(e.Parent, new Ref_PieceJointe());

					// Read-only applies first, so the next call reopens only the four listed
					// columns.
					e.Parent.Comportement.ForceAll(TypeRW.RO);
					e.Parent.Comportement.Force(TypeRW.RW, "no_piece_jointe_imessage", "no_imessage", "no_piece_jointe", "nom");
				}

				EvAddNewClassTable += AttribuerTimbre;

				void AttribuerTimbre(object sender, EventArgsAddNewClassTable e)
				{
					// Champs must be an object array; its first element becomes nom.
					e.ClassTable["nom"] = ((object[])e.Champs)[0];
				}
			}
			#endregion
		}
	}
}
