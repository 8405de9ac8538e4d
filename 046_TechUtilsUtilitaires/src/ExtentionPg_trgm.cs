/*
 * Installs the pg_trgm, fuzzystrmatch and unaccent PostgreSQL extensions in the configured
 * database, each with IF NOT EXISTS so a rerun does not fail on one already installed. A failing
 * statement stops the rest and is passed up, and the connection is closed in finally either way.
 */
using System;
using System.Windows.Forms;

using TemplateObjet;
using LoadResources;
using NetworkLayer.Utilitaires;
using RepCommon;
using RepGestionSQL;
using RepDaemon.Utilitaires;

namespace TechUtils.Utilitaires
{
    public class ExtentionPg_trgm : IUtilitaires
    {
        public override string ToString()
        {
            return "Mise en place de l'extention de code pour la gestion client";
        }
        public override void Run(ProgressTraitment Traitment)
        {
            try
            {
                SqlConnexion(true);
                CancelCheck();
                CreateQuery("CREATE EXTENSION IF NOT EXISTS pg_trgm;").ExecuteNonQuery();
                CreateQuery("CREATE EXTENSION IF NOT EXISTS fuzzystrmatch;").ExecuteNonQuery();
                CreateQuery("CREATE EXTENSION IF NOT EXISTS unaccent;").ExecuteNonQuery();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                SqlDeconnexion();
            }
        }
    }
}
