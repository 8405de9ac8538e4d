/*
 * Prints transfer slips on a receipt printer for a set of selected store movement headers. Print
 * unpacks its parameters and passes them to _Print, which checks and opens the port, then builds a
 * detail query whose rows are ordered first by movement number (Tri_Choisi). A reader callback
 * prints one slip per movement: a title, the stores, a barcode from RetourCode, model and criteria
 * headings from editeEnteteModele, one line per article quantity, and a total. The fields
 * _last_noMvtMagasin, _last_codeModele and _last_libcrit carry the current movement, model and
 * criteria between rows, and WriteLn counts lines in _CptCut for the economy-mode cut.
 */
using System;
using TemplateObjet.API;

/// <summary>
/// Namespace de l'application Impression Direct
/// </summary>
namespace ImpressionDirect.SaisieBar
{
    /// <summary>
    /// Classe d'impression des bons de transfert
    /// </summary>
    public class ImpressionTransfert
      : CodePos, Port.IEditPort
    {
        #region Méthodes

        /// <summary>
        /// Méthode Surchargé de l'impression des bons de transfert
        /// </summary>
        /// <param name="ContexteMetier">Objet Contenant les données</param>
        /// <param name="donnees">Paramètres de l'impression</param>
        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            // The first extra argument must be an OptionSaisieBarre. An empty array throws
            // IndexOutOfRangeException, and any other type throws InvalidCastException before
            // anything is printed.
            _Print(ContexteMetier, (Port.Params.OptionSaisieBarre)donnees[0]);
        }

        /// <summary>
        /// Méthode d'impression des bons de transfert.
        /// Cette méthode est appelée par la surchare en premier paramètre
        /// </summary>
        /// <param name="param">Paramètres de l'impression</param>
        public void _Print(RepGestionBase.ContexteMetier ContexteMetier, Port.Params.OptionSaisieBarre param)
        {
            // Kept in a field because editeEnteteModele reads the display options from it while
            // rows are printed.
            _Params = param;

            // The port is checked before it is opened, so a bad setting fails with this error code
            // and nothing is sent.
            if (!IsPort())
                throw new logger.UEG_Exception(150994989, LoadResources.LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));

            // Open is called before the try, so the finally block's Close only runs once Open has
            // returned.
            Open();

