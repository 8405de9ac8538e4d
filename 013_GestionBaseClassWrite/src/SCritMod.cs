/*
 * Holds one critmod row as SCritMod, with SCritMods as its collection. Each of the four level keys
 * is stored lowercase and copied into the matching level object, so that object always carries the
 * row's foreign key, and only a real change sets _Modifier. The first and last sale dates start at
 * DateTime.MinValue and are filled only by SModele._LectureDate. After a row is read, Construction
 * replaces an empty photo sequence key with "%nil%".
 */
using System;
using System.Collections.Generic;
using System.Data;
using GestionBase.ClassWrite.StuctureTable;
using TemplateObjet;

namespace GestionBase.ClassWrite
{
	public class SCritMods : TClassWrites<SCritMod>
	{ }


	public class SCritMod : ACritmod
	{
		/// <summary>
		/// Both dates keep DateTime.MinValue when the article query in SModele returns no real date
		/// for this critmod.
		/// </summary>
		internal DateTime _PerDateVte = DateTime.MinValue;
		internal DateTime _DerDateVte = DateTime.MinValue;
		[NonReaded]
		internal RArticles _Articles = new RArticles();

		[NonReaded]
		[NonWrited]
		internal TGencods _Gencods;

		#region Cross Table
		[NonWrited]
		internal LNiveau1 _Niveau1 = new LNiveau1();
		[NonWrited]
		internal LNiveau2 _Niveau2 = new LNiveau2();
		[NonWrited]
		internal LNiveau3 _Niveau3 = new LNiveau3();
		[NonWrited]
		internal LNiveau4 _Niveau4 = new LNiveau4();

		#endregion
		#region Key of CritMods
		[NonWrited]
		internal LCollection _Collection = new LCollection();
		[NonWrited]
		internal LSaison _Saison = new LSaison();
		#endregion

		#region Gestion des clefs
		public override string No_Niveau1
		{
			get { return _C_No_Niveau1; }
			set
			{
				// The comparison uses the lowered value, so with "abc" stored, assigning "ABC"
				// changes nothing and leaves _Modifier as it was. The value must not be null,
				// since ToLower is called on it.
				if (_C_No_Niveau1 != value.ToLower())
				{
					_C_No_Niveau1 = value.ToLower();
					// SModele.ListCrit writes this level object next to the critmod row, so its
					// key has to match the foreign key stored here.
					_Niveau1._I_No_Niveau1 = _C_No_Niveau1;
					_Modifier = true;
				}
			}
		}

		public override string No_Niveau2
		{
			get { return _C_No_Niveau2; }
			set
			{
				if (_C_No_Niveau2 != value.ToLower())
				{
					_C_No_Niveau2 = value.ToLower();
					_Niveau2._I_No_Niveau2 = _C_No_Niveau2;
					_Modifier = true;
				}
			}
		}

		public override string No_Niveau3
		{
			get { return _C_No_Niveau3; }
			set
			{
				if (_C_No_Niveau3 != value.ToLower())
				{
					_C_No_Niveau3 = value.ToLower();
					_Niveau3._I_No_Niveau3 = _C_No_Niveau3;
					_Modifier = true;
				}
			}
		}

		public override string No_Niveau4
		{
			get { return _C_No_Niveau4; }
			set
			{
				if (_C_No_Niveau4 != value.ToLower())
				{
					_C_No_Niveau4 = value.ToLower();
					_Niveau4._I_No_Niveau4 = _C_No_Niveau4;
					_Modifier = true;
				}
			}
		}
		#endregion

		// Accès dates de vente première et dernière
		public DateTime DerDateVte { get { return _DerDateVte; } }
		public DateTime PerDateVte { get { return _PerDateVte; } }

		#region Accès
		/// <summary>
		/// retourne la liste des articles
		/// </summary>
		public RArticles Articles { get { return _Articles; } }
		/// <summary>
		/// retourne la liste des gencods
		/// </summary>
		public TGencods Gencods { get { return _Gencods; } set { _Gencods = value; } }

		#region Attribut cross table
		public LNiveau1 Niveau1 { get { return _Niveau1; } }
		public LNiveau2 Niveau2 { get { return _Niveau2; } }
		public LNiveau3 Niveau3 { get { return _Niveau3; } }
		public LNiveau4 Niveau4 { get { return _Niveau4; } }
		#endregion

		#region Gestion des clefs
		public LSaison Saison { get { return _Saison; } }
		public LCollection Collection { get { return _Collection; } }
		#endregion
		#endregion

		public SCritMod()
		{
			Jointure = "RIGHT";
		}

		public override void Construction(IDataReader Reader, HashTableClone ListeChampRequete, List<ITClassWrites> ListSDs)
		{
			// The base fills the fields first, so the photo key check below sees the value just
			// read.
			base.Construction(Reader, ListeChampRequete, ListSDs);
			// la clef est null il est possible que ce soit a cause des jointure gauche donc c'est nil
			if (_C_No_SequencePhoto == null || _C_No_SequencePhoto == "") _C_No_SequencePhoto = "%nil%";
		}

		/// <summary>
		/// Sets the key without marking the row modified. SModele.ListCrit builds an insert when
		/// this key is empty and an update otherwise.
		/// </summary>
		public void SetNo_Critmod(string No_Critmod)
		{
			_I_No_CritMod = No_Critmod;
		}
	}
}
