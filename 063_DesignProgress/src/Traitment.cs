using System;
using System.Threading;
using System.Windows.Forms;
using TemplateObjet;

namespace DesignProgress
{
    /// <summary>
    /// Traitement de fond : TraitmentProc tourne sur un fil de travail, TraitmentComplete est levé
    /// ensuite sur le fil de l'interface (avec l'exception éventuelle). Une fenêtre de progression
    /// s'affiche si le travail dure plus de QuietTime millisecondes (jamais si QuietTime &lt; 0).
    /// </summary>
    public class Traitment : ProgressTraitment
    {
        public delegate void TraitmentEventHandler(Traitment Source, ProgressStats Stats);
        public delegate void TraitmentSimpleEventHandler(Traitment Source);
        public delegate void TraitmentCompleteEventHandler(Traitment Source, Exception Error, ref bool ExceptionHandled);

        private TraitmentProcHandlers _TraitmentProc = new TraitmentProcHandlers();
        private readonly ManualResetEvent _Fini = new ManualResetEvent(true);
        private SynchronizationContext _Contexte;
        private Form _MainForm;
        private ProgressWindow _Fenetre;
        private volatile bool _EnCours;

        /// <summary>
        /// Procédures exécutées sur le fil de travail.
        /// </summary>
        public TraitmentProcHandlers TraitmentProc
        {
            get { return _TraitmentProc; }
            set { _TraitmentProc = value ?? new TraitmentProcHandlers(); }
        }

        /// <summary>
        /// Levé sur le fil de l'interface à la fin du travail ; Error vaut null en cas de succès.
        /// Une erreur laissée non traitée (ExceptionHandled faux) est affichée, comme celle que lève TraitmentComplete après BeginExecute.
        /// </summary>
        public event TraitmentCompleteEventHandler TraitmentComplete;

        /// <summary>
        /// Autre nom de TraitmentComplete.
        /// </summary>
        public event TraitmentCompleteEventHandler OnError
        {
            add { TraitmentComplete += value; }
            remove { TraitmentComplete -= value; }
        }

        /// <summary>
        /// Levé quand l'utilisateur annule le traitement.
        /// </summary>
        public event EventHandler Canceling;

        /// <summary>
        /// Délai en millisecondes avant l'affichage de la fenêtre de progression (&lt; 0 : jamais).
        /// </summary>
        public int QuietTime = 500;

        /// <summary>
        /// Faux : aucune fenêtre de progression.
        /// </summary>
        public bool ShowProgression = true;

        /// <summary>
        /// Vrai : la fenêtre lanceuse est désactivée (plus de saisie) pendant le travail, puis réactivée.
        /// </summary>
        public bool DeactiveLesSaisie = true;
        private bool _SaisiesDesactivees;

        /// <summary>
        /// Données passées à BeginExecute.
        /// </summary>
        public object[] ContextDatas
        {
            get { return base.ContextData; }
            set { base.ContextData = value; }
        }

        /// <summary>
        /// Donnée libre que le lanceur, le travail et TraitmentComplete se passent (vue comme
        /// ProgressTraitment, ContextData est ContextDatas ; un tableau posé ici l'est aussi là) ; non posée, ce sont les données de BeginExecute.
        /// </summary>
        public new object ContextData
        {
            get { return _ContextData ?? ContextDatas; }
            set { _ContextData = value; if (value is object[]) base.ContextData = (object[])value; }
        }
        private object _ContextData;

        /// <summary>
        /// Données rendues par le travail à TraitmentComplete : ContextReturnData vu comme un tableau
        /// (le travail pose l'un ou l'autre, TraitmentComplete lit l'un ou l'autre).
        /// </summary>
        public object[] ContextReturnDatas
        {
            get { return ContextReturnData as object[]; }
            set { ContextReturnData = value; }
        }

        /// <summary>
        /// Compteur d'éléments traités (Item sur LenProcess), affiché par la fenêtre de progression.
        /// </summary>
        public class Compteur
        {
            public int LenProcess;
            public int Item;
        }

        public readonly Compteur ProgressValue = new Compteur();

        /// <summary>
        /// Compte un élément traité de plus (appel depuis le fil de travail) et le signale.
        /// </summary>
        public static void IncrementItem(Traitment Source)
        {
            System.Threading.Interlocked.Increment(ref Source.ProgressValue.Item);
            EventHandler h = Source.ItemChange;
            if (h != null)
                h(Source, EventArgs.Empty);
        }

        internal event EventHandler ItemChange;

        public Traitment() : this("")
        {
        }

        public Traitment(string Title) : base(null, Title)
        {
        }

        public Traitment(TraitmentEventHandler Proc) : this("")
        {
            TraitmentProc += Proc;
        }

        public Traitment(TraitmentSimpleEventHandler Proc) : this("")
        {
            TraitmentProc += Proc;
        }

        /// <summary>
        /// Fenêtre qui a lancé le traitement.
        /// </summary>
        public Form MainForm
        {
            get { return _MainForm; }
        }

