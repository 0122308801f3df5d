using System;

namespace VALSANO.Reactor.Server.PhysX {
    // PhysX enum synchronized with version 5.4.2
    [Flags]
    public enum pxQueryHitType : ushort {
        /// <summary>
        /// NONE is 0, TOUCH is 1 and BLOCK is 2.
        /// </summary>
        NONE    = 0,
        TOUCH   = (1 << 0),
        BLOCK   = (1 << 1)
    }
}
