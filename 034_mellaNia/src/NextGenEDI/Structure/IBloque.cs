/*
 * A contract for blocks that expose a short key and a long key.
 */
namespace mellaNia.NextGenEDI.Structure {
    public interface IBloque {
        string GetKeyShort();
        string GetKeyLong();
    }
}
