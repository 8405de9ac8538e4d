/*
 * Turns raw SQL column values into display strings. ExtractObjects copies a run of consecutive
 * columns from an IDataReader row into an object array. Most formatters match the PTransform
 * signature and read that array by position, choosing their layout from settings on
 * UserParam.Comportement. The ChampSql* and ChampModele builders emit SELECT column lists, and the
 * NbSqlField_* counts give their widths; these match the indexes the formatters read. The price
 * formatters share one static NumberFormatInfo, _Num, and rewrite its currency settings on each
 * call.
 */
using System;
using System.Data;
using System.Text;
using LoadResources;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;
using System.Collections.Generic;
using System.Globalization;
using RepCommon.Formats;

using T=TemplateObjet.ParamsControl.IParamsValues;

namespace RepCommon {
    /// <summary>
    /// ProcedureFormatage contient l'ensemble des algos de formatage des données SQL vers la liste d'édition
    /// </summary>
    public class ProcedureFormatage {
        
        /// <summary>
        /// Builds the value array handed to a formatter from nb consecutive columns starting at
        /// index. For example, index 3 and nb 4 copy columns 3, 4, 5 and 6 into slots 0 to 3.
        /// GetValue returns DBNull for SQL NULL, which is why the formatters test for DBNull.
        /// </summary>
        public static object[] ExtractObjects(IDataReader dr, int index, int nb)
        {
            object[] cols = new object[nb];
            int j = 0;
            for (int i = index; i < index + nb; i++) cols[j++] = dr.GetValue(i);
            return cols;
        }

        /// <summary>
        /// Common signature of the formatters: user settings, an optional transform context, then
        /// the column values in SELECT order.
        /// </summary>
        public delegate string PTransform(TemplateObjet.ParamsControl.IParamsValues UserParams, IDonneeTransform IDonneeTransform, params object[] Reader);

        //-----------------------------------+
        // Formatage  Code Postal            |
        //-----------------------------------+
        public static string PCodePostal(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // Reader[0] is trimmed and followed by a space, and Reader[1] is styled. The final
            // Trim removes the trailing space when Reader[1] is missing or empty.
            string st = "";
            if (Reader[0] != null && !(Reader[0] is System.DBNull))
                st = ((string)Reader[0]).Trim() + " ";
            if (Reader[1] != null && !(Reader[1] is System.DBNull) && (string)Reader[1] != "")
                st += FormatString.Style((string)Reader[1]);
            return st.Trim();
        }


        /// <summary>
        /// Replaces each digit of Prix with the character at that digit's index in
        /// UserParam.Comportement.MotAchatCode, and copies any other character unchanged. For
        /// example, "12.5" becomes MotAchatCode[1], MotAchatCode[2], '.', MotAchatCode[5].
        /// MotAchatCode therefore needs at least ten entries.
        /// </summary>
        public static string PrixAchatCode(T UserParam, IDonneeTransform IDonneeTransform, string Prix)
        {
            string Result = "";
            foreach (char Chiffre in Prix) {
                int pos = -1;
                switch(Chiffre) {
                    case '0': pos = 0; break;
                    case '1': pos = 1; break;
                    case '2': pos = 2; break;
                    case '3': pos = 3; break;
                    case '4': pos = 4; break;
                    case '5': pos = 5; break;
                    case '6': pos = 6; break;
                    case '7': pos = 7; break;
                    case '8': pos = 8; break;
                    case '9': pos = 9; break;
                }
                // pos stays -1 for any character that is not one of the ten digits, so that
                // character is appended as is.
                if (pos >= 0)
                    Result += UserParam.Comportement.MotAchatCode[pos];
                else
                    Result += Chiffre;
            }
            return Result;
        }

        public enum CptCode { MaxCpt = 999999 };

        //------------------------------------+
        // Formatage  Code Magasin            | 
        //------------------------------------+
        public static string PCode(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // An empty value or a zero value produces an empty string instead of "0-000000".
            if (Reader[0].ToString() == "") return "";
            long theCode = Convert.ToInt64(Reader[0]);
            if (theCode == 0) return "";
            string st = "";
            try {                
                // Splits the packed integer in two: the low 14 bits come first, and the remaining
                // high bits come second, padded to six digits. For example, 16385 = (1 << 14) | 1
                // gives "1-000001".
                st = string.Format("{0}-{1:000000}", theCode & 0x3FFF, theCode >> 14);
            }
            catch { }
            return st;
        }

