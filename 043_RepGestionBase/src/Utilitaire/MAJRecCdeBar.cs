/*
 * Books a scanned barcode reception file against the purchase orders linked to it. Run creates the
 * log, then Lecture loads everything through one multi-query reader: the file header, the brands
 * of the linked suppliers, the open order details and the scanned lines. TraitementCB spreads each
 * barcode's quantities over order details with the same criterion and size, and parks what matches
 * none in _CriteresRestants. GenerationBonsLivraison writes movement headers, lines and details,
 * sending instructions in blocks of ten. Run then writes each scanned line's booked total back as
 * qte_m and saves the log.
 */
namespace RepGestionBase.Utilitaire
{
  /// <summary>
  /// Classe <c>MAJRecCdeBar</c> permet la mise à jour à partir du fichier réception de code barres
  /// </summary>
  /// <seealso cref="RepGestionBase.Utilitaire.MAJGenericPrix" />
  public class MAJRecCdeBar : MAJGenericPrix
  {
    /// <summary>
    /// Nombre d'instructions par blocs.
    /// </summary>
    private const int _LignesBlocInstructions = 10 ;
    
    /// <summary>
    /// Le no d'entête réception de code barres.
    /// </summary>
    private string _NoEntRecBar = "";
    
    /// <summary>
    /// Journal utilitaire.
    /// </summary>
    private LogWriter _LogWriter ;
    
    /// <summary>
    /// Les no marque possible de ce fichier.
    /// </summary>
    private System.Collections.Generic.List<string> _No_Marques_Possibles = new System.Collections.Generic.List<string>() ;
    
    /// <summary>
    /// Forcer la mise à jour même des codes déjà lus.
    /// </summary>
    private bool _ForceMaj = false ;
    
    /// <summary>
    /// Controle référentiel des doublons du fichier réception.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, int> _Qte_Used = new System.Collections.Generic.Dictionary<string, int>() ;
    
    /// <summary>
    /// Classe privée DetReception
    /// </summary>
    private class DetReceptionQte
    {
      /// <summary>
      /// The no reccode
      /// </summary>
      public string No_RecCode;
      /// <summary>
      /// The qte
      /// </summary>
      public int Qte;
      /// <summary>
      /// The pa
      /// </summary>
      public decimal Pa;
      /// <summary>
      /// The pv
      /// </summary>
      public decimal Pv;
      
      /// <summary>
      /// Initializes a new instance of the <see cref="DetReceptionQte"/> class.
      /// </summary>
      /// <param name="qte">La qte.</param>
      /// <param name="no_reccode">Le no reccode.</param>
      /// <param name="Pa">Le pa.</param>
      /// <param name="Pv">Le pv.</param>
      public DetReceptionQte(int qte, string no_reccode, decimal Pa, decimal Pv)
      {
        // Qte is the part of this scanned line still to place; TraitementCB lowers it as order
        // details absorb it, so when the barcode matched order details it ends at zero, or stays
        // below zero if it started there.
        this.Qte = qte ;
        // No_RecCode is the reccode row key; it is copied into every DetReceptionUsedQte so the
        // booked total can be written back to that row by Run.
        this.No_RecCode = no_reccode ;
        // Pa and Pv come from the scanned row; during allocation only a value above zero replaces
        // the PA or PV of the order detail that receives this line.
        this.Pa = Pa ;
        this.Pv = Pv ;
      }
    }
    
    /// <summary>
    /// Dictionnaire des codes barres.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, DetReception> _CodesBarres = new System.Collections.Generic.Dictionary<string, DetReception>() ;
    
    /// <summary>
    /// Les criteres restants des codes barres non trouvé dans les bons de commandes liés.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, DetRestant> _CriteresRestants = new System.Collections.Generic.Dictionary<string, DetRestant>() ;

    /// <summary>
    /// Classe privée DetReceptionUsedQte.
    /// </summary>
    private class DetReceptionUsedQte
    {
      /// <summary>
      /// The no reccode
      /// </summary>
      public string No_RecCode;
      /// <summary>
      /// The used qte
      /// </summary>
      public int UsedQte;
      
      /// <summary>
      /// Initializes a new instance of the <see cref="DetReceptionUsedQte"/> class.
      /// </summary>
      /// <param name="qte">La qte.</param>
      /// <param name="no_reccode">Le no reccode.</param>
      public DetReceptionUsedQte(int qte, string no_reccode)
      {
        // UsedQte is how much of one scanned line was booked in one place, either an order detail
        // or a parked size; GenerationBonsLivraison sums these per reccode into _Qte_Used.
        this.UsedQte = qte ;
        this.No_RecCode = no_reccode ;
      }
    }
    
    /// <summary>
    /// Classe privée DetReception
    /// </summary>
    private class DetReception
    {
      /// <summary>
      /// The no critmod
      /// </summary>
      public string No_Critmod ;
      /// <summary>
      /// The no lib taille
      /// </summary>
      public string No_LibTaille ;
      /// <summary>
      /// The pm
      /// </summary>
      public bool Pm ;
      /// <summary>
      /// Les qte des codes barres (PA-PV varie).
      /// </summary>
      public System.Collections.Generic.List<DetReceptionQte> Qtes = new System.Collections.Generic.List<DetReceptionQte>() ;
      
      /// <summary>
      /// Initializes a new instance of the <see cref="DetReception"/> class.
      /// </summary>
      /// <param name="no_crit">Le no crit.</param>
      /// <param name="no_taille">Le no taille.</param>
      /// <param name="Pm">Pm.</param>
      public DetReception(string no_crit, string no_taille, bool Pm)
      {
        // One DetReception exists per distinct barcode string; its criterion, size and Pm come
        // from the first scanned row with that code, and later rows with the same code only add
        // entries to Qtes.
        this.No_Critmod = no_crit ;
        this.No_LibTaille = no_taille ;
        // Pm is taken from the criterion of the matched code; when true, CreateDetMvt writes pva
        // and a per-size InstMajPAMP instead of the criterion-level updates of
        // GenerationBonsLivraison.
        this.Pm = Pm ;
      }
    }
    
    /// <summary>
    /// Classe privée DetRestant
    /// </summary>
    private class DetRestant
    {
      /// <summary>
      /// Pm
      /// </summary>
      public bool Pm ;
      /// <summary>
      /// Les codes barres restants par critères de taille.
      /// </summary>
      public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DetReceptionUsedQte>> ListUQDetails = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DetReceptionUsedQte>>() ;
      
      /// <summary>
      /// Adds the specified no lib taille.
      /// </summary>
      /// <param name="NoLibTaille">Le no lib taille.</param>
      /// <param name="UsedQte">Le used qte.</param>
      public void Add(string NoLibTaille, DetReceptionUsedQte UsedQte)
      {
        // The size bucket is created on first use, so quantities of the same size coming from
        // several barcodes or scanned lines end up in one list that GenerationBonsLivraison sums.
        if (!this.ListUQDetails.ContainsKey(NoLibTaille))
          this.ListUQDetails.Add(NoLibTaille, new System.Collections.Generic.List<DetReceptionUsedQte>()) ;
        
        this.ListUQDetails[NoLibTaille].Add(UsedQte) ;
      }
    }

    /// <summary>
    /// Les index de critere taille.
    /// </summary>
    private System.Collections.Generic.Dictionary<CritTailleIndex, System.Collections.Generic.List<_DetCde>> _CritTailleCde = new System.Collections.Generic.Dictionary<CritTailleIndex, System.Collections.Generic.List<_DetCde>>() ;
    
    /// <summary>
    /// classe privée _EntCde
    /// </summary>
    private class _EntCde
    {
      /// <summary>
      /// No fournitur
      /// </summary>
      public string No_Fournisseur ;
      /// <summary>
      /// No magasin
      /// </summary>
      public string No_Magasin ;
      /// <summary>
      /// Date
      /// </summary>
      public System.DateTime Date;
      /// <summary>
      /// No collection
      /// </summary>
      public string No_Collection ;
      /// <summary>
      /// Les lignes des commandes.
      /// </summary>
      public System.Collections.Generic.Dictionary<string, _LigCde> Lignes = new System.Collections.Generic.Dictionary<string,_LigCde>() ;
      
      /// <summary>
      /// Initializes a new instance of the <see cref="_EntCde"/> class.
      /// </summary>
      /// <param name="no_fourn">Le no fourn.</param>
      /// <param name="no_mag">Le no mag.</param>
      /// <param name="no_col">Le no col.</param>
      /// <param name="date">La date.</param>
      public _EntCde(string no_fourn, string no_mag, string no_col, System.DateTime date)
      {
        // One _EntCde exists per linked order, built from the first result row of that order; its
        // store and collection feed the order-side size plan and, when _UseCdeMags is set, the
        // store the receipt goes to.
        this.No_Fournisseur = no_fourn ;
        this.No_Magasin = no_mag ;
        this.No_Collection = no_col ;
        this.Date = date ;
      }
    }
    
    /// <summary>
    /// classe privée _LigCde
    /// </summary>
    private class _LigCde
    {
      /// <summary>
      /// Le no critmod.
      /// </summary>
      public string No_Critmod ;
      /// <summary>
      /// Le pm.
      /// </summary>
      public bool Pm ;
      /// <summary>
      /// Les détails des commandes.
      /// </summary>
      public System.Collections.Generic.Dictionary<string, _DetCde> Details = new System.Collections.Generic.Dictionary<string,_DetCde>() ;
    }

    /// <summary>
    /// classe privée _DetCde
    /// </summary>
    private class _DetCde
    {
      /// <summary>
      /// Le no article
      /// </summary>
      public string No_Article ;
      /// <summary>
      /// Le no libtaille
      /// </summary>
      public string No_LibTaille ;
      /// <summary>
      /// Le qt_cd
      /// </summary>
      public int Qt_Cde ;
      /// <summary>
      /// Le qt_liv
      /// </summary>
      public int Qt_Liv ;
      /// <summary>
      /// Le qt_ann
      /// </summary>
      public int Qt_Ann ;
      /// <summary>
      /// Le pa
      /// </summary>
      public decimal PA ;
      /// <summary>
      /// Le pahc
      /// </summary>
      public decimal PAHC ;
      /// <summary>
      /// Le pa2
      /// </summary>
      public decimal PA2 ;
      /// <summary>
      /// Le pahc2
      /// </summary>
      public decimal PAHC2 ;
      /// <summary>
      /// Le pv
      /// </summary>
      public decimal PV ;
      /// <summary>
      /// Le pv2
      /// </summary>
      public decimal PV2 ;
      /// <summary>
      /// Le taxe1
      /// </summary>
      public decimal Taxe1 ;
      /// <summary>
      /// Le taxe2
      /// </summary>
      public decimal Taxe2 ;
      /// <summary>
      /// Les qte utilisées.
      /// </summary>
      public System.Collections.Generic.List<DetReceptionUsedQte> UsedQtes = new System.Collections.Generic.List<DetReceptionUsedQte>() ;
    }
    
