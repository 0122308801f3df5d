/*
 * Joint constraint flags packed into a ushort; each member is one bit, so several combine with
 * bitwise OR and are tested by masking, and 1 << 6 = 64 has no name here.
 */
using System;

namespace VALSANO.Reactor.Server.PhysX {
    // PhysX enum synchronized with version 5.4.2
    [Flags]
    public enum pxConstraintFlags : ushort {
        BROKEN                  = (1 << 0),
        PROJECT_TO_ACTOR0       = (1 << 1),
        PROJECT_TO_ACTOR1       = (1 << 2),
        /// <summary>
        /// Mask of both projection bits together: 2 | 4 = 6.
        /// </summary>
        PROJECTION              = (PROJECT_TO_ACTOR0 | PROJECT_TO_ACTOR1),
        COLLISION_ENABLED       = (1 << 3),
        VISUALIZATION           = (1 << 4),
        DRIVE_LIMITS_ARE_FORCES = (1 << 5),
        IMPROVED_SLERP          = (1 << 7),
        DISABLE_PREPROCESSING   = (1 << 8),
        ENABLE_EXTENDED_LIMITS  = (1 << 9),
        GPU_COMPATIBLE          = (1 << 10)
    }
}
