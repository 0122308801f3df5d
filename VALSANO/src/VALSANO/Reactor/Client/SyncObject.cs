/*
 * Holds the client-side sync state of one room entity: the server transform, a client transform
 * written by a predictor, property sync and player controller targets. Two predictor slots exist,
 * input and non-input, and SetPredictor activates one according to whether the entity's player
 * controller uses input prediction, switching the entity's transform between server and client
 * state and adding or removing this object from the room's active list. Per frame,
 * UpdateServerState feeds server changes to the active predictor and UpdateClientState runs its
 * client step and pushes dirty transform parts to the entity. Destroy releases everything and may
 * return the object to a pool.
 */
using System.Collections.Generic;
using System.Linq;
using Codec;

namespace VALSANO.Reactor.Client
{
  // ============================================================================
  // A sync object only holds state for an individual entity in the room. The actual
  // entity is available in the m_entity member.
  // ============================================================================
  internal class SyncObject
  {
    // ============================================================================
    // We use this enum value to determine when we have deleted this object from
    // both the SyncObjects array and the 
    // ============================================================================  
    public enum States
    {
      INVALID,        // the object is failed to initialize for a reason such as an issue with the allocator
      INITIALIZED,    // the object has been initialized localy but not yet placed in the room sync update
      ACTIVE,         // after the SyncObject has been created from a sync update
      WILL_DESTROY,   // the object will be destroyed in the next frame by the sync update
      DESTROYED,      // the object will be destroyed in the next frame by the sync update
    };

    // ========================================================================
    // PROPERTY: State
    // ========================================================================
    public States State
    {
      // Initialize sets INITIALIZED, assigning Entity sets ACTIVE, Destroy sets INVALID, and
      // UpdateServerState does nothing while DESTROYED.
      get { return m_state; }
      set { m_state = value; }
    }

    // ========================================================================
    // PROPERTY: LastUpdateFrame
    // ========================================================================
    public ulong LastUpdateFrame
    {
      get { return m_lastUpdateFrame; }
      set { m_lastUpdateFrame = value;  }
    }

    // ========================================================================
    // PROPERTY: Index
    // ========================================================================
    public int Index
    {
      get { return m_index; }
      set { m_index = value; }
    }

    /// <summary>
    /// -1 marks no slot; Destroy resets it before pooling.
    /// </summary>
    private int m_index = -1;

    // ========================================================================
    // PROPERTY: Id
    // ========================================================================
    public uint Id
    {
      get { return m_id; }
      set { m_id = value; }
    }

    /// <summary>
    /// Id, Type and SyncGroup are not reset by Destroy, so a pooled object keeps the previous
    /// values until they are assigned again.
    /// </summary>
    private uint m_id = uint.MaxValue;

    // ========================================================================
    // PROPERTY: Type
    // ========================================================================
    public uint Type
    {
      get { return m_type; }
      set { m_type = value; }
    }

    private uint m_type = uint.MaxValue;

    // ========================================================================
    // PROPERTY: SyncGroup
    // ========================================================================
    public uint SyncGroup
    {
      get { return m_syncGroup; }
      set { m_syncGroup = value; }
    }

    // ========================================================================
    // PROPERTY: ControllerType
    // ========================================================================
    public uint ControllerType
    {
      get { return m_controllerType; }
      set { m_controllerType = value; }
    }

    // ========================================================================
    // PROPERTY: ControllerAssetId
    // ========================================================================
    public uint ControllerAssetId
    {
      get { return m_controllerAssetId; }
      set { m_controllerAssetId = value; }
    }

    // ========================================================================
    // PROPERTY: ServerState
    // ========================================================================
    public ksTransformState ServerState
    {
      get { return m_serverState; }
      set { m_serverState = value; }
    }
    
    // ========================================================================
    // PROPERTY: ClientState
    // ========================================================================
    public ksTransformState ClientState
    {
      // Null until SetPredictor first installs a non-null predictor; after that the same instance
      // is reused.
      get { return m_clientState; }
    }

    // ========================================================================
    // PROPERTY: Entity
    // ========================================================================
    public ksBaseEntity Entity
    {
      get { return m_entity; }
      set
      {
        // Any assignment, including null, sets State to ACTIVE.
        m_entity = value;
        m_state = States.ACTIVE;
      }
    }

    // ========================================================================
    // PROPERTY: Teleported
    // ========================================================================
    public bool Teleported
    {
      get { return m_teleported; }
      set { m_teleported = value; }
    }

