/*
 * Revolute joint flags on bits 0 to 2, with values 1, 2 and 4.
 */
using System;

namespace VALSANO.Reactor.Server.PhysX {
    [Flags]
    public enum pxRevoluteJointFlags : ushort {
        LIMIT_ENABLED   = (1 << 0),
        DRIVE_ENABLED   = (1 << 1),
        DRIVE_FREESPIN  = (1 << 2)
    }
}
