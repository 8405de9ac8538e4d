using RepCommon;

namespace valsaNo
{
    /// <summary>
    /// Journal des espèces : les règlements clients en espèces seuls (type du règlement Espece),
    /// écrits comme le journal des règlements.
    /// </summary>
    class JEspece : JReglementClient
    {
        protected override JournauxCompta JournauxCompta { get { return JournauxCompta.especes; } }

        public JEspece(Data Data)
            : base(Data)
        { }

        protected override string SQLLecture()
        {
            return base.SQLLecture().Replace("WHERE mr.quarantaine = 0 ", string.Format("WHERE r.flag & {0} = {1} AND mr.quarantaine = 0 ", (int)ComportementReglement.MasqueType, (int)ComportementReglement.Espece));
        }
    }
}