        // Méthode de formattage de code facture
        //--------------------------------------+
        // Facture: Code  +  Magasin "18001001" |
        //--------------------------------------+
        public static string CodeFacture(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // Reader[0] is printed as is, and Reader[1] is split the same way as in PCode, with
            // the low part padded to four digits. For example, Code_Local 18 and theCode 16385
            // give "18-0001-000001".
            if (Reader[0] == System.DBNull.Value || Reader[0] == null || Reader[0].ToString() == "") return "";
            long Code_Local = Convert.ToInt64(Reader[0]);
            long theCode = Convert.ToInt64(Reader[1]);
            if (theCode == 0) return "";
            string st = "";
            try {
                st= string.Format("{0}-{1:0000}-{2:000000}", Code_Local, theCode & 0x3FFF, theCode >> 14);
            }
            catch { }
            return st;
        }

        // Méthode de formattage de Codes
        //-------------------------------------+  +--------+--------+
        // Modele : Code + Libelle +Critères   |  |Modele  |LibModèl|
        //-------------------------------------+  +--------+--------+
        public static string PModele(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // Uses the TypeModele flags from the user settings, without line breaks.
            return FormatModele(UserParam, IDonneeTransform, Reader);
        }

        public static string PModeleOnly(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // Ignores the user's TypeModele and always asks for the fixed ModeleLibModele
            // combination.
            return FormatModele(TypeModele.ModeleLibModele, Reader);
        }
      
        /// <summary>
        /// Resolves the TypeModele flags from UserParam.Comportement. SupportNewLine is false, so
        /// the criteria continue on the same line.
        /// </summary>
        public static string FormatModele(T UserParam, IDonneeTransform IDonneeTransform, params object[] Champ)
        {
            return FormatModele((TypeModele)UserParam.Comportement.TypeModele, false, Champ);
        }
        public static string FormatModele(TypeModele type, params object[] Champ)
        {
            return FormatModele(type, false, Champ);
        }
        /// <summary>
        /// Champ follows the ChampModele column order: 0 model code, 1 model label, 2 the critmod
        /// label, and 3 to 6 the four criterion labels. Each TypeModele flag adds its part in a
        /// fixed order: code (uppercased), label, criteria 3 to 6, then Champ[2] last. sql starts
        /// as null, and each SansChaineVide result replaces it. If nothing ends up in the builder
        /// the method returns "-".
        /// </summary>
        public static string FormatModele(TypeModele type, bool SupportNewLine,params object[] Champ)
        {
            StringBuilder sql = null;
            if ((Champ[0] != null && !(Champ[0] is System.DBNull)) && (type & TypeModele.Modele) != 0)
                sql = FormatString.SansChaineVide(sql, ((string)Champ[0]).ToUpper());
            if ((Champ[1] != null && !(Champ[1] is System.DBNull)) && (type & TypeModele.LibModele) != 0)
                sql = FormatString.SansChaineVide(sql, (string)Champ[1]);
            if ((type & TypeModele.Critere) != 0) {
                // The line break is added only when something already precedes the criteria and
                // the caller asked for multi-line output.
                if (sql != null && sql.Length > 0 && SupportNewLine)
                    sql.AppendLine();
                if (Champ[3] != null && !(Champ[3] is System.DBNull))
                    sql = FormatString.SansChaineVide(sql, (string)Champ[3]);
                if (Champ[4] != null && !(Champ[4] is System.DBNull))
                    sql = FormatString.SansChaineVide(sql, (string)Champ[4]);
                if (Champ[5] != null && !(Champ[5] is System.DBNull))
                    sql = FormatString.SansChaineVide(sql, (string)Champ[5]);
                if (Champ[6] != null && !(Champ[6] is System.DBNull))
                    sql = FormatString.SansChaineVide(sql, (string)Champ[6]);
            }
            // The LibCritere part (Champ[2]) is appended after the four criteria, although it
            // comes before them in the column order.
            if ((type & TypeModele.LibCritere) != 0) {
                if ((Champ[2] != null && !(Champ[2] is System.DBNull)))
                    sql = FormatString.SansChaineVide(sql, (string)Champ[2]);
            }
            // Returned when no enabled flag produced any text.
            if (sql == null) return "-";
            return sql.ToString();
        }

