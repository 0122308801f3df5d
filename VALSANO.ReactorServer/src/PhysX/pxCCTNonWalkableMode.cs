/*
 * Character-controller non-walkable mode stored as a byte; AVERAGE is 0, so default-initialized
 * fields hold it.
 */
namespace VALSANO.Reactor.Server.PhysX {
    public enum pxCCTNonWalkableMode : byte {
        AVERAGE
    }
}
