/*
 * States of a PVS collection; Unknown is value 0, the enum default.
 */
namespace ScoutUtil.Utils
{
    public enum PVSCollectionState
    {
        Unknown,
        Started,
        Cancelled,
        Completed
    }
}
