/*
 * Holds one cp_carte record together with its linked code row, and ties it to a MetierCPParam
 * whose OptionCP settings control the validity date, the bonus and cap on the value, and the
 * barcode mask. When Ref_CP_Carte is constructed it adds the child cp_param and code tables and
 * sets date_emit to today. Ref_Code attaches a GS1-128 barcode auto-calculation to the code row.
 * On a new card, SetMetierCPParam links the parameters, and SetCPCarteValeur and the validity date
 * do nothing useful until it has run. LoadFromCPCarte instead builds the parameters from the
 * loaded child table. The date setters call one another so that date_depart never falls before
 * date_emit.
 */
using System;
using System.Collections.Generic;
using RepMetier;
using TemplateObjet.ParamsControl;
using RepGestionBase;
using RepGestionBase.Replication;
using RepCommon;
using TemplateObjet;
using RepGestionSQL;
using TemplateObjet.API;
using torbeZo;

namespace evroBex
{
    /// <summary>
    /// Plain holder of a No_CritMod, a No_CP_Param and a code string, defaulting to zero and empty,
    /// with no behaviour of its own.
    /// </summary>
    public class RechercheCode
    {
        public long No_CritMod = 0;
        public long No_CP_Param = 0;
        public string RCode = "";
    }

    public class MetierCPCarte : CMetier
    {
        /// <summary>
        /// Root table row that every getter and setter indexes by column name; NewClass assigns it,
        /// so none of them work before that.
        /// </summary>
        TClassTable _CPCarte;                           // CP_Carte
        MetierCPParam _MetierCPParam;
        public MetierCPParam MetierCPParam
        {
            get { return _MetierCPParam; }
            set { _MetierCPParam = value; }
        }
        public MetierCPCarte() {}

        #region Get and Set CPCarte

        /// <summary>
        /// Each getter casts the raw column value; the non-nullable ones such as date_emit, valeur
        /// or verrou throw if the column is still null.
        /// </summary>
        public long? GetCPCarteNoCPCarte() { return (long?)(_CPCarte["no_cp_carte"]); }
        public DateTime? GetCPCarteDateValidite() { return (DateTime?)_CPCarte["date_validite"]; }
        public DateTime GetCPCarteDateEmit() { return (DateTime)(_CPCarte["date_emit"]); }
        public DateTime GetCPCarteDateDepart() { return (DateTime)(_CPCarte["date_depart"]); }
        public long? GetCPCarteNoMembre() { return (long?)(_CPCarte["no_membre"]); }
        public long? GetCPCarteNoCPParam() { return (long?)(_CPCarte["no_cp_param"]); }
        public bool GetCPCarteVendue() { return (bool)(_CPCarte["vendue"]); }
        public bool GetCPCarteVerrou() { return (bool)(_CPCarte["verrou"]); }
        public decimal GetCPCarteValeur() { return (decimal)(_CPCarte["valeur"]); }
        public string GetCPCarteCode() { return (string)(_CPCarte["code"]); }
        /// <summary>
        /// Reads the code column of the child code table, not the code column of cp_carte itself.
        /// </summary>
        public string GetCodeCode() { return (string)(_CPCarte.GetTable("code")["code"]); }

        public void SetCPCarteDateValidite(DateTime? DateValidite) { if (DateValidite != null) _CPCarte["date_validite"] = ((DateTime)DateValidite).Date; else _CPCarte["date_validite"] = null; }
        /// <summary>
        /// With no emit date yet, this delegates to SetCPCarteDateEmit, which stores the emit date
        /// and then calls back here. Otherwise a departure before the emit date is raised to it:
        /// emit 10 March and requested 5 March gives departure 10 March.
        /// </summary>
        public void SetCPCarteDateDepart(DateTime DateDepart)
        {
            if (_CPCarte["date_emit"] == null) SetCPCarteDateEmit(DateDepart);
            else if (GetCPCarteDateEmit() <= DateDepart.Date) _CPCarte["date_depart"] = DateDepart.Date;
            else _CPCarte["date_depart"] = GetCPCarteDateEmit().Date;
        }
        /// <summary>
        /// date_emit is written first, so the call back into SetCPCarteDateDepart takes its
        /// clamping branch and cannot recurse again. The validity date is then recomputed from the
        /// new emit date and becomes null when no parameters are linked.
        /// </summary>
        public void SetCPCarteDateEmit(DateTime DateEmit) 
        { 
            _CPCarte["date_emit"] = DateEmit.Date;
            if (_CPCarte["date_depart"] == null || GetCPCarteDateDepart() < DateEmit.Date) SetCPCarteDateDepart(DateEmit.Date);
            SetCPCarteDateValidite(GetCalculDateValidite(GetCPCarteDateEmit()));
        }
        public void SetCPCarteNoMembre(long? No_Membre) { _CPCarte["no_membre"] = No_Membre; }

