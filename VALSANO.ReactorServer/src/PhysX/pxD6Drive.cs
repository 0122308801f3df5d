namespace VALSANO.Reactor.Server.PhysX {
    // PhysX enum synchronized with version 5.4.2
    public enum pxD6Drive : int {
        /// <summary>
        /// SWING is 3 and TWIST is 4, the reverse of pxD6Axis.
        /// </summary>
        X,
        Y,
        Z,
        SWING,
        TWIST,
        SLERP
    }
}
