/*
 * Wraps native PhysX query filter objects created by KSPhysX.dll so managed code can set an entity
 * id to exclude and a flag for non-simulation shapes, reading and writing both straight through
 * the native pointer. Each subclass creates a different native filter in CreateQueryFilter.
 * CallbackQueryFilter also hands native code a delegate that calls back into managed HandleFilter
 * for each candidate shape. Instances come from a static Get that fetches one from a per-type
 * object pool and configures it, and CleanUp hands it back, so callers pair Get with CleanUp.
 */
using System;
using System.Runtime.InteropServices;
using VALSANO.Reactor;
using VALSANO.Reactor.Server.PhysX;

namespace Reactor
{
  /// <summary>
  /// Helper query filter for determining what we hit during a physX query
  /// This is used to get extra flags, exclude entities, etc as well as any future
  /// functionality needed for physx queries
  /// </summary>
  abstract class BaseQueryFilter : pxQueryFilterCallback
  {
    #region PInvoke Decls
    [DllImport("KSPhysX.dll", EntryPoint = "QueryFilter_GetExcludeId", CallingConvention = CallingConvention.Cdecl)]
      private static extern uint GetExcludeId(IntPtr queryFilter);
    [DllImport("KSPhysX.dll", EntryPoint = "QueryFilter_SetExcludeId", CallingConvention = CallingConvention.Cdecl)]
      private static extern void SetExcludeId(IntPtr queryFilter, uint id);
    [DllImport("KSPhysX.dll", EntryPoint = "QueryFilter_GetExcludeNonSimulationShapes", CallingConvention = CallingConvention.Cdecl)]
      [return: MarshalAs(UnmanagedType.U1)]
      private static extern bool GetExcludeNonSimulationShapes(IntPtr queryfilter);
    [DllImport("KSPhysX.dll", EntryPoint = "QueryFilter_SetExcludeNonSimulationShapes", CallingConvention = CallingConvention.Cdecl)]
      private static extern void SetExcludeNonSimulationShapes(IntPtr queryfilter,
          [MarshalAs(UnmanagedType.Bool)] bool value);
    #endregion PInvoke Decls

    #region Class Properties
    /// <summary>
    /// The value lives only in the native filter: both accessors go through Ptr, so there is no
    /// managed copy to keep in sync. Every Get method writes 0 when no entity is given.
    /// </summary>
    public uint ExcludedEntityId
    {
      get { return GetExcludeId(Ptr); }
      set
      {
        SetExcludeId(this.Ptr, value);
      }
    }

    /// <summary>
    /// CollisionQueryFilter.Get sets this on every fetch; the other Get methods leave it untouched.
    /// </summary>
    public bool ExcludeNonSimulationShapes
    {
      get { return GetExcludeNonSimulationShapes(Ptr); }
      set
      {
        SetExcludeNonSimulationShapes(Ptr, value);
      }
    }
    #endregion Class Properties

    #region Class Methods
    /// <summary>
    /// Subclasses override this to return the instance to its pool, after which it may be handed to
    /// another caller, so it must not be used again.
    /// </summary>
    public virtual void CleanUp() { }
    #endregion Class Methods

    #region Class Types
    /// <summary>
    /// Each constant is a distinct single bit, so they can be OR-combined, e.g. FORCE_BLOCK |
    /// EXCLUDE_TOUCHES gives 5.
    /// </summary>
    public class Flags
    {
      public const uint FORCE_BLOCK = 0x01;
      public const uint FIXED_FILTER = 0x02;
      public const uint EXCLUDE_TOUCHES = 0x04;
    }
    #endregion Class Types
  }

  class CallbackQueryFilter : BaseQueryFilter
  {
    #region Class Types
    /// <summary>
    /// Cdecl matches the native caller; it receives the native shape pointer and returns the filter
    /// result as a ushort.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate ushort FilterCallback(IntPtr shapePtr);
    #endregion Class Types