        // Formatage du libelle de règlement par défaut
        //-----------------------------------------------
        public static string PLibReglement(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // Writes "" back into the caller's array, so the string cast that follows cannot fail
            // on DBNull.
            if (Reader[0] is System.DBNull) Reader[0] = "";
            // Lowercases and trims the text, replaces the "{0}" placeholder with "monnaie
            // secondaire", then applies Style. Lowercasing first leaves "{0}" intact.
            return FormatString.Style(((string)Reader[0]).ToLower().Trim().Replace("{0}", "monnaie secondaire"));
        }

        //-----------------------------------+
        // Formatage  Marque                 | 
        //-----------------------------------+
        public static string PMarque(T UserParam,IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            if (Reader == null || Reader[0] == System.DBNull.Value || Reader[0] == null)
                return "";
            // With CodeFournisseur set, only the text before the first space is kept. For example,
            // "ABC DEF" keeps "ABC".
            if (UserParam.Comportement.CodeFournisseur)
                return FormatString.StylePrenom(((string)Reader[0]).Split(new char[] { ' ' })[0]);
            return FormatString.StylePrenom((string)Reader[0]);
        }

        //-----------------------------------+
        // Formatage  Magasin                | 
        //-----------------------------------+
        // Méthode de formattage de code magasin
        // code_mag + ' ' + nom + ' ' + ville       ==  TypeMagasin.CodeMag_NomMag_VilleMag
        // code_mag + ' ' + t_nomsociete + ' ' + ville  ==  TypeMagasin.CodeMag_NomSoc_VilleMag
        public static string PMagasin(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader) {
            // Expects the four ChampSqlMagasin columns (code, name, town, company name), matching
            // NbSqlField_Magasin.
            if (Reader == null || Reader.Length < 4) return "";
            // Nulls in slots 1 to 3 are replaced in place so that the string casts and Trim calls
            // work. Slot 0 goes through ToString instead.
            for (int i = 1; i < 4; i++)
                if (Reader[i] is System.DBNull || Reader[i] == null)
                    Reader[i] = "";
            return NomMagasin(UserParam, IDonneeTransform, 
                              Reader[0].ToString(), ((string)Reader[1]).Trim(),((string)Reader[2]).Trim(),((string)Reader[3]).Trim());
        }

        //-----------------------------------+
        // Formatage  Critères               | 
        //-----------------------------------+
        public static string PCritere(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // The array length selects the layout. With fewer than 4 values, Reader[0] is returned
            // as is. With exactly 5, the layout is model code plus four criteria. With 4 or more
            // than 5, there is no code, and Reader[0] to Reader[3] are used as the four criteria.
            if (Reader == null || Reader.Length < 1 || Reader[0] == null || Reader[0] == System.DBNull.Value)
                return "";
            else if (Reader.Length < 4)
                return Reader[0].ToString();
            else if (Reader.Length == 5) {
                // A missing first criterion blanks all four, so NomCritere then yields only the
                // model code.
                if (Reader[1] == null || Reader[1] == System.DBNull.Value) {
                    Reader[1] = "";
                    Reader[2] = "";
                    Reader[3] = "";
                    Reader[4] = "";
                }
                return NomCritere(UserParam, IDonneeTransform,
                                  (string)Reader[0], (string)Reader[1], (string)Reader[2], (string)Reader[3], (string)Reader[4]);
            }
            else
                return NomCritere(UserParam, IDonneeTransform,
                                  "",(string)Reader[0], (string)Reader[1], (string)Reader[2], (string)Reader[3]);
        }
        /// <summary>
        /// Number of columns produced by ChampSqlMagasin and consumed by PMagasin.
        /// </summary>
        public static int NbSqlField_Magasin = 4;
        /// <summary>
        /// Only alias[0] is used. The column order (code_magasin, nom, ville, t_nomsociete) is the
        /// slot order NomMagasin reads.
        /// </summary>
        public static string ChampSqlMagasin(params string[] alias)
        {
            return alias[0].Trim() + ".code_magasin, " +
                   alias[0].Trim() + ".nom," +
                   alias[0].Trim() + ".ville," +
                   alias[0].Trim() + ".t_nomsociete";
        }

