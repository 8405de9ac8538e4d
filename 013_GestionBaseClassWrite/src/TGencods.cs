using System.Collections.Generic;
using GestionBase.ClassWrite.Jointures;
using GestionBase.ClassWrite.StuctureTable;

namespace GestionBase.ClassWrite
{
    #region TGencods

    public class TGencods : TClassWrites<TGencod>
    {
    }
    #endregion
    
    #region TGencod
    /// <summary>
    /// Représente un code critmod
    /// </summary>
    public class TGencod : ACode
    {
        #region Variables

        /// <summary>
        /// Unlike the _C_ fields, these setters do not set _Modifier.
        /// </summary>
        protected string _No_CritMod                    = "";        
        protected string _No_LibTaille                  = "";        

        #region Accesseurs
        
        /// <summary>
        /// Représente le numero inteerne de coritmod
        /// </summary>
        public string No_CritMod
        {
            get { return _No_CritMod; }
            set { _No_CritMod = value; }
        }
        /// <summary>
        /// Représente le numero interne de taille
        /// </summary>
        public string No_LibTaille
        {
            get { return _No_LibTaille; }
            set { _No_LibTaille = value; }
        }
        #endregion
        #endregion

        #region Méthodes

        /// <summary>
        /// Initialise une nouvelle instance de l'objet TGencod
        /// </summary>
        public TGencod()
        {
            // New codes default to EAN13 until the type is changed.
            _C_Type = (int)RepCommon.TypeGencode.EAN13;
        }

        /// <summary>
        /// Renvoi la condition de calcul du prix de vente
        /// </summary>
        /// <remarks>Peut être égal à null.</remarks>        
        public RepGestionBase.Replication.AutoCalCul[] AutoCalCul
        {
            get { return _AutoCalCul; }
            set { _AutoCalCul = value; }
        }

        /// <summary>
        /// Specifie le numero interne du gencod de reference
        /// </summary>
        /// <remarks>Pour le client System seul si vous créez un gencod depuis factory.</remarks>
        /// <param name="No_Code">Numéro Interne a appliquer</param>
        public void SetNo_Code(string No_Code)
        {
            // Sets the number directly without marking the record modified.
            _I_No_Code = No_Code;
        }

        public override RepGestionBase.Replication.Instructions InstructionWrite()
        {
            AutoClean();
            RepGestionBase.Replication.Instructions Res = new RepGestionBase.Replication.Instructions();
            // When there is nothing to create or update, the result is empty.
            if (IsCreateInstruction())
            {
                RepGestionBase.Replication.Fields Fields = new RepGestionBase.Replication.Fields();
                AutoFields(Fields);
                RepGestionBase.Replication.Instruction Inst=null;
                //Vérifie le type de gencod
                if (_C_Type == (int)RepCommon.TypeGencode.EAN8DorvoRix)
                {
                    Inst = new RepGestionBase.Replication.InstDoublon(Fields, _No_CritMod, _No_LibTaille);
                    _Instruction = Inst;
                }
                else
                {
                    RepGestionBase.Replication.InstGencod Gencod = new RepGestionBase.Replication.InstGencod(Fields, _No_CritMod, _No_LibTaille);
                    // A null _AutoCalCul means no calculation is attached.
                    if (_AutoCalCul != null)
                        Gencod.AutoCalCuls.AddRange(_AutoCalCul);
                    Inst = Gencod;
                    _Instruction = Inst;
                }
                //Création du lien avec critmode , libtaille et code
                RepGestionBase.Replication.Fields Fieldss = new RepGestionBase.Replication.Fields();
                Fieldss.Add(new RepGestionBase.Replication.Field("no_critmod", _No_CritMod));
                Fieldss.Add(new RepGestionBase.Replication.Field("no_libtaille", _No_LibTaille));
                Fieldss.Add(new RepGestionBase.Replication.Field("no_code", ""));
                RepGestionBase.Replication.InstInsLien Lien = new RepGestionBase.Replication.InstInsLien("critcode", Fieldss);
                // The critcode link is nested inside the code's own instruction, so it is sent
                // with it rather than as a separate top-level item.
                Inst.Instructions.Add(Lien);

                Res.Add(Inst);
            }
            return Res;
        }
        #endregion
    }
    #endregion
}
