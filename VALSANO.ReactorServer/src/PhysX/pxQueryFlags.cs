/*
 * Scene query filter flags as ushort bits; DEFAULT covers static and dynamic objects, 1 | 2 = 3.
 */
using System;

namespace VALSANO.Reactor.Server.PhysX {
    [Flags]
    public enum pxQueryFlags : ushort {
        STATIC      = (1 << 0),
        DYNAMIC     = (1 << 1),
        PREFILTER   = (1 << 2),
        POSTFILTER  = (1 << 3),
        ANY_HIT     = (1 << 4),
        NO_BLOCK    = (1 << 5),
        DEFAULT     = STATIC | DYNAMIC
    }
}