        /// <summary>
        /// COALESCE turns NULL name parts into '', so the string casts in PMembre receive strings
        /// in slots 0 (nom) and 1 (prenom).
        /// </summary>
        public static string ChampSqlMembre(params string[] alias)
        {
            return "COALESCE(" + alias[0].Trim() + ".nom,''), " +
                  "COALESCE(" + alias[0].Trim() + ".prenom, '')";
        }

        /// <summary>
        /// Assemble les différents paramétres provenant de la base, suivant le format typeMagasin
        /// </summary>
        public static string NomMagasin(T UserParam, IDonneeTransform IDonneeTransform, params string[] Champ)
        {
            // Champ[0] = code magasin
            // Champ[1] = nom magasin
            // Champ[2] = ville magasin
            // Champ[3] = nom_societe magasin
            string Result = "";
            // A TypeMagasin value with no matching case leaves Result empty. Names go through
            // Style and towns through StylePrenom.
            switch ((TypeMagasin)UserParam.Comportement.TypeMagasin) {
                case TypeMagasin.CodeMag_NomMag: Result = Champ[0] + " " + FormatString.Style(Champ[1]); break;
                case TypeMagasin.CodeMag_NomMag_VilleMag: Result = Champ[0] + " " + FormatString.Style(Champ[1]) + " " + FormatString.StylePrenom(Champ[2]); break;
                case TypeMagasin.CodeMag_NomSoc_VilleMag: Result = Champ[0] + " " + FormatString.Style(Champ[3]) + " " + FormatString.StylePrenom(Champ[2]); break;
                case TypeMagasin.NomSoc_VilleMag: Result = FormatString.Style(Champ[3]) + " " + FormatString.StylePrenom(Champ[2]); break;
                case TypeMagasin.NomMag_VilleMag: Result = FormatString.Style(Champ[1]) + " " + FormatString.StylePrenom(Champ[2]); break;
                case TypeMagasin.CodeMag: Result = Champ[0]; break;
                case TypeMagasin.CodeMagVille: Result = Champ[0] + " " + FormatString.StylePrenom(Champ[2]); break;
            }
            return Result;
        }


        /// <summary>
        /// Number of columns ChampModele always emits, so a reader slice of this width fits
        /// FormatModele's Champ indexes 0 to 6.
        /// </summary>
        public static int NbSqlField_Modele = 7;
        /// <summary>
        /// Always emits seven columns. Without a critmod alias, the five label columns become null
        /// literals. Each missing criterion alias becomes one null, which keeps the positions
        /// FormatModele reads stable.
        /// </summary>
        public static string ChampModele(string alias_modele, string alias_critmod, string alias_crit1,
                                                       string alias_crit2, string alias_crit3, string alias_crit4)
        {
            string cm = alias_modele.Trim() + ".code_modele";
            cm += ", " + alias_modele.Trim() + ".libelle";
            if (alias_critmod != null) {
                cm += ", " + alias_critmod.Trim() + ".libelle";
                if (alias_crit1 != null)    cm += ", " + alias_crit1.Trim() + ".libelle";
                else                        cm += ", null";
                if (alias_crit2 != null)    cm += ", " + alias_crit2.Trim() + ".libelle";
                else                        cm += ", null";
                if (alias_crit3 != null)    cm += ", " + alias_crit3.Trim() + ".libelle";
                else                        cm += ", null";
                if (alias_crit4 != null)    cm += ", " + alias_crit4.Trim() + ".libelle";
                else                        cm += ", null";
            }
            else
                cm += ",null, null, null, null, null";
            return cm;
        }

        //------------------------------------------------------------------------------------
        // En fonction des paramétres "UserParam.Comportement.TypeModele", retourne le libelle
        // d'un modéle associé à ses critères
        //------------------------------------------------------------------------------------
        private static System.Globalization.NumberFormatInfo _Num = null;
        /// <summary>
        /// Pairs a formatted label with its display rank so that NomCritere can sort the parts.
        /// </summary>
        private class CalculLibelleModele {
            public int Ordre;
            public string Text = "";
            public CalculLibelleModele(string Text, int Ordre) {
                this.Text = Text;
                this.Ordre = Ordre;
            }
        }

