using System;

namespace VALSANO.Reactor.Server.PhysX {
    // PhysX enum synchronized with version 5.4.2
    [Flags]
    public enum pxSphericalJointFlags : ushort {
        /// <summary>
        /// LIMIT_ENABLED is 2, and bit 0 is unassigned.
        /// </summary>
        LIMIT_ENABLED = (1 << 1)
    }
}
