/*
 * Contact and overlap event kinds, numbered 0 to 4 in declared order.
 */
namespace VALSANO.Reactor.Server.PhysX {
    public enum pxContactTypes : int {
        CONTACT_START,
        CONTACT_UPDATE,
        CONTACT_END,
        OVERLAP_START,
        OVERLAP_END
    }
}
