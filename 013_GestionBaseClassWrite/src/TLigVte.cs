using System;
using System.Collections.Generic;
using System.Text;
using RepGestionSQL;
using RepCommon;
using TemplateObjet;
using RepGestionBase.Replication;
using System.Collections;
using torbeZo;
using Filters;
using RepGestionBase;
using System.Globalization;
using System.Data;
using RepGestionBase.Utilitaire;
using RepGestionBase.Utilitaire.MessageLog;
using TemplateObjet.ParamsControl;

namespace GestionBase.ClassWrite {
    public partial class TLigVte : TClassWrite {
        #region Attributs Principaux

        /// <summary>
        /// Bit field behind VenteInternet, Annulation and DebitEnAttente; each of those setters
        /// changes only its own bit and marks the object modified only when that bit actually
        /// changes. _AnnulationDebit writes the whole value back to the ligvte "flag" column.
        /// </summary>
        internal int _C_Flag = 0;        
        /// <summary>
        /// Backing store of MAJ, kept as the int value of OpMaj so it can be compared and written
        /// directly.
        /// </summary>
        internal int _C_MAJ = 0;

        /// <summary>
        /// Given through OptionMaj; TailleDecimal is the rounding precision InstructionWrite passes
        /// to Calcule_Remise_Article, and MajAuto and Negatif are copied onto every detail line
        /// there.
        /// </summary>
        private TOptionMaj _OptionMaj = null;
        /// <summary>
        /// Store, till, date and profile of the header; InstructionWrite copies it onto the
        /// snapshot before reversing it, and SetProfil changes its profile in place.
        /// </summary>
        private TInfoEntete _InfoEntete = null;

        /// <summary>
        /// Decided in InstructionWrite from the card state; _AnnulationDebit only reverses card
        /// counters when this is true on the snapshot and sets it back to false afterwards.
        /// </summary>
        internal bool _C_MajCarte = false;

        /// <summary>
        /// Points this line adds to the card; the floating part is kept separately in
        /// _CartePointFlottant, and SetNPoint decides which of the two receives a positive value.
        /// </summary>
        internal int _C_N_Point = 0;
        /// <summary>
        /// Passage, article and sales counters below are deltas sent to the card through
        /// InstMajCarte; CalCulCarte often sets them to the negated card totals so the card
        /// restarts from the remainder.
        /// </summary>
        internal int _C_N_Passage = 0;
        internal int _C_N_Article = 0;

        internal decimal _C_Vente = 0;
        /// <summary>
        /// Gift amount delta for the card; CalCulCarte sets it to the negated card amount once a
        /// tier is reached, or to the accumulated gift discount while below a tier.
        /// </summary>
        internal decimal _C_MontantCadeaux = 0;

        /// <summary>
        /// Gift points of the reached fidelity tier times its repeat multiple, set by CalCulCarte
        /// only when the card option has Cadeau; cleared by CompteurAZero.
        /// </summary>
        public int FPoint = 0;
        public bool Cadeaux = false;
        /// <summary>
        /// When true, Calcule_Remise_Article does not add RemiseAuto on top of the spread discount,
        /// while CalCulCarte and CalculArticle subtract RemiseAuto from the net price they use.
        /// </summary>
        private bool _Promo = false;

        /// <summary>
        /// Set by ControlRemise when a discount had to be capped at a debit amount of zero or less,
        /// and cleared whenever the discount is left unchanged.
        /// </summary>
        public bool FlagReset = false;

        /// <summary>
        /// Key of the row; SetNoReturns fills it, SetCarte only flags ModificationDebit once it is
        /// non-empty, and the Gains branch of CalCulCarte only applies a gain while it is empty or
        /// the debit is pending.
        /// </summary>
        internal string _I_No_LigVte = "";
        internal string _C_No_EntVte = "";
        internal string _C_No_Vendeur = "";
        /// <summary>
        /// "%nil%" is the value stored when no card is attached; SetCarte and the No_Carte setter
        /// both fall back to it.
        /// </summary>
        internal string _C_No_Carte = "%nil%";
        internal string _C_Libelle = "";

        /// <summary>
        /// Debit number kept as text; the log builders convert it to Int64 and ignore any
        /// conversion failure.
        /// </summary>
        internal string _C_N_Debit = "";

        /// <summary>
        /// Set through ModificationDebit; when true, InstructionWrite first reverses the snapshot
        /// and quarantines issued vouchers, and ReturnCalCulBonus allows card bonuses to be
        /// recalculated.
        /// </summary>
        private bool _ModificationDebit = false;

        internal string _C_Code_Postal = "%nil%";

        /// <summary>
        /// Payment lines; the factories move the EnCours payment to the front and sort them with
        /// sortMode after loading.
        /// </summary>
        internal TModRegs _ModRegs = new TModRegs();
        /// <summary>
        /// Detail lines; ReGroupement, Calcule_Remise_Article and the card methods all walk this
        /// collection and skip quarantined entries.
        /// </summary>
        internal TDetVtes _DetVtes = new TDetVtes();
        internal TLigVteCdeClis _LigVteCdeClis = new TLigVteCdeClis();
        
        [NonWrited]
        internal TCartePointFlottant _CartePointFlottant = new TCartePointFlottant();

        [NonWrited,NonReaded]
        TLigVte _LigVteAvant = null;

        [NonReaded]
        internal TBons _Bons = new TBons();

        [NonWrited]
        internal LVendeur _Vendeur = new LVendeur();

        [NonWrited]
        internal LCarte _Carte = new LCarte();

        /// <summary>
        /// True as soon as a payment or detail removal has been logged by SuppressionReglement or
        /// SuppressionDetVte.
        /// </summary>
        public bool IsLigSupp { get { return (_ListSuppRegLog.Count != 0 || _ListSuppDetLog.Count != 0); } }
        public TLigVteCdeClis LigVteCdeClis { get { return _LigVteCdeClis; } }
        public TLigVte LigVteAvant { get { return _LigVteAvant; } }
        public TOptionMaj OptionMaj { get { return _OptionMaj; } }
        public TInfoEntete InfoEntete { get { return _InfoEntete; } }

        /// <summary>
        /// Next edit group number, computed by AddGroupeEdit from the detail lines.
        /// </summary>
        private byte _GroupeEdit = 0;

        #endregion
        #region Create
        /// <summary>
        /// Orders payments by Rg descending, for example amounts 10, 50 and 30 give 50, 30, 10.
        /// </summary>
        private class sortMode : IComparer {
            public int Compare(Object x,Object y) {
                TModReg xMode = (TModReg)x;
                TModReg yMode = (TModReg)y;
                // Negating the comparison reverses the natural ascending order of Rg.
                return -xMode.Rg.CompareTo(yMode.Rg);
            }
        }

        /// <summary>
        /// Instances come only from the static factories, which also take the snapshot.
        /// </summary>
        private TLigVte() { }

        /// <summary>
        /// Retourne un TLigVte initialisé à partir des informations de la base de données.
        /// </summary>
        /// <param name="No_LigVte">Clé primaire de la ligne de vente</param>
        /// <returns>Un TLigVte initialisé</returns>
        public static TLigVte CreateOnLigVte(string No_LigVte,string No_Pays,TInfoEntete InfoEntete,TOptionMaj OptionMaj,ContexteMetier ContexteMetier) {
            // The object is created outside the reader so it survives after the callback returns.
            TLigVte tmp = new TLigVte(InfoEntete, OptionMaj);
            // Reading, voucher loading and the internal card recalculation all run in this one
            // callback and share the same Source reader.
            ContexteMetier.SQLReader(delegate(SQLDirectReader Source) {
                tmp.Traitment = Source;
                
                // The tax-group reference country and sale date are set on both reference paths,
                // through the sub-family and through the model, before Read runs.
                tmp.DetVtes.DonneeDeRef.Sous_Famille.Groupe_Taxe.Pays_Ref = No_Pays;
                tmp.DetVtes.DonneeDeRef.Sous_Famille.Groupe_Taxe.Date_Ref = InfoEntete.Date_Vte;
                
                tmp.DetVtes.DonneeDeRef.Critmod.Modele.Groupe_Taxe.Pays_Ref = No_Pays;
                tmp.DetVtes.DonneeDeRef.Critmod.Modele.Groupe_Taxe.Date_Ref = InfoEntete.Date_Vte;

                // Quotes in the key are doubled by _ProtegerSQL before the value is embedded in
                // the filter.
                string Filtre = "ligvte.no_ligvte = '" + _ProtegerSQL(No_LigVte) + "'";
                tmp.Read(Filtre);
                // Has to follow Read, because it collects its keys from the ModRegs that Read has
                // just filled.
                _LoadBonEmit(Filtre, tmp, Source);
                // Adds each live payment's amount back onto the value of its internal card, so the
                // in-memory balance includes what this row already took from it.
                tmp._ReCalculMaxCarteInterne();

                // The payment whose behaviour is EnCours is moved to the head of the list before
                // sorting.
                TModReg ModRegRem = tmp.ModRegs.RechercherReg(ComportementReglement.EnCours);
                if (ModRegRem != null) {
                    tmp.ModRegs.Remove(ModRegRem);
                    tmp.ModRegs.Insert(0, ModRegRem);
                }
                tmp.ModRegs.Sort(new sortMode());
            });

            // Floating points and the external loyalty data are loaded after the reader callback
            // has finished.
            LCartes.AddPointFlottant(tmp.Carte,ContexteMetier);
            LCartes.LectureFidelisaApi(tmp.Carte, ContexteMetier);
            // The snapshot is taken last so it contains the vouchers, card data and recalculated
            // card values loaded above.
            tmp._LigVteAvant = (TLigVte)tmp.Clone();
            return tmp;
        }