    // ========================================================================
    // PROPERTY: PropertySync
    // ========================================================================
    public PropertySync PropertySync
    {
      get { return m_propertySync; }
    }

    // ========================================================================
    // PROPERTY: DecoderState
    // ========================================================================
    public DecoderStateSnapshot DecoderState
    {
      get { return m_decoderState; }
      set { m_decoderState = value; }
    }

    // ========================================================================
    // PROPERTY: InDecoderStateUpdateList
    // ========================================================================
    public bool InDecoderStateUpdateList
    {
      get { return m_inDecoderStateUpdateList; }
      set { m_inDecoderStateUpdateList = value; }
    }

    // ========================================================================
    // PROPERTY: PredictionEnabled
    // ========================================================================
    public bool PredictionEnabled
    {
      get { return m_predictionEnabled; }
      set
      {
        // Enabling picks InputPredictor when the controller uses input prediction and
        // NonInputPredictor otherwise, which may create it through the entity's factory; disabling
        // returns the entity to the server transform. Without an entity only the flag changes.
        if(m_predictionEnabled != value)
        {
          m_predictionEnabled = value;

          if(m_entity != null)
          {
            if(value == true)
            {
              SetPredictor((m_entity.PlayerController != null && m_entity.PlayerController.UseInputPrediction) ?
                  InputPredictor : NonInputPredictor);
            }
            else
            {
              SetPredictor(null);
            }
          }
        }
      }
    }

    // ========================================================================
    // PROPERTY: Predictor
    // ========================================================================
    public ksIPredictor Predictor
    {
      get { return m_predictor; }
    }

    // ========================================================================
    // PROPERTY: IsNonInputPredictorAssigned
    // ========================================================================
    public bool IsNonInputPredictorAssigned
    {
      get { return m_assignedNonInputPredictor; }
    }

    // ========================================================================
    // PROPERTY: NonInputPredictor
    // ========================================================================
    public ksIPredictor NonInputPredictor
    {
      get
      {
        // if the predictor wasn't assigned, create it from the entity using the factory:
        if(!m_assignedNonInputPredictor && m_entity != null)
        {
          ksIPredictor predictor;
          // The assigned flag takes the factory's return value, so a false return lets the next
          // read try again, while a true return stops retries even if the predictor is null or
          // fails Initialize.
          m_assignedNonInputPredictor = m_entity.CreateNonInputPredictor(out predictor);

          // check that the predictor is initialized before allowing it to be set:
          if(predictor != null && predictor != m_inputPredictor && !predictor.Initialize(m_entity.BaseRoom, m_entity, null))
          {
            // A predictor that fails Initialize is detached and not stored. One equal to the input
            // predictor is stored without a second Initialize call.
            predictor.Detached();
          }
          else
          {
            m_nonInputPredictor = predictor;
          }
        }
        
        return m_nonInputPredictor;
      }
      set
      {
        // Predictors that require a controller are refused with a warning and leave the assigned
        // flag untouched.
        if(value != null && value.RequiresController == true)
        {
          ksLog.Warning(this, "Predictor " + value + " on " + m_entity.Type +
              " entity " + m_entity.Id + " requires a controller and cannot be assigned as the non-input predictor.");
          return;
        }

        // Set before the equality check, so even assigning the current value or null stops the
        // getter from calling the factory.
        m_assignedNonInputPredictor = true;

        if(m_nonInputPredictor == value)
        {
          return;
        }

        // check that the predictor is initialized before allowing it to be set:
        if(value != null && value != m_inputPredictor && !value.Initialize(m_entity.BaseRoom, m_entity, null))
        {
          // On failed Initialize the previous predictor stays and the flag remains true.
          value.Detached();
          return;
        }

        ksIPredictor oldPredictor = m_nonInputPredictor;

        m_nonInputPredictor = value;

        // re-initialize the predictor if its enabled:
        if(m_predictionEnabled && m_entity != null && !(m_entity.PlayerController != null && m_entity.PlayerController.UseInputPrediction))
        {
          // Only swaps the active predictor when prediction is on and the entity is in non-input
          // mode; in input mode the new value waits in its slot.
          SetPredictor(value);

          // If the slot no longer holds value after SetPredictor, something run from it replaced
          // the predictor and this call returns without detaching oldPredictor.
          if(m_nonInputPredictor != value)
          {
            return;
          }
        }

        // A predictor shared with the input slot stays attached, since the other slot still uses
        // it.
        if(oldPredictor != null && oldPredictor != m_inputPredictor)
        {
          oldPredictor.Detached();
        }
      }
    }

