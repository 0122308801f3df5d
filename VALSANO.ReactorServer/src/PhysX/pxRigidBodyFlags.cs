/*
 * Rigid body flags in a byte; the eight members fill bits 0 to 7 exactly, so all set is 255, and
 * no further bit fits without widening the type.
 */
using System;

namespace VALSANO.Reactor.Server.PhysX {
    // PhysX enum synchronized with version 5.4.2
    [Flags]
    public enum pxRigidBodyFlags : byte {
        KINEMATIC                               = (1 << 0),
        USE_KINEMATIC_TARGET_FOR_SCENE_QUERIES  = (1 << 1),
        ENABLE_CCD                              = (1 << 2),
        ENABLE_CCD_FRICTION                     = (1 << 3),
        ENABLE_POSE_INTEGRATION_PREVIEW         = (1 << 4),
        ENABLE_SPECULATIVE_CCD                  = (1 << 5),
        ENABLE_CCD_MAX_CONTACT_IMPULSE          = (1 << 6),
        RETAIN_ACCELERATIONS                    = (1 << 7)
    }
}
