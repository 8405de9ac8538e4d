-- Schéma de la base magasin (tables, fonctions et vues dont les traitements ont besoin), appliqué à chaque démarrage.
CREATE TABLE IF NOT EXISTS adresses (no_adresses bigserial PRIMARY KEY, adresse1 varchar(50), adresse2 varchar(50), adresse3 varchar(50), code_postal varchar(10), fax varchar(20), libelle varchar, memo varchar, no_membre bigint, no_pays bigint, raisonsociale varchar, t_lastmaj timestamp, tel1 varchar(20), typeadresse integer, ville varchar(50), flag integer, t_lastmodif timestamp);
CREATE TABLE IF NOT EXISTS article (no_article bigserial PRIMARY KEY, derniere_date_vte timestamp, no_critmod bigint, no_libtaille bigint, no_magasin bigint, pa numeric, pa_hc numeric, pamp numeric, premier_pa numeric, premiere_date_vte timestamp, pv2 numeric, pva numeric, pvb numeric, pvc numeric, pvd numeric, pve numeric, pvf numeric, qlv integer, qsm integer, qtraem integer, quarantaine integer, qvs integer, qvt integer, std integer, stock integer, t_lastmodif timestamp, taxe1 numeric, taxe2 numeric, qrev integer);
ALTER TABLE article ALTER COLUMN stock SET DEFAULT 0, ALTER COLUMN qvt SET DEFAULT 0, ALTER COLUMN qvs SET DEFAULT 0, ALTER COLUMN qlv SET DEFAULT 0, ALTER COLUMN std SET DEFAULT 0;
CREATE TABLE IF NOT EXISTS bon (no_bon bigserial PRIMARY KEY, date_emis timestamp, date_retour timestamp, date_validite timestamp, flag integer, libelle varchar, montant numeric, n_retour integer, no_code bigint, no_ligvte bigint, no_membre bigint, no_modreg bigint, no_monnaies bigint, no_si_entcdecli bigint, quarantaine integer, type_bon integer);
-- Un bon écrit sans n_retour (TBon) n'est pas rendu : 0, comme le lit la liste des bons (n_retour = 0).
ALTER TABLE bon ALTER COLUMN n_retour SET DEFAULT 0;
CREATE TABLE IF NOT EXISTS cachemembre (cle text, no_membre bigint);
CREATE TABLE IF NOT EXISTS caisses_log (machash text, tiroir integer, datetiroir timestamp);
CREATE TABLE IF NOT EXISTS carte (no_carte bigserial PRIMARY KEY, date_emit date, date_passage timestamp, date_validite date, flag integer, montant_cadeaux numeric, n_article integer, n_passage integer, n_point integer, no_membre bigint, no_typecarte bigint, p_rem numeric, quarantaine integer, t_lastmaj timestamp, total_article integer, total_passage integer, total_vente numeric, vente numeric);
CREATE TABLE IF NOT EXISTS cartemagasin (no_magasin bigint, no_typecarte bigint);
CREATE TABLE IF NOT EXISTS cartepointflottant (no_cartepointflottant bigserial PRIMARY KEY, no_ligvte bigint, point integer, no_carte bigint, datecreation timestamp, pointconso integer, quarantaine integer);
CREATE TABLE IF NOT EXISTS categorie1 (no_categorie1 bigserial PRIMARY KEY, libelle varchar);
CREATE TABLE IF NOT EXISTS categorie2 (no_categorie2 bigserial PRIMARY KEY, libelle varchar);
CREATE TABLE IF NOT EXISTS categorie3 (no_categorie3 bigserial PRIMARY KEY, libelle varchar);
CREATE TABLE IF NOT EXISTS categorie4 (no_categorie4 bigserial PRIMARY KEY, libelle varchar);
CREATE TABLE IF NOT EXISTS clavierstactile (no_clavierstactile bigserial PRIMARY KEY, libelle text, donnees text);
CREATE TABLE IF NOT EXISTS code (no_code bigserial PRIMARY KEY, code varchar, type integer);
CREATE TABLE IF NOT EXISTS code_postal (no_code_postal bigserial PRIMARY KEY, code_poste text, lat numeric, lng numeric, no_pays bigint, ville text);
CREATE TABLE IF NOT EXISTS codecarte (no_carte bigint, no_code bigint);
CREATE TABLE IF NOT EXISTS collection (no_collection bigserial PRIMARY KEY, libelle varchar, date_debut date, quarantaine integer);
CREATE TABLE IF NOT EXISTS compterpassage (no_compterpassage bigserial PRIMARY KEY, heure timestamp, date timestamp, idcapteur integer, passage integer, no_magasin bigint, idmachine text);
-- quarantaine des tables que mettent en quarantaine la fin de saison (Clean) et les instructions de table (0 en service).
ALTER TABLE compterpassage ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
-- Sens du passage (0 entrée, 1 sortie ; les lignes des compteurs qui ne le donnent pas comptent comme entrées).
ALTER TABLE compterpassage ADD COLUMN IF NOT EXISTS sens integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS cp_carte (no_cp_carte bigserial PRIMARY KEY, code varchar, date_depart timestamp, date_emit timestamp, date_passage timestamp, date_validite timestamp, no_code bigint, no_cp_param bigint, no_membre bigint, valeur numeric, vendue boolean, verrou boolean);
ALTER TABLE cp_carte ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS cp_magasin (no_cp_param bigint, no_magasin bigint);
CREATE TABLE IF NOT EXISTS cp_param (no_cp_param bigserial PRIMARY KEY, libelle varchar, no_critmod bigint, paramobject text, quarantaine integer);
-- Un paramètre de carte prépayée écrit sans quarantaine (MetierCPParam) est en service.
ALTER TABLE cp_param ALTER COLUMN quarantaine SET DEFAULT 0;
CREATE TABLE IF NOT EXISTS cpt_compte (no_cpt_compte bigserial PRIMARY KEY, compte text, libelle text, lien integer, no_familleclient bigint, no_fournisseur bigint, no_groupe_taxe bigint, no_magasin bigint, no_membre bigint, no_reglement bigint, no_societe bigint, quarantaine integer, sens integer);
CREATE TABLE IF NOT EXISTS cpt_liencomptarfs (no_cpt_compte bigint, no_sous_famille bigint);
CREATE TABLE IF NOT EXISTS critcode (no_code bigint, no_critmod bigint, no_libtaille bigint);
CREATE TABLE IF NOT EXISTS critmod (no_critmod bigserial PRIMARY KEY, libelle text, no_collection bigint, no_modele bigint, no_niveau1 bigint, no_niveau2 bigint, no_niveau3 bigint, no_niveau4 bigint, no_sequencephoto bigint, pm boolean, quarantaine integer, t_lastmodif timestamp, t_n_artenstock integer, no_saison bigint);
CREATE TABLE IF NOT EXISTS critmodchauto (no_paramchauto bigint, no_article bigint, montant numeric);
CREATE TABLE IF NOT EXISTS critmodtypecarte (montant numeric, no_article bigint, no_typecarte bigint);
CREATE TABLE IF NOT EXISTS definitions (no_definitions bigserial PRIMARY KEY, def text, no_profil bigint, quarantaine integer, enabled integer, category integer, uid text);
CREATE TABLE IF NOT EXISTS detcde (no_detcde bigserial PRIMARY KEY, metriquepv integer, metriqueqte integer, no_article bigint, no_ligcde bigint, pa numeric, pa2 numeric, pa_hc numeric, pa_hc2 numeric, pv numeric, pv2 numeric, qt_ann integer, qt_cde integer, qt_liv integer, qtegratuite integer, taxe1 numeric, taxe2 numeric);
CREATE TABLE IF NOT EXISTS detmvt (no_detmvt bigserial PRIMARY KEY, date timestamp, flag_type integer, metriquepv integer, metriqueqte integer, no_article bigint, no_collection bigint, no_libtaille bigint, no_ligmvt bigint, no_magasin bigint, pa numeric, pa2 numeric, pa_hc numeric, pa_hc2 numeric, premier_pa numeric, pv numeric, pv2 numeric, pva numeric, pvb numeric, pvc numeric, pvd numeric, pve numeric, pvf numeric, qt_liv integer, taxe1 numeric, taxe2 numeric);
CREATE TABLE IF NOT EXISTS detvte (no_detvte bigserial PRIMARY KEY, code text, date_vte date, defectueux boolean, flag integer, heure timestamp, maj integer, no_article bigint, no_critmod bigint, no_ligvte bigint, no_sous_famille bigint, no_vendeur bigint, pamp numeric, pointcadeaux integer, pv numeric, pvt numeric, qt_vte integer, quarantaine integer, qvs integer, qvt integer, remise numeric, statutvte integer, taxe1 numeric, taxe2 numeric, pvs_a numeric, pvs_p numeric, issoldeauto boolean, pvsauto numeric, pvtht numeric, remiseauto numeric, typemc integer, messagedefectueux text, optioncartecomportement integer, qteres integer, no_collection bigint, no_libelleproduit bigint);
CREATE TABLE IF NOT EXISTS entcde (no_entcde bigserial PRIMARY KEY, code_ent bigint, coef_pa numeric, date_ent timestamp, entmulti bigint, flag_type integer, libelle varchar, maj integer, multi boolean, no_collection bigint, no_double_monnaie bigint, no_fournisseur bigint, no_magasin bigint, pa numeric, parite numeric, patheo_ann numeric, pv numeric, pvht numeric, tag text);
ALTER TABLE entcde ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS entinvbar (no_entinvbar bigserial PRIMARY KEY, libelle text, no_invent bigint, no_magasin bigint, date timestamp, no_collection bigint);
ALTER TABLE entinvbar ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0, ADD COLUMN IF NOT EXISTS maj integer;
CREATE TABLE IF NOT EXISTS entmvt (no_entmvt bigserial PRIMARY KEY, code_ent bigint, coef_pa numeric, compta boolean, date_ent timestamp, entmulti bigint, flag integer, flag_type integer, frais numeric, libelle varchar, maj integer, multi boolean, no_collection bigint, no_double_monnaie bigint, no_entcde bigint, no_entech bigint, no_fournisseur bigint, no_magasin bigint, parite numeric, pvht numeric, quarantaine integer, qvs integer, qvt integer, tag text, pa numeric, pv numeric);
CREATE TABLE IF NOT EXISTS entmvtbar (no_entmvtbar bigserial PRIMARY KEY, date timestamp, flag integer, libelle text, maj integer, no_collection bigint, no_magasin bigint);
ALTER TABLE entmvtbar ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS entplan (no_entplan bigserial PRIMARY KEY, no_collection bigint);
ALTER TABLE entplan ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS entprixbar (no_entprixbar bigserial PRIMARY KEY, date timestamp, flag integer, libelle text, maj integer, ndemarque integer, no_collection bigint, no_magasin bigint, no_soldeentete bigint);
ALTER TABLE entprixbar ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS entrecbar (no_entrecbar bigserial PRIMARY KEY, coef_pa numeric, date timestamp, flag integer, libelle text, no_collection bigint, no_magasin bigint);
-- maj : état de la mise à jour du fichier (MAJRecBar) ; quarantaine : fichier écarté (fin de saison).
ALTER TABLE entrecbar ADD COLUMN IF NOT EXISTS maj integer, ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS entremisebanque (no_entremisebanque bigserial PRIMARY KEY, date timestamp);
ALTER TABLE entremisebanque ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS enttrabar (no_enttrabar bigserial PRIMARY KEY, coef_pa numeric, libelle text, no_collection bigint, date timestamp, no_magasin bigint);
ALTER TABLE enttrabar ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0, ADD COLUMN IF NOT EXISTS maj integer;
CREATE TABLE IF NOT EXISTS entvte (no_entvte bigserial PRIMARY KEY, caisse smallint, cloture boolean DEFAULT false, compta boolean, controle text, date_vte date, findejournee boolean, libelle text, n_detail integer, n_maj integer, no_magasin bigint, quarantaine integer, fondcaisse numeric);
-- Fin de journée faite (F12) : faux pour une journée ouverte, comme cloture (lu par MetierJourneeVente.IsFinDeJournee, AutoVente).
ALTER TABLE entvte ALTER COLUMN findejournee SET DEFAULT false;
CREATE TABLE IF NOT EXISTS etiquette (no_etiquette bigserial PRIMARY KEY);
-- Modèles d'étiquettes : libellé et planche (XML de EditionsSpec.Etiquettes.Etiquettes).
ALTER TABLE etiquette ADD COLUMN IF NOT EXISTS libelle text, ADD COLUMN IF NOT EXISTS format text;
CREATE TABLE IF NOT EXISTS facture (no_facture bigserial PRIMARY KEY, annee integer, codefacture bigint, datecreation timestamp, dateimpression timestamp, no_familleclient bigint, no_magasin bigint, no_magasine bigint, no_membre bigint, no_societe bigint, no_societee bigint, nolien bigint, t_annulation boolean, t_nolien bigint, ac_nom text, ac_raisonsociale text, ac_adresse1 text, ac_adresse2 text, ac_adresse3 text, ac_code_poste text, ac_ville text, ac_pays text, vd_nom text, vd_raisonsociale text, vd_adresse1 text, vd_adresse2 text, vd_adresse3 text, vd_code_poste text, vd_ville text, vd_pays text, dateexigibilite timestamp, note text, t_pvht numeric, t_pvttc numeric, no_last_facture bigint, t_no_new_facture bigint);
-- Type de la facture (MetierFacture.TypeFacture) et action demandée (MetierActionFacture).
ALTER TABLE facture ADD COLUMN IF NOT EXISTS type integer, ADD COLUMN IF NOT EXISTS action boolean;
-- Une facture écrite n'est pas annulée : t_annulation faux (les recherches des factures en cours lisent t_annulation = false).
ALTER TABLE facture ALTER COLUMN t_annulation SET DEFAULT false;
UPDATE facture SET t_annulation = false WHERE t_annulation IS NULL;
CREATE TABLE IF NOT EXISTS famille (no_famille bigserial PRIMARY KEY, no_rayon bigint, libelle text);
CREATE TABLE IF NOT EXISTS familleclient (no_familleclient bigserial PRIMARY KEY, date_create timestamp, flag integer, no_adresses bigint, no_magasin bigint, no_secteurcom bigint, quarantaine integer, t_lastmaj timestamp, t_totalacompte numeric, t_totalarrhes numeric, t_totalavoir numeric, t_totalboncad numeric, t_totalchcad numeric, t_totalcredit numeric);
CREATE TABLE IF NOT EXISTS filecontrol (md5 text, size integer, type integer);
CREATE TABLE IF NOT EXISTS fournisseur (no_fournisseur bigserial PRIMARY KEY);
ALTER TABLE fournisseur ADD COLUMN IF NOT EXISTS nom text;
CREATE TABLE IF NOT EXISTS gestioncaisse (no_gestioncaisse bigserial PRIMARY KEY, fondcaisse numeric, no_entvte bigint, no_monnaies bigint, remiseespece numeric, detailfc text, detailre text);
CREATE TABLE IF NOT EXISTS grille_qte (no_grille_qte bigserial PRIMARY KEY, libelle varchar);
CREATE TABLE IF NOT EXISTS grille_taille (no_grille_taille bigserial PRIMARY KEY, libelle varchar);
CREATE TABLE IF NOT EXISTS groupe_taxe (no_groupe_taxe bigserial PRIMARY KEY, libelle varchar);
CREATE TABLE IF NOT EXISTS historique (no_historique bigserial PRIMARY KEY, date timestamp);
ALTER TABLE historique ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS invarticle (no_invarticle bigserial PRIMARY KEY, newformat boolean, pamp numeric, percentprepa integer, state integer, no_invent bigint, no_article bigint, qsr integer, qsb integer, qsi integer, decote numeric);
CREATE TABLE IF NOT EXISTS invcode (no_invcode bigserial PRIMARY KEY, code text, qte_d integer, qte_m integer, quarantaine integer, no_entinvbar bigint, maj integer);
CREATE TABLE IF NOT EXISTS invcritmod (no_invcritmod bigserial PRIMARY KEY, no_invent bigint, no_critmod bigint);
CREATE TABLE IF NOT EXISTS invent (no_invent bigserial PRIMARY KEY, date timestamp, filtre text, libelle text, newformat boolean, no_entmvt bigint, no_monnaies bigint, priv boolean, state integer, stat integer);
-- Avancement et date de la dernière préparation (MetierInventaire.PreparationInventaire).
ALTER TABLE invent ADD COLUMN IF NOT EXISTS percentprepa integer, ADD COLUMN IF NOT EXISTS date_derniere_prepa timestamp;
CREATE TABLE IF NOT EXISTS invmagasin (no_invmagasin bigserial PRIMARY KEY, no_invent bigint, no_magasin bigint, percentprepa integer, date_derniere_prepa timestamp);
CREATE TABLE IF NOT EXISTS invnewarticle (decote numeric, no_article bigint, no_critmod bigint, no_invmagasin bigint, pamp numeric, percentprepa integer, qsb integer, qsi integer, qsr integer, qte_m integer, qtransit integer);
CREATE TABLE IF NOT EXISTS invnewcritmod (no_critmod bigint, no_invent bigint);
CREATE TABLE IF NOT EXISTS libelleproduit (no_libelleproduit bigserial PRIMARY KEY, libelle text);
CREATE TABLE IF NOT EXISTS libtaille (no_libtaille bigserial PRIMARY KEY, libelle text, no_grille_taille bigint, ordre integer);
CREATE TABLE IF NOT EXISTS lienfourmarque (no_fournisseur bigint, no_marque bigint);
CREATE TABLE IF NOT EXISTS lienligmvtcritmod (no_critmod bigint, no_ligmulti bigint);
CREATE TABLE IF NOT EXISTS lienrecbar (no_entcde bigint, no_entrecbar bigint);
CREATE TABLE IF NOT EXISTS ligcde (no_ligcde bigserial PRIMARY KEY, code_ligne bigint, date_liv timestamp, ligmulti bigint, no_critmod bigint, no_entcde bigint);
CREATE TABLE IF NOT EXISTS ligmvt (no_ligmvt bigserial PRIMARY KEY, code_ligne bigint, ligmulti bigint, no_critmod bigint, no_entmvt bigint, no_ligcde bigint, no_magasin bigint);
CREATE TABLE IF NOT EXISTS ligvte (no_ligvte bigserial PRIMARY KEY, annulation boolean, code_postal varchar, flag integer, libelle varchar, maj integer, majcarte boolean, montantcadeaux numeric, n_article integer, n_debit bigint, n_passage integer, n_point integer, no_carte bigint, no_critmod bigint, no_entvte bigint, no_vendeur bigint, point integer, typevente integer, vente numeric, fidelite integer, no_vente bigint, code text, quantite integer, ouverture timestamp, fermeture timestamp, ticket integer, version bigint, autoannulation boolean, autoannule_no_ligvte bigint);
ALTER TABLE ligvte ALTER COLUMN typevente SET DEFAULT 0;
CREATE TABLE IF NOT EXISTS ligvtecdecli (no_ligvte bigint, no_si_entcdecli bigint);
CREATE TABLE IF NOT EXISTS ligvtefacture (no_facture bigint, no_ligvte bigint);
CREATE TABLE IF NOT EXISTS liste_grille_qte (no_liste_grille_qte bigserial PRIMARY KEY, no_grille_qte bigint, ordre integer, qt_liv integer);
CREATE TABLE IF NOT EXISTS listesequencephoto (index integer, no_photo bigint, no_sequencephoto bigint);
CREATE TABLE IF NOT EXISTS logapplicatif (no_logapplicatif bigserial PRIMARY KEY, libelle varchar, date date, no_magasin bigint, caisse integer, type integer, niveau integer, flag integer);
-- datetime : le jour du journal comme le lit la fin de saison (Clean), celui qu'écrivent les journaux (date).
ALTER TABLE logapplicatif ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0, ADD COLUMN IF NOT EXISTS datetime timestamp GENERATED ALWAYS AS (date) STORED;
CREATE TABLE IF NOT EXISTS lignelogapplicatif (no_lignelogapplicatif bigserial PRIMARY KEY, no_logapplicatif bigint, datetime timestamp, type integer, typeligne integer, typemessage integer, refsolution bigint, message text);
CREATE TABLE IF NOT EXISTS internaldata (type integer, valeur text);
CREATE TABLE IF NOT EXISTS lot (no_lot bigserial PRIMARY KEY, no_critmod bigint, no_lotplan bigint, qte integer);
ALTER TABLE lot ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS lotcomposant (no_lotcomposant bigserial PRIMARY KEY, no_critmod bigint, no_libtaille bigint, no_lotprix bigint, qte integer);
CREATE TABLE IF NOT EXISTS lotplan (no_lotplan bigserial PRIMARY KEY, datedebut timestamp, datefin timestamp, libelle varchar, maj integer);
ALTER TABLE lotplan ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS lotplanmagasin (no_lotplan bigint, no_magasin bigint);
CREATE TABLE IF NOT EXISTS lotprix (no_lotprix bigserial PRIMARY KEY, no_article bigint, no_lot bigint, pv numeric);
CREATE TABLE IF NOT EXISTS mailing (no_mailing bigserial PRIMARY KEY, libelle text, params text, quarantaine integer DEFAULT 0, t_lastmaj timestamp);
CREATE TABLE IF NOT EXISTS magasin (no_magasin bigserial PRIMARY KEY, adresse1 text, adresse2 text, adresse3 text, code_depot bigint, code_magasin integer, code_postal text, fax text, mail1 text, no_cp_param bigint, no_double_monnaie bigint, no_monnaies bigint, no_pays bigint, no_societe bigint, nom text, quarantaine integer, t_nomsociete text, t_symbole text, tel1 text, ville text, web1 text, jourouverture integer);
-- Nom, ville et société d'un magasin sont du texte, vide quand ils manquent (la journée de vente les lit en chaînes pour son titre).
ALTER TABLE magasin ALTER COLUMN nom SET DEFAULT '', ALTER COLUMN ville SET DEFAULT '', ALTER COLUMN t_nomsociete SET DEFAULT '';
UPDATE magasin SET nom = COALESCE(nom, ''), ville = COALESCE(ville, ''), t_nomsociete = COALESCE(t_nomsociete, '') WHERE nom IS NULL OR ville IS NULL OR t_nomsociete IS NULL;
CREATE TABLE IF NOT EXISTS magasinphoto (no_magasin bigint, no_sequencephoto bigint);
CREATE TABLE IF NOT EXISTS marque (no_marque bigserial PRIMARY KEY, no_fournisseur bigint, nom text);
CREATE TABLE IF NOT EXISTS mega_mappage_category (no_mega_mappage_category bigserial PRIMARY KEY, no_mega_mappage_map bigint, nom text);
CREATE TABLE IF NOT EXISTS mega_mappage_item (no_mega_mappage_item bigserial PRIMARY KEY, no_mega_mappage_category bigint, no_interne bigint, no_externe text);
CREATE TABLE IF NOT EXISTS mega_mappage_map (no_mega_mappage_map bigserial PRIMARY KEY, nom text);
CREATE TABLE IF NOT EXISTS membre (no_membre bigserial PRIMARY KEY, aa1 integer, aa2 integer, aa3 integer, chef boolean, cle text, crit1 integer, crit2 integer, crit3 integer, flag integer, ident varchar(50), jj1 integer, jj2 integer, jj3 integer, mail varchar(100), memo text, mm1 integer, mm2 integer, mm3 integer, motdepasse varchar(50), no_familleclient bigint, nom varchar(50), prenom varchar(50), quarantaine integer, sexe integer, t_lastmaj timestamp, tel1 varchar(20), tel2 varchar(20));
CREATE TABLE IF NOT EXISTS membrenotdouble (no_membre bigint, no_membredouble bigint);
CREATE TABLE IF NOT EXISTS modele (no_modele bigserial PRIMARY KEY, code_modele varchar(30), flag integer, libelle text, no_groupe_taxe bigint, no_marque bigint, no_sous_famille bigint, quarantaine integer, t_lastmodif timestamp, no_categorie1 bigint, no_categorie2 bigint, no_categorie3 bigint, no_categorie4 bigint, no_saison bigint, tailleenvente integer, unite integer, no_etiquette bigint, no_grille_taille bigint);
CREATE TABLE IF NOT EXISTS modreg (no_modreg bigserial PRIMARY KEY, date_dif timestamp, no_bon bigint, no_ligvte bigint, no_reglement bigint, quarantaine integer, rg numeric, valeurdevise numeric, verroutpe boolean, no_sientcdecli bigint, no_cp_carte bigint, date_reg timestamp, transacid text);
CREATE TABLE IF NOT EXISTS monnaies (no_monnaies bigserial PRIMARY KEY, code_int varchar, flag bigint, nom varchar, symbole varchar, quarantaine integer);
CREATE TABLE IF NOT EXISTS mvtcde (no_mvtcde bigserial PRIMARY KEY, no_mvtent bigint, no_entcde bigint, no_magasinrec bigint, coefpa numeric);
CREATE TABLE IF NOT EXISTS mvtcode (code text, maj integer, no_entmvtbar bigint, qte_m integer, quarantaine integer);
-- Clé et quantité scannée d'un code du fichier de retour (MAJRetBar).
ALTER TABLE mvtcode ADD COLUMN IF NOT EXISTS no_mvtcode bigserial PRIMARY KEY, ADD COLUMN IF NOT EXISTS qte_d integer;
CREATE TABLE IF NOT EXISTS mvtdet (no_mvtdet bigserial PRIMARY KEY, manuel integer, no_article bigint, no_mvtlig bigint, paht numeric, pcf numeric, pvht numeric, pvttc numeric, qt_a integer, qt_cde integer, qt_mvt integer, qt_mvtcde integer, t_sens integer, t_taxe1 numeric, t_taxe2 numeric, tarification integer);
ALTER TABLE mvtdet ALTER COLUMN pcf SET DEFAULT 0, ALTER COLUMN paht SET DEFAULT 0, ALTER COLUMN pvht SET DEFAULT 0, ALTER COLUMN pvttc SET DEFAULT 0;
CREATE TABLE IF NOT EXISTS mvtent (no_mvtent bigserial PRIMARY KEY, code_ent bigint, date_ent date, libelle text, no_collection bigint, no_familleclient bigint, no_membre bigint, politiqueprixboutique integer, politiqueprixcession integer, textinfo text, politiquedesaisie integer, optionent integer, frais numeric, coef_pa numeric, parite numeric, multi boolean, tarification integer, autocoef boolean);
ALTER TABLE mvtent ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS mvtlig (no_mvtlig bigserial PRIMARY KEY, code_ligne bigint, no_critmod bigint, no_mvtmagasin bigint);
CREATE TABLE IF NOT EXISTS mvtmagasin (no_mvtmagasin bigserial PRIMARY KEY, annulation boolean, code_ent bigint, coef_pa numeric, datevaleur date, maj integer, no_collection bigint, no_magasin bigint, no_magasinlien bigint, no_mvtent bigint, sens integer, soustype integer, t_qt_a integer, t_qt_cde integer, t_qt_mvt integer, t_qt_mvtcde integer, tag text, typeent integer, flag integer, anciencode text, action boolean);
CREATE TABLE IF NOT EXISTS mvtmagasinfacture (no_facture bigint, no_mvtmagasin bigint);
CREATE TABLE IF NOT EXISTS mvtmagasinlien (no_mvtmagasinref bigint, no_mvtmagasinvers bigint, tag text);
CREATE TABLE IF NOT EXISTS mvtrec (no_mvtrec bigserial PRIMARY KEY, no_mvtent bigint, no_entmvt bigint, no_magasin bigint);
CREATE TABLE IF NOT EXISTS niveau1 (no_niveau1 bigserial PRIMARY KEY, libelle varchar);
CREATE TABLE IF NOT EXISTS niveau2 (no_niveau2 bigserial PRIMARY KEY, libelle varchar);
CREATE TABLE IF NOT EXISTS niveau3 (no_niveau3 bigserial PRIMARY KEY, libelle varchar);
CREATE TABLE IF NOT EXISTS niveau4 (no_niveau4 bigserial PRIMARY KEY, libelle varchar);
CREATE TABLE IF NOT EXISTS objectif (no_objectif bigserial PRIMARY KEY, ca_prev numeric, date_vte timestamp, no_magasin bigint);
ALTER TABLE objectif ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS objectifs_vendeur (no_objectifs_vendeur bigserial PRIMARY KEY, no_vendeur bigint, date_vte date);
ALTER TABLE objectifs_vendeur ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS pamonnaies (no_pamonnaies bigserial PRIMARY KEY, no_article bigint, no_monnaies bigint, pa numeric, pa_hc numeric, pamp numeric);
CREATE TABLE IF NOT EXISTS param_referencier (no_param_referencier bigserial PRIMARY KEY, libelle text, params text, quarantaine integer DEFAULT 0, t_lastmaj timestamp);
CREATE TABLE IF NOT EXISTS ref_categorie1 (no_ref_categorie1 bigserial PRIMARY KEY, no_param_referencier bigint, code_categorie1 text, no_categorie1 bigint, t_lastmaj timestamp);
CREATE TABLE IF NOT EXISTS ref_categorie2 (no_ref_categorie2 bigserial PRIMARY KEY, no_param_referencier bigint, code_categorie2 text, no_categorie2 bigint, t_lastmaj timestamp);
CREATE TABLE IF NOT EXISTS ref_categorie3 (no_ref_categorie3 bigserial PRIMARY KEY, no_param_referencier bigint, code_categorie3 text, no_categorie3 bigint, t_lastmaj timestamp);
CREATE TABLE IF NOT EXISTS ref_categorie4 (no_ref_categorie4 bigserial PRIMARY KEY, no_param_referencier bigint, code_categorie4 text, no_categorie4 bigint, t_lastmaj timestamp);
CREATE TABLE IF NOT EXISTS ref_collection (no_ref_collection bigserial PRIMARY KEY, no_param_referencier bigint, code_collection text, no_collection bigint, t_lastmaj timestamp);
CREATE TABLE IF NOT EXISTS ref_magasin (no_ref_magasin bigserial PRIMARY KEY, no_param_referencier bigint, code_magasin text, no_magasin bigint, t_lastmaj timestamp);
CREATE TABLE IF NOT EXISTS ref_marque (no_ref_marque bigserial PRIMARY KEY, no_param_referencier bigint, code_marque text, no_marque bigint, t_lastmaj timestamp);
CREATE TABLE IF NOT EXISTS ref_niveau1 (no_ref_niveau1 bigserial PRIMARY KEY, no_param_referencier bigint, code_niveau1 text, no_niveau1 bigint, t_lastmaj timestamp);
CREATE TABLE IF NOT EXISTS ref_niveau2 (no_ref_niveau2 bigserial PRIMARY KEY, no_param_referencier bigint, code_niveau2 text, no_niveau2 bigint, t_lastmaj timestamp);
CREATE TABLE IF NOT EXISTS ref_niveau3 (no_ref_niveau3 bigserial PRIMARY KEY, no_param_referencier bigint, code_niveau3 text, no_niveau3 bigint, t_lastmaj timestamp);
CREATE TABLE IF NOT EXISTS ref_niveau4 (no_ref_niveau4 bigserial PRIMARY KEY, no_param_referencier bigint, code_niveau4 text, no_niveau4 bigint, t_lastmaj timestamp);
CREATE TABLE IF NOT EXISTS ref_saison (no_ref_saison bigserial PRIMARY KEY, no_param_referencier bigint, code_saison text, no_saison bigint, t_lastmaj timestamp);
CREATE TABLE IF NOT EXISTS ref_sous_famille (no_ref_sous_famille bigserial PRIMARY KEY, no_param_referencier bigint, code_sous_famille text, no_sous_famille bigint, t_lastmaj timestamp);
CREATE TABLE IF NOT EXISTS paramchauto (no_paramchauto bigserial PRIMARY KEY, libelle varchar, paramobject text, quarantaine integer);
CREATE TABLE IF NOT EXISTS paramchautomagasin (no_magasin bigint, no_paramchauto bigint);
CREATE TABLE IF NOT EXISTS params_base (params_key text, params_value text);
CREATE TABLE IF NOT EXISTS params_magasin (no_magasin bigint, params_key text, params_value text);
CREATE TABLE IF NOT EXISTS operations (no_operations bigserial PRIMARY KEY, date timestamp, flag integer, data text);
CREATE TABLE IF NOT EXISTS parites (no_parites bigserial PRIMARY KEY, date_debut timestamp, date_fin timestamp, date_validite timestamp, flag bigint, no_monnaies bigint, parite numeric);
CREATE TABLE IF NOT EXISTS pays (no_pays bigserial PRIMARY KEY, codeiso text, pays varchar, province varchar);
CREATE TABLE IF NOT EXISTS photo (no_photo bigserial PRIMARY KEY, data text, md5 text, size integer);
ALTER TABLE photo ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS piece_jointe (no_piece_jointe bigserial PRIMARY KEY, total_block integer);
CREATE TABLE IF NOT EXISTS piece_jointe_data (no_piece_jointe bigint, ordre integer, data bytea);
CREATE TABLE IF NOT EXISTS piece_jointe_imessage (no_piece_jointe_imessage bigserial PRIMARY KEY, no_imessage bigint, no_piece_jointe bigint, nom text);
CREATE TABLE IF NOT EXISTS planachat (no_planachat bigserial PRIMARY KEY, no_magasin bigint, no_critmod bigint, no_collection bigint, date timestamp, no_ligmvt bigint, no_ligcde bigint, no_libtaille bigint, type integer, qte integer, pa numeric);
CREATE TABLE IF NOT EXISTS planguelte (no_planguelte bigserial PRIMARY KEY, datefin timestamp);
ALTER TABLE planguelte ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS prixcode (no_prixcode bigserial PRIMARY KEY, code text, date timestamp, maj integer, no_collection bigint, no_entprixbar bigint, pv numeric, quarantaine integer);
CREATE TABLE IF NOT EXISTS profil (no_profil bigserial PRIMARY KEY, no_sequencephoto bigint, quarantaine integer, no_magasin bigint, datafilters text, utilisateur text);
CREATE TABLE IF NOT EXISTS promogroup (no_promogroup bigserial PRIMARY KEY, isdernier boolean, isfixe boolean, isnonlimite boolean, isroundeuro boolean, libelle varchar, no_lotplan bigint, pourcentage numeric, pvfixe numeric, solde boolean, vterfs boolean);
ALTER TABLE promogroup ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS promounite (no_promounite bigserial PRIMARY KEY, filtrexml varchar, no_promogroup bigint, qte integer, quarantaine integer);
CREATE TABLE IF NOT EXISTS re_client (no_membre bigint, champ text);
CREATE TABLE IF NOT EXISTS re_critmod (no_critmod bigint, champ text);
CREATE TABLE IF NOT EXISTS reccode (no_reccode bigserial PRIMARY KEY, code text, maj integer, no_entrecbar bigint, pa numeric, pv numeric, qte_d integer, qte_m integer, quarantaine integer);
CREATE TABLE IF NOT EXISTS rayon (no_rayon bigserial PRIMARY KEY, libelle text);
CREATE TABLE IF NOT EXISTS reglement (no_reglement bigserial PRIMARY KEY, flag integer, libelle text, libellecourt text, no_monnaies bigint, quarantaine integer, type_reg text, remiseaveugle boolean);
CREATE TABLE IF NOT EXISTS remiseaveugle (no_remiseaveugle bigserial PRIMARY KEY, montant numeric, no_entvte bigint, no_reglement bigint);
CREATE TABLE IF NOT EXISTS remisebanque (no_remisebanque bigserial PRIMARY KEY, date_vte date);
ALTER TABLE remisebanque ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS saison (no_saison bigserial PRIMARY KEY, libelle varchar, t_lastmodif timestamp);
CREATE TABLE IF NOT EXISTS selecteur (no_selecteur bigserial PRIMARY KEY, arrondi varchar, donnee numeric, libelle varchar, no_typecarte bigint, paramselecteur varchar, quarantaine integer, type integer);
CREATE TABLE IF NOT EXISTS selecteurchauto (no_selecteurchauto bigserial PRIMARY KEY, arrondi varchar, donnee numeric, libelle varchar, no_paramchauto bigint, paramselecteur varchar, quarantaine integer, type integer);
CREATE TABLE IF NOT EXISTS sequencephoto (no_sequencephoto bigserial PRIMARY KEY, quarantaine integer);
CREATE TABLE IF NOT EXISTS si_categorie1 (no_categorie1 bigint, no_si_site bigint, smart_url text);
CREATE TABLE IF NOT EXISTS si_categorie2 (no_categorie2 bigint, no_si_site bigint, smart_url text);
CREATE TABLE IF NOT EXISTS si_categorie3 (no_categorie3 bigint, no_si_site bigint, smart_url text);
CREATE TABLE IF NOT EXISTS si_categorie4 (no_categorie4 bigint, no_si_site bigint, smart_url text);
CREATE TABLE IF NOT EXISTS si_colis (no_si_colis bigserial PRIMARY KEY, date_envoi text, date_recu text, id_colis text, no_adresses bigint, no_ligvte bigint, no_profil bigint, no_si_entcdecli bigint, no_si_transporteur bigint);
ALTER TABLE si_colis ADD COLUMN IF NOT EXISTS quarantaine integer DEFAULT 0;
CREATE TABLE IF NOT EXISTS si_colisdet (no_si_colisdet bigserial PRIMARY KEY, no_profil bigint, no_si_colis bigint, no_si_detcdecli bigint, qte_liv integer);
CREATE TABLE IF NOT EXISTS si_critmod (no_critmod bigint, no_si_site bigint, published integer, t_lastmodif timestamp);
CREATE TABLE IF NOT EXISTS si_entcdecli (no_si_entcdecli bigserial PRIMARY KEY, date_cde timestamp, etat text, type_cde integer, date_annulation timestamp, no_si_site bigint, no_membre bigint, no_adresses bigint, frais_port numeric, remise numeric, quarantaine integer);
CREATE TABLE IF NOT EXISTS si_ligcdecli (no_si_ligcdecli bigserial PRIMARY KEY, no_si_entcdecli bigint, no_critmod bigint);
CREATE TABLE IF NOT EXISTS si_detcdecli (no_si_detcdecli bigserial PRIMARY KEY, no_si_ligcdecli bigint, no_libtaille bigint, qte integer, pvuttc numeric, pvuttc_normal numeric, taxe1 numeric, taxe2 numeric);
CREATE TABLE IF NOT EXISTS si_famille (no_famille bigint, no_si_site bigint, smart_url text);
CREATE TABLE IF NOT EXISTS si_marque (no_marque bigint, no_si_site bigint, smart_url text);
CREATE TABLE IF NOT EXISTS si_modele (no_modele bigint, no_si_site bigint, t_lastmodif timestamp);
CREATE TABLE IF NOT EXISTS si_rayon (no_rayon bigint, no_si_site bigint, smart_url text);
CREATE TABLE IF NOT EXISTS si_site (no_si_site bigserial PRIMARY KEY, no_magasin bigint, caisse smallint, quarantaine integer, main_domain_name text, config text, no_vendeur bigint, no_profil bigint, no_typecarte bigint, payconfig text);
CREATE TABLE IF NOT EXISTS si_sous_famille (no_si_site bigint, no_sous_famille bigint, smart_url text);
CREATE TABLE IF NOT EXISTS si_transporteur (no_si_transporteur bigserial PRIMARY KEY, libelle text, no_sous_famille bigint);
CREATE TABLE IF NOT EXISTS societe (no_societe bigserial PRIMARY KEY, adresse1 text, adresse2 text, adresse3 text, code_naf text, code_postal text, mail1 text, no_pays bigint, no_sequencephoto bigint, nom text, ordrecheque text, quarantaine integer, siret text, tel1 text, ville text);
CREATE TABLE IF NOT EXISTS soldeentete (no_soldeentete bigserial PRIMARY KEY, code text, internet boolean, quarantaine integer, t_lastmodif timestamp, promo boolean DEFAULT false, date_fin timestamp);
CREATE TABLE IF NOT EXISTS soldemagasin (no_soldemagasin bigserial PRIMARY KEY, date1 timestamp, date2 timestamp, date3 timestamp, date4 timestamp, date5 timestamp, date6 timestamp, date_fin timestamp, no_soldeentete bigint, quarantaine integer, t_lastmodif timestamp, no_magasin bigint, maj integer);
CREATE TABLE IF NOT EXISTS soldeprix (no_soldeprix bigserial PRIMARY KEY, no_article bigint, no_soldemagasin bigint, p1 numeric, p2 numeric, p3 numeric, p4 numeric, p5 numeric, p6 numeric, quarantaine integer, t_lastmodif timestamp, pvs1 numeric, pvs2 numeric, pvs3 numeric, pvs4 numeric, pvs5 numeric, pvs6 numeric);
CREATE TABLE IF NOT EXISTS sous_famille (no_sous_famille bigserial PRIMARY KEY, code_rfs text, libelle text, no_famille bigint, no_groupe_taxe bigint, quarantaine integer);
CREATE TABLE IF NOT EXISTS tauxtaxe (no_tauxtaxe bigserial PRIMARY KEY, date timestamp, date_debut timestamp, date_fin timestamp, no_taxe bigint, quarantaine integer, taux numeric);
CREATE TABLE IF NOT EXISTS taxe (no_taxe bigserial PRIMARY KEY, no_groupe_taxe bigint, no_pays bigint, ordre integer, quarantaine integer);
CREATE TABLE IF NOT EXISTS ticketservice (no_ticketservice bigserial PRIMARY KEY, no_critmod bigint, titre text, textticket text, quarantaine integer);
CREATE TABLE IF NOT EXISTS theme (no_theme bigserial PRIMARY KEY, libelle text, quarantaine integer);
CREATE TABLE IF NOT EXISTS thememodele (no_modele bigint, no_theme bigint);
CREATE TABLE IF NOT EXISTS topvente (no_topvente bigserial PRIMARY KEY, no_topventeent bigint, description text, info1 text, info2 text, position integer, quarantaine integer);
CREATE TABLE IF NOT EXISTS topventeent (no_topventeent bigserial PRIMARY KEY, date date, quarantaine integer);
CREATE TABLE IF NOT EXISTS tracode (no_tracode bigserial PRIMARY KEY, code text, no_enttrabar bigint, no_magasin bigint, no_magasinlien bigint, qte_d integer, qte_m integer, quarantaine integer);
CREATE TABLE IF NOT EXISTS tralienbar (no_enttrabar bigint, no_mvtmagasin bigint);
CREATE TABLE IF NOT EXISTS typecarte (no_typecarte bigserial PRIMARY KEY, format_def_uid varchar, libelle varchar, paramobject text, quarantaine integer);
CREATE TABLE IF NOT EXISTS vendeur (no_vendeur bigserial PRIMARY KEY, code_vendeur integer, no_code bigint, nom varchar, prenom varchar, quarantaine integer, mdp text);
CREATE EXTENSION IF NOT EXISTS unaccent;
CREATE EXTENSION IF NOT EXISTS fuzzystrmatch;
CREATE OR REPLACE AGGREGATE array_accum (anycompatible) (SFUNC = array_append, STYPE = anycompatiblearray, INITCOND = '{}');
CREATE OR REPLACE FUNCTION sdiv(a numeric, b numeric) RETURNS numeric LANGUAGE sql IMMUTABLE AS $$ SELECT CASE WHEN b IS NULL OR b = 0 THEN 0 ELSE a / b END $$;
CREATE OR REPLACE FUNCTION addstr(a text, sep text, b text) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT CASE WHEN a IS NULL OR a = '' THEN b WHEN b IS NULL OR b = '' THEN a ELSE a || sep || b END $$;
CREATE OR REPLACE FUNCTION addstr(a bigint, sep text, b text) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT addstr(a::text, sep, b) $$;
-- UPPER d'une clé ou d'une date (requêtes du brouillard de caisse) : son texte.
CREATE OR REPLACE FUNCTION upper(a bigint) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT a::text $$;
CREATE OR REPLACE FUNCTION upper(a date) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT a::text $$;
CREATE OR REPLACE FUNCTION upper(a timestamp) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT a::text $$;
CREATE OR REPLACE FUNCTION _soldeetapes(p_article bigint, p_date date, p_solde boolean, p_promo boolean, p_actif boolean) RETURNS TABLE(no_soldemagasin bigint, dt date, p numeric) LANGUAGE sql STABLE AS $$ SELECT sm.no_soldemagasin, s.dt::date, s.p FROM soldeprix AS sp JOIN soldemagasin AS sm ON (sm.no_soldemagasin = sp.no_soldemagasin) JOIN soldeentete AS se ON (se.no_soldeentete = sm.no_soldeentete) JOIN article AS a ON (a.no_article = sp.no_article AND a.no_magasin = sm.no_magasin) CROSS JOIN LATERAL (VALUES (sm.date1, sp.pvs1, sp.p1), (sm.date2, sp.pvs2, sp.p2), (sm.date3, sp.pvs3, sp.p3), (sm.date4, sp.pvs4, sp.p4), (sm.date5, sp.pvs5, sp.p5), (sm.date6, sp.pvs6, sp.p6)) AS e(dt, pvs, taux) CROSS JOIN LATERAL (SELECT e.dt, COALESCE(NULLIF(e.pvs, 0), ROUND(a.pva * (1 - e.taux), 2)) AS p) AS s WHERE sp.no_article = p_article AND (NOT p_actif OR (sp.quarantaine = 0 AND sm.quarantaine = 0 AND se.quarantaine = 0)) AND ((p_solde AND NOT COALESCE(se.promo, false)) OR (p_promo AND COALESCE(se.promo, false))) AND s.dt IS NOT NULL AND s.p > 0 AND (sm.date_fin IS NULL OR sm.date_fin::date >= p_date) $$;
CREATE OR REPLACE FUNCTION returnsolde(p_article bigint, p_date date, p_solde boolean, p_promo boolean, p_readfull boolean, p_actif boolean, p_filtre text) RETURNS numeric LANGUAGE sql STABLE AS $$ SELECT COALESCE(MIN(c.p), 0) FROM (SELECT DISTINCT ON (e.no_soldemagasin) e.p FROM _soldeetapes(p_article, p_date, p_solde, p_promo, p_actif) AS e WHERE e.dt <= p_date ORDER BY e.no_soldemagasin, e.dt DESC) AS c $$;
CREATE OR REPLACE FUNCTION returnprochainsolde(p_article bigint, p_date date, p_solde boolean, p_promo boolean, p_readfull boolean, p_actif boolean) RETURNS numeric LANGUAGE sql STABLE AS $$ SELECT COALESCE((SELECT e.p FROM _soldeetapes(p_article, p_date, p_solde, p_promo, p_actif) AS e WHERE e.dt > p_date ORDER BY e.dt, e.p LIMIT 1), 0) $$;
CREATE OR REPLACE FUNCTION returnanciensolde(p_article bigint, p_date date, p_solde boolean, p_promo boolean, p_readfull boolean, p_actif boolean) RETURNS numeric LANGUAGE sql STABLE AS $$ SELECT COALESCE(MIN(c.p), 0) FROM (SELECT e.no_soldemagasin, e.p, row_number() OVER (PARTITION BY e.no_soldemagasin ORDER BY e.dt DESC) AS rang FROM _soldeetapes(p_article, p_date, p_solde, p_promo, p_actif) AS e WHERE e.dt <= p_date) AS c WHERE c.rang = 2 $$;
CREATE OR REPLACE FUNCTION controlevente(p_entvte bigint) RETURNS text LANGUAGE sql STABLE AS $$ SELECT format('%s|%s|%s', (SELECT count(*) FROM ligvte AS l WHERE l.no_entvte = p_entvte), (SELECT COALESCE(SUM(ROUND(d.pvt - d.remise, 2)), 0) FROM detvte AS d JOIN ligvte AS l ON (l.no_ligvte = d.no_ligvte) WHERE l.no_entvte = p_entvte AND d.quarantaine = 0), (SELECT COALESCE(SUM(mr.rg), 0) FROM modreg AS mr JOIN ligvte AS l ON (l.no_ligvte = mr.no_ligvte) WHERE l.no_entvte = p_entvte AND mr.quarantaine = 0)) $$;
-- t_lastmodif : l'heure de la dernière écriture de la ligne, que lisent les synchronisations (PrestaShop, IPS, marketplace) pour envoyer ce qui a changé.
CREATE OR REPLACE FUNCTION t_lastmodif() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN NEW.t_lastmodif := now(); RETURN NEW; END $$;
DO $$ DECLARE t text; BEGIN FOREACH t IN ARRAY ARRAY['adresses', 'article', 'critmod', 'modele', 'saison', 'si_critmod', 'si_modele', 'soldeentete', 'soldemagasin', 'soldeprix'] LOOP EXECUTE format('CREATE OR REPLACE TRIGGER t_lastmodif BEFORE INSERT OR UPDATE ON %I FOR EACH ROW EXECUTE FUNCTION t_lastmodif()', t); END LOOP; END $$;
CREATE OR REPLACE VIEW _view_magasinc AS SELECT no_magasin AS no_magasinc FROM magasin;
CREATE OR REPLACE VIEW _view_magasind AS SELECT no_magasin AS no_magasind FROM magasin;
CREATE OR REPLACE VIEW _view_histo_vte AS SELECT d.no_article, e.date_vte AS datevaleur, d.qt_vte AS qte, d.qt_vte * d.pamp AS paqte FROM detvte AS d JOIN ligvte AS l ON (l.no_ligvte = d.no_ligvte) JOIN entvte AS e ON (e.no_entvte = l.no_entvte) WHERE d.quarantaine = 0 AND e.quarantaine = 0;
CREATE OR REPLACE VIEW _view_histo_mvt AS SELECT d.no_article, e.date_ent AS datevaleur, d.qt_liv AS qte, d.qt_liv * d.pa AS paqte FROM detmvt AS d JOIN ligmvt AS l ON (l.no_ligmvt = d.no_ligmvt) JOIN entmvt AS e ON (e.no_entmvt = l.no_entmvt) WHERE e.quarantaine = 0;
CREATE OR REPLACE VIEW _view_histo_mvtmagasin AS SELECT d.no_article, mm.datevaleur, d.qt_mvt AS qte, d.qt_mvt * d.paht AS paqte, mm.typeent, mm.maj, mm.no_magasinlien, me.no_membre FROM mvtdet AS d JOIN mvtlig AS l ON (l.no_mvtlig = d.no_mvtlig) JOIN mvtmagasin AS mm ON (mm.no_mvtmagasin = l.no_mvtmagasin) LEFT JOIN mvtent AS me ON (me.no_mvtent = mm.no_mvtent) WHERE NOT COALESCE(mm.annulation, false);
CREATE OR REPLACE VIEW _view_histo_trareception AS SELECT no_article, datevaleur, qte, paqte FROM _view_histo_mvtmagasin WHERE typeent = 128 AND maj <> 0;
CREATE OR REPLACE VIEW _view_histo_receptransit AS SELECT no_article, datevaleur, qte, paqte FROM _view_histo_mvtmagasin WHERE typeent = 128 AND maj = 0;
CREATE OR REPLACE VIEW _view_histo_traemission AS SELECT no_article, datevaleur, qte, paqte FROM _view_histo_mvtmagasin WHERE typeent <> 128 AND no_magasinlien IS NOT NULL AND maj <> 0;
CREATE OR REPLACE VIEW _view_histo_traemissiontheorique AS SELECT no_article, datevaleur, qte, paqte FROM _view_histo_mvtmagasin WHERE typeent <> 128 AND no_magasinlien IS NOT NULL AND maj = 0;
CREATE OR REPLACE VIEW _view_histo_vtegros AS SELECT no_article, datevaleur, qte, paqte FROM _view_histo_mvtmagasin WHERE typeent <> 128 AND no_magasinlien IS NULL AND no_membre IS NOT NULL;
CREATE OR REPLACE VIEW _view_u_art_taxes AS SELECT a.no_article, COALESCE((SELECT tt.taux FROM taxe AS t JOIN tauxtaxe AS tt ON (tt.no_taxe = t.no_taxe AND tt.quarantaine = 0 AND tt.date <= now()) WHERE t.no_groupe_taxe = m.no_groupe_taxe AND t.no_pays = ma.no_pays AND t.ordre = 1 AND t.quarantaine = 0 ORDER BY tt.date DESC LIMIT 1), 0) AS taxe1, COALESCE((SELECT tt.taux FROM taxe AS t JOIN tauxtaxe AS tt ON (tt.no_taxe = t.no_taxe AND tt.quarantaine = 0 AND tt.date <= now()) WHERE t.no_groupe_taxe = m.no_groupe_taxe AND t.no_pays = ma.no_pays AND t.ordre = 10 AND t.quarantaine = 0 ORDER BY tt.date DESC LIMIT 1), 0) AS taxe2 FROM article AS a LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod) LEFT JOIN modele AS m ON (m.no_modele = c.no_modele) LEFT JOIN magasin AS ma ON (ma.no_magasin = a.no_magasin);
CREATE OR REPLACE VIEW _view_u_adresses_facturation AS SELECT m.no_membre, ad.no_adresses, ad.libelle, ad.raisonsociale, ad.adresse1, ad.adresse2, ad.adresse3, ad.code_postal, ad.ville, p.pays, ad.tel1, ad.fax FROM membre AS m JOIN familleclient AS fc ON (fc.no_familleclient = m.no_familleclient) JOIN adresses AS ad ON (ad.no_adresses = fc.no_adresses) LEFT JOIN pays AS p ON (p.no_pays = ad.no_pays);
CREATE OR REPLACE VIEW _view_u_adresses_livraison AS SELECT ad.no_membre, ad.no_adresses, ad.libelle, ad.raisonsociale, ad.adresse1, ad.adresse2, ad.adresse3, ad.code_postal, ad.ville, p.pays, ad.tel1, ad.fax FROM adresses AS ad LEFT JOIN pays AS p ON (p.no_pays = ad.no_pays) WHERE ad.no_membre IS NOT NULL;
-- Éléments du catalogue (definitions de catégorie 3) que nomment les planches d'étiquettes.
INSERT INTO definitions (uid, category, enabled, quarantaine, def) SELECT v.uid, 3, 1, 0, v.def FROM (VALUES
  ('{210071ad-74a9-4fc8-b63b-e0e7db0f2f6c}', '<EMSQLElement uid="{210071ad-74a9-4fc8-b63b-e0e7db0f2f6c}" titre="Prix de vente TTC" type="Money"><sql sql="article.pva" /></EMSQLElement>'),
  ('{a0abfd9f-52f4-4e7d-a1d8-daecc747ab43}', '<EMSQLElement uid="{a0abfd9f-52f4-4e7d-a1d8-daecc747ab43}" titre="Prix de vente HT" type="Money"><sql sql="SDIV(article.pva * 100, 100 + COALESCE(article.taxe1, 0))" /></EMSQLElement>'),
  ('{9b4351b5-cd33-4393-8609-673e84c6427e}', '<EMSQLElement uid="{9b4351b5-cd33-4393-8609-673e84c6427e}" titre="Prix 2 TTC" type="Money"><sql sql="article.pv2" /></EMSQLElement>'),
  ('{cefa60be-0f31-467d-9827-9b912ba47bed}', '<EMSQLElement uid="{cefa60be-0f31-467d-9827-9b912ba47bed}" titre="Prix 2 HT" type="Money"><sql sql="SDIV(article.pv2 * 100, 100 + COALESCE(article.taxe1, 0))" /></EMSQLElement>'),
  ('{9140ef08-24af-4c77-85bc-67735cee24d8}', '<EMSQLElement uid="{9140ef08-24af-4c77-85bc-67735cee24d8}" titre="Code de l''entête" type="Code"><sql sql="mvtmagasin.code_ent" /></EMSQLElement>'),
  ('{5f546330-d907-4227-9ba5-1980110f9a88}', '<EMSQLElement uid="{5f546330-d907-4227-9ba5-1980110f9a88}" titre="Taille" type="Code"><sql sql="article.no_libtaille" /></EMSQLElement>'),
  ('{22126d71-45fd-4a7b-a175-e45c15d9afc4}', '<EMSQLElement uid="{22126d71-45fd-4a7b-a175-e45c15d9afc4}" titre="Libellé de la taille" type="Text"><sql sql="libtaille.libelle" /></EMSQLElement>'),
  ('{15e2e0de-7562-40b4-a1c2-85ad5ead2109}', '<EMSQLElement uid="{15e2e0de-7562-40b4-a1c2-85ad5ead2109}" titre="Grille de tailles" type="Code"><sql sql="libtaille.no_grille_taille" /></EMSQLElement>'),
  ('{97a8d72b-979b-4cc0-9110-2aa6dafe3b2c}', '<EMSQLElement uid="{97a8d72b-979b-4cc0-9110-2aa6dafe3b2c}" titre="Libellé de la grille de tailles" type="Text"><sql sql="grille_taille.libelle" /></EMSQLElement>'),
  ('{ddf7a3a6-8d68-47f6-99c0-41ffdb47ef61}', '<EMSQLElement uid="{ddf7a3a6-8d68-47f6-99c0-41ffdb47ef61}" titre="Client" type="Code"><sql sql="membre.no_membre" /></EMSQLElement>'),
  ('{4c0f5d2e-6a43-4b7e-9a55-0d6f1c2b8e31}', '<EMSQLElement uid="{4c0f5d2e-6a43-4b7e-9a55-0d6f1c2b8e31}" titre="Modèle" type="Text"><sql sql="ADDSTR(modele.code_modele, '' '', modele.libelle)" /></EMSQLElement>')
) AS v(uid, def) WHERE NOT EXISTS (SELECT 1 FROM definitions AS d WHERE d.category = 3 AND d.uid = v.uid);
