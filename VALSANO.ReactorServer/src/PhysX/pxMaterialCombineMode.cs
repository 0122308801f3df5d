namespace VALSANO.Reactor.Server.PhysX {
    // PhysX enum synchronized with version 5.4.2
    public enum pxMaterialCombineMode : byte {
        /// <summary>
        /// Keep this order, because PhysX uses the higher-valued mode when two materials disagree.
        /// </summary>
        AVERAGE,
        MIN,
        MULTIPLY,
        MAX
    }
}