    #region PInvoke Declarations
    [DllImport("KSPhysX.dll", EntryPoint = "QueryFilter_CreateCallback", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr Create(FilterCallback callback);
    #endregion PInvoke Declarations

    #region Class Members
    /// <summary>
    /// The delegate and its GCHandle keep the callback from being collected while native code holds
    /// its function pointer; the handle is freed in Release.
    /// </summary>
    private FilterCallback m_filterCallback = null;
    private GCHandle m_filterHandle;

    /// <summary>
    /// These three values are read by HandleFilter on each native callback; Get sets Params and
    /// ResultType, and QueryCollider is left for the caller to assign.
    /// </summary>
    private ksBaseQueryParams m_params;
    private ksICollider m_queryCollider;
    private ksQueryResultTypes m_resultType;
    #endregion Class Members

    #region Class Properties
    public ksBaseQueryParams Params
    {
      get
      {
        return m_params;
      }
      set
      {
        m_params = value;
      }
    }

    public ksICollider QueryCollider
    {
      get
      {
        return m_queryCollider;
      }
      set
      {
        m_queryCollider = value;
      }
    }

    public ksQueryResultTypes ResultType
    {
      get
      {
        return m_resultType;
      }
      set
      {
        m_resultType = value;
      }
    }
    #endregion Class Properties

    #region Big 3
    public CallbackQueryFilter()
    {
    }
    #endregion Big 3

    #region Class Methods
    /// <summary>
    /// Registered as the release callback in CreateQueryFilter; it frees the delegate handle and
    /// then releases the native filter.
    /// </summary>
    private void Release(IntPtr ptr)
    {
      m_filterHandle.Free();
      pxQueryFilterCallback.ReleaseQueryFilter(this.Ptr);
    }

    /// <summary>
    /// The delegate is created and rooted before Create so the native filter receives a pointer to
    /// a live delegate.
    /// </summary>
    protected internal override void CreateQueryFilter()
    {
      m_filterCallback = new FilterCallback(this.HandleFilter);
      m_filterHandle = GCHandle.Alloc(m_filterCallback);
      SetUnmanagedPtr(Create(m_filterCallback),
                      new UnmanagedPtr.ReleaseCallback(this.Release));
    }

    /// <summary>
    /// QueryCollider is not set here; callers that need it assign it after Get, and CleanUp clears
    /// it.
    /// </summary>
    public static CallbackQueryFilter Get(ksBaseQueryParams args,
                                          ksQueryResultTypes resultType)
    {
      CallbackQueryFilter instance =
        ksObjectPool<CallbackQueryFilter>.Instance.AtomicFetch();
      instance.ExcludedEntityId = args.ExcludeEntity == null ?
                                0 : args.ExcludeEntity.Id;
      instance.Params = args;
      instance.ResultType = resultType;
      return instance;
    }

    /// <summary>
    /// Clearing QueryCollider stops the pooled instance from holding the collider after it goes
    /// back to the pool.
    /// </summary>
    public override void CleanUp()
    {
      QueryCollider = null;
      ksObjectPool<CallbackQueryFilter>.Instance.AtomicReturn(this);
    }
    #endregion Class Methods

    #region Class Methods
    /// <summary>
    /// Resolves the managed pxShape from the native pointer, takes its UserData as the hit
    /// collider, and passes the query collider, hit collider, result type and params to the user
    /// filter, casting its result to ushort. Exceptions are reported through ksExceptionHandler
    /// instead of propagating into native code. The method returns 0 when the shape's UserData is
    /// not a ksICollider, when Params has no Filter, or when the filter throws.
    /// </summary>
    private ushort HandleFilter(IntPtr shapePtr)
    {
      pxShape shape = UnmanagedPtr.Find<pxShape>(shapePtr);
      ksICollider collider = shape.UserData as ksICollider;
      if (collider != null && m_params.Filter != null)
      {
        try
        {
          return (ushort)(m_params.Filter.Filter(m_queryCollider, collider,
                                        m_resultType, m_params));
        }
        catch (Exception e)
        {
          ksExceptionHandler.Handle(string.Format("Exception caught while calling {0}.Filter.",
              m_params.Filter.GetType().Name), e);
        }
      }

      return 0;
    }
    #endregion Class Methods
  }

  /// <summary>
  /// Creates a native filter with no managed callback, so the native release function is registered
  /// directly.
  /// </summary>
  class CollisionQueryFilter : BaseQueryFilter
  {
    #region PInvoke Declarations
    [DllImport("KSPhysX.dll", EntryPoint = "QueryFilter_CreateCollision", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr Create();
    #endregion PInvoke Declarations

    #region Class Methods
    protected internal override void CreateQueryFilter()
    {
      SetUnmanagedPtr(Create(), pxQueryFilterCallback.ReleaseQueryFilter);
    }

    /// <summary>
    /// The excludeNonCollisionShapes argument is stored into ExcludeNonSimulationShapes and
    /// defaults to false.
    /// </summary>
    public static CollisionQueryFilter Get(ksIEntity excludeEntity,
                                           bool excludeNonCollisionShapes = false)
    {
      CollisionQueryFilter instance =
        ksObjectPool<CollisionQueryFilter>.Instance.AtomicFetch();
      instance.ExcludedEntityId = excludeEntity == null ? 0 : excludeEntity.Id;
      instance.ExcludeNonSimulationShapes = excludeNonCollisionShapes;

      return instance;
    }

    public override void CleanUp()
    {
      ksObjectPool<CollisionQueryFilter>.Instance.AtomicReturn(this);
    }
    #endregion Class Methods
  }

  /// <summary>
  /// Same pooled pattern with a native group-mask filter; Get sets only the excluded entity id.
  /// </summary>
  class GroupMaskQueryFilter : BaseQueryFilter
  {
    #region PInvoke Declarations
    [DllImport("KSPhysX.dll", EntryPoint = "QueryFilter_CreateGroupMask", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr Create();
    #endregion PInvoke Declarations

    #region Overriden Methods
    protected internal override void CreateQueryFilter()
    {
      SetUnmanagedPtr(Create(), pxQueryFilterCallback.ReleaseQueryFilter);
    }

    public static GroupMaskQueryFilter Get(ksIEntity excludeEntity)
    {
      GroupMaskQueryFilter instance =
        ksObjectPool<GroupMaskQueryFilter>.Instance.AtomicFetch();
      instance.ExcludedEntityId = excludeEntity == null ? 0 : excludeEntity.Id;
      return instance;
    }

    public override void CleanUp()
    {
      ksObjectPool<GroupMaskQueryFilter>.Instance.AtomicReturn(this);
    }
    #endregion Overriden Methods
  }
}
