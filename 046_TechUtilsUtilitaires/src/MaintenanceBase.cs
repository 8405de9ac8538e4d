/*
 * Runs REINDEX and then VACUUM ANALYZE on each entry of Schema whose type is a plain table. Each
 * statement has its own try, so an error on one table is logged and the loop moves to the next.
 * Cancellation is checked before the loop, before each table and between the two steps, and the
 * connection is closed in finally whatever happens.
 */
using System;
using System.Windows.Forms;
using System.Data;

using TemplateObjet;
using LoadResources;
using NetworkLayer.Utilitaires;
using RepCommon;
using RepGestionSQL;
using RepDaemon.Utilitaires;

namespace TechUtils.Utilitaires
{
    public class MaintenanceBase : IUtilitaires
    {
        public override string ToString()
        {
            return "Maintenance de la base SQL";
        }
        public override void Run(ProgressTraitment Traitment)
        {
            try
            {
                SqlConnexion(true);
                CancelCheck();
                foreach (InfoTable table in Schema)
                {
                    CancelCheck();
                    // Views are skipped because they store no rows or indexes of their own to
                    // rebuild or vacuum.
                    if (table.TypeTable == TypeTable.Table)
                    {
                        Log(string.Format("Reindexation de la table «{0}»...", table.Table), LogType.Step);
                        IDbCommand cmd = CreateQuery(String.Format(
                            "REINDEX TABLE {0}",
                            table.Table));
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            Log(String.Format("Erreur lors du réindex sur {0} : ", table.Table) + e.Message, LogType.Infos);
                        }

                        // Checking again here lets a cancel requested during a long REINDEX stop
                        // the run before the VACUUM starts.
                        CancelCheck();
                        Log(string.Format("Vacuum/Analyze de la table «{0}»...", table.Table), LogType.Step);
                        cmd = CreateQuery(String.Format(
                            "VACUUM ANALYZE {0}",
                            table.Table));
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            Log(String.Format("Erreur lors du VACUUM sur {0} : ", table.Table) + e.Message, LogType.Infos);
                        }
                    }
                }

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