        /// <summary>
        /// Same loading sequence as CreateOnLigVte, but selects the row by header key and debit
        /// number instead of by its own key.
        /// </summary>
        public static TLigVte CreateOnEntVte(string No_EntVte, long N_Debit, string No_Pays, TInfoEntete InfoEntete, TOptionMaj OptionMaj, ContexteMetier ContexteMetier) {
            TLigVte tmp = new TLigVte(InfoEntete, OptionMaj);
            ContexteMetier.SQLReader(delegate(SQLDirectReader Source) {
                tmp.Traitment = Source;

                tmp.DetVtes.DonneeDeRef.Sous_Famille.Groupe_Taxe.Pays_Ref = No_Pays;
                tmp.DetVtes.DonneeDeRef.Sous_Famille.Groupe_Taxe.Date_Ref = InfoEntete.Date_Vte;

                tmp.DetVtes.DonneeDeRef.Critmod.Modele.Groupe_Taxe.Pays_Ref = No_Pays;
                tmp.DetVtes.DonneeDeRef.Critmod.Modele.Groupe_Taxe.Date_Ref = InfoEntete.Date_Vte;
                // The numeric debit number is written as a quoted literal; only the header key
                // needs quote doubling.
                string Filtre = "ligvte.no_entvte = '" + _ProtegerSQL(No_EntVte) + "' and ligvte.n_debit = '" + N_Debit + "'";
                tmp.Read(Filtre);
                _LoadBonEmit(Filtre, tmp, Source);
                tmp._ReCalculMaxCarteInterne();

                TModReg ModRegRem = tmp.ModRegs.RechercherReg(ComportementReglement.EnCours);
                if (ModRegRem != null) {
                    tmp.ModRegs.Remove(ModRegRem);
                    tmp.ModRegs.Insert(0, ModRegRem);
                }
                tmp.ModRegs.Sort(new sortMode());
            });
            LCartes.AddPointFlottant(tmp.Carte, ContexteMetier);
            LCartes.LectureFidelisaApi(tmp.Carte, ContexteMetier);
            tmp._LigVteAvant = (TLigVte)tmp.Clone();
            return tmp;
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, for example
        /// O'Neil becomes O''Neil; a null value is returned as null.
        /// </summary>
        private static string _ProtegerSQL(string Valeur) {
            return Valeur == null ? Valeur : Valeur.Replace("'", "''");
        }

        /// <summary>
        /// Loads all vouchers of the row's payments in one query and attaches one voucher per
        /// payment through _BonEmit.
        /// </summary>
        private static void _LoadBonEmit(string Filtre, TLigVte LigVte, SQLDirectReader Source) {
            List<string> NoModRegs = new List<string>();

            foreach (TModReg ModReg in LigVte.ModRegs) {
                NoModRegs.Add(ModReg.No_Interne);
            }

            // With no payments, no query is sent and no payment gets a voucher.
            if (NoModRegs.Count > 0) {
                TBons Bons = TBons.CreateOnModReg(NoModRegs, Source);
                Dictionary<string, TBon> Varbons = new Dictionary<string, TBon>();

                // When several vouchers share a payment key, only the first one read is kept.
                foreach (TBon Bon in Bons) {
                    if (!Varbons.ContainsKey(Bon.No_ModReg)) {
                        Varbons.Add(Bon.No_ModReg, Bon);
                    }
                }

                foreach (TModReg ModReg in LigVte.ModRegs) {
                    if (Varbons.ContainsKey(ModReg.No_Interne)) {
                        ModReg._BonEmit = Varbons[ModReg.No_Interne];
                    }
                }
            }
        }

        /// <summary>
        /// Header data passed into the factories; all fields are readonly except No_Profil, which
        /// SetProfil can replace later.
        /// </summary>
        public class TInfoEntete {
            
            public readonly DateTime Date_Vte = DateTime.MinValue;
            public readonly string No_Magasin = "%nil%";
            public readonly int Caisse = -1;
            public readonly int Code_Magasin = -1;
            public string No_Profil = "";
            private TInfoEntete() { }
            /// <summary>
            /// The int overload below forwards here after converting the profile number to text.
            /// </summary>
            public TInfoEntete(DateTime Date_Vte, string No_Magasin, int Caisse, int Code_Magasin, string No_Profil) {
                this.Date_Vte = Date_Vte;
                this.No_Magasin = No_Magasin;
                this.Caisse = Caisse;
                this.Code_Magasin = Code_Magasin;
                this.No_Profil = No_Profil;
            }
            public TInfoEntete(DateTime Date_Vte, string No_Magasin, int Caisse, int Code_Magasin, int No_Profil)
                : this(Date_Vte, No_Magasin, Caisse, Code_Magasin, No_Profil.ToString()) { }
        }

        /// <summary>
        /// Write options passed into the factories and used by InstructionWrite and
        /// Calcule_Remise_Article.
        /// </summary>
        public class TOptionMaj {
            
            public DateTime DateRef = DateTime.MinValue;
            public bool MajAuto = false;
            public bool Negatif = false;
            public bool RBRemise = false;
            public int TailleDecimal = 2;
            private TOptionMaj() { }
            /// <summary>
            /// DateRef keeps only the date part, so the comparison with the sale date in
            /// Calcule_Remise_Article ignores the time of day.
            /// </summary>
            public TOptionMaj(bool MajAuto, bool Negatif, bool RBRemise, DateTime DateRef, int TailleDecimal) {
                this.MajAuto = MajAuto;
                this.Negatif = Negatif;
                this.RBRemise = RBRemise;
                this.DateRef = DateRef.Date;
                this.TailleDecimal = TailleDecimal;
            }
        }

        #endregion
        #region Set
        /// <summary>
        /// The vendor object is always replaced, but the row is marked modified only when the
        /// vendor key differs.
        /// </summary>
        public void SetVendeur(LVendeur Vendeur) {
            _Vendeur = Vendeur;
            if (No_Vendeur != _Vendeur.No_Interne) {
                No_Vendeur = _Vendeur.No_Interne;
                _Modifier = true;
            }
        }

        public void SetNoReturns(NoReturns NoReturns) {
            // Takes the ligvte key from the number provider; SetCarte and CalCulCarte treat a
            // non-empty key as an existing row.
            _I_No_LigVte = NoReturns.ReturnNo_Interne("ligvte");
        }

        /// <summary>
        /// A null card or one that was not read clears the key back to "%nil%"; in both directions
        /// an existing row, one with a key, switches to ModificationDebit so the earlier write is
        /// reversed.
        /// </summary>
        public void SetCarte(LCarte Carte) {
            _Carte = Carte;
            if (Carte != null && Carte.ReadOk()) {
                if (_C_No_Carte != Carte.No_Interne) {
                    _C_No_Carte = Carte.No_Interne;
                    _Modifier = true;
                    if (_I_No_LigVte != "") {
                        ModificationDebit = true;
                    }
                }
            } else if (_C_No_Carte != "%nil%") {
                _C_No_Carte = "%nil%";
                _Modifier = true;
                if (_I_No_LigVte != "") {
                    ModificationDebit = true;
                }
            }
        }
        /// <summary>
        /// Recomputes Remise on every detail line. The payment discount minus the card gift share
        /// is spread over live lines in proportion to their PVT, with the last line taking the
        /// rounding remainder; the card gift amounts are then added back per line when any line had
        /// one or the card is RBCarte.
        /// </summary>
        public void Calcule_Remise_Article(int Round, LCarte Carte) {
            TModRegs ModRegs = this.ModRegs;
            // The flag passed to RechercherRemise is true only when RBRemise is set and the
            // reference date is not after the sale date.
            decimal remise = ModRegs.RechercherRemise(OptionMaj.RBRemise && OptionMaj.DateRef.Date <= InfoEntete.Date_Vte.Date);
            decimal RemiseCadeauxAccord = 0;
            bool SansRemise = false;

            // First pass: sums the card gift share of every live line that counts for the card.
            if (Carte != null && Carte.ReadOk()) {
                foreach (TDetVte DetVte in DetVtes) {
                    if (DetVte.Quarantaine != TypeQuarantaine.Quarantaine && DetVte.OptionCarte == TDetVte.TOptionCarte.Oui) {
                        // With SansSolde, lines that are on sale or promo are left out; without it
                        // every card line counts.
                        if ((Carte.TypeCarte.OptionCarte.SansSolde && !DetVte.IsSoldeOrPromo) || !Carte.TypeCarte.OptionCarte.SansSolde) {
                            if (Carte.TypeCarte.OptionCarte.ActionCarte != TypeCarte.RBCarte) {
                                // Any line with a non-zero gift amount makes SansRemise true, so
                                // the second pass below runs.
                                SansRemise |= DetVte.MontantCadeaux != 0;
                                // TypeMC -1 means a fixed amount per unit, for example 3 units
                                // with MontantCadeaux 2 add 6; any other value indexes the card's
                                // selectors.
                                if (DetVte.TypeMC == -1) {
                                    RemiseCadeauxAccord += DetVte.QT_Vte * DetVte.MontantCadeaux;
                                } else {
                                    TSelecteur Select = Carte.TypeCarte.Selecteurs[DetVte.TypeMC];
                                    switch (Select.Type) {
                                        case TypeSelecteur.Pourcent:
                                            // Percent selector: PVT 80 with Donnee 10 adds 8
                                            // before the selector's rounding.
                                            RemiseCadeauxAccord += Select.GetArrondi.Round(DetVte.PVT * Select.Donnee / 100, Round);
                                            break;
                                        case TypeSelecteur.Unitaire:
                                            // Unit selector: the selector amount times the
                                            // quantity.
                                            RemiseCadeauxAccord += DetVte.QT_Vte * Select.Donnee;
                                            break;
                                    }
                                }
                            } else {
                                // For RBCarte lines the full PVT is summed as the base that is
                                // converted into a percentage just below.
                                SansRemise = true;
                                RemiseCadeauxAccord += DetVte.PVT;
                            }
                        }
                    }
                }
                if (SansRemise && Carte.TypeCarte.OptionCarte.ActionCarte == TypeCarte.RBCarte) {
                    // For rebate cards (RBCarte), the summed base is turned into the
                    // member's percentage. Example: base 200 with P_Rem 5 gives 10 before the
                    // card's rounding.
                    RemiseCadeauxAccord = Carte.TypeCarte.OptionCarte.Arrondi.Round(RemiseCadeauxAccord * Carte.P_Rem / 100, Round);
                }
            }
            // The card share is removed here so it is not spread proportionally; the SansRemise
            // pass puts it back on the lines that earned it.
            remise -= RemiseCadeauxAccord;

            // With nothing to spread, all spread discounts are cleared, but lines flagged Promo
            // keep their automatic discount.
            if (remise == 0) {
                foreach (TDetVte DetVte in DetVtes) {
                    DetVte.Remise = 0;
                    if (!DetVte.Promo) {
                        DetVte.RemiseAuto = 0;
                    }
                }
            } else {
                decimal RemiseMax = 0;
                decimal RemiseAuto = 0;

                List<TDetVte> ListDetVte = new List<TDetVte>();

                foreach (TDetVte DetVte in DetVtes) {
                    // Only live lines with a non-zero PVT share the discount; the others lose both
                    // their spread and automatic discounts.
                    if (DetVte.Quarantaine != TypeQuarantaine.Quarantaine && DetVte.PVT != 0) {
                        RemiseMax += DetVte.PVT;
                        RemiseAuto += DetVte.RemiseAuto;
                        ListDetVte.Add(DetVte);
                    } else {
                        DetVte.RemiseAuto = 0;
                        DetVte.Remise = 0;
                    }
                }

                // Automatic discounts already carried by the lines are taken out of the amount
                // still to spread.
                remise -= RemiseAuto;

                decimal Pourcent;
                // With no PVT to share, the ratio stays zero, so every line gets 0 and the last
                // line receives the whole remainder.
                if (RemiseMax != 0) {
                    Pourcent = remise / RemiseMax;
                } else {
                    Pourcent = 0;
                }

                decimal RemiseTotale = 0;
                foreach (TDetVte DetVte in ListDetVte) {
                    // The last line is detected by reference and receives remise minus what was
                    // already given, so the line amounts add up exactly; for example 10 over PVT
                    // 30 and 70 gives 3 and then 7.
                    if (DetVte != ListDetVte[ListDetVte.Count - 1]) {
                        DetVte.Remise = Math.Round(DetVte.PVT * Pourcent, Round);
                        RemiseTotale += DetVte.Remise;
                        // Without promo, the automatic discount is added on top of the spread
                        // share.
                        if (!_Promo) {
                            DetVte.Remise += DetVte.RemiseAuto;
                        }
                    } else {
                        DetVte.Remise = remise - RemiseTotale;
                        if (!_Promo) {
                            DetVte.Remise += DetVte.RemiseAuto;
                        }
                    }
                } 
            }


            // SansRemise can only be true after the card block above, so Carte is known to be set
            // here.
            if (SansRemise) {
                List<TDetVte> ListDetVte = new List<TDetVte>();

                foreach (TDetVte DetVte in DetVtes) {
                    if (DetVte.Quarantaine != TypeQuarantaine.Quarantaine && DetVte.OptionCarte == TDetVte.TOptionCarte.Oui) {
                        if ((Carte.TypeCarte.OptionCarte.SansSolde && !DetVte.IsSoldeOrPromo) || !Carte.TypeCarte.OptionCarte.SansSolde) {
                            ListDetVte.Add(DetVte);
                        }

                    }
                }

                // Non-RBCarte cards add each line's own gift amount, computed as in the first
                // pass.
                if (Carte.TypeCarte.OptionCarte.ActionCarte != TypeCarte.RBCarte) {
                    foreach (TDetVte DetVte in ListDetVte) {
                        if (DetVte.TypeMC == -1) {
                            DetVte.Remise += DetVte.QT_Vte * DetVte.MontantCadeaux;
                        } else {
                            TSelecteur Select = Carte.TypeCarte.Selecteurs[DetVte.TypeMC];
                            switch (Select.Type) {
                                case TypeSelecteur.Pourcent:
                                    DetVte.Remise += Select.GetArrondi.Round(DetVte.PVT * Select.Donnee / 100, Round);
                                    break;
                                case TypeSelecteur.Unitaire:
                                    // Here the unit selector amount is rounded with Math.Round,
                                    // while the first pass summed it unrounded.
                                    DetVte.Remise += Math.Round(DetVte.QT_Vte * Select.Donnee, Round);
                                    break;
                            }
                        }
                    }
                } else {
                    // RBCarte spreads P_Rem percent of each line's PVT, and the last line takes
                    // RemiseCadeauxAccord minus the running sum; for example P_Rem 5 on PVT 100
                    // and 100 with a total of 10 gives 5 and 5.
                    decimal _RemiseRot = 0;

                    foreach (TDetVte DetVte in ListDetVte) {
                        if (DetVte != ListDetVte[ListDetVte.Count - 1]) {
                            decimal Rem = Math.Round(DetVte.PVT * Carte.P_Rem / 100, Round);
                            DetVte.Remise += Rem;
                            _RemiseRot += Rem;
                        } else {
                            DetVte.Remise += RemiseCadeauxAccord - _RemiseRot;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lowers only the fixed points, leaving floating points as they are.
        /// </summary>
        public void SetSubPoint(int Point) {
            _C_N_Point -= Point;
        }

        /// <summary>
        /// Replaces the fixed points directly, without touching the floating part or the modified
        /// flag.
        /// </summary>
        public void SetPoint(int Point) {
            _C_N_Point = Point;
        }

        /// <summary>
        /// Zero clears both point stores. A positive value goes to the floating store when the card
        /// option marks points as floating, otherwise to the fixed store with floating cleared.
        /// Without a read card it goes to the fixed store and leaves floating unchanged, and a
        /// negative value always goes to the fixed store.
        /// </summary>
        public void SetNPoint(int Point,LCarte Carte) {
            if (Point == 0) {
                _C_N_Point = 0;
                _CartePointFlottant.Point = 0;
            } else if (Point > 0) {
                if (Carte != null && Carte.ReadOk() ) {
                    // The card option is read as a TPoint here.
                    if ((Carte.TypeCarte.OptionCarte as torbeZo.TPoint).PointFlottant) {
                        _CartePointFlottant.Point = Point;
                        _C_N_Point = 0;
                    } else {
                        _C_N_Point = Point;
                        _CartePointFlottant.Point = 0;
                    }
                } else {
                    _C_N_Point = Point;
                }
            } else if (Point < 0) {
                _C_N_Point = Point;
            }
        }
        #endregion
        #region Get
        /// <summary>
        /// Fixed plus floating points, with no deduction for points spent on lines.
        /// </summary>
        public int GetNPointP() { return _C_N_Point + _CartePointFlottant.Point; }
        #endregion
        #region Write
        public event EventHandler EvMessageSuppTPEAlert;
        public event EventHandler EvRefrechDetail;
        public event EventHandler EvRefrechReg;
        public event EventHandler EvRefrechHTML;
        public event EventHandler<TEventArgsReglement> EvModificationReglement;
        public event EventHandler<TEventArgsReglement> EvAddReglement;
        public event EventHandler<TEventArgsAddCode> EvAddCode;
        /// <summary>
        /// When true, InstructionWrite strips the "maj" field from this row's update instruction.
        /// </summary>
        public bool NoMAj = true;
        /// <summary>
        /// Ticket message set by CalCulCarte for the Message advantage; CalCulCarte empties it
        /// before computing the bonus.
        /// </summary>
        public string Message = "";
        /// <summary>
        /// Written only by InstructionWrite and _AnnulationDebit; a change marks the row modified.
        /// </summary>
        public bool MajCarte {
            get { return _C_MajCarte; }
            set {
                if (_C_MajCarte != value) {
                    _C_MajCarte = value;
                    _Modifier = true;
                }
            }
        }
        /// <summary>
        /// Fixed plus floating points minus the points spent on lines sold for points; for example
        /// 100 fixed, 20 floating and one line costing 30 give 90.
        /// </summary>
        public int N_Point {
            get {
                int Total = 0;
                foreach (TDetVte DetVte in DetVtes) {
                    if (DetVte.VenteEnPoint) {
                        Total += DetVte.PointCadeaux;
                    }
                }
                return _C_N_Point + _CartePointFlottant.Point - Total;
            }
        }
        public int N_Passage {
            get { return _C_N_Passage; }
            set {
                if (_C_N_Passage != value) {
                    _C_N_Passage = value;
                    _Modifier = true;
                }
            }
        }
        public int N_Article {
            get { return _C_N_Article; }
            set {
                if (_C_N_Article != value) {
                    _C_N_Article = value;
                    _Modifier = true;
                }
            }
        }

        public decimal Vente {
            get { return _C_Vente; }
            set {
                if (_C_Vente != value) {
                    _C_Vente = value;
                    _Modifier = true;
                }
            }
        }
        public decimal MontantCadeaux {
            get {
                return _C_MontantCadeaux;
            }
            set {
                if (_C_MontantCadeaux != value) {
                    _C_MontantCadeaux = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Setting true resets MAJ to Aucune on every detail line and on the row itself; setting
        /// false only clears the flag and restores nothing.
        /// </summary>
        public bool ModificationDebit {
            get {
                return _ModificationDebit;
            }
            set {
                _ModificationDebit = value;
                if (_ModificationDebit) {
                    foreach (TDetVte DetVte in _DetVtes) {
                        DetVte.MAJ = OpMaj.Aucune;
                    }
                    MAJ = OpMaj.Aucune;
                }
            }
        }

        public OpMaj MAJ {
            get { return (OpMaj)_C_MAJ; }
            set {
                if (_C_MAJ != (int)value) {
                    _C_MAJ = (int)value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this one does not mark the row modified.
        /// </summary>
        public string CodePostal {
            get {
                return _C_Code_Postal;
            }
            set {
                _C_Code_Postal = value;
            }
        }

        public TBons Bons { get { return _Bons; } }
        public LCarte Carte { get { return _Carte; } }
        public LVendeur Vendeur { get { return _Vendeur; } }

        /// <summary>
        /// Reads one bit of _C_Flag; the setter sets it with OR or clears it with AND NOT, and only
        /// on an actual change.
        /// </summary>
        public bool VenteInternet {
            get {
                return (_C_Flag & (int)Flag.VenteInternet) == (int)Flag.VenteInternet;
            }
            set {
                if (value != ((_C_Flag & (int)Flag.VenteInternet) == (int)Flag.VenteInternet)) {
                    if (value) {
                        _C_Flag = _C_Flag | (int)Flag.VenteInternet;
                    } else {
                        _C_Flag = _C_Flag & ~((int)Flag.VenteInternet);
                    }
                    _Modifier = true;
                }
            }
        }
        public bool Annulation {
            get {
                return (_C_Flag & (int)Flag.Annulation) == (int)Flag.Annulation;
            }
            set {
                if (value != ((_C_Flag & (int)Flag.Annulation) == (int)Flag.Annulation)) {
                    if (value) {
                        _C_Flag = _C_Flag | (int)Flag.Annulation;
                    } else {
                        _C_Flag = _C_Flag & ~((int)Flag.Annulation);
                    }
                    _Modifier = true;
                }
            }
        }
        public bool DebitEnAttente {
            get {
                return (_C_Flag & (int)Flag.DebitEnAttente) == (int)Flag.DebitEnAttente;
            }
            set {
                if (value != ((_C_Flag & (int)Flag.DebitEnAttente) == (int)Flag.DebitEnAttente)) {
                    if (value) {
                        _C_Flag = _C_Flag | (int)Flag.DebitEnAttente;
                    } else {
                        _C_Flag = _C_Flag & ~((int)Flag.DebitEnAttente);
                    }
                    _Modifier = true;
                }
            }
        }
        public string No_EntVte {
            get {
                return _C_No_EntVte;
            }
            set {
                if (_C_No_EntVte != value) {
                    _C_No_EntVte = value;
                    _Modifier = true;
                }
            }
        }
        public string No_Vendeur {
            get {
                return _C_No_Vendeur;
            }
            set {
                if (_C_No_Vendeur != value) {
                    _C_No_Vendeur = value;
                    _Modifier = true;
                }
            }
        }
        public string No_Carte {
            get {
                return _C_No_Carte;
            }
            set {
                // An empty key is stored as "%nil%", so "" and "%nil%" both mean no card.
                if (value == "") { value = "%nil%"; }
                if (_C_No_Carte != value) {
                    _C_No_Carte = value;
                    _Modifier = true;
                }
            }
        }
        public string Libelle {
            get {
                return _C_Libelle;
            }
            set {
                if (_C_Libelle != value) {
                    _C_Libelle = value;
                    _Modifier = true;
                }
            }
        }
        public string N_Debit {
            get {
                return _C_N_Debit;
            }
            set {
                if (_C_N_Debit != value) {
                    _C_N_Debit = value;
                    _Modifier = true;
                }
            }
        }
        public TModRegs ModRegs {
            get { return _ModRegs; }
        }
        public TDetVtes DetVtes {
            get { return _DetVtes; }
        }

        /// <summary>
        /// Propagates the value to every detail line under a lock on this object.
        /// </summary>
        public bool Promo {
            get { return _Promo; }
            set {
                lock (this) {
                    _Promo = value;
                    foreach (TDetVte DetVte in _DetVtes) {
                        DetVte.Promo = value;
                    }
                }
            }
        }


        /// <summary>
        /// Builds every instruction needed to persist the row. The order matters: regrouping and
        /// discounts first, then the reversal of the snapshot when editing, the card decision, the
        /// base write, internal card updates, links, card and client updates, floating points, the
        /// log message and return vouchers.
        /// </summary>
        public override Instructions InstructionWrite() {
            // Merging identical lines before Calcule_Remise_Article means discounts are spread
            // over the merged quantities and totals.
            AutoClean();
            ReGroupement();

            Calcule_Remise_Article(OptionMaj.TailleDecimal, Carte);
            Instructions Inst = new Instructions();

            InstInsToLog LogMessage = null;
            // This local shadows the Message field used for ticket text.
            MsgDebit Message = null;

            decimal Totaux = 0;
            int TQteDet = 0;


            // When editing an existing debit, the snapshot's reversal is added first, so the
            // cancellation precedes the new values in the batch.
            if (_ModificationDebit) {
                // The snapshot receives the current header so its reversal instructions use the
                // current store, till and date.
                LigVteAvant._InfoEntete = InfoEntete;
                Inst.Add(LigVteAvant._AnnulationDebit());

                string No_MembreCarte = "";
                if (Carte != null && Carte.ReadOk() && Carte.Membre != null && Carte.Membre.ReadOk()) {
                    No_MembreCarte = Carte.Membre.No_Membre;
                } else {
                    No_MembreCarte = "%nil%";
                }
                // Moves every voucher owned by this row, or by one of its payments, to the current
                // card member, or to "%nil%" without a member.
                InstructionUpdateWithCondition SQuery = new InstructionUpdateWithCondition("bon", new Field("no_membre", No_MembreCarte), "no_ligvte = '{0}' OR no_modreg IN(SELECT no_modreg FROM modreg WHERE no_ligvte = '{0}')", new Field("no_ligvte", No_Interne));
                SQuery.Erreur = false;
                Inst.Add(SQuery);
                
                foreach (TModReg Reglement in _ModRegs) {
                    if (Reglement.BonEmit != null && Reglement.BonEmit.No_Interne != "") {
                        // Only the general behaviour bits are compared, so modifier bits such as
                        // BonSortie do not affect which case matches.
                        ComportementReglement TMPCompReg = Reglement.Reglement.ComportementReglement & ComportementReglement.GeneraCompReg;
                        switch (TMPCompReg) {
                            case ComportementReglement.BonImpaye1:
                            case ComportementReglement.BonImpaye2:
                            case ComportementReglement.Cheque:
                            case ComportementReglement.FactDiff:
                            case ComportementReglement.FactDiff1:
                                // For these five behaviours the issued voucher is quarantined only
                                // when the payment also carries BonSortie; otherwise it is kept.
                                if ((Reglement.Reglement.ComportementReglement & ComportementReglement.BonSortie) != ComportementReglement.BonSortie) { continue; }
                                _SupBonEmis(Inst, Reglement);
                                break;
                            default:
                                _SupBonEmis(Inst, Reglement);
                                break;
                        }
                    }
                }
            }

            // The log instruction is created now so links can be added as instructions appear; its
            // message field is serialised only at the end.
            LogMessage = new InstInsToLog(InfoEntete.Date_Vte, InfoEntete.No_Magasin, InfoEntete.Caisse, TypeLogApplicatif.Debit, new Field("Datetime",StringSQL.FormatSQLDateTime(DateTime.UtcNow)), new Field("type", ((int)TypeItemLog.Data).ToString()), new Field("TypeMessage", ((int)TypeLogDebit.AddDebit).ToString()));
            Message = new MsgDebit();
            Message.No_Profil = InfoEntete.No_Profil;
            Message.SupMsgDetVtes.AddRange(_ListSuppDetLog);
            Message.SupMsgRegs.AddRange(_ListSuppRegLog);
            Message.ModificationDebit = _ModificationDebit;
            if (Carte != null && Carte.ReadOk()) {
                Message.Nom = Carte.Membre.Nom;
                Message.Prenom = Carte.Membre.Prenom;
                if (Carte.CodeCartes.Count > 0) {
                    Message.Code = Carte.CodeCartes[0].Code.Code;
                }
            }
            try {
                // An empty debit number is skipped, and any other conversion failure is ignored,
                // leaving the log message's default.
                if (N_Debit != "") {
                    Message.N_Debit = (Int64)Convert.ToInt64(N_Debit);
                }
            } catch { }

            Message.Caissier = Vendeur.Code_Vendeur;
            Message.Code_Magasin = InfoEntete.Code_Magasin;
            Message.DebitEnAttente = DebitEnAttente;
            Message.Annulation = Annulation;

            foreach (TDetVte DetVte in _DetVtes) {
                // Pending or cancelled debits never update automatically; otherwise the option's
                // MajAuto is used.
                if (DebitEnAttente || Annulation) {
                    DetVte.MajAuto = false;
                } else {
                    DetVte.MajAuto = OptionMaj.MajAuto;
                }
                DetVte.Negatif = _OptionMaj.Negatif;

                // Only lines with no quarantine are logged as sold lines.
                if (DetVte.Quarantaine == TypeQuarantaine.Aucune) {
                    Message.MsgDetVtes.Add(_MessageLogDetVte(DetVte));
                }
            }
            
            decimal RemiseCaisse = _ModRegs.RechercherRemiseCaisse();
            // MajCarte ends up true only for a read card that is valid at this store on the sale
            // date, on a debit that is neither pending nor cancelled, and only if the card is not
            // SansRemise with a till discount present.
            if (Carte != null && Carte.ReadOk() && !DebitEnAttente && !Annulation) {
                if (Carte.IsValide(InfoEntete.No_Magasin, InfoEntete.Date_Vte)) {
                    if (Carte.TypeCarte.OptionCarte.SansRemise && RemiseCaisse != 0) {
                        MajCarte = false;
                    } else {
                        MajCarte = true;
                    }
                } else {
                    MajCarte = false;
                }
            } else {
                MajCarte = false;
            }

            // Called after MajCarte and the detail flags are set, so those values are already in
            // place when the base builds its instruction.
            Instructions TmpInst = base.InstructionWrite();

            foreach (TDetVte DetVte in DetVtes) {
                // A line that carries a new internal card writes that card with its payment amount
                // added and links it to the payment's instruction, so the card follows the
                // payment.
                if (DetVte._Cp_Carte != null) {
                    DetVte._Cp_Carte.Valeur += DetVte.DonneeCarteInterne.ModReg.Rg;
                    Inst.Add(DetVte._Cp_Carte.InstructionWrite());
                    DetVte._Cp_Carte.Instruction.Liens.Add(DetVte.DonneeCarteInterne.ModReg.Instruction.IdInsttruction);
                } else if ((object)DetVte.DonneeCarteInterne != null  && DetVte.DonneeCarteInterne.No_CP_Carte != ""){
                    Fields Champs = new Fields();
                    Champs.Add("vendue", true);
                    // The value comes from the card's recalculation of the line amount for the
                    // sale date, plus the amount already paid with this card.
                    decimal Valeur = TCP_Carte.RecalculValeur(DetVte.DonneeCarteInterne.Montant, DetVte.DonneeCarteInterne.Option, InfoEntete.Date_Vte) + DetVte.DonneeCarteInterne.ModReg.Rg;
                    Champs.Add("valeur", Valeur);
                    Champs.Add("date_depart", DetVte.DonneeCarteInterne.DateDeb);
                    Champs.Add("code", DetVte.DonneeCarteInterne.MotDePasse);

                    if (DetVte.DonneeCarteInterne.No_Membre != "") {
                        Champs.Add("no_membre", DetVte.DonneeCarteInterne.No_Membre);
                    } else {
                        Champs.Add("no_membre", "%nil%");
                    }

                    DateTime DV = TCP_Carte.DateValidite(DetVte.DonneeCarteInterne.Option, InfoEntete.Date_Vte);
                    
                    // DateTime.MinValue means no validity date, which is stored as "%nil%".
                    if (DV > DateTime.MinValue) {
                        Champs.Add("date_validite", DV);
                    } else {
                        Champs.Add("date_validite", "%nil%");
                    }
                    InstructionUpdate inst = 
                    new InstructionUpdate(
                        "cp_carte", 
                        Champs, 
                        DetVte.DonneeCarteInterne.No_CP_Carte);
                    inst.MAJUpdate = false;
                    Inst.Add((Instruction)inst);
                }
            }

            foreach (TModReg ModReg in ModRegs) {
                // Only payments made with a read internal card, with CarteInterne as their general
                // behaviour, are handled here.
                if(ModReg.CP_Carte != null && ModReg.CP_Carte.ReadOk() && (ModReg.Reglement.ComportementReglement & ComportementReglement.GeneraCompReg) == ComportementReglement.CarteInterne) {
                    OptionCP OptionCP = ModReg.CP_Carte.CP_Param.OptionCarte;
                    if(OptionCP.Rechargeable) {
                        Fields Champs = new Fields();
                        Champs.Add("verrou", false);
                        // A rechargeable card is unlocked; its value is reset to zero when it is
                        // locked, or when it has expired and its option asks for a reset on
                        // expiry.
                        if ((
                            ModReg.CP_Carte.Date_Validite != DateTime.MinValue && 
                            ModReg.CP_Carte.Date_Validite < InfoEntete.Date_Vte && 
                            OptionCP.ResetMontantSiRechercheDatePerime)
                            || ModReg.CP_Carte.Verrou) {

                            Champs.Add("valeur", 0);
                        }

                        // Validity is recomputed when the option asks for it or when the stored
                        // date has already passed.
                        if (OptionCP.RecalculValidite || (ModReg.CP_Carte.Date_Validite != DateTime.MinValue && ModReg.CP_Carte.Date_Validite < InfoEntete.Date_Vte)) {
                            DateTime Date_Validite = TCP_Carte.DateValidite(OptionCP, InfoEntete.Date_Vte);
                            if (Date_Validite > DateTime.MinValue) {
                                Champs.Add("date_validite", Date_Validite);
                            } else {
                                Champs.Add("date_validite", "%nil%");
                            }
                        }

                        InstructionUpdate inst =
                        new InstructionUpdate(
                            "cp_carte",
                            Champs,
                            ModReg.CP_Carte.No_Interne);
                        inst.MAJUpdate = false;
                        Inst.Add((Instruction)inst);

                        // The balance change is posted as a delta against the snapshot; for
                        // example if the current payment yields 40 and the snapshot's 25, an
                        // InstMaj of 15 is posted, and equal values post nothing.
                        decimal rg = TCP_Carte.RecalculValeur(-ModReg.Rg, OptionCP, InfoEntete.Date_Vte) + ModReg.Rg;
                        if (ModReg.ReadOk() && LigVteAvant != null) {
                            foreach (TModReg ModRegAvant in LigVteAvant.ModRegs) {
                                if (ModRegAvant.No_Interne == ModReg.No_Interne) {
                                    rg -= TCP_Carte.RecalculValeur(-ModRegAvant.Rg, OptionCP, InfoEntete.Date_Vte) + ModRegAvant.Rg;
                                    break;
                                }
                            }
                        }

                        if (rg != 0) {
                            InstMaj MaJ = new InstMaj("cp_carte", ModReg.CP_Carte.No_Interne, false, new Field("valeur", rg));
                            Inst.Add(MaJ);
                        }

                    } else {
                        // A non-rechargeable card only gets a delta when the payment already
                        // existed.
                        if (ModReg.ReadOk()) {
                            decimal rg = TCP_Carte.RecalculValeur(-ModReg.Rg, OptionCP, InfoEntete.Date_Vte) + ModReg.Rg;
                            if (LigVteAvant != null) {
                                foreach (TModReg ModRegAvant in LigVteAvant.ModRegs) {
                                    if (ModRegAvant.No_Interne == ModReg.No_Interne) {
                                        rg -= TCP_Carte.RecalculValeur(-ModRegAvant.Rg, OptionCP, InfoEntete.Date_Vte) + ModRegAvant.Rg;
                                        break;
                                    }
                                }
                            }

                            if (rg != 0) {
                                InstMaj MaJ = new InstMaj("cp_carte", ModReg.CP_Carte.No_Interne, false, new Field("valeur", rg));
                                Inst.Add(MaJ);
                            }
                        }
                    }
                }
            }

            // The base write of the row goes in after the internal card instructions.
            Inst.Add(TmpInst);
            RendreInstructions();

            // Instruction is this row's own write instruction; the log and every voucher
            // instruction are linked to it.
            if (Instruction != null) {
                LogMessage.Liens.Add(Instruction.IdInsttruction);
                // With NoMAj set, the "maj" field is removed from the update so it is not written.
                if (NoMAj && Instruction is InstructionUpdate) {
                    InstructionUpdate InsUp = (InstructionUpdate)Instruction;
                    Field f = InsUp.Fields.ReturnObject("maj");
                    if (f != null) {
                        InsUp.Fields.Remove(f);
                    }
                }
                foreach (TBon Bons in _Bons) {
                    Instruction.Liens.Add(Bons.Instruction.IdInsttruction);
                }
            }

            // Live payments are logged, and any issued voucher with its own code instruction is
            // linked to the log.
            foreach (TModReg ModReg in _ModRegs) {
                if (ModReg.Quarantaine == TypeQuarantaine.Aucune) {
                    if (ModReg.BonEmit != null && ModReg.BonEmit.Code.Instruction != null) {
                        LogMessage.Liens.Add(ModReg.BonEmit.Code.Instruction.IdInsttruction);
                    }
                    Message.MsgRegs.Add(_MessageLogModReg(ModReg));
                }
            }

            // Totals of live lines feed the card update; for example quantities 2 and 1 with PVT
            // 30 and 20 give 3 articles and 50 in sales.
            foreach (TDetVte DetVte in _DetVtes) {
                if (DetVte.Quarantaine == TypeQuarantaine.Aucune) {
                    Totaux += DetVte.PVT;
                    TQteDet += DetVte.QT_Vte;
                }
                if (DetVte.InsMaj != null) {
                    LogMessage.Liens.Add(DetVte.InsMaj.IdInsttruction);
                }
            }
            
            // Records whether the existing floating-points row was written; if not, that row is
            // zeroed further down.
            bool PointFlottatSupp = false;
            if (Carte != null && Carte.ReadOk() && !DebitEnAttente && !Annulation) {
                if (Carte.IsValide(InfoEntete.No_Magasin, InfoEntete.Date_Vte)) {
                    // Same condition as the MajCarte decision above: a SansRemise card with a till
                    // discount gets no counters.
                    if (Carte.TypeCarte.OptionCarte.SansRemise && RemiseCaisse != 0) {
                        SetNPoint(0,null);
                        N_Passage = 0;
                        N_Article = 0;
                        Vente = 0;
                        MontantCadeaux = 0;
                        MajCarte = false;
                    } else {
                        // One passage plus this debit's totals, and the counter deltas computed by
                        // CalCulCarte.
                        InstMajCarte Inscarte = new InstMajCarte(Carte.No_Interne);
                        Inscarte.TotalArticle = TQteDet;
                        Inscarte.TotalPassage = 1;
                        Inscarte.TotalVente = Totaux;
                        Inscarte.N_Point = _C_N_Point;
                        Inscarte.N_Passage = N_Passage;
                        Inscarte.N_Article = N_Article;
                        Inscarte.Vente = Vente;
                        Inscarte.MontantCadeaux = MontantCadeaux;
                        Inscarte.Date_Vte = InfoEntete.Date_Vte;
                        TPoint Point = Carte.TypeCarte.OptionCarte as TPoint;
                        if (Point != null) {
                            Inscarte.PointFlottant = Point.PointFlottant;
                            Inscarte.NMoisPointFlottant = Point.NMoisPointFlottant;

                            Instruction InsertUpdate = null;
                            // An existing floating row is overwritten with the current points; a
                            // new row is created only for non-zero points and is nested under this
                            // row's instruction.
                            if (_CartePointFlottant.ReadOk()) {
                                InsertUpdate = new InsUpdateMagic("cartepointflottant", new Field("point", _CartePointFlottant.Point), _CartePointFlottant.No_Interne);
                                PointFlottatSupp = true;
                                Inst.Add(InsertUpdate);
                            } else if (_CartePointFlottant.Point != 0) {
                                InsertUpdate = new InsInsertMagic("cartepointflottant", new Field("point", _CartePointFlottant.Point), new Field("no_carte", Carte.No_Interne), new Field("datecreation", InfoEntete.Date_Vte));
                                Instruction.Instructions.Add(InsertUpdate);
                            }

                        }


                        // Consecutif always moves the validity date forward by NbJour; FixATerme
                        // and PeriodiqueConsecutif do so only when AutoModifValidite is set and
                        // the card has Reset.
                        if (Carte.TypeCarte.OptionCarte.Validite == torbeZo.Validite.Consecutif) {
                            Inscarte.ModifDateValidite = true;
                            Inscarte.NBJour = Carte.TypeCarte.OptionCarte.NbJour;
                            Inscarte.IsDateFix = false;
                            Inscarte.Reset = Carte.Reset;
                        } else if (Carte.TypeCarte.OptionCarte.Validite == torbeZo.Validite.FixATerme && Carte.TypeCarte.OptionCarte.AutoModifValidite && Carte.Reset) {
                            Inscarte.ModifDateValidite = true;
                            Inscarte.IsDateFix = true;
                            Inscarte.DateFix = Carte.Date_Validite;
                            Inscarte.Reset = true;
                        } else if (Carte.TypeCarte.OptionCarte.Validite == torbeZo.Validite.PeriodiqueConsecutif && Carte.TypeCarte.OptionCarte.AutoModifValidite && Carte.Reset) {
                            Inscarte.ModifDateValidite = true;
                            Inscarte.NBJour = Carte.TypeCarte.OptionCarte.NbJour;
                            Inscarte.IsDateFix = false;
                            Inscarte.DateFix = Carte.Date_Validite;
                            Inscarte.Reset = Carte.Reset;
                        }
                        
                        Inst.Add(Inscarte);
                    }
                }

                // The client update is nested under this row's instruction when there is one,
                // otherwise added to the batch, and it is linked to the log in both cases.
                if (OptionMaj.MajAuto) {
                    InstMajClient InstCli = new InstMajClient(No_Interne);
                    if (Instruction != null) {
                        Instruction.Instructions.Add(InstCli);
                    } else {
                        Inst.Add(InstCli);
                    }
                    LogMessage.Liens.Add(InstCli.IdInsttruction);
                }
            } 
            // A floating-points row that was not rewritten above is reset to zero.
            if (!PointFlottatSupp) {
                if (_CartePointFlottant.ReadOk()) {
                    Inst.Add(new InsUpdateMagic("cartepointflottant", new Field("point", 0), _CartePointFlottant.No_Interne));
                }
            }
            // Serialising at this point captures every line, payment and removal gathered during
            // the method.
            LogMessage.Fields.Add(new Field("message", new MsgSerialliseur(Message).ToXml()));
            Inst.Add(LogMessage);

            // Return vouchers are written and updated only for debits that are neither pending nor
            // cancelled.
            if (!DebitEnAttente && !Annulation) {
                foreach (TModReg modreg in _ModRegs) {
                    if (modreg.Quarantaine == TypeQuarantaine.Aucune && modreg._BonRetour != null && modreg._BonRetour.ReadOk()) {
                        Inst.Add(modreg._BonRetour.InstructionWrite());
                        InstMajBon majb = new InstMajBon(modreg._BonRetour.No_Interne);
                        Inst.Add(majb);
                        LogMessage.Liens.Add(majb.IdInsttruction);
                    }
                }
            }


            return Inst;
        }

        /// <summary>
        /// Quarantines every voucher row of the payment and detaches the voucher from it, so later
        /// logging of this payment no longer reports it.
        /// </summary>
        private void _SupBonEmis(Instructions inst, TModReg modreg) {
            InstructionUpdateWithCondition inscorreel = new InstructionUpdateWithCondition("bon", new Field("quarantaine", (int)TypeQuarantaine.Quarantaine), "no_modreg = '{0}'", new Field("no_modreg", modreg.No_Interne));
            inscorreel.Erreur = false;
            inst.Add(inscorreel);
            modreg._BonEmit = null;
        }

        /// <summary>
        /// Runs on the snapshot and produces instructions that undo its earlier effect: stock
        /// quantities, card counters and floating points, then resets the row's maj and flag.
        /// </summary>
        private Instructions _AnnulationDebit() {
            int QteDet = 0; decimal TotVte = 0;

            Instructions Inst = new Instructions();

            foreach (TDetVte DetVte in DetVtes) {
                // Only lines that were inserted and are live are reversed; each is reset to Aucune
                // both in memory and in the detvte row.
                if (DetVte.MAJ == OpMaj.Insert && DetVte.Quarantaine == TypeQuarantaine.Aucune) {
                    QteDet += DetVte.QT_Vte;
                    TotVte += DetVte.PVT;
                    DetVte.MAJ = OpMaj.Aucune;
                    // Lines without an article key change no stock.
                    if (DetVte.No_Article != null && DetVte.No_Article != "" && DetVte.No_Article != "%nil%") {
                        InstructionUpdateWithCondition inscorreel = new InstructionUpdateWithCondition("detvte", new Field("maj", (int)OpMaj.Aucune), new Field("no_detvte", DetVte.No_Interne));
                        inscorreel.MAJUpdate = false; inscorreel.Erreur = false;
                        Inst.Add(inscorreel);

                        Fields Champs = new Fields();
                        // Stock is lowered by the sold quantity, for example QT_Vte 2 gives qvt
                        // -2, and qvs too when the line was on sale or promo.
                        Champs.Add(new Field("qvt", -DetVte.QT_Vte));
                        if (DetVte.IsSoldeOrPromo) {
                            Champs.Add(new Field("qvs", -DetVte.QT_Vte));
                        }

                        InstMajArticle Ins = new InstMajArticle(DetVte.No_Article, false, Champs.ToArray());
                        Inst.Add(Ins);
                    }
                }
            }

            // Card counters are reversed only if the snapshot had updated the card, the card is
            // still valid and the debit was neither pending nor cancelled.
            if (Carte != null && Carte.ReadOk() && !DebitEnAttente && MajCarte && !Annulation && Carte.IsValide(InfoEntete.No_Magasin, InfoEntete.Date_Vte)) {
                decimal RemiseCaisse = _ModRegs.RechercherRemiseCaisse();

                // A SansRemise card with a till discount just has its counters cleared on the
                // snapshot.
                if (Carte.TypeCarte.OptionCarte.SansRemise && RemiseCaisse != 0) {
                    SetNPoint(0, null);
                    N_Passage = 0;
                    N_Article = 0;
                    Vente = 0;
                    MontantCadeaux = 0;
                } else {
                    InstMajCarte ICarte = new InstMajCarte(Carte.No_Interne);
                    // Every value is the negation of what InstructionWrite sent, so applying it
                    // cancels one passage and this debit's totals.
                    ICarte.TotalArticle = -QteDet;
                    ICarte.TotalPassage = -1;
                    ICarte.TotalVente = -TotVte;
                    ICarte.N_Point = -_C_N_Point;
                    ICarte.N_Passage = -N_Passage;
                    ICarte.N_Article = -N_Article;
                    ICarte.Vente = -Vente;
                    ICarte.MontantCadeaux = - MontantCadeaux;
                    ICarte.Date_Vte = InfoEntete.Date_Vte;
                    TPoint Point = Carte.TypeCarte.OptionCarte as TPoint;
                    if (Point != null) {
                        ICarte.PointFlottant = Point.PointFlottant;
                        ICarte.NMoisPointFlottant = Point.NMoisPointFlottant;
                    }

                    if (_CartePointFlottant.ReadOk() ) {
                        Inst.Add(new InsUpdateMagic("cartepointflottant", new Field("point", 0), _CartePointFlottant.No_Interne));
                    }
                    if (Carte.TypeCarte.OptionCarte.Validite == torbeZo.Validite.Consecutif) {
                        ICarte.ModifDateValidite = true;
                        ICarte.NBJour = Carte.TypeCarte.OptionCarte.NbJour;
                        // With consecutive validity, this row's key is passed as No_LigVteExcud
                        // and Reset stays false.
                        ICarte.No_LigVteExcud = No_Interne;
                        ICarte.IsDateFix = false;
                        ICarte.Reset = false;
                    }
                    Inst.Add(ICarte);
                }
            }
            // The snapshot's maj and card flags are cleared in memory, and the ligvte row receives
            // maj Aucune and the current flag bits.
            MAJ = OpMaj.Aucune;
            MajCarte = false;
            InstructionUpdateWithCondition MajLigVte = new InstructionUpdateWithCondition("ligvte", new Field[] { new Field("maj", (int)OpMaj.Aucune), new Field("flag", _C_Flag), new Field("no_ligvte", No_Interne) }); MajLigVte.Erreur = false;
            MajLigVte.MAJUpdate = false;
            Inst.Add(MajLigVte);

            return Inst;
        }
        #endregion

        #region Public
        public class TEventArgsReglement : EventArgs {
            public TModReg Reglement;
            public TEventArgsReglement(TModReg Reglement) {
                this.Reglement = Reglement;
            }
        }


        public class TEventArgsAddCode : EventArgs {
            public string Code = "";
            public TEventArgsAddCode(string Code) {
                this.Code = Code;
            }
        }

        /// <summary>
        /// ListCadeaux is keyed by the gift amount as text, as the amount-based Add and Remove in
        /// CalCulCarte show.
        /// </summary>
        public class TInfoCadeaux { public int Qte; public int Point; public decimal Montant; public string No_Article = ""; }
        public Dictionary<string, TInfoCadeaux> ListCadeaux = new Dictionary<string, TInfoCadeaux>();

        /// <summary>
        /// When false, CalCulCarte takes the no-bonus branch just as it does for a SansRemise card
        /// with a till discount.
        /// </summary>
        public bool CarteActive = true;

        #endregion

        #region Calcule CArte

        
        
        #region Datas
        /// <summary>
        /// type -1 means Donnee holds a fixed gift amount; any other value is an index into the
        /// card's selectors.
        /// </summary>
        public class TypeSA { public decimal Donnee = 0; public int type = -1; }
        #endregion

        /// <summary>
        /// Sets the card counters, points and discount payment for this debit. Card totals are
        /// taken net of the snapshot's own contribution, eligible amounts come from
        /// CalculTotalCarte, and the card action then picks the tier logic; an invalid card only
        /// cancels the bonus.
        /// </summary>
        public void CalCulCarte(LCarte Carte, string No_Magasin, DateTime Date_Vte, TReglement ReglementRF, int Rd) {
            if (Carte != null && Carte.IsValide(No_Magasin, Date_Vte)) {
                int CarteN_Article = Carte.N_Article;
                decimal CarteVente = Carte.Vente;
                int CarteN_Passage = Carte.N_Passage;
                int CarteN_Point = Carte.GetNPoint(Date_Vte,null);

                decimal CarteMontantCadeaux = Carte.Montant_Cadeaux;

                // When editing with the same card, the snapshot's counters are removed from the
                // card totals so this debit is not counted twice; for example card sales of 500
                // with 120 from the snapshot leave 380.
                if (LigVteAvant != null && LigVteAvant.Carte.ReadOk() && LigVteAvant.Carte.No_Interne == Carte.No_Interne) {
                    CarteN_Article = CarteN_Article - LigVteAvant._C_N_Article;
                    CarteVente = CarteVente - LigVteAvant._C_Vente;
                    CarteN_Passage = CarteN_Passage - LigVteAvant._C_N_Passage;
                    CarteN_Point = CarteN_Point - LigVteAvant._C_N_Point;
                    CarteMontantCadeaux = CarteMontantCadeaux - LigVteAvant._C_MontantCadeaux;
                }

                TTypeCarte TmpTypeCarte = Carte.TypeCarte;

                // && binds tighter than ||, so this reads as (SansRemise with a till discount) or
                // an inactive card.
                if (TmpTypeCarte.OptionCarte.SansRemise && ModRegs.RechercherRemiseCaisse() != 0 || !CarteActive) {
                    if (Carte.TypeCarte.OptionCarte is torbeZo.TPoint) {
                        torbeZo.TPoint TmpPoint = (torbeZo.TPoint)Carte.TypeCarte.OptionCarte;
                        decimal TotalCheque = 0;
                        // For point cards without Cheque, gift amounts not tied to an article are
                        // kept as the discount payment; with none, the whole bonus is cancelled.
                        if (!TmpPoint.Cheque) {
                            foreach (TInfoCadeaux Infocade in ListCadeaux.Values) {
                                if (Infocade.Montant != 0 && Infocade.No_Article == "") {
                                    TotalCheque += Infocade.Montant * Infocade.Qte;
                                }
                            }
                        }

                        if (TotalCheque == 0) {
                            AnnuleBonnusCarte();
                            return;
                        }

                        TModReg TmpModReg = _ModRegs.RechercherRemise(ComportementReglement.Remise);
                        if (TmpModReg != null) {
                            TmpModReg.Rg = TotalCheque;
                        }
                    } else {
                        AnnuleBonnusCarte();
                    }

                    return;
                }

                decimal MontantDeb = 0; int QteDeb = 0; Message = "";

                // Recomputes line discounts first, then adds the eligible amount and quantity into
                // these zero-initialised totals.
                CalculTotalCarte(ref MontantDeb, ref QteDeb, TmpTypeCarte, Carte, Rd);

                decimal MontantEnCour = MontantDeb;
                int QteEnCour = QteDeb;

                switch (TmpTypeCarte.OptionCarte.ActionCarte) {
                    case TypeCarte.Fidelite: {
                            TFidelite Fid = (TFidelite)TmpTypeCarte.OptionCarte;
                            // With NoDebitEncours the current debit does not count toward the tier
                            // value.
                            if (Fid.NoDebitEncours) {
                                MontantEnCour = 0;
                                QteEnCour = 0;
                            }

                            decimal RemiseAccord = 0;

                            // Gift amounts for CadeauxAccord are computed on each line's net
                            // price, after its discount and, under promo, its automatic discount.
                            if (Fid.Avantage == Avantage.CadeauxAccord) {
                                foreach (TDetVte DetVte in DetVtes) {
                                    if (DetVte.Quarantaine != TypeQuarantaine.Quarantaine && DetVte.OptionCarte == TDetVte.TOptionCarte.Oui) {
                                        if (DetVte.TypeMC == -1) {
                                            RemiseAccord += DetVte.QT_Vte * DetVte.MontantCadeaux;
                                        } else {
                                            TSelecteur Select = Carte.TypeCarte.Selecteurs[DetVte.TypeMC];
                                            switch (Select.Type) {
                                                case TypeSelecteur.Pourcent:
                                                    RemiseAccord += Select.GetArrondi.Round(((DetVte.PVT - DetVte.Remise) - (_Promo ? DetVte.RemiseAuto : 0)) * Select.Donnee / 100, Rd);
                                                    break;
                                                case TypeSelecteur.Unitaire:
                                                    RemiseAccord += DetVte.QT_Vte * Select.Donnee;
                                                    break;
                                            }
                                        }
                                    }
                                }
                            }

                            decimal Pourcent = 0;

                            int PalierVisu = -1;

                            // NombreArticle adds the card's article count and then continues as
                            // Quantite; Montant adds the card's sales and continues as Express;
                            // Passage counts one more visit when the debit has positive quantity
                            // and amount.
                            switch (Fid.Declancheur) {
                                case Declancheur.NombreArticle:
                                    QteEnCour += CarteN_Article;
                                    goto case Declancheur.Quantite;
                                case Declancheur.Quantite:
                                    PalierVisu = Fid.ReturnPalier(QteEnCour);
                                    Pourcent = QteEnCour;
                                    break;
                                case Declancheur.Montant:
                                    MontantEnCour += CarteVente;
                                    goto case Declancheur.Express;
                                case Declancheur.Express:
                                    PalierVisu = Fid.ReturnPalier(MontantEnCour);
                                    Pourcent = MontantEnCour;
                                    break;
                                case Declancheur.Passage:
                                    decimal PassageInt = CarteN_Passage;
                                    if (QteDeb > 0 && MontantDeb > 0 && !Fid.NoDebitEncours) {
                                        PassageInt++;
                                    }
                                    PalierVisu = Fid.ReturnPalier(PassageInt);
                                    Pourcent = PassageInt;
                                    break;
                                default:
                                    AnnuleBonnusCarte();
                                    break;
                            }
                            decimal Mont = 0; decimal TmpDec = 0;
                            // A tier was reached and recalculation is allowed for this row.
                            if (PalierVisu != -1 && ReturnCalCulBonus()) {
                                int Multiple = 1;
                                // On the last tier with Repeat, the multiple is the whole number
                                // of thresholds reached; for example threshold 100 and value 250
                                // give 2.
                                if (PalierVisu == Fid.NbPalier - 1 && Fid.Repeat && Fid.Paliers[PalierVisu] > 0) {
                                    Multiple = Convert.ToInt32(Math.Truncate(Pourcent / Fid.Paliers[PalierVisu]));
                                }
                                
                                switch (Fid.Avantage) {
                                    case Avantage.CadeauMontant:
                                        Mont = Convert.ToDecimal(Fid.ListMontant[PalierVisu] * Multiple);
                                        break;

                                    case Avantage.RBRemise:
                                        // With a strict article counter, only the units up to the
                                        // tier threshold contribute their net price, accumulated
                                        // in TmpDec by CalculArticle.
                                        if (Fid.CompteurStrict && Fid.Declancheur == Declancheur.NombreArticle) {
                                            int TQte = Multiple * Convert.ToInt32(Math.Truncate(Fid.Paliers[PalierVisu]));
                                            int TCQte = CarteN_Article;
                                            foreach (TDetVte DetVte in DetVtes) {
                                                if ((DetVte.OptionCarte == TDetVte.TOptionCarte.Oui || !(Carte.TypeCarte.OptionCarte.Filtre)) && DetVte.Quarantaine != TypeQuarantaine.Quarantaine) {
                                                    if (Carte.TypeCarte.OptionCarte.SansSolde) {
                                                        if (!DetVte.IsSoldeOrPromo && CalculArticle(ref TmpDec, DetVte, TQte, ref TCQte)) {
                                                            break;
                                                        }
                                                    } else if (CalculArticle(ref TmpDec, DetVte, TQte, ref TCQte)) {
                                                        break;
                                                    }
                                                }
                                            }
                                            Mont = Carte.TypeCarte.OptionCarte.Arrondi.Round((CarteVente + TmpDec) * Convert.ToDecimal(Fid.ListPourcentage[PalierVisu]) / 100, Rd);
                                        } else {
                                            // Otherwise the percentage applies to the card's sales
                                            // plus the whole eligible amount of this debit.
                                            Mont = Carte.TypeCarte.OptionCarte.Arrondi.Round((CarteVente + MontantDeb) * Convert.ToDecimal(Fid.ListPourcentage[PalierVisu]) / 100, Rd);
                                        }
                                        break;
                                    case Avantage.RBRemiseFixe:
                                        // RBRemiseFixe applies the tier percentage to this debit's
                                        // eligible amount only.
                                        Mont = Carte.TypeCarte.OptionCarte.Arrondi.Round(MontantDeb * Convert.ToDecimal(Fid.ListPourcentage[PalierVisu]) / 100, Rd);
                                        break;
                                    case Avantage.Message:
                                        Message = Fid.MessageTicket;
                                        break;
                                    case Avantage.CadeauxAccord:
                                        // Accumulated gift amounts of the card, plus this debit's
                                        // gifts unless the current debit is excluded.
                                        Mont = CarteMontantCadeaux + (Fid.NoDebitEncours ? 0 : RemiseAccord);
                                        break;

                                }

                                if (Fid.Cadeau) {
                                    FPoint = Convert.ToInt32(Fid.PointCadeaux[PalierVisu] * Multiple);
                                }

                                // Without Reset, the counters are set so that the card keeps only
                                // the part beyond the consumed thresholds; for example QteDeb 4
                                // with threshold 10 gives N_Article -6.
                                if (!Fid.Reset) {
                                    switch (Fid.Declancheur) {
                                        case Declancheur.NombreArticle:
                                            N_Article = Convert.ToInt32(Math.Truncate(QteDeb - Fid.Paliers[PalierVisu] * Multiple));
                                            if (Fid.CompteurStrict) {
                                                Vente = -CarteVente + MontantDeb - TmpDec;
                                            } else {
                                                Vente = -CarteVente;
                                            }
                                            break;
                                        case Declancheur.Montant:
                                            N_Article = -CarteN_Article;
                                            Vente = MontantDeb - Fid.Paliers[PalierVisu] * Multiple;
                                            break;
                                        case Declancheur.Passage:
                                            N_Article = -CarteN_Article;
                                            if (Fid.CompteurStrict && (CarteN_Passage + 1) > (Fid.Paliers[PalierVisu] * Multiple)) {
                                                Vente = -CarteVente + MontantDeb;
                                            } else {
                                                Vente = -CarteVente;
                                            }
                                            break;
                                        default:
                                            N_Article = -CarteN_Article;
                                            Vente = -CarteVente;
                                            break;
                                    }

                                    if (Fid.CompteurStrict && Fid.Declancheur == Declancheur.Passage) {
                                        N_Passage = Convert.ToInt32(Math.Truncate(1 - Fid.Paliers[PalierVisu] * Multiple));
                                    } else {
                                        N_Passage = -CarteN_Passage;
                                    }
                                    MontantCadeaux = -CarteMontantCadeaux;
                                } else {
                                    // With Reset, every counter cancels the full card totals.
                                    N_Article = -Carte.N_Article;
                                    N_Passage = -Carte.N_Passage;
                                    MontantCadeaux = -Carte.Montant_Cadeaux;
                                    Vente = -Carte.Vente;
                                }

                                bool SupRegToutCadeaux = true;

                                TInfoCadeaux InfoTemp = null;
                                // Finds the last gift entry not tied to an article and removes it
                                // by its amount key, so the new amount can replace it.
                                foreach (TInfoCadeaux InfoCadeaux in ListCadeaux.Values) {
                                    if (InfoCadeaux.No_Article == "") {
                                        InfoTemp = InfoCadeaux;
                                    }
                                }

                                if (InfoTemp != null) {
                                    ListCadeaux.Remove(InfoTemp.Montant.ToString());
                                }

                                

                                if (Mont != 0) {
                                    // A discount payment is only created or updated for non-gift,
                                    // non-cheque cards when a discount payment template is given.
                                    if (!Cadeaux && !Fid.Cheque && ReglementRF != null) {
                                        TModReg ModReg = _ModRegs.RechercherRemise(ComportementReglement.Remise | ComportementReglement.BonEmis);
                                        SupRegToutCadeaux = false;
                                        if (ModReg == null) {
                                            ModReg = new TModReg();
                                            ModReg.SetReglement((TReglement)ReglementRF.Clone());
                                            ModReg.No_LigVte = No_Interne;
                                            // The new payment is handed to the EvAddReglement
                                            // handler when one exists, otherwise added here
                                            // directly.
                                            if (EvAddReglement != null) { EvAddReglement(this, new TEventArgsReglement(ModReg)); } else { ModRegs.Add(ModReg); }
                                        }

                                        if (Mont != ModReg.Rg || ModReg.Quarantaine == TypeQuarantaine.Quarantaine) {
                                            // The amount is capped by ControlRemise against this
                                            // debit's eligible amount; a capped result of zero
                                            // marks the payment for removal.
                                            ModReg.Rg = ControlRemise(Mont, MontantDeb);
                                            ModReg.Quarantaine = TypeQuarantaine.Aucune;
                                            if (ModReg.Rg == 0) {
                                                SupRegToutCadeaux = true;
                                            }
                                            if (EvModificationReglement != null) { EvModificationReglement(this, new TEventArgsReglement(ModReg)); }
                                        }
                                    }

                                    TInfoCadeaux inf = new TInfoCadeaux();
                                    inf.Montant = Mont;
                                    inf.Qte = 1;
                                    inf.Point = 0;
                                    ListCadeaux.Add(Mont.ToString(), inf);
                                }

                                // Removes the live discount payment when no amount remained or
                                // none was created.
                                if (SupRegToutCadeaux) {
                                    TModReg ModReg = _ModRegs.RechercherRemise(ComportementReglement.Remise | ComportementReglement.BonEmis);
                                    if (ModReg != null) {
                                        if (ModReg.Quarantaine == TypeQuarantaine.Aucune) {
                                            SuppressionReglement(ModReg);
                                        }
                                    }
                                }
                            } else {
                                // Below any tier, the counters record this debit's own
                                // contribution, with a passage only for a positive quantity and
                                // amount.
                                switch (Fid.Declancheur) {
                                    case Declancheur.Montant:
                                    case Declancheur.NombreArticle:
                                    case Declancheur.Passage:
                                        AnnuleBonnusCarte();
                                        N_Article = QteDeb; Vente = MontantDeb; MontantCadeaux = RemiseAccord;
                                        if (QteDeb > 0 && MontantDeb > 0) {
                                            N_Passage = 1;
                                        } else {
                                            N_Passage = 0;
                                        }
                                        break;
                                    default:
                                        AnnuleBonnusCarte();
                                        break;
                                }
                            }

                            // Fidelity cards always end with zero points on this row.
                            SetNPoint(0, null);
                        }
                        break;
                    case TypeCarte.Point: {
                            decimal CadeauxAccord = 0;
                            int AncPalier = -1;
                            TPoint Point = (TPoint)TmpTypeCarte.OptionCarte;
                            if (Point.NoDebitEncours) {
                                MontantEnCour = 0;
                                QteEnCour = 0;
                            } else {
                                // APoint is added to the current amount unless the current debit
                                // is excluded.
                                MontantEnCour += Point.APoint;
                            }

                            switch (Point.Declancheur) {
                                case Declancheur.NombreArticle:
                                    QteEnCour += CarteN_Article;
                                    goto case Declancheur.Quantite;
                                case Declancheur.Quantite:
                                    // Absolute values let returns reach a tier as well; the
                                    // multiple becomes -1 for a negative value.
                                    AncPalier = Point.ReturnPalier(Math.Abs(QteEnCour));
                                    CadeauxAccord = QteEnCour;
                                    break;
                                case Declancheur.Montant:
                                    MontantEnCour += CarteVente;
                                    goto case Declancheur.Express;
                                case Declancheur.Express:
                                    AncPalier = Point.ReturnPalier(Math.Abs(MontantEnCour));
                                    CadeauxAccord = MontantEnCour;
                                    break;
                                case Declancheur.Passage:
                                    decimal PassageInt = CarteN_Passage;
                                    if (QteDeb > 0 && MontantDeb > 0 && !Point.NoDebitEncours) {
                                        PassageInt++;
                                    }
                                    AncPalier = Point.ReturnPalier(PassageInt);
                                    CadeauxAccord = PassageInt;
                                    break;
                                default:
                                    AnnuleBonnusCarte();
                                    break;
                            }

                            decimal Multiple = 1; decimal LaPoint = 0;
                            if (AncPalier != -1 && ReturnCalCulBonus()) {
                                Multiple = 1;
                                if (CadeauxAccord < 0) { Multiple = -1; }
                                if (AncPalier == Point.NbPalier - 1 && Point.Repeat && Point.Paliers[AncPalier][0] > 0) {
                                    Multiple = Convert.ToInt32(Math.Truncate(CadeauxAccord / Point.Paliers[AncPalier][0]));
                                }
                                LaPoint = 0;
                                // Points are the tier's points times the multiple; for example
                                // tier [100, 5] with value 250 and repeat on the last tier give
                                // 10.
                                LaPoint = Convert.ToInt32(Point.Paliers[AncPalier][1] * Multiple);

                                if (!Point.Reset) {
                                    switch (Point.Declancheur) {
                                        case Declancheur.Montant:
                                            N_Article = -CarteN_Article;
                                            Vente = MontantDeb - Point.Paliers[AncPalier][0] * Multiple;
                                            break;
                                        case Declancheur.NombreArticle:
                                            N_Article = Convert.ToInt32(Math.Truncate(QteDeb - Point.Paliers[AncPalier][0] * Multiple));
                                            Vente = -CarteVente;
                                            break;
                                        default:
                                            N_Article = -CarteN_Article;
                                            Vente = -CarteVente;
                                            break;
                                    }
                                    N_Passage = -CarteN_Passage;
                                    MontantCadeaux = -CarteMontantCadeaux;
                                } else {
                                    N_Article = -Carte.N_Article;
                                    N_Passage = -Carte.N_Passage;
                                    MontantCadeaux = -Carte.Montant_Cadeaux;
                                    Vente = -Carte.Vente;
                                }

                                // Points are rewritten, and the HTML refresh raised, only when the
                                // computed value differs from N_Point.
                                if (N_Point != LaPoint) {
                                    SetNPoint((int)LaPoint, Carte);
                                    if (EvRefrechHTML != null) {
                                        EvRefrechHTML(this, EventArgs.Empty);
                                    }
                                }
                            } else {
                                switch (Point.Declancheur) {
                                    case Declancheur.Montant:
                                    case Declancheur.NombreArticle:
                                    case Declancheur.Passage:
                                        N_Article = QteDeb; Vente = MontantDeb;
                                        SetNPoint(0, Carte);
                                        if (QteDeb > 0 && MontantDeb > 0) {
                                            N_Passage = 1;
                                        } else {
                                            N_Passage = 0;
                                        }
                                        break;
                                    default:
                                        AnnuleBonnusCarte();
                                        break;
                                }
                            }

                            // The first external gain is applied only to a new row or a pending
                            // debit.
                            if (Carte.Gains != null && Carte.Gains.Gain.Count > 0) {
                                if (DebitEnAttente || _I_No_LigVte == "" || _I_No_LigVte == null) {
                                    norroZo.Utilitaire.FidelisaApi.Gain Gain = Carte.Gains.Gain[0];
                                    // Missing discount and price are treated as "0" so the
                                    // invariant-culture conversions below succeed.
                                    if (Gain.discount == null) {
                                        Gain.discount = "0";
                                    }
                                    if (Gain.price == null) {
                                        Gain.price = "0";
                                    }
                                    decimal Remise = 0;
                                    if (Gain.uuid != null) {
                                        // A non-zero price is a fixed discount; otherwise the
                                        // percentage applies to the eligible amount, for example
                                        // discount 10 on 80 gives 8.
                                        Remise = Point.Arrondi.Round(Convert.ToDecimal(Gain.price, CultureInfo.InvariantCulture) == 0 ? (MontantDeb * Convert.ToDecimal(Gain.discount, CultureInfo.InvariantCulture) / 100) : Convert.ToDecimal(Gain.price, CultureInfo.InvariantCulture), Rd);
                                    }

                                    TModReg ModReg = null;
                                    if (Remise == 0) {
                                        // A gain without a discount adds its product code unless a
                                        // free single unit with the same code, ignoring leading
                                        // zeros, is already on the debit; the code is cleared once
                                        // raised so it is not added again.
                                        if (Gain.code != null) {
                                            Gain.code = Gain.code.TrimStart('0');
                                            bool AddCode = true;
                                            foreach (TDetVte Article in DetVtes) {
                                                if (Article.Code.TrimStart('0') == Gain.code && Article.PVT == 0 && Article.QT_Vte == 1) {
                                                    AddCode = false;
                                                    break;
                                                }
                                            }
                                            if (AddCode) {
                                                if (EvAddCode != null) { EvAddCode(this, new TEventArgsAddCode(Gain.code)); }
                                                Gain.code = null;
                                            }
                                        }

                                        ModReg = _ModRegs.RechercherRemise(ComportementReglement.Remise | ComportementReglement.BonEmis);
                                    } else {
                                        ModReg = _ModRegs.RechercherRemise(ComportementReglement.Remise | ComportementReglement.BonEmis);

                                        // A discount larger than the eligible amount is dropped
                                        // rather than applied.
                                        if (Remise <= MontantDeb) {
                                            if (ModReg == null) {
                                                ModReg = new TModReg();
                                                ModReg.SetReglement((TReglement)ReglementRF.Clone());
                                                ModReg.No_LigVte = No_Interne;
                                                ModReg.Rg = Remise;
                                                ModReg.Gain = Gain;

                                                if (EvAddReglement != null) { EvAddReglement(this, new TEventArgsReglement(ModReg)); } else { ModRegs.Add(ModReg); }
                                            }
                                            ModReg.Rg = Remise;
                                            ModReg.Gain = Gain;
                                        } else {
                                            Remise = 0;
                                        }
                                    }

                                    // A zero result removes any live discount payment left from an
                                    // earlier calculation.
                                    if (Remise == 0 && ModReg != null && ModReg.Quarantaine == TypeQuarantaine.Aucune) {
                                        SuppressionReglement(ModReg);
                                    }
                                }
                            }

                        }
                        break;
                    case TypeCarte.Remise: {
                            // Leaves everything unchanged when this row may not be recalculated.
                            if (!ReturnCalCulBonus()) { return; }
                            TRemise Remise = (TRemise)TmpTypeCarte.OptionCarte;
                            TModReg ModReg = _ModRegs.RechercherRemise(ComportementReglement.Remise | ComportementReglement.BonEmis);

                            if (MontantEnCour != 0) {
                                if (ModReg == null) {
                                    ModReg = new TModReg();
                                    ModReg.SetReglement((TReglement)ReglementRF.Clone());
                                    ModReg.No_LigVte = No_Interne;
                                    if (EvAddReglement != null) { EvAddReglement(this, new TEventArgsReglement(ModReg)); } else { ModRegs.Add(ModReg); }
                                }

                                decimal Montant = 0;
                                if (MontantEnCour != 0) {
                                    // The card percentage is applied to the absolute amount and
                                    // the sign is restored, for example -40 at 10 percent gives
                                    // -4.
                                    Montant = Remise.Arrondi.Round(Math.Abs(MontantEnCour) * Carte.P_Rem / 100, Rd) * (MontantEnCour >= 0 ? 1 : -1);
                                }

                                if (Montant != ModReg.Rg || ModReg.Quarantaine == TypeQuarantaine.Quarantaine) {
                                    ModReg.Rg = Montant;
                                    ModReg.Quarantaine = TypeQuarantaine.Aucune;
                                    if (Montant == 0) {
                                        AnnuleBonnusCarte();
                                    }
                                    if (EvModificationReglement != null) { EvModificationReglement(this, new TEventArgsReglement(ModReg)); }
                                }

                                // Discount cards carry no counters, so all of them are cleared
                                // after the payment is set.
                                CompteurAZero();
                                break;
                            } else {
                                AnnuleBonnusCarte();
                            }
                        }
                        break;
                }
            } else {
                AnnuleBonnusCarte();
            }
        }

        /// <summary>
        /// Recomputes discounts, then adds net PVT and quantity of live eligible lines into the ref
        /// totals; the caller must start them at zero. A line counts when flagged for the card or
        /// when the card has no filter, and SansSolde excludes sale and promo lines.
        /// </summary>
        public void CalculTotalCarte(ref decimal MontantDeb, ref int QteDeb, TTypeCarte TypeCarte, LCarte Carte, int Rd) {
            Calcule_Remise_Article(Rd, Carte);
            foreach (TDetVte DetVte in DetVtes) {
                if (DetVte.OptionCarte == TDetVte.TOptionCarte.Oui || !(TypeCarte.OptionCarte.Filtre)) {
                    if (DetVte.Quarantaine != TypeQuarantaine.Quarantaine) {
                        if (TypeCarte.OptionCarte.SansSolde) {
                            if (!DetVte.IsSoldeOrPromo) {
                                MontantDeb += DetVte.PVT - DetVte.RemiseAuto;
                                QteDeb += DetVte.QT_Vte;
                            }
                        } else {
                            MontantDeb += DetVte.PVT - DetVte.RemiseAuto;
                            QteDeb += DetVte.QT_Vte;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Caps a discount at the debit amount in the direction of its sign; for example 30 against
        /// 20 returns 20, and 30 against 0 returns 0 with FlagReset set. Any other case returns the
        /// amount unchanged with FlagReset cleared.
        /// </summary>
        private decimal ControlRemise(decimal Rg, decimal MontantDebit) {
            if (Rg >= 0 && MontantDebit >= 0) {
                if (Rg > MontantDebit) {
                    if (MontantDebit <= 0) {
                        FlagReset = true;
                    } 
                    return MontantDebit;
                }
            } else {
                if (Rg < MontantDebit) {
                    if (MontantDebit <= 0) {
                        FlagReset = true;
                    } 
                    return MontantDebit;
                }
            }
            FlagReset = false;
            return Rg;
        }

        /// <summary>
        /// Walks the line unit by unit, moving the shared counter by the sign of the quantity and
        /// adding each unit's net price until the counter passes the maximum. For example counter
        /// 8, maximum 10 and 3 units of 10 add 20, then return true.
        /// </summary>
        private bool CalculArticle(ref decimal MontantDebArticle, TDetVte detvte, int qtepalierMax, ref int qtepalier) {
            for (int i = 0; i < Math.Abs(detvte.QT_Vte); i++) {
                if (detvte.QT_Vte != 0) {
                    qtepalier = qtepalier + (detvte.QT_Vte / Math.Abs(detvte.QT_Vte));
                    if (qtepalier > qtepalierMax) {
                        return true;
                    }
                    MontantDebArticle += ((detvte.PVT - detvte.Remise) - (_Promo ? detvte.RemiseAuto : 0)) / (decimal)Math.Abs(detvte.QT_Vte);
                }
            }
            return false;
        }

        /// <summary>
        /// Bonuses are recalculated only for a row without a key, one being edited, or a pending or
        /// cancelled debit.
        /// </summary>
        public bool ReturnCalCulBonus() {
            return (No_Interne == "" || _ModificationDebit || DebitEnAttente || Annulation);
        }

        /// <summary>
        /// Clears the counters and removes the live discount payment, but only when recalculation
        /// is allowed.
        /// </summary>
        public void AnnuleBonnusCarte() {
            if (ReturnCalCulBonus()) {
                CompteurAZero();

                TModReg ModReg = _ModRegs.RechercherRemise(ComportementReglement.Remise | ComportementReglement.BonEmis);
                if (ModReg != null) {
                    if (ModReg.Quarantaine == TypeQuarantaine.Aucune) {
                        SuppressionReglement(ModReg);
                    }
                }
            }
        }

        /// <summary>
        /// Resets every card counter, the points in both stores, the gift points and flag, and the
        /// gift list.
        /// </summary>
        public void CompteurAZero() {
            N_Article = 0;
            N_Passage = 0;
            SetNPoint(0, null);
            MontantCadeaux = 0;
            Vente = 0;
            FPoint = 0;
            Cadeaux = false;
            ListCadeaux.Clear();
        }
        #endregion

        #region public
        /// <summary>
        /// Clears promo on the row and every line and sets each line's automatic discount to -1.
        /// </summary>
        public void ResetRemiseAuto() {
            foreach (TDetVte DetVte in _DetVtes) {
                DetVte.Promo = false;
                DetVte.RemiseAuto = -1;
            }
            _Promo = false;
        }

        /// <summary>
        /// Logs the payment, then quarantines it with zero amounts if it was read from the
        /// database, or removes it if it never was. A TPE-locked payment first raises the alert
        /// event.
        /// </summary>
        public void SuppressionReglement(TModReg ModReg) {
            if (ModReg.VerrouTPE && EvMessageSuppTPEAlert != null) { EvMessageSuppTPEAlert(this, EventArgs.Empty); } ;
            _ListSuppRegLog.Add(_MessageLogModReg(ModReg));
            if (ModReg.ReadOk()) {
                ModReg.Quarantaine = TypeQuarantaine.Quarantaine;
                ModReg.Rg = 0;
                ModReg.ValeurDevise = 0;
            } else {
                ModRegs.Remove(ModReg);
            }
            foreach (TDetVte DetVte in DetVtes) {
                if (DetVte.Quarantaine != TypeQuarantaine.Quarantaine && (object)DetVte.DonneeCarteInterne != null && DetVte.DonneeCarteInterne.ModReg == ModReg) {
                    // The link is cleared before removing the line, so SuppressionDetVte does not
                    // call back into this method for the same payment.
                    DetVte.DonneeCarteInterne = null;
                    SuppressionDetVte(DetVte);
                    break;
                }
            }
            if (EvRefrechReg != null) { EvRefrechReg(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Logs the line and quarantines it with zero quantity and amounts; a line never read from
        /// the database is also removed from the collection. A live payment linked through an
        /// internal card is then removed as well.
        /// </summary>
        public void SuppressionDetVte(TDetVte DetVte) {
            _ListSuppDetLog.Add(_MessageLogDetVte(DetVte));
            if (DetVte.ReadOk()) {
                DetVte.MAJ = OpMaj.Insert;
                DetVte.NoMAJ = false;
                DetVte.Quarantaine = TypeQuarantaine.Quarantaine;
                DetVte.QT_Vte = 0;
                DetVte.PVT = 0;
                DetVte.RemiseAuto = 0;
                DetVte.Remise = 0;
            } else {
                DetVte.MAJ = OpMaj.Insert;
                DetVte.NoMAJ = false;
                DetVte.Quarantaine = TypeQuarantaine.Quarantaine;
                DetVte.QT_Vte = 0;
                DetVte.PVT = 0;
                DetVte.RemiseAuto = 0;
                DetVte.Remise = 0;
                DetVtes.Remove(DetVte);
            }

            if ((object)DetVte.DonneeCarteInterne != null && (object)DetVte.DonneeCarteInterne.ModReg != null && DetVte.DonneeCarteInterne.ModReg.Quarantaine == TypeQuarantaine.Aucune) {
                SuppressionReglement(DetVte.DonneeCarteInterne.ModReg);
            }

            if (EvRefrechDetail != null) { EvRefrechDetail(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Removal logs; both are copied into every log message and make IsLigSupp true.
        /// </summary>
        private List<MsgDebit.MsgDetVte> _ListSuppDetLog = new List<MsgDebit.MsgDetVte>();
        private List<MsgDebit.MsgReg> _ListSuppRegLog = new List<MsgDebit.MsgReg>();

        /// <summary>
        /// Adds each live payment's amount onto the value of its internal card.
        /// </summary>
        private void _ReCalculMaxCarteInterne() {
            foreach (TModReg ModReg in ModRegs) {
                if (ModReg.Quarantaine != TypeQuarantaine.Quarantaine && ModReg.CP_Carte.ReadOk()) {
                    ModReg.CP_Carte.Valeur += ModReg.Rg;
                }
            }
        }
        /// <summary>
        /// Builds the log entry of a payment, including its issued voucher and, when read, its
        /// return voucher.
        /// </summary>
        private MsgDebit.MsgReg _MessageLogModReg(TModReg ModReg) {
            MsgDebit.MsgReg SupMsgRegs = new MsgDebit.MsgReg();
            SupMsgRegs.Date_Dif = ModReg.Date_Dif;
            SupMsgRegs.Rg = ModReg.Rg;
            SupMsgRegs.ValeurDevise = ModReg.ValeurDevise;
            SupMsgRegs.Type_Reg = ModReg.Reglement.Type_Reg;
            SupMsgRegs.CReglement = (int)ModReg.Reglement.ComportementReglement;
            SupMsgRegs.Monnaies = ModReg.Reglement.Monnaies.Nom;
            SupMsgRegs.No_Profil = ModReg.No_Profil;
            if (ModReg.BonEmit != null) {
                SupMsgRegs.MsgBonEmit = new MsgDebit.MsgBonEmit();
                SupMsgRegs.MsgBonEmit.Code = ModReg.BonEmit.Code.Code;
                SupMsgRegs.MsgBonEmit.Montant = ModReg.BonEmit.Montant;
                SupMsgRegs.MsgBonEmit.Date_Validite = ModReg.BonEmit.Date_Validite;
                if (ModReg.BonEmit.Code.Instruction != null) {
                    SupMsgRegs.MsgBonEmit.IdInstruction = ModReg.BonEmit.Code.Instruction.IdInsttruction;
                }
            }
            if (ModReg.BonRetour != null && ModReg.BonRetour.ReadOk()) {
                SupMsgRegs.MsgBonRetour = new MsgDebit.MsgBonRetour();
                SupMsgRegs.MsgBonRetour.Code = ModReg.BonRetour.Code.Code;
                SupMsgRegs.MsgBonRetour.Montant = ModReg.BonRetour.Montant;
                SupMsgRegs.MsgBonRetour.Date_Validite = ModReg.BonRetour.Date_Validite;
            }
            return SupMsgRegs;
        }

        /// <summary>
        /// Builds the log entry of a detail line from its code, prices, quantity, sub-family,
        /// vendor and profile.
        /// </summary>
        private MsgDebit.MsgDetVte _MessageLogDetVte(TDetVte DetVte) {
            MsgDebit.MsgDetVte SupMsgDetVtes = new MsgDebit.MsgDetVte();
            SupMsgDetVtes.Code = DetVte.Code;
            SupMsgDetVtes.PVT = DetVte.PVT;
            SupMsgDetVtes.PVU = DetVte.PV;
            SupMsgDetVtes.Qte = DetVte.QT_Vte;
            SupMsgDetVtes.RFS = DetVte.Sous_Famille.Code_Rfs;
            SupMsgDetVtes.CodeVendeur = DetVte.Vendeur.Code_Vendeur;
            SupMsgDetVtes.No_Profil = DetVte.No_Profil;
            return SupMsgDetVtes;
        }

        public void SetProfil(string No_Profil) {
            // Changes the profile in the shared header object that InstructionWrite and LogAt
            // read.
            _InfoEntete.No_Profil = No_Profil;
        }

        /// <summary>
        /// Builds the same log message as InstructionWrite, marked AT, with edit and cancellation
        /// reported as false, and writes nothing else; a failed debit number conversion is ignored.
        /// </summary>
        public Instruction LogAt() {
            InstInsToLog LogMessage = new InstInsToLog(InfoEntete.Date_Vte, InfoEntete.No_Magasin, InfoEntete.Caisse, TypeLogApplicatif.Debit, new Field("Datetime", StringSQL.FormatSQLDateTime(DateTime.UtcNow)), new Field("type", ((int)TypeItemLog.Data).ToString()), new Field("TypeMessage", ((int)TypeLogDebit.AddDebit).ToString()));
            MsgDebit Message = new MsgDebit();
            Message.No_Profil = InfoEntete.No_Profil;
            Message.SupMsgDetVtes.AddRange(_ListSuppDetLog);
            Message.SupMsgRegs.AddRange(_ListSuppRegLog);
            Message.ModificationDebit = false;
            Message.AT = true;
            if (Carte != null && Carte.ReadOk()) {
                Message.Nom = Carte.Membre.Nom;
                Message.Prenom = Carte.Membre.Prenom;
                if (Carte.CodeCartes.Count > 0) {
                    Message.Code = Carte.CodeCartes[0].Code.Code;
                }
            }
            try {
                Message.N_Debit = (Int64)Convert.ToInt64(N_Debit);
            } catch { }
            Message.Caissier = Vendeur.Code_Vendeur;
            Message.Code_Magasin = InfoEntete.Code_Magasin;
            Message.DebitEnAttente = DebitEnAttente;
            Message.Annulation = false;

            foreach (TDetVte DetVte in _DetVtes) {
                if (DetVte.Quarantaine == TypeQuarantaine.Aucune) {
                    Message.MsgDetVtes.Add(_MessageLogDetVte(DetVte));
                }
            }

            foreach (TModReg ModReg in _ModRegs) {
                if (ModReg.Quarantaine == TypeQuarantaine.Aucune) {
                    Message.MsgRegs.Add(_MessageLogModReg(ModReg));
                }
            }
            LogMessage.Fields.Add(new Field("message", new MsgSerialliseur(Message).ToXml()));

            return LogMessage;
        }
        #endregion
        #region GroupeEdit


        public byte GroupeEdit { get { return _GroupeEdit; } }
        /// <summary>
        /// The next group is one above the highest group among live lines, for example 3 when the
        /// highest is 2; with no live line it returns to 0.
        /// </summary>
        public void AddGroupeEdit() {
            int Count = 0;
            byte MaxEdit = 0;

            foreach (TDetVte DetVte in DetVtes) {
                if (DetVte.Quarantaine != TypeQuarantaine.Quarantaine ) {
                    Count++;
                    if (MaxEdit < DetVte.GroupeEdit) {
                        MaxEdit = DetVte.GroupeEdit;
                    }
                }
            }
            if (Count == 0) {
                _GroupeEdit = 0;
                return;
            } else {
                _GroupeEdit = ++MaxEdit;
            }
        } 
        #endregion

        /// <summary>
        /// Merges live lines that share article or code or sub-family, vendor, sign of quantity,
        /// prices, sale type, status, defect, maj and edit group into the first of each group.
        /// </summary>
        private void ReGroupement() {
            if (_DetVtes.Count > 1) {
                Dictionary<string, List<TDetVte>> tmpGroupe = new Dictionary<string, List<TDetVte>>();
                foreach (TDetVte DetVte in _DetVtes) {
                    if (DetVte.Quarantaine != TypeQuarantaine.Quarantaine) {
                        // Zero-quantity lines are quarantined first, which also keeps the unit
                        // price division in the keys below away from zero.
                        if (DetVte.QT_Vte == 0) {
                            DetVte.PVT = 0;
                            DetVte.Quarantaine = TypeQuarantaine.Quarantaine;
                        } else if (DetVte._Cp_Carte == null && (object)DetVte.DonneeCarteInterne == null) {
                            string No_Detvte = "";
                            if (DetVte._C_No_Article != "" && DetVte._C_No_Article != "%nil%" && DetVte._C_No_Article != null) {
                                // The key includes the unit price PVT/QT_Vte, so two lines of 1 at
                                // 10 and one line of 2 at 20 produce the same key.
                                No_Detvte = DetVte._C_No_Article + "-" + DetVte._C_No_Vendeur + "-" + (DetVte._C_QT_Vte >= 0) + "-" + DetVte._C_PV + "-" + (DetVte._C_PVT / DetVte._C_QT_Vte) + "-" + (int)DetVte._TypeVente + "-" + DetVte._C_StatutVte + "-" + DetVte._C_Defectueux + "-" + DetVte._C_MAJ + "-" + DetVte.GroupeEdit;
                            } else {
                                if (DetVte.Code != "" && DetVte.Code != null && DetVte.Code != "%nil%") {
                                    No_Detvte = DetVte._C_Code + "-" + DetVte._C_No_Vendeur + "-" + (DetVte._C_QT_Vte >= 0) + "-" + DetVte._C_PV + "-" + (DetVte._C_PVT / DetVte._C_QT_Vte) + "-" + (int)DetVte._TypeVente + "-" + DetVte._C_StatutVte + "-" + DetVte._C_Defectueux + "-" + DetVte._C_MAJ + "-" + DetVte.GroupeEdit;
                                } else {
                                    No_Detvte = "RFS" + DetVte._C_No_Sous_Famille + "-" + DetVte._C_No_Vendeur + "-" + (DetVte._C_QT_Vte >= 0) + "-" + DetVte._C_PV + "-" + (DetVte._C_PVT / DetVte._C_QT_Vte) + "-" + (int)DetVte._TypeVente + "-" + DetVte._C_StatutVte + "-" + DetVte._C_Defectueux + "-" + DetVte._C_MAJ + "-" + DetVte.GroupeEdit;
                                }
                            }

                            if (tmpGroupe.ContainsKey(No_Detvte)) {
                                tmpGroupe[No_Detvte].Add(DetVte);
                            } else {
                                List<TDetVte> TmpDetVte = new List<TDetVte>();
                                TmpDetVte.Add(DetVte);
                                tmpGroupe.Add(No_Detvte, TmpDetVte);
                            }
                        }
                    }
                }

                foreach (List<TDetVte> Tmp in tmpGroupe.Values) {
                    if (Tmp.Count > 0) {
                        TDetVte MainDetVte = null;
                        foreach (TDetVte Dv in Tmp) {
                            if (MainDetVte == null) {
                                MainDetVte = Dv;
                            } else {
                                // The first line absorbs quantity, PVT and automatic discount; for
                                // example two lines of 1 at 10 become one line of 2 at 20.
                                MainDetVte._Modifier = true;
                                MainDetVte._C_QT_Vte += Dv._C_QT_Vte;
                                MainDetVte._C_PVT += Dv._C_PVT;
                                MainDetVte.RemiseAuto += Dv.RemiseAuto;
                                // Absorbed lines are quarantined with zero values, and those never
                                // read from the database are also removed from the collection.
                                if (Dv.ReadOk()) {
                                    Dv.MAJ = OpMaj.Insert;
                                    Dv.NoMAJ = false;
                                    Dv.Quarantaine = TypeQuarantaine.Quarantaine;
                                    Dv.QT_Vte = 0;
                                    Dv.PVT = 0;
                                    Dv.RemiseAuto = 0;
                                    Dv.Remise = 0;
                                } else {
                                    Dv.MAJ = OpMaj.Insert;
                                    Dv.NoMAJ = false;
                                    Dv.Quarantaine = TypeQuarantaine.Quarantaine;
                                    Dv.QT_Vte = 0;
                                    Dv.PVT = 0;
                                    Dv.RemiseAuto = 0;
                                    Dv.Remise = 0;
                                    DetVtes.Remove(Dv);
                                }
                            }
                        }
                    }
                }
            }
        }





        /// <summary>
        /// Decides which lines count for the card by asking the database which codes of the lines'
        /// models pass the card filter, then which sub-families pass it. For CadeauxAccord fidelity
        /// cards it also gathers per-code selector and fixed gift amounts.
        /// </summary>
        public void ListeControleCarte(ProgressTraitment ProgressTraitment,ISqlConnectionsPool ISqlConnectionsPool, IParamsValues UseParams,LCarte Carte, string No_Magasin, DateTime Date_Vte) {
            if (Carte != null && Carte.IsValide(No_Magasin, Date_Vte)) {
                TTypeCarte TmpTypeCarte = Carte.TypeCarte;
                // Runs only for filtered cards or CadeauxAccord fidelity cards; the filter XML is
                // loaded only when the card is filtered.
                if (TmpTypeCarte.OptionCarte.Filtre || (Carte.TypeCarte.OptionCarte is TFidelite && (((TFidelite)Carte.TypeCarte.OptionCarte).Avantage == Avantage.CadeauxAccord))) {
                    UserFilterComponent Filtre = new UserFilterComponent(ISqlConnectionsPool, UseParams, "");
                    
                    if (TmpTypeCarte.OptionCarte.Filtre) {
                        Filtre.XMLFilter = TmpTypeCarte.OptionCarte.DonneeFiltre;
                    }
                 
                    string listeCrit = "";
                    string ListesFaille = "";
                    foreach (TDetVte DetVte in DetVtes) {
                        // Only lines whose card option is still the default are examined, so lines
                        // already decided keep their value.
                        if (DetVte.OptionCarte != default(TDetVte.TOptionCarte)) { continue; }
                        if (DetVte.Quarantaine == TypeQuarantaine.Quarantaine) { continue; }
                        
                        if (DetVte.No_Critmod != "" && DetVte.No_Critmod != "%nil%") {
                            listeCrit += ", " + DetVte.No_Critmod;
                        }
                        
                        if (DetVte.Code == null || DetVte.Code == "" || DetVte.Code == "%nil%") {
                            if (DetVte.No_Sous_Famille != "%nil%") {
                                ListesFaille += ", " + DetVte.No_Sous_Famille;
                            }
                        }
                    }


                    if (listeCrit.Length > 0) {
                        // Removes the leading ", " left by the concatenation loop.
                        listeCrit = listeCrit.Substring(2);
                        string Querie = string.Format("SELECT co.code FROM code AS co LEFT JOIN critcode AS cc ON(co.no_code = cc.no_code) LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) WHERE cc.no_critmod IN ({0})", listeCrit);
                        Filtre.FilterQuery(Querie);

                        string TmpWhere = Filtre.SQLFilter;
                        // The where clause produced by the filter component is appended only when
                        // it is not empty.
                        if (TmpWhere != "") {
                            Querie += " AND " + TmpWhere;
                        }

                        Dictionary<string, TypeSA> listSA = new Dictionary<string, TypeSA>();
                        List<string> listecode = new List<string>();

                        SQLDirectReader ReadSelectorType = new SQLDirectReader(ISqlConnectionsPool);

                        // The raw callback provides one connection, which every nested reader
                        // below reuses.
                        ReadSelectorType.RawTraitement += delegate(SQLDirectReader Reader) {
                            SQLDirectReader Reader2 = new SQLDirectReader(Reader.SQLConnection, Querie);
                            Reader2.DatasTraitment += delegate(SQLDirectReader iReader, SQLReaderResult SqlDataResult) {
                                while (SqlDataResult.DataReader.Read()) {
                                    iReader.CancelCheck();
                                    // Codes are normalised by trimming leading zeros and spaces,
                                    // matching the normalisation of line codes, so "000123"
                                    // matches "123".
                                    listecode.Add(SqlDataResult.DataReader.GetString(0).TrimStart('0').Trim());
                                }
                            };
                            Reader2.Execute(Reader);

                            // info pour les selecteur Special enfaite.
                            if (TmpTypeCarte.OptionCarte.ActionCarte == TypeCarte.Fidelite && ((TFidelite)TmpTypeCarte.OptionCarte).Avantage == Avantage.CadeauxAccord) {
                                if (TmpTypeCarte.Selecteurs.Count > 0) {

                                    UserFilterComponent Filtre2 = new UserFilterComponent(ISqlConnectionsPool,UseParams, "");
                                    // {0} is the model list, {1} the selector index returned as a
                                    // constant column and {2} the selector's where clause.
                                    string TmpQuerie = "SELECT co.code, {1} FROM code AS co LEFT JOIN critcode AS cc ON(co.no_code = cc.no_code) LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) WHERE cc.no_critmod IN ({0}) AND {2}";

                                    string TqmpQqu = string.Format(TmpQuerie, listeCrit, 0, "");
                                    Filtre2.FilterQuery(TqmpQqu);

                                    string _Query = "";
                                    int PosSelect = 0;
                                    foreach (TSelecteur Selectors in TmpTypeCarte.Selecteurs) {
                                        // Remplacement selectors produce no query, but PosSelect
                                        // still advances so the returned index matches the
                                        // selector's position.
                                        if (Selectors.Type != TypeSelecteur.Remplacement) {
                                            Filtre2.XMLFilter = Selectors.ParamSelecteur;
                                            TmpWhere = Filtre2.SQLFilter;
                                            if (TmpWhere != "") {
                                                if (_Query != "") {
                                                    _Query += " UNION ";
                                                }
                                                _Query += string.Format(TmpQuerie, listeCrit, PosSelect, TmpWhere);
                                            }
                                        }
                                        PosSelect ++;
                                    }

                                    SQLDirectReader Reader3 = new SQLDirectReader(Reader.SQLConnection, _Query);
                                    Reader3.DatasTraitment += delegate(SQLDirectReader iReader, SQLReaderResult SqlDataResult) {
                                        while (SqlDataResult.DataReader.Read()) {
                                            iReader.CancelCheck();
                                            TypeSA tmp = new TypeSA();
                                            tmp.type = SqlDataResult.DataReader.GetInt32(1);
                                            
                                            string TmpQ = SqlDataResult.DataReader.GetString(0).TrimStart('0').Trim();
                                            
                                            // When a code matches several selectors, the last row
                                            // read wins.
                                            if (!listSA.ContainsKey(TmpQ)) {
                                                listSA.Add(TmpQ, tmp);
                                            } else {
                                                listSA[TmpQ] = tmp;
                                            }
                                        }
                                    };
                                    Reader3.Execute(Reader);
                                }
                                
                                // Fixed amounts per article for this store and card type run after
                                // the selector query, so they replace any selector match for the
                                // same code.
                                SQLDirectReader Reader4 = new SQLDirectReader(Reader.SQLConnection, string.Format("SELECT co.code, ct.montant FROM code AS co LEFT JOIN critcode AS cc ON(co.no_code = cc.no_code) LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) LEFT JOIN article AS a ON(cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille) LEFT JOIN critmodtypecarte AS ct ON(a.no_article = ct.no_article) WHERE cc.no_critmod IN ({0}) AND a.no_magasin = '{1}' AND no_typecarte = '{2}'", listeCrit, _ProtegerSQL(No_Magasin), _ProtegerSQL(Carte.TypeCarte.No_Interne)));

                                Reader4.DatasTraitment += delegate(SQLDirectReader iReader, SQLReaderResult SqlDataResult) {
                                    while (SqlDataResult.DataReader.Read()) {
                                        iReader.CancelCheck();
                                        // Null and zero amounts are skipped and leave any selector
                                        // match in place.
                                        if (!SqlDataResult.DataReader.IsDBNull(1)) {
                                            TypeSA tmp = new TypeSA();
                                            tmp.type = -1;
                                            tmp.Donnee = SqlDataResult.DataReader.GetDecimal(1);
                                            if (tmp.Donnee != 0) {
                                                string TmpQ = SqlDataResult.DataReader.GetString(0).TrimStart('0').Trim();

                                                if (!listSA.ContainsKey(TmpQ)) {
                                                    listSA.Add(TmpQ, tmp);
                                                } else {
                                                    listSA[TmpQ] = tmp;
                                                }

                                            }
                                        }
                                    }
                                };
                                Reader4.Execute(Reader);
                            }
                        };

                        ReadSelectorType.Execute(ProgressTraitment);


                        // First pass: lines with a code are checked against the filtered codes.
                        ListeControleCarte(Carte, listecode, null, listSA);


                    }

                    // Second pass for code-less lines, checked against the sub-families that pass
                    // the filter.
                    if (ListesFaille.Length > 0) {
                        ListesFaille = ListesFaille.Substring(2);
                        string Querie = string.Format("SELECT sf.no_sous_famille FROM sous_famille AS sf WHERE sf.no_sous_famille IN ({0})", ListesFaille);
                        Filtre.FilterQuery(Querie);

                        string TmpWhere = Filtre.SQLFilter;
                        if (TmpWhere != "") {
                            Querie += " AND " + TmpWhere;
                        }

                        List<string> listeSFam = null;

                        SQLDirectReader ReadSelectorType = new SQLDirectReader(ISqlConnectionsPool, Querie);

                        ReadSelectorType.DatasTraitment += delegate(SQLDirectReader iReader, SQLReaderResult SqlDataResult) {
                            // The list stays null when no result is delivered, and is created
                            // empty when the query returns no row.
                            listeSFam = new List<string>();
                            while (SqlDataResult.DataReader.Read()) {
                                iReader.CancelCheck();
                                listeSFam.Add(SqlDataResult.DataReader.GetString(0).TrimStart('0').Trim());
                            }
                        };
                        ReadSelectorType.Execute(ProgressTraitment);


                        ListeControleCarte(Carte, null, listeSFam, null);
                    }

                }
                
            } else {
                AnnuleBonnusCarte();
            }
        }

        /// <summary>
        /// Marks each undecided live line as counting for the card or not, and sets its gift amount
        /// and selector from ListeSA. A null list disables its own check, which is how the two
        /// passes of the caller split the work.
        /// </summary>
        public void ListeControleCarte(LCarte Carte, List<string> Listecode, List<string> ListeSFam, Dictionary<string, TypeSA> ListeSA) {
            TTypeCarte TmpTypeCarte = Carte.TypeCarte;
            foreach (TDetVte DetVte in DetVtes) {
                if (DetVte.OptionCarte != default(TDetVte.TOptionCarte)) { continue; }
                if (DetVte.Quarantaine == TypeQuarantaine.Quarantaine) { continue; }
                // Code-less items with a sub-family are left for the sub-family pass.
                if (Listecode != null && ListeSFam == null && (DetVte.Code == null || DetVte.Code == "" || DetVte.Code == "%nil%") && DetVte.No_Sous_Famille != "%nil%") { continue; }

                TypeSA type = null;

                bool InVenteCarte = true;

                if (TmpTypeCarte.OptionCarte.Filtre || (Carte.TypeCarte.OptionCarte is TFidelite && (((TFidelite)Carte.TypeCarte.OptionCarte).Avantage == Avantage.CadeauxAccord))) {
                    // A code whose article was not read excludes the line unless the card option
                    // ArtErr allows it.
                    if (DetVte.Code != "" && DetVte.Code != "%nil%" && !DetVte.Article.ReadOk()) {
                        if (!TmpTypeCarte.OptionCarte.ArtErr) {
                            InVenteCarte = false;
                        }
                    } else if (DetVte.Code != "" && DetVte.Code != "%nil%") {
                        string tmp = DetVte.Code.TrimStart('0').Trim();

                        // A code missing from the filtered list excludes the line; without a list,
                        // the line stays eligible.
                        if (Listecode != null && Listecode.IndexOf(tmp) < 0) {
                            InVenteCarte = false;
                        }

                        if (ListeSA != null && ListeSA.ContainsKey(tmp)) {
                            type = ListeSA[tmp];
                        }

                    } else if (ListeSFam != null && ListeSFam.IndexOf(DetVte.No_Sous_Famille) < 0) {
                        InVenteCarte = false;
                    }
                }
                if (InVenteCarte) {
                    DetVte.OptionCarte = TDetVte.TOptionCarte.Oui;
                    if (type != null) {
                        // -1 copies the fixed amount; otherwise the selector's amount and index
                        // are stored so Calcule_Remise_Article can apply it.
                        if (type.type == -1) {
                            DetVte.MontantCadeaux = type.Donnee;
                            DetVte.TypeMC = -1;
                        } else {
                            TSelecteur Select = Carte.TypeCarte.Selecteurs[type.type];
                            // Selector types other than Pourcent and Unitaire leave the line's
                            // gift values as they were.
                            switch (Select.Type) {
                                case TypeSelecteur.Pourcent:
                                    DetVte.MontantCadeaux = Select.Donnee;
                                    DetVte.TypeMC = type.type;
                                    break;
                                case TypeSelecteur.Unitaire:
                                    DetVte.MontantCadeaux = Select.Donnee;
                                    DetVte.TypeMC = type.type;
                                    break;
                            }
                        }
                    } else {
                        // Eligible lines without a gift entry get no gift amount.
                        DetVte.TypeMC = -1;
                        DetVte.MontantCadeaux = 0;
                    }
                } else {
                    // Excluded lines lose any gift amount and selector.
                    DetVte.OptionCarte = TDetVte.TOptionCarte.Non;
                    DetVte.MontantCadeaux = 0;
                    DetVte.TypeMC = -1;
                }
            }
        }


    }
}
