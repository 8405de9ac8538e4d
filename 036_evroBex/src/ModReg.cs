/*
 * Wraps one modreg settlement row of a ticket and reads its kind from the flag of the linked
 * reglement row. SetMontant works out the amount by kind: cash and overpayment balance each other
 * through the ticket totals, OUT and IN kinds take the remaining balance with a fixed sign, and
 * currency kinds also fill in the foreign value. Vouchers and prepaid cards are reached through
 * linked sub-tables.
 */
using System;
using System.Collections.Generic;
using IOLicence;
using RepCommon;
using RepMetier;
using C = RepCommon.ComportementReglement;
using cPa = Parametre.CurrentUser;
using cFS = TemplateObjet.API.FormatString;
using norroZo.Utilitaire;
using norteRo.Metier.Vente;

namespace evroBex
{
    partial class MetierDebit
    {


        public class ModReg : MetierData
        {
            
            internal readonly TClassTable _ModReg;
            readonly MetierDebit _MetierDebit;

            internal ModReg(MetierDebit MetierDebit, TClassTable ModReg) : base(ModReg)
            {
                _ModReg = ModReg;
                _MetierDebit = MetierDebit;
            }

            public MetierDebit MetierDebit
            {
                get
                {
                    return _MetierDebit;
                }
            }

            public long? No_ModReg
            {
                get { return (long?)_ModReg["no_modreg"]; }
            }

            public long No_Reglement
            {
                get { return (long)_ModReg["no_reglement"]; }
            }

            public long? No_Monnaies
            {
                get { return (long?)_ModReg.GetTable("reglement")["no_monnaies"]; }
            }

            public C ComportementReglement
            {
                get { return (C)_ModReg.GetTable("reglement")["flag"]; }
            }

            public C TypeReglement
            {
                get { return this.ComportementReglement & C.TYPE_REGLEMENT; }
            }

            /// <summary>
            /// A manual discount has BP_REMISE_MANUELLE set and BP_BACK_SPACE clear; IsRemiseAuto
            /// is the same test with BP_BACK_SPACE set.
            /// </summary>
            public bool IsRemiseManuel
            {
                get { return (this.ComportementReglement & C.BP_REMISE_MANUELLE) == C.BP_REMISE_MANUELLE && (this.ComportementReglement & C.BP_BACK_SPACE) != C.BP_BACK_SPACE; }
            }

            public bool IsRemiseAuto
            {
                get { return (this.ComportementReglement & C.BP_REMISE_MANUELLE) == C.BP_REMISE_MANUELLE && (this.ComportementReglement & C.BP_BACK_SPACE) == C.BP_BACK_SPACE; }
            }

            public bool IsRemise
            {
                get { return (this.ComportementReglement & C.BP_REMISE_MANUELLE) == C.BP_REMISE_MANUELLE; }
            }

            public FidelisaApi.Gain Gain
            {
                get { return (FidelisaApi.Gain)_ModReg["gain"]; }
                set { _ModReg["gain"] = value; }
            }

            public bool IsVerrouTPE
            {
                get { return _ModReg["verroutpe"] != null && (bool)_ModReg["verroutpe"]; }
            }

            public bool IsBonRetour
            {
                get { return this.GetMetierRegBon() != null; }
            }

            /// <summary>
            /// True when no prepaid card is linked, or when the linked card has no parameter
            /// number.
            /// </summary>
            public bool IsCreationCarte
            {
                get
                {
                    if (this.MetierCPCarte != null)
                        return this.MetierCPCarte.GetCPCarteNoCPParam() == null;
                    else
                        return true;
                }
            }

            public MetierCPCarte MetierCPCarte
            {
                get
                {
                    return (MetierCPCarte)_ModReg["metiercpcarte"];
                }
                set
                {
                    // Stores the card object in the row; the existing note covers the key link
                    // that follows.
                    _ModReg["metiercpcarte"] = value;
                    // La carte s'écrit avec le ticket, dans sa transaction (table regcpcarte du règlement) ; le règlement prend sa clé.
                    if (value != null)
                        _ModReg.GetTable("cp_carte").LienTClassTable(ContexteDeLecture.ReBuildContexteDeLecture(_ModReg), value);
                }
            }

