/*
 * Scene query hit flags in a ushort: bits 0, 1 and 3 pick which hit data to fill, bits 4 to 10
 * tune the query, and the last two members are prebuilt masks.
 */
using System;

namespace VALSANO.Reactor.Server.PhysX {
    // PhysX enum synchronized with version 5.4.2
    [Flags]
    public enum pxHitFlags : ushort {
        NONE                        = 0,

        POSITION                    = (1 << 0),
        NORMAL                      = (1 << 1),
        UV                          = (1 << 3),

        ASSUME_NO_INITIAL_OVERLAP   = (1 << 4),

        MESH_MULTIPLE               = (1 << 5),
        MESH_ANY                    = (1 << 6),
        MESH_BOTH_SIDES             = (1 << 7),

        PRECISE_SWEEP               = (1 << 8),
        MTD                         = (1 << 9),

        FACE_INDEX                  = (1 << 10),

        /// <summary>
        /// Position, normal and face index together: 1 | 2 | 1024 = 1027.
        /// </summary>
        DEFAULT                     = POSITION | NORMAL | FACE_INDEX,

        /// <summary>
        /// The four tuning bits together: 32 | 128 | 16 | 256 = 432.
        /// </summary>
        MODIFIABLE_FLAGS            = MESH_MULTIPLE | MESH_BOTH_SIDES | ASSUME_NO_INITIAL_OVERLAP | PRECISE_SWEEP
    }
}
