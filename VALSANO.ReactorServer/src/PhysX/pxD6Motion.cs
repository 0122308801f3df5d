/*
 * Allowed motion on a D6 axis, from LOCKED (0) to FREE (2).
 */
namespace VALSANO.Reactor.Server.PhysX {
    public enum pxD6Motion : int {
        LOCKED = 0,
        LIMITED = 1,
        FREE = 2
    }
}
