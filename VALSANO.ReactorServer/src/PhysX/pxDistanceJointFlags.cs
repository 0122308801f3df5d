/*
 * Distance joint flags as ushort bits; bit 0 has no member, so the values are 2, 4 and 8.
 */
using System;

namespace VALSANO.Reactor.Server.PhysX {
    // PhysX enum synchronized with version 5.4.2
    [Flags]
    public enum pxDistanceJointFlags : ushort {
        MAX_DISTANCE_ENABLED    = (1 << 1),
        MIN_DISTANCE_ENABLED    = (1 << 2),
        SPRING_ENABLED          = (1 << 3)
    }
}
