/*
 * Registers one scheduled accounting-export task with the plug-in loader and implements that task.
 * When it runs, the task may write a header line, chosen by the configured format, into a
 * temporary file. It then passes one shared Data object to an exporter for each configured
 * journal; that object holds the configuration, progress tracker, writer, SQL connection and user
 * parameters. After the writer is closed, the file is emailed as an attachment. Each key in
 * Data.DicEnt then becomes an update that sets "compta" to true, and these updates go to the
 * replicator. The temporary file is deleted in every case, and any exception is recorded in the
 * run's output arguments instead of propagating.
 */
using PlugIns;
using System;
using IOLicence;
using RepCommon;
using System.IO;
using System.Text;
using norroZo.Utilitaire;
using System.Data;
using Traduction = LoadResources.LoadPack;

namespace valsaNo
{
	/// <summary>
	/// Classe obligatoire permettant de retourner au chargeur de DLL un tableau d'entrées
	/// <br></br>
	/// <br>La classe de base s'appelle toujours PlugInfos.</br>
	/// <br>Elle provient de l'espace de nommage PlugIns.</br>
	/// <br>Elle ne peut ni être abstraite ni être sealed.</br>
	/// </summary>
	public class PlugInfos : Plugin
	{

		/// <summary>
		/// Doit retourner un nom générique pour le plug-in
		/// </summary>
		protected override string GetName()
		{
			return "ECompta";
		}

		/// <summary>
		/// Contient tout les points d'entrées du plug-in
		/// </summary>
		protected override PluginEntry[] GetEntries()
		{
			// The array holds a single entry: a scheduled task of type TacheCompta, with a
			// translated label and category, an options type name given as a string, and the
			// Exportation_comptable right.
			PluginEntry[] PlugInEntry = 
			{

                                // Tâche d'exportation de comptabilité
                                    new PlugIns.PluginCronTache( Traduction.Translate("Exportation comptabilité"),typeof(TacheCompta),"ECompta.ComptaOptions, ECompta",Traduction.Translate("Import - Export"),CSTRights.Exportation_comptable ),
			};
			return PlugInEntry;
		}
	}


	/// <summary>
	/// Tâche planifiée pour l'exportation des données de comptabilité:
	/// notament les factures et réglement clients.
	/// </summary>
    public class TacheCompta: CronTacheWithArgs<CronArgsCompta>
	{

