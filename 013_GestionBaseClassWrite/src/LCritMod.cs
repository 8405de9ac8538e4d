/*
 * Combines a criteria record with its model and four level records; each is exposed read-only and
 * backed by a field marked [NonWrited]. CreateOnCritmod builds one for a single critmod number: it
 * attaches the reader, seeds the model's tax group with a country and sale date, then reads.
 */
using System;
using RepGestionBase.Replication;
using RepGestionSQL;
using GestionBase.ClassWrite.StuctureTable;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// 
	/// </summary>
	public class LCritmod : ACritmod
	{	
        /// <summary>
        /// 
        /// </summary>
        public LNiveau1 Niveau1 { get { return _Niveau1; } }

        /// <summary>
        /// 
        /// </summary>
        public LNiveau2 Niveau2 { get { return _Niveau2; } }

        /// <summary>
        /// 
        /// </summary>
        public LNiveau3 Niveau3 { get { return _Niveau3; } }

        /// <summary>
        /// 
        /// </summary>
        public LNiveau4 Niveau4 { get { return _Niveau4; } }

        /// <summary>
        /// 
        /// </summary>
        public LModele Modele { get { return _Modele; } }

        /// <summary>
        /// 
        /// </summary>
        [NonWrited]
        internal LModele _Modele = new LModele();

        /// <summary>
        /// 
        /// </summary>
        [NonWrited]
        internal LNiveau1 _Niveau1 = new LNiveau1();

        /// <summary>
        /// 
        /// </summary>
        [NonWrited]
        internal LNiveau2 _Niveau2 = new LNiveau2();

        /// <summary>
        /// 
        /// </summary>
        [NonWrited]
        internal LNiveau3 _Niveau3 = new LNiveau3();

        /// <summary>
        /// 
        /// </summary>
        [NonWrited]
        internal LNiveau4 _Niveau4 = new LNiveau4();

        /// <summary>
        /// 
        /// </summary>
        /// <param name="No_Critmod"></param>
        /// <param name="No_Pays"></param>
        /// <param name="Date_Vte"></param>
        /// <param name="Source"></param>
        /// <returns></returns>
        public static LCritmod CreateOnCritmod(string No_Critmod, string No_Pays, DateTime Date_Vte, SQLDirectReader Source)
        {
            LCritmod UnCritmod = new LCritmod();
            UnCritmod.Traitment = Source;
            // Country and date are placed on the model's tax group before Read, so they are
            // already set when it runs.
            UnCritmod._Modele._Groupe_Taxe.Pays_Ref = No_Pays;
            UnCritmod._Modele._Groupe_Taxe.Date_Ref = Date_Vte;
            // Prefixing "" turns a null number into an empty string, and doubling quotes keeps a
            // value such as O'Neil (sent as O''Neil) inside one SQL literal.
            UnCritmod.Read("critmod.no_critmod = '" + ("" + No_Critmod).Replace("'", "''") + "'");

            return UnCritmod;
        }

	    /// <summary>
		/// 
		/// </summary>
		public LCritmod() : base()
		{}
	}
}
