/*
 * Models a client family whose members sit in a TMembres list and whose default address is written
 * together with the family. Factories build a new family with one chief member, or read one by
 * family number or by member number. ToClient, ToMembre and ToChef reorganise membership and
 * return the instructions to persist it, while ChangeAdresses swaps the default address between
 * the family and a member.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using GestionBase.ClassWrite.StuctureTable;
using RepGestionBase.Replication;
using RepCommon;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// Class de type Write représentant une famille de clients pour la table FamilleClient.
	/// Composée de n membres.
	/// </summary>
	public sealed class TFamilleClient : AFamilleClient
	{
        /// <summary>
        /// 
        /// </summary>
        public TMembres Membres
        {
            get { return _Membres; }
        }
		internal TMembres _Membres = new TMembres();

		#region Constructeur
		/// <summary>
		/// 
		/// </summary>
		public TFamilleClient():base()
		{}
		#endregion

		#region Creation
		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public static TFamilleClient CreateFamilleClient()
		{
			TFamilleClient Nouveau = new TFamilleClient();
			// The single member is made chief and given an empty family number before anything is
			// written.
			Nouveau.Membres.Add(TMembre.CreateMembre());
			Nouveau.Membres[0].Chef = true;
			Nouveau.Membres[0].No_FamilleClient = "";

			return Nouveau;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="No_FamilleClient"></param>
		/// <param name="Source"></param>
		/// <returns></returns>
		public static TFamilleClient CreateFamilleClient (string No_FamilleClient, SQLDirectReader Source) 
		{
			TFamilleClient UnClient = new TFamilleClient();
			UnClient.Traitment = Source;
			UnClient.Read("familleclient.no_familleclient = '" + ("" + No_FamilleClient).Replace("'", "''") + "'");
			return UnClient;
		}	
		
		/// <summary>
		/// 
		/// </summary>
		/// <param name="No_Membre"></param>
		/// <returns></returns>
		public static TFamilleClient CreateFamilleClientToMembre(string No_Membre, SQLDirectReader Source)
		{
            TFamilleClient UnClient = new TFamilleClient();
            // The member condition is set on the list before Read, so it is already in place when
            // the family, found through the member's family number, is loaded.
            UnClient._Membres.Conditions = string.Format("membre.no_membre = '{0}'", ("" + No_Membre).Replace("'", "''"));
			UnClient.Traitment = Source;
			UnClient.Read("familleclient.no_familleclient IN (SELECT cm.no_familleclient FROM membre AS cm WHERE cm.no_membre = '"+("" + No_Membre).Replace("'", "''")+"')");
			return UnClient;
		}	
		#endregion

		#region Change
		/// <summary>
		/// 
		/// </summary>
		/// <param name="No_Membre"></param>
		/// <returns></returns>
		public Instructions ToClient(string No_Membre)
		{
			// Family and address numbers are cleared. The chosen member then becomes chief and the
			// sole entry, after both the list and _ListeNoInitial are emptied. The result is this
			// family's own InstructionWrite.
			_I_No_FamilleClient = "";
			_C_No_Adresses  = "";
			_Adresses._I_No_Adresses = "";
			TMembre UnMembre = _Membres.RetClassWrite(No_Membre);
			UnMembre.Chef = true;
			UnMembre.No_FamilleClient = "";
			_Membres._ListeNoInitial.Clear();
			_Membres.Clear();
			_Membres.Add(UnMembre);
			return InstructionWrite();
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="No_Membre"></param>
		/// <param name="NewFamilleClient"></param>
		/// <returns></returns>
		public Instructions ToMembre(string No_Membre, TFamilleClient NewFamilleClient)
		{
			Instructions Inst = new Instructions();

			// Nothing happens when the target is the same family. Otherwise the member leaves both
			// lists here, joins the target as non-chief, and only the target's instructions are
			// returned.
			if (NewFamilleClient.No_FamilleClient != No_FamilleClient) 
			{
				TMembre UnMembre = Membres.RetClassWrite (No_Membre);
				UnMembre.Chef = false;
				UnMembre.No_FamilleClient = NewFamilleClient.No_FamilleClient;
				_Membres.Remove(UnMembre);
				_Membres._ListeNoInitial.Remove(UnMembre);
                NewFamilleClient.Membres.Add (UnMembre);

				Inst.Add (NewFamilleClient.InstructionWrite());
			}
			
			return Inst;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="No_Membre"></param>
		/// <param name="No_FamilleClient"></param>
		/// <returns></returns>
		public static Instructions ToChef(string No_Membre, string No_FamilleClient)
		{
			Instructions Inst = new Instructions();

            // Order matters: every member of the family is first set non-chief, then the one
            // member is set chief. Reversed, the first update would undo the second.
            Inst.Add(new InstructionUpdateWithCondition("membre", new Field[]{new Field("chef", "false")}, "no_familleclient = '{0}'", new Field("no_familleclient", No_FamilleClient)) { Erreur = false });
			Inst.Add(new InstructionUpdate ("membre", new Field[]{new Field("chef", "true")}, No_Membre));
			
			return Inst;
		}
		#endregion

		#region Update Write
		/// <summary>
		/// 
		/// </summary>
		public override Instructions InstructionWrite()
		{
			// Address instructions come first. When there are any, the family's own instructions
			// are added inside the first one's Instructions rather than beside it.
			Instructions Inst = _Adresses.InstructionWrite();
			if (Inst.Count == 0)
			{
				Inst = base.InstructionWrite();
			}
			else 
			{
				Inst[0].Instructions.Add(base.InstructionWrite());
			}
			return Inst;
		}

		/// <summary>
		/// <param name="Adresses">La nouvelle adresse par defaut</param>
		/// </summary>
		public TAdresses ChangeAdresses (TAdresses Adresses)
		{
			TAdresses Inter = this.Adresses;
			// The swap needs a different address whose No_Membre is not null, empty or "%nil%".
			// For example, with A2 (member M7) replacing A1, the family takes A2, A1 gets M7, A2
			// gets "%nil%", and A1 is returned. Otherwise the argument comes back unchanged.
			if (Inter.No_Interne != Adresses.No_Interne && Adresses.No_Membre != null && Adresses.No_Membre != "" && Adresses.No_Membre != "%nil%")
			{
				No_Adresses = Adresses.No_Interne;
				_Adresses = Adresses;
				Inter.No_Membre = Adresses.No_Membre;
				Adresses.No_Membre = "%nil%";
			}
			else
			{
				return Adresses;
			}
			return Inter;
		}
		#endregion
	}
}
