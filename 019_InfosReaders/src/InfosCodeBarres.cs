/*
 * Simple mutable holder that ties a barcode string to a product and a size; it reads nothing from
 * the database itself.
 */
using RepGestionSQL;
using TemplateObjet;

namespace InfosReaders
{
    public class InfosCodeBarres
    {
        private string _CodeBarres="";
        
        public string CodeBarres
        {
            get { return _CodeBarres; }
            set { _CodeBarres = value; }
        }
        
        private InfosProduit _Critere = InfosProduit.Empty;

        public InfosProduit Critere
        {
            get { return _Critere; }
            set { _Critere = value; }
        }
        
        private InfosTaille _Taille = InfosTaille.Empty;

        public InfosTaille Taille
        {
            get { return _Taille; }
            set { _Taille = value; }
        }

        /// <summary>
        /// Stores the arguments as given with no checks, so a null critere or taille replaces the
        /// Empty defaults.
        /// </summary>
        public InfosCodeBarres(string cb, InfosProduit critere, InfosTaille taille)
        {
            _CodeBarres = cb;    
            _Critere = critere;
            _Taille = taille;
        }
    }
}
