/*
 * Character-controller climbing mode stored as a byte; AVERAGE is 0, so it is the default value.
 */
namespace VALSANO.Reactor.Server.PhysX {
    public enum pxCCTClimbingMode : byte {
        AVERAGE
    }
}
