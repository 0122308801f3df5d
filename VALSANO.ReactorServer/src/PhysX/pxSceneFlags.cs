/*
 * Scene-wide simulation flags held in a uint because the bits reach position 15; members combine
 * with bitwise OR, and bits 4 and 5 have no name.
 */
using System;

namespace VALSANO.Reactor.Server.PhysX {
    // PhysX enum synchronized with version 5.4.2
    [Flags]
    public enum pxSceneFlags : uint {
        ENABLE_ACTIVE_ACTORS                    = (1 << 0),
        ENABLE_CCD                              = (1 << 1),
        DISABLE_CCD_RESWEEP                     = (1 << 2),
        ADAPTIVE_FORCE                          = (1 << 3),
        /// <summary>
        /// Value 64; the bit positions jump here from 3 to 6.
        /// </summary>
        ENABLE_PCM                              = (1 << 6),
        DISABLE_CONTACT_REPORT_BUFFER_RESIZE    = (1 << 7),
        DISABLE_CONTACT_CACHE                   = (1 << 8),
        REQUIRE_RW_LOCK                         = (1 << 9),
        ENABLE_STABILIZATION                    = (1 << 10),
        ENABLE_AVERAGE_POINT                    = (1 << 11),
        EXCLUDE_KINEMATICS_FROM_ACTIVE_ACTORS   = (1 << 12),
        ENABLE_GPU_DYNAMICS                     = (1 << 13),
        ENABLE_ENHANCED_DETERMINISM             = (1 << 14),
        /// <summary>
        /// Highest bit in use, 32768; OR of all fourteen members gives 65487.
        /// </summary>
        ENABLE_FRICTION_EVERY_ITERATION         = (1 << 15)
    }
}