    // ========================================================================
    // PROPERTY: IsInputPredictorAssigned
    // ========================================================================
    public bool IsInputPredictorAssigned
    {
      get { return m_assignedInputPredictor; }
    }

    // ========================================================================
    // PROPERTY: InputPredictor
    // ========================================================================
    public ksIPredictor InputPredictor
    {
      get
      {
        // if the predictor wasn't assigned, create it from the entity using the factory:
        if(!m_assignedInputPredictor && m_entity != null)
        {
          ksIPredictor predictor;
          m_assignedInputPredictor = m_entity.CreateInputPredictor(out predictor);

          // check that the predictor is initialized before allowing it to be set:
          if(predictor != null && predictor != m_nonInputPredictor && !predictor.Initialize(m_entity.BaseRoom, m_entity, null))
          {
            predictor.Detached();
          }
          else
          {
            m_inputPredictor = predictor;
          }
        }

        return m_inputPredictor;
      }
      set
      {
        // Unlike the non-input setter, no RequiresController check is made; the flag is set before
        // the equality check for the same reason.
        m_assignedInputPredictor = true;

        if(m_inputPredictor == value)
        {
          return;
        }

        // check that the predictor is initialized before allowing it to be set:
        if(value != null && value != m_nonInputPredictor && !value.Initialize(m_entity.BaseRoom, m_entity, null))
        {
          value.Detached();
          return;
        }

        ksIPredictor oldPredictor = m_inputPredictor;

        m_inputPredictor = value;

        // re-initialize the predictor if its enabled:
        if(m_predictionEnabled && m_entity != null && m_entity.PlayerController != null && m_entity.PlayerController.UseInputPrediction)
        {
          // Swaps the active predictor only in input-prediction mode; the rest mirrors the
          // non-input setter.
          SetPredictor(value);

          if(m_inputPredictor != value)
          {
            return;
          }
        }

        if(oldPredictor != null && oldPredictor != m_nonInputPredictor)
        {
          oldPredictor.Detached();
        }
      }
    }

    // ========================================================================
    // PROPERTY: ServerTransformUpdated
    // ========================================================================
    public bool ServerTransformUpdated
    {
      get { return m_serverTransformUpdated; }
      set { m_serverTransformUpdated = value; }
    }

    // ========================================================================
    // STATIC CONSTRUCTOR
    // ========================================================================
    static SyncObject()
    {
      // The static constructor runs before the first SyncObject is created, raising the pool limit
      // for this type to 10000.
      ksObjectPool<SyncObject>.Instance.OverrideLimit = 10000;
    }

    private States m_state;
    private ulong m_lastUpdateFrame;
    private uint m_syncGroup;
    private uint m_controllerType;
    private uint m_controllerAssetId;  // <-- currently only used by ksPlayerController
    private ksTransformState m_serverState;
    private ksTransformState m_clientState;
    private ksBaseEntity m_entity;
    private bool m_teleported;
    private PropertySync m_propertySync;
    private DecoderStateSnapshot m_decoderState;
    private bool m_inDecoderStateUpdateList;
    /// <summary>
    /// Prediction starts on; Destroy restores true before pooling.
    /// </summary>
    private bool m_predictionEnabled = true;
    private bool m_assignedNonInputPredictor;
    private bool m_assignedInputPredictor;
    private ksIPredictor m_predictor;
    private ksIPredictor m_nonInputPredictor;
    private ksIPredictor m_inputPredictor;
    /// <summary>
    /// Set when the predictor's client step, or its server step on an idle frame, returned false;
    /// when both are set, UpdateClientState removes this object from the room's active list.
    /// </summary>
    private bool m_skipPredictorClientUpdate;
    private bool m_skipPredictorServerUpdate;
    /// <summary>
    /// Used by ApplyControllerUpdate when no controller can be built from an asset.
    /// </summary>
    private ksPlayerControllerFactory m_playerControllerFactory;
    private bool m_serverTransformUpdated;

    // ========================================================================
    // CONSTRUCTOR
    // ========================================================================
    public SyncObject()
    {
      // Created once and reused across pooling; Destroy clears it instead of replacing it.
      m_propertySync = new PropertySync(this);
    }

    // ========================================================================
    // METHOD: Initialize
    // ========================================================================
    public void Initialize(ksPlayerControllerFactory playerControllerFactory)
    {
      m_playerControllerFactory = playerControllerFactory;
      m_state = States.INITIALIZED;
    }

