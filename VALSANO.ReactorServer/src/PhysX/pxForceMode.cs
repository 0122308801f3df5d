/*
 * How a force is applied to a body, stored as a byte from 0 to 3.
 */
namespace VALSANO.Reactor.Server.PhysX {
    public enum pxForceMode : byte {
        FORCE,
        IMPULSE,
        VELOCITY_CHANGE,
        ACCELERATION
    }
}
