/*
 * Holds a member's identity and contact fields from the membre table and chooses which loyalty
 * card stands for that member. Loading follows the same pattern as the other readers.
 * CreateFromNos builds a SELECT from GetSqlFields and passes a list through the SQLDirectReader's
 * ContextData; loadFromNo_DatasTraitment then fills that list through CreateFromDataReader. Card
 * selection works on a loaded instance: SelectCarteFidelite asks GetCartesFidelite for the cards
 * of the member's familleclient, sorts them into three groups and picks one by priority.
 */
using System;
using System.Collections.Generic;
using TemplateObjet;
using RepGestionSQL;
using System.Data;
using RepGestionBase;
using GestionBase.ClassWrite;

namespace InfosReaders
{
    public class InfosClient
    {
        private string _NoMembre = "";

        public string NoMembre
        {
            get { return _NoMembre; }
        }

        private string _Prenom = "";

        /// <summary>
        /// Filled from the ident column of membre.
        /// </summary>
        public string Titre
        {
            get { return _Titre; }
        }
        private string _Titre = "";

        public string Nom
        {
            get { return _Nom; }
        }
        private string _Nom = "";

        public string Prenom
        {
            get { return _Prenom; }
        }
        private string _Email = "";

        public string Email
        {
            get { return _Email; }
        }
        private string _Tel1 = "";

        public string Tel1
        {
            get { return _Tel1; }
        }
        private string _Tel2 = "";

        public string Tel2
        {
            get { return _Tel2; }
        }

        /// <summary>
        /// Builds a new instance on every read, with every field an empty string.
        /// </summary>
        public static InfosClient Empty
        {
            get { return new InfosClient(); }
        }

        private InfosClient()
        {}

        #region Utilitaires

        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Aliases each column as alias_column, e.g. m_mail for alias "m"; CreateFromDataReader
        /// must be given the same alias.
        /// </summary>
        public static string GetSqlFields(string membre_alias)
        {
            return string.Format( 
                "{0}.no_membre AS {0}_no_membre, " +
                "{0}.nom AS {0}_nom, " +
                "{0}.prenom AS {0}_prenom, " +
                "{0}.ident AS {0}_ident, " +
                "{0}.mail AS {0}_mail, " +
                "{0}.tel1 AS {0}_tel1, " +
                "{0}.tel2 AS {0}_tel2",
                membre_alias);
        }

        #region Create from No

        /// <summary>
        /// Returns null when the number matches no row.
        /// </summary>
        public static InfosClient CreateFromNo(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, string No)
        {
            InfosClient[] Infos = CreateFromNos(LoadingTraitment, SqlPool, new string[] { No });
            if (Infos.Length < 1)
                return null;
            return Infos[0];
        }

        #endregion

        #region Create from Nos

        /// <summary>
        /// Results follow database order, not the order of Nos, and a number with no row adds no
        /// element.
        /// </summary>
        public static InfosClient[] CreateFromNos(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, params string[] Nos)
        {
            SQLDirectReader Reader = new SQLDirectReader(SqlPool,
                    "SELECT " + GetSqlFields("m") +                         // Infos client
                    " FROM membre AS m " +
                    " WHERE no_membre IN (" + RepCommon.StringSQL.GenerationIN(Nos) + ")");
            List<InfosClient> TempFullData = new List<InfosClient>();
            Reader.ContextData = TempFullData;
            Reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(loadFromNo_DatasTraitment);
            Reader.Execute(LoadingTraitment);
            return TempFullData.ToArray();
        }

        #endregion

        #region Common functions