		/// <summary>
		/// Any exception in the export, the email or the replication step is caught at the end and
		/// turns the run into an error.
		/// </summary>
		protected override void Run(RepGestionBase.ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
		{
			// Par défaut, aucune erreur:
				OutArgs.IsError=false ;
				
			try
			{
				// --------------------------------------------------------------
				// On créé un fichier temporaire de sortie de l'exercice:
				// --------------------------------------------------------------
				string NomFichOut=ctx.Daemon.GetNewTmpFilename() ;
				// This inner try/finally makes File.Delete run even when writing or sending fails;
				// the exception still reaches the outer catch.
				try
				{
					// L'objet capable d'écrire dans le fichier:
                        StreamWriter Flux = null;
                        // Encoding.UTF8 makes StreamWriter emit a byte-order mark at the start of
                        // the file; the other branch uses Encoding.Default.
                        if (this._Configuration.UTF8)
                        {
                            Flux = new StreamWriter(NomFichOut, false, Encoding.UTF8);
                        }
                        else
                        {
                            Flux = new StreamWriter(NomFichOut, false, Encoding.Default);
                        }
                        // One Data instance is shared by every exporter created below, so all
                        // journals append to the same writer and fill the same DicEnt that is read
                        // after the email is sent.
                        Data _data = new Data();
                        _data.CronArgsCompta = this._Configuration;
                        _data.CronTraitment = ((RepGestionBase.ContexteMetier)ctx).ProgressTraitment;
                        _data.Flux = Flux;
                        _data.SqlConnection = ctx.SqlConnection;
                        _data.UserParam = ((RepGestionBase.ContexteMetier)ctx).UserParam;
                    try
                    {
                        // A header is written only when Entete is set. Normal uses a
                        // semicolon-separated header, EBP a comma-separated one, and QuadraCOMPTA
                        // none. The text is translated and then passed through Data.GetTextASCII
                        // before it is written.
                        if (_data.CronArgsCompta.Entete)
                        {
                            switch (_data.CronArgsCompta.Format)
                            {
                                case (FormatCompta.QuadraCOMPTA):
                                    break;
                                case (FormatCompta.Normal):
                                    _data.Flux.WriteLine(Data.GetTextASCII(Traduction.Translate("Journal;Date;Jour;npiece;Libellé;Compte;Crédit;Débit;Info1;Info2;Info3")));
                                    break;
                                case (FormatCompta.EBP):
                                    _data.Flux.WriteLine(Data.GetTextASCII(Traduction.Translate("Compteur ligne,Date,Journal,Compte,,Libellé,\"\",Montant,Sens,,Monnaies")));
                                    
                                    break;
                            }
                        }
                       
                        ExportJournal ej = null;
                        // Journals are exported in the order of ListJournaux, one exporter object
                        // per entry, each appending to the same file through Traitement.
                        foreach (JournauxCompta journal in this._Configuration.ListJournaux)
                        {

                            switch (journal)
                            {
                                case (JournauxCompta.ventes):
                                    ej = new JVenteClient(_data);
                                    break;
                                case (JournauxCompta.frais):
                                    ej = new JFrais(_data);
                                    break;
                                case (JournauxCompta.reglements):
                                    ej = new JReglementClient(_data);
                                    break;
                                case (JournauxCompta.factures_non_ventes):
                                    ej = new JFacture(_data);
                                    break;
                                case (JournauxCompta.tous_doc_vente):
                                    ej = new JVenteSimple(_data);
                                    break;
                                case (JournauxCompta.especes):
                                    ej = new JEspece(_data);
                                    break;
                            }
                            ej.Traitement();

                        }

                    }
                    finally
                    {
                        // Closing in finally flushes buffered lines and releases the file even on
                        // failure, so the attachment is complete and the later File.Delete is not
                        // blocked by an open handle.
                        Flux.Close();
                    }

                        // --------------------------------------------------------------
                        // Message:
                        // --------------------------------------------------------------
                        StringBuilder MessageText = new StringBuilder();
						// The body is built as HTML paragraphs, with the "hello" and "sign"
						// classes on the greeting and the signature.
						MessageText.AppendLine("<p class=\"hello\">");
						MessageText.AppendLine( Traduction.Translate("Bonjour,") ) ;
						MessageText.AppendLine("</p>");

						MessageText.AppendLine("<p>");
						MessageText.AppendLine( Traduction.StringFormat("Vous recevez ce message car vous êtes marqué comme étant le destinataire d'une tâche automatisée {0} consistant à produire un export de données de comptabilité.", Traduction.ProductName ) ) ;
						MessageText.AppendLine("</p>");
						
						MessageText.AppendLine("<p>");
						MessageText.AppendLine( Traduction.Translate("Cette exportation étant terminée, vous en trouverez, jointe à ce message électronique, une copie au format CSV.") ) ;
						MessageText.AppendLine("</p>");

						MessageText.AppendLine("<p class=\"sign\">");
						MessageText.AppendLine( Traduction.Translate("Le robot de tâches automatisées.") ) ;
						MessageText.AppendLine("</p>");
						
						string Subject=this._Configuration.EmailSubject ;
						// Only an empty configured subject falls back to the translated default;
						// any other value is used as is. The attachment is named "Compta-" plus
						// the current time as yyyyMMdd-HHmmss, then the configured extension.
						if( Subject == "" )
							Subject=Traduction.Translate("Exportation de données de comptabilité terminée") ;

						// On envoi le message avec le fichier en pièce jointe: 
						base.SendFiles( 
							ctx,
							this._Configuration.URL,
							this._Configuration.EmailAddress,
							NoProfil,
							"",
							Subject,
							MessageText.ToString(),
							new string[]{ NomFichOut },
							new string[]{ string.Format( "Compta-{0}.{1}", DateTime.Now.ToString("yyyyMMdd-HHmmss"),_data.CronArgsCompta.Extension) } ,
							false,
							false ) ;   

						//On envoi l'information des archivages au replicateur:
						RepGestionBase.Replication.Instructions Trs=new RepGestionBase.Replication.Instructions();						
						// Each key is split on '-'. The first part picks the table: "v" gives
						// entvte, "l" gives entmvt, and anything else leaves the prefix empty. The
						// second part is the row identifier. For example, "v-123" gives an update
						// on entvte for "123" that sets compta to true. A key with no '-' throws
						// here, after the email has already gone.
						foreach( string Table in _data.DicEnt.Keys )
						{
							string Pfx="" ;
							string[] Elements = Table.Split('-');
							switch( Elements[0] )
							{
								case "v":
									Pfx="entvte" ;
									break ;
								case "l":
									Pfx="entmvt" ;
									break ;
							}
							Trs.Add( new RepGestionBase.Replication.InstructionUpdate( Pfx, new RepGestionBase.Replication.Field[]{new RepGestionBase.Replication.Field("compta",true)}, Elements[1] ) ) ;
						}
						// All updates are sent together and only after SendFiles returns, so a
						// mail failure means no rows are marked.
						SendToReplicateur( ctx, Trs ) ;
				}
				finally
				{
					// Puis on supprime de suite le fichier de sortie:
					File.Delete( NomFichOut ) ;
				}

			}
			catch(Exception ex)
			{
				// En cas d'erreur:
				OutArgs.IsError=true ;
				// ToString keeps the exception type, message and stack trace in the run's message.
				OutArgs.Message=ex.ToString() ;
			}
		}

		/// <summary>
		/// Envoi au réplicateur une liste d'instructions.
		/// </summary>
		/// <param name="ctx">Context Métier dans lequel réaliser le transfert.</param>
		/// <param name="Instructions">Liste des instructions à transmettre.</param>
		/// <returns>Status du traitement.</returns>
		public RepGestionBase.Replication.NoReturns SendToReplicateur( RepGestionBase.ContexteReplicateur ctx, RepGestionBase.Replication.Instructions Instructions )
		{
			// The whole instruction list is wrapped in a single Operation and processed toward the
			// server. The NoReturns status is returned, but Run ignores it.
			RepGestionBase.Replication.Operation o=new RepGestionBase.Replication.Operation() ;
			o.Instructions.Add( Instructions ) ;
			return o.TraitementOperation( ctx , null , RepGestionBase.Replication.RepJob.OperationWay.ToServer ) ;
		}

	}
	
    /// <summary>
    /// Selects the header written by Run: a semicolon header for Normal, a comma header for EBP,
    /// none for QuadraCOMPTA; each member carries a Description attribute with its display name.
    /// </summary>
    public enum FormatCompta
    {
        [System.ComponentModel.Description("Normal")]
        Normal,
        [System.ComponentModel.Description("EBP")]
        EBP,
        [System.ComponentModel.Description("QuadraCOMPTA")]
        QuadraCOMPTA

    }

}