    // ========================================================================
    // METHOD: SetServerPosition
    // ========================================================================
    public void SetServerPosition(ksVector3 position)
    {
      // Without an active predictor the entity refreshes its position at once; with one, the value
      // waits for the predictor's next server update. Scale and rotation follow the same rule.
      m_serverTransformUpdated = true;
      m_serverState.Position = position;
      if(m_entity != null && m_predictor == null)
      {
        m_entity.UpdatePosition();
      }
    }

    // ========================================================================
    // METHOD: SetServerScale
    // ========================================================================
    public void SetServerScale(ksVector3 scale)
    {
      m_serverTransformUpdated = true;
      m_serverState.Scale = scale;
      if(m_entity != null && m_predictor == null)
      {
        m_entity.UpdateScale();
      }
    }

    // ========================================================================
    // METHOD: SetServerRotation
    // ========================================================================
    public void SetServerRotation(ksQuaternion rotation)
    {
      m_serverTransformUpdated = true;
      m_serverState.Rotation = rotation;
      if(m_entity != null && m_predictor == null)
      {
        m_entity.UpdateRotation();
      }
    }

    // ========================================================================
    // METHOD: UpdateServerState
    // ========================================================================
    public void UpdateServerState(ulong frameNum)
    {
      if(m_state == States.DESTROYED)
        return;

      // idle is true whenever frameNum differs from LastUpdateFrame: LastUpdateFrame 41 with
      // frameNum 42 gives idle, 42 with 42 does not.
      bool idle = frameNum != m_lastUpdateFrame;

      if(!idle)
      {
        // A non-idle frame clears both skip flags so the predictor runs again even after earlier
        // false results.
        m_skipPredictorClientUpdate = false;
        m_skipPredictorServerUpdate = false;
      }

      if(m_skipPredictorServerUpdate == false)
      {
        if(m_predictor != null)
        {
          // Server updates are skipped from the next call only when the frame is idle and the
          // predictor returned false; false on a non-idle frame does not skip, and a later
          // non-idle frame resets the flag.
          m_skipPredictorServerUpdate = !PredictorServerUpdate(idle) && idle;
        }

        // The server dirty flags are cleared after the predictor has seen them, and also when
        // there is no predictor.
        m_serverState.ClearFlags();
      }
    }

    // ========================================================================
    // METHOD: UpdateClientState
    // ========================================================================
    public void UpdateClientState()
    {
      if(m_skipPredictorClientUpdate == true)
      {
        if(m_skipPredictorServerUpdate == true)
        {
          // With both steps skipped the object leaves the room's active list; SetPredictor with a
          // non-null predictor adds it back.
          m_entity.BaseRoom.RemoveActiveSyncObject(this);
        }
        return;
      }

      // The entity's controller value and transform switches are turned on only for the predictor
      // call and turned off right after, when non-predicted controller properties are also
      // dropped.
      if(m_entity.PlayerController != null && Entity.PlayerController.UseInputPrediction == true )
      {
        m_entity.Properties.UseControllerValues = true;
        m_entity.UseControllerTransform = true;
      }
      // The predictor writes into m_clientState and the client property values; a false return
      // skips the client step on later calls until a non-idle frame resets it.
      m_skipPredictorClientUpdate = !m_predictor.ClientUpdate(m_clientState, m_propertySync.ClientValues);
      if(m_entity.PlayerController != null && Entity.PlayerController.UseInputPrediction == true)
      {
        m_entity.Properties.UseControllerValues = false;
        m_entity.UseControllerTransform = false;
        ClearNonPredictedControllerProperties();
      }

      UpdateClientTransform();
    }

    // ========================================================================
    // METHOD: UpdateClientTransform
    // ========================================================================
    public void UpdateClientTransform()
    {
      // Clears ServerTransformUpdated and tells the entity to refresh only the dirty parts of the
      // client state, then clears those flags; with no entity the dirty flags are kept.
      m_serverTransformUpdated = false;
      if(m_entity != null)
      {
        if(m_clientState.IsDirty(ksTransformState.DirtyFlag.POSITION))
        {
          m_entity.UpdatePosition();
        }
        if(m_clientState.IsDirty(ksTransformState.DirtyFlag.ROTATION))
        {
          m_entity.UpdateRotation();
        }
        if(m_clientState.IsDirty(ksTransformState.DirtyFlag.SCALE))
        {
          m_entity.UpdateScale();
        }

        m_clientState.ClearFlags();
      }
    }