        /// <summary>
        /// When IDonneeTransform.ContextAffichage holds an int array, that array supplies one rank
        /// per part, and it needs at least five entries. Otherwise the code comes first, followed
        /// by each non-empty criterion after ", ".
        /// </summary>
        public static string NomCritere(T UserParam, IDonneeTransform IDonneeTransform, string Code_Modele, string N1, string N2, string N3, string N4)
        {
            string Result;
            int[] Ordres = IDonneeTransform == null ? null : IDonneeTransform.ContextAffichage as int[];
            if (Ordres == null)
                Result = Code_Modele.ToUpper() +
                         (N1 != "" ? ", " + FormatString.Style(N1) : "") +
                         (N2 != "" ? ", " + FormatString.Style(N2) : "") +
                         (N3 != "" ? ", " + FormatString.Style(N3) : "") +
                         (N4 != "" ? ", " + FormatString.Style(N4) : "");
            else {
                // Ordres[k] ranks part k: the code is part 0 and N1 to N4 are parts 1 to 4. Parts
                // are listed in the order of their ranks.
                List<CalculLibelleModele> Libelles = new List<CalculLibelleModele>() {
                    new CalculLibelleModele(Code_Modele.ToUpper(), Ordres[0]),
                    new CalculLibelleModele(FormatString.Style(N1), Ordres[1]),
                    new CalculLibelleModele(FormatString.Style(N2), Ordres[2]),
                    new CalculLibelleModele(FormatString.Style(N3), Ordres[3]),
                    new CalculLibelleModele(FormatString.Style(N4), Ordres[4])
                };
                // List.Sort is not stable, so parts with equal ranks may come out in either order.
                Libelles.Sort((x, y) => x.Ordre.CompareTo(y.Ordre));
                StringBuilder sb = new StringBuilder();
                int nb = 0;
                foreach (CalculLibelleModele Libelle in Libelles) {
                    // A rank of zero or below hides the part, and empty text is also skipped. For
                    // example, ranks {2,1,0,3,0} give "N1, CODE, N3".
                    if (Libelle.Text.Length > 0 && Libelle.Ordre > 0) {
                        if (nb > 0) sb.Append(", ");
                        sb.Append(Libelle.Text);
                        nb++;
                    }
                }
                Result = sb.ToString();
            }
            // Strips the leading ", " left when the code is empty and only criteria follow. For
            // example, ", Bleu" becomes "Bleu".
            return Result.Trim().TrimStart(',').Trim();
        }

        /// <summary>
        /// Column count produced by ChampSqlSousFamille.
        /// </summary>
        public static int NbSqlField_RFS = 2;
        public static string ChampSqlSousFamille(string alias_rfs)
        {
            return alias_rfs.Trim() + ".code_rfs, " +
                   alias_rfs.Trim() + ".libelle";
        }

        // Sous Famille
        public static string PSousFamille(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // Uses the translated default label when Reader[1] is missing or empty. The code
            // prefix from Reader[0] is still added to the default label.
            string Rayon = LoadPack.Translate("Sous-famille par défaut");
            if (Reader[1] != null && !(Reader[1] is System.DBNull) && (string)Reader[1] != "")
                Rayon = FormatString.Style((string) Reader[1]);
            if (Reader[0] != null && !(Reader[0] is System.DBNull))
                Rayon = ((string)Reader[0]).ToUpper().Trim() + " " + Rayon.Trim();
            return Rayon.Trim();
        }
        
        // Rayon
        public static string PRayon(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // Unlike PSousFamille, the code is shown only together with a real label. Without
            // Reader[1] the default label stands alone.
            string Rayon = LoadPack.Translate("Rayon par défaut");
            if (Reader[1] != null && !(Reader[1] is System.DBNull) && (string)Reader[1] != "")
                Rayon = ((string)Reader[0]).ToUpper() +" " + FormatString.Style((string) Reader[1]);
            return Rayon.Trim();
        }

        // Famille
        public static string PFamille(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // Same rule as PRayon: the default label replaces the code and label when Reader[1] is
            // missing or empty.
            string Famille = LoadPack.Translate("Famille par défaut");
            if (Reader[1] != null && !(Reader[1] is System.DBNull) && (string)Reader[1] != "")
                Famille = ((string)Reader[0]).ToUpper() + " " + FormatString.Style((string)Reader[1]);
            return Famille.Trim();
        }