        /// <summary>
        /// Contrôle par lequel le fil de travail s'adresse à l'interface.
        /// </summary>
        public Control GraphicsInvokeControl
        {
            get { return (Control)_Fenetre ?? _MainForm; }
        }

        /// <summary>
        /// Vrai entre le lancement et la fin du travail.
        /// </summary>
        public bool IsRunning
        {
            get { return _EnCours; }
        }

        /// <summary>
        /// Lance le travail sur un fil de travail et rend la main aussitôt.
        /// </summary>
        public void BeginExecute(Form MainForm, params object[] ContextDatas)
        {
            if (_EnCours)
                throw new InvalidOperationException("Traitment déjà en cours");
            _EnCours = true;
            _Fini.Reset();
            _MainForm = MainForm;
            // Sans données, le tableau déjà posé dans ContextData reste celui du travail.
            if (ContextDatas.Length > 0 || !(_ContextData is object[])) this.ContextDatas = ContextDatas;
            _Contexte = SynchronizationContext.Current;
            _SaisiesDesactivees = DeactiveLesSaisie && MainForm != null && MainForm.Enabled;
            if (_SaisiesDesactivees)
                MainForm.Enabled = false;

            if (ShowProgression && QuietTime >= 0)
                ThreadPool.RegisterWaitForSingleObject(_Fini, (s, Expire) => { if (Expire) VersInterface(AfficheFenetre); }, null, QuietTime, true);

            Thread t = new Thread(() =>
            {
                Exception Erreur = Travail();
                _Fini.Set();
                VersInterface(() => Termine(Erreur, true));
            });
            t.IsBackground = true;
            t.Name = Title;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// Exécute le travail sur le fil appelant, puis lève TraitmentComplete.
        /// </summary>
        public void Execute()
        {
            _EnCours = true;
            _Fini.Reset();
            Exception Erreur = Travail();
            _Fini.Set();
            Termine(Erreur);
        }

        /// <summary>
        /// Exécute le travail sur le fil appelant pour la fenêtre lanceuse MainForm, puis lève TraitmentComplete.
        /// </summary>
        public void Execute(Form MainForm)
        {
            _MainForm = MainForm;
            Execute();
        }

        private Exception Travail()
        {
            try
            {
                _TraitmentProc.Invoke(this, Stats);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Passe une action au fil de l'interface : par la fenêtre lanceuse si elle a une poignée,
        /// sinon par le contexte de synchronisation du lancement, sinon directement.
        /// </summary>
        private void VersInterface(Action a)
        {
            Form f = _MainForm;
            if (f != null && f.IsHandleCreated && !f.IsDisposed)
            {
                try
                {
                    f.BeginInvoke(a);
                    return;
                }
                catch (InvalidOperationException)
                {
                }
            }
            if (_Contexte != null)
                _Contexte.Post(s => a(), null);
            else
                a();
        }

        private void AfficheFenetre()
        {
            if (!_EnCours || _Fenetre != null)
                return;
            _Fenetre = new ProgressWindow(this);
            if (_MainForm != null && !_MainForm.IsDisposed)
                _Fenetre.Show(_MainForm);
            else
                _Fenetre.Show();
        }

        /// <param name="Montre">Vrai après BeginExecute : une erreur levée par TraitmentComplete (BeginInvoke la garderait pour lui) est montrée sur la fenêtre lanceuse encore ouverte.</param>
        private void Termine(Exception Erreur, bool Montre = false)
        {
            _EnCours = false;
            CloseProgressWindow();
            if (_SaisiesDesactivees && !_MainForm.IsDisposed)
                _MainForm.Enabled = true;
            _SaisiesDesactivees = false;
            bool Traitee = false;
            TraitmentCompleteEventHandler h = TraitmentComplete;
            try
            {
                if (h != null)
                    h(this, Erreur, ref Traitee);
            }
            catch (Exception Except) when (Montre && _MainForm != null && !_MainForm.IsDisposed)
            {
                Erreur = Except;
                Traitee = false;
            }
            if (Erreur != null && !Traitee && !(Erreur is CancelException))
                MessageBox.Show(_MainForm, Erreur.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Demande l'annulation : lève Canceling ; le travail s'arrête à son prochain CancelCheck.
        /// </summary>
        public override void UserCancel()
        {
            EventHandler h = Canceling;
            if (h != null)
                h(this, EventArgs.Empty);
            base.UserCancel();
        }

        /// <summary>
        /// Autre nom de UserCancel.
        /// </summary>
        public void Cancel()
        {
            UserCancel();
        }

        /// <summary>
        /// Ferme la fenêtre de progression (appel depuis le fil de l'interface).
        /// </summary>
        public void CloseProgressWindow()
        {
            ProgressWindow f = _Fenetre;
            _Fenetre = null;
            if (f != null && !f.IsDisposed)
                f.Close();
        }
    }
}
