/*
 * Shape role flags in a byte; values combine, for example SCENE_QUERY_SHAPE | TRIGGER_SHAPE = 6.
 */
using System;

namespace VALSANO.Reactor.Server.PhysX {
    // PhysX enum synchronized with version 5.4.2
    [Flags]
    public enum pxShapeFlags : byte {
        SIMULATION_SHAPE    = (1 << 0),
        SCENE_QUERY_SHAPE   = (1 << 1),
        TRIGGER_SHAPE       = (1 << 2),
        VISUALIZATION       = (1 << 3),
    }
}
