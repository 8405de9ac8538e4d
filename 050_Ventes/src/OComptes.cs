using System;
using System.Collections.Generic;
using System.Text;
using RepGestionSQL;
using RepCommon;

namespace Ventes
{
	/// <summary>Centralise les comptes clients (avoirs, acomptes, arhes, chèques à différés)</summary>
	public class OComptes : List<OCompte>
	{
		private DateTime _DateVte;

		/// <summary> Retourne le total des acomptes de la vente en cours</summary>
		public Decimal TotalAcompte
		{
			get { return _TotalAcompte; }

		}

		/// <summary> Retourne le total des arrhes de la vente en cours</summary>
		public Decimal TotalArrhes
		{
			get { return _TotalArrhes; }

		}

		/// <summary> Retourne le total des crédit de la vente en cours</summary>
		public Decimal TotalCredit
		{
			get { return _TotalCredit; }
		}

		/// <summary> Retourne le total des avoirs de la vente en cours</summary>
		public Decimal TotalAvoir
		{
			get { return _TotalAvoir; }
		}

		/// <summary> Retourne le total des chèques restant à venir pour les chèques différés</summary>
		public Decimal TotalCheDifRestant
		{
			get { return _TotalCheDifRestant; }
		}

		/// <summary>Retourne le nombre d'avoirs en cours</summary>
		public int NBAvoir
		{
			get { return _NBAvoir; }

		}

		/// <summary>Retourne le nombre de crédits en cours</summary>
		public int NBCredit
		{
			get { return _NBCredit; }
		}

		/// <summary> Retourne le nombre de chèques différés en cours</summary>
		public int NBChequeDif
		{
			get { return _NBChequeDif; }
		}

		/// <summary>Retourne le nombre d'acomptes en cours</summary>
		public int NBAcompte
		{
			get { return _NBAcompte; }
		}

		/// <summary>Retourne le nombre d'arrhes en cours</summary>
		public int NBArrhes
		{
			get { return _NBArrhes; }
		}

		private decimal _TotalCredit = 0;
		private decimal _TotalAvoir = 0;
		private decimal _TotalAcompte = 0;
		private decimal _TotalArrhes = 0;
		private decimal _TotalCheDifRestant = 0;

		private int _NBAvoir = 0;
		private int _NBCredit = 0;
		private int _NBChequeDif = 0;
		private int _NBAcompte = 0;
		private int _NBArrhes = 0;

		public OComptes(DateTime DateVte)
		{
			_DateVte = DateVte;
		}

		/// <summary>
		/// Permet d'ajouter un compte dans la liste pour réaliser les balances de comptes du client
		/// </summary>
		/// <param name="OCompte">OCompte</param>
		public new void Add(OCompte OCompte)
		{
			base.Add(OCompte);
			//Les avoirs ayant un reliquat
			if (((int)OCompte.ComportementReglement & 133693440) == 3670016)
			{
				_NBAvoir++;
				_TotalAvoir += OCompte.Rg;
			}
			//Les crédits ayant un reliquat
			else if (((int)OCompte.ComportementReglement & 133693440) == 4194304)
			{
				_NBCredit++;
				_TotalCredit += OCompte.Rg;
			}
			//Les acomptes ayant un reliquat
			else if (((int)OCompte.ComportementReglement & 133693440) == 4718592)
			{
				_NBAcompte++;
				_TotalAcompte += OCompte.Rg;
			}
			//Les arrhes ayant un reliquat
			else if (((int)OCompte.ComportementReglement & 133693440) == 5242880)
			{
				_NBArrhes++;
				_TotalArrhes += OCompte.Rg;
			}
			//Les chèques différés
			else if (((int)OCompte.ComportementReglement & 64) == 64)
			{
				_NBChequeDif++;
				// Every deferred cheque is counted, but only those debited after the sale date add
				// to the remaining total; a strictly later date is required, so a cheque due on
				// the sale day is excluded.
				if (OCompte.Date_dif > _DateVte)
				{
					_TotalCheDifRestant += OCompte.Rg;
				}
			}
		}

		/// <summary>
		/// Permet d'ajouter une serie de compte dans la liste
		/// </summary>
		/// <param name="IOComptes">Liste de OCompte</param>
		public void AddRange(IEnumerable<OCompte> IOComptes)
		{
			foreach (OCompte A in IOComptes)
			{
				Add(A);
			}
		}

