/*
 * Defines two enums whose members carry descriptive attributes. ChampDImportation names each field
 * a CSV import file can hold, and NormeEDI names the EDI export formats. Each ChampDImportation
 * member pairs a French label in a DescriptionAttribute with a TagTImp attribute, whose argument
 * ORs TImp values together. Code that reads the enum through reflection can therefore get both a
 * label and a set of TImp values for any field. Apart from Aucun = 0, neither enum sets explicit
 * values, so each member's number is its position in the declaration.
 */
using System;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Data.OleDb;

namespace mellaNia.Common
{
	#region Common

	/// <summary>
	/// Members after Aucun take implicit values that count up by one, so Code_modele is 1, Groupe0
	/// is 3, Taille is 16 and the last member, VracTaille, is 124. Because each value depends only
	/// on position, inserting, removing or reordering any member shifts every later value.
	/// Appending after VracTaille leaves earlier values unchanged.
	/// </summary>
	public enum ChampDImportation
	{
		// ATTENTION ATTENTION ATTENTION : DO NOT change this enum because of a lot of binary file using this !!!!!!
		#region Descriptions des différents champs des fichiers CSV

		Aucun = 0,

		/// <summary>
		/// Code_modele (value 1) ORs ten TImp values. It includes ChangementDeModele, which the
		/// Groupe fields below omit, and it lacks Vente, which they include.
		/// </summary>
		[Description("Code modèle")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Transfert | TImp.ChangementDeModele | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Code_modele,

		[Description("Libellé modèle")]
		[TagTImp(TImp.Modele)]
		LibModele,

		/// <summary>
		/// Groupe0 through Groupe3 (values 3 to 6) carry one identical TImp combination. It differs
		/// from Code_modele's only by having Vente in place of ChangementDeModele.
		/// </summary>
		[Description("Groupe 0")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Vente | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Groupe0,

		[Description("Groupe 1 (code rayon)")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Vente | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Groupe1,

		[Description("Groupe 2 (code famille)")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Vente | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Groupe2,

		[Description("Groupe 3 (code sous-famille)")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Vente | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Groupe3,

		/// <summary>
		/// Categorie1 to Categorie4 and Niveau1 to Niveau4 (values 7 to 14) use Code_modele's
		/// combination without ChangementDeModele. The angle-bracket tag in each Description is
		/// just part of the label string.
		/// </summary>
		[Description("Categorie 1 (<Cat1>)")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Categorie1,

		[Description("Categorie 2 (<Cat2>)")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Categorie2,

		[Description("Categorie 3 (<Cat3>)")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Categorie3,

		[Description("Categorie 4 (<Cat4>)")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Categorie4,

		[Description("Niveau 1 (<Niv1>)")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Niveau1,

		[Description("Niveau 2 (<Niv2>)")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Niveau2,

		[Description("Niveau 3 (<Niv3>)")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Niveau3,

		[Description("Niveau 4 (<Niv4>)")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Niveau4,

		[Description("Libellé critère")]
		[TagTImp(TImp.Modele)]
		LibCrit,

		/// <summary>
		/// Taille (16) adds Colis and GrilleTaille to the article-wide set. This links it to
		/// NomGrille and OrdreTaille, which also carry both of those TImp values.
		/// </summary>
		[Description("Taille/Libellé de la taille")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.Colis | TImp.GrilleTaille | TImp.DescriptionInternet)]
		Taille,

		[Description("Saison")]
		[TagTImp(TImp.Modele)]
		Saison,

		[Description("Collection")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Transfert)]
		Collection,

		[Description("Magasin")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Vente | TImp.Inventaire | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Magasin,

		[Description("Etiquette")]
		[TagTImp(TImp.Modele)]
		Etiquette,

		[Description("Gencod")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Gencod,

		/// <summary>
		/// Ean (22) is tagged only with Vente, Inventaire and ChequeCad. Gencod (21), just above
		/// it, instead shares the wider article set used by Code_modele.
		/// </summary>
		[Description("Code barres programme")]
		[TagTImp(TImp.Vente | TImp.Inventaire | TImp.ChequeCad)]
		Ean,

		[Description("Prix d'achats catalogue")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Vente)]
		PA,

		[Description("Prix de ventes")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix)]
		PV,

		/// <summary>
		/// PARevient (25) is tagged with the single value TImp.Aucun rather than a combination. It
		/// still keeps its slot and its label, so the values after it do not move.
		/// </summary>
		[Description("Prix de revient")]
		[TagTImp(TImp.Aucun)]
		PARevient,

		/// <summary>
		/// EnteteLigne (26) is the only member tagged with TImp.All instead of an explicit list of
		/// TImp values.
		/// </summary>
		[Description("Entête de ligne")]
		[TagTImp(TImp.All)]
		EnteteLigne,

		[Description("Marque")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		Marque,

		[Description("Quantités")]
		[TagTImp(TImp.Commande | TImp.Reception | TImp.RecCde | TImp.Vente | TImp.Inventaire | TImp.Transfert)]
		Qte,

		[Description("Date de livraisons prévisionelle")]
		[TagTImp(TImp.Commande)]
		DateLivPre,

		[Description("Tag d'entête de commandes")]
		[TagTImp(TImp.Commande | TImp.RecCde | TImp.AcquittementCde)]
		EnteteCde,

		[Description("Prix de ventes unitaires")]
		[TagTImp(TImp.Vente)]
		PVU,

		[Description("Prix de ventes total")]
		[TagTImp(TImp.Vente)]
		PVT,

		[Description("Date de ventes")]
		[TagTImp(TImp.Vente)]
		DateVte,

		[Description("Numéro de caisses en entête")]
		[TagTImp(TImp.Vente)]
		Caisse,

		[Description("Numéro de débits")]
		[TagTImp(TImp.Vente)]
		Code_debit,

		[Description("Règlement")]
		[TagTImp(TImp.Vente)]
		Rg,

		[Description("Type règlement")]
		[TagTImp(TImp.Vente)]
		TypeRg,

		[Description("Montant du règlement")]
		[TagTImp(TImp.Vente)]
		MontantRg,

		[Description("Devise du règlement")]
		[TagTImp(TImp.Vente)]
		DeviseRg,

		[Description("Date différée")]
		[TagTImp(TImp.Vente)]
		DateRg,

		[Description("Entête de journées de ventes")]
		[TagTImp(TImp.Vente)]
		EntVte,

		[Description("Entête de détails de ventes")]
		[TagTImp(TImp.Vente)]
		DetVte,

		[Description("Entête de règlements de ventes")]
		[TagTImp(TImp.Vente)]
		RegVte,

		[Description("Heure de ventes")]
		[TagTImp(TImp.Vente)]
		Heure,

		[Description("Nom de la devise devise")]
		[TagTImp(TImp.Vente)]
		Devise,

		[Description("Entête de débit de ventes")]
		[TagTImp(TImp.Vente)]
		DebVte,

		[Description("Date de la commande")]
		[TagTImp(TImp.Commande)]
		DateCde,

		[Description("Date de la réception")]
		[TagTImp(TImp.Reception | TImp.RecCde)]
		DateLiv,

		[Description("PAMP")]
		[TagTImp(TImp.ChangementPrix)]
		PAMP,

		/// <summary>
		/// blockArt1 to blockArt4 (values 50 to 53) carry the widest explicit combination in the
		/// enum, twelve TImp values. Their labels count from 0 while their names count from 1, so
		/// "Bloc codes barres 0" belongs to blockArt1.
		/// </summary>
		[Description("Bloc codes barres 0")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Vente | TImp.Inventaire | TImp.ChequeCad | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		blockArt1,

		[Description("Bloc codes barres 1")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Vente | TImp.Inventaire | TImp.ChequeCad | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		blockArt2,

		[Description("Bloc codes barres 2")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Vente | TImp.Inventaire | TImp.ChequeCad | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		blockArt3,

		[Description("Bloc codes barres 3")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Vente | TImp.Inventaire | TImp.ChequeCad | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
		blockArt4,

		[Description("Code fournisseur")]
		[TagTImp(TImp.Structure)]
		Code_Fournisseur,

		/// <summary>
		/// Code_Polaris (55) ORs fourteen TImp values, including Cat1 to Cat4, Niv1 to Niv4, RFS,
		/// Magasin and Taille. None of these appear in Code_modele's combination, so this field
		/// belongs to a separate group of imports from the article fields above.
		/// </summary>
		[Description("Code polaris")]
		[TagTImp(TImp.Cat1 | TImp.Cat2 | TImp.Cat3 | TImp.Cat4 | TImp.RFS | TImp.Marque | TImp.Magasin | TImp.Collection | TImp.Saison | TImp.Niv1 | TImp.Niv2 | TImp.Niv3 | TImp.Niv4 | TImp.Taille)]
		Code_Polaris,

		[Description("Date de début de la collection")]
		[TagTImp(TImp.Collection)]
		DateDebutCollection,

		[Description("Nom du magasin")]
		[TagTImp(TImp.Magasin)]
		NomMagasin,

		[Description("Ville du magasin")]
		[TagTImp(TImp.Magasin)]
		VilleMagasin,

		[Description("Code rayon")]
		[TagTImp(TImp.RFS)]
		Code_Rayon,

		[Description("Code Famille")]
		[TagTImp(TImp.RFS)]
		Code_Famille,

		[Description("Code Sous-famille")]
		[TagTImp(TImp.RFS)]
		Code_Sous_Famille,

		//DonT Modifier les indices, on est à la fin des description de libellé dans les Stats anterieurs 
		[Description("Libellé rayon")]
		[TagTImp(TImp.RFS)]
		LibelleRayon,

		/// <summary>
		/// Code_Rayon, Code_Famille and Code_Sous_Famille (59 to 61) and the three libellé fields
		/// (62 to 64) are the six members tagged with RFS alone. Photo, which follows them, is 65,
		/// so any insertion before 62 would move all three libellé values.
		/// </summary>
		[Description("Libellé famille")]
		[TagTImp(TImp.RFS)]
		LibelleFamille,

		[Description("Libellé sous-famille")]
		[TagTImp(TImp.RFS)]
		LibelleSousFamille,

		//Fin de la partie description des libéllés dans les Statistiques

		[Description("Chemin des photos")]
		[TagTImp(TImp.Modele)]
		Photo,

		/// <summary>
		/// CaisseDebit (66) is a separate field from Caisse (34), and both are tagged Vente only.
		/// Their labels distinguish the register number in the header from the one on the debit.
		/// </summary>
		[Description("Numéro de caisses sur le débit")]
		[TagTImp(TImp.Vente)]
		CaisseDebit,

		[Description("Code clients")]
		[TagTImp(TImp.Vente | TImp.ChequeCad)]
		CodeClient,

		[Description("Noms clients")]
		[TagTImp(TImp.Vente)]
		NomClient,

		[Description("Prénom clients")]
		[TagTImp(TImp.Vente)]
		PrenomClient,

		[Description("Stock d'alerte")]
		[TagTImp(TImp.Modele)]
		StockAlert,

		[Description("Tag d'entête de réception")]
		[TagTImp(TImp.Reception | TImp.RecCde)]
		EnteteMvt,

		[Description("Balise d'entête de l'inventaire")]
		[TagTImp(TImp.Inventaire)]
		TagEnteteInv,

		[Description("Balise de libellé de l'inventaire")]
		[TagTImp(TImp.Inventaire)]
		TagLibelleInv,

		[Description("Date de l'inventaire")]
		[TagTImp(TImp.Inventaire)]
		DateInv,

		[Description("Libellé de l'inventaire")]
		[TagTImp(TImp.Inventaire)]
		LibelleInv,

		[Description("Date d'émission des bons")]
		[TagTImp(TImp.ChequeCad)]
		DateBonEmis,

		[Description("Date de validité des bons")]
		[TagTImp(TImp.ChequeCad)]
		DateBonValidite,

		[Description("Montant des bons")]
		[TagTImp(TImp.ChequeCad)]
		MontantBon,

		[Description("Magasin émetteur")]
		[TagTImp(TImp.Transfert)]
		MagasinE,

		[Description("Magasin récepteur")]
		[TagTImp(TImp.Transfert)]
		MagasinR,

		[Description("Tag d'entête de transfert")]
		[TagTImp(TImp.Transfert)]
		EnteteTra,

		/// <summary>
		/// PA_Reel (82) copies the TImp combination of PA (23) exactly, so the catalogue and real
		/// purchase prices are accepted under the same six TImp values.
		/// </summary>
		[Description("Prix d'achats réel")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Vente)]
		PA_Reel,

		[Description("Tag d'entête de commandes de polaris")]
		[TagTImp(TImp.Commande)]
		EnteteCdePolaris,

		[Description("Tag des lignes de commandes de polaris")]
		[TagTImp(TImp.Commande)]
		LigCdePolaris,

		[Description("Caissier")]
		[TagTImp(TImp.Vente)]
		Caisier,

		[Description("Vendeur")]
		[TagTImp(TImp.Vente)]
		Vendeur,

		/// <summary>
		/// Code_Grille (87) is the only member that combines Vente with Colis. It also carries
		/// TImp.Taille, which otherwise appears only in Code_Polaris's combination.
		/// </summary>
		[Description("Code grille")]
		[TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Vente | TImp.Taille | TImp.Solde | TImp.Disponibilite | TImp.Colis | TImp.DescriptionInternet)]
		Code_Grille,

		[Description("Second gencod")]
		[TagTImp(TImp.Modele)]
		Gencodbis,

		[Description("Tag CritMod")]
		[TagTImp(TImp.Modele)]
		TagCritMod,

		[Description("Vieux code modèle")]
		[TagTImp(TImp.ChangementDeModele)]
		OldCode_modele,

		/// <summary>
		/// DateActive (91) is the one field tagged with both ChangementPrix and ChangementDeModele.
		/// OldCode_modele, just above it, is tagged with ChangementDeModele alone.
		/// </summary>
		[Description("Date du changement")]
		[TagTImp(TImp.ChangementPrix | TImp.ChangementDeModele)]
		DateActive,

		[Description("Date début des soldes ou des promotions")]
		[TagTImp(TImp.Solde)]
		DateDebutSolde,

		[Description("Date fin des soldes ou des promotions")]
		[TagTImp(TImp.Solde)]
		DateFinSolde,

		[Description("prix de vente soldé")]
		[TagTImp(TImp.Solde)]
		PVS,

		[Description("Promo")]
		[TagTImp(TImp.Solde)]
		Promo,

		[Description("Solde en magasin")]
		[TagTImp(TImp.Solde)]
		SoldeEnMagasin,

		[Description("Solde en boutique internet")]
		[TagTImp(TImp.Solde)]
		SoldeInternet,

		[Description("Code promo")]
		[TagTImp(TImp.Solde)]
		CodePromo,

		/// <summary>
		/// DateDebutSolde through CodePromo and P (92 to 99) are each tagged with Solde alone. Per
		/// its label, P (99) is the sale percentage.
		/// </summary>
		[Description("Pourcentage de solde")]
		[TagTImp(TImp.Solde)]
		P,

		/// <summary>
		/// TypeDispo, StockFounisseur and DateDispo (100 to 102) all carry exactly Modele and
		/// Disponibilite. So do TypeDispoPack, DateDispoPack, DateMEP and VracTaille (121 to 124)
		/// further down.
		/// </summary>
		[Description("Type de disponibilité en vrac")]
		[TagTImp(TImp.Modele | TImp.Disponibilite)]
		TypeDispo,

		[Description("Stock fournisseur")]
		[TagTImp(TImp.Modele | TImp.Disponibilite)]
		StockFounisseur,

		[Description("Date dispo en vrac")]
		[TagTImp(TImp.Modele | TImp.Disponibilite)]
		DateDispo,

		[Description("Nombre de pièces d'une taille dans le colis")]
		[TagTImp(TImp.Colis)]
		PieceColis,

		[Description("Nom de la grille")]
		[TagTImp(TImp.Modele | TImp.Colis | TImp.GrilleTaille)]
		NomGrille,

		[Description("Position dans la grille de tailles")]
		[TagTImp(TImp.Colis | TImp.GrilleTaille)]
		OrdreTaille,

		[Description("Vrac")]
		[TagTImp(TImp.Modele)]
		Vrac,

		[Description("Libellé des débits")]
		[TagTImp(TImp.Vente)]
		LibelleVente,

		[Description("Pointeur d'annulation de commande")]
		[TagTImp(TImp.Commande)]
		AnnuleEntCde,

		[Description("Pointeur d'annulation de ligne commande")]
		[TagTImp(TImp.Commande)]
		AnnuleLigCde,

		/// <summary>
		/// GroupeGrille (110) is marked Obsolete but stays declared, which keeps Indice at 111 and
		/// every later member at its value. Any reference to it is flagged as obsolete.
		/// </summary>
		[Description("groupe de grilles de tailles (optionnel)")]
		[Obsolete]
		[TagTImp(TImp.GrilleTaille)]
		GroupeGrille,

		/// <summary>
		/// Indice through Hauteur (111 to 115) are tagged Modele only. Their labels give the units:
		/// grams for Poids and millimetres for the three dimensions.
		/// </summary>
		[Description("Indice d'encombrement")]
		[TagTImp(TImp.Modele)]
		Indice,

		[Description("Poids (en g)")]
		[TagTImp(TImp.Modele)]
		Poids,

		[Description("Longueur (en mm)")]
		[TagTImp(TImp.Modele)]
		Longueur,

		[Description("Largeur (en mm)")]
		[TagTImp(TImp.Modele)]
		Largeur,

		[Description("Hauteur (en mm)")]
		[TagTImp(TImp.Modele)]
		Hauteur,

		/// <summary>
		/// InternetTitreModele through SiteInternet (116 to 120) are tagged DescriptionInternet
		/// alone. They are the only members used by that TImp value and no other.
		/// </summary>
		[Description("Internet Titre Modèle")]
		[TagTImp(TImp.DescriptionInternet)]
		InternetTitreModele,

		[Description("Internet Titre Critère")]
		[TagTImp(TImp.DescriptionInternet)]
		InternetTitreCritere,

		[Description("Internet Description Critère")]
		[TagTImp(TImp.DescriptionInternet)]
		InternetDescriptionCritere,

		[Description("Internet Description Modèle")]
		[TagTImp(TImp.DescriptionInternet)]
		InternetDescriptionModele,

		[Description("Site Internet")]
		[TagTImp(TImp.DescriptionInternet)]
		SiteInternet,

		[Description("Type de disponibilité en Pack")]
		[TagTImp(TImp.Modele | TImp.Disponibilite)]
		TypeDispoPack ,

		[Description("Date dispo en Pack")]
		[TagTImp(TImp.Modele | TImp.Disponibilite)]
		DateDispoPack,

		[Description("Date de mise en production")]
		[TagTImp(TImp.Modele | TImp.Disponibilite)]
		DateMEP,

		[Description("Vrac à la taille")]
		[TagTImp(TImp.Modele | TImp.Disponibilite)]
		VracTaille,
	}
	#endregion

	#region NormeEDI : Norme d'export au format EDI
	/// <summary>
	/// NormeEDI values are also implicit: Aucune is 0, Eancom_D96A 1, GS1_Xml 2 and
	/// Eancom_D96A_Ligne 3. Reordering or removing a member changes every number after it.
	/// </summary>
	public enum NormeEDI
	{
		[Description("Aucune")]
		Aucune,
		[Description("Eancom D96A")]
		Eancom_D96A,
		/// <summary>
		/// GS1_Xml stays declared even though its label marks it as unsupported. This keeps it at 2
		/// and keeps Eancom_D96A_Ligne at 3.
		/// </summary>
		[Description("GS1 Xml(Non supporté)")]
		GS1_Xml,
		/// <summary>
		/// Eancom_D96A_Ligne is a distinct value (3) from Eancom_D96A (1), although both labels
		/// name the same Eancom D96A norm.
		/// </summary>
		[Description("Eancom D96A par linéarisation")]
		Eancom_D96A_Ligne
	}
	#endregion // NormeEDI : Norme d'export au format EDI
	#endregion // Common
}