        //-----------------------------------+
        // Formatage  Numero de Téléphone    | 
        //-----------------------------------+
        public static string PTelephone(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            return ProcedureFormatage.DisplayNumber(UserParam, IDonneeTransform, (string)Reader[0]);
        }
        //-----------------------------------+
        // Méthode d'affichage d'un N° telep | 
        //-----------------------------------+
        public static string DisplayNumber(T UserParam, IDonneeTransform IDonneeTransform, string number)
        {
            // i tracks the next unread character.
            string st = "";
            int i = 0;
            // With a leading '+', character 1 comes first, then "(+" with characters 2 to 4 and ")
            // ". Grouping then resumes at index 5.
            if (number.StartsWith("+")) {
                i++;
                if (number.Length > i) st += number[i];
                i++;
                st += "(+";
                if (number.Length > i) st += number[i];
                i++;
                if (number.Length > i) st += number[i];
                i++;
                if (number.Length > i) st += number[i];
                st += ") ";
            }
            else
                if (number.Length > i) st += number[i];
            // Skips the first character already copied, so grouping starts at index 1 when there
            // is no '+'.
            i++;
            // Any TypePhone other than Standard and International returns only the prefix built
            // above.
            switch ((TypePhone)UserParam.Comportement.TypePhone) {
                case TypePhone.Standard:
                    for (int j = i; j < number.Length; j++) {
                        st += number[j];
                        // A space follows every character at an even offset. For example,
                        // "0612345678" gives "06 12 34 56 78 " with a trailing space.
                        if ((j - i) % 2 == 0) st += " ";
                    }
                    break;
                case TypePhone.International:
                    for (int j = i; j < number.Length; j++) {
                        st += number[j];
                        // A space follows every third character. For example, "0612345678" gives
                        // "0612 345 678 ".
                        if ((j - i) % 3 == 2) st += " ";
                    }
                    break;
            }
            return st;
        }

        //-----------------------------------+
        // Formatage  Membre                 | 
        //-----------------------------------+
        public static string PMembre(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            string st = "";
            // TypeMembre 0 gives "NOM Prénom" (surname uppercased first). Any other value gives
            // "Prénom NOM". Reader[0] is the surname and Reader[1] the first name.
            if (UserParam.Comportement.TypeMembre == 0) {
                st = FormatString.StylePrenom((string)Reader[1]);
                st = ((string)Reader[0]).Trim().ToUpper() + " " + st.Trim();
            }
            else {
                st = FormatString.StylePrenom((string)Reader[1]);
                st = st.Trim() + " " + ((string)Reader[0]).Trim().ToUpper();
            }
            return st;
        }

        //-----------------------------------+
        // Formatage  Pays                    | 
        //-----------------------------------+
        public static string PPays(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // DBNull in either slot is replaced in place with "". The second part is appended
            // after ", " only when it is non-empty.
            for (int i = 0; i < 2; i++)
                if (Reader[i] is System.DBNull) Reader[i] = "";
            string st1 = ((string)Reader[0]).ToLower().Trim();
            string st2 = ((string)Reader[1]).ToLower().Trim();
            if (st2.Length != 0)
                return FormatString.Style(st1) + ", " + FormatString.Style(st2);
            else
                return FormatString.Style(st1);
        }

        //-----------------------------------+
        // Formatage  Prix                   | 
        //-----------------------------------+
        public static string PPrix(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // _Num is cloned once from the current culture and then reused. Each call overwrites
            // the currency symbol and decimal count, so the latest call's settings apply.
            if (_Num == null) _Num = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
            // A missing currency returns "" before the amount is even checked.
            if (Reader[1] == null || Reader[1] == System.DBNull.Value) return "";
            _Num.CurrencySymbol = FormatString.Style((string) Reader[1]).Trim();
            _Num.CurrencyDecimalDigits = UserParam.Comportement.TailleDecimal;
            // A zero amount is shown as an empty cell instead of a zero price.
            if (Reader[0] != null && Reader[0] != System.DBNull.Value && Convert.ToDecimal(Reader[0]) != 0)
                return string.Format(_Num, "{0:c}", Reader[0]);
            else
                return "";
        }