    // ========================================================================
    // METHOD: PushProperty
    // ========================================================================
    public bool PushProperty(uint propertyId, ksMultiType value)
    {
      // Returns true when the active predictor predicts the property; such values reach the
      // visible map on the first push and otherwise through the predictor's client values.
      return m_propertySync.Push(propertyId, value);
    }

    // ========================================================================
    // METHOD: PredictProperties
    // ========================================================================
    public void PredictProperties()
    {
      m_propertySync.Update();
    }

    // ========================================================================
    // METHOD: Destroy
    // ========================================================================
    public void Destroy(bool isSyncGroupRemoval)
    {
      if(m_entity != null)
      {
        // The entity is marked and destroyed first, then unlinked from its controller and from
        // this object.
        m_entity.IsDestroyed = true;
        m_entity.Destroy(isSyncGroupRemoval);
        m_entity.PlayerController = null;
        m_entity.SyncObject = null;
      }

      if(m_predictor != null)
      {
        // The active predictor is disabled before any predictor is detached; a predictor held in
        // both slots is detached once.
        m_predictor.Disabled();
      }

      if(m_nonInputPredictor != null)
      {
        m_nonInputPredictor.Detached();
      }

      if(m_inputPredictor != null && m_inputPredictor != m_nonInputPredictor)
      {
        m_inputPredictor.Detached();
      }

      // State becomes INVALID whether or not the object is pooled.
      m_state = States.INVALID;

      // Fields are reset and the object returned only when the pool has room; otherwise it keeps
      // its references.
      if(!ksObjectPool<SyncObject>.Instance.IsFull)
      {
        m_entity = null;
        m_predictor = null;
        // Clear runs before the predictor is unset, so handlers are unregistered and the
        // prediction maps emptied.
        m_propertySync.Clear();
        m_propertySync.Predictor = null;
        m_lastUpdateFrame = 0;
        m_controllerType = 0;
        m_controllerAssetId = 0;
        m_index = -1;
        m_decoderState = null;
        m_predictor = null;
        m_nonInputPredictor = null;
        m_inputPredictor = null;
        m_predictionEnabled = true;
        m_assignedNonInputPredictor = false;
        m_assignedInputPredictor = false;
        m_playerControllerFactory = null;
        m_inDecoderStateUpdateList = false;
        m_serverTransformUpdated = false;
        ksObjectPool<SyncObject>.Instance.AtomicReturn(this);
      }
    }

    // ========================================================================
    // METHOD: ApplyControllerUpdate
    // ========================================================================
    public void ApplyControllerUpdate(bool initializeController = true)
    {
      if(m_entity == null)
      {
        return;
      }

      // The controller is rebuilt when its asset id differs from m_controllerAssetId, or, with no
      // asset, when its type differs from m_controllerType. Example: targets asset 0 and type 3
      // with no controller gives assetId 0 and type 0, so a controller of type 3 is requested from
      // the factory.
      uint assetId = m_entity.PlayerController != null ? m_entity.PlayerController.AssetId : 0;
      uint type = assetId == 0 && m_entity.PlayerController != null ? m_entity.PlayerController.Type : 0;
      if(assetId != m_controllerAssetId || (assetId == 0 && type != m_controllerType))
      {
        // Captured before the controller is replaced, to tell later whether the prediction mode
        // flipped.
        bool oldInputPrediction = m_entity.PlayerController != null && m_entity.PlayerController.UseInputPrediction;
        ksPlayerController controller = null;

        if(m_controllerAssetId != 0 && ksScriptAsset.Assets != null)
        {
          controller = ksScriptAsset.Assets.CreateInstance<ksPlayerController>(m_controllerAssetId);
          if(controller != null)
          {
            // A controller built from an asset updates the target type to its own.
            m_controllerType = controller.Type;
          }
        }

        if(controller == null)
        {
          // Used when there is no asset id, asset lookup is unavailable or it produced nothing.
          controller = m_playerControllerFactory.Create(m_controllerType);
        }

        if(controller == null)
        {
          // When nothing could be created, both targets reset to 0 and the controller is removed,
          // so the next call finds 0 matching 0 and does not retry.
          m_controllerType = 0;
          m_controllerAssetId = 0;
          m_entity.PlayerController = controller;
        }
        else
        {
          // The new controller gets the room's input and its own transform seeded from the
          // entity's current position, rotation and scale.
          controller.Input = m_entity.BaseRoom.Input;
          controller.Transform = new ksTransform();
          controller.Transform2D = new ksTransform2D(controller.Transform);
          controller.Transform.Position = m_entity.Transform.Position;
          controller.Transform.Rotation = m_entity.Transform.Rotation;
          controller.Transform.Scale = m_entity.Transform.Scale;
          m_entity.PlayerController = controller;

          // With initializeController false, both Initialize and the predictor switch below are
          // skipped.
          if(initializeController)
          {
            controller.Initialize();
          }
        }

        // reassign the predictor if this controller changes whether or not prediction should be enabled:
        if(m_predictionEnabled == true && initializeController == true)
        {
          bool newInputPrediction = (controller != null && controller.UseInputPrediction);
          if(oldInputPrediction != newInputPrediction)
          {
            // Only a flip in input-prediction mode changes the active predictor; the getters may
            // create it through the entity's factory.
            SetPredictor((newInputPrediction == true) ? InputPredictor : NonInputPredictor);
          }
        }
      }
    }

