namespace VALSANO.Reactor.Server.PhysX {
    // PhysX enum synchronized with version 5.4.2
    public enum pxJointActorIndex : int {
        /// <summary>
        /// The values are 0 and 1, one for each of a joint's two actors.
        /// </summary>
        ACTOR0,
        ACTOR1
    }
}