        /// <summary>
        /// Unlike PPrix, this checks the amount first. A zero or missing amount returns "" without
        /// touching _Num.
        /// </summary>
        public static string PPrixVide(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            if (Reader[0] != null && Reader[0] != System.DBNull.Value && Convert.ToDecimal(Reader[0]) != 0) {
                if (_Num == null) _Num = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
                _Num.CurrencySymbol = FormatString.Style((string) Reader[1]).Trim();
                _Num.CurrencyDecimalDigits = UserParam.Comportement.TailleDecimal;
                return string.Format(_Num, "{0:c}", Reader[0]);
            } else
                return "";
        }

        //-----------------------------------+
        // Formatage  Reglement              | 
        //-----------------------------------+
        public static string PReglement(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // Reader[0] and Reader[1] are two parts joined by ", ". Only the second part gets the
            // "{0}" to "monnaie secondaire" replacement.
            for (int i = 0; i < 2; i++)
                if (Reader[i] is System.DBNull) Reader[i] = "";
            string st1 = ((string)Reader[0]).ToLower().Trim();
            string st2 = ((string)Reader[1]).ToLower().Trim();
            if (st2.Length != 0)
                return FormatString.Style(st1) + ", " + FormatString.Style(st2.Replace("{0}", "monnaie secondaire"));
            else
                return FormatString.Style(st1);
        }

        //-----------------------------------+
        // Formatage  Sexe                   | 
        //-----------------------------------+
        public static string PSexe(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // Any failure here returns "": a null value, a failed conversion, or a missing
            // description.
            try {
                Sexe Type;
                // Accepts either the enum itself or any value Convert.ToInt32 can handle, such as
                // a numeric column.
                if (Reader[0] is Sexe) Type = (Sexe)Reader[0]; else Type = (Sexe)Convert.ToInt32(Reader[0]);
                // Keeps only the description text before the first '=', trimmed.
                return EnumDescription.ReturnDescription(Type).Split('=')[0].Trim();
            }
            catch {
                return "";
            }
        }

        //-----------------------------------+
        // Formatage  Type commande          | 
        //-----------------------------------+
        public static string PTypeCde(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            try {
                TypeCde Type;
                // Same conversion and '=' split as PSexe, applied to TypeCde.
                if (Reader[0] is TypeCde) Type = (TypeCde)Reader[0]; else Type = (TypeCde)Convert.ToInt32(Reader[0]);
                return EnumDescription.ReturnDescription(Type).Split('=')[0].Trim();
            }
            catch {
                return "";
            }
        }

        //-----------------------------------+
        // Formatage  Type recommande        | 
        //-----------------------------------+
        public static string PTypeRec(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            try {
                TypeMvt Type;
                // Same conversion and '=' split as PSexe, applied to TypeMvt.
                if (Reader[0] is TypeMvt) Type = (TypeMvt)Reader[0]; else Type = (TypeMvt)Convert.ToInt32(Reader[0]);
                return EnumDescription.ReturnDescription(Type).Split('=')[0].Trim();
            }
            catch {
                return "";
            }
        }

        //-----------------------------------+
        // Formatage  Vendeur                | 
        //-----------------------------------+
        public static string PVendeur(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            if (Reader == null) return "";
            // Expects the ChampSqlVendeur columns: code, surname, first name.
            if (Reader.Length < 3) return "";
            for (int i = 1; i < 3; i++)
                if (Reader.Length <= i || Reader[i] == null || Reader[i] == System.DBNull.Value)
                    Reader[i] = "";
            return NomVendeur(UserParam, IDonneeTransform, 
                              Reader[0].ToString(), ((string)Reader[1]).Trim(),((string)Reader[2]).Trim());
        }
        /// <summary>
        /// Column order code_vendeur, nom, prenom matches the Champ slots NomVendeur reads.
        /// </summary>
        public static string ChampSqlVendeur(string alias)
        {
            return alias.Trim() + ".code_vendeur," + alias.Trim() + ".nom," + alias.Trim() + ".prenom";
        }
        public static string NomVendeur(T UserParam, IDonneeTransform IDonneeTransform, params string[] Champ)
        {
            // Champ[0] = code vendeur
            // Champ[1] = nom vendeur
            // Champ[2] = prenom vendeur
            string Result = "";
            // A TypeVendeur value with no matching case yields "". Trim only clears spaces at the
            // ends that an empty part leaves there.
            switch ((TypeVendeur)UserParam.Comportement.TypeVendeur) {
                case TypeVendeur.Code: Result = Champ[0]; break;
                case TypeVendeur.Code_Nom: Result = Champ[0] + " " + FormatString.Style(Champ[1]); break;
                case TypeVendeur.Code_Nom_Prenom: Result = Champ[0] + " " + FormatString.Style(Champ[1]) + " " + FormatString.StylePrenom(Champ[2]); break;
                case TypeVendeur.Code_Prenom: Result = Champ[0] + " " + FormatString.StylePrenom(Champ[2]); break;
                case TypeVendeur.Code_Prenom_Nom: Result = Champ[0] + " " + FormatString.StylePrenom(Champ[2]) + " " + FormatString.Style(Champ[1]); break;
                case TypeVendeur.Nom: Result = FormatString.Style(Champ[1]); break;
                case TypeVendeur.Nom_Prenom: Result = FormatString.Style(Champ[1]) + " " + FormatString.StylePrenom(Champ[2]); break;
                case TypeVendeur.Prenom: Result = FormatString.StylePrenom(Champ[2]); break;
                case TypeVendeur.Prenom_Nom: Result = FormatString.StylePrenom(Champ[2]) + " " + FormatString.Style(Champ[1]); break;
            }
            return Result.Trim();
        }

