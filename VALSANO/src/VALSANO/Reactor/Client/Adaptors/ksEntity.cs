namespace VALSANO.Reactor.Client.Adaptors
{
  // ============================================================================
  // You can extend ksEntity to define your own type. Entities are virtual, dynamically
  // sync'd objects in the room tha have a predictability component. At the complete
  // end of the room update loop, all the entities properties, active state, shown
  // state and transform state will match the server exactly since they were sync'd
  // from authoritative state. All other scripts attached to the entity will be updated
  // using the predicted values:
  // ============================================================================
  public class ksEntity : ksBaseEntity
  {
    // ============================================================================
    // Define a delegate that can supply an input predictor for this entity:
    // ============================================================================
    public delegate ksIPredictor PredictorFactory();
    /// <summary>
    /// When set, these delegates replace the base class predictor creation for every ksEntity, and
    /// creation counts as assigned even if they return null.
    /// </summary>
    public static PredictorFactory InputPredictorFactory;
    public static PredictorFactory NonInputPredictorFactory;

    // ========================================================================
    // PROPERTY: Room - *Internal Use Only
    // ========================================================================
    public ksRoom Room
    {
      get { return (ksRoom)BaseRoom; }
    }

    // ========================================================================
    // PROPERTY: Scripts - *Internal Use Only
    // ========================================================================
    public ksScriptList<ksEntity, ksEntityScript> Scripts
    {
      get{ return m_scripts; }
    }

    private ksScriptList<ksEntity, ksEntityScript> m_scripts;

    // ========================================================================
    // CONSTRUCTOR
    // ========================================================================
    public ksEntity()
    {
      m_scripts = new ksScriptList<ksEntity, ksEntityScript>(this);
    }

    // ========================================================================
    // METHOD: AttachScripts
    // ========================================================================
    protected internal override void AttachScripts()
    {
    }

    // ========================================================================
    // METHOD: InitializeScripts
    // ========================================================================
    protected internal override void InitializeScripts()
    {
      m_scripts.InitializeAll();
    }

    // ========================================================================
    // METHOD: Destroy
    // ========================================================================
    protected internal override void Destroy(bool isSyncGroupRemoval)
    {
      // Scripts are detached on every destroy; the entity is cleaned and pooled only when the pool
      // has room.
      m_scripts.DetachAll(false);

      if(!ksObjectPool<ksEntity>.Instance.IsFull)
      {
        CleanUp();
        ksObjectPool<ksEntity>.Instance.Return(this);
      }
    }

    // ========================================================================
    // METHOD: InvokeRPC - *Internal Use Only
    // ========================================================================
    protected internal override bool InvokeRPC(uint rpcId, ksMultiType[] rpcArgs)
    {
      bool invoked = false;
      // Each attached script gets the call, and the result is true if at least one of them handled
      // it.
      if(ksRPCManager<ksRPCAttribute>.Instance.HasRegisteredRPC(rpcId) == true)
      {
        foreach(ksEntityScript script in m_scripts)
        {
          invoked |= ksRPCManager<ksRPCAttribute>.Instance.InvokeRPC(rpcId, script, script.InstanceType, Room, rpcArgs);
        }
      }
      
      return invoked;
    }

    // ========================================================================
    // METHOD: CreateInputPredictor - *Internal Use Only
    // ========================================================================
    protected internal override bool CreateInputPredictor(out ksIPredictor predictor)
    {
      if (InputPredictorFactory != null)
      {
        // Reporting true makes SyncObject treat the predictor as assigned and not ask again.
        predictor = InputPredictorFactory();
        return true;
      }

      return base.CreateInputPredictor(out predictor);
    }

    // ========================================================================
    // METHOD: CreateNonInputPredictor - *Internal Use Only
    // ========================================================================
    protected internal override bool CreateNonInputPredictor(out ksIPredictor predictor)
    {
      if (NonInputPredictorFactory != null)
      {
        predictor = NonInputPredictorFactory();
        return true;
      }

      return base.CreateNonInputPredictor(out predictor);
    }
  }
}
