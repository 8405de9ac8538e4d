/*
 * Models a card type with its label, a format identifier and an XML parameter blob, together with
 * its store links and its selectors. Construction reads the row through the base class, then
 * parses ParamObject into OptionCarte. It falls back to a default TOptionCarte when the blob holds
 * "%nil%", cannot be parsed or yields nothing. InstructionWrite puts a delete of cartemagasin
 * links ahead of this row's own instructions when the type already has a number and the store list
 * will produce instructions.
 */
using System;
using System.Data;
using System.Collections.Generic;

namespace GestionBase.ClassWrite
{
    public class TTypeCarte : TClassWrite
    {
        internal string _I_No_TypeCarte = "";
        internal string _C_Libelle;
        internal string _C_format_def_uid;
        internal string _C_ParamObject;

        /// <summary>
        /// Set only by Construction, so it stays null on an object built with the constructor
        /// alone.
        /// </summary>
        torbeZo.TOptionCarte _OptionCarte;
        /// <summary>
        /// Both collections are created empty and exposed through getter-only properties, so
        /// callers modify them in place.
        /// </summary>
        internal TCarteMagasins _CarteMagasins = new TCarteMagasins();
        internal TSelecteurs _Selecteurs = new TSelecteurs();

        public TSelecteurs Selecteurs
        {
            get { return _Selecteurs; }
        }
        public TCarteMagasins CarteMagasins
        {
            get { return _CarteMagasins; }
        }

        public torbeZo.TOptionCarte OptionCarte
        {
            get { return _OptionCarte; }
        }

        public string ParamObject
        {
            get { return _C_ParamObject; }
            set
            {
                if (_C_ParamObject != value)
                {
                    _C_ParamObject = value;
                    _Modifier = true;
                }
            }
        }
        public string Libelle
        {
            get { return _C_Libelle; }
            set
            {
                if (_C_Libelle != value.ToLower())
                {
                    _C_Libelle = value.ToLower();
                    _Modifier = true;
                }
            }
        }

        public string FormatDefUID
        {
            get { return _C_format_def_uid; }
            set
            {
                if (_C_format_def_uid != value.ToLower())
                {
                    _C_format_def_uid = value.ToLower();
                    _Modifier = true;
                }
            }
        }

        public TTypeCarte()
        {
            Jointure = "RIGHT";
        }

        public static TTypeCarte CreateTypeCarte(string No_TypeCarte, RepGestionSQL.SQLDirectReader Source)
        {
            TTypeCarte TypeCarte = new TTypeCarte();
            TypeCarte.Traitment = Source;
            TypeCarte.Read("typecarte.no_typecarte = " + No_TypeCarte);
            return TypeCarte;
        }

        public override RepGestionBase.Replication.Instructions InstructionWrite()
        {
            AutoClean();

            RepGestionBase.Replication.Instructions tempInst = new RepGestionBase.Replication.Instructions();
            // An empty internal number means the type has no stored row yet, so there are no old
            // links to remove. The delete is added before the base instructions so that it runs
            // first.
            if (_I_No_TypeCarte.Length != 0 && _CarteMagasins.IsCreateInstruction())
                tempInst.Add(new RepGestionBase.Replication.InstDeleteLien("cartemagasin", _I_No_TypeCarte, "No_TypeCarte"));

            tempInst.Add(base.InstructionWrite());
            return tempInst;
        }

        public override void Construction(IDataReader Reader, TemplateObjet.HashTableClone ListeChampRequete, List<ITClassWrites> ListSDs)
        {
            base.Construction(Reader, ListeChampRequete, ListSDs);
            try
            {
                // Parsing happens only once, and only when the blob is not the "%nil%" marker. Any
                // exception from parsing is dropped, which leaves OptionCarte null for the
                // fallback below.
                if (_OptionCarte == null && _C_ParamObject != "%nil%")
                    _OptionCarte = TemplateObjet.SerializableXml<torbeZo.SerialiseurOption>.LoadFromXML(_C_ParamObject).OptionCarte;
            }
            catch (Exception)
            {
            }
            if (_OptionCarte == null)
                _OptionCarte = new torbeZo.TOptionCarte();
        }
    }
}