            try
            {
                // Filled by the first query with movement numbers found for the selected headers.
                System.Collections.Generic.List<long> listmvt = new System.Collections.Generic.List<long>();
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                // For each selected header of the "éclatés" type, the self-join looks up movements
                // with the same code_ent and collection that have the "factures" type, and returns
                // their numbers.
                builder.AppendFormat("SELECT mm2.no_mvtmagasin FROM mvtmagasin AS mm1 LEFT JOIN mvtmagasin AS mm2 ON(mm1.code_ent = mm2.code_ent AND mm1.no_collection = mm2.no_collection and mm2.typeent = {2}) WHERE mm1.no_mvtmagasin IN({0}) AND mm1.typeent = {3}", RepCommon.StringSQL.GenerationIN(param.No_Entetes), (long)norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt.MagasinResaSorties, (long)norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt.MagasinFacturesSorties, (long)norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt.MagasinEclatesSorties);


                // The callback runs once per result row and reads column 0 as a 64-bit number.
                ContexteMetier.SQLReader(builder.ToString(), (RepGestionSQL.SQLReaderResult data) =>
                {
                    listmvt.Add(data.DataReader.GetInt64(0));
                });

                // An empty result gets a single 0, so the list always holds at least one number.
                if (listmvt.Count == 0)
                    listmvt.Add(0);

                builder = new System.Text.StringBuilder();

                // The 28 columns are read by index in the row loop (0–9 text, 10–11 store numbers,
                // 12/13/27 quantities, 14 type, 15–25 header data, 26 article code). Changing this
                // order requires changing every GetXxx index below. Column 26 is the highest code
                // of type 0 that matches the article's criterion and size.
                builder.Append("SELECT mo.libelle, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle,  mo.code_modele, c.libelle, ma.nom, sf.code_rfs, m.code_magasin, ml.code_magasin, d.qt_cde, d.qt_mvt, mm.typeent, mm.no_mvtmagasin, mm.code_ent, co.libelle, mm.datevaleur, m.nom, m.ville,m.t_nomsociete, ml.nom, ml.ville,ml.t_nomsociete,em.libelle,(SELECT MAX(code) FROM code AS cd LEFT JOIN critcode AS cc  ON (cd.no_code = cc.no_code) WHERE  cd.type = 0 AND cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille), d.qt_a ");

                // Every join is a LEFT JOIN from mvtdet. m is the movement's own store, printed
                // after "De", and ml is the linked store, printed after "vers".
                builder.Append("FROM mvtdet AS d ");
                builder.Append("LEFT JOIN mvtlig AS l ON(l.no_mvtlig = d.no_mvtlig) ");
                builder.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
                builder.Append("LEFT JOIN mvtent AS em ON(em.no_mvtent = mm.no_mvtent) ");
                builder.Append("LEFT JOIN critmod AS c ON(c.no_critmod = l.no_critmod) ");
                builder.Append("LEFT JOIN niveau1 AS n1 ON (c.no_niveau1 = n1.no_niveau1) ");
                builder.Append("LEFT JOIN niveau2 AS n2 ON (c.no_niveau2 = n2.no_niveau2) ");
                builder.Append("LEFT JOIN niveau3 AS n3 ON (c.no_niveau3 = n3.no_niveau3) ");
                builder.Append("LEFT JOIN niveau4 AS n4 ON (c.no_niveau4 = n4.no_niveau4) ");
                builder.Append("LEFT JOIN modele AS mo ON (mo.no_modele = c.no_modele) ");
                builder.Append("LEFT JOIN marque AS ma ON (ma.no_marque = mo.no_marque) ");
                builder.Append("LEFT JOIN sous_famille AS sf ON (sf.no_sous_famille = mo.no_sous_famille) ");
                builder.Append("LEFT JOIN article AS a ON (a.no_article = d.no_article) ");
                builder.Append("LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille) ");
                builder.Append("LEFT JOIN magasin AS m ON (m.no_magasin = mm.no_magasin) ");
                builder.Append("LEFT JOIN magasin AS ml ON (ml.no_magasin = mm.no_magasinlien) ");
                builder.Append("LEFT JOIN collection AS co ON (co.no_collection = mm.no_collection) ");

                // Rows of the "résa" and "factures" types are always kept. Rows of the "éclatés"
                // type are kept only when none of the selected headers has the "factures" type.
                builder.AppendFormat("WHERE (mm.no_mvtmagasin IN({0}) AND (mm.typeent = {1} OR mm.typeent = {2} OR (mm.typeent = {3} and (SELECT COUNT(*) FROM mvtmagasin WHERE no_mvtmagasin IN({0}) AND typeent = {2}) = 0)))",
                                     RepCommon.StringSQL.GenerationIN(param.No_Entetes), (long)norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt.MagasinResaSorties, (long)norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt.MagasinFacturesSorties, (long)norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt.MagasinEclatesSorties, RepCommon.StringSQL.GenerationIN(listmvt));


                // The ORDER BY starts with mm.no_mvtmagasin. The slip grouping below depends on
                // this, because it starts a new slip whenever the movement number changes.
                builder.Append(Tri_Choisi(_Params));


                // Running quantity of the current slip. A non-zero value tells the loop that a
                // slip is open and must be closed with its total.
                int totalqte = 0;

                // The query runs directly on the connection list rather than through
                // ContexteMetier.SQLReader, and its handlers do all the printing.
                RepGestionSQL.SQLDirectReader directReader = new RepGestionSQL.SQLDirectReader(
                    LienSGBDM.SGBDM.ListeConnexions,
                    builder.ToString());

                // Connection options are set when reading starts. They are restored at the end of
                // the row handler.
                directReader.EvDatasTraitement += (Reader) =>
                {
                    LienSGBDM.SGBDM.ListeConnexions.SetOptimisation(Reader.SQLConnection, 0x11, 10, 10);
                };

                // One call handles the whole result set. It initialises the printer once, then
                // loops over all rows and prints every slip.
                directReader.DatasTraitment += (Reader, SqlDataResult) =>
                {
                    Command(InitPrint);

                    //choix de la page de code
                    CommandCodePage();

                    Command(SelectTicket); // Selection de l'imprimante pour impression en normal
                    Command(FontBNormal); // Caractères fins (12*24)

                    // In economy mode a single line feed starts the output.
                    if (ParamIDirect.OptionIDirect.Economique) Command(SautLigne);

                    //On parcours les enregistrements des lignes de mouvements
                    while (SqlDataResult.DataReader.Read()) // Passage a l'enregistrement suivant
                    {
                        // Checked before each row, so a cancel request is seen between printed
                        // lines.
                        Reader.CancelCheck();
                        InfoModele code = new InfoModele();
                        code._libmodele = SqlDataResult.DataReader.GetString(0);
                        code._libniv1 = SqlDataResult.DataReader.GetString(1);
                        code._libniv2 = SqlDataResult.DataReader.GetString(2);
                        code._libniv3 = SqlDataResult.DataReader.GetString(3);
                        code._libniv4 = SqlDataResult.DataReader.GetString(4);
                        // Size labels are upper-cased for the detail line.
                        code._libtaille = SqlDataResult.DataReader.GetString(5).ToUpper();  // Tout en majuscule
                        code._code_modele = SqlDataResult.DataReader.GetString(6);
                        code._libcrit = SqlDataResult.DataReader.GetString(7);
                        code._marque = SqlDataResult.DataReader.GetString(8);
                        code._code_rfs = SqlDataResult.DataReader.GetString(9);

                        // Trimmed because the detail line puts a single space after it.
                        code._Code = SqlDataResult.DataReader.GetString(26).Trim();
                        int nomagasin = SqlDataResult.DataReader.GetInt32(10);
                        int nomagasindest = SqlDataResult.DataReader.GetInt32(11);
                        // The movement type from column 14 selects how the printable quantity is
                        // computed in the switch below.
                        var typeent = (norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt)SqlDataResult.DataReader.GetInt32(14);
                        int quantite = SqlDataResult.DataReader.GetInt32(12);
                        int quantitelien = SqlDataResult.DataReader.GetInt32(13);
                        int quantitemodif = SqlDataResult.DataReader.GetInt32(27);
                        int qteaimprimer = 0;
                        // Each case picks the printable quantity from the ordered (12), moved (13)
                        // and already-handled (27) quantities. Any other type leaves 0, so the row
                        // is skipped.
                        switch (typeent)
                        {
                            case norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt.MagasinFacturesSorties:
                                // Example: ordered 10, handled 3, moved 2 gives 7, and since 7 is
                                // not below 2 it stays 7. With moved 9 it becomes 9. When handled
                                // exceeds ordered in size, it starts from 0.
                                if (System.Math.Abs(quantite) >= System.Math.Abs(quantitemodif))
                                    qteaimprimer = quantite - quantitemodif;

                                if (System.Math.Abs(qteaimprimer) < System.Math.Abs(quantitelien))
                                    qteaimprimer = quantitelien;

                                break;
                            case norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt.MagasinEclatesSorties:
                                // Example: ordered 10, handled 3 gives 7. Moved 2 then leaves 5,
                                // while moved 9 gives 0 because the remainder is smaller than what
                                // was moved.
                                if (System.Math.Abs(quantite) >= System.Math.Abs(quantitemodif))
                                    qteaimprimer = quantite - quantitemodif;

                                if (System.Math.Abs(qteaimprimer) >= System.Math.Abs(quantitelien))
                                    qteaimprimer -= quantitelien;
                                else
                                    qteaimprimer = 0;

                                break;
                            case norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt.MagasinResaSorties:
                                // Reservations print the ordered quantity as it is.
                                qteaimprimer = quantite;
                                break;
                        }

                        // Negative results are clamped to 0, and zero-quantity rows print nothing
                        // and do not open a slip.
                        if (qteaimprimer < 0)
                            qteaimprimer = 0;


                        if (qteaimprimer != 0)
                        {
                            long noMvtMagasin = SqlDataResult.DataReader.GetInt64(15);
                            // A new movement number means a new slip. The previous slip, if it
                            // printed any quantity, is first closed with its total, a cut and a
                            // feed.
                            if (noMvtMagasin != _last_noMvtMagasin)
                            {
                                if (totalqte != 0)
                                {
                                    Command(SautLigne);
                                    Command(FontANormal);
                                    WriteLn("".PadLeft(ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA, '-'));
                                    // Example: with a font-A width of 42 and TailleMontant 8, the
                                    // label is padded to 33 characters, then a space, then the
                                    // total right-aligned in 8 characters, making 42 in all.
                                    WriteLn(string.Format("{0} {1}", FormatString.PadRight(LoadResources.LoadPack.Translate("Quantité totale"), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA - TailleMontant - 1), FormatString.PadLeft(totalqte.ToString(), TailleMontant)));
                                    Command(FontBNormal);

                                    Command(SautLigne);
                                    CutTicket();
                                    Command(SautLigne);
                                }

                                // Per-slip state is reset here, so the first model and criteria of
                                // the new slip are always printed.
                                totalqte = 0;
                                _last_codeModele = "";
                                _last_libcrit = _last_libcrit = new string[2] { "", "" };
                                _last_noMvtMagasin = noMvtMagasin;
                                long no_collection = SqlDataResult.DataReader.GetInt64(16);
                                string designation = SqlDataResult.DataReader.GetString(17);
                                System.DateTime datevaleur = SqlDataResult.DataReader.GetDateTime(18);


                                // The title is chosen by the row's movement type and printed bold
                                // and centred in upper case.
                                Command(FontAGras);      // Caractères gras (16*24)
                                Command(Centrer);
                                switch (typeent)
                                {
                                    case norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt.MagasinFacturesSorties:
                                        WriteLn(LoadResources.LoadPack.Translate("Transferts de marchandises").ToUpper());
                                        break;
                                    case norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt.MagasinEclatesSorties:
                                        WriteLn(LoadResources.LoadPack.Translate("Reliquat de transferts").ToUpper());
                                        break;
                                    case norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt.MagasinResaSorties:
                                        WriteLn(LoadResources.LoadPack.Translate("Préparations de transferts").ToUpper());
                                        break;
                                }
                                // InitPrint is sent again after the title, before font A is chosen
                                // for the header lines.
                                Command(InitPrint);

                                Command(FontANormal);

                                // PCode formats the collection number, which is followed by the
                                // label from column 17.
                                _WriteLigneA(string.Format("Code : {0} {1}", RepCommon.ProcedureFormatage.PCode(null, null, no_collection), designation));
                                // {0:d} prints the value date in the current culture's short date
                                // pattern.
                                _WriteLigneA(string.Format("Date : {0:d}", datevaleur));

                                string champmagasin = string.Format("De {0} vers {1}",
                                                                    RepCommon.ProcedureFormatage.PMagasin(Parametre.CurrentUser.Params, null, nomagasin, SqlDataResult.DataReader.GetString(19), SqlDataResult.DataReader.GetString(20), SqlDataResult.DataReader.GetString(21)),
                                                                    RepCommon.ProcedureFormatage.PMagasin(Parametre.CurrentUser.Params, null, nomagasindest, SqlDataResult.DataReader.GetString(22), SqlDataResult.DataReader.GetString(23), SqlDataResult.DataReader.GetString(24)));

                                // Source and destination share one line when they fit the font-A
                                // width. Otherwise they are split into a "De" line and a "vers"
                                // line.
                                if (champmagasin.Length <= ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA)
                                    _WriteLigneA(champmagasin);
                                else
                                {
                                    _WriteLigneA(string.Format("De {0}",
                                                               RepCommon.ProcedureFormatage.PMagasin(Parametre.CurrentUser.Params, null, nomagasin, SqlDataResult.DataReader.GetString(19), SqlDataResult.DataReader.GetString(20), SqlDataResult.DataReader.GetString(21))));

                                    _WriteLigneA(string.Format("vers {0}",
                                                               RepCommon.ProcedureFormatage.PMagasin(Parametre.CurrentUser.Params, null, nomagasindest, SqlDataResult.DataReader.GetString(22), SqlDataResult.DataReader.GetString(23), SqlDataResult.DataReader.GetString(24))));
                                }

                                // Column 25 is the movement header label, and an empty label
                                // prints no line.
                                string entete = SqlDataResult.DataReader.GetString(25);

                                if (entete != "")
                                    _WriteLigneA(entete);

                                Command(FontBNormal);    // Caractères fin (12*24)
                                // {0:F} prints the current date and time in the culture's full
                                // pattern.
                                _WriteLigneB(string.Format("Edite le : {0:F}", System.DateTime.Now));

                                // The same code is printed as a barcode when the printer supports
                                // it, and always as text below it.
                                string codeEan = RetourCode(noMvtMagasin);

                                Command(Centrer);
                                if (ParamIDirect.OptionIDirect.InformationEpson.SupportCodeBarre)
                                {
                                    Command(Centrer);
                                    // The barcode data is left-padded with zeros to 13 characters.
                                    Command(CodeBarres, codeEan.Trim().PadLeft(13, '0'), FinChaine);
                                }

                                Command(SautLigne);
                                WriteLn(codeEan);
                                Command(InitPrint);

                                Command(FontBNormal);    // Caractères fin (12*24)
                                Command(SautLigne);
                            }

                            //On édite l'en-tête du modèle si il a changé
                            editeEnteteModele(code);

                            //On édite la ligne du détail
                            string ChaineArt = code._Code + " " + code._libtaille.PadLeft(10);
                            // The article code and size, with the size right-aligned in 10
                            // characters, are pushed right by _WriteLigneLeft, and the quantity
                            // fills the last 10 columns.
                            _WriteLigneLeft(ChaineArt, qteaimprimer.ToString());
                            totalqte += System.Convert.ToInt32(qteaimprimer);
                        }
                    }

                    if (totalqte != 0)
                    {
                        Command(SautLigne);
                        Command(FontANormal);
                        WriteLn("".PadLeft(ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA, '-'));
                        WriteLn(string.Format("{0} {1}", FormatString.PadRight(LoadResources.LoadPack.Translate("Quantité totale"), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA - TailleMontant - 1), FormatString.PadLeft(totalqte.ToString(), TailleMontant)));
                        WriteLn(LoadResources.LoadPack.Translate("Préparé par :").PadRight(ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA, '.'));
                        WriteLn(LoadResources.LoadPack.Translate("Reçu par :").PadRight(ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA, '.'));
                        Command(FontBNormal);
                    }

                    LienSGBDM.SGBDM.ListeConnexions.RestaureOptimisation(Reader.SQLConnection);
                };

                // The handlers attached above do the printing, and the context's progress object
                // is passed to Execute.
                directReader.Execute(ContexteMetier.ProgressTraitment);

                Command(SautLigne);

                //Impression du pied de ticket
                Port.OptionVente OptionVente = new Port.OptionVente();
                // The footer uses the store of the ticket info when it is set. When that store is
                // empty, it falls back to the current replication service's store.
                if (ImpressionDirect.Ticket.TicketEpson._InfoTicket.No_Magasin == "")
                    OptionVente.No_Magasin = LienSGBDM.SGBDM.Replicateur.CurrentService.NoMagasin;
                else
                    OptionVente.No_Magasin = ImpressionDirect.Ticket.TicketEpson._InfoTicket.No_Magasin;

                // The common ticket footer is printed, then the paper is cut.
                Ticket.TicketEpson.FinTicket(ContexteMetier, this, OptionVente);

                CutTicket();
            }
            finally
            {
                // On Ferme le port
                Close();
            }
        }

        /// <summary>
        /// Called once per slip header to build the text that is printed under the barcode and
        /// passed to the barcode command.
        /// </summary>
        private string RetourCode(long noMvtMagasin)
        {
            // Low 14 bits of the movement number as four digits (their last four from 10000 on), then
            // the remaining high bits as eight digits. Example: 16385 gives 1 and 1, so "0001" +
            // "00000001". The result goes to CalculEan.
            string code = string.Format("{0:0000}{1:00000000}", (noMvtMagasin & 0x3FFF) % 10000, noMvtMagasin >> 14);

            return TemplateObjet.API.Ean13.CalculEan(code);
        }

        /// <summary>
        /// Ecriture d'une ligne dans le ticket
        /// </summary>
        /// <param name="Donnee">Texte de la ligne</param>
        /// <param name="Number">Valeur alignée à droite</param>
        void _WriteLigne(string Donnee, string Number)
        {
            // Calucle du reste - taille du montant
            WriteLn(Donnee.PadRight(ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - 10, ' ')
                    + Number.PadLeft(10, ' '));
        }

        /// <summary>
        /// Ecriture d'une ligne dans le ticket
        /// </summary>
        /// <param name="Donnee">Texte de la ligne</param>
        /// <param name="Number">Valeur alignée à droite</param>
        void _WriteLigneLeft(string Donnee, string Number)
        {
            // Calucle du reste - taille du montant
            WriteLn(Donnee.PadLeft(ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - 10, ' ')
                    + Number.PadLeft(10, ' '));
        }

        /// <summary>
        /// Pads the text with spaces to the full font-A width. Longer text is kept whole because
        /// PadRight never truncates.
        /// </summary>
        void _WriteLigneA(string Donnee)
        {
            WriteLn(Donnee.PadRight(ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA, ' '));
        }

        /// <summary>
        /// Same as _WriteLigneA but for the narrower or wider font-B width.
        /// </summary>
        void _WriteLigneB(string Donnee)
        {
            WriteLn(Donnee.PadRight(ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB, ' '));
        }


        /// <summary>
        /// Méthode d'édition da l'entête du modèle
        /// </summary>
        /// <param name="InfoModele">Ligne à éditer</param>
        void editeEnteteModele(InfoModele InfoModele)
        {
            // The model code and label are printed only when the model changes from the previous
            // row. Rows are sorted by model within each slip, so this happens once per model per
            // slip.
            if (InfoModele._code_modele != _last_codeModele)
            {
                if (_Params.OptionsEdition.AfficherCodeModele)
                    WriteLn(InfoModele._code_modele.ToUpper());

                if (InfoModele._libmodele != string.Empty && _Params.OptionsEdition.AfficherLibelleModele)
                    WriteLn("  " + FormatString.Style(InfoModele._libmodele));

                // Clearing the last criteria makes the first row of a new model print its criteria
                // even if they match the previous model's.
                _last_libcrit = new string[2] { "", "" };
                _last_codeModele = InfoModele._code_modele;
            }

            // The four level labels are combined through FormatString.SansChaineVide. Only whether
            // the result is empty is tested below.
            string InfoNiveau = FormatString.SansChaineVide(FormatString.Style(InfoModele._libniv1),
                                                            FormatString.Style(InfoModele._libniv2),
                                                            FormatString.Style(InfoModele._libniv3),
                                                            FormatString.Style(InfoModele._libniv4));

            // Slot 0 and slot 1 each hold either an empty string or a line that already starts
            // with two spaces.
            string[] newcriteres = new string[] { "", "" };

            switch (_Params.OptionsEdition.AffichageCriteres)
            {
                // Combine fills both slots: the criterion in slot 0 and the levels in slot 1.
                case Port.Params.ModesAffichageCritere.Combine:

                    if (InfoModele._libcrit != string.Empty)
                        newcriteres[0] = "  " + FormatString.Style(InfoModele._libcrit);

                    if (InfoNiveau != string.Empty)
                        newcriteres[1] = "  " + InfoNiveau;

                    break;

                case Port.Params.ModesAffichageCritere.Critère:
                    if (InfoModele._libcrit != string.Empty)
                        newcriteres[0] = "  " + FormatString.Style(InfoModele._libcrit);
                    break;

                case Port.Params.ModesAffichageCritere.Niveaux:
                    if (InfoNiveau != string.Empty)
                        newcriteres[0] = "  " + InfoNiveau;
                    break;

                // The criterion is used when present. Otherwise the levels are used, and they go
                // in slot 1, not slot 0.
                case Port.Params.ModesAffichageCritere.Premier_Disponible:

                    if (InfoModele._libcrit != string.Empty)
                    {
                        newcriteres[0] = "  " + FormatString.Style(InfoModele._libcrit);
                        break;
                    }
                    else
                        if (InfoNiveau != string.Empty)
                        {
                            newcriteres[1] = "  " + InfoNiveau;
                            break;
                        }
                    break;

                case Port.Params.ModesAffichageCritere.Aucun:
                    break;

                default:
                    // Any mode not listed above stops printing with NotSupportedException.
                    throw new NotSupportedException(LoadResources.LoadPack.StringFormat("L'impression des codes barres ne gère pas l'option «{0}»", _Params.OptionsEdition.AffichageCriteres));

            }


            // Criteria lines are printed only when either slot differs from the last printed pair.
            // Each line gets two more spaces, so it is indented by four.
            if (newcriteres[0] != _last_libcrit[0] || newcriteres[1] != _last_libcrit[1])
            {
                foreach (string criteres in newcriteres)
                    if (criteres != string.Empty)
                        WriteLn("  " + criteres);

                _last_libcrit = newcriteres;
            }
        }

        /// <summary>
        /// Méthode pour retourner le tri des lignes choisi
        /// </summary>
        /// <param name="Params">paramétre de tri</param>
        /// <returns>Condition Order By</returns>
        internal static string Tri_Choisi(Port.Params.OptionSaisieBarre Params)
        {

            // The movement number always comes first. _Print depends on this, because it starts a
            // slip each time that number changes.
            string ret = "ORDER BY mm.no_mvtmagasin, ";

            //Surcharge retourne Order By le type de tri choisi
            switch (Params.OptionsEdition.TriCriteres)
            {
                // Example: TriMarque with the Critère mode gives "ORDER BY mm.no_mvtmagasin,
                // ma.nom, mo.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle,
                // lt.ordre, c.libelle".
                case Port.Params.ModesTriAffichageCritere.TriReference:
                    ret += "mo.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.ordre";
                    break;

                case Port.Params.ModesTriAffichageCritere.TriMarque:
                    ret += "ma.nom, mo.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.ordre";
                    break;

                case Port.Params.ModesTriAffichageCritere.TriFamille:
                    ret += "sf.code_rfs, mo.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.ordre";
                    break;
            }

            switch (Params.OptionsEdition.AffichageCriteres)
            {
                // The sort keys added here follow the same columns that editeEnteteModele prints
                // for each display mode. Combine and Premier_Disponible add the same keys.
                case Port.Params.ModesAffichageCritere.Combine:
                    ret += ", c.libelle, n1.libelle, n2.libelle, n3.libelle, n4.libelle";
                    break;

                case Port.Params.ModesAffichageCritere.Premier_Disponible:
                    ret += ", c.libelle, n1.libelle, n2.libelle, n3.libelle, n4.libelle";
                    break;

                case Port.Params.ModesAffichageCritere.Critère:
                    ret += ", c.libelle";
                    break;

                case Port.Params.ModesAffichageCritere.Niveaux:
                    ret += ", n1.libelle, n2.libelle, n3.libelle, n4.libelle";
                    break;

                case Port.Params.ModesAffichageCritere.Aucun:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Méthode pour écrire une ligne de séparation
        /// </summary>
        public void SeparateurZB()
        {
            // Fills a full font-B line with dashes.
            WriteLn("".PadRight(ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB, '-'));
        }

        /// <summary>
        /// Ecriture avec gestion du saut de ligne fin ticket
        /// </summary>
        /// <param name="donnne">donnée d'entrée</param>
        public override void WriteLn(string donnne)
        {
            // The line counter is never reset in this class. In economy mode the previous ticket
            // was left uncut: its cut fires once SautFin lines of this slip are printed.
            _CptCut++;

            // The cut fires when the count exactly equals SautFin. The counter only grows, so this
            // happens at most once per instance.
            if (ParamIDirect.OptionIDirect.Economique && ParamIDirect.OptionIDirect.InformationEpson.SautFin == _CptCut)
                CutTicket();

            base.WriteLn(donnne);
        }

        #endregion Méthodes

        #region Attributs

        /// <summary>
        /// Set at the start of each _Print call.
        /// </summary>
        Port.Params.OptionSaisieBarre _Params;

        /// <summary>
        /// Width, in characters, of the right-aligned total in the "Quantité totale" line.
        /// </summary>
        int TailleMontant = 8;

        /// <summary>
        /// Incremented by every WriteLn call on this instance.
        /// </summary>
        int _CptCut = 0;
        /// <summary>
        /// Movement number of the slip being printed. It is compared with each row's column 15 to
        /// detect a new slip.
        /// </summary>
        long _last_noMvtMagasin = 0;

        /// <summary>
        /// Last model code printed by editeEnteteModele. It is reset to "" for each slip.
        /// </summary>
        string _last_codeModele = "";
        /// <summary>
        /// Last pair of criteria lines printed. It is replaced whenever the pair changes and
        /// cleared on a new model or slip.
        /// </summary>
        string[] _last_libcrit = new string[2] { "", "" };

        #endregion Attributs

        #region Classes

        /// <summary>
        /// Classe de description d'un modèle
        /// </summary>
        class InfoModele
        {
            /// <summary>
            /// Holds the text columns of one result row. It is filled in the row loop and read by
            /// editeEnteteModele and by the detail line.
            /// </summary>
            public string _libmodele;

            public string _libniv1;
            public string _libniv2;
            public string _libniv3;
            public string _libniv4;

            public string _libtaille;

            public string _code_modele;
            public string _libcrit;
            public string _marque;
            public string _code_rfs;

            /// <summary>
            /// Trimmed article code from column 26, printed at the start of each detail line.
            /// </summary>
            public string _Code;
        }

        #endregion Classe



    }
}
