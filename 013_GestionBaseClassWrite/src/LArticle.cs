using GestionBase.ClassWrite.StuctureTable;
using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// Class de type Write représentant un Article pour la table Article)
	/// </summary>
	public class LArticle : AArticle
	{
        /// <summary>
        /// Retourne le libellé de taille.
        /// </summary>
        public TLibTaille LibTaille
        {
            get { return _LibTaille; }
        }

        /// <summary>
        /// The size label is loaded with the article but is never written with it.
        /// </summary>
        [NonWrited]
        internal TLibTaille _LibTaille = new TLibTaille();
	}
}