        public void SetCPCarteVendue(bool Vendue) { _CPCarte["vendue"] = Vendue; }
        public void SetCPCarteVerrou(bool Verrou) { _CPCarte["verrou"] = Verrou; }
        /// <summary>
        /// Code is trimmed before storing, so a null argument throws.
        /// </summary>
        public void SetCPCarteCode(string Code) { _CPCarte["code"] = Code.Trim(); }
        public void SetCodeCode(string Code) { _CPCarte.GetTable("code")["code"] = Code.Trim(); }

        /// <summary>
        /// Without linked parameters the value is left untouched. The bonus applies only to a card
        /// that already has a no_cp_carte, when ActiverBonus is set and the emit date lies inside
        /// whichever of DateDebut and DateFin are enabled.
        /// </summary>
        public void SetCPCarteValeur(decimal Valeur)
        {
            if (MetierCPParam == null) return;

            if ((_CPCarte["no_cp_carte"] != null) && MetierCPParam.OptionCP.ActiverBonus == true
                && (MetierCPParam.OptionCP.ADateDebut == false || MetierCPParam.OptionCP.DateDebut <= GetCPCarteDateEmit()) 
                && (MetierCPParam.OptionCP.ADateFin == false || MetierCPParam.OptionCP.DateFin >= GetCPCarteDateEmit()))
            {
                Valeur = Valeur * (1 + MetierCPParam.OptionCP.P100 / 100);
                if (MetierCPParam.OptionCP.DebordementPlaton == false && MetierCPParam.OptionCP.ValeurMax && Valeur > MetierCPParam.OptionCP.MaxValue) Valeur = MetierCPParam.OptionCP.MaxValue;
            }


            // The cap applies whether or not the bonus was added: with ValeurMax set and MaxValue
            // 100, a value of 120 is stored as 100.
            if (MetierCPParam.OptionCP.ValeurMax)
            {
                if (Valeur > MetierCPParam.OptionCP.MaxValue) _CPCarte["valeur"] = MetierCPParam.OptionCP.MaxValue;
                else _CPCarte["valeur"] = Valeur;
            }
            else _CPCarte["valeur"] = Valeur;
        }

        #endregion

        #region Control des donnees
        /// <summary>
        /// Returns error codes, and an empty list means valid. Code 1 is a missing no_cp_param.
        /// Code 2 is a value above the cap and is checked only when no_cp_param is present, which
        /// requires MetierCPParam to be set. Code 3 is a departure before emit or after the
        /// validity date.
        /// </summary>
        public override List<Int32> ListCheckData(IParamsValues IParamsValues)
        {
            List<Int32> ListErr = new List<Int32>();
            if (_CPCarte["no_cp_param"] == null) ListErr.Add(1);                    // No_CP_Param
            
            else if (MetierCPParam.OptionCP.ValeurMax && GetCPCarteValeur() > MetierCPParam.OptionCP.MaxValue) ListErr.Add(2); // GetCPCarteValeur()
            
            // Both date_depart and date_emit must be non-null here, because the getters use
            // non-nullable casts.
            if (GetCPCarteDateDepart() < GetCPCarteDateEmit() || (GetCPCarteDateValidite() != null && GetCPCarteDateDepart() > GetCPCarteDateValidite())) ListErr.Add(3);    // GetCPCarteDateDepart()
            
            return ListErr;
        }
        #endregion

        #region table Definition
        /// <summary>
        /// Creates the root row from Ref_CP_Carte, which also builds the cp_param and code children
        /// that GetTable relies on later.
        /// </summary>
        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _CPCarte = new TClassTable(Parent, new Ref_CP_Carte(), ContexteCMetier);
            return new TClassTable[] { _CPCarte };
        }