    /// <summary>
    /// Les commandes liées au fichier réception.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, _EntCde> _EntCdes = new System.Collections.Generic.Dictionary<string,_EntCde>() ;

    /// <summary>
    /// Holds the reception file header read by query 1; CreateEntMvt copies collection,
    /// No_Double_Monnaie, label, date, CoefPA, TypeMvt and Type into every movement header, and the
    /// reception-side size plan uses its store, collection and date.
    /// </summary>
    private struct EnteteCB
    {
      /// <summary>
      /// Falls back to the user's default collection when the file has none.
      /// </summary>
      public string No_Collection;
      /// <summary>
      /// Left null when the file has no store, which is what sets _UseCdeMags in Lecture.
      /// </summary>
      public string No_Magasin;
      /// <summary>
      /// Lecture stores a fixed marker string here instead of null when the joined store row has no
      /// value.
      /// </summary>
      public string No_Double_Monnaie;
      public string No_EntCde ;
      //-----------------
      public string Libelle;
      public System.DateTime Date;
      /// <summary>
      /// Written unchanged as coef_pa on each movement header.
      /// </summary>
      public decimal CoefPA;
      /// <summary>
      /// Lecture always sets ReceptionBL, and CreateEntMvt writes it as flag_type.
      /// </summary>
      public RepCommon.TypeMvt TypeMvt;
      /// <summary>
      /// Cast from the file's flag column and written back as the flag of each movement header.
      /// </summary>
      public RepCommon.OpRec Type; //Normal, avoir, subst
    }

    /// <summary>
    /// L'entête du fichier réception.
    /// </summary>
    private EnteteCB _EnteteCB ;
    
    /// <summary>
    /// Si les magasins sont renseignés dans les commandes liées.
    /// </summary>
    private bool _UseCdeMags = false ;
    
    /// <summary>
    /// Infos article.
    /// </summary>
    private System.Collections.Generic.Dictionary<CritTailleIndex, InfoArticle> _InfosArticles;
    /// <summary>
    /// Infos critères articles.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<InfoArticle>> _InfosCritArticles;
    
    /// <summary>
    /// Classe privée CritTailleIndex
    /// </summary>
    private struct CritTailleIndex
    {
      /// <summary>
      /// The no critmod
      /// </summary>
      public string No_Critmod ;
      /// <summary>
      /// The no lib taille
      /// </summary>
      public string No_LibTaille ;

      /// <summary>
      /// Initializes a new instance of the <see cref="CritTailleIndex"/> struct.
      /// </summary>
      /// <param name="no_critmod">Le no critmod.</param>
      /// <param name="no_libtaille">Le no libtaille.</param>
      public CritTailleIndex(string no_critmod, string no_libtaille)
      {
        // Being a struct with two string fields, it gets value equality from the default struct
        // comparison, so two indexes built from equal criterion and size strings reach the same
        // entry in _CritTailleCde or _InfosArticles.
        this.No_Critmod = no_critmod ;
        this.No_LibTaille = no_libtaille ;
      }
    }
    
    /// <summary>
    /// Réception des paramètres.
    /// </summary>
    /// <param name="Args">Les paramètres.</param>
    protected override void SetParams(string Args)
    {
      // Args must hold at least two words separated by single spaces, the file number then the
      // force flag; with fewer words the indexing below throws.
      string[] SArgs = Args.Split(new char[] { ' ' }) ;
      // Only the word on, in any letter case, turns forcing on; any other value keeps the mode
      // where already booked quantities are subtracted.
      if (SArgs[1].ToLower() == "on")
        this._ForceMaj = true ;
      else
        this._ForceMaj = false ;
      
      // The Int64 round trip stores the number in plain digit form, for example 007 becomes 7, and
      // a non-numeric first word throws before any query runs.
      this._NoEntRecBar = System.Convert.ToString(System.Convert.ToInt64(SArgs[0])) ;
    }
    
    /// <summary>
    /// Nécéssite la liscence de gestion.
    /// </summary>
    /// <returns></returns>
    public override IOLicence.CSTRights[] NeedRights()
    {
      // Only the purchase machine-processing right is requested for this treatment.
      return new IOLicence.CSTRights[] {
        IOLicence.CSTRights.TraitmentsMachinesAchat
      } ;
    }
    
    /// <summary>
    /// Le nom du traitement lancé par le démon.
    /// </summary>
    /// <returns></returns>
    public override string GetTraitmentName()
    {
      return LoadResources.LoadPack.Translate("Mise à jour de fichier de réception sur commandes") ;
    }

    /// <summary>
    /// Lancement du traitment.
    /// </summary>
    protected override RepGestionBase.Replication.NoReturns Run()
    {
      // The log writer is created first because Lecture and every later step add lines to it; its
      // entries only reach the database at the end of Run.
      this._LogWriter = new LogWriter(LoadResources.LoadPack.Translate("Mise à jour du fichier réception sur commandes"), TypeLogApplicatif.InvRec, this._Environment.Daemon.SqlPool.BaseSchema) ;
      this._LogWriter.DateTime = System.DateTime.Now ;
      // Lecture must finish before the loops below, since it fills _CodesBarres, _CritTailleCde,
      // _EntCdes and the starting values of _Qte_Used.
      this.Lecture() ;

      // Barcodes run one after another against the same shared order details, so a barcode handled
      // earlier consumes remaining order quantity before a later one with the same criterion and
      // size.
      foreach (string key in this._CodesBarres.Keys)
      {
        this.TraitementCB(key) ;
      }
      // When every scanned line was skipped or none were read, no movement is generated and only
      // an information line is logged.
      if (this._CodesBarres.Count > 0)
      {
        this.GenerationBonsLivraison() ;
      }
      else
        this._LogWriter.Add(LoadResources.LoadPack.Translate("Aucun code barres à traiter."), Typeligne.Information) ;

      // Each _Qte_Used entry becomes an update of reccode.qte_m for that row. Without forcing, the
      // value is the qte_m read in Lecture plus what this run booked, for example 2 plus 3 gives
      // 5; with forcing it is only what this run booked.
      Replication.Operation op1 = new RepGestionBase.Replication.Operation() ;
      foreach (System.Collections.Generic.KeyValuePair<string,int> pair in this._Qte_Used)
      {
        op1.Instructions.Add(new RepGestionBase.Replication.InstructionUpdateWithCondition("reccode", new Replication.Field[] { new Replication.Field("qte_m", pair.Value) }, "no_reccode = '{0}'", new Replication.Field("no_reccode", pair.Key))) ;
        // Instructions are sent in blocks of _LignesBlocInstructions; with 23 entries that makes
        // two blocks of ten inside the loop and a final block of three after it.
        if (op1.Instructions.Count >= MAJRecCdeBar._LignesBlocInstructions)
        {
          op1.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection) ;
          op1 = new Replication.Operation() ;
        }
      }
      //Le reste des instructions
      if (op1.Instructions.Count > 0)
        op1.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection) ;
      