		/// <summary>
		/// Supprime l'ensemble des comptes et remet les totaux à 0;
		/// </summary>
		public new void Clear()
		{
			base.Clear();
			_TotalCredit = 0;
			_TotalAvoir = 0;
			_TotalCheDifRestant = 0;
			_TotalAcompte = 0;
			_TotalArrhes = 0;
			_NBAvoir = 0;
			_NBCredit = 0;
			_NBChequeDif = 0;
			_NBArrhes = 0;
			_NBAcompte = 0;
		}

		/// <summary>
		/// Removal is refused because the totals cannot be reduced; Clear is the only way to empty
		/// the list.
		/// </summary>
		public new void RemoveRange(int index, int count)
		{
			throw new Exception("Fonction OComptes non supportée");
		}

		public new void RemoveAt(int index)
		{
			throw new Exception("Fonction OComptes non supportée");
		}

		public new void RemoveAll(Predicate<OCompte> pOCompte)
		{
			throw new Exception("Fonction OComptes non supportée");
		}

		public new void Remove(OCompte OCompte)
		{
			throw new Exception("Fonction OComptes non supportée");
		}

		/// <summary>
		/// Trie le tableau par date_vte décroissante
		/// </summary>
		new public void Sort()
		{
			base.Sort(new Comp());
		}

		private class Comp : IComparer<OCompte>
		{
			public int Compare(OCompte x, OCompte y)
			{
				// Negated comparison gives newest sale date first.
				return -x.Date_Vte.CompareTo(y.Date_Vte);
			}
		}

		/// <summary>
		/// Créaiton d'une liste de comptes à l'aide d'une DataReader
		/// </summary>
		/// <param name="No_Membre">No_Membre : Filtre à utiliser</param>
		/// <param name="Source">Statut: variable contenant une connection ouverte</param>
		/// <returns>OComptes</returns>
		public static OComptes CreateToMembre(String No_Membre, DateTime DateVte, SQLDirectReader Source)
		{

			OComptes Comptes = new OComptes(DateVte);

			SQLDirectReader Req = new SQLDirectReader(Source.SQLConnection,
				" SELECT e.date_vte, c.rg, r.type_reg, r.libelle, c.date_dif, r.flag" +
				" FROM modreg AS c" +
				" LEFT JOIN ligvte as l USING(no_ligvte)" +
				" LEFT JOIN carte as ca USING(no_carte)" +
				" LEFT JOIN entvte as e USING(no_entvte)" +
				" LEFT JOIN reglement AS r USING(no_reglement)" +
				String.Format(" WHERE ca.no_membre = '{0}' AND (r.flag & {1} IN('{2}', '{3}', '{4}', '{5}') OR  r.flag & {6} = '{6}') AND c.quarantaine <> '{7}'",
					No_Membre == null ? null : No_Membre.Replace("'", "''"), 133693440, 3670016, 4194304, 5242880, 4718592, 64, 1));
			Req.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(Compte_DatasTraitment);
			Req.ContextData = Comptes;
			Req.Execute(Source);
			return Comptes;
		}

		private static void Compte_DatasTraitment(RepGestionSQL.SQLDirectReader Reader, RepGestionSQL.SQLReaderResult SqlDataResult)
		{
			OComptes Comptes = (OComptes)Reader.ContextData;
			while (SqlDataResult.DataReader.Read())
			{
				Reader.CancelCheck();
				OCompte OCompte = new OCompte();
				OCompte.Date_Vte = SqlDataResult.DataReader.GetDateTime(0);
				OCompte.Rg = SqlDataResult.DataReader.GetDecimal(1);
				OCompte.Type_Reg = SqlDataResult.DataReader.GetString(2);
				OCompte.Libelle = SqlDataResult.DataReader.GetString(3);

				// A null debit date becomes DateTime.MinValue, which is never later than the sale
				// date and so never adds to the remaining cheque total.
				if (!SqlDataResult.DataReader.IsDBNull(4))
				{
					OCompte.Date_dif = SqlDataResult.DataReader.GetDateTime(4);
				}
				else
				{
					OCompte.Date_dif = DateTime.MinValue;
				}
					OCompte.ComportementReglement = (RepCommon.ComportementReglement)SqlDataResult.DataReader.GetInt32(5);

				Comptes.Add(OCompte);
			}
			// Sorted once after all rows are read, not per row.
			Comptes.Sort();
		}

		
	}
}
