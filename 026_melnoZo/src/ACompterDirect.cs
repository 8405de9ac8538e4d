/*
 * Base class for counters read over a port. The constructor builds the port from the options'
 * serialisation settings. VaChercher, which Importation calls, opens that port, reads the
 * passages, sets the counter's clock, and then closes the port.
 */
using NetworkLayer.Utilitaires;
using System.Data;
using ICSharpCode.SharpZipLib.Zip;
using melnoZo.GestionCompter;
using TemplateObjet;
using RepGestionBase;
using NetworkLayer.Comm;
using TemplateObjet.API;
using LoadResources;
using Port;

namespace melnoZo
{
    public abstract class ACompterDirect : ACompter
    {
        protected readonly IPort _Port;

        protected abstract DonneeCompter DecoderDonnee(int IdCapteur, string DonneeReception, ref int Cpt);
        protected abstract void MiseAlHeure();

        public ACompterDirect(OptionCompter OptionCompter, ProgressTraitment ProgressTraitment, RepEnvironment RepEnvironment, IDbConnection SqlConnection)
            : base(OptionCompter, ProgressTraitment, RepEnvironment, SqlConnection)
        {
            _Port = OptionCompter.SerialiseurOption.OptionPort.CreatePort();
        }
        
        protected override void VaChercher()
        {
            // The port is closed in the finally block even if reading or clock setting throws.
            // MiseAlHeure runs only if Lecture returns normally.
            _Port.Open();
            try
            {
                Lecture();
                MiseAlHeure();
            }
            finally
            {
                _Port.Close();
            }
        }
    }
}