      // The log is written in its own operation after all data updates, so it holds the messages
      // of the whole run; the log's NiveauErreur is attached as the Tag of the logapplicatif entry
      // of the returned result.
      Replication.NoReturns noR = new Replication.Operation() { Instructions = {this._LogWriter.InstructionsWrite() } }.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection);
      noR.ReturnNoReturn("logapplicatif").Tag = this._LogWriter.NiveauErreur ;
      return noR ;
    }
    
    /// <summary>
    /// Lecture en base des enregistrements du fichier réception code barres.
    /// </summary>
    private void Lecture()
    {
      #region Requete entête
      // Header query: because of the left joins it gives one row per order linked through
      // lienrecbar, or a single row with empty order columns when no order is linked.
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      sb.Append("SELECT e.date AS e_date, e.no_magasin AS e_no_magasin, e.no_collection AS e_no_collection, e.libelle AS e_libelle, ");
      sb.Append("e.coef_pa AS e_coef_pa, e.flag AS e_flag, et.libelle AS et_libelle, m.no_double_monnaie AS m_no_double_monnaie, et.no_entcde AS et_no_entcde ");
      sb.Append("FROM entrecbar AS e ");
      sb.Append("LEFT JOIN lienrecbar AS l ON (e.no_entrecbar = l.no_entrecbar) ");
      sb.Append("LEFT JOIN entcde AS et ON (l.no_entcde = et.no_entcde) ");
      sb.Append("LEFT JOIN magasin AS m ON (e.no_magasin = m.no_magasin) ");
      sb.AppendFormat("WHERE e.no_entrecbar = '{0}'", _NoEntRecBar);
      #endregion
      
      #region Requete marques
      // Brand query: distinct brands linked to the suppliers of the linked orders; case 4 loads
      // them and case 3 rejects any scanned line whose model brand is not among them.
      System.Text.StringBuilder sbMarque = new System.Text.StringBuilder();
      sbMarque.Append("SELECT DISTINCT lfm.no_marque AS lfm_no_marque ");
      sbMarque.Append("FROM entrecbar AS e ");
      sbMarque.Append("LEFT JOIN lienrecbar AS l ON (e.no_entrecbar = l.no_entrecbar) ");
      sbMarque.Append("LEFT JOIN entcde AS ent ON (l.no_entcde = ent.no_entcde) ");
      sbMarque.Append("LEFT JOIN lienfourmarque AS lfm ON (lfm.no_fournisseur = ent.no_fournisseur) ");
      sbMarque.AppendFormat("WHERE e.no_entrecbar = '{0}'", _NoEntRecBar);
      #endregion
      
      #region Requete TransacLig
      // Order query: one row per order detail of the linked orders, with the order's supplier,
      // store, collection and date and the line's criterion and Pm.
      System.Text.StringBuilder sbLigCde = new System.Text.StringBuilder();
      sbLigCde.Append("SELECT ent.no_entcde AS ent_no_entcde, ent.no_fournisseur AS ent_no_fournisseur, ent.no_magasin AS ent_no_magasin, ") ;
      sbLigCde.Append("lig.no_ligcde AS lig_no_ligcde, lig.no_critmod AS lig_no_critmod, det.no_detcde AS det_no_detcde, a.no_article AS a_no_article, ") ;
      sbLigCde.Append("a.no_libtaille AS a_no_libtaille, det.qt_cde AS det_qt_cde, det.qt_liv AS det_qt_liv, det.qt_ann AS det_qt_ann, ");
      sbLigCde.Append("det.pa AS det_pa, det.pa_hc AS det_pa_hc, det.pa2 AS det_pa2, det.pa_hc2 AS det_pa_hc2, det.pv AS det_pv, det.pv2 AS det_pv2, ");
      sbLigCde.Append("det.taxe1 AS det_taxe1, det.taxe2 AS det_taxe2, ent.no_collection AS ent_no_collection, ent.date_ent AS ent_date_ent, c.pm as pm ");
      sbLigCde.Append("FROM entrecbar AS e ");
      sbLigCde.Append("LEFT JOIN lienrecbar AS l ON (e.no_entrecbar = l.no_entrecbar) ");
      sbLigCde.Append("LEFT JOIN entcde AS ent ON (l.no_entcde = ent.no_entcde) ") ;
      sbLigCde.Append("LEFT JOIN ligcde AS lig ON (lig.no_entcde = ent.no_entcde) ");
      sbLigCde.Append("LEFT JOIN detcde AS det ON (lig.no_ligcde = det.no_ligcde) ") ;
      sbLigCde.Append("LEFT JOIN article AS a ON (det.no_article = a.no_article) ");
      sbLigCde.Append("LEFT JOIN critmod AS c ON (c.no_critmod = lig.no_critmod) ");
      // Only details with quantity left after cancellation are read; ordered 10 with 10 cancelled
      // is dropped, while ordered 10 with 3 cancelled is kept even when it is already fully
      // delivered.
      sbLigCde.AppendFormat("WHERE e.no_entrecbar = '{0}' AND (det.qt_cde - det.qt_ann > 0) ", _NoEntRecBar) ;
      // Ordering by line delivery date puts earlier deliveries first in each _CritTailleCde list,
      // so TraitementCB fills the earliest details first and forces any excess onto the latest
      // one.
      sbLigCde.Append("ORDER BY lig.date_liv ASC");
      #endregion
      
      #region Requetes TransacTemp
      // Scanned-line query: every reccode row of the file with its matched code, criterion, size,
      // brand, level labels, Pm and a count of codes sharing the same code value.
      System.Text.StringBuilder sbReception = new System.Text.StringBuilder();
      sbReception.Append("SELECT t.no_reccode AS t_no_reccode, t.code AS t_code, t.qte_d AS t_qte_d, t.qte_m AS t_qte_m, t.pa AS t_pa, t.pv AS t_pv, ") ;
      // cpt counts the code rows that have the same code value and pass the article condition;
      // case 3 rejects the line when this count is above one.
      sbReception.AppendFormat("cc.no_critmod AS cc_no_critmod, cc.no_libtaille AS cc_no_libtaille, c.code AS c_code, mod.no_marque AS mod_no_marque, c.type, mod.code_modele, n1.libelle AS niv1, n2.libelle AS niv2, n3.libelle AS niv3, n4.libelle AS niv4, lt.libelle AS taille, (SELECT COUNT(*) FROM code AS c1 WHERE c1.code = c.code AND ({0})) AS cpt, crit.pm AS cc_pm ", RepCommon.ConditionCode.RetourWhereArticle("c1")) ;
      sbReception.Append("FROM reccode AS t ") ;
      sbReception.Append("LEFT JOIN entrecbar AS entt ON (entt.no_entrecbar = t.no_entrecbar) ") ;
      // A scanned code matches a code row either exactly under the article condition, or with its
      // last character dropped for codes of type 2; for example a scanned 12345 can match a type 2
      // code 1234.
      sbReception.AppendFormat("LEFT JOIN code AS c ON ((c.code = t.code AND {0})  or (c.code = substr(t.code ,1 , length(btrim(t.code)) - 1) and c.type = 2)) ", RepCommon.ConditionCode.RetourWhereArticle("c")) ;
      sbReception.Append("LEFT JOIN critcode AS cc ON (cc.no_code = c.no_code) ") ;
      sbReception.Append("LEFT JOIN critmod AS crit ON (crit.no_critmod = cc.no_critmod) ") ;
      sbReception.Append("LEFT JOIN niveau1 AS n1 ON (n1.no_niveau1 = crit.no_niveau1) ") ;
      sbReception.Append("LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = crit.no_niveau2) ") ;
      sbReception.Append("LEFT JOIN niveau3 AS n3 ON (n3.no_niveau3 = crit.no_niveau3) ") ;
      sbReception.Append("LEFT JOIN niveau4 AS n4 ON (n4.no_niveau4 = crit.no_niveau4) ") ;
      sbReception.Append("LEFT JOIN libtaille AS lt ON (lt.no_libtaille = cc.no_libtaille) ") ;
      sbReception.Append("LEFT JOIN modele AS mod ON (mod.no_modele = crit.no_modele) ");
      // Lines marked as quarantine are never read.
      sbReception.AppendFormat("WHERE t.no_entrecbar = '{0}' AND t.quarantaine = '0' ", _NoEntRecBar) ;
      
      // Without forcing, only lines whose maj is NoUpdate or Update are read; with forcing, every
      // non-quarantine line of the file is read whatever its maj.
      if (!this._ForceMaj) //Pas de mise à jour si la ligne a déjà été mis à jour.
        sbReception.AppendFormat("AND ( t.maj = '{0}' OR t.maj = '{1}' ) ", (int)RepCommon.OpMaj.NoUpdate, (int)RepCommon.OpMaj.Update) ;

      sbReception.Append("ORDER BY cc.no_critmod, cc.no_libtaille") ;
      #endregion
      
      // All four queries run in one reader and each result set reaches reader_DatasTraitment with
      // its UID; case 3 checks brands against the list case 4 fills, so the brand results must be
      // handled before the scanned lines.
      RepGestionSQL.SQLDirectReader Reader = new RepGestionSQL.SQLDirectReader(this._SqlConnection, 
                                                  new RepGestionSQL.SQLQuery(1, sb.ToString(), "Récupération de l'entête de saisie des codes barres"),
                                                  new RepGestionSQL.SQLQuery(4, sbMarque.ToString(), "Récupération des marques"),
                                                  new RepGestionSQL.SQLQuery(2, sbLigCde.ToString(), "Récupération des commandes liées"), 
                                                  new RepGestionSQL.SQLQuery(3, sbReception.ToString(), "Récupération des codes barres"));
      Reader.DatasTraitment += this.reader_DatasTraitment ;
      Reader.Execute() ;
    }
    
    /// <summary>
    /// Gestions de la récupération des données.
    /// </summary>
    /// <param name="Reader">Le sqldirectreader.</param>
    /// <param name="SqlDataResult">La reponse SQL.</param>
    private void reader_DatasTraitment(RepGestionSQL.SQLDirectReader Reader, RepGestionSQL.SQLReaderResult SqlDataResult)
    {
      // Dispatches on the UID given in Lecture: 1 header, 4 brands, 2 order details, 3 scanned
      // lines.
      switch (SqlDataResult.Query.UID)
      {
        case 1: //Entête
          string Libelle = "";
          string Libelle2 = "";
          // With several linked orders this loop reads several rows; each header field ends with
          // the last row's value, while one log line is written per row.
          while (SqlDataResult.DataReader.Read())
          {
            Reader.CancelCheck();
            Libelle = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_libelle"));
            Libelle2 = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("et_libelle"));
            this._EnteteCB.Date = SqlDataResult.DataReader.GetDateTime(SqlDataResult.DataReader.GetOrdinal("e_date"));
            this._EnteteCB.No_Magasin = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_no_magasin")) ;
            // A file without its own store switches the run to the stores of the linked orders, so
            // GenerationBonsLivraison delivers each order to the store of that order.
            if (this._EnteteCB.No_Magasin == null)
              this._UseCdeMags = true ;

            if (SqlDataResult.DataReader.IsDBNull(SqlDataResult.DataReader.GetOrdinal("e_no_collection")))
              this._EnteteCB.No_Collection = this._Environment.UserParams.Comportement.CollectionDefaut.ToString() ;
            else
              this._EnteteCB.No_Collection = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_no_collection"));

            this._EnteteCB.Libelle = Libelle ;
            this._EnteteCB.CoefPA = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("e_coef_pa")) ;
            this._EnteteCB.Type = (RepCommon.OpRec)SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("e_flag")) ;
            // When the store has no value here, a fixed marker string is kept instead, and
            // CreateEntMvt writes whatever is stored here into each movement header.
            if (SqlDataResult.DataReader.IsDBNull(SqlDataResult.DataReader.GetOrdinal("m_no_double_monnaie")))
              this._EnteteCB.No_Double_Monnaie = "%nil%" ;
            else
              this._EnteteCB.No_Double_Monnaie = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("m_no_double_monnaie")) ;

            // Holds the order number of the last header row read.
            this._EnteteCB.No_EntCde = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("et_no_entcde")) ;
            this._EnteteCB.TypeMvt = RepCommon.TypeMvt.ReceptionBL;

            // The second label comes from the linked order and selects the log message that names
            // both the file and the reception.
            if (Libelle2 != null)
              this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Mise à jour du fichier «{0}», concernant la réception «{1}»...", Libelle, Libelle2), Typeligne.Information) ;
            else
              this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Mise à jour du fichier «{0}»...", Libelle), Typeligne.Information) ;
          }
          break ;

        case 4: //Liste marque
          // Cleared first so the list holds only the rows of this result set.
          this._No_Marques_Possibles.Clear() ;
          while (SqlDataResult.DataReader.Read())
          {
            Reader.CancelCheck();
            this._No_Marques_Possibles.Add(SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("lfm_no_marque"))) ;
          }
          break ;
		  
          case 2: //Commandes      
          while (SqlDataResult.DataReader.Read())
          {
            Reader.CancelCheck();
            // Rows arrive one per order detail, so an order and its line are created only when
            // first seen, and later rows only add details.
            string NoEntCde = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("ent_no_entcde")) ;
            if (!this._EntCdes.ContainsKey(NoEntCde))
              this._EntCdes.Add(NoEntCde, new _EntCde(SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("ent_no_fournisseur")),
                                                      SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("ent_no_magasin")),
                                                      SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("ent_no_collection")),
                                                      SqlDataResult.DataReader.GetDateTime(SqlDataResult.DataReader.GetOrdinal("ent_date_ent"))));

            string NoLigCde = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("lig_no_ligcde")) ;
            if (!this._EntCdes[NoEntCde].Lignes.ContainsKey(NoLigCde))
            {
              this._EntCdes[NoEntCde].Lignes.Add(NoLigCde, new _LigCde()) ;
              this._EntCdes[NoEntCde].Lignes[NoLigCde].No_Critmod = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("lig_no_critmod")) ;
              // Pm comes from the criterion of the line and decides in GenerationBonsLivraison and
              // CreateDetMvt which PV and PAMP updates are written.
              this._EntCdes[NoEntCde].Lignes[NoLigCde].Pm = SqlDataResult.DataReader.GetBoolean(SqlDataResult.DataReader.GetOrdinal("pm"));
            }

            string NoDetCde = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("det_no_detcde")) ;
            // Rows without a detail are skipped, and a detail seen twice is kept once.
            if (NoDetCde != null)
              if (!this._EntCdes[NoEntCde].Lignes[NoLigCde].Details.ContainsKey(NoDetCde))
            {
              this._EntCdes[NoEntCde].Lignes[NoLigCde].Details.Add(NoDetCde, new _DetCde()) ;
              _DetCde DetCde = this._EntCdes[NoEntCde].Lignes[NoLigCde].Details[NoDetCde] ;
              
              DetCde.No_Article = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_article")) ;
              // The size comes from the detail's article; together with the line's criterion it
              // forms the index TraitementCB looks up.
              DetCde.No_LibTaille = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_libtaille")) ;

              DetCde.Qt_Cde = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("det_qt_cde")) ;
              DetCde.Qt_Liv = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("det_qt_liv")) ;
              DetCde.Qt_Ann = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("det_qt_ann")) ;

              DetCde.PA = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("det_pa")) ;
              DetCde.PAHC = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("det_pa_hc")) ;
              DetCde.PA2 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("det_pa2")) ;
              DetCde.PAHC2 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("det_pa_hc2")) ;
              DetCde.PV = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("det_pv")) ;
              DetCde.PV2 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("det_pv2")) ;
              DetCde.Taxe1 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("det_taxe1")) ;
              DetCde.Taxe2 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("det_taxe2")) ;
              
              // The same _DetCde object is stored both in the order tree and in _CritTailleCde, so
              // allocation through the index in TraitementCB changes the quantities
              // GenerationBonsLivraison later reads from the tree.
              CritTailleIndex CritIndex = new CritTailleIndex(this._EntCdes[NoEntCde].Lignes[NoLigCde].No_Critmod, DetCde.No_LibTaille) ;
              if (this._CritTailleCde.ContainsKey(CritIndex))
              {
                this._CritTailleCde[CritIndex].Add(DetCde) ;
              }
              else
              {
                System.Collections.Generic.List<_DetCde> Det = new System.Collections.Generic.List<_DetCde>() ;
                Det.Add(this._EntCdes[NoEntCde].Lignes[NoLigCde].Details[NoDetCde]) ;
                this._CritTailleCde.Add(CritIndex, Det) ;
              }
            }
          }
          break ;
        case 3: //Code barres à traiter
          while (SqlDataResult.DataReader.Read())
          {
            Reader.CancelCheck();
            //Controle des codes en doublon.
            if (SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("cpt")) > 1)
            {
              // A code value shared by more than one code row is refused with a warning naming the
              // model code, its non-empty level labels and its size.
              this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Code {0} de type doublon du modèle {1} {2} {3} n'est pas supporté par le programme de mise à jour", 
                                                                      SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("c_code")).Trim(),
                                                                      SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("code_modele")).ToUpper(),
                                                                      TemplateObjet.API.FormatString.SansChaineVide(SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv1")),
                                                                                                                    SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv2")),
                                                                                                                    SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv3")),
                                                                                                                    SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv4"))),
                                                                      SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("taille")).ToUpper()), 
                                                      Typeligne.Warning) ;
              // Skipped lines are neither placed nor added to _Qte_Used, so their qte_m is not
              // rewritten by Run.
              continue ;
            //Controle des codes barres erronnés (not found).
            }
            
            string NoReccode = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("t_no_reccode")) ;
            string Code = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("t_code")) ;
            string No_Critmod = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("cc_no_critmod")) ;
            bool Pm = SqlDataResult.DataReader.GetBoolean(SqlDataResult.DataReader.GetOrdinal("cc_pm")) ;
            string No_LibTaille = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("cc_no_libtaille")) ;
            string No_Code = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("c_code")) ;
            int QteD = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("t_qte_d")) ;
            int Qte_m = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("t_qte_m")) ;
            
            // A null code from the join is taken as a scanned code that matched no code row, and
            // the line is skipped with a warning.
            if (No_Code == null)
            {
              this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Le code barres «{0}» est inexistant dans la base", Code), Typeligne.Warning) ;
              continue ;
            }
            
            //Controle marques du code barres.
            if (!this._No_Marques_Possibles.Contains(SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("mod_no_marque"))))
            {
              // A model brand outside the brands of the linked suppliers skips the line with a
              // warning.
              this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Le fournisseur de cette commande ne peut livrer l'article ayant le code barres «{0}»", Code), Typeligne.Warning);
              continue ;
            }
            DetReception Det ;
            // Several scanned lines with the same code share one DetReception, each adding its own
            // quantity entry.
            if (!this._CodesBarres.ContainsKey(Code))
            {
              Det = new DetReception(No_Critmod, No_LibTaille, Pm) ;
              this._CodesBarres.Add(Code, Det) ;
            }
            else
              Det = this._CodesBarres[Code] ;

            // With forcing, the whole scanned quantity is placed again and _Qte_Used is not
            // seeded, so the qte_m written back is only what this run books.
            if (this._ForceMaj)
              Det.Qtes.Add(new DetReceptionQte(QteD, NoReccode, SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("t_pa")), SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("t_pv")))) ;
            else
            {
              // Without forcing, only the part not yet booked is placed: qte_d 8 with qte_m 5
              // gives 3, and a qte_m above qte_d gives a negative amount.
              Det.Qtes.Add(new DetReceptionQte(QteD - Qte_m, NoReccode, SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("t_pa")), SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("t_pv"))));
              // The quantity already booked is the starting point of the booked total of this scanned line.
              this._Qte_Used[NoReccode] = Qte_m ;
            }
          }
          break ;
      }
    }
    
    /// <summary>
    /// Traitement d'un code barres à la fois.
    /// </summary>
    /// <param name="cb"></param>
    private void TraitementCB(string cb)
    {
      // Run passes keys taken from _CodesBarres, so this exception only fires for a code that
      // Lecture never loaded.
      if (!this._CodesBarres.ContainsKey(cb))
        throw new System.IndexOutOfRangeException(LoadResources.LoadPack.Translate("Le code barres n'existe pas !")) ;
      
      //Dictionnaire des details du fichier réception pour un code barres donné
      DetReception Det = this._CodesBarres[cb] ;
      //Index des critères des détails des commandes pour un code barres donné.
      CritTailleIndex CritIndex = new CritTailleIndex(Det.No_Critmod, Det.No_LibTaille) ;
      // The barcode's criterion and size select the matching order details of every linked order,
      // in delivery date order.
      if (this._CritTailleCde.ContainsKey(CritIndex))
      {
        //Pour chaque code barres du modèle.
        foreach (DetReceptionQte ReceptionQte in Det.Qtes)
        {
          //Parcours des details commandes pour correspondant aux codes barres
          foreach (_DetCde CdeDet in this._CritTailleCde[CritIndex])
          {
            // Remaining order quantity is ordered minus cancelled minus delivered, where delivered
            // already includes earlier allocations of this run; both it and the scanned amount
            // must be positive for any booking.
            if (CdeDet.Qt_Cde - CdeDet.Qt_Ann - CdeDet.Qt_Liv > 0 && ReceptionQte.Qte > 0) //S'il reste des qtes à traiter !
            {
              // Here the detail cannot take the whole amount, so it is filled up and the rest goes
              // on to the next detail; for example ordered 5, cancelled 0 and delivered 2 leaves
              // 3, and a scanned amount of 6 books 3 here and keeps 3.
              if (CdeDet.Qt_Cde - CdeDet.Qt_Ann - CdeDet.Qt_Liv < ReceptionQte.Qte)
              {
                // A scanned PA or PV above zero replaces the detail's value, so the last scanned
                // line booked on a detail decides them.
                if (ReceptionQte.Pa > decimal.Zero)
                  CdeDet.PA = ReceptionQte.Pa ;
                if (ReceptionQte.Pv > decimal.Zero)
                  CdeDet.PV = ReceptionQte.Pv ;

                  //Si la cde détail n'est pas entièrement réceptionnée, on prend ce qu'il reste dans la cde et on termine sur le suivant.
                int qte = CdeDet.Qt_Cde - CdeDet.Qt_Ann - CdeDet.Qt_Liv ;
                CdeDet.Qt_Liv += qte ;
                ReceptionQte.Qte -= qte ;
                CdeDet.UsedQtes.Add(new DetReceptionUsedQte(qte, ReceptionQte.No_RecCode)) ;
              }
              else
              {
                // Here the detail absorbs the whole remaining amount; for example 3 left on the
                // scanned line against 4 free on the detail books 3 and leaves 1 free.
                if (ReceptionQte.Pa > decimal.Zero)
                  CdeDet.PA = ReceptionQte.Pa ;
                if (ReceptionQte.Pv > decimal.Zero)
                  CdeDet.PV = ReceptionQte.Pv ;

                //On prend la totalité du reste de réception sur la première cde détail rencontrée, puis on passe au code barres suivant.
                CdeDet.Qt_Liv += ReceptionQte.Qte ;
                // The booking is recorded with the amount before Qte is zeroed on the next line.
                CdeDet.UsedQtes.Add(new DetReceptionUsedQte(ReceptionQte.Qte, ReceptionQte.No_RecCode));
                ReceptionQte.Qte = 0 ;
                    
                // Leaving the inner loop moves to the next scanned line of this barcode, which
                // starts again from the first detail and passes over those already full.
                break ; //On quite si tout le bon de réception à été trouvé pour cette qte
              }
            }
          }
        }
        //Forcer le reste de réception sur les codes barres.
        foreach (DetReceptionQte rest in Det.Qtes)
        {
          // Any amount no detail could take is forced onto the last detail of the list, the one
          // with the latest delivery date; for example 10 scanned against details with 3 and 4
          // free books 3, then 4, then 3 more on the second.
          if (rest.Qte > 0)
          {
            _DetCde CdeDet = this._CritTailleCde[CritIndex][this._CritTailleCde[CritIndex].Count - 1] ;
            if (rest.Pa > decimal.Zero)
              CdeDet.PA = rest.Pa ;
            if (rest.Pv > decimal.Zero)
              CdeDet.PV = rest.Pv;
            // Qt_Liv may go above ordered minus cancelled at this point.
            CdeDet.Qt_Liv += rest.Qte ;
            CdeDet.UsedQtes.Add(new DetReceptionUsedQte(rest.Qte, rest.No_RecCode)) ;
            rest.Qte = 0 ;
          }
        }
      }
      else
      {
        DetRestant Det2 ;
        // Without a matching order detail, quantities are parked per criterion and then per size;
        // the Pm of the first barcode seen for that criterion is kept for all of them.
        if (!this._CriteresRestants.ContainsKey(CritIndex.No_Critmod))
        {
          Det2 = new DetRestant() ;
          Det2.Pm = Det.Pm ;
          this._CriteresRestants.Add(CritIndex.No_Critmod, Det2) ;
        }
        else
          Det2 = this._CriteresRestants[CritIndex.No_Critmod] ;
          
        foreach (DetReceptionQte rest in Det.Qtes)
        {
          // Every entry is parked as it stands, including zero and negative amounts;
          // GenerationBonsLivraison later leaves out only the zero ones.
          Det2.Add(CritIndex.No_LibTaille, new DetReceptionUsedQte(rest.Qte, rest.No_RecCode)) ;
        }
      }
    }
    
    /// <summary>
    /// Création du bon réception
    /// </summary>
    /// <param name="No_EntCde">Le no entête de cde.</param>
    /// <returns></returns>
    private string CreateEntMvt(string No_EntCde, string no_mag_a_livrer, _EntCde enteteCde)
    {
      //Insertion entmvt
      Replication.InstructionInsert iode = new RepGestionBase.Replication.InstructionInsert("entmvt",
                                                                                            new Replication.Field[] {
                                                                                            new Replication.Field("no_entcde", No_EntCde),
                                                                                            new Replication.Field("no_collection", this._EnteteCB.No_Collection),
                                                                                            new Replication.Field("no_magasin", no_mag_a_livrer),
                                                                                            new Replication.Field("no_double_monnaie", this._EnteteCB.No_Double_Monnaie),
                                                                                            new Replication.Field("no_fournisseur", enteteCde.No_Fournisseur),
                                                                                            new Replication.Field("libelle", this._EnteteCB.Libelle),
                                                                                            new Replication.Field("date_ent", this._EnteteCB.Date),
                                                                                            new Replication.Field("flag_type", ((int)this._EnteteCB.TypeMvt).ToString()),
                                                                                            new Replication.Field("coef_pa", this._EnteteCB.CoefPA),
                                                                                            new Replication.Field("maj", System.Convert.ToInt32(RepCommon.OpMaj.Maj)),
                                                                                            new Replication.Field("flag", ((int)this._EnteteCB.Type).ToString()) },
                                                                                            new Replication.AutoCalCul[] {
                                                                                            new RepGestionBase.Replication.AutoCode("code_ent", "no_collection"),
                                                                                            new RepGestionBase.Replication.AutoMulti("entmulti") }) ;
     
      // The header insert runs at once in its own operation, so its internal number exists before
      // line inserts refer to it; it starts with maj Maj, and GenerationBonsLivraison sets Normal
      // once all lines are written.
      string NoEntMvt = new Replication.Operation() { Instructions = { iode } }.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection).ReturnNo_Interne("entmvt") ;

      // Reads back the new header's code and collection label, plus the code and collection label
      // of the linked order when one is set, to log the creation.
      string sql = string.Format("SELECT entmvt.code_ent, c1.libelle, entcde.code_ent , c2.libelle   FROM entmvt LEFT JOIN collection AS c1 USING(no_collection) LEFT JOIN entcde on(entcde.no_entcde = entmvt.no_entcde or entmvt.no_entcde is null) LEFT JOIN collection AS c2 ON(entcde.no_collection = c2.no_collection) WHERE no_entmvt = '{0}'", NoEntMvt);
      RepGestionSQL.SQLDirectReader Reader = new RepGestionSQL.SQLDirectReader(this._SqlConnection, sql);
      Reader.DatasTraitment += delegate(RepGestionSQL.SQLDirectReader Reader2, RepGestionSQL.SQLReaderResult SqlDataResult)
      {
        while (SqlDataResult.DataReader.Read())
        {
          Reader.CancelCheck();
          // The header code is kept in ContextReturnData; a null in column 2 selects the log
          // message without an order.
          Reader.ContextReturnData = SqlDataResult.DataReader.GetString(0);
          if (SqlDataResult.DataReader.IsDBNull(2))
            this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Bon réception n° {0} {1} créé.", RepCommon.ProcedureFormatage.PCode(this._Environment.UserParams, null, (object)SqlDataResult.DataReader.GetInt64(0)), SqlDataResult.DataReader.GetString(1)), Typeligne.Information) ;
          else
            this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Bon réception n° {0} {1} créé, lié à la commande {2} {3}.", RepCommon.ProcedureFormatage.PCode(this._Environment.UserParams, null, (object)SqlDataResult.DataReader.GetInt64(0)), SqlDataResult.DataReader.GetString(1), RepCommon.ProcedureFormatage.PCode(this._Environment.UserParams, null, (object)SqlDataResult.DataReader.GetInt64(2)), SqlDataResult.DataReader.GetString(3)), Typeligne.Information);
        }
      };
      Reader.Execute(this._MAJTraitment);
      RepCommon.ProcedureFormatage.PCode(this._Environment.UserParams, null, System.Convert.ToString(Reader.ContextReturnData));

      // The internal number, not the display code, is returned; callers write it as no_entmvt on
      // the lines.
      return NoEntMvt ;
    }
    
    /// <summary>
    /// Génération instructions du bon réception
    /// </summary>
    private void GenerationBonsLivraison()
    {
      // Headers collected here get maj set to Normal once all their lines are written.
      System.Collections.Generic.List<string> NoEntMvtToNextProcess = new System.Collections.Generic.List<string>() ;
      // TotQty sums absolute booked amounts, so positive and negative bookings cannot cancel out;
      // +2 and -2 give 4.
      int TotQty = 0 ;
      
      //Calcul des quantités totales !
      foreach (_EntCde EntCde in this._EntCdes.Values)
      {
        foreach (_LigCde LigCde in EntCde.Lignes.Values)
        {
          foreach (_DetCde DetCde in LigCde.Details.Values)
          {
            foreach (DetReceptionUsedQte Uq in DetCde.UsedQtes)
              TotQty += System.Math.Abs(Uq.UsedQte) ;
          }
        }
      }
      
      //Controle des restes hors réception/commande
      if (TotQty == 0)
      {
        // Parked amounts are counted only when nothing was booked on orders, which is enough to
        // decide whether anything has to be written.
        foreach (System.Collections.Generic.KeyValuePair<string,DetRestant> RestLigCde in this._CriteresRestants)
        {
          foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<DetReceptionUsedQte>> ListUQ in RestLigCde.Value.ListUQDetails)
          {
            foreach (DetReceptionUsedQte Uq in ListUQ.Value)
              TotQty += System.Math.Abs(Uq.UsedQte) ;
          }
        }
      }

      // With a total of zero nothing is written and only an information line is logged.
      if (TotQty != 0)
      {
        // NoEntMvt keeps the first header created in this run and no_mag_a_livrer its store; the
        // remaining parked quantities are booked on that header at the end.
        string NoEntMvt = "" ;
        string no_mag_a_livrer = "" ;
        
        //Génération des instructions !
        foreach (System.Collections.Generic.KeyValuePair<string,_EntCde> EntCde in this._EntCdes)
        {
          Replication.Operation Op = new RepGestionBase.Replication.Operation() ;
          
          //Génération de l'entête du bon réception
          _EntCde EnteteCde = EntCde.Value ;
          string NoEntMvtCde = "" ;
          string no_mag = "" ;
          // Each order's receipt goes to the order's store when the file has none, and otherwise
          // to the file's store.
          if (this._UseCdeMags)
            no_mag = EnteteCde.No_Magasin ;
          else
            no_mag = this._EnteteCB.No_Magasin ;

          Op = new RepGestionBase.Replication.Operation() ;
          
          // Each order line yields at most one ligmvt insert, with its details, order updates,
          // InstMajPrix, InstMajPAMP and size plans nested in it.
          foreach (string key2 in EnteteCde.Lignes.Keys)
          {
            // Each detail that received something adds one entry to each list: the order side with
            // the negated quantity and the reception side with the positive one.
            System.Collections.Generic.List<RepGestionBase.Replication.InstPlantAchat.NiveauTaille> PlanTaillesCde = new System.Collections.Generic.List<RepGestionBase.Replication.InstPlantAchat.NiveauTaille>() ;
            System.Collections.Generic.List<RepGestionBase.Replication.InstPlantAchat.NiveauTaille> PlanTaillesRecep = new System.Collections.Generic.List<RepGestionBase.Replication.InstPlantAchat.NiveauTaille>() ;
            
            //Insertion des lignes bon livraison
            _LigCde LigCde = EnteteCde.Lignes[key2] ;
            // The ligmvt insert is built before knowing whether anything was received; it is only
            // kept when at least one instruction ends up nested in it.
            RepGestionBase.Replication.InstructionInsert iodelig = new RepGestionBase.Replication.InstructionInsert("ligmvt",
                                                                                                                     new RepGestionBase.Replication.Field[] {
                                                                                                                     new RepGestionBase.Replication.Field("no_critmod", LigCde.No_Critmod),
                                                                                                                     new RepGestionBase.Replication.Field("no_ligcde", key2) },
                                                                                                                     new RepGestionBase.Replication.AutoCalCul[] {
                                                                                                                     new RepGestionBase.Replication.AutoCode("code_ligne", "no_entmvt"),
                                                                                                                     new RepGestionBase.Replication.AutoMulti("ligmulti") }) ;
            // QteLiv totals what this line books; Pa, Pv and Pahc end with the values of the last
            // detail that received something and feed the InstMajPrix and InstMajPAMP below.
            int QteLiv = 0 ;
            decimal Pa = new decimal(), Pv = new decimal(), Pahc = new decimal();
            
            foreach (string key3 in LigCde.Details.Keys)
            {
              _DetCde DetCde = LigCde.Details[key3] ;
              int QteT = 0 ;
              //Génération des DetMvt en fonction des DetCde par UsedQtes.
              foreach (DetReceptionUsedQte Uq in DetCde.UsedQtes)
              {
                // Each booking is added to the reccode's total that Run writes back as qte_m.
                if (this._Qte_Used.ContainsKey(Uq.No_RecCode))
                  this._Qte_Used[Uq.No_RecCode] += Uq.UsedQte;
                else
                  this._Qte_Used.Add(Uq.No_RecCode, Uq.UsedQte);
                
                QteT += Uq.UsedQte ;
              }
              //PlanTaille Cde/Recep !
              if (QteT != 0 && DetCde.UsedQtes.Count != 0) //Sur chaque commande ou on a du receptionner on génère un plan de taille
              {
                // Qt_Liv is overwritten with this run's booked quantity alone, dropping the
                // earlier delivered quantity it held during allocation; the detmvt built next
                // takes it as qt_liv.
                DetCde.Qt_Liv = QteT ;
                QteLiv += QteT ;
                Pa = DetCde.PA ;
                Pv = DetCde.PV ;
                Pahc = DetCde.PAHC ;
                    
                // A detail is passed here, so CreateDetMvt leaves Pa unchanged even though it is
                // passed by reference.
                RepGestionBase.Replication.Instructions iodelig2 = CreateDetMvt(no_mag, EnteteCde, LigCde, DetCde, ref Pa) ;
                // The order-detail update with the booked quantity is nested under the first
                // instruction returned, which is the detmvt insert or, when an article is created,
                // the article instruction.
                RepGestionBase.Replication.InstMajCde MajQteCde = new RepGestionBase.Replication.InstMajCde(key3, QteT, 0, "", true) ;
                iodelig2[0].Instructions.Add(MajQteCde) ;
                  
                iodelig.Instructions.Add(iodelig2) ;
                
                //Plan Taille
                RepGestionBase.Replication.InstPlantAchat.NiveauTaille Niveau = new RepGestionBase.Replication.InstPlantAchat.NiveauTaille() ;
                Niveau.No_LibTaille = DetCde.No_LibTaille ;
                // For example 3 booked at a PA of 12.50 gives an order entry of -3 and -37.50 and
                // a reception entry of 3 and 37.50; an entry whose amount is zero, as with a zero
                // PA, is left out.
                Niveau.Qte = -QteT ;
                Niveau.PA = (decimal)Niveau.Qte * DetCde.PA ;
                if (Niveau.Qte != 0 && Niveau.PA != decimal.Zero)
                  PlanTaillesCde.Add(Niveau) ;
                  
                Niveau = new RepGestionBase.Replication.InstPlantAchat.NiveauTaille() ;
                Niveau.No_LibTaille = DetCde.No_LibTaille ;
                Niveau.Qte = QteT ;
                Niveau.PA = (decimal)Niveau.Qte * DetCde.PA ;
                if (Niveau.Qte != 0 && Niveau.PA != decimal.Zero)
                  PlanTaillesRecep.Add(Niveau) ;
              }
            }

            //Gestion des xs non affectés à une commande détail.
            if (this._CriteresRestants.ContainsKey(LigCde.No_Critmod))
            {
              // Parked quantities of this line's criterion are booked on this order line; for a
              // non-Pm line with details a template carries the last detail's Pa, Pahc and Pv,
              // otherwise null lets CreateDetMvt take values from the article data.
              _DetCde Det = null ;
              if (!LigCde.Pm && LigCde.Details.Keys.Count > 0)
              {
                Det = new _DetCde() ;
                Det.PA = Pa;
                Det.PAHC = Pahc;
                Det.PV = Pv ;
              }
                
              foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<DetReceptionUsedQte>> pair in this._CriteresRestants[LigCde.No_Critmod].ListUQDetails)
              {
                int qte = 0;
                foreach (DetReceptionUsedQte Uq in pair.Value)
                {
                  if (Uq.UsedQte != 0)
                  {
                    if (this._Qte_Used.ContainsKey(Uq.No_RecCode))
                      this._Qte_Used[Uq.No_RecCode] += Uq.UsedQte ;
                    else
                      this._Qte_Used.Add(Uq.No_RecCode, Uq.UsedQte) ;

                    qte += Uq.UsedQte ;
                    QteLiv += Uq.UsedQte ;
                  }
                }
                // Each size with a non-zero total becomes one detail movement; when Det is null,
                // CreateDetMvt replaces Pa with the article or guessed PA.
                if (qte != 0)
                {
                  iodelig.Instructions.Add(CreateDetMvt(no_mag, LigCde.No_Critmod, pair.Key, qte, Det, LigCde.Pm, ref Pa)) ;
                }
              }
              // Removing the entry after use means only the first order line met with this
              // criterion receives these quantities, and the final pass does not book them again.
              this._CriteresRestants.Remove(LigCde.No_Critmod) ;
            }

            //Mise à jour du PVHT de référence
            if (!LigCde.Pm && QteLiv != 0 && LigCde.Details.Keys.Count > 0)
            {
              // InstMajPrix needs a non-Pm line that has order details and something booked, and
              // uses the last Pahc, Pa and Pv kept above with Constant tarification.
              RepGestionBase.Replication.InstMajPrix majPrix = new RepGestionBase.Replication.InstMajPrix(LigCde.No_Critmod, no_mag, Pahc, Pa, Pv, RepCommon.Tarification.Constant) ;
              iodelig.Instructions.Add(majPrix) ;
            }
            //Mise à jour du PAMP
            if (!LigCde.Pm && QteLiv != 0)
            {
              // Non-Pm lines get one criterion-level InstMajPAMP with Pa and the line's whole
              // booked quantity; Pm lines get per-size updates inside CreateDetMvt.
              RepGestionBase.Replication.InstMajPAMP majPAMP = new RepGestionBase.Replication.InstMajPAMP(LigCde.No_Critmod, no_mag, Pa, QteLiv) ;
              iodelig.Instructions.Add(majPAMP) ;
            }
            
            if (iodelig.Instructions.Count > 0)
            {
              // Size plans are written only when both sides have entries; the reception plan uses
              // the file's store, collection and date, and the order plan those of the order.
              if (PlanTaillesCde.Count != 0 && PlanTaillesRecep.Count != 0)
              {
                //Génération des plans taille en fonction de la réception du bon de livraison.
                RepGestionBase.Replication.GenPlan PlanR = new RepGestionBase.Replication.GenPlan(new RepGestionBase.Replication.Field[] {
                                                                                    new RepGestionBase.Replication.Field("no_magasin", this._EnteteCB.No_Magasin),
                                                                                    new RepGestionBase.Replication.Field("no_critmod", LigCde.No_Critmod),
                                                                                    new RepGestionBase.Replication.Field("no_collection", this._EnteteCB.No_Collection),
                                                                                    new RepGestionBase.Replication.Field("date", this._EnteteCB.Date) },
                                                                                    PlanTaillesRecep, RepGestionBase.Replication.InstPlantAchat.TypeMouvement.Mvt) ;
                RepGestionBase.Replication.GenPlan PlanC = new RepGestionBase.Replication.GenPlan(new RepGestionBase.Replication.Field[] {
                                                                                  new RepGestionBase.Replication.Field("no_magasin", EnteteCde.No_Magasin),
                                                                                  new RepGestionBase.Replication.Field("no_critmod", LigCde.No_Critmod),
                                                                                  new RepGestionBase.Replication.Field("no_collection", EnteteCde.No_Collection),
                                                                                  new RepGestionBase.Replication.Field("date", EnteteCde.Date) },
                                                                                  PlanTaillesCde, RepGestionBase.Replication.InstPlantAchat.TypeMouvement.Cde) ;
                  
                // Each plan is both referenced in the line insert's Liens and nested in its
                // instructions.
                iodelig.Liens.Add(PlanR.IdInsttruction) ;
                iodelig.Instructions.Add(PlanR) ;
                iodelig.Liens.Add(PlanC.IdInsttruction) ;
                iodelig.Instructions.Add(PlanC) ;
              }
              
              // The order's header is created only for its first line with something to write, so
              // an order where nothing was received gets no header.
              if (NoEntMvtCde == "")
              {
                NoEntMvtCde = this.CreateEntMvt(EntCde.Key, no_mag, EnteteCde) ;
                if (NoEntMvt == "")
                {
                  NoEntMvt = NoEntMvtCde ;
                  no_mag_a_livrer = no_mag ;
                }
              }
              // no_entmvt is added only now, after CreateEntMvt has returned the internal number.
              iodelig.Fields.Add(new RepGestionBase.Replication.Field("no_entmvt", NoEntMvtCde)) ;
              Op.Instructions.Add(iodelig) ;
            }
            
            //Découpage du traitment pour éviter le MEM-LIMIT.
            if (Op.Instructions.Count >= MAJRecCdeBar._LignesBlocInstructions)
            {
              // Sends the operation once it holds ten line inserts and starts a new one, so each
              // batch holds at most ten lines with their nested instructions.
              Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection) ;
              Op = new RepGestionBase.Replication.Operation() ;
            }
          }
          
          // Orders that produced a header join the list whose maj is reset at the end.
          if (NoEntMvtCde != "")
            NoEntMvtToNextProcess.Add(NoEntMvtCde) ;
          
          //Le reste des instructions
          if (Op.Instructions.Count > 0)
            Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection) ;

        }
        
        //Gestions des critères restants.
        if (this._CriteresRestants.Count > 0)
        {
          //S'il n'y a pas de commande fournisseur associé
          string no_mag = no_mag_a_livrer ;
          // Without any header created above, the store falls back to the first enumerated order's
          // store when the file has none, and otherwise to the file's store.
          if (no_mag == "")
          {
            if (this._UseCdeMags)
            {
              foreach (System.Collections.Generic.KeyValuePair<string,_EntCde> key in this._EntCdes)
              {
                no_mag = key.Value.No_Magasin ;
                break;
              }
            }
            else
            {
              no_mag = this._EnteteCB.No_Magasin ;
            }
          }
          
          // If no header exists yet, one is created against the first enumerated order so the
          // parked quantities have a receipt to go on.
          Replication.Operation Op = new RepGestionBase.Replication.Operation() ;
          //généré un en bon de livraison si aucun bon de livraison n'a été généré ?
          if (NoEntMvt == "")
          {
            foreach (System.Collections.Generic.KeyValuePair<string,_EntCde> key  in this._EntCdes)
            {
              NoEntMvt = this.CreateEntMvt(key.Key, no_mag, key.Value);
              break ;
            }
          }
          
          foreach(System.Collections.Generic.KeyValuePair<string,DetRestant> key in this._CriteresRestants)
          {
            // One line per remaining criterion, written without no_ligcde since these quantities
            // matched no order line.
            RepGestionBase.Replication.InstructionInsert iodelig = new RepGestionBase.Replication.InstructionInsert("ligmvt", 
                                                                                                                     new Replication.Field[] {
                                                                                                                     new Replication.Field("no_entmvt", NoEntMvt),
                                                                                                                     new Replication.Field("no_critmod", key.Key) },
                                                                                                                     new Replication.AutoCalCul[] {
                                                                                                                     new Replication.AutoCode("code_ligne", "no_entmvt"),
                                                                                                                     new Replication.AutoMulti("ligmulti") }) ;
            foreach(System.Collections.Generic.KeyValuePair<string,System.Collections.Generic.List<DetReceptionUsedQte>> key2 in key.Value.ListUQDetails)
            {
              // Pa starts at zero; as CreateDetMvt gets a null detail it sets Pa to the article or
              // guessed PA, which the InstMajPAMP below then uses.
              decimal Pa = new decimal() ;
              int qte = 0 ;
              foreach (DetReceptionUsedQte Uq in key2.Value)
              {
                if (Uq.UsedQte != 0)
                {
                  if (this._Qte_Used.ContainsKey(Uq.No_RecCode))
                    this._Qte_Used[Uq.No_RecCode] += Uq.UsedQte ;
                  else
                    this._Qte_Used.Add(Uq.No_RecCode, Uq.UsedQte);
                  
                  qte += Uq.UsedQte ;
                }
              }
              if (qte != 0)
              {
                // A null detail makes CreateDetMvt take PA, PAHC and PV from the article cache or
                // from GuessPrice.
                iodelig.Instructions.Add(CreateDetMvt(no_mag, key.Key, key2.Key, qte, null, key.Value.Pm, ref Pa)) ;
              }

              //Mise à jour du PAMP
              if (!key.Value.Pm && qte != 0)
              {
                // For non-Pm criteria each size gets its own criterion-level InstMajPAMP with that
                // size's quantity.
                RepGestionBase.Replication.InstMajPAMP majPAMP = new RepGestionBase.Replication.InstMajPAMP(key.Key, no_mag, Pa, qte) ;
                iodelig.Instructions.Add(majPAMP) ;
              }
            }
            
            // A criterion whose sizes all total zero writes no line.
            if (iodelig.Instructions.Count > 0)
              Op.Instructions.Add(iodelig) ;

            //Découpage du traitment pour éviter le MEM-LIMIT.
            if (Op.Instructions.Count >= MAJRecCdeBar._LignesBlocInstructions)
            {
              Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection) ;
              Op = new RepGestionBase.Replication.Operation() ;
            }
          }
          
          //On rajoute le bon réception généré aux bons réceptions à confirmer
          if (!NoEntMvtToNextProcess.Contains(NoEntMvt))
            NoEntMvtToNextProcess.Add(NoEntMvt);

            //Le reste des instructions
            if (Op.Instructions.Count > 0)
              Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection) ;
        }

        // Every header created in this run, whether for an order or for parked quantities, gets
        // maj Normal after its lines are sent.
        Replication.Operation opMAJentmvt = new RepGestionBase.Replication.Operation() ;
        foreach (string no_entmvt in NoEntMvtToNextProcess)
        {
          RepGestionBase.Replication.InstUpdateNoInterne majEnt = new RepGestionBase.Replication.InstUpdateNoInterne("entmvt", new Replication.Field[] { new Replication.Field("maj", (int)RepCommon.OpMaj.Normal) }, no_entmvt) ;
          opMAJentmvt.Instructions.Add(majEnt) ;
        }        
        if (opMAJentmvt.Instructions.Count > 0)
          opMAJentmvt.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection) ;
      }
      else
      {
        this._LogWriter.Add(LoadResources.LoadPack.Translate("Il n'y a aucune quantité à livrer"), Typeligne.Information);
      }
      
      // This closing log line is written whether or not anything was delivered.
      this._LogWriter.Add(LoadResources.LoadPack.Translate("Mise à jour terminée"), Typeligne.Information) ;
    }

    #region Fonction de mise à jour prix/pa.
    /// <summary>
    /// Loads, for one store, the articles of every criterion and size found among the scanned
    /// barcodes into the two caches CreateDetMvt reads.
    /// </summary>
    private void LectureNoArticles(string no_magasin)
    {
      System.Collections.Generic.Dictionary<CritTailleIndex, InfoArticle> infosArticles = new System.Collections.Generic.Dictionary<CritTailleIndex, InfoArticle>() ;
      System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<InfoArticle>> infoscritarticles = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<InfoArticle>>() ;
      
      // Criteria and sizes are collected separately into two IN lists, so the query can also
      // return combinations never scanned, for example criterion A with a size that was only
      // scanned for criterion B.
      System.Collections.Generic.Dictionary<string, bool> crits = new System.Collections.Generic.Dictionary<string, bool>() ;
      System.Collections.Generic.Dictionary<string, bool> tailles = new System.Collections.Generic.Dictionary<string, bool>() ;
      foreach (DetReception DetRecep in this._CodesBarres.Values)
      {
        if (!crits.ContainsKey(DetRecep.No_Critmod))
          crits.Add(DetRecep.No_Critmod, true) ;
        if (!tailles.ContainsKey(DetRecep.No_LibTaille))
          tailles.Add(DetRecep.No_LibTaille, true) ;
      }
      
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      sb.Append("SELECT a.no_article AS a_no_article, a.no_critmod AS a_no_critmod, a.no_libtaille AS a_no_libtaille, a.pa AS a_pa, ");
      // The taxe columns are returned as factors, 1 plus the taux of the matching tauxtaxe row or
      // 1 when none matches; for example a taux of 0.2 gives 1.2.
      sb.Append("a.pa_hc AS a_pa_hc, a.pva AS p_pva, a.pvb AS p_pvb, a.pvc AS p_pvc, a.pvd AS p_pvd, a.pve AS p_pve, a.pvf AS p_pvf, 1 + COALESCE(tt1.taux, 0) AS taxe1, 1 + COALESCE(tt2.taux, 0) AS taxe2 ");
      sb.Append("FROM article AS a ");
      sb.Append("LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod) ");
      sb.Append("LEFT JOIN modele AS mod ON (mod.no_modele = c.no_modele) ");
      sb.Append("LEFT JOIN magasin AS mag ON (mag.no_magasin = a.no_magasin) ");
      sb.Append("LEFT JOIN taxe AS t1 ON (t1.no_groupe_taxe = mod.no_groupe_taxe AND t1.no_pays = mag.no_pays AND t1.ordre = 1) ");
      sb.Append("LEFT JOIN taxe AS t2 ON (t2.no_groupe_taxe = mod.no_groupe_taxe AND t2.no_pays = mag.no_pays AND t2.ordre = 10) ");
      // Only the taux valid on the file date is joined: it starts on or before that date and ends
      // after it.
      sb.AppendFormat("LEFT JOIN tauxtaxe AS tt1 ON (tt1.no_taxe = t1.no_taxe AND tt1.date_debut <= '{0}' AND tt1.date_fin > '{0}') ", RepCommon.StringSQL.FormatSQLDate(this._EnteteCB.Date));
      sb.AppendFormat("LEFT JOIN tauxtaxe AS tt2 ON (tt2.no_taxe = t2.no_taxe AND tt2.date_debut <= '{0}' AND tt2.date_fin > '{0}') ", RepCommon.StringSQL.FormatSQLDate(this._EnteteCB.Date));
      sb.AppendFormat("WHERE a.no_magasin = '{0}' ", no_magasin) ;
      sb.AppendFormat("AND a.no_critmod IN ({0}) AND a.no_libtaille IN ({1}) ", RepCommon.StringSQL.GenerationIN(crits.Keys), RepCommon.StringSQL.GenerationIN(tailles.Keys));
      
      RepGestionSQL.SQLDirectReader Reader = new RepGestionSQL.SQLDirectReader(this._SqlConnection, sb.ToString()) ;
      Reader.DatasTraitment += delegate (RepGestionSQL.SQLDirectReader Reader2, RepGestionSQL.SQLReaderResult SqlDataResult)
      {
        while (SqlDataResult.DataReader.Read())
        {
          Reader.CancelCheck();
          InfoArticle Info = new InfoArticle();
          Info.no_article = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_article")) ;
          Info.pa = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("a_pa"));
          Info.pahc = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("a_pa_hc")) ;
          Info.pva = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("p_pva"));
          Info.pvb = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("p_pvb"));
          Info.pvc = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("p_pvc"));
          Info.pvd = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("p_pvd"));
          Info.pve = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("p_pve"));
          Info.pvf = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("p_pvf"));
          // pa2, pahc2 and pv2 are set to zero for every loaded article.
          Info.pa2 = new decimal() ;
          Info.pahc2 = new decimal() ;
          Info.pv2 = new decimal() ;
          Info.taxe1 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("taxe1")) ;
          Info.taxe2 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("taxe2")) ;
          
          string no_critmod = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_critmod")) ;
          CritTailleIndex critIndex = new CritTailleIndex(no_critmod, SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_libtaille")));
          // The first article read for a criterion and size is kept and later ones ignored; the
          // per-criterion list receives those same kept articles in read order.
          if (!infosArticles.ContainsKey(critIndex))
          {
            infosArticles.Add(critIndex, Info) ;

            if (!infoscritarticles.ContainsKey(no_critmod))
              infoscritarticles.Add(no_critmod, new System.Collections.Generic.List<InfoArticle>()) ;
            
            infoscritarticles[no_critmod].Add(Info) ;
          }
        }
      };
      Reader.Execute(this._MAJTraitment) ;
      
      // The caches are replaced as a whole after the read, so _InfosArticles stays null until
      // loading has finished.
      this._InfosArticles = infosArticles ;
      this._InfosCritArticles = infoscritarticles ;
    }
    
    /// <summary>
    /// Builds the instructions for one detail movement of a criterion and size in the delivery
    /// store, creating the article there when the cache has no article for them.
    /// </summary>
    private RepGestionBase.Replication.Instructions CreateDetMvt(string no_magasin_a_livrer, string No_Critmod, string No_LibTaille, int QteLiv, _DetCde DetCde, bool Pm, ref decimal Pa)
    {
      // The article cache is loaded once, for the store of the first call; later calls with
      // another store reuse that same cache.
      if (this._InfosArticles == null)
        this.LectureNoArticles(no_magasin_a_livrer) ;

      InfoArticle Info = null ;
      RepGestionBase.Replication.Instruction instArt = null ;
      CritTailleIndex critIndex = new CritTailleIndex(No_Critmod, No_LibTaille) ;
      // Known article: its pa, pahc and pva fill a template when no detail is given, and no
      // article instruction is needed.
      if (this._InfosArticles.ContainsKey(critIndex))
      {
        Info = this._InfosArticles[critIndex] ;
        if (DetCde == null)
        {
          DetCde = new _DetCde() ;
          DetCde.PA = Info.pa ;
          DetCde.PAHC = Info.pahc ;
          DetCde.PV = Info.pva ;
          Pa = Info.pa ;
        }
      }
      else if (!Pm && this._InfosCritArticles.ContainsKey(No_Critmod))
      {
        // Unknown size of a known non-Pm criterion: the template takes the first cached article of
        // that criterion, while GuessPrice supplies the article data and pvb to pvf for the new
        // size.
        Info = this._InfosCritArticles[No_Critmod][0];
        if (DetCde == null)
        {
          DetCde = new _DetCde();
          DetCde.PA = Info.pa ;
          DetCde.PAHC = Info.pahc ;
          DetCde.PV = Info.pva ;
          Pa = Info.pa ;
        }

        Info = GuessPrice(No_Critmod, no_magasin_a_livrer, No_LibTaille, this._EnteteCB.Date) ;
        // Caching the guessed article sends a later call for the same criterion and size into the
        // known-article branch, so the article is not created twice.
        this._InfosArticles.Add(critIndex, Info);
        // The new article gets the detail's PA as both premier_pa and pa and its PV as pva; pvb to
        // pvf come from GuessPrice.
        instArt = new RepGestionBase.Replication.InstArticle(new Replication.Field("no_critmod", No_Critmod),
                                                              new Replication.Field("no_magasin", no_magasin_a_livrer),
                                                              new Replication.Field("no_libtaille", No_LibTaille),
                                                              new Replication.Field("premier_pa", DetCde.PA),
                                                              new Replication.Field("pa_hc", DetCde.PAHC),
                                                              new Replication.Field("pa", DetCde.PA),
                                                              new Replication.Field("pva", DetCde.PV),
                                                              new Replication.Field("pvb", Info.pvb),
                                                              new Replication.Field("pvc", Info.pvc),
                                                              new Replication.Field("pvd", Info.pvd),
                                                              new Replication.Field("pve", Info.pve),
                                                              new Replication.Field("pvf", Info.pvf)) ;
      }
      else
      {
        // Neither the size nor, for non-Pm, the criterion is in the cache: GuessPrice supplies the
        // article data and also the template values when no detail is given.
        Info = GuessPrice(No_Critmod, no_magasin_a_livrer, No_LibTaille, this._EnteteCB.Date) ;
        this._InfosArticles.Add(critIndex, Info);
        if (DetCde == null)
        {
          DetCde = new _DetCde();
          DetCde.PA = Info.pa ;
          DetCde.PAHC = Info.pahc ;
          DetCde.PV = Info.pva ;
          Pa = Info.pa ;
        }
        
        instArt = new RepGestionBase.Replication.InstArticle(new Replication.Field("no_critmod", No_Critmod),
                                                             new Replication.Field("no_magasin", no_magasin_a_livrer),
                                                             new Replication.Field("no_libtaille", No_LibTaille),
                                                             new Replication.Field("premier_pa", DetCde.PA),
                                                             new Replication.Field("pa_hc", DetCde.PAHC),
                                                             new Replication.Field("pa", DetCde.PA),
                                                             new Replication.Field("pva", DetCde.PV),
                                                             new Replication.Field("pvb", Info.pvb),
                                                             new Replication.Field("pvc", Info.pvc),
                                                             new Replication.Field("pvd", Info.pvd),
                                                             new Replication.Field("pve", Info.pve),
                                                             new Replication.Field("pvf", Info.pvf)) ;
      }
      
      // The movement detail takes quantity, PA, PAHC, PV and the second values from the detail,
      // and taxe1 and taxe2 from the article data rather than from an order.
      RepGestionBase.Replication.Instruction instDm = new RepGestionBase.Replication.InstructionInsert("detmvt",
                                                                                     new RepGestionBase.Replication.Field("no_article", Info.no_article),
                                                                                     new RepGestionBase.Replication.Field("no_ligmvt", ""),
                                                                                     new RepGestionBase.Replication.Field("qt_liv", QteLiv),
                                                                                     new RepGestionBase.Replication.Field("pa_hc", DetCde.PAHC),
                                                                                     new RepGestionBase.Replication.Field("pa", DetCde.PA),
                                                                                     new RepGestionBase.Replication.Field("pv", DetCde.PV),
                                                                                     new RepGestionBase.Replication.Field("pa_hc2", DetCde.PAHC2),
                                                                                     new RepGestionBase.Replication.Field("pa2", DetCde.PA2),
                                                                                     new RepGestionBase.Replication.Field("pv2", DetCde.PV2),
                                                                                     new RepGestionBase.Replication.Field("taxe1", Info.taxe1),
                                                                                     new RepGestionBase.Replication.Field("taxe2", Info.taxe2)) ;
      RepGestionBase.Replication.Instructions Inst = new RepGestionBase.Replication.Instructions();
      if (instArt != null)
      {
        // When an article is created, the detail insert is added to its Liens and placed after it
        // in the returned list.
        instArt.Liens.Add(instDm.IdInsttruction) ;
        Inst.Add(instArt); //Xref
        Inst.Add(instDm); //Détail mouvement
      }
      else
      {
        // For a Pm criterion with a cached article, the article's pva is set to the detail's PV
        // and a per-size InstMajPAMP is added with this quantity.
        if (Pm) 
        {
          Inst.Add(instDm);
          //Xref
          RepGestionBase.Replication.InstructionUpdate instArtU = new RepGestionBase.Replication.InstructionUpdate("article", new RepGestionBase.Replication.Field[] { new RepGestionBase.Replication.Field("pva", DetCde.PV) }, Info.no_article);
          Inst.Add(instArtU);
          RepGestionBase.Replication.InstMajPAMP majPAMP = new RepGestionBase.Replication.InstMajPAMP(No_Critmod, no_magasin_a_livrer, No_LibTaille, DetCde.PA, QteLiv) ;
          Inst.Add(majPAMP);
        }
        else
        {
          Inst.Add(instDm); //Détail mouvement
        }
      }
      return Inst ;
    }
    
    /// <summary>
    /// Builds the detail movement for one order detail whose Qt_Liv already holds this run's booked
    /// quantity.
    /// </summary>
    private RepGestionBase.Replication.Instructions CreateDetMvt(string no_magasin_a_livrer, _EntCde EntCde, _LigCde LigCde, _DetCde DetCde, ref decimal Pa)
    {
      // When the order's store is the delivery store, the order detail's own article, values and
      // taxes are reused; otherwise the general overload finds or creates the article in the
      // delivery store, keeping the order detail's values.
      if (EntCde.No_Magasin == no_magasin_a_livrer) //Pas de plan taille généré, on re-utilise le PA de la commande.
      {
        RepGestionBase.Replication.Instructions Inst = new RepGestionBase.Replication.Instructions() ;
        Inst.Add(new RepGestionBase.Replication.InstructionInsert("detmvt",
                                                                  new RepGestionBase.Replication.Field("no_article", DetCde.No_Article),
                                                                  new RepGestionBase.Replication.Field("no_ligmvt", ""),
                                                                  new RepGestionBase.Replication.Field("qt_liv", DetCde.Qt_Liv),
                                                                  new RepGestionBase.Replication.Field("pa_hc", DetCde.PAHC),
                                                                  new RepGestionBase.Replication.Field("pa", DetCde.PA),
                                                                  new RepGestionBase.Replication.Field("pv", DetCde.PV),
                                                                  new RepGestionBase.Replication.Field("pa_hc2", DetCde.PAHC2),
                                                                  new RepGestionBase.Replication.Field("pa2", DetCde.PA2),
                                                                  new RepGestionBase.Replication.Field("pv2", DetCde.PV2),
                                                                  new RepGestionBase.Replication.Field("taxe1", DetCde.Taxe1),
                                                                  new RepGestionBase.Replication.Field("taxe2", DetCde.Taxe2))) ;
        
        // Pm lines also update the article's pva and add a per-size InstMajPAMP, as the general
        // overload does for Pm.
        if (LigCde.Pm)
        {
          RepGestionBase.Replication.Instruction instU = new RepGestionBase.Replication.InstructionUpdate("article", new Replication.Field[] { new Replication.Field("pva", DetCde.PV) }, DetCde.No_Article);
          Inst.Add(instU); //Xref
          RepGestionBase.Replication.Instruction majPAMP = new RepGestionBase.Replication.InstMajPAMP(LigCde.No_Critmod, no_magasin_a_livrer, DetCde.No_LibTaille, DetCde.PA, DetCde.Qt_Liv) ;
          Inst.Add(majPAMP);
        }

        return Inst ;
      }
      else
      {
        return this.CreateDetMvt(no_magasin_a_livrer, LigCde.No_Critmod, DetCde.No_LibTaille, DetCde.Qt_Liv, DetCde, LigCde.Pm, ref Pa);
      }
    }
    #endregion
  }
}
