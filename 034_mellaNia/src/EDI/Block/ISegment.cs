/*
 * Interfaces for writing EDI text: segments render against a passed UNA, while writers are given
 * one beforehand.
 */
namespace mellaNia.EDI.Block {
    interface ISegment {
        string WriteEDI(UNA UNA);
    }

    interface IWriteEDI {
        string WriteEDI();
        void SetUNA(UNA UNA);
    }

    interface IWriteEDIs : IWriteEDI {
        ListUNA<IWriteEDIs> WriteEDIs { get; }
    }
}
