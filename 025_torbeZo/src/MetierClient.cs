/*
 * Finds likely duplicate clients, and loads a client record built from a family table with its
 * address, member and card tables. RetourClientEnDoublon reads up to 1000 member numbers. For each
 * one not yet claimed as someone's double, it runs a SQL query built by CreateQuery, which loads
 * that member's record and compares its fields to every other member using Levenshtein distances.
 * The two helper methods each write one field's comparison, one for the WHERE filter and one for
 * the distance sum. The tolerances they add up become the score's denominator. Matches are then
 * reloaded as full records and flagged when a membrenotdouble row pairs them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RepMetier;
using RepCommon;
using RepGestionBase;
using TemplateObjet.ParamsControl;
using TemplateObjet;
using System.Xml.Serialization;
using TemplateObjet.API;
using LoadResources;
using norroZo.Utilitaire;
using RepGestionSQL;

namespace torbeZo
{
	/// <summary>
	/// Client record rooted at the familleclient table; NewClass builds the table tree, and the Get
	/// methods read fields from its membre, adresses and carte children.
	/// </summary>
	public class MetierClient : CMetier
    {
        #region Doublons
        /// <summary>
        /// One member found to have doubles, with the matches kept in MembreFusion; instances sort
        /// by member number.
        /// </summary>
        public class ClientDouble : IComparable<ClientDouble>
        {
            public long No_Membre;

            /// <summary>
            /// Every other member whose score fell below 1 against No_Membre; a ClientDouble is
            /// only returned when this list is not empty.
            /// </summary>
            public List<ClientIndice> MembreFusion = new List<ClientIndice>();
            /// <summary>
            /// Full record of No_Membre, filled in the second pass of RetourClientEnDoublon.
            /// </summary>
            public MetierClient MetierClient;

            public int CompareTo(ClientDouble other)
            {
                return this.No_Membre.CompareTo(other.No_Membre);
            }
        }
        
        /// <summary>
        /// One candidate double of a ClientDouble, carrying its score and whether the pair is
        /// marked as not a double.
        /// </summary>
        public class ClientIndice : IComparable<ClientIndice>
        {
            public long No_Membre;

            /// <summary>
            /// Summed distances over summed tolerances; below 1 counts as a double, and a lower
            /// value means a closer match.
            /// </summary>
            public double Indice;
            public MetierClient MetierClient;
            /// <summary>
            /// Set when a membrenotdouble row links this member and its ClientDouble, in either
            /// column order.
            /// </summary>
            public bool MembreNotDouble;

            public int CompareTo(ClientIndice other)
            {
                return this.No_Membre.CompareTo(other.No_Membre);
            }
        }

        /// <summary>
        /// Bit flags picking which field groups CreateQuery compares; combine them with |. All sets
        /// every bit, including bits that no group tests.
        /// </summary>
        [Flags]
        public enum RechercheCorrespondance : ushort
        {
            All = 0xFFFF,
            Aucun = 0,
            NomPrenom = 1,
            Adresse = 2,
            CodePostalVille = 4,
            Tel = 8,
            Mail = 0x10
        }

        /// <summary>
        /// Retourne la liste des doublons
        /// </summary>
        /// <param name="ContexteMetier"></param>
        /// <returns></returns>
        public static List<ClientDouble> RetourClientEnDoublon(ContexteMetier ContexteMetier, RechercheCorrespondance RechercheCorrespondance = RechercheCorrespondance.All)
        {
            // Works in two passes: the first collects doubles by score and drives the progress
            // bar, the second loads each full record and its not-double marks.
            List<ClientDouble> ListeClientDoubles = new List<ClientDouble>();
            List<long> nomembres = new List<long>();

            // Only the first 1000 members by ascending t_lastmaj are used as seeds, but
            // CreateQuery searches the whole membre table, so later members can still appear as
            // matches.
            ContexteMetier.SQLReader("SELECT no_membre FROM membre ORDER BY t_lastmaj limit 1000",
            delegate(SQLReaderResult data)
            {
                nomembres.Add(data.DataReader.GetInt64(0));
            });

            // On lance le progressPremierBarre
            ContexteMetier.ProgressTraitment.Stats.ClearSteps();
            // A single progress step sized to the member count; CurrentNbMade only grows for
            // members actually searched, not for those skipped as already matched.
            ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Traitement en cours"), LoadPack.Translate("Recherche des clients en doublons"), true));
            ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, nomembres.Count);

            // One instance is reused across members that find no match and is only replaced after
            // being added to the result, so its No_Membre is simply overwritten by the next seed.
            ClientDouble clientdouble = new ClientDouble();
            // Members already taken as someone's match are skipped as seeds, so when A comes
            // before B and finds it, the pair is reported once, under A.
            HashSet<long> clientenfusion = new HashSet<long>();

            foreach (long monmembre in nomembres)
            { 
                if(!clientenfusion.Contains(monmembre))
                {
                    clientdouble.No_Membre = monmembre;

                    // Each row returned is another member matching every selected criterion within
                    // tolerance; column 1 is the summed Levenshtein distances and column 2 the summed
                    // tolerance budget.
                    ContexteMetier.SQLReader(CreateQuery(ContexteMetier, monmembre, RechercheCorrespondance), delegate(SQLReaderResult data)
                    {
                        ClientIndice clientindice = new ClientIndice();

                        clientindice.No_Membre = data.DataReader.GetInt64(0);

                        int indicemax = data.DataReader.GetInt32(1);
                        int indiceencours = data.DataReader.GetInt32(2);


                        // Ratio of the distances to the budget: distance 21 over budget 35 gives
                        // 0.6 and counts as a double, while a distance equal to the budget gives 1
                        // and is dropped.
                        clientindice.Indice = ((double)indicemax / indiceencours);

                        // When RechercheCorrespondance is Aucun, both columns are 0 and the ratio
                        // is NaN, which fails this test, so that case yields no doubles.
                        if (clientindice.Indice < 1)
                        {
                    

                            // A match already claimed by an earlier seed is still listed under
                            // this seed, so one member can appear under several ClientDouble
                            // entries.
                            if(!clientenfusion.Contains(clientindice.No_Membre))
                            {
                                clientenfusion.Add(clientindice.No_Membre);
                            }
                            clientdouble.MembreFusion.Add(clientindice);
                        }
                    }); 
                    
                    ContexteMetier.ProgressTraitment.Stats.CurrentNbMade++;

                    // Seeds without matches are dropped, and the same object carries on to the
                    // next member.
                    if (clientdouble.MembreFusion.Count > 0)
                    {
                        ListeClientDoubles.Add(clientdouble);
                        clientdouble = new ClientDouble();
                    }
                }
            }

            foreach (ClientDouble client in ListeClientDoubles)
            {
                // Each record is loaded again here, because CreateQuery kept its copy of the seed
                // only as a local.
                client.MetierClient = MetierClient.LoadFromCLient(ContexteMetier, client.No_Membre, null);

                foreach (ClientIndice clientindice in client.MembreFusion)
                {
                    clientindice.MetierClient = MetierClient.LoadFromCLient(ContexteMetier, clientindice.No_Membre, null);

                    // The OR matches the pair whichever member was stored as no_membre; any
                    // returned row sets the flag, and no row leaves it false.
                    ContexteMetier.SQLReader(string.Format("SELECT no_membre FROM membrenotdouble WHERE (no_membre = {0} AND no_membredouble = {1}) OR (no_membre = {1} AND no_membredouble = {0})", client.No_Membre, clientindice.No_Membre), delegate(SQLReaderResult data)
                        {
                            clientindice.MembreNotDouble = true;
                        });
                }
            }


            return ListeClientDoubles;
        }

        /// <summary>
        /// Retourne une requete adéquate pour la recherche de doublons
        /// </summary>
        /// <param name="ContexrMetier">Le contexte où les données seront interprétées</param>
        /// <param name="No_Membre">Le membre à rechercher</param>
        /// <param name="RechercheCorrespondance">Sélectionne les indicateurs à rechercher</param>
        /// <returns></returns>
        public static string CreateQuery(ContexteMetier ContexrMetier, long No_Membre, RechercheCorrespondance RechercheCorrespondance = RechercheCorrespondance.All)
        {
            // cpt accumulates the tolerance of every compared field, even when the reference value
            // is empty. With All it is 2+2 for names, 5×3 for address lines, 2+4 for postcode and
            // town, 2 for mail and 2×4 for phones: 35 in all.
            int cpt = 0;
            StringBuilder Query = new StringBuilder();
            // The member's own stored values become the literal reference strings each field is
            // compared to.
            MetierClient MetierClient = MetierClient.LoadFromCLient(ContexrMetier, No_Membre, null);

            Query.Insert(0, string.Format(@"SELECT m.no_membre,  ", No_Membre));

            // Each enabled group appends its terms followed by ' + ', and the constant 0 appended
            // after the groups closes the sum, so no operator is left dangling.
            if ((RechercheCorrespondance & RechercheCorrespondance.NomPrenom) == RechercheCorrespondance.NomPrenom)
            {
                CorrespondanceQueryDisantance(Query, "m.nom", MetierClient.GetMembreNom(), 2, ref cpt);
                Query.Append(" + ");
                CorrespondanceQueryDisantance(Query, "m.prenom", MetierClient.GetMembrePrenom(), 2, ref cpt);
                Query.Append(" + ");
            }

            if ((RechercheCorrespondance & RechercheCorrespondance.Adresse) == RechercheCorrespondance.Adresse)
            {
                CorrespondanceQueryDisantance(Query, "ad.adresse1", MetierClient.GetAdresses1(), 5, ref cpt);
                Query.Append(" + ");
                CorrespondanceQueryDisantance(Query, "ad.adresse2", MetierClient.GetAdresses2(), 5, ref cpt);
                Query.Append(" + ");
                CorrespondanceQueryDisantance(Query, "ad.adresse3", MetierClient.GetAdresses3(), 5, ref cpt);
                Query.Append(" + ");
            }

            if ((RechercheCorrespondance & RechercheCorrespondance.CodePostalVille) == RechercheCorrespondance.CodePostalVille)
            {
                CorrespondanceQueryDisantance(Query, "ad.code_postal", MetierClient.GetCodePostal(), 2, ref cpt);
                Query.Append(" + ");
                CorrespondanceQueryDisantance(Query, "ad.ville", MetierClient.GetVille(), 4, ref cpt);
                Query.Append(" + ");
            }

            if ((RechercheCorrespondance & RechercheCorrespondance.Mail) == RechercheCorrespondance.Mail)
            {
                CorrespondanceQueryDisantance(Query, "m.mail", MetierClient.GetMembreMail(), 2, ref cpt);
                Query.Append(" + ");
            }

            if ((RechercheCorrespondance & RechercheCorrespondance.Tel) == RechercheCorrespondance.Tel)
            {
                CorrespondanceQueryDisantance(Query, "m.tel1", MetierClient.GetMembreTel1(), 2, ref cpt);
                Query.Append(" + ");
                CorrespondanceQueryDisantance(Query, "m.tel2", MetierClient.GetMembreTel2(), 2, ref cpt);
                Query.Append(" + ");
                CorrespondanceQueryDisantance(Query, "ad.tel1", MetierClient.GetAdressesTel1(), 2, ref cpt);
                Query.Append(" + ");
                CorrespondanceQueryDisantance(Query, "ad.fax", MetierClient.GetAdressesFax(), 2, ref cpt);
                Query.Append(" + ");
            }

            // Second column is cpt, the sum of all tolerances used, read back as indiceencours.
            Query.AppendFormat(" 0, {0} ", cpt);
            // The ad.* columns come from the adresses row joined through no_adresses; with LEFT
            // JOIN, a member without one still appears, with NULL address fields.
            Query.Append("FROM membre AS m ");
            Query.Append("LEFT JOIN familleclient AS fc USING(no_familleclient) ");
            Query.Append("LEFT JOIN adresses AS ad USING(no_adresses) ");
            Query.Append("WHERE ");

            // The filter repeats the same groups and tolerances as the score: every compared field
            // must be within its tolerance, and each term ends in ' AND ', which the
            // self-exclusion below closes.
            if ((RechercheCorrespondance & RechercheCorrespondance.NomPrenom) == RechercheCorrespondance.NomPrenom)
            {
                CorrespondanceQuery(Query, "m.nom", MetierClient.GetMembreNom(), 2);
                Query.Append(" AND ");
                CorrespondanceQuery(Query, "m.prenom", MetierClient.GetMembrePrenom(), 2);
                Query.Append(" AND ");
            }

            if ((RechercheCorrespondance & RechercheCorrespondance.Adresse) == RechercheCorrespondance.Adresse)
            {
                CorrespondanceQuery(Query, "ad.adresse1", MetierClient.GetAdresses1(), 5);
                Query.Append(" AND ");
                CorrespondanceQuery(Query, "ad.adresse2", MetierClient.GetAdresses2(), 5);
                Query.Append(" AND ");
                CorrespondanceQuery(Query, "ad.adresse3", MetierClient.GetAdresses3(), 5);
                Query.Append(" AND ");
            }

            if ((RechercheCorrespondance & RechercheCorrespondance.CodePostalVille) == RechercheCorrespondance.CodePostalVille)
            {
                CorrespondanceQuery(Query, "ad.code_postal", MetierClient.GetCodePostal(), 2);
                Query.Append(" AND ");
                CorrespondanceQuery(Query, "ad.ville", MetierClient.GetVille(), 4);
                Query.Append(" AND ");
            }

            if ((RechercheCorrespondance & RechercheCorrespondance.Mail) == RechercheCorrespondance.Mail)
            {
                CorrespondanceQuery(Query, "m.mail", MetierClient.GetMembreMail(), 2);
                Query.Append(" AND ");
            }

            if ((RechercheCorrespondance & RechercheCorrespondance.Tel) == RechercheCorrespondance.Tel)
            {
                CorrespondanceQuery(Query, "m.tel1", MetierClient.GetMembreTel1(), 2);
                Query.Append(" AND ");
                CorrespondanceQuery(Query, "m.tel2", MetierClient.GetMembreTel2(), 2);
                Query.Append(" AND ");
                CorrespondanceQuery(Query, "ad.tel1", MetierClient.GetAdressesTel1(), 2);
                Query.Append(" AND ");
                CorrespondanceQuery(Query, "ad.fax", MetierClient.GetAdressesFax(), 2);
                Query.Append(" AND ");
            }

            // Excludes the searched member itself, so its own zero distance is never returned.
            Query.AppendFormat(" m.no_membre <> {0} ", No_Membre);

            return Query.ToString();
        }

        /// <summary>
        /// Writes one WHERE term. A row whose column is '' passes; otherwise the accent-stripped,
        /// lower-cased Levenshtein distance must not exceed Tolerance. With an empty reference the
        /// term is plain true. For example, reference 'marine' against stored 'Marina' has distance
        /// 1, within a tolerance of 2.
        /// </summary>
        public static void CorrespondanceQuery(StringBuilder query, string Champ, string Chaine, int Tolerance)
        {
            if (!string.IsNullOrEmpty(Chaine))
            {
                // Quotes in the reference are doubled before it is placed inside the SQL literal;
                // the reference is lower-cased here, while the column is lowered in SQL.
                query.AppendFormat("(CASE WHEN {0} = '' THEN true ELSE levenshtein(unaccent('{1}'), unaccent(lower({0}))) <= {2} END)", Champ, Chaine.Replace("'", "''").ToLower(), Tolerance);
            }
            else
            {
                query.Append("true");
            }
        }

        /// <summary>
        /// Writes one score term: the distance, or Tolerance itself when either side is empty, and
        /// adds Tolerance to Cpt in both cases. An empty field therefore scores its whole budget:
        /// with only names compared, distance 1 on nom and an empty stored prenom sum to 1+2 = 3
        /// over cpt 4, a ratio of 0.75.
        /// </summary>
        public static void CorrespondanceQueryDisantance(StringBuilder query, string Champ, string Chaine, int Tolerance, ref int Cpt)
        {
            if (!string.IsNullOrEmpty(Chaine))
            {
                query.AppendFormat("(CASE WHEN {0} = '' THEN {2} ELSE levenshtein(unaccent('{1}'), unaccent(lower({0}))) END)", Champ, Chaine.Replace("'", "''").ToLower(), Tolerance);
            }
            else
            {
                query.Append(Tolerance.ToString());
            }

            Cpt += Tolerance;
        }


        #endregion


        #region FamilleConso
        /// <summary>
        /// Charge une fiche en fonction du membre
        /// </summary>
        /// <param name="Contexte">Contexte ou seront chercher les données</param>
        /// <param name="No_Membre">Membre à charger</param>
        /// <param name="PluginMetiers">Plugin pour l'object metier</param>
        /// <returns>MetierClient</returns>
        public static MetierClient LoadFromCLient(ContexteMetier Contexte, long No_Membre, List<PluginMetier> PluginMetiers = null)
        {
            // Two filters apply: the family owning the member, and within it only that member's
            // membre row, so the Get methods read this member rather than a relative.
            MetierClient MetierClient = new MetierClient();
            MetierClient.Load(Contexte, new ChampWhere("familleclient",
                string.Format("familleclient.no_familleclient IN(" +
                    "SELECT no_familleclient FROM membre WHERE no_membre = {0})", No_Membre)),
                new ChampWhere("membre", string.Format("membre.no_membre = {0}", No_Membre)));
            return MetierClient;
        }

        /// <summary>
        /// Root table of the record, set by NewClass; every Get method and the save hooks reach the
        /// data through it.
        /// </summary>
        private TClassTable _FamilleClient;

        /// <summary>
        /// Créer une nouvelle fiche famille client
        /// </summary>
        public MetierClient()
        {
            bool testimpression = false;

            this.EvAvantSauvegarde += (sender, e) =>
            {
                testimpression = (_FamilleClient.IsPrimaryKey);
            };

            // After each save, the member number may be posted through the API, and then
            // label-printing subscribers are raised with the same sender and arguments.
            this.EvApresSauvegarde += (sender, e) =>
            {
                // Posting only happens when the user parameters enable the API; the member number
                // is read from the saved record.
                if (FidelisaApi.IsFidelisa(e.ContexteMetier.UserParam))
                {
                    FidelisaApi fid = new FidelisaApi(e.ContexteMetier);
                    fid.PostClient(e.ContexteMetier, GetMembreNoMembre());
                }

                // Raised after the API post, so printing handlers see the record as already saved.
                if(EvImpressionEtiquette != null)
                {
                    this.EvImpressionEtiquette(sender, e);
                }
            };
        }

        /// <summary>
        /// Raised at the end of every save; the null check in the after-save handler lets it run
        /// with no subscribers.
        /// </summary>
        public event EventHandler EvImpressionEtiquette;

		#endregion

		#region Class
		/// <summary>
		/// Contient la table famille client et ses enfants
		/// </summary>
		/// <param name="Parent">Table parent</param>
		/// <param name="ContexteCMetier">Comportement du metier</param>
		/// <returns>Table generer</returns>
        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            // Only the family table is built here; its reference class adds adresses, membre and
            // carte beneath it during construction.
            _FamilleClient = new TClassTable(Parent, new Ref_FamilleCLient(TypeRW.Write), ContexteCMetier);

            return new TClassTable[] { _FamilleClient };
        }
        #endregion

        #region Controle de saisie
        /// <summary>
        /// Controle la saisie de la fiche
        /// </summary>
        /// <param name="IParamsValues"></param>
        /// <returns></returns>
        public override List<int> ListCheckData(IParamsValues IParamsValues)
        {
            // No entry checks: an empty list is returned for any input.
            List<int> ret = new List<int>();

            return ret;
        }
        #endregion

        #region Methodes Get
        /// <summary>
        /// Retourne le numero de carte du client
        /// </summary>
        /// <returns>Numero de carte</returns>
        public long GetCarteNoCarte()
        {
            // carte is a collection under membre; the first row's no_carte is returned.
            TClassTable CarteClient = _FamilleClient.GetTable("membre").GetTables("carte");

            return (long)CarteClient[0]["no_carte"];
        }

        /// <summary>
        /// Retourne le numero de membre du client
        /// </summary>
        /// <returns>Numero de membre</returns>
        public long GetMembreNoMembre()
        {
            // membre and adresses are single child tables, so each getter reads one field of the
            // loaded row and casts it to the expected type.
            return (long)_FamilleClient.GetTable("membre")["no_membre"];
        }

        /// <summary>
        /// These getters supply the reference values CreateQuery compares: membre holds names, mail
        /// and phones, and adresses holds the postal fields, tel1 and fax.
        /// </summary>
        public string GetMembreNom()
        {
            return (string)_FamilleClient.GetTable("membre")["nom"];
        }

        public string GetMembrePrenom()
        {
            return (string)_FamilleClient.GetTable("membre")["prenom"];
        }


        public string GetAdresses1()
        {
            return (string)_FamilleClient.GetTable("adresses")["adresse1"];
        }

        public string GetAdresses2()
        {
            return (string)_FamilleClient.GetTable("adresses")["adresse2"];
        }

        public string GetAdresses3()
        {
            return (string)_FamilleClient.GetTable("adresses")["adresse3"];
        }

        public string GetCodePostal()
        {
            return (string)_FamilleClient.GetTable("adresses")["code_postal"];
        }

        public string GetVille()
        {
            return (string)_FamilleClient.GetTable("adresses")["ville"];
        }

        public string GetMembreMail()
        {
            return (string)_FamilleClient.GetTable("membre")["mail"];
        }

        public string GetMembreTel1()
        {
            return (string)_FamilleClient.GetTable("membre")["tel1"];
        }

        public string GetMembreTel2()
        {
            return (string)_FamilleClient.GetTable("membre")["tel2"];
        }

        public string GetAdressesTel1()
        {
            return (string)_FamilleClient.GetTable("adresses")["tel1"];
        }

        public string GetAdressesFax()
        {
            return (string)_FamilleClient.GetTable("adresses")["fax"];
        }

        public string GetMembreIdent()
        {
            return (string)_FamilleClient.GetTable("membre")["ident"];
        }

        #endregion

		#region Classes references
		/// <summary>
		/// Describes the familleclient table; on construction it adds one adresses table and one
		/// membre table under the parent, with the same read/write mode.
		/// </summary>
		internal class Ref_FamilleCLient : TRefTable
		{
			public Ref_FamilleCLient(TypeRW TypeRW) : base("familleclient")
			{
				this.TypeRW = TypeRW;

				this.EvConstruction += (sender, e) =>
                    {
                        new TClassTable(e.Parent, new Ref_Adresses(this.TypeRW));
                        new TClassTable(e.Parent, new Ref_Membre(this.TypeRW));
                    };
			}
		}

		/// <summary>
		/// Leaf table with no children; the empty handler adds nothing.
		/// </summary>
		internal class Ref_Adresses : TRefTable
		{
			public Ref_Adresses(TypeRW TypeRW) : base("adresses")
			{
                this.TypeRW = TypeRW;
                this.EvConstruction += (sender, e) => { };
			}
		}

		/// <summary>
		/// Member table; it adds carte as a multi-row collection, unlike its single-row siblings.
		/// </summary>
		internal class Ref_Membre : TRefTable
		{
			public Ref_Membre(TypeRW TypeRW) : base("membre")
			{
                this.TypeRW = TypeRW;
                this.EvConstruction += (sender, e) => { new TClassTables(e.Parent, new Ref_Carte(this.TypeRW)); };
            }
		}

		/// <summary>
		/// Card rows under a member, with no further children.
		/// </summary>
		internal class Ref_Carte : TRefTable
		{
			public Ref_Carte(TypeRW TypeRW) : base("carte")
			{
                this.TypeRW = TypeRW;
                this.EvConstruction += (sender, e) => { };
			}
		}

		#endregion
    }
}
