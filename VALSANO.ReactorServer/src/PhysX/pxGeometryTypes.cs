/*
 * Collision geometry kinds, numbered 0 to 6 in declared order.
 */
namespace VALSANO.Reactor.Server.PhysX {
    public enum pxGeometryTypes : int {
        SPHERE,
        PLANE,
        CAPSULE,
        BOX,
        CONVEXMESH,
        TRIANGLEMESH,
        HEIGHTFIELD
    }
}