            public bool IsReg(C CReglement)
            {
                return (this.ComportementReglement & C.TYPE_REGLEMENT) == CReglement;
            }

            public decimal Rg
            {
                get { return (decimal)_ModReg["rg"]; }
                set { _ModReg["rg"] = value; }
            }

            public DateTime? Date_Dif
            {
                get { return (DateTime?)_ModReg["date_dif"]; }
                set { _ModReg["date_dif"] = value; }
            }


            public decimal? ValeurDevise
            {
                get { return (decimal?)_ModReg["valeurdevise"]; }
                set { _ModReg["valeurdevise"] = value; }
            }

            public string Type_Reg
            {
                // Upper-cased, so labels show the code in capitals.
                get { return ((string)_ModReg.GetTable("reglement")["type_reg"]).ToUpper(); }
            }

            /// <summary>
            /// The stored labels are format strings, filled with the name of the shop's second
            /// currency.
            /// </summary>
            private string _LibelleCourtReg { get { return string.Format(cFS.Style((string)_ModReg.GetTable("reglement")["libellecourt"]), _MetierDebit._MetierJourneeVente.GetSecondeNomMonnaire()); } }
            private string _LibelleLongReg { get { return string.Format(cFS.Style((string)_ModReg.GetTable("reglement")["libelle"]), _MetierDebit._MetierJourneeVente.GetSecondeNomMonnaire()); } }

            public string LibelleCourtReg { get { return Type_Reg + "-" + _LibelleCourtReg; } }
            public string LibelleLongReg { get { return Type_Reg + "-" + _LibelleLongReg; } }



            /// <summary>
            /// Returns the detail shown next to the amount, together with the flag. The tests run
            /// in order: foreign value for currency kinds, deferred date, ticket label for an
            /// overpayment, voucher code for voucher kinds, prepaid card code, discount fraction
            /// for manual discounts, and an empty string otherwise.
            /// </summary>
            public object[] DataReg
            {
                get
                {
                    if ((this.ComportementReglement & (C.DEVISE | C.BP_DEVISE)) != 0)
                        return new object[] { this.ValeurDevise, this.ComportementReglement };
                    else if ((this.ComportementReglement & C.DATE_DIF) != 0)
                        return new object[] { this.Date_Dif, this.ComportementReglement };
                    else if (this.IsReg(C.TROP_PERCU))
                        return new object[] { _MetierDebit.GetLigVteLibelle(), this.ComportementReglement };
                    else if (this.IsReg(C.COMPTANT) || this.IsReg(C.AVOIR) ||
                            this.IsReg(C.BRUT) || this.IsReg(C.BP_REMISE_BON_AVOIR) ||
                            this.IsReg(C.BP_CADEAUX))
                        if (this.IsBonRetour)
                            return new object[] { this.GetMetierRegBon().GetBonCode(), this.ComportementReglement };
                        else
                            return new object[] { "", this.ComportementReglement };
                    else if (this.IsReg(C.BP_CARTE_PPAYER_CREA) || this.IsReg(C.BP_CARTE_PPAYER))
                        if (!IsCreationCarte)
                            return new object[] { this.MetierCPCarte.GetCodeCode(), this.ComportementReglement };
                        else
                            return new object[] { "", this.ComportementReglement };
                    else if ((this.ComportementReglement & C.BP_REMISE_MANUELLE) == C.BP_REMISE_MANUELLE &&
                            (this.ComportementReglement & C.BP_BACK_SPACE) != C.BP_BACK_SPACE)
                        return new object[] { this.GetP100Remise(), this.ComportementReglement };
                    else
                        return new object[] { "", this.ComportementReglement };
                }
            }

            public void ActiveVerrouTPE()
            {
                _ModReg["verroutpe"] = true;
            }

            public void Remove()
            {
                _MetierDebit._LigVte.GetTables("modreg").Remove(_ModReg);
            }

