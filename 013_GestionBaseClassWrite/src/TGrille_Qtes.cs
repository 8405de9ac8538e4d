/*
 * Reads and edits quantity grids and their ordered quantity lines for the replication layer. Each
 * setter raises _Modifier only when the stored value actually changes. The static Create methods
 * attach a SQLDirectReader to Traitment before calling Read with a single-key filter.
 */
using System;
using GestionBase.ClassWrite.Jointures;
using RepGestionSQL;
using TemplateObjet;

using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
    #region TListe_Grille_Qtes
    
    public class TListe_Grille_Qtes : TClassWrites<TListe_Grille_Qte>
    {}
    #endregion
    
    #region TListe_Grille_Qte
    /// <summary>
    /// Liste des qt ncessaires pour obtenir
    /// </summary>
    public class TListe_Grille_Qte : TClassWrite
    {
        /// <summary>
        /// No_Liste_Grille_Qte exposes this key read-only, so no public member of this class sets
        /// it.
        /// </summary>
        internal string _I_No_Liste_Grille_Qte       ="";
		internal string _C_No_Grille_Qte             ="";
		internal int _C_Ordre                        ;
		internal int _C_Qt_Liv                       ;
	
        public string No_Liste_Grille_Qte
        {
            get { return _I_No_Liste_Grille_Qte; }
        }

        public string No_Grille_Qte
        {
            get { return _C_No_Grille_Qte; }
            set
            {
                if (_C_No_Grille_Qte != value)
                {
                    _C_No_Grille_Qte = value;
                    _Modifier = true;
                }
            }
        }

        public int Ordre
        {
            get { return _C_Ordre; }
            set
            {
                if (_C_Ordre != value)
                {
                    _C_Ordre = value;
                    _Modifier = true;
                }
            }
        }

        public int Qt_Liv
        {
            get { return _C_Qt_Liv; }
            set
            {
                if (_C_Qt_Liv != value)
                {
                    _C_Qt_Liv = value;
                    _Modifier = true;
                }
            }
        }
        public static TListe_Grille_Qte CreateListeGrille_Qte(string No_Liste_Grille_Qte, SQLDirectReader Source)
        {
            TListe_Grille_Qte Res = new TListe_Grille_Qte();
            Res.Traitment = Source;
            // Single quotes in the number are doubled so the value stays inside the SQL string
            // literal; for example a'b is sent as 'a''b'. A null number is read as an empty
            // string.
            Res.Read("liste_grille_qte.no_liste_grille_qte = '" + (No_Liste_Grille_Qte ?? "").Replace("'", "''") + "'");
            return Res;
        }
    }
    #endregion

    #region TGrille_Qtes

    public class TGrille_Qtes : TClassWrites<TGrille_Qte>
    {
    }
    #endregion

    #region TGrille_Qte
    /// <summary>
    /// Grille de qt permettant d'avoir des compliments de Qt dans les cdes
    /// </summary>
    public class TGrille_Qte : TClassWrite
    {
        #region Variables
        internal string _I_No_Grille_Qte       ="";
		internal string _C_Libelle             ="";
        /// <summary>
        /// This collection is created with the grid, so Liste_Grille_Qtes is never null and callers
        /// add lines to this same instance. This class does not fill No_Grille_Qte on the lines;
        /// callers set it themselves.
        /// </summary>
        private TListe_Grille_Qtes _Liste_Grille_Qtes = new TListe_Grille_Qtes();
        #endregion

        #region Propriétés

        public string No_Grille_Qte
        {
            get { return _I_No_Grille_Qte; }
        }

        public string Libelle
        {
            get { return _C_Libelle; }
            set
            {
                // The incoming text is lowered before the comparison, so setting "Stock" when
                // "stock" is stored leaves _Modifier untouched; a null value throws on ToLower.
                if (_C_Libelle != value.ToLower())
                {
                    _C_Libelle = value.ToLower();
                    _Modifier = true;
                }
            }
        }

        public TListe_Grille_Qtes Liste_Grille_Qtes
        {
            get { return _Liste_Grille_Qtes; }
        }
        #endregion

        #region Méthodes

        public TGrille_Qte()
        {
        }

        public static TGrille_Qte CreateGrille_Qte(string No_Grille_Qte, SQLDirectReader Source)
        {
            TGrille_Qte Res = new TGrille_Qte();
            Res.Traitment = Source;
            // The number is quoted the same way as in CreateListeGrille_Qte: single quotes are
            // doubled and null becomes an empty string.
            Res.Read("grille_qte.no_grille_qte = '" + (No_Grille_Qte ?? "").Replace("'", "''") + "'");
            return Res;
        }
        #endregion
    }
    #endregion

}