        //-----------------------------------+
        // Formatage  Taille                 | 
        //-----------------------------------+
        public static string PTaille(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // Only the second value is shown, uppercased. Reader[0] is ignored.
            return ((string) Reader[1]).ToUpper();
        }

        //-----------------------------------+
        // Formatage  Jour de la Semaine     | 
        //-----------------------------------+
        public static string PJourSemaine(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            switch ((TypeJourSemaine)UserParam.Comportement.AffJourSemaine) {
                case TypeJourSemaine.UltraCourt:
                    // UltraCourt keeps the first letter of the culture's abbreviated day name,
                    // uppercased.
                    return ((DateTime)Reader[0]).ToString("ddd",LoadResources.LoadPack.CurrentCulture).Substring(0,1).ToUpper();
                case TypeJourSemaine.Court:
                    return FormatString.Style(((DateTime)Reader[0]).ToString("ddd", LoadResources.LoadPack.CurrentCulture));
                case TypeJourSemaine.Long:
                    return FormatString.Style(((DateTime)Reader[0]).ToString("dddd", LoadResources.LoadPack.CurrentCulture));
            }
            // Returned for any AffJourSemaine value outside the three handled styles.
            return "?";
        }

        public static string PNomTarification(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // Reader[0] must already be a Tarification value, because this is a direct unboxing
            // cast. Each letter maps to the label configured in the user settings, and any other
            // value maps to "".
            switch ((Tarification)Reader[0]) {
                case Tarification.A: return UserParam.Comportement.TarificationA;
                case Tarification.B: return UserParam.Comportement.TarificationB;
                case Tarification.C: return UserParam.Comportement.TarificationC;
                case Tarification.D: return UserParam.Comportement.TarificationD;
                case Tarification.E: return UserParam.Comportement.TarificationE;
                case Tarification.F: return UserParam.Comportement.TarificationF;
                default: return "";
            }
        }

        public static string PSaisieMetrique(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            if (Reader == null || Reader.Length < 2) return "";
            try {
                // Only the second value is used. A non-string value makes the cast throw, and the
                // catch turns that into "".
                return ((string)Reader[1]).Trim();
            }
            catch {
                return "";
            }
        }

        /// <summary>
        /// Inside this class, T is the generic parameter, not the IParamsValues alias, so the first
        /// parameter is spelled out in full.
        /// </summary>
        public class CEnum<T> {
            public static string PEnum(TemplateObjet.ParamsControl.IParamsValues UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
            { return EnumDescription.ReturnDescription((T)Reader[0]); }
        }
        /// <summary>
        /// Passes the raw object to EnumDescription without casting it to a particular enum type.
        /// </summary>
        public static string PEnum(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        { return EnumDescription.ReturnDescription(Reader[0]); }

        public static string PCodeBarre(T UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            // Formats only when exactly one non-null value is given. Any other length returns "".
            if (Reader.Length == 1 && Reader[0] != null && Reader[0] != System.DBNull.Value)
                return Ean13.FormatEan((string)Reader[0]);
            return "";
        }
    }
}
