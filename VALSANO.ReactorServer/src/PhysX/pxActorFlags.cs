/*
 * Bit flags for actor behaviour; members combine with bitwise OR, for example DISABLE_GRAVITY |
 * DISABLE_SIMULATION = 10.
 */
using System;

namespace VALSANO.Reactor.Server.PhysX {
    // PhysX enum synchronized with version 5.4.2
    [Flags]
    public enum pxActorFlags : int {
        VISUALIZATION           = (1 << 0),
        DISABLE_GRAVITY         = (1 << 1),
        SEND_SLEEP_NOTIFIES     = (1 << 2),
        DISABLE_SIMULATION      = (1 << 3)
    }
}
