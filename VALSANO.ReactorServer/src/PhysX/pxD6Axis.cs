/*
 * D6 joint axes: linear X, Y, Z as 0 to 2, then the three angular axes as 3 to 5.
 */
namespace VALSANO.Reactor.Server.PhysX {
    public enum pxD6Axis : int {
        X = 0,
        Y = 1,
        Z = 2,
        TWIST = 3,
        SWING1 = 4,
        SWING2 = 5
    }
}