            /// <summary>
            /// Line total less every other settlement, which is what this settlement needs to
            /// balance the ticket. Example: lines of 100 and other settlements of 70 give 30.
            /// </summary>
            private decimal GetTotalRestant()
            {
                return _MetierDebit.GetTotalDetail() - _MetierDebit.GetTotalReg(this);
            }

            /// <summary>
            /// A null amount means the remaining balance.
            /// </summary>
            private decimal GetMontant(decimal? Montant)
            {
                if (Montant == null)
                    return GetTotalRestant();
                else
                    return (decimal)Montant;
            }

            public void SetMontant(decimal? Montant = null)
            {
                // Prepaid card payments are always set to 0.
                if (this.TypeReglement == C.BP_CARTE_PPAYER)
                {
                    this.Rg = 0;
                    return;
                }
                // When no change row exists, this takes the amount and then adds a change row for
                // any surplus. Example: lines of 100 and an overpayment of 120 leave -20, so a
                // cash settlement of -20 is added. When a change row exists and is another row, it
                // is resized to its own remaining balance, or removed when nothing negative
                // remains.
                if (this.TypeReglement == C.TROP_PERCU)
                {
                    ModReg Monnaie = _MetierDebit.RechercherReg(C.MONNAIE, "-");

                    if (Monnaie == null)
                    {
                        this.Rg = (GetMontant(Montant));
                        decimal Reel = _MetierDebit.GetTotalDetail() - _MetierDebit.GetTotalReg();
                        if (Reel < 0)
                            _MetierDebit.AddModReg(C.MONNAIE, Reel);
                    }
                    else
                        if (!Monnaie.Equals(this))
                    {
                        this.Rg = (GetMontant(Montant));
                        decimal NewTropPercu = Monnaie.GetTotalRestant();
                        if (NewTropPercu < 0)
                            Monnaie.Rg = NewTropPercu;
                        else
                            Monnaie.Remove();
                    }
                    else
                        this.Rg = (GetMontant(Montant));
                    return;
                }
                else if (this.TypeReglement == C.MONNAIE)
                {
                    // Same steps for cash. The change row is the first cash row at 0 or below, so
                    // when this row is itself that row, only its amount is set.
                    ModReg TropPercu = _MetierDebit.RechercherReg(C.MONNAIE, "-");

                    if (TropPercu == null)
                    {
                        this.Rg = (GetMontant(Montant));
                        decimal Reel = _MetierDebit.GetTotalDetail() - _MetierDebit.GetTotalReg();
                        if (Reel < 0)
                            _MetierDebit.AddModReg(C.MONNAIE, Reel);
                    }
                    else
                        if (!TropPercu.Equals(this))
                    {
                        this.Rg = (GetMontant(Montant));
                        decimal NewTropPercu = TropPercu.GetTotalRestant();
                        if (NewTropPercu < 0)
                            TropPercu.Rg = NewTropPercu;
                        else
                            TropPercu.Remove();
                    }
                    else
                        this.Rg = (GetMontant(Montant));
                    return;
                }

                // Without an amount, takes the remaining balance when it is positive and 0
                // otherwise; a given amount is made positive. Example: a remaining -10 gives 0,
                // and a given -25 stores 25.
                if ((this.ComportementReglement & C.OUT) != 0)
                {
                    if (Montant == null)
                    {
                        decimal r = GetTotalRestant();
                        if (r >= 0)
                            this.Rg = r;
                        else
                            this.Rg = 0;

                    }
                    else
                        this.Rg = Math.Abs((decimal)Montant);

                }
                else if ((this.ComportementReglement & C.IN) != 0)
                {
                    if (Montant == null)
                    {
                        decimal r = GetTotalRestant();
                        if (r <= 0)
                            this.Rg = r;
                        else
                            this.Rg = 0;
                    }
                    else
                        this.Rg = -Math.Abs((decimal)Montant);

                }
                else if ((this.ComportementReglement & C.DEVISE) != 0)
                {
                    // Converts the amount into the shop's second currency and keeps the local
                    // amount in Rg.
                    this.ValeurDevise = _MetierDebit._MetierJourneeVente.MonnaiesSDMagasin.ToConvert(
                            GetMontant(Montant),
                            _MetierDebit._MetierJourneeVente.MonnaiesMagasin,
                            _MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);
                    this.Rg = GetMontant(Montant);
                }
                else if ((this.ComportementReglement & C.BP_DEVISE) != 0)
                {
                    // Converts with the parity of the settlement's own currency, and DeviseSup
                    // rounds the foreign value up. Without a currency, the amount is 0.
                    if (this.No_Monnaies != null)
                    {
                        this.ValeurDevise = _MetierDebit._MetierJourneeVente.DicParite[(long)this.No_Monnaies].ToConvert(
                            GetMontant(Montant),
                            _MetierDebit._MetierJourneeVente.MonnaiesMagasin,
                            _MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);
                        this.Rg = GetMontant(Montant);

                        if (_MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.OptionVente.DeviseSup)
                            this.ValeurDevise = _MontantSup(ValeurDevise);
                    }
                    else
                        this.Rg = 0;
                }
                else
                    this.Rg = GetMontant(Montant);
            }

