/*
 * Base for physics query parameters: holds the filter, excluded entity and flags common to every
 * query kind, while subclasses supply the origin, query type and validation.
 */
namespace VALSANO.Reactor
{
    public abstract class ksBaseQueryParams
    {
        public ksIQueryFilter Filter;
        public ksIEntity ExcludeEntity;
        public ksQueryFlags Flags = ksQueryFlags.DEFAULT;

        public abstract ksVector3 Origin
        {
            get;
            set;
        }

        public abstract ksQueryTypes QueryType
        {
            get;
        }

        public virtual ksQueryObjectTypes ObjectType
        {
            get { return ksQueryObjectTypes.NONE; }
        }

        public virtual bool Validate(bool log = true)
        {
            return true;
        }

        /// <summary>
        /// Copies only the three common fields; any subclass data is left to the caller.
        /// </summary>
        public void CopyTo(ksBaseQueryParams target)
        {
            target.Filter = Filter;
            target.ExcludeEntity = ExcludeEntity;
            target.Flags = Flags;
        }
    }
}
