using System;
using RepCommon;

namespace GestionBase.ClassWrite.StuctureTable
{
    /// <summary>
    /// Structure générée de la table modele.
    /// </summary>
    public abstract class AModele : TClassWrite
    {
        internal string _I_No_Modele = "";
        internal string _C_Code_Modele;
        internal int _C_Flag;
        internal string _C_Libelle;
        internal string _C_No_Groupe_Taxe = "%nil%";
        internal string _C_No_Marque = "%nil%";
        internal string _C_No_Sous_Famille = "%nil%";
        internal TypeQuarantaine _C_Quarantaine;
        internal string _C_No_Categorie1 = "%nil%";
        internal string _C_No_Categorie2 = "%nil%";
        internal string _C_No_Categorie3 = "%nil%";
        internal string _C_No_Categorie4 = "%nil%";
        internal string _C_No_Saison = "%nil%";
        internal int _C_Tailleenvente;
        internal int _C_Unite;
        internal string _C_No_Etiquette = "%nil%";
        internal string _C_No_Grille_Taille = "%nil%";

        /// <summary>
        /// Type du modèle : bits 0 à 3 de flag.
        /// </summary>
        public TypeModeles TypeModeles { get { return (TypeModeles)(_C_Flag & 15); } set { Change(ref _C_Flag, (_C_Flag & ~15) | (int)value); } }

        protected AModele()
        {
        }

        public string No_Modele { get { return _I_No_Modele; } }
        public string Code_Modele { get { return _C_Code_Modele; } set { Change(ref _C_Code_Modele, value); } }
        public int Flag { get { return _C_Flag; } set { Change(ref _C_Flag, value); } }
        public string Libelle { get { return _C_Libelle; } set { Change(ref _C_Libelle, value); } }
        public string No_Groupe_Taxe { get { return _C_No_Groupe_Taxe; } set { Change(ref _C_No_Groupe_Taxe, value); } }
        public string No_Marque { get { return _C_No_Marque; } set { Change(ref _C_No_Marque, value); } }
        public string No_Sous_Famille { get { return _C_No_Sous_Famille; } set { Change(ref _C_No_Sous_Famille, value); } }
        public TypeQuarantaine Quarantaine { get { return _C_Quarantaine; } set { Change(ref _C_Quarantaine, value); } }
        public virtual string No_Categorie1 { get { return _C_No_Categorie1; } set { Change(ref _C_No_Categorie1, value); } }
        public virtual string No_Categorie2 { get { return _C_No_Categorie2; } set { Change(ref _C_No_Categorie2, value); } }
        public virtual string No_Categorie3 { get { return _C_No_Categorie3; } set { Change(ref _C_No_Categorie3, value); } }
        public virtual string No_Categorie4 { get { return _C_No_Categorie4; } set { Change(ref _C_No_Categorie4, value); } }
        public string No_Saison { get { return _C_No_Saison; } set { Change(ref _C_No_Saison, value); } }
        public int Tailleenvente { get { return _C_Tailleenvente; } set { Change(ref _C_Tailleenvente, value); } }
        public int TailleEnVente { get { return Tailleenvente; } set { Tailleenvente = value; } }
        public RepCommon.SystemeMetrique Unite { get { return (RepCommon.SystemeMetrique)_C_Unite; } set { Change(ref _C_Unite, (int)value); } }
        public string No_Etiquette { get { return _C_No_Etiquette; } set { Change(ref _C_No_Etiquette, value); } }
        public string No_Grille_Taille { get { return _C_No_Grille_Taille; } set { Change(ref _C_No_Grille_Taille, value); } }

        /// <summary>
        /// Clé du modèle en base ("" : un modèle à insérer).
        /// </summary>
        public void SetNoInterne(string No_Interne)
        {
            _I_No_Modele = No_Interne;
        }
    }
}
