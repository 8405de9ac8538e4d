/*
 * Declares the named rights that the application checks, as static read-only CSTRights values
 * built once when the type is first used. Each value wraps the exact string it is given. Rights
 * compares names ordinally, so a stored rights text grants a value only when it holds that string
 * with the same case. Nested static classes give dotted names such as "Vente.MODIFPXVTE", and the
 * dot stays part of the name. Values combine with the | operator into one right that Rights grants
 * only when every part is granted. Two values are equal whenever their sorted name lists match.
 */
namespace IOLicence
{
	/// <summary>
	/// Les droits nommés par l'application
	/// </summary>
	public partial struct CSTRights
	{
		/// <summary>
		/// A user's rights text is matched against the string passed here, not against the field
		/// name. At this level the two are kept identical. If two fields are given the same string,
		/// they compare equal and are always granted together. Callers cannot alter these shared
		/// values through Names, because that property returns a copy of the array.
		/// </summary>
		public static readonly CSTRights ACCES = new CSTRights("ACCES");
		/// <summary>
		/// The "Aut" form is a right of its own. Rights matches whole names, so granting
		/// "AddArcticleSpecProfilManager" grants nothing of "AddArcticleSpecProfilManagerAut", and
		/// the reverse. Names are used exactly as spelled, so a stored text must repeat this
		/// spelling.
		/// </summary>
		public static readonly CSTRights AddArcticleSpecProfilManager = new CSTRights("AddArcticleSpecProfilManager");
		public static readonly CSTRights AddArcticleSpecProfilManagerAut = new CSTRights("AddArcticleSpecProfilManagerAut");
		public static readonly CSTRights AddSousFamsFictifProfilManager = new CSTRights("AddSousFamsFictifProfilManager");
		public static readonly CSTRights AddSousFamsFictifProfilManagerAut = new CSTRights("AddSousFamsFictifProfilManagerAut");
		/// <summary>
		/// The trailing "V" makes a separate name. Prefixes never match, so a grant of
		/// "AnnulationDebitAttente" does not cover this one.
		/// </summary>
		public static readonly CSTRights AnnulationDebitAttente = new CSTRights("AnnulationDebitAttente");
		public static readonly CSTRights AnnulationDebitAttenteV = new CSTRights("AnnulationDebitAttenteV");
		public static readonly CSTRights AnnulationVenteProfilManager = new CSTRights("AnnulationVenteProfilManager");
		public static readonly CSTRights AnnulationVenteProfilManagerAut = new CSTRights("AnnulationVenteProfilManagerAut");
		public static readonly CSTRights Annuler_une_zone_globale = new CSTRights("Annuler_une_zone_globale");
		public static readonly CSTRights ArticleHorsStockProfilManager = new CSTRights("ArticleHorsStockProfilManager");
		public static readonly CSTRights ArticleHorsStockProfilManagerAut = new CSTRights("ArticleHorsStockProfilManagerAut");
		/// <summary>
		/// This value is built with no names, so its list is empty. Rights reports it granted for
		/// any user, because the check loops over no names. Combining it with | leaves the other
		/// operand's names unchanged; for example, Aucun | Base_Creer equals Base_Creer.
		/// </summary>
		public static readonly CSTRights Aucun = new CSTRights();
		public static readonly CSTRights Base_Admin = new CSTRights("Base_Admin");
		/// <summary>
		/// Combining these with | puts the names in ordinal order without duplicates, because the
		/// constructor collects them in a SortedSet. For example, Base_Supprimer | Base_Creer |
		/// Base_Creer holds ["Base_Creer", "Base_Supprimer"] and prints as
		/// "Base_Creer|Base_Supprimer". It is granted only if both names are granted.
		/// </summary>
		public static readonly CSTRights Base_Bloquer = new CSTRights("Base_Bloquer");
		public static readonly CSTRights Base_Creer = new CSTRights("Base_Creer");
		public static readonly CSTRights Base_Modifier = new CSTRights("Base_Modifier");
		public static readonly CSTRights Base_Supprimer = new CSTRights("Base_Supprimer");
		/// <summary>
		/// Through Rights, this name never enters the granted or denied sets. Setting it switches
		/// the all-rights flag on or off, and "CST_ALL" or "*" in a rights text sets that flag. A
		/// query for CST_ALL therefore reflects that flag alone. Once the flag is on, every name is
		/// granted except denied ones and the two names that are never granted.
		/// </summary>
		public static readonly CSTRights CST_ALL = new CSTRights("CST_ALL");
		public static readonly CSTRights CTR_CONTROLE_QUARANTAINE = new CSTRights("CTR_CONTROLE_QUARANTAINE");
		public static readonly CSTRights CTR_CONTROLE_QUARANTAINE_CD = new CSTRights("CTR_CONTROLE_QUARANTAINE_CD");
		public static readonly CSTRights CanModifySqlEnvironment = new CSTRights("CanModifySqlEnvironment");
		public static readonly CSTRights Controler_z_Annuler_transaction_en_cours = new CSTRights("Controler_z_Annuler_transaction_en_cours");
		public static readonly CSTRights CstExpressDroitDevAdmin = new CSTRights("CstExpressDroitDevAdmin");
		public static readonly CSTRights EditArcticleSpecProfilManager = new CSTRights("EditArcticleSpecProfilManager");
		public static readonly CSTRights EditArcticleSpecProfilManagerAut = new CSTRights("EditArcticleSpecProfilManagerAut");
		public static readonly CSTRights Exportation_comptable = new CSTRights("Exportation_comptable");
		public static readonly CSTRights GERANT = new CSTRights("GERANT");
		public static readonly CSTRights Historique = new CSTRights("Historique");
		public static readonly CSTRights IDPLAY_SAIS_STOCK = new CSTRights("IDPLAY_SAIS_STOCK");
		public static readonly CSTRights IDPLAY_STOCK = new CSTRights("IDPLAY_STOCK");
		/// <summary>
		/// This value has an empty name list, like Aucun and None, so all three are equal, share
		/// the hash value 17, and are granted to every user.
		/// </summary>
		public static readonly CSTRights INTERNAL_NoRight = new CSTRights();
		public static readonly CSTRights INTERNE_Vente_ReglementBonCarteBancaire = new CSTRights("INTERNE_Vente_ReglementBonCarteBancaire");
		public static readonly CSTRights INTERNE_Vente_ReglementBonCarteBancaire_Autorisation = new CSTRights("INTERNE_Vente_ReglementBonCarteBancaire_Autorisation");
		/// <summary>
		/// Rights refuses this name in every case, even when the all-rights flag is set or a rights
		/// text lists it. The never-granted test runs before the granted and all-rights checks. Any
		/// combination that includes it, such as Interdit | Vente_Normal, is therefore refused too.
		/// </summary>
		public static readonly CSTRights Interdit = new CSTRights("Interdit");
		/// <summary>
		/// Rights refuses this name the same way as Interdit, whatever the user's rights text says.
		/// Its spelling must stay as written, because the never-granted test compares against this
		/// exact string.
		/// </summary>
		public static readonly CSTRights InvalidRigthName = new CSTRights("InvalidRigthName");
		public static readonly CSTRights Lancement = new CSTRights("Lancement");
		public static readonly CSTRights MAJ_Fichier_Reception = new CSTRights("MAJ_Fichier_Reception");
		public static readonly CSTRights MODULE_VENTE_OPT_COMMENTAIRE = new CSTRights("MODULE_VENTE_OPT_COMMENTAIRE");
		public static readonly CSTRights MODULE_VENTE_OPT_VENTE_PRIX_INFERIEUR_PRIX_CIBLE = new CSTRights("MODULE_VENTE_OPT_VENTE_PRIX_INFERIEUR_PRIX_CIBLE");
		public static readonly CSTRights MODULE_VENTE_OPT_VENTE_PRIX_UNITAIRE = new CSTRights("MODULE_VENTE_OPT_VENTE_PRIX_UNITAIRE");
		public static readonly CSTRights MiseEnAttenteProfilManager = new CSTRights("MiseEnAttenteProfilManager");
		public static readonly CSTRights MiseEnAttenteProfilManagerAut = new CSTRights("MiseEnAttenteProfilManagerAut");
		/// <summary>
		/// This value is empty like Aucun. default(CSTRights) == None also holds, because Equals
		/// and NameList treat a missing name array as empty.
		/// </summary>
		public static readonly CSTRights None = new CSTRights();
		public static readonly CSTRights OPTION_VENTE_STOCK_ZERO = new CSTRights("OPTION_VENTE_STOCK_ZERO");
		public static readonly CSTRights OPTION_XVENTE_STOCK_ZERO = new CSTRights("OPTION_XVENTE_STOCK_ZERO");
		public static readonly CSTRights RESPONSABLE = new CSTRights("RESPONSABLE");
		public static readonly CSTRights RIGHT_AUTORISATION = new CSTRights("RIGHT_AUTORISATION");
		public static readonly CSTRights RIGHT_MAILING_MOBILE_MESSAGE_ENVOI = new CSTRights("RIGHT_MAILING_MOBILE_MESSAGE_ENVOI");
		public static readonly CSTRights RIO_GENE = new CSTRights("RIO_GENE");
		public static readonly CSTRights RalrifenVente_BonReduction = new CSTRights("RalrifenVente_BonReduction");
		public static readonly CSTRights RalrifenVente_BonReduction_Autorisation = new CSTRights("RalrifenVente_BonReduction_Autorisation");
		public static readonly CSTRights Retraitstock = new CSTRights("Retraitstock");
		/// <summary>
		/// Example of a round trip: Rights_Create | Rights_Modify prints as
		/// "Rights_Create|Rights_Modify". CSTRights.FromName on that text gives back an equal
		/// value. In a rights text, that single item grants both names separately, because the
		/// Rights setter loops over each part.
		/// </summary>
		public static readonly CSTRights Rights_Create = new CSTRights("Rights_Create");
		public static readonly CSTRights Rights_Erase = new CSTRights("Rights_Erase");
		public static readonly CSTRights Rights_Modify = new CSTRights("Rights_Modify");
		public static readonly CSTRights Traitement = new CSTRights("Traitement");
		public static readonly CSTRights TraitmentsMachinesAchat = new CSTRights("TraitmentsMachinesAchat");
		public static readonly CSTRights UnMarqueIndispoADpos = new CSTRights("UnMarqueIndispoADpos");
		public static readonly CSTRights UnMarqueIndispoADposSansControleUnivers = new CSTRights("UnMarqueIndispoADposSansControleUnivers");
		public static readonly CSTRights VENTES_REDUCTION_ARTICLE = new CSTRights("VENTES_REDUCTION_ARTICLE");
		public static readonly CSTRights VENTES_SOLDE_INVALIDE = new CSTRights("VENTES_SOLDE_INVALIDE");
		public static readonly CSTRights VENTE_OUTILS_REMISEBANQUE_EDITION = new CSTRights("VENTE_OUTILS_REMISEBANQUE_EDITION");
		public static readonly CSTRights VENTE_OUTILS_REMISEBANQUE_MAJ = new CSTRights("VENTE_OUTILS_REMISEBANQUE_MAJ");
		public static readonly CSTRights ValidationReglementManager = new CSTRights("ValidationReglementManager");
		public static readonly CSTRights ValidationReglementManagerAut = new CSTRights("ValidationReglementManagerAut");
		public static readonly CSTRights Vente_ArticlesQuarantaine_Vendre = new CSTRights("Vente_ArticlesQuarantaine_Vendre");
		public static readonly CSTRights Vente_ArticlesQuarantaine_Vendre_Autorisation = new CSTRights("Vente_ArticlesQuarantaine_Vendre_Autorisation");
		public static readonly CSTRights Vente_Normal = new CSTRights("Vente_Normal");
		public static readonly CSTRights Vente_PrixUnitaire_Modifier = new CSTRights("Vente_PrixUnitaire_Modifier");
		public static readonly CSTRights Vente_PrixUnitaire_Modifier_Autorisation = new CSTRights("Vente_PrixUnitaire_Modifier_Autorisation");
		public static readonly CSTRights Vente_ReglementAcompte = new CSTRights("Vente_ReglementAcompte");
		public static readonly CSTRights Vente_ReglementAcompteEmisBon = new CSTRights("Vente_ReglementAcompteEmisBon");
		public static readonly CSTRights Vente_ReglementAcompteEmisBon_Autorisation = new CSTRights("Vente_ReglementAcompteEmisBon_Autorisation");
		public static readonly CSTRights Vente_ReglementAcompte_Autorisation = new CSTRights("Vente_ReglementAcompte_Autorisation");
		public static readonly CSTRights Vente_ReglementArrhes = new CSTRights("Vente_ReglementArrhes");
		public static readonly CSTRights Vente_ReglementArrhesEmisBon = new CSTRights("Vente_ReglementArrhesEmisBon");
		public static readonly CSTRights Vente_ReglementArrhesEmisBon_Autorisation = new CSTRights("Vente_ReglementArrhesEmisBon_Autorisation");
		public static readonly CSTRights Vente_ReglementArrhes_Autorisation = new CSTRights("Vente_ReglementArrhes_Autorisation");
		public static readonly CSTRights Vente_ReglementAutre = new CSTRights("Vente_ReglementAutre");
		public static readonly CSTRights Vente_ReglementAutre_Autorisation = new CSTRights("Vente_ReglementAutre_Autorisation");
		public static readonly CSTRights Vente_ReglementAvoir = new CSTRights("Vente_ReglementAvoir");
		public static readonly CSTRights Vente_ReglementAvoir_Autorisation = new CSTRights("Vente_ReglementAvoir_Autorisation");
		public static readonly CSTRights Vente_ReglementBon = new CSTRights("Vente_ReglementBon");
		public static readonly CSTRights Vente_ReglementBon_Autorisation = new CSTRights("Vente_ReglementBon_Autorisation");
		public static readonly CSTRights Vente_ReglementCarteBancaireDevise = new CSTRights("Vente_ReglementCarteBancaireDevise");
		public static readonly CSTRights Vente_ReglementCarteBancaireDevise_Autorisation = new CSTRights("Vente_ReglementCarteBancaireDevise_Autorisation");
		public static readonly CSTRights Vente_ReglementCarteBonus = new CSTRights("Vente_ReglementCarteBonus");
		public static readonly CSTRights Vente_ReglementCarteBonus_Autorisation = new CSTRights("Vente_ReglementCarteBonus_Autorisation");
		/// <summary>
		/// "Vente_ReglementCartePrePayerCreation" below starts with this name but is unrelated to
		/// it. Granting the shorter name grants nothing of the longer one, and denying it
		/// ("-Vente_ReglementCartePrePayer") denies only itself.
		/// </summary>
		public static readonly CSTRights Vente_ReglementCartePrePayer = new CSTRights("Vente_ReglementCartePrePayer");
		public static readonly CSTRights Vente_ReglementCartePrePayerCreation = new CSTRights("Vente_ReglementCartePrePayerCreation");
		public static readonly CSTRights Vente_ReglementCartePrePayerCreation_Autorisation = new CSTRights("Vente_ReglementCartePrePayerCreation_Autorisation");
		public static readonly CSTRights Vente_ReglementCartePrePayer_Autorisation = new CSTRights("Vente_ReglementCartePrePayer_Autorisation");
		public static readonly CSTRights Vente_ReglementCheque = new CSTRights("Vente_ReglementCheque");
		public static readonly CSTRights Vente_ReglementChequeDevise = new CSTRights("Vente_ReglementChequeDevise");
		public static readonly CSTRights Vente_ReglementChequeDevise_Autorisation = new CSTRights("Vente_ReglementChequeDevise_Autorisation");
		public static readonly CSTRights Vente_ReglementChequeDiffere = new CSTRights("Vente_ReglementChequeDiffere");
		public static readonly CSTRights Vente_ReglementChequeDiffereDevise = new CSTRights("Vente_ReglementChequeDiffereDevise");
		public static readonly CSTRights Vente_ReglementChequeDiffereDevise_Autorisation = new CSTRights("Vente_ReglementChequeDiffereDevise_Autorisation");
		public static readonly CSTRights Vente_ReglementChequeDiffere_Autorisation = new CSTRights("Vente_ReglementChequeDiffere_Autorisation");
		public static readonly CSTRights Vente_ReglementCheque_Autorisation = new CSTRights("Vente_ReglementCheque_Autorisation");
		public static readonly CSTRights Vente_ReglementConso = new CSTRights("Vente_ReglementConso");
		public static readonly CSTRights Vente_ReglementConso_Autorisation = new CSTRights("Vente_ReglementConso_Autorisation");
		public static readonly CSTRights Vente_ReglementCredit = new CSTRights("Vente_ReglementCredit");
		public static readonly CSTRights Vente_ReglementCreditEmisBon = new CSTRights("Vente_ReglementCreditEmisBon");
		public static readonly CSTRights Vente_ReglementCreditEmisBon_Autorisation = new CSTRights("Vente_ReglementCreditEmisBon_Autorisation");
		public static readonly CSTRights Vente_ReglementCredit_Autorisation = new CSTRights("Vente_ReglementCredit_Autorisation");
		public static readonly CSTRights Vente_ReglementDetaxe = new CSTRights("Vente_ReglementDetaxe");
		public static readonly CSTRights Vente_ReglementDetaxeBP = new CSTRights("Vente_ReglementDetaxeBP");
		public static readonly CSTRights Vente_ReglementDetaxeBP_Autorisation = new CSTRights("Vente_ReglementDetaxeBP_Autorisation");
		public static readonly CSTRights Vente_ReglementDetaxe_Autorisation = new CSTRights("Vente_ReglementDetaxe_Autorisation");
		public static readonly CSTRights Vente_ReglementDevise = new CSTRights("Vente_ReglementDevise");
		public static readonly CSTRights Vente_ReglementDeviseNoUnique = new CSTRights("Vente_ReglementDeviseNoUnique");
		public static readonly CSTRights Vente_ReglementDeviseNoUnique_Autorisation = new CSTRights("Vente_ReglementDeviseNoUnique_Autorisation");
		public static readonly CSTRights Vente_ReglementDevise_Autorisation = new CSTRights("Vente_ReglementDevise_Autorisation");
		public static readonly CSTRights Vente_ReglementEmisBon = new CSTRights("Vente_ReglementEmisBon");
		public static readonly CSTRights Vente_ReglementEmisBonCadeaux = new CSTRights("Vente_ReglementEmisBonCadeaux");
		public static readonly CSTRights Vente_ReglementEmisBonCadeaux_Autorisation = new CSTRights("Vente_ReglementEmisBonCadeaux_Autorisation");
		public static readonly CSTRights Vente_ReglementEmisBon_Autorisation = new CSTRights("Vente_ReglementEmisBon_Autorisation");
		public static readonly CSTRights Vente_ReglementMonnaie = new CSTRights("Vente_ReglementMonnaie");
		public static readonly CSTRights Vente_ReglementMonnaie_Autorisation = new CSTRights("Vente_ReglementMonnaie_Autorisation");
		public static readonly CSTRights Vente_ReglementRemise = new CSTRights("Vente_ReglementRemise");
		public static readonly CSTRights Vente_ReglementRemiseBonAvoir = new CSTRights("Vente_ReglementRemiseBonAvoir");
		public static readonly CSTRights Vente_ReglementRemiseBonAvoirEmis = new CSTRights("Vente_ReglementRemiseBonAvoirEmis");
		public static readonly CSTRights Vente_ReglementRemiseBonAvoirEmis_Autorisation = new CSTRights("Vente_ReglementRemiseBonAvoirEmis_Autorisation");
		public static readonly CSTRights Vente_ReglementRemiseBonAvoir_Autorisation = new CSTRights("Vente_ReglementRemiseBonAvoir_Autorisation");
		public static readonly CSTRights Vente_ReglementRemise_Autorisation = new CSTRights("Vente_ReglementRemise_Autorisation");
		public static readonly CSTRights Vente_ReglementTropPercu = new CSTRights("Vente_ReglementTropPercu");
		public static readonly CSTRights Vente_ReglementTropPercu_Autorisation = new CSTRights("Vente_ReglementTropPercu_Autorisation");
		public static readonly CSTRights Vente_Remboursement_Autorisation = new CSTRights("Vente_Remboursement_Autorisation");
		public static readonly CSTRights Vente_SoldeUnitaire_Saisie = new CSTRights("Vente_SoldeUnitaire_Saisie");
		public static readonly CSTRights Vente_SoldeUnitaire_Saisie_Autorisation = new CSTRights("Vente_SoldeUnitaire_Saisie_Autorisation");
		public static readonly CSTRights Vente_StockInsuffisant = new CSTRights("Vente_StockInsuffisant");
		public static readonly CSTRights Vente_StockInsuffisant_Autorisation = new CSTRights("Vente_StockInsuffisant_Autorisation");
		public static readonly CSTRights Vente_VenteRfs_Vendre = new CSTRights("Vente_VenteRfs_Vendre");
		public static readonly CSTRights Vente_VenteRfs_Vendre_Autorisation = new CSTRights("Vente_VenteRfs_Vendre_Autorisation");
		public static readonly CSTRights Vente_Vente_Interdit = new CSTRights("Vente_Vente_Interdit");
		public static readonly CSTRights Vente_Vente_Interdit_Autorisation = new CSTRights("Vente_Vente_Interdit_Autorisation");
		/// <summary>
		/// The WVente names come in "_Controle" and "_Question" forms, and each form is a distinct
		/// right. QDroit stores two CSTRights values side by side and treats two QDroit objects as
		/// equal only when both values match.
		/// </summary>
		public static readonly CSTRights WVente_Avance_Controle = new CSTRights("WVente_Avance_Controle");
		public static readonly CSTRights WVente_Avance_Debit_Controle = new CSTRights("WVente_Avance_Debit_Controle");
		public static readonly CSTRights WVente_Avance_Debit_Question = new CSTRights("WVente_Avance_Debit_Question");
		public static readonly CSTRights WVente_Avance_Question = new CSTRights("WVente_Avance_Question");
		public static readonly CSTRights WVente_AvoirAAvoir_Controle = new CSTRights("WVente_AvoirAAvoir_Controle");
		public static readonly CSTRights WVente_AvoirAAvoir_NegatifControle = new CSTRights("WVente_AvoirAAvoir_NegatifControle");
		public static readonly CSTRights WVente_AvoirAAvoir_NegatifQuestion = new CSTRights("WVente_AvoirAAvoir_NegatifQuestion");
		public static readonly CSTRights WVente_AvoirAAvoir_Question = new CSTRights("WVente_AvoirAAvoir_Question");
		public static readonly CSTRights WVente_AvoirAAvoir_Reglement_Controle = new CSTRights("WVente_AvoirAAvoir_Reglement_Controle");
		public static readonly CSTRights WVente_AvoirAAvoir_Reglement_Question = new CSTRights("WVente_AvoirAAvoir_Reglement_Question");
		public static readonly CSTRights WVente_BonCadeau_Controle = new CSTRights("WVente_BonCadeau_Controle");
		public static readonly CSTRights WVente_BonCadeau_Debit_Controle = new CSTRights("WVente_BonCadeau_Debit_Controle");
		public static readonly CSTRights WVente_BonCadeau_Debit_Question = new CSTRights("WVente_BonCadeau_Debit_Question");
		public static readonly CSTRights WVente_BonCadeau_Question = new CSTRights("WVente_BonCadeau_Question");
		public static readonly CSTRights WVente_CoffreEspece_Credit_Controle = new CSTRights("WVente_CoffreEspece_Credit_Controle");
		public static readonly CSTRights WVente_CoffreEspece_Credit_Force_Controle = new CSTRights("WVente_CoffreEspece_Credit_Force_Controle");
		public static readonly CSTRights WVente_CoffreEspece_Credit_Force_Question = new CSTRights("WVente_CoffreEspece_Credit_Force_Question");
		public static readonly CSTRights WVente_CoffreEspece_Credit_Question = new CSTRights("WVente_CoffreEspece_Credit_Question");
		public static readonly CSTRights WVente_CoffreEspece_Debit_Controle = new CSTRights("WVente_CoffreEspece_Debit_Controle");
		public static readonly CSTRights WVente_CoffreEspece_Debit_Question = new CSTRights("WVente_CoffreEspece_Debit_Question");
		public static readonly CSTRights WVente_Coffre_Credit_Controle = new CSTRights("WVente_Coffre_Credit_Controle");
		public static readonly CSTRights WVente_Coffre_Credit_Force_Controle = new CSTRights("WVente_Coffre_Credit_Force_Controle");
		public static readonly CSTRights WVente_Coffre_Credit_Force_Question = new CSTRights("WVente_Coffre_Credit_Force_Question");
		public static readonly CSTRights WVente_Coffre_Credit_Question = new CSTRights("WVente_Coffre_Credit_Question");
		/// <summary>
		/// This is a single name. It is not the combination of the Credit and Debit rights above.
		/// That combination would be written
		/// "WVente_Coffre_Credit_Controle|WVente_Coffre_Debit_Controle" and would need both rights.
		/// </summary>
		public static readonly CSTRights WVente_Coffre_DebitCredit_Controle = new CSTRights("WVente_Coffre_DebitCredit_Controle");
		public static readonly CSTRights WVente_Coffre_DebitCredit_Question = new CSTRights("WVente_Coffre_DebitCredit_Question");
		public static readonly CSTRights WVente_Coffre_Debit_Controle = new CSTRights("WVente_Coffre_Debit_Controle");
		public static readonly CSTRights WVente_Coffre_Debit_Question = new CSTRights("WVente_Coffre_Debit_Question");
		public static readonly CSTRights WVente_CreditForce_Controle = new CSTRights("WVente_CreditForce_Controle");
		public static readonly CSTRights WVente_CreditForce_Question = new CSTRights("WVente_CreditForce_Question");
		public static readonly CSTRights WVente_Devise_Controle = new CSTRights("WVente_Devise_Controle");
		public static readonly CSTRights WVente_Devise_Question = new CSTRights("WVente_Devise_Question");
		public static readonly CSTRights WVente_Encaissement_Controle = new CSTRights("WVente_Encaissement_Controle");
		public static readonly CSTRights WVente_Encaissement_Question = new CSTRights("WVente_Encaissement_Question");
		public static readonly CSTRights WVente_Espece_Controle = new CSTRights("WVente_Espece_Controle");
		public static readonly CSTRights WVente_Espece_Debit_Controle = new CSTRights("WVente_Espece_Debit_Controle");
		public static readonly CSTRights WVente_Espece_Debit_Question = new CSTRights("WVente_Espece_Debit_Question");
		public static readonly CSTRights WVente_Espece_Question = new CSTRights("WVente_Espece_Question");
		public static readonly CSTRights WVente_FinDeChange = new CSTRights("WVente_FinDeChange");
		public static readonly CSTRights WVente_FinDeChange_Question = new CSTRights("WVente_FinDeChange_Question");
		public static readonly CSTRights WVente_FondDeCaisse = new CSTRights("WVente_FondDeCaisse");
		public static readonly CSTRights WVente_FondDeCaisse_Question = new CSTRights("WVente_FondDeCaisse_Question");
		public static readonly CSTRights WVente_ImpSuspendu_Controle = new CSTRights("WVente_ImpSuspendu_Controle");
		public static readonly CSTRights WVente_ImpSuspendu_Question = new CSTRights("WVente_ImpSuspendu_Question");
		public static readonly CSTRights WVente_Reglement_Controle = new CSTRights("WVente_Reglement_Controle");
		public static readonly CSTRights WVente_Reglement_Question = new CSTRights("WVente_Reglement_Question");
		public static readonly CSTRights WVente_Retenue = new CSTRights("WVente_Retenue");
		public static readonly CSTRights WVente_Retenue_Debit = new CSTRights("WVente_Retenue_Debit");
		public static readonly CSTRights WVente_Retenue_Debit_Question = new CSTRights("WVente_Retenue_Debit_Question");
		public static readonly CSTRights WVente_Retenue_Question = new CSTRights("WVente_Retenue_Question");
		public static readonly CSTRights WVente_SaisieMontant_Controle = new CSTRights("WVente_SaisieMontant_Controle");
		public static readonly CSTRights WVente_SaisieMontant_Question = new CSTRights("WVente_SaisieMontant_Question");
		public static readonly CSTRights WVente_SurPlus = new CSTRights("WVente_SurPlus");
		public static readonly CSTRights WVente_SurPlusMince = new CSTRights("WVente_SurPlusMince");
		public static readonly CSTRights WVente_SurPlusMince_Question = new CSTRights("WVente_SurPlusMince_Question");
		public static readonly CSTRights WVente_SurPlus_Debit = new CSTRights("WVente_SurPlus_Debit");
		public static readonly CSTRights WVente_SurPlus_Debit_Question = new CSTRights("WVente_SurPlus_Debit_Question");
		public static readonly CSTRights WVente_SurPlus_Question = new CSTRights("WVente_SurPlus_Question");
		public static readonly CSTRights WVente_UtilisationAvoir_Controle = new CSTRights("WVente_UtilisationAvoir_Controle");
		public static readonly CSTRights WVente_UtilisationAvoir_Debit_Controle = new CSTRights("WVente_UtilisationAvoir_Debit_Controle");
		public static readonly CSTRights WVente_UtilisationAvoir_Debit_Question = new CSTRights("WVente_UtilisationAvoir_Debit_Question");
		public static readonly CSTRights WVente_UtilisationAvoir_Question = new CSTRights("WVente_UtilisationAvoir_Question");
		public static readonly CSTRights WVente_ValeurEscompte_Controle = new CSTRights("WVente_ValeurEscompte_Controle");
		public static readonly CSTRights WVente_ValeurEscompte_Debit_Controle = new CSTRights("WVente_ValeurEscompte_Debit_Controle");
		public static readonly CSTRights WVente_ValeurEscompte_Debit_Question = new CSTRights("WVente_ValeurEscompte_Debit_Question");
		public static readonly CSTRights WVente_ValeurEscompte_Question = new CSTRights("WVente_ValeurEscompte_Question");
		/// <summary>
		/// Lower-case names are distinct from similarly spelled capitalised ones. Rights keeps
		/// ordinal string sets, so "vente_debit_gestion" in a rights text grants the right below,
		/// while "Vente_Debit_Gestion" would not.
		/// </summary>
		public static readonly CSTRights droitInvGescom = new CSTRights("droitInvGescom");
		public static readonly CSTRights vente_debit_annulation = new CSTRights("vente_debit_annulation");
		public static readonly CSTRights vente_debit_enattente = new CSTRights("vente_debit_enattente");
		public static readonly CSTRights vente_debit_enattente_gestion = new CSTRights("vente_debit_enattente_gestion");
		public static readonly CSTRights vente_debit_gestion = new CSTRights("vente_debit_gestion");
		/// <summary>
		/// The nested class gives a qualified string such as "BrowseVente.Edit", which is one name.
		/// CSTRights.FromName splits only on "|", and Rights.FromString splits on commas,
		/// semicolons and whitespace, so neither touches the dot.
		/// </summary>
		public static class BrowseVente
		{
			/// <summary>
			/// Edit and Lecture are separate names. Granting "BrowseVente.Edit" does not grant
			/// "BrowseVente.Lecture", since Rights has no notion of hierarchy between dotted names.
			/// </summary>
			public static readonly CSTRights Edit = new CSTRights("BrowseVente.Edit");
			public static readonly CSTRights Lecture = new CSTRights("BrowseVente.Lecture");
		}
		/// <summary>
		/// The right inside this class is "Menu.OpenShortcut". It is unrelated to the Plugin.Menu
		/// field below, whose string is "Plugin.Menu".
		/// </summary>
		public static class Menu
		{
			public static readonly CSTRights OpenShortcut = new CSTRights("Menu.OpenShortcut");
		}
		public static class Plugin
		{
			/// <summary>
			/// Inside Plugin, the simple name Menu refers to this field rather than to the nested
			/// Menu class. Code written there must qualify that class as CSTRights.Menu.
			/// </summary>
			public static readonly CSTRights Menu = new CSTRights("Plugin.Menu");
		}
		/// <summary>
		/// Three levels of nesting produce the name "RepResa.Comptoir.CodeBarres.MiseAJour". A
		/// rights text must give that full name to grant it, or prefix it with "-" to deny it.
		/// "RepResa" alone grants nothing beneath it.
		/// </summary>
		public static class RepResa
		{
			public static class Comptoir
			{
				public static class CodeBarres
				{
					public static readonly CSTRights MiseAJour = new CSTRights("RepResa.Comptoir.CodeBarres.MiseAJour");
				}
			}
		}
		/// <summary>
		/// Names in this class start with "Vente." and never match the top-level "Vente_..." names.
		/// Inside CSTRights, the simple name Vente refers to this class.
		/// </summary>
		public static class Vente
		{
			public static readonly CSTRights MODIFPXVTE = new CSTRights("Vente.MODIFPXVTE");
			/// <summary>
			/// The "_2" suffix makes a distinct name. For example, Vente.MODIFPXVTE |
			/// Vente.MODIFPXVTE_2 holds ["Vente.MODIFPXVTE", "Vente.MODIFPXVTE_2"], with the
			/// shorter string first in ordinal order. It is granted only when both are.
			/// </summary>
			public static readonly CSTRights MODIFPXVTE_2 = new CSTRights("Vente.MODIFPXVTE_2");
			/// <summary>
			/// CSTRights.FromName("Vente.MODIFQTEVTE") equals this field, and ToString prints the
			/// same text back. Stored names and these fields therefore convert in both directions
			/// without loss.
			/// </summary>
			public static readonly CSTRights MODIFQTEVTE = new CSTRights("Vente.MODIFQTEVTE");
			public static readonly CSTRights MODIFQTEVTE_2 = new CSTRights("Vente.MODIFQTEVTE_2");
		}
	}
}