    // ========================================================================
    // METHOD: SetPredictor
    // ========================================================================
    public void SetPredictor(ksIPredictor predictor)
    {
      if(predictor == m_predictor)
      {
        return;
      }

      if(m_predictor != null)
      {
        ksIPredictor oldPredictor = m_predictor;
        // Disabled may itself change the active predictor; if it did, that change stands and this
        // call returns.
        oldPredictor.Disabled();
        if(m_predictor != oldPredictor)
        {
          return;
        }
      }

      m_predictor = predictor;
      // PropertySync re-partitions its maps for the new predictor's predicted ids.
      m_propertySync.Predictor = predictor;

      if(m_predictor == null)
      {
        // With no predictor the entity's transform becomes the server state itself, so
        // SetServerPosition and the like update it directly.
        m_entity.BaseRoom.RemoveActiveSyncObject(this);
        m_entity.Transform = m_serverState;
      }
      else
      {
        // A new predictor clears both skip flags and rejoins the room's active list, and the
        // client state is created on first use.
        m_skipPredictorServerUpdate = false;
        m_skipPredictorClientUpdate = false;
        m_entity.BaseRoom.AddActiveSyncObject(this);
        if(m_clientState == null)
        {
          m_clientState = new ksTransformState();
        }

        // Client state is seeded from the server state only when the entity isn't already using
        // it, so switching between two predictors keeps the predicted pose.
        if(m_entity.Transform != m_clientState)
        {
          m_clientState.Position = m_serverState.Position;
          m_clientState.Rotation = m_serverState.Rotation;
          m_clientState.Scale = m_serverState.Scale;
          m_entity.Transform = m_clientState;
        }

        // Enabled runs last, once the transform and property maps are ready.
        m_predictor.Enabled();
      }
    }

    // ========================================================================
    // METHOD: ClearNonPredictedControllerProperties
    // ========================================================================
    public void ClearNonPredictedControllerProperties()
    {
      if(m_entity.Properties.ControllerValues == null)
      {
        return;
      }

      // ToList snapshots the matching keys so entries can be removed without changing the
      // dictionary during enumeration; keys the active predictor predicts are kept.
      foreach(uint propertyId in m_entity.Properties.ControllerValues.Keys.Where(propertyId => !m_predictor.IsPredictedProperty(propertyId)).ToList())
      {
        m_entity.Properties.ControllerValues.Remove(propertyId);
      }
    }

    // ========================================================================
    // METHOD: PredictorServerUpdate
    // ========================================================================
    private bool PredictorServerUpdate(bool idle)
    {
      Dictionary<uint, ksMultiType> changedValues = null;
      if(m_propertySync.ChangedValues != null && m_propertySync.ChangedValues.Count > 0)
      {
        // The pending batch is handed off and replaced so each change reaches the predictor once;
        // null is passed when nothing changed.
        changedValues = m_propertySync.ChangedValues;
        m_propertySync.ChangedValues = new Dictionary<uint, ksMultiType>();
      }

      if(m_entity.PlayerController != null && Entity.PlayerController.UseInputPrediction == true)
      {
        m_entity.Properties.UseControllerValues = true;
        m_entity.UseControllerTransform = true;
      }
      // Receives the server transform, the teleport flag and idle; the result decides skipping in
      // UpdateServerState.
      bool result = m_predictor.ServerUpdate(m_serverState, changedValues, m_teleported, idle);
      if(m_entity.PlayerController != null && Entity.PlayerController.UseInputPrediction == true)
      {
        m_entity.Properties.UseControllerValues = false;
        m_entity.UseControllerTransform = false;
        ClearNonPredictedControllerProperties();
      }

      return result;
    }
  }
}
