/*
 * Per-axis motion locks in a byte: linear axes use bits 0 to 2 (mask 7), and angular axes use bits
 * 3 to 5 (mask 56).
 */
using System;

namespace VALSANO.Reactor.Server.PhysX {
    [Flags]
    public enum pxLockFlags : byte {
        LOCK_LINEAR_X   = (1 << 0),
        LOCK_LINEAR_Y   = (1 << 1),
        LOCK_LINEAR_Z   = (1 << 2),
        LOCK_ANGULAR_X  = (1 << 3),
        LOCK_ANGULAR_Y  = (1 << 4),
        LOCK_ANGULAR_Z  = (1 << 5)
    };
}