            /// <summary>
            /// Ceiling of the foreign value; null gives 0, and 12.10 gives 13.
            /// </summary>
            private decimal _MontantSup(decimal? montant)
            {
                if (montant == null)
                    return 0;
                decimal sup = Math.Truncate((decimal)montant);
                if (sup < (decimal)montant)
                    sup++;
                return sup;
            }


            /// <summary>
            /// Absolute fraction of the line total. Example: -15 on 100 gives 0.15; a total of 0
            /// gives 0.
            /// </summary>
            public decimal GetP100Remise()
            {
                decimal total = _MetierDebit.GetTotalDetail();
                if (total != 0)
                    return Math.Abs(this.Rg / total);
                else
                    return 0;
            }

            /// <summary>
            /// Accepts fractions above 0 up to 1; anything else sets the amount to 0. The amount is
            /// recomputed only when P100 differs from the current fraction at the user's decimal
            /// size, so sending the displayed percentage again leaves Rg as it is. Example: 0.1 on
            /// a total of 250 gives 25 under the discount rounding rule.
            /// </summary>
            public void SetP100Remise(decimal P100)
            {
                if (P100 > 0 && P100 <= 1)
                {
                    if (P100.ToString("n" + cPa.Params.Comportement.TailleDecimal) != this.GetP100Remise().ToString("n" + cPa.Params.Comportement.TailleDecimal))
                        this.Rg = _MetierDebit._MetierJourneeVente.GetArrondiRemise().Round(_MetierDebit.GetTotalDetail() * P100, _MetierDebit._ParamsValues.LocalComportement.TailleDecimal);
                }
                else
                    this.Rg = 0;
            }

            /// <summary>
            /// Returns null when the bonretour sub-table holds no stored voucher, that is, while it
            /// is still in creation.
            /// </summary>
            public MetierBon GetMetierRegBon()
            {
                MetierBon MetierBon = MetierBon.CreateBon(_ModReg.GetTable("bonretour"));
                if (MetierBon.IsCreation())
                {
                    return null;
                }
                else
                    return MetierBon;
            }

            internal void SetBonRetour(MetierBon Bon)
            {
                ContexteDeLecture ContextLigVte = ContexteDeLecture.ReBuildContexteDeLecture(_MetierDebit._LigVte);
                // The voucher row is linked with primary-key checking turned on.
                _ModReg.GetTable("bonretour").LienTClassTable(ContextLigVte, Bon, helasverifierpk: true);
            }


            /// <summary>
            /// Stores the order number and records it on the ticket. A null number is recorded as
            /// 0, because Convert.ToInt64 turns null into 0.
            /// </summary>
            public void SetSiEntCdeCli(long? No_SiEntCdeCli)
            {
                _ModReg["no_sientcdecli"] = No_SiEntCdeCli;
                _MetierDebit.AddCdeClis(Convert.ToInt64(No_SiEntCdeCli));
            }

        }
    }
}