        /// <summary>
        /// Runs once per result set and reads the list stored in ContextData. It converts each row
        /// with alias "m", which must match the alias used in CreateFromNos.
        /// </summary>
        private static void loadFromNo_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            List<InfosClient> TempFullData = (List<InfosClient>)Reader.ContextData;
            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();
                TempFullData.Add(CreateFromDataReader("m", SqlDataResult.DataReader));
            }
        }

        public static InfosClient CreateFromDataReader(string alias, IDataReader DataReader)
        {
            InfosClient Client = new InfosClient();
            Client._NoMembre = DataReader.GetString(DataReader.GetOrdinal(alias + "_no_membre"));
            Client._Titre = DataReader.GetString(DataReader.GetOrdinal(alias + "_ident"));
            Client._Nom = DataReader.GetString(DataReader.GetOrdinal(alias + "_nom"));
            Client._Prenom = DataReader.GetString(DataReader.GetOrdinal(alias + "_prenom"));
            Client._Email = DataReader.GetString(DataReader.GetOrdinal(alias + "_mail"));
            Client._Tel1 = DataReader.GetString(DataReader.GetOrdinal(alias + "_tel1"));
            Client._Tel2 = DataReader.GetString(DataReader.GetOrdinal(alias + "_tel2"));
            return Client;
        }

        /// <summary>
        /// La liste des cartes de fidélité auquel appartient le client.
        /// Ne donne pas les cartes auquel il n'appartient plus.
        /// </summary>
        public LCartes GetCartesFidelite(ContexteMetier ContexteMetier)
        {
            // Stays empty when the query returns no family, and then no cards are looked up.
            string no_familleclient="";
            ContexteMetier.SQLReader(string.Format("SELECT no_familleclient FROM membre WHERE no_membre = '{0}'", EscapeSql(NoMembre)),
                delegate (SQLReaderResult data)
                {
                    no_familleclient = data.DataReader.GetString(data.DataReader.GetOrdinal("no_familleclient"));
                });
            if (!string.IsNullOrEmpty(no_familleclient))
                return LCartes.CreateToFamilleClient(no_familleclient, ContexteMetier);
            // Returns null, not an empty collection, when the member has no familleclient;
            // SelectCarteFidelite checks for this.
            return null;
        }

        /// <summary>
        /// Orders cards by No_Interne from highest to lowest, because the CompareTo result is
        /// negated.
        /// </summary>
        private class CarteDescComparer : IComparer<LCarte>
        {
            public int Compare(LCarte x, LCarte y)
            {
                return -x.No_Interne.CompareTo(y.No_Interne);
            }
        }

        /// <summary>
        /// Sélectionne la carte de fidélité la plus représentative
        /// pour le magasin donnée.
        /// </summary>
        public LCarte SelectCarteFidelite(ContexteMetier ContexteMetier, string NoMagasin, string NoPreferedCarte)
        {
            // Read once, so every card is compared with the same local-time instant.
            DateTime limiteDateValidity = DateTime.Now;

            List<LCarte> CartesExpirees = new List<LCarte>();
            List<LCarte> CartesValides = new List<LCarte>();
            List<LCarte> CartesAutresMagasin = new List<LCarte>();

            LCartes Cartes = GetCartesFidelite(ContexteMetier);
            if (Cartes == null)
                return null;

            // On liste toutes les cartes et on réparti en 3 catégories,
            // 1. CartesExpirees: Les cartes existant pour ce magasin, mais périmées
            // 2. CartesValides: Les cartes n'étant pas périmées pour ce magasin
            // 3. CartesAutresMagasin: Les cartes n'existant pas pour ce magasin
            foreach (LCarte Carte in Cartes)
            {
                if (Carte.TypeCarte.CarteMagasins.MagasinExist(NoMagasin))
                {
                    // A DateTime.MinValue validity date counts as having no end date, so such a
                    // card is valid. A card is expired only when its date is set and earlier than
                    // now.
                    if (Carte.Date_Validite < limiteDateValidity &&
                        Carte.Date_Validite != DateTime.MinValue)
                        CartesExpirees.Add(Carte); // 1
                    else
                        CartesValides.Add(Carte); // 2
                }
                else
                    CartesAutresMagasin.Add(Carte); // 3
            }

            // 3. S'il existe une ou plusieurs cartes valides, on utilise l'une d'elles
            if (CartesValides.Count == 1)
                return CartesValides[0];
            // Cards for this store that are still valid come first, then expired cards for this
            // store, then cards of other stores. A group with exactly one card returns it without
            // looking at NoPreferedCarte. In a larger group, the card whose No_Interne equals
            // NoPreferedCarte wins; otherwise the highest No_Interne wins. Example: valid cards A
            // and B, neither preferred, with B's number comparing greater: B is returned, even if
            // an expired card carries the preferred number.
            if (CartesValides.Count > 1)
            {
                foreach (LCarte Carte in CartesValides)
                    if (Carte.No_Interne == NoPreferedCarte)
                        return Carte;
                // The sort reorders only this local list; the collection from GetCartesFidelite
                // keeps its order.
                CartesValides.Sort(new CarteDescComparer());
                return CartesValides[0];
            }

            // 2. S'il existe une ou plusieurs cartes expirées, on utilise l'une d'elles
            if (CartesExpirees.Count == 1)
                return CartesExpirees[0];
            if (CartesExpirees.Count > 1)
            {
                foreach (LCarte Carte in CartesExpirees)
                    if (Carte.No_Interne == NoPreferedCarte)
                        return Carte;
                CartesExpirees.Sort(new CarteDescComparer());
                return CartesExpirees[0];
            }

            // 1. S'il existe une ou plusieurs cartes pour un autre magasin, on prend l'une d'elles
            if (CartesAutresMagasin.Count == 1)
                return CartesAutresMagasin[0];
            if (CartesAutresMagasin.Count > 1)
            {
                foreach (LCarte Carte in CartesAutresMagasin)
                    if (Carte.No_Interne == NoPreferedCarte)
                        return Carte;
                CartesAutresMagasin.Sort(new CarteDescComparer());
                return CartesAutresMagasin[0];
            }

            // Pas de carte adéquate
            return null;
        }

        #endregion

        #endregion
    }
}
