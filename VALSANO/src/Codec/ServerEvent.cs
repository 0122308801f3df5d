/*
 * Base for queued server events: Order is the only field used for equality and ordering, so
 * sorting puts events in ascending Order, and Kind tells the dispatcher which subclass it holds.
 */
using System;
using VALSANO.Reactor;

namespace Codec
{
    abstract class ServerEvent : IEquatable<ServerEvent>, IComparable<ServerEvent>
    {
        public uint Order;
        public ServerEventDispatcher.ServerEventKind Kind;

        protected ServerEvent()
        {
        }

        public bool Equals(ServerEvent a)
        {
            return this.Order == a.Order;
        }

        public int CompareTo(ServerEvent a)
        {
            if (this.Order < a.Order)
            {
                return -1;
            }
            else if (this.Order > a.Order)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
    }
}
