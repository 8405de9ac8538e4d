using System;
using System.Collections.Generic;
using System.Threading;
using Port;

namespace ImpressionDirect.Afficheur
{
    /// <summary>
    /// File des lignes de vente, remplie par l'écran de vente et vidée par le fil de l'afficheur.
    /// </summary>
    public class FileDonneeVente
    {
        readonly Queue<DonneeVente> _File = new Queue<DonneeVente>();
        public event EventHandler Ajout;

        public void Enqueue(DonneeVente Donnee)
        {
            lock (_File)
                _File.Enqueue(Donnee);
            Ajout?.Invoke(this, EventArgs.Empty);
        }

        public int Count
        {
            get { lock (_File) return _File.Count; }
        }

        public void Clear()
        {
            lock (_File)
                _File.Clear();
        }

        public bool TryDequeue(out DonneeVente Donnee)
        {
            lock (_File)
            {
                Donnee = _File.Count > 0 ? _File.Dequeue() : null;
                return Donnee != null;
            }
        }
    }

    /// <summary>
    /// Pilote de l'afficheur client du poste : un fil montre les lignes de vente mises en file et,
    /// hors vente, fait défiler les messages du poste (ParamIDirect.OptionIDirect.MessagesAfficheur).
    /// Monitor est le verrou partagé avec les impressions (afficheur chaîné derrière l'imprimante).
    /// </summary>
    public class GestionAfficheur
    {
        public static readonly object Monitor = CodePos.VerrouAfficheur;
        public static GestionAfficheur AfficheurEnCours = new GestionAfficheur();

        /// <summary>Vrai pendant une vente : la file est montrée.</summary>
        public bool ModeVente;
        public readonly FileDonneeVente QueueVente = new FileDonneeVente();

        readonly AutoResetEvent _Reveil = new AutoResetEvent(false);
        readonly AfficheurScroll _Scroll = new AfficheurScroll();
        bool _Messages, _Defile;
        Thread _Fil;
        volatile bool _Arret;

        public GestionAfficheur()
        {
            QueueVente.Ajout += delegate { _Reveil.Set(); };
        }

        /// <summary>
        /// Ouvre l'afficheur sur Port et lance le fil qui montre la file.
        /// </summary>
        public void Demarre(IPort Port)
        {
            Arrete();
            _Arret = false;
            AfficheurEpson afficheur = new AfficheurEpson(Port);
            afficheur.Open();
            afficheur.InitAfficheur();
            afficheur.Close();
            ParamIDirect.Options o = ParamIDirect.OptionIDirect;
            _Messages = o.MessagesAfficheur != null && o.MessagesAfficheur.Length > 0;
            if (_Messages)
                _Scroll.Init(o.MessagesAfficheur, o.DefilementAfficheur, o.GestionLigneAfficheur);
            _Defile = false;
            _Fil = new Thread(delegate () { Boucle(afficheur); }) { IsBackground = true, Name = "Afficheur client" };
            _Fil.Start();
        }

        public void Arrete()
        {
            if (_Fil == null)
                return;
            _Arret = true;
            _Reveil.Set();
            _Fil.Join(5000);
            _Fil = null;
        }

        void Boucle(AfficheurEpson Afficheur)
        {
            while (!_Arret)
            {
                DonneeVente d;
                if (ModeVente && QueueVente.TryDequeue(out d))
                {
                    string[] lignes = d.Lignes(AfficheurEpson.TailleX);
                    Afficheur.Open();
                    try
                    {
                        Afficheur.TextLigne1(lignes[0]);
                        Afficheur.TextLigne2(lignes[1]);
                    }
                    catch (Exception ex)
                    {
                        LoadResources.LoadPack.AddErrorMessage(ex);
                    }
                    finally
                    {
                        Afficheur.Close();
                    }
                    continue;
                }
                if (ModeVente)
                    _Defile = false;
                else if (_Messages)
                {
                    // Retour hors vente : les messages reprennent au premier.
                    if (!_Defile)
                        _Scroll.ReInit();
                    _Defile = true;
                    Afficheur.Open();
                    try
                    {
                        _Scroll.Run(Afficheur);
                    }
                    catch (Exception ex)
                    {
                        LoadResources.LoadPack.AddErrorMessage(ex);
                    }
                    finally
                    {
                        Afficheur.Close();
                    }
                }
                _Reveil.WaitOne(AfficheurUneLigne.Delay);
            }
        }
    }
}