        /// <summary>
        /// Acts only when IsPrimaryKey is false, and otherwise ignores the call. It links the child
        /// cp_param table to the parameter's _CPParam, stores the parameter object, recomputes the
        /// validity date and sets the barcode mask.
        /// </summary>
        public void SetMetierCPParam(MetierCPParam MetierCPParam)
        {
            if (_CPCarte.IsPrimaryKey == false)
            {
                ContexteDeLecture ContexteDeLecture = ContexteDeLecture.ReBuildContexteDeLecture(_CPCarte);
                _CPCarte.GetTable("cp_param").LienTClassTable(ContexteDeLecture, MetierCPParam._CPParam);
                _MetierCPParam = MetierCPParam;
                SetCPCarteDateValidite(GetCalculDateValidite(GetCPCarteDateEmit()));

                // Relies on AutoCalCuls[0] being the AutoCodeBarres that Ref_Code registers. The
                // default-encoding branch uses the same mask that Ref_Code starts with.
                if (MetierCPParam.OptionCP.EncodageDefaut == false) (_CPCarte.GetTable("code").AutoCalCuls[0] as AutoCodeBarres).Masque = MetierCPParam.OptionCP.FormatCode;
                else (_CPCarte.GetTable("code").AutoCalCuls[0] as AutoCodeBarres).Masque = "27<id>______<key>";
            }
        }

        /// <summary>
        /// Loads the row by id and wraps the loaded child cp_param table in a MetierCPParam, which
        /// parses OptionCP at once. The shop-to-currency map of that parameter is not loaded here.
        /// </summary>
        public static MetierCPCarte LoadFromCPCarte(ContexteMetier ContexteMetier, long No_CP_Carte)
        {
            MetierCPCarte CPCarte = new MetierCPCarte();
            CPCarte.Load(ContexteMetier, new ChampWhere("cp_carte", "cp_carte.no_cp_carte = " + No_CP_Carte.ToString(), "", ""));
            CPCarte._MetierCPParam = new MetierCPParam((CPCarte._CPCarte.GetTable("cp_param") as TClassTable));
            return CPCarte;
        }

        /// <summary>
        /// Date takes its result from the ScriptDate script. Vente and Depart both add NombreDeJour
        /// to the given date, so an emit date of 1 January with 30 days gives 31 January. Any other
        /// type, or no parameters, gives null.
        /// </summary>
        private DateTime? GetCalculDateValidite(DateTime DateVte)
        {
            DateTime? retour = null;
            if (_MetierCPParam == null) return retour;

            switch (_MetierCPParam.OptionCP.TypeValidite)
            {

                case Validite.Date:
                    retour = FormatDate.ScriptDate(_MetierCPParam.OptionCP.ScriptDate);
                    break;

                case Validite.Vente:
                case Validite.Depart: retour = DateVte.Date.AddDays(_MetierCPParam.OptionCP.NombreDeJour);
                    break;
            }
            return retour;
        }
        
        /// <summary>
        /// Returns false rather than throwing when no parameters are linked.
        /// </summary>
        public bool IsMagasin(long No_Magasin)
        {
            if (MetierCPParam == null) return false;
            return MetierCPParam.IsMagasin(No_Magasin);
        }

        #endregion
        

        #region Table definitions
        /// <summary>
        /// Ref_CP_Carte adds the cp_param child in read-only mode, so the card never writes
        /// parameter rows.
        /// </summary>
        private class Ref_CP_Carte : TRefTable
        {
            public Ref_CP_Carte() : base("cp_carte")
            {
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    TClassTable ClassCP_Param = new TClassTable(e.Parent, new MetierCPParam.Ref_CP_Param(TypeRW.Read));
                    TClassTable ClassCode = new TClassTable(e.Parent, new Ref_Code());
                    e.Parent["date_emit"] = DateTime.Now.Date;
                    return;
                };
            }
        }

        /// <summary>
        /// Ref_Code sets the type column to the integer value of GS1_128, matching the only barcode
        /// type the auto-calculation accepts.
        /// </summary>
        private class Ref_Code : TRefTable
        {
            public Ref_Code() : base("code")
            {
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    e.Parent.AddAutoCalcul(new AutoCodeBarres("27<id>______<key>", new TTypeDeCode[] { TTypeDeCode.GS1_128 }));
                    e.Parent["type"] = (int)TTypeDeCode.GS1_128;
                    
                    return;
                };
            }
        }

        #endregion
    }
}
