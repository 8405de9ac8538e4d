/*
 * A WinForms user control that edits one scheduled-task configuration held as a CronArgsGarant
 * object through the ICronConfControl contract. LoadFromString turns the XML into _OptionGarant,
 * or builds a default one, and copies its values into the controls. SaveToString checks the
 * inputs, writes the control values back into that same object and serializes it. Because
 * SaveToString reads _OptionGarant without creating it, LoadFromString must run first. Any value
 * the form does not set keeps what was loaded. The delivery settings are handled by
 * sendWorkControl1, which is limited to file, FTP and mail.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

using MelnoBex;

using Browse;
using AvForm;
using AvControl;
using RepGestionBase;
using RepGestionBase.Utilitaire;
using RepGestionBase.Utilitaire.TacheCron;
using TemplateObjet;


using galreTo;
using AvForm.VirtualForms;

namespace Velvovel
{
    /// <summary>
    /// Description résumée de ArgsGarant.
    /// </summary>
    public class ArgsGarant : VUserControl, ICronConfControl
    {
        /// <summary>
        /// SaveToString closes any hot spot held in these two fields and sets the field back to
        /// null before it runs its checks.
        /// </summary>
        VCtrlHotSpot _VCtrlHotSpot1 = null;
        VCtrlHotSpot _VCtrlHotSpot2 = null;
        /// <summary>
        /// Shared by LoadFromString and SaveToString. It stays null until LoadFromString has run.
        /// </summary>
        CronArgsGarant _OptionGarant;
       
        /// <summary>
        /// Variable required by the Designer
        /// </summary>
        private System.ComponentModel.IContainer components;
        private VPanel vPanel1;
        private VTooltip vTooltip1;
        private VCheckBox vSynchronisationstock;
        private BrowseColumnHeader browseColumnHeader1;
        private BrowseColumnHeader browseColumnHeader2;
        private ElneVel.LocalControls.SendWorkControl sendWorkControl1;
        private BrowseColumnHeader browseColumnHeader3;
        private BrowseColumnHeader browseColumnHeader4;
        private VLabel vLabel2;
        private AvMultiMag avMultiMag1;
        private VTextBox vCode_ad;
        private VLabel vLabel4;
        private VTextBox vPW;
        private VLabel vLabel3;
        private VTextBox vLogin;
        private VLabel vLabel1;
        private VTextBox vAdresse;
        private VLabel vLabel7;
        private AvTextBox.AvRechFile avReferencier;
        private VLabel vLabel5;
        private VLabel vLabel8;
        private VNumericUpDown vCaisse;
        private AvTextBox.AvRechFile avVendeur;
        private VLabel vLabel10;
        private AvTextBox.AvRechFile avReglement;
        private VLabel vLabel9;
        private VLabel vLabel11;
        private AvTextBox.AvRechFile avRFS;
        private VCheckBox vImpRef;
        private VCheckBox vCdeFour;
       
        public ArgsGarant()
        {
            InitializeComponent();
            // Limits the delivery choices to the three methods that SaveToString's switch writes
            // back.
            sendWorkControl1.ConsiderOnly(SendWorkMethods.FILE | SendWorkMethods.FTP | SendWorkMethods.MAIL);
        }

        #region ICronConfControl Membres

        public void LoadFromString(string XML)
        {
            // A null result gives a default object with every store selected. Otherwise the
            // control shows the saved store list.
            _OptionGarant = SerializableXml<CronArgsGarant>.LoadFromXML(XML);
            if (_OptionGarant == null)
            {
                _OptionGarant = new CronArgsGarant();
                avMultiMag1.SelectTousMagasin();

            }
            else
                avMultiMag1.IncludeListMags(_OptionGarant.AdherentSync.Magasins);

            vSynchronisationstock.Checked = _OptionGarant.SynchroTotal;
            // Chargement de la partie file transfert
            switch (_OptionGarant.URL.Protocol)
            {
                // "ftp" and "pftp" both select FTP mode. "email" and any protocol not listed fall
                // to mail mode. For example, a stored protocol of "http" loads the form in mail
                // mode with the stored address and subject.
                case "ftp":
                case "pftp":
                    sendWorkControl1.SelectedMethod = SendWorkMethods.FTP;
                    break;
                case "file":
                    sendWorkControl1.SelectedMethod = SendWorkMethods.FILE;
                    sendWorkControl1.FilePath = _OptionGarant.URL.Path;
                    break;
                case "email":
                default:
                    sendWorkControl1.SelectedMethod = SendWorkMethods.MAIL;
                    sendWorkControl1.EMail = _OptionGarant.EmailAddress;
                    sendWorkControl1.Subject = _OptionGarant.EmailSubject;
                    break;
            }
            // This runs after the switch for every protocol, so it is the only place FTP mode gets
            // its connection details.
            sendWorkControl1.URLAddress = _OptionGarant.URL;

            vAdresse.Text = _OptionGarant.AdherentSync.URL;
            vLogin.Text = _OptionGarant.AdherentSync.UserName;
            vPW.Text = _OptionGarant.AdherentSync.Password;
            vCode_ad.Text = _OptionGarant.AdherentSync.Code_Adherent;

            avReferencier.Choix = _OptionGarant.AdherentSync.No_Param_Referencier;
            vCaisse.ValueInt = _OptionGarant.AdherentSync.Caisse;
            avReglement.ChoixNo = _OptionGarant.AdherentSync.No_Reglement;
            avVendeur.ChoixNo = _OptionGarant.AdherentSync.No_Vendeur;
            avRFS.ChoixNo = _OptionGarant.AdherentSync.No_Port;

            vImpRef.Checked = _OptionGarant.AdherentSync.ImportationRef;
            vCdeFour.Checked = _OptionGarant.AdherentSync.ExportationCde;


        }

        public void PostData(string NoProfil)
        {
            // Ancien systeme utilisait cet appel, mais ce n'est plus utilisé
        }

        public string SaveToString()
        {
            // Each check only sets this flag, so all the checks run and every invalid field is
            // marked in one pass instead of stopping at the first failure.
            bool error = false;
            // Sauvegarde des valeurs saisies
            if (_VCtrlHotSpot1 != null)
            {
                _VCtrlHotSpot1.Close();               
            }
            _VCtrlHotSpot1 = null;

            if (_VCtrlHotSpot2 != null)
            {
                _VCtrlHotSpot2.Close();                
            }
            _VCtrlHotSpot2 = null;

            // VALIDATIONS
            if (!avReferencier.CheckMustExist(true)) error = true;
            // CheckMustExist(true) is called on each of the four lookup fields. Any one of them
            // returning false fails the save.
            if (!avReglement.CheckMustExist(true)) error = true;
            if (!avRFS.CheckMustExist(true)) error = true;
            if (!avVendeur.CheckMustExist(true)) error = true;

            // Each required text field that is empty gets a new VCtrlHotSpot attached to it. These
            // instances are not stored in the hot-spot fields.
            if (vAdresse.Text == "")
            {
                error = true;
                new VCtrlHotSpot(vAdresse, 150994945);                
            }
            if (vLogin.Text == "")
            {
                error = true;
                new VCtrlHotSpot(vLogin, 150994945);                
            }
            if (vPW.Text == "")
            {
                error = true;
                new VCtrlHotSpot(vPW, 150994945);                
            }
            if (vCode_ad.Text == "")
            {
                error = true;
                new VCtrlHotSpot(vCode_ad, 150994945);                
            }

            // An empty string tells the caller the save failed. _OptionGarant is left unchanged,
            // because nothing is written to it before this point.
            if (error) return "";


            // Sauvegarde de la partie d'envoi de fichier
            switch (sendWorkControl1.SelectedMethod)
            {
                // FILE and MAIL only change the protocol and their own fields on the existing URL
                // object, so its other parts are kept. FTP replaces the whole URL with the
                // control's.
                case SendWorkMethods.FILE:
                    _OptionGarant.URL.Protocol = "file";
                    _OptionGarant.URL.Path = sendWorkControl1.FilePath;
                    break;
                case SendWorkMethods.FTP:
                    _OptionGarant.URL = sendWorkControl1.URLAddress;
                    break;
                case SendWorkMethods.MAIL:
                    _OptionGarant.URL.Protocol = "email";
                    _OptionGarant.EmailAddress = sendWorkControl1.EMail;
                    _OptionGarant.EmailSubject = sendWorkControl1.Subject;
                    break;
            }
   

            // Enregistrement des valeurs saisies
            _OptionGarant.SynchroTotal = vSynchronisationstock.Checked;
            // The store selection is read from avMultiMag1 on every save, including when
            // LoadFromString selected all stores by default.
            _OptionGarant.AdherentSync.Magasins = avMultiMag1.GetListMags();
            _OptionGarant.AdherentSync.URL = vAdresse.Text;
            _OptionGarant.AdherentSync.UserName = vLogin.Text;
            _OptionGarant.AdherentSync.Password = vPW.Text;
            _OptionGarant.AdherentSync.Code_Adherent = vCode_ad.Text;

            // Lookup and numeric fields are written back into the same AdherentSync members that
            // LoadFromString read, so a load followed by a save gives back the same values.
            _OptionGarant.AdherentSync.No_Param_Referencier = avReferencier.Choix;
            _OptionGarant.AdherentSync.Caisse = vCaisse.ValueInt;
            _OptionGarant.AdherentSync.No_Reglement = avReglement.ChoixNo ;
            _OptionGarant.AdherentSync.No_Vendeur = avVendeur.ChoixNo;
            _OptionGarant.AdherentSync.No_Port = avRFS.ChoixNo;

            _OptionGarant.AdherentSync.ImportationRef = vImpRef.Checked;
            _OptionGarant.AdherentSync.ExportationCde= vCdeFour.Checked;

            // Conversion de l'objet en XML
            return _OptionGarant.ToXml();
        }
        #endregion

        

        #region Code généré par le Concepteur de composants
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here. The base class then releases the
            // control itself.
            if (disposing && ((components != null)))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.browseColumnHeader2 = new Browse.BrowseColumnHeader();
            this.browseColumnHeader1 = new Browse.BrowseColumnHeader();
            this.vPanel1 = new MelnoBex.VPanel();
            this.vImpRef = new MelnoBex.VCheckBox();
            this.vCdeFour = new MelnoBex.VCheckBox();
            this.vLabel11 = new MelnoBex.VLabel();
            this.avRFS = new AvTextBox.AvRechFile();
            this.avVendeur = new AvTextBox.AvRechFile();
            this.vLabel10 = new MelnoBex.VLabel();
            this.avReglement = new AvTextBox.AvRechFile();
            this.vLabel9 = new MelnoBex.VLabel();
            this.vLabel8 = new MelnoBex.VLabel();
            this.vCaisse = new MelnoBex.VNumericUpDown();
            this.avReferencier = new AvTextBox.AvRechFile();
            this.vLabel5 = new MelnoBex.VLabel();
            this.vCode_ad = new MelnoBex.VTextBox();
            this.vLabel4 = new MelnoBex.VLabel();
            this.vPW = new MelnoBex.VTextBox();
            this.vLabel3 = new MelnoBex.VLabel();
            this.vLogin = new MelnoBex.VTextBox();
            this.vLabel1 = new MelnoBex.VLabel();
            this.vAdresse = new MelnoBex.VTextBox();
            this.vLabel7 = new MelnoBex.VLabel();
            this.vSynchronisationstock = new MelnoBex.VCheckBox();
            this.vLabel2 = new MelnoBex.VLabel();
            this.avMultiMag1 = new AvControl.AvMultiMag();
            this.sendWorkControl1 = new ElneVel.LocalControls.SendWorkControl();
            this.browseColumnHeader3 = new Browse.BrowseColumnHeader();
            this.browseColumnHeader4 = new Browse.BrowseColumnHeader();
            this.vTooltip1 = new MelnoBex.VTooltip();
            this.vPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // browseColumnHeader2
            // 
            this.browseColumnHeader2.AutoGt = true;
            this.browseColumnHeader2.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseColumnHeader2.ColForeColor = System.Drawing.Color.Black;
            this.browseColumnHeader2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseColumnHeader2.ForeColor = System.Drawing.SystemColors.ControlText;
            this.browseColumnHeader2.IconPackImg = null;
            this.browseColumnHeader2.ImageIndex = 0;
            this.browseColumnHeader2.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.browseColumnHeader2.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseColumnHeader2.Width = 90;
            // 
            // browseColumnHeader1
            // 
            this.browseColumnHeader1.AutoGt = true;
            this.browseColumnHeader1.AutoTrie = false;
            this.browseColumnHeader1.ChampSQL = "\'\'";
            this.browseColumnHeader1.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseColumnHeader1.ColForeColor = System.Drawing.Color.Black;
            this.browseColumnHeader1.ColonneEdit = true;
            this.browseColumnHeader1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseColumnHeader1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.browseColumnHeader1.FormatChamp = RepCommon.ColumnCasing.UPPER_CASE;
            this.browseColumnHeader1.IconPackImg = null;
            this.browseColumnHeader1.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.browseColumnHeader1.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseColumnHeader1.Width = 120;
            // 
            // vPanel1
            // 
            this.vPanel1.BackColor = System.Drawing.SystemColors.Control;
            this.vPanel1.Controls.Add(this.vImpRef);
            this.vPanel1.Controls.Add(this.vCdeFour);
            this.vPanel1.Controls.Add(this.vLabel11);
            this.vPanel1.Controls.Add(this.avRFS);
            this.vPanel1.Controls.Add(this.avVendeur);
            this.vPanel1.Controls.Add(this.vLabel10);
            this.vPanel1.Controls.Add(this.avReglement);
            this.vPanel1.Controls.Add(this.vLabel9);
            this.vPanel1.Controls.Add(this.vLabel8);
            this.vPanel1.Controls.Add(this.vCaisse);
            this.vPanel1.Controls.Add(this.avReferencier);
            this.vPanel1.Controls.Add(this.vLabel5);
            this.vPanel1.Controls.Add(this.vCode_ad);
            this.vPanel1.Controls.Add(this.vLabel4);
            this.vPanel1.Controls.Add(this.vPW);
            this.vPanel1.Controls.Add(this.vLabel3);
            this.vPanel1.Controls.Add(this.vLogin);
            this.vPanel1.Controls.Add(this.vLabel1);
            this.vPanel1.Controls.Add(this.vAdresse);
            this.vPanel1.Controls.Add(this.vLabel7);
            this.vPanel1.Controls.Add(this.vSynchronisationstock);
            this.vPanel1.Controls.Add(this.vLabel2);
            this.vPanel1.Controls.Add(this.avMultiMag1);
            this.vPanel1.Controls.Add(this.sendWorkControl1);
            this.vPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.vPanel1.Location = new System.Drawing.Point(0, 0);
            this.vPanel1.Name = "vPanel1";
            this.vPanel1.Padding = new System.Windows.Forms.Padding(5);
            this.vPanel1.Size = new System.Drawing.Size(723, 700);
            this.vPanel1.TabIndex = 2;
            this.vTooltip1.SetToolTip(this.vPanel1, "");
            // 
            // vImpRef
            // 
            this.vImpRef.AutoSize = true;
            this.vImpRef.BackColor = System.Drawing.SystemColors.Control;
            this.vImpRef.ImageFromIconPack = null;
            this.vImpRef.Location = new System.Drawing.Point(11, 319);
            this.vImpRef.Name = "vImpRef";
            this.vImpRef.Size = new System.Drawing.Size(151, 17);
            this.vImpRef.TabIndex = 50;
            this.vImpRef.Text = "Importation des références";
            this.vTooltip1.SetToolTip(this.vImpRef, "");
            this.vImpRef.UseVisualStyleBackColor = true;
            // 
            // vCdeFour
            // 
            this.vCdeFour.AutoSize = true;
            this.vCdeFour.BackColor = System.Drawing.SystemColors.Control;
            this.vCdeFour.ImageFromIconPack = null;
            this.vCdeFour.Location = new System.Drawing.Point(11, 286);
            this.vCdeFour.Name = "vCdeFour";
            this.vCdeFour.Size = new System.Drawing.Size(218, 17);
            this.vCdeFour.TabIndex = 49;
            this.vCdeFour.Text = "Exportation des références commandées";
            this.vTooltip1.SetToolTip(this.vCdeFour, "");
            this.vCdeFour.UseVisualStyleBackColor = true;
            // 
            // vLabel11
            // 
            this.vLabel11.BackColor = System.Drawing.SystemColors.Control;
            this.vLabel11.ForeColor = System.Drawing.SystemColors.WindowText;
            this.vLabel11.Location = new System.Drawing.Point(8, 248);
            this.vLabel11.Name = "vLabel11";
            this.vLabel11.Size = new System.Drawing.Size(126, 21);
            this.vLabel11.TabIndex = 48;
            this.vLabel11.Text = "RFS de frais de port";
            this.vLabel11.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vTooltip1.SetToolTip(this.vLabel11, "");
            // 
            // avRFS
            // 
            this.avRFS.BackColor = System.Drawing.SystemColors.Control;
            this.avRFS.FormSize = new System.Drawing.Size(0, 0);
            this.avRFS.IgnoreRef = "";
            this.avRFS.Location = new System.Drawing.Point(153, 248);
            this.avRFS.Name = "avRFS";
            this.avRFS.Size = new System.Drawing.Size(162, 21);
            this.avRFS.TabIndex = 47;
            this.avRFS.TableToUse = AvTextBox.AvRechFile.table.filecondition;
            this.vTooltip1.SetToolTip(this.avRFS, "");
            // 
            // avVendeur
            // 
            this.avVendeur.BackColor = System.Drawing.SystemColors.Control;
            this.avVendeur.FormSize = new System.Drawing.Size(0, 0);
            this.avVendeur.IgnoreRef = "";
            this.avVendeur.Location = new System.Drawing.Point(153, 221);
            this.avVendeur.Name = "avVendeur";
            this.avVendeur.Size = new System.Drawing.Size(162, 21);
            this.avVendeur.TabIndex = 46;
            this.avVendeur.TableToUse = AvTextBox.AvRechFile.table.Vendeur;
            this.vTooltip1.SetToolTip(this.avVendeur, "");
            // 
            // vLabel10
            // 
            this.vLabel10.BackColor = System.Drawing.SystemColors.Control;
            this.vLabel10.ForeColor = System.Drawing.SystemColors.WindowText;
            this.vLabel10.Location = new System.Drawing.Point(8, 221);
            this.vLabel10.Name = "vLabel10";
            this.vLabel10.Size = new System.Drawing.Size(126, 21);
            this.vLabel10.TabIndex = 45;
            this.vLabel10.Text = "Vendeur";
            this.vLabel10.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vTooltip1.SetToolTip(this.vLabel10, "");
            // 
            // avReglement
            // 
            this.avReglement.BackColor = System.Drawing.SystemColors.Control;
            this.avReglement.FormSize = new System.Drawing.Size(0, 0);
            this.avReglement.IgnoreRef = "";
            this.avReglement.Location = new System.Drawing.Point(153, 194);
            this.avReglement.Name = "avReglement";
            this.avReglement.Size = new System.Drawing.Size(162, 21);
            this.avReglement.TabIndex = 44;
            this.avReglement.TableToUse = AvTextBox.AvRechFile.table.ModeReglement;
            this.vTooltip1.SetToolTip(this.avReglement, "");
            // 
            // vLabel9
            // 
            this.vLabel9.BackColor = System.Drawing.SystemColors.Control;
            this.vLabel9.ForeColor = System.Drawing.SystemColors.WindowText;
            this.vLabel9.Location = new System.Drawing.Point(8, 194);
            this.vLabel9.Name = "vLabel9";
            this.vLabel9.Size = new System.Drawing.Size(126, 21);
            this.vLabel9.TabIndex = 43;
            this.vLabel9.Text = "Mode de règlement";
            this.vLabel9.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vTooltip1.SetToolTip(this.vLabel9, "");
            // 
            // vLabel8
            // 
            this.vLabel8.BackColor = System.Drawing.SystemColors.Control;
            this.vLabel8.ForeColor = System.Drawing.SystemColors.WindowText;
            this.vLabel8.Location = new System.Drawing.Point(8, 167);
            this.vLabel8.Name = "vLabel8";
            this.vLabel8.Size = new System.Drawing.Size(126, 21);
            this.vLabel8.TabIndex = 42;
            this.vLabel8.Text = "Numéro de caisse";
            this.vLabel8.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vTooltip1.SetToolTip(this.vLabel8, "");
            // 
            // vCaisse
            // 
            this.vCaisse.BackColor = System.Drawing.SystemColors.Window;
            this.vCaisse.ForeColor = System.Drawing.SystemColors.WindowText;
            this.vCaisse.Location = new System.Drawing.Point(153, 167);
            this.vCaisse.Name = "vCaisse";
            this.vCaisse.Size = new System.Drawing.Size(162, 21);
            this.vCaisse.TabIndex = 41;
            this.vTooltip1.SetToolTip(this.vCaisse, "");
            // 
            // avReferencier
            // 
            this.avReferencier.BackColor = System.Drawing.SystemColors.Control;
            this.avReferencier.FormSize = new System.Drawing.Size(0, 0);
            this.avReferencier.IgnoreRef = "";
            this.avReferencier.Location = new System.Drawing.Point(153, 140);
            this.avReferencier.Name = "avReferencier";
            this.avReferencier.Size = new System.Drawing.Size(162, 21);
            this.avReferencier.TabIndex = 39;
            this.avReferencier.TableToUse = AvTextBox.AvRechFile.table.param_referencier;
            this.vTooltip1.SetToolTip(this.avReferencier, "");
            // 
            // vLabel5
            // 
            this.vLabel5.BackColor = System.Drawing.SystemColors.Control;
            this.vLabel5.ForeColor = System.Drawing.SystemColors.WindowText;
            this.vLabel5.Location = new System.Drawing.Point(8, 140);
            this.vLabel5.Name = "vLabel5";
            this.vLabel5.Size = new System.Drawing.Size(126, 21);
            this.vLabel5.TabIndex = 38;
            this.vLabel5.Text = "Référencier";
            this.vLabel5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vTooltip1.SetToolTip(this.vLabel5, "");
            // 
            // vCode_ad
            // 
            this.vCode_ad.ForceColor = false;
            this.vCode_ad.Location = new System.Drawing.Point(153, 114);
            this.vCode_ad.MaxLength = 3600;
            this.vCode_ad.Name = "vCode_ad";
            this.vCode_ad.Size = new System.Drawing.Size(162, 20);
            this.vCode_ad.SupportTransparency = false;
            this.vCode_ad.TabIndex = 37;
            this.vCode_ad.TextInterieur = "";
            this.vTooltip1.SetToolTip(this.vCode_ad, "");
            // 
            // vLabel4
            // 
            this.vLabel4.AutoSize = true;
            this.vLabel4.BackColor = System.Drawing.SystemColors.Control;
            this.vLabel4.ForeColor = System.Drawing.SystemColors.WindowText;
            this.vLabel4.Location = new System.Drawing.Point(8, 117);
            this.vLabel4.Name = "vLabel4";
            this.vLabel4.Size = new System.Drawing.Size(77, 13);
            this.vLabel4.TabIndex = 36;
            this.vLabel4.Text = "Code adhérent";
            this.vLabel4.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.vTooltip1.SetToolTip(this.vLabel4, "");
            // 
            // vPW
            // 
            this.vPW.ForceColor = false;
            this.vPW.Location = new System.Drawing.Point(153, 88);
            this.vPW.MaxLength = 3600;
            this.vPW.Name = "vPW";
            this.vPW.Size = new System.Drawing.Size(162, 20);
            this.vPW.SupportTransparency = false;
            this.vPW.TabIndex = 35;
            this.vPW.TextInterieur = "";
            this.vTooltip1.SetToolTip(this.vPW, "");
            // 
            // vLabel3
            // 
            this.vLabel3.AutoSize = true;
            this.vLabel3.BackColor = System.Drawing.SystemColors.Control;
            this.vLabel3.ForeColor = System.Drawing.SystemColors.WindowText;
            this.vLabel3.Location = new System.Drawing.Point(8, 91);
            this.vLabel3.Name = "vLabel3";
            this.vLabel3.Size = new System.Drawing.Size(71, 13);
            this.vLabel3.TabIndex = 34;
            this.vLabel3.Text = "Mot de passe";
            this.vLabel3.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.vTooltip1.SetToolTip(this.vLabel3, "");
            // 
            // vLogin
            // 
            this.vLogin.ForceColor = false;
            this.vLogin.Location = new System.Drawing.Point(153, 62);
            this.vLogin.MaxLength = 3600;
            this.vLogin.Name = "vLogin";
            this.vLogin.Size = new System.Drawing.Size(162, 20);
            this.vLogin.SupportTransparency = false;
            this.vLogin.TabIndex = 33;
            this.vLogin.TextInterieur = "";
            this.vTooltip1.SetToolTip(this.vLogin, "");
            // 
            // vLabel1
            // 
            this.vLabel1.AutoSize = true;
            this.vLabel1.BackColor = System.Drawing.SystemColors.Control;
            this.vLabel1.ForeColor = System.Drawing.SystemColors.WindowText;
            this.vLabel1.Location = new System.Drawing.Point(8, 65);
            this.vLabel1.Name = "vLabel1";
            this.vLabel1.Size = new System.Drawing.Size(91, 13);
            this.vLabel1.TabIndex = 32;
            this.vLabel1.Text = "Utilisateur général";
            this.vLabel1.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.vTooltip1.SetToolTip(this.vLabel1, "");
            // 
            // vAdresse
            // 
            this.vAdresse.ForceColor = false;
            this.vAdresse.Location = new System.Drawing.Point(153, 36);
            this.vAdresse.MaxLength = 3600;
            this.vAdresse.Name = "vAdresse";
            this.vAdresse.Size = new System.Drawing.Size(162, 20);
            this.vAdresse.SupportTransparency = false;
            this.vAdresse.TabIndex = 31;
            this.vAdresse.TextInterieur = "";
            this.vTooltip1.SetToolTip(this.vAdresse, "");
            // 
            // vLabel7
            // 
            this.vLabel7.AutoSize = true;
            this.vLabel7.BackColor = System.Drawing.SystemColors.Control;
            this.vLabel7.ForeColor = System.Drawing.SystemColors.WindowText;
            this.vLabel7.Location = new System.Drawing.Point(8, 39);
            this.vLabel7.Name = "vLabel7";
            this.vLabel7.Size = new System.Drawing.Size(98, 13);
            this.vLabel7.TabIndex = 30;
            this.vLabel7.Text = "Adresse du serveur";
            this.vLabel7.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.vTooltip1.SetToolTip(this.vLabel7, "");
            // 
            // vSynchronisationstock
            // 
            this.vSynchronisationstock.AutoSize = true;
            this.vSynchronisationstock.BackColor = System.Drawing.SystemColors.Control;
            this.vSynchronisationstock.ImageFromIconPack = null;
            this.vSynchronisationstock.Location = new System.Drawing.Point(5, 8);
            this.vSynchronisationstock.Name = "vSynchronisationstock";
            this.vSynchronisationstock.Size = new System.Drawing.Size(168, 17);
            this.vSynchronisationstock.TabIndex = 15;
            this.vSynchronisationstock.Text = "Synchronisation totale du stock";
            this.vTooltip1.SetToolTip(this.vSynchronisationstock, "");
            this.vSynchronisationstock.UseVisualStyleBackColor = true;
            // 
            // vLabel2
            // 
            this.vLabel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.vLabel2.Location = new System.Drawing.Point(5, 487);
            this.vLabel2.Name = "vLabel2";
            this.vLabel2.Size = new System.Drawing.Size(713, 26);
            this.vLabel2.TabIndex = 28;
            this.vLabel2.Text = "Magasins à traiter";
            this.vLabel2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vTooltip1.SetToolTip(this.vLabel2, "");
            // 
            // avMultiMag1
            // 
            this.avMultiMag1.BackColor = System.Drawing.SystemColors.Control;
            this.avMultiMag1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.avMultiMag1.LiaisonFiltre = null;
            this.avMultiMag1.Location = new System.Drawing.Point(5, 513);
            this.avMultiMag1.Name = "avMultiMag1";
            this.avMultiMag1.Size = new System.Drawing.Size(713, 182);
            this.avMultiMag1.TabIndex = 29;
            this.vTooltip1.SetToolTip(this.avMultiMag1, "");
            // 
            // sendWorkControl1
            // 
            this.sendWorkControl1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.sendWorkControl1.AutoName = true;
            this.sendWorkControl1.BackColor = System.Drawing.SystemColors.Control;
            this.sendWorkControl1.Destinataires = "";
            this.sendWorkControl1.EMail = "";
            this.sendWorkControl1.Filename = "Automatique";
            this.sendWorkControl1.FilePath = "";
            this.sendWorkControl1.ForceEtatCompression = false;
            this.sendWorkControl1.Location = new System.Drawing.Point(325, 0);
            this.sendWorkControl1.MinimumSize = new System.Drawing.Size(398, 649);
            this.sendWorkControl1.Name = "sendWorkControl1";
            this.sendWorkControl1.SaisieFilename = false;
            this.sendWorkControl1.SelectedMethod = RepGestionBase.Utilitaire.TacheCron.SendWorkMethods.FTP;
            this.sendWorkControl1.Size = new System.Drawing.Size(398, 649);
            this.sendWorkControl1.Subject = "";
            this.sendWorkControl1.TabIndex = 27;
            this.vTooltip1.SetToolTip(this.sendWorkControl1, "");
            // 
            // browseColumnHeader3
            // 
            this.browseColumnHeader3.AutoGt = true;
            this.browseColumnHeader3.ChampSQL = "t.Nom";
            this.browseColumnHeader3.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseColumnHeader3.ColForeColor = System.Drawing.Color.Black;
            this.browseColumnHeader3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseColumnHeader3.ForeColor = System.Drawing.SystemColors.ControlText;
            this.browseColumnHeader3.IconPackImg = null;
            this.browseColumnHeader3.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.browseColumnHeader3.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseColumnHeader3.Width = 134;
            // 
            // browseColumnHeader4
            // 
            this.browseColumnHeader4.AutoGt = true;
            this.browseColumnHeader4.ChampSQL = "\'\'";
            this.browseColumnHeader4.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseColumnHeader4.ColForeColor = System.Drawing.Color.Black;
            this.browseColumnHeader4.ColonneEdit = true;
            this.browseColumnHeader4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseColumnHeader4.ForeColor = System.Drawing.SystemColors.ControlText;
            this.browseColumnHeader4.FormatChamp = RepCommon.ColumnCasing.UPPER_CASE;
            this.browseColumnHeader4.IconPackImg = null;
            this.browseColumnHeader4.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.browseColumnHeader4.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseColumnHeader4.Width = 146;
            // 
            // vTooltip1
            // 
            this.vTooltip1.AutoPopDelay = 5000;
            this.vTooltip1.ToolTipTitle = "";
            this.vTooltip1.UseAnimation = true;
            // 
            // ArgsGarant
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.vPanel1);
            this.Name = "ArgsGarant";
            this.Size = new System.Drawing.Size(723, 700);
            this.vTooltip1.SetToolTip(this, "");
            this.vPanel1.ResumeLayout(false);
            this.vPanel1.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
