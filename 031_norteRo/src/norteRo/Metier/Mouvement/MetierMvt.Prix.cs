/*
 * Prices the detail lines of stock movements, builds the price-export list of transfer lines for a
 * loaded model, and imports transfer lines into grouped movements that are saved and committed
 * together. SetPrix reads the movement's store row (the detail's grandparent) and its sub-type,
 * then calls GetPAHT and GetPCHT, which choose an article cost column by the transfer price
 * policy. GetPCHT passes the cost through CalculPvE and CalculPrixCoef for the purchase-price
 * coefficient, rounding and currency conversion. ImportationTransfert groups lines by a uniqueness
 * key into one MetierMvt each, opens a transaction per movement, and commits them all or rolls
 * them all back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using logger;
using LoadResources;
using RepCommon;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using RepMetier;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using norteRo.Metier.BaseSetup;

namespace norteRo.Metier.Mouvement
{
    public partial class MetierMvt : CMetier, IOptionOArondi
    {
        #region Methodes Static
        /// <summary>
        /// Returns the descriptions of every universal sub-type whose upper 16 bits equal the given
        /// real type, each followed by a newline; Aucun gives an empty string. Example: a real type
        /// of value 3 matches a universal value of 0x30005, since 0x30005 &gt;&gt; 16 is 3.
        /// </summary>
        public static string GetDescriptions(MetierMvt.TypeRealMvt TypeRealMvt)
        {
            StringBuilder Retour = new StringBuilder();

            foreach (MetierMvt.TypeUniversalMvt TypeUni in Enum.GetValues(typeof(TypeUniversalMvt)))
            {
                // The shift drops the low 16 bits, so only the part of the universal value that
                // carries its real type is compared.
                if (TypeRealMvt != TypeRealMvt.Aucun && (int)TypeUni >> 16 == (int)TypeRealMvt)
                {
                    Retour.Append(EnumDescription.ReturnDescription(TypeUni) + "\n");
                }
            }

            return Retour.ToString();
        }
        #endregion
        #region PrixUnitaire

        /// <summary>
        /// Fills a detail line's article number, supplier cost (pcf) and purchase and sale price
        /// fields from the article rows of the current and linked stores. The sub-type on the store
        /// row decides which fields are set and from which store. PaManuel and PvManuel are true
        /// unless a price was fixed by hand on a row that already exists. A false flag keeps the
        /// stored value.
        /// </summary>
        void SetPrix(TClassTable MvtDet, MagicNumber MagicCritmod)
        {
            // The line's order, together with the critmod magic number, is used to find the
            // article in each store.
            int Ordre = (int)MvtDet["ordre"];
            long No_Magasin = (long)MvtDet.Parent.Parent["no_magasin"];
            // Kept as object because only some branches use it, and they cast it to long. A null
            // value would fail on that cast.
            object No_MagasinLien = MvtDet.Parent.Parent["no_magasinlien"];
            MetierMvt.SaisiePrix SaisiePrix = (MetierMvt.SaisiePrix)MvtDet["manuel"];

            bool PaManuel = true;

            // Si le prix a ete fixe manuellement sur un enregistrement existant
            // alors on ne recalcule pas le prix d'achat
            if (SaisiePrix.HasFlag(MetierMvt.SaisiePrix.FixePc) && !MvtDet.IsCreation)
            {
                // PaManuel only matters in the ReceptionAchTra branches, where it decides whether
                // paht is recomputed.
                PaManuel = false;
            }

            bool PvManuel = true;
            // Si le pv a ete fixe manuellement sur un enregistrement existant
            // alors on ne recalcule pas le pv
            if (SaisiePrix.HasFlag(MetierMvt.SaisiePrix.FixePv) && !MvtDet.IsCreation)
            {
                // When false, every branch that would write a sale price (pvht or pvttc) leaves
                // the existing value in place.
                PvManuel = false;
            }

            TClassTable Article = null;
            switch ((MetierMvt.TypeUniversalMvt)MvtDet.Parent.Parent["soustype"])
            {
                case MetierMvt.TypeUniversalMvt.EmissionTra:
                case MetierMvt.TypeUniversalMvt.PrepaTra:
                case MetierMvt.TypeUniversalMvt.CommandInterne:
                case MetierMvt.TypeUniversalMvt.EmissionCorrectionAutoTra:
                    // On the emitting side of a transfer or internal order, both prices are
                    // recomputed from the current store's article, whatever the manual flags say.
                    Article = GetArticle(No_Magasin, MagicCritmod, Ordre);
                    if (Article != null)
                    {
                        MvtDet["no_article"] = Article["no_article"];
                        MvtDet["pcf"] = Article["pa_hc"];
                        GetPAHT(Article, MvtDet, "paht");
                        // pvht is always overwritten here, because GetPCHT is called with no store
                        // numbers and so without currency conversion.
                        GetPCHT(Article, MvtDet, "pvht");
                    }

                    break;
                case MetierMvt.TypeUniversalMvt.PrepaTraVte:
                case MetierMvt.TypeUniversalMvt.CommandInterneVte:
                    Article = GetArticle(No_Magasin, MagicCritmod, Ordre);
                    if (Article != null)
                    {
                        MvtDet["no_article"] = Article["no_article"];
                        MvtDet["pcf"] = Article["pa_hc"];
                        // On these sale-linked sub-types the purchase price is always refreshed,
                        // and the sale price only when it was not fixed by hand.
                        GetPAHT(Article, MvtDet, "paht");

                        if (PvManuel)
                        {
                            GetPCHT(Article, MvtDet, "pvht");
                        }
                    }

                    break;
                case MetierMvt.TypeUniversalMvt.EmissionVteTra:
                case MetierMvt.TypeUniversalMvt.EmissionVteCdeTra:
                    Article = GetArticle(No_Magasin, MagicCritmod, Ordre);
                    if (Article != null)
                    {
                        MvtDet["no_article"] = Article["no_article"];
                        MvtDet["pcf"] = Article["pa_hc"];
                        GetPAHT(Article, MvtDet, "paht");

                        if (PvManuel)
                        {
                            GetPCHT(Article, MvtDet, "pvht");
                        }
                    }
                    break;
                case MetierMvt.TypeUniversalMvt.EmissionRet:
                    Article = GetArticle(No_Magasin, MagicCritmod, Ordre);
                    if (Article != null)
                    {
                        MvtDet["no_article"] = Article["no_article"];
                        MvtDet["pcf"] = Article["pa_hc"];

                        GetPAHT(Article, MvtDet, "paht");
                        // For a return emission, the transfer price is computed from the linked
                        // store's article with the Pamp policy forced. The current store is passed
                        // as the fourth argument and the linked store as the fifth, so
                        // CalculPrixCoef converts between their currencies.
                        TClassTable ArticlePamp = GetArticle((long)No_MagasinLien, MagicCritmod, Ordre);
                        if (ArticlePamp != null)
                        {
                            GetPCHT(ArticlePamp, MvtDet, "pvht", No_Magasin, (long)No_MagasinLien, MetierMvt.PolitiquePrixCession.Pamp);
                        }
                    }
                    break;
                case MetierMvt.TypeUniversalMvt.ReceptionRet:
                    Article = GetArticle(No_Magasin, MagicCritmod, Ordre);
                    if (Article != null)
                    {
                        MvtDet["no_article"] = Article["no_article"];
                        MvtDet["pcf"] = Article["pa_hc"];

                        GetPAHT(Article, MvtDet, "paht");
                        TClassTable ArticlePamp = GetArticle((long)No_MagasinLien, MagicCritmod, Ordre);
                        // A return reception does the same but forces the Pa policy. It runs only
                        // when the current store's article was found.
                        GetPCHT(ArticlePamp, MvtDet, "pvht", No_Magasin, (long)No_MagasinLien, MetierMvt.PolitiquePrixCession.Pa);
                    }
                    break;
                case MetierMvt.TypeUniversalMvt.ReceptionTra:
                case MetierMvt.TypeUniversalMvt.ReceptionCorrectionAutoTra:
                    Article = GetArticle(No_Magasin, MagicCritmod, Ordre);
                    if (Article != null)
                    {
                        MvtDet["no_article"] = Article["no_article"];
                        MvtDet["pcf"] = Article["pa_hc"];

                        if (PvManuel)
                        {
                            // The receiving store's own retail price is copied first.
                            // SetPvModificationDepot may then replace it with the linked store's
                            // price.
                            MvtDet["pvttc"] = Article["pva"];
                        }
                    }

                    // This lookup runs even when the current store has no article. The transfer
                    // price then comes from the linked store's article only.
                    TClassTable ArticlePvmodif = GetArticle((long)No_MagasinLien, MagicCritmod, Ordre);
                    if (ArticlePvmodif != null)
                    {
                        SetPvModificationDepot(MvtDet, ArticlePvmodif, PvManuel, No_Magasin, (long)No_MagasinLien);
                        // The receiving line's purchase price is the sender's transfer price,
                        // computed with the policy from the movement's store row and converted
                        // from one store's currency to the other's.
                        GetPCHT(ArticlePvmodif, MvtDet, "paht", No_Magasin, (long)No_MagasinLien);
                    }
                    break;
                case MetierMvt.TypeUniversalMvt.ReceptionAchTra:
                case MetierMvt.TypeUniversalMvt.ReceptionAchCdeTra:
                    Article = GetArticle(No_Magasin, MagicCritmod, Ordre);
                    if (Article != null)
                    {
                        MvtDet["no_article"] = Article["no_article"];
                        MvtDet["pcf"] = Article["pa_hc"];

                        if (PvManuel)
                        {
                            MvtDet["pvttc"] = Article["pva"];
                        }
                    }

                    TClassTable ArticlePvmodifA = GetArticle((long)No_MagasinLien, MagicCritmod, Ordre);
                    if (ArticlePvmodifA != null)
                    {
                        SetPvModificationDepot(MvtDet, ArticlePvmodifA, PvManuel, No_Magasin, (long)No_MagasinLien);

                        if (PaManuel)
                        {
                            // Unlike the plain reception branch above, this one does not recompute
                            // paht when the purchase price was fixed by hand on an existing line.
                            GetPCHT(ArticlePvmodifA, MvtDet, "paht", No_Magasin, (long)No_MagasinLien);
                        }
                    }
                    break;
                case MetierMvt.TypeUniversalMvt.Devis:
                case MetierMvt.TypeUniversalMvt.CdeClient:
                case MetierMvt.TypeUniversalMvt.VteEnGros:
                    Article = GetArticle(No_Magasin, MagicCritmod, Ordre);
                    if (Article != null)
                    {
                        MvtDet["no_article"] = Article["no_article"];
                        MvtDet["pcf"] = Article["pa_hc"];

                        GetPAHT(Article, MvtDet, "paht");

                        if (PvManuel)
                        {
                            // For quotes, customer orders and wholesale sales, the price-policy
                            // logic of GetPCHT writes pvttc instead of a pre-tax field.
                            GetPCHT(Article, MvtDet, "pvttc");
                        }
                    }
                    break;
                case MetierMvt.TypeUniversalMvt.Retrocession:
                    Article = GetArticle(No_Magasin, MagicCritmod, Ordre);
                    if (Article != null)
                    {
                        MvtDet["no_article"] = Article["no_article"];
                        MvtDet["pcf"] = Article["pa_hc"];

                        GetPAHT(Article, MvtDet, "paht");

                        if (PvManuel)
                        {
                            GetPCHT(Article, MvtDet, "pvht");
                        }
                    }
                    break;
                default:
                    Article = GetArticle(No_Magasin, MagicCritmod, Ordre);
                    if (Article != null)
                    {
                        MvtDet["no_article"] = Article["no_article"];
                        MvtDet["pcf"] = Article["pa_hc"];
                        // By default the purchase price goes through GetPCHT, so it gets the
                        // policy, the coefficient and rounding. The sale price is the article's
                        // retail price (pva) taken as is.
                        GetPCHT(Article, MvtDet, "paht");

                        if (PvManuel)
                        {
                            MvtDet["pvttc"] = Article["pva"];
                        }
                    }
                    break;
            }

            // When the article row is itself new, the line also receives the article's no_article
            // field data through SetChampDonnee, on top of the plain value copied in the branch.
            if (Article != null && Article.IsCreation)
            {
                MvtDet.SetChampDonnee("no_article", Article.GetChampDonnee("no_article"));
            }
        }

        /// <summary>
        /// Sets or clears bit 4 of the line's manuel flags, marking a sale price imposed by the
        /// depot. The bit is set, and pvttc is copied from the linked store's article, only when
        /// three things hold: the price was not fixed by hand, the shop price policy is PvDepot,
        /// and IsDepot holds for the linked store and its currency. Example: manuel 1 becomes 5,
        /// and 5 stays 5. In the other case, 5 becomes 1.
        /// </summary>
        private void SetPvModificationDepot(TClassTable MvtDet, TClassTable ArticleLien, bool PvManuel, long No_Magasin, long No_MagasinLien)
        {
            // On dit que la modification de pv par le depot n'a pas ete saisi si il y a deja eu une fixation manuelle
            if (PvManuel && GetMvtEntPolitiquePrixBoutique() == MetierMvt.PolitiquePrixBoutique.PvDepot && _DicNomMagasins[No_Magasin].IsDepot((object)No_MagasinLien, _DicNomMagasins[No_MagasinLien].No_Monnaies))
            {
                // mise a jour du manuel. on met le bit de valeur 4 a zero
                // ensuite on le passe a un
                MvtDet["manuel"] = ((int)MvtDet["manuel"] & ~4) + 4;
                // The depot's retail price replaces the local one that SetPrix copied just before.
                MvtDet["pvttc"] = ArticleLien["pva"];
            }
            else
            {
                // Clearing the bit in every other case means a flag set by an earlier call does
                // not survive once the conditions no longer hold.
                MvtDet["manuel"] = ((int)MvtDet["manuel"] & ~4);
            }
        }

        /// <summary>
        /// Writes a transfer price into the field Champ from one article cost column chosen by the
        /// price policy. The fourth and fifth arguments are store numbers; a value of 0 leaves that
        /// store's currency at 0, which turns off conversion in CalculPrixCoef. Pamp, Pcf and Pa
        /// always overwrite the field. The Manuel policies and any unlisted one fill it only when
        /// it is null. Tarification copies a pv column as is, with no coefficient, rounding or
        /// conversion.
        /// </summary>
        void GetPCHT(TClassTable Article, TClassTable MvtDet, string Champ, long No_MagasinLien = 0, long No_Magasin = 0, MetierMvt.PolitiquePrixCession ForcePolitiquePrixCession = PolitiquePrixCession.Aucune)
        {
            long No_MonnaiesLien = 0;
            long No_Monnaies = 0;

            if (No_MagasinLien != 0)
            {
                No_MonnaiesLien = _DicNomMagasins[No_MagasinLien].No_Monnaies;
            }

            if (No_Magasin != 0)
            {
                No_Monnaies = _DicNomMagasins[No_Magasin].No_Monnaies;
            }

            if (ForcePolitiquePrixCession == MetierMvt.PolitiquePrixCession.Aucune)
            {
                // Without a forced policy, the policy comes from the movement's store row, which
                // is the detail's grandparent.
                ForcePolitiquePrixCession = GetMvtMvtMagasinPolitiquePrixCession(MvtDet.Parent.Parent);
            }

            switch (ForcePolitiquePrixCession)
            {
                case MetierMvt.PolitiquePrixCession.Pamp:
                    MvtDet[Champ] = CalculPvE((decimal)Article["pamp"], No_MonnaiesLien, No_Monnaies, MvtDet.Parent.Parent);
                    break;
                case MetierMvt.PolitiquePrixCession.Pcf:
                    MvtDet[Champ] = CalculPvE((decimal)Article["pa_hc"], No_MonnaiesLien, No_Monnaies, MvtDet.Parent.Parent);
                    break;
                case MetierMvt.PolitiquePrixCession.Pa:
                    MvtDet[Champ] = CalculPvE((decimal)Article["pa"], No_MonnaiesLien, No_Monnaies, MvtDet.Parent.Parent);
                    break;
                case MetierMvt.PolitiquePrixCession.Tarification:
                    Tarification Tarification = (Tarification)MvtDet["tarification"];

                    if (Tarification == Tarification.AUCUNE)
                    {
                        // A Tarification policy needs a tariff chosen on the line. AUCUNE stops
                        // the pricing with a translated error instead of reading a column.
                        throw new UEG_Exception(enumException.pasDeMessage, LoadPack.Translate("La tarification ne peut être de type aucune"));
                    }

                    // The column name comes from GetNomTarification. The cast to decimal fails if
                    // that column is missing or null on the article.
                    MvtDet[Champ] = (decimal)Article[GetNomTarification(Tarification)];
                    break;
                case MetierMvt.PolitiquePrixCession.ManuelPamp:
                    // The Manuel policies keep a price already entered on the line and compute one
                    // only when the field is empty.
                    if (MvtDet[Champ] == null)
                    {
                        MvtDet[Champ] = CalculPvE((decimal)Article["pamp"], No_MonnaiesLien, No_Monnaies, MvtDet.Parent.Parent);
                    }
                    break;
                case MetierMvt.PolitiquePrixCession.ManuelPa:
                    if (MvtDet[Champ] == null)
                    {
                        MvtDet[Champ] = CalculPvE((decimal)Article["pa"], No_MonnaiesLien, No_Monnaies, MvtDet.Parent.Parent);
                    }
                    break;
                case MetierMvt.PolitiquePrixCession.ManuelPcf:
                    if (MvtDet[Champ] == null)
                    {
                        MvtDet[Champ] = CalculPvE((decimal)Article["pa_hc"], No_MonnaiesLien, No_Monnaies, MvtDet.Parent.Parent);
                    }
                    break;
                default:
                    if (MvtDet[Champ] == null)
                    {
                        MvtDet[Champ] = CalculPvE((decimal)Article["pamp"], No_MonnaiesLien, No_Monnaies, MvtDet.Parent.Parent);
                    }
                    break;
            }
        }

        /// <summary>
        /// Applies the store row's purchase-price coefficient before rounding or conversion.
        /// Example: a cost of 10.00 with a coefficient of 1.5 gives 15.00, then rounded to the
        /// decimal count.
        /// </summary>
        decimal CalculPvE(decimal Valeur, long No_MonnaiesLien, long No_Monnaies, TClassTable MvtMagasin)
        {
            return CalculPrixCoef(Valeur * GetMvtMagasinCoefPa(MvtMagasin), No_MonnaiesLien, No_Monnaies);
        }

        /// <summary>
        /// Rounds to the configured decimal count, or to 4 decimals when a unit model is active. It
        /// converts only when both currencies are known and differ. Math.Round uses banker's
        /// rounding by default, so 2.345 at 2 decimals gives 2.34 while 2.355 gives 2.36.
        /// </summary>
        decimal CalculPrixCoef(decimal Valeur, long No_MonnaiesLien, long No_Monnaies)
        {
            int TailleD = _ParamsValues.LocalComportement.TailleDecimal;

            if (GetModeleUnite() != SystemeMetrique.Aucun)
            {
                TailleD = 4;
            }

            if (No_Monnaies == 0 || No_MonnaiesLien == 0 || No_MonnaiesLien == No_Monnaies)
            {
                return Math.Round(Valeur, TailleD);
            }
            else
            {
                // Both currency numbers must be keys of _DicMonnaies. The conversion is done by
                // the source currency's ToConvert with the target currency and the decimal count.
                return _DicMonnaies[No_MonnaiesLien].ToConvert(Valeur, _DicMonnaies[No_Monnaies], TailleD);
            }
        }

        /// <summary>
        /// Maps a tariff to a sale-price column by adding its numeric value to the code of 'a'.
        /// Example: value 1 gives 'b' and the column "pvb", and value 2 gives "pvc". The mapping
        /// relies on the enum values following the column letters.
        /// </summary>
        private string GetNomTarification(Tarification Tarification)
        {
            // on recupere la lettre qui correspond a la tarification a partir de la valeur ascii (car a < b < c ...) : 'a' = 97
            // on cast la valeur en char pour avoir la lettre et on la convertit en string
            return "pv" + (Convert.ToChar(97 + (int)Tarification).ToString());
        }

        /// <summary>
        /// Copies a raw article cost into Champ by the price policy of the movement's store row,
        /// without the coefficient, rounding or currency conversion that GetPCHT applies.
        /// Tarification and the Manuel policies fall to the default, which writes pamp only when
        /// the field is still empty.
        /// </summary>
        void GetPAHT(TClassTable Article, TClassTable MvtDet, string Champ)
        {
            switch (GetMvtMvtMagasinPolitiquePrixCession(MvtDet.Parent.Parent))
            {
                case MetierMvt.PolitiquePrixCession.Pamp:
                    MvtDet[Champ] = (decimal)Article["pamp"];
                    break;
                case MetierMvt.PolitiquePrixCession.Pcf:
                    MvtDet[Champ] = (decimal)Article["pa_hc"];
                    break;
                case MetierMvt.PolitiquePrixCession.Pa:
                    MvtDet[Champ] = (decimal)Article["pa"];
                    break;
                default:
                    if (MvtDet[Champ] == null)
                    {
                        MvtDet[Champ] = (decimal)Article["pamp"];
                    }
                    break;
            }
        }
        #endregion
        #region Gestion Modele

        /// <summary>
        /// Looks up a saved critmod row of the current model by its number, skipping rows still
        /// being created, and returns its price line for one emitter and receiver pair. It returns
        /// null when no model is loaded or no saved row matches.
        /// </summary>
        public MetierMvt.MvtPrixTra GetPrixTra(long NoMagasinEmetteur, long NoMagasinRecepteur, long No_Critmod)
        {
            if (_ModeleEnCours == null)
            {
                return null;
            }

            // On recupere la ligne de TRA
            TClassTables Tablescritmod = _ModeleEnCours.GetTables("critmod");
            TClassTable Critmod = null;

            foreach (TClassTable Temp in Tablescritmod)
            {
                if (!Temp.IsCreation && (long)Temp["no_critmod"] == No_Critmod)
                {
                    Critmod = Temp;
                    break;
                }
            }

            if (Critmod != null)
            {
                return GetPrixTra(NoMagasinEmetteur, NoMagasinRecepteur, Critmod);
            }

            return null;
        }

        /// <summary>
        /// Wraps the single receiver in a set and returns only the first price line found, or null.
        /// For a size-managed row (pm) the list can hold one entry per size, so only the first size
        /// is returned.
        /// </summary>
        public MetierMvt.MvtPrixTra GetPrixTra(long NoMagasinEmetteur, long NoMagasinRecepteur, TClassTable Critmod)
        {
            HashSet<long> HashMagasin = new HashSet<long>();
            HashMagasin.Add(NoMagasinRecepteur);

            var Retour = GetPrixTras(NoMagasinEmetteur, HashMagasin, Critmod);

            if (Retour.Count > 0)
            {
                return Retour[0];
            }

            return null;
        }

        /// <summary>
        /// Builds the price lines for every critmod row and every store in _HashMagasin.
        /// </summary>
        public List<MetierMvt.MvtPrixTra> GetPrixTras(long NoMagasinEmetteur)
        {
            return GetPrixTras(NoMagasinEmetteur, _HashMagasin);
        }

        /// <summary>
        /// The entry configuration type sets the movement direction for the whole call. It also
        /// decides whether the emitter takes part in the store key: NoMagasinEmetted is set to null
        /// for supplier receptions, adjustments, quotes, customer or supplier orders, tariffs,
        /// labels and customer sales. A store adds lines only when its key is found in
        /// _DicMvtMagasin. Each matching critmod row gives one line, or one line per size with a
        /// non-blank label when the row is size-managed.
        /// </summary>
        List<MetierMvt.MvtPrixTra> GetPrixTras(long NoMagasinEmetteur, HashSet<long> HashMagasin, TClassTable Critmod = null)
        {
            object NoMagasinEmetted = NoMagasinEmetteur;
            var ListPrixExportation = new List<MetierMvt.MvtPrixTra>();

            if (_ModeleEnCours == null)
            {
                return ListPrixExportation; // Pas de modele ...
            }

            var Tablescritmod = _ModeleEnCours.GetTables("critmod");
            List<MvtTaille> ListTaille = null;
            SensMvt SensMvt = SensMvt.Aucun;

            switch (GetMvtEntTypeEntConfiguration())
            {
                    // Entree en stock:
                case TypeRealMvt.ReceptionFournisseur:
                case TypeRealMvt.AjustementStock:
                    SensMvt = SensMvt.Credit;
                    // Setting the emitter to null both removes it from the store key and passes
                    // null as the emitter to every MvtPrixTra built below.
                    NoMagasinEmetted = null;
                    break;
                case TypeRealMvt.ReceptionStock:
                    SensMvt = SensMvt.Credit;
                    break;
                case TypeRealMvt.CommandeInterne:
                    SensMvt = SensMvt.Aucun;
                    break;
                case TypeRealMvt.Devis:
                case TypeRealMvt.CommmandeClient:
                case TypeRealMvt.Tarification:
                case TypeRealMvt.Etiquette:
                    SensMvt = SensMvt.Aucun;
                    NoMagasinEmetted = null;
                    break;
                    // Sortie en stock
                case TypeRealMvt.EmissionStock:
                    SensMvt = SensMvt.Credit;
                    break;
                case TypeRealMvt.CommandeFournisseur:
                    SensMvt = SensMvt.Aucun;
                    NoMagasinEmetted = null;
                    break;
                case TypeRealMvt.VenteClient:
                    SensMvt = SensMvt.Debit;
                    NoMagasinEmetted = null;
                    break;
                default:
                    break;
            }

            // Pour chaque magasin.
            foreach (long No_MagasinRecepteur in HashMagasin)
            {
                // The same configuration type is switched on again for each store to build the key
                // that finds that store's movement row.
                string Clef = "";

                switch (GetMvtEntTypeEntConfiguration())
                {
                    case TypeRealMvt.EmissionStock:
                    case TypeRealMvt.ReceptionStock:
                        // pas accéder à ceux ci
                        if (NoMagasinEmetted != null && NoMagasinEmetteur == No_MagasinRecepteur)
                        {
                            continue;
                        }

                        // On prend le mouvement sur le recepteur
                        Clef = _CleMag(No_MagasinRecepteur, (int)SensMvt, NoMagasinEmetted);
                        break;
                    case TypeRealMvt.CommandeInterne:
                        // pas accéder à ceux ci
                        if (NoMagasinEmetted != null && NoMagasinEmetteur == No_MagasinRecepteur)
                        {
                            continue;
                        }

                        // On prend le tranfert du coté de l'emetteur car les variables emettrice et recepteur vont etre inverses cote modele
                        Clef = _CleMag(NoMagasinEmetteur, (int)SensMvt, No_MagasinRecepteur);
                        break;
                    default:
                        Clef = _CleMag(No_MagasinRecepteur, (int)SensMvt, null);
                        break;
                }

                // on recupere les magicnumber correspondant aux bons mvtmagasins
                if (_DicMvtMagasin.ContainsKey(Clef))
                {
                    foreach (TClassTable Temp in Tablescritmod)
                    {
                        // With no critmod given, every row of the model qualifies. Otherwise only
                        // rows with the same magic number do.
                        if (Critmod == null || Critmod.MagicNumber.Magic == Temp.MagicNumber.Magic)
                        {
                            if (!(bool)Temp["pm"])
                            {
                                ListPrixExportation.Add(new MvtPrixTra(this, No_MagasinRecepteur, NoMagasinEmetted, (int)SensMvt, Temp, null));
                            }
                            else
                            {
                                if (ListTaille == null)
                                {
                                    // Sizes are loaded once, on the first size-managed row, and
                                    // reused for later rows and stores.
                                    ListTaille = GetTailles();
                                }

                                foreach (MvtTaille Taille in ListTaille)
                                {
                                    // Sizes with a blank label are left out and produce no price
                                    // line.
                                    if (Taille.libTaille.Trim() != "")
                                    {
                                        ListPrixExportation.Add(new MvtPrixTra(this, No_MagasinRecepteur, NoMagasinEmetted, (int)SensMvt, Temp, Taille));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return ListPrixExportation;
        }
        #endregion
        #region Transfert
        /// <summary>
        /// Permet de gerer l'import des mouvements de transfert
        /// </summary>
        /// <param name="ContexteMetier"></param>
        /// <param name="DicLignes"></param>
        /// <param name="DicMetierMvt"></param>
        /// <param name="Libelle"></param>
        /// <param name="Coef_Pa"></param>
        /// <param name="TypeUniversalMvt"></param>
        /// <param name="PolitiqueDeSaisie"></param>
        /// <param name="ListInsPlus"></param>
        /// <param name="LogWriter"></param>
        public static void ImportationTransfert(ContexteMetier ContexteMetier, Dictionary<string, LigneTra> DicLignes, Dictionary<string, MetierMvt> DicMetierMvt, string Libelle, decimal Coef_Pa, MetierMvt.TypeUniversalMvt TypeUniversalMvt = MetierMvt.TypeUniversalMvt.Aucun, MetierMvt.PolitiqueDeSaisie PolitiqueDeSaisie = MetierMvt.PolitiqueDeSaisie.Aucune, Instructions ListInsPlus = null, LogWriter LogWriter = null, bool ClotureAuto = true, bool AutoCoef = false)
        {
            // Two progress steps are declared, and the first one is sized to the number of input
            // lines.
            ContexteMetier.ProgressTraitment.Stats.ClearSteps();
            ContexteMetier.ProgressTraitment.Stats.AddStep(new TemplateObjet.ProgressStep(LoadPack.Translate("Pré-calcul du bon"), LoadPack.Translate("Préparation de la validation du bon"), true));
            ContexteMetier.ProgressTraitment.Stats.AddStep(new TemplateObjet.ProgressStep(LoadPack.Translate("Enregistrement des données dans la base"), LoadPack.Translate("Enregistre les données des bons dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"), true));

            ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, DicLignes.Count);

            // BEGIN TRANSACTION
            try
            {
                // Lines that share a uniqueness key are gathered into one movement. The first such
                // line creates and sets it up; later lines only add links, critmod rows and
                // quantities.
                foreach (LigneTra Ligne in DicLignes.Values)
                {
                    MetierMvt Mvt;

                    // Checks for cancellation on each line. A CancelException is caught below,
                    // which rolls back every movement created so far.
                    ContexteMetier.ProgressTraitment.CancelCheck();

                    if (Ligne.Tailles.Count == 0)
                    {
                        // A line without sizes carries no quantities and neither creates nor
                        // changes a movement.
                        continue;
                    }

                    string CleUnicite = CalculCleUnicite(Ligne);

                    // Pas cree on creer un bon
                    Mvt = null;

                    if (!DicMetierMvt.ContainsKey(CleUnicite))
                    {
                        // On devine le type mouvement si il n'a pas ete saisie
                        Mvt = CreateMvt(ContexteMetier, TypeUniversalMvt == MetierMvt.TypeUniversalMvt.Aucun ? Ligne.TypeUniversalMvt : TypeUniversalMvt);
                        // All store selections are cleared, then only the emitter and the receiver
                        // are selected.
                        Mvt.SetAllMagasins(false);
                        Mvt.SetMagasins(Convert.ToInt64(Ligne.No_MagasinE), true);
                        Mvt.SetMagasins(Convert.ToInt64(Ligne.No_MagasinR), true);

                        Mvt.SetMvtEntCoefPa(Coef_Pa);
                        Mvt.SetMvtEntDateValeur(Ligne.DateTra);
                        Mvt.SetMvtEntNoCollection(Convert.ToInt64(Ligne.No_Collection));

                        Mvt.SetMvtEntLibelle(Libelle);

                        if (PolitiqueDeSaisie != PolitiqueDeSaisie.Aucune)
                        {
                            Mvt.SetMvtEntPolitiqueDeSaisie(PolitiqueDeSaisie);
                        }

                        // A value of -1 on the line means no price policy was given, and the
                        // movement keeps its default.
                        if (Ligne.PolitiquePrixCession != -1)
                        {
                            Mvt.SetMvtEntPolitiquePrixCession((PolitiquePrixCession)Ligne.PolitiquePrixCession, ContexteMetier);
                        }

                        if (Ligne.PolitiquePrixBoutique != -1)
                        {
                            Mvt.SetMvtEntPolitiquePrixBoutique((PolitiquePrixBoutique)Ligne.PolitiquePrixBoutique);
                        }

                        MagicNumber MagicNumberEmetteur, MagicNumberRecepteur;

                        // Creates the transfer header rows and returns their magic numbers. The
                        // receiver's number can be null, so its tag is set only when present.
                        Mvt.AddEnteteTransfert(Convert.ToInt64(Ligne.No_MagasinE), Convert.ToInt64(Ligne.No_MagasinR), out MagicNumberEmetteur, out MagicNumberRecepteur);

                        Mvt.SetMvtMagasinsTag(MagicNumberEmetteur, Ligne.TagTra);

                        if (MagicNumberRecepteur != null)
                        {
                            Mvt.SetMvtMagasinsTag(MagicNumberRecepteur, Ligne.TagTra);
                        }

                        // Verification existance
                        if (ControlMetier(Mvt, LogWriter, DicMetierMvt, ContexteMetier.UserParam))
                        {
                            // When ControlMetier reports a problem, the whole import returns at
                            // once. No commit or rollback runs for movements already held in
                            // DicMetierMvt.
                            return;
                        }

                        Mvt.SetAutoCoefficient(AutoCoef);

                        DicMetierMvt.Add(CleUnicite, Mvt);

                        MetierMvt Mvt2 = Mvt;

                        // Each movement opens its own transaction. Its closing event validates the
                        // movement and writes its negative journal only when ClotureAuto is set. A
                        // log is saved only when a LogWriter was given.
                        Mvt2.BeginTransation(ContexteMetier, true).InterContexteTransaction.EvCloture += (sender, e) =>
                        {
                            if (ClotureAuto)
                            {
                                Mvt2.SetValideMvt(ContexteMetier, false);

                                Dictionary<string, MetierMvt> ListMvtMetierValider = new Dictionary<string, MetierMvt>();
                                // The journal routine takes a dictionary, so this one movement is
                                // wrapped under an empty key.
                                ListMvtMetierValider.Add("", Mvt2);

                                EcritureJournalNegatif(ContexteMetier, true, ListMvtMetierValider, LogWriter);

                                if (LogWriter != null)
                                {
                                    SauveLog(LogWriter, ContexteMetier, e.NoReturns);
                                }
                            }
                        };
                    }
                    else
                    {
                        Mvt = DicMetierMvt[CleUnicite];
                    }

                    // On gere les liens
                    if (Ligne.LienLigneTra != null && Ligne.LienLigneTra.No_MvtMagasinsLien.Count == 0)
                    {
                        Ligne.LienLigneTra.No_MvtMagasinsLien.AddRange(Mvt.GetMvtMagasinsMagicField());
                    }

                    Mvt.AddLien(Ligne.No_MvtMagasinsLien);

                    // On met a jour les modele critmod
                    Mvt.LoadCritMod(ContexteMetier, Ligne.No_CritMod);

                    // On met a jour les quantites
                    MvtTransfert MvtTransfert = Mvt.GetTransfert(Convert.ToInt64(Ligne.No_MagasinE), Convert.ToInt64(Ligne.No_MagasinR), Convert.ToInt64(Ligne.No_CritMod), MetierMvt.MvtTransfert.TypeLigneAffiche.Demande);

                    if (MvtTransfert != null)
                    {
                        foreach (var Taille in Ligne.Tailles.Values)
                        {
                            // Each size's quantity is set by its order, so a second line with the
                            // same key and critmod overwrites sizes with the same order.
                            MvtTransfert.SetQuantite(ContexteMetier, Taille.Ordre, Taille.Qte);
                        }

                        // Forcing the header save and running the pre-save step before
                        // BlockSauvegarde prepares the movement for the block save below.
                        Mvt._ForceSauveEntete = true;
                        Mvt.OnAvantSauvegarde(ContexteMetier);
                        Mvt.BlockSauvegarde();
                    }
                }

                // sauvegarde

                try
                {
                    if (ListInsPlus != null)
                    {
                        // SauvegardeParBlock runs once, with the extra instructions and a block
                        // size of 30, on the first movement only because of the break. Its
                        // JobTypes are restored in finally even if the save fails.
                        foreach (var Mvt in DicMetierMvt)
                        {
                            JobTypes InitialJobType = Mvt.Value.JobTypes;
                            try
                            {
                                Mvt.Value.SauvegardeParBlock(30, ListInsPlus);
                                break;
                            }
                            finally
                            {
                                Mvt.Value.JobTypes = InitialJobType;
                            }
                        }
                    }

                    // Commits run only after the block save, one movement at a time.
                    foreach (var Mvt in DicMetierMvt)
                    {
                        Mvt.Value.Commit();
                    }
                }
                catch (CancelException)
                {
                    // Cancelling during save rolls back every movement and ends the import without
                    // raising an error.
                    foreach (var Mvt in DicMetierMvt.Values)
                    {
                        Mvt.RollBack();
                    }
                }
                catch (Exception)
                {
                    foreach (var Mvt in DicMetierMvt.Values)
                    {
                        Mvt.RollBack();
                    }

                    throw;
                }
            }
            catch (CancelException)
            {
                // These outer handlers cover failures while lines are read: a cancel rolls back
                // quietly, and any other error rolls back and is raised again.
                foreach (var Mvt in DicMetierMvt.Values)
                {
                    Mvt.RollBack();
                }
            }
            catch (Exception)
            {
                foreach (var Mvt in DicMetierMvt.Values)
                {
                    Mvt.RollBack();
                }

                throw;
            }

            // COMMIT TRANSACTION
        }
        #endregion
        #region Transfert A jour
        /// <summary>
        /// Permet de gerer l'import des mouvement de commande tranfert a jours
        /// </summary>
        /// <param name="ContexteMetier"></param>
        /// <param name="DicLignes"></param>
        /// <param name="DicMetierMvt"></param>
        /// <param name="Libelle"></param>
        /// <param name="Coef_Pa"></param>
        /// <param name="BonCdes"></param>
        /// <param name="Reliquat"></param>
        /// <param name="Preparation"></param>
        /// <param name="DateValidite"></param>
        /// <param name="DicModeleErreur"></param>
        /// <param name="ListInsPlus"></param>
        /// <param name="LogWriter"></param>
        public static void ImportationTransfertAJourCommande(ContexteMetier ContexteMetier, Dictionary<string, LigneTra> DicLignes, Dictionary<string, MetierMvt> DicMetierMvt, string Libelle, decimal Coef_Pa, List<long> BonCdes, bool Reliquat, bool Preparation, DateTime? DateValidite, Dictionary<string, RefErreur> DicModeleErreur, Instructions ListInsPlus = null, LogWriter LogWriter = null)
        {
            // Forwards to the shared update routine with the order-specific options: the
            // coefficient, the preparation flag and a final flag of true.
            ImportationTransfertAJourX(ContexteMetier, DicLignes, DicMetierMvt, Libelle, Coef_Pa, BonCdes, Reliquat, Preparation, DateValidite, ListInsPlus, LogWriter, true, DicModeleErreur);
        }

        public static void ImportationTransfertAJourTransfert(ContexteMetier ContexteMetier, Dictionary<string, LigneTra> DicLignes, Dictionary<string, MetierMvt> DicMetierMvt, string Libelle, List<long> BonTra, bool Reliquat, DateTime? DateValidite, Dictionary<string, RefErreur> DicModeleErreur, Instructions ListInsPlus = null, LogWriter LogWriter = null)
        {
            // Forwards to the same routine with a coefficient of -1, no preparation and a final
            // flag of false.
            ImportationTransfertAJourX(ContexteMetier, DicLignes, DicMetierMvt, Libelle, -1, BonTra, Reliquat, false, DateValidite, ListInsPlus, LogWriter, false, DicModeleErreur);
        }
        #endregion
    }
}
