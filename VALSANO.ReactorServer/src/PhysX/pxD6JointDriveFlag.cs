using System;

namespace VALSANO.Reactor.Server.PhysX {
    // PhysX enum synchronized with version 5.4.2
    [Flags]
    public enum pxD6JointDriveFlag : uint {
        /// <summary>
        /// This is the only flag, value 1; zero means no flag is set.
        /// </summary>
        eACCELERATION = 1
    }
}
