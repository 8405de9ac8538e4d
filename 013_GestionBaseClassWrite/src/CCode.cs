/*
 * Sets up a code record whose only auto-calculated value is a barcode pattern for the Ean13 and
 * SupUCC code types. AutoEan13 returns that first entry cast to AutoCodeBarres, and _C_Type starts
 * at 0.
 */
namespace GestionBase.ClassWrite
{
    public class CCode : GestionBase.ClassWrite.StuctureTable.ACode
    {
        public CCode()
        {
            _AutoCalCul = new RepGestionBase.Replication.AutoCalCul[]{
                new RepGestionBase.Replication.AutoCodeBarres("00<id>______<key>", new RepCommon.TTypeDeCode[]{RepCommon.TTypeDeCode.Ean13, RepCommon.TTypeDeCode.SupUCC})
            };
            _C_Type = 0;
        }
        public RepGestionBase.Replication.AutoCodeBarres AutoEan13
        {
            get { return _AutoCalCul[0] as RepGestionBase.Replication.AutoCodeBarres; }
        }
    }
}
