namespace VALSANO.Reactor.Server.PhysX {
    // PhysX enum synchronized with version 5.4.2
    public enum pxActorTypes : int {
        /// <summary>
        /// The values are implicit, 0 to 2; inserting a member renumbers the ones after it.
        /// </summary>
        RIGID_STATIC,
        RIGID_DYNAMIC,
        ARTICULATION_LINK
    }
}
