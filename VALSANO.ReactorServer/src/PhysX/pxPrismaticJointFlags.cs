/*
 * Prismatic joint flag bits; the only member uses bit 1, value 2.
 */
using System;

namespace VALSANO.Reactor.Server.PhysX {
    [Flags]
    public enum pxPrismaticJointFlags : ushort {
        LIMIT_ENABLED = (1 << 1)
    }
}
