/*
 * Keeps the property values of one synced object and, while a predictor is set, tracks each
 * predicted property in three extra maps: the latest server value, the predictor's client value
 * and the server values not yet handed to the predictor. Push routes incoming server values,
 * writing unpredicted ones straight through Set and storing predicted ones in the server and
 * changed maps. ServerUpdate passes the pending changes to the predictor, SmoothUpdate and Update
 * copy client values back into the visible map, and Set fires the per-id change handlers only when
 * a value differs.
 */
using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
  // ============================================================================
  // ksEntity or ksPlayer properties:
  // ============================================================================
  internal class PropertySync
  {
    private int m_index = -1;

    /// <summary>
    /// Visible value per property id, created on the first Set and shared with m_propertyMap, so
    /// Properties reads exactly these entries.
    /// </summary>
    private Dictionary<uint, ksMultiType> m_properties;
    private ksEventMap<ksDelegates.PropertyChangeHandler> m_propertyChangeEventMap =
        new ksEventMap<ksDelegates.PropertyChangeHandler>();
    private ksPropertyMap m_propertyMap = new ksPropertyMap(true);
    /// <summary>
    /// Except through the ChangedValues and ClientValues setters, these three maps are created,
    /// cleared and pruned together, so a null m_serverValues stands for all three and their keys
    /// are the predicted ids seen so far.
    /// </summary>
    private Dictionary<uint, ksMultiType> m_changedValues;
    private Dictionary<uint, ksMultiType> m_clientValues;
    private Dictionary<uint, ksMultiType> m_serverValues;
    private ksIPredictor m_predictor;

    // ========================================================================
    // PROPERTY: ChangedValues
    // ========================================================================
    public Dictionary<uint, ksMultiType> ChangedValues
    {
      get { return m_changedValues; }
      // The setter lets a caller take the pending batch and install an empty map, as
      // SyncObject.PredictorServerUpdate does, so each change reaches the predictor once.
      set { m_changedValues = value; }
    }

    // ========================================================================
    // PROPERTY: ClientValues
    // ========================================================================
    public Dictionary<uint, ksMultiType> ClientValues
    {
      get { return m_clientValues; }
      set { m_clientValues = value; }
    }

    // ========================================================================
    // PROPERTY: ServerValues
    // ========================================================================
    public Dictionary<uint, ksMultiType> ServerValues
    {
      get { return m_serverValues; }
    }

    // ========================================================================
    // PROPERTY: Index
    // ========================================================================
    public int Index
    {
      get { return m_index; }
      set { m_index = value; }
    }

    // ========================================================================
    // PROPERTY: Predictor
    // ========================================================================
    public ksIPredictor Predictor
    {
      get { return m_predictor; }
      set
      {
        // Reconciles the maps with the new predictor: ids it predicts gain entries, others lose
        // them, and a null predictor empties all three maps but keeps them allocated.
        m_predictor = value;

        if(value != null)
        {
          if(m_properties != null)
          {
            foreach(KeyValuePair<uint, ksMultiType> kvp in m_properties)
            {
              // if the new predictor is predicting this property, then properties must map
              // into the 3 property containers. set them up here but preserve values if
              // already set:
              if(value.IsPredictedProperty(kvp.Key))
              {
                if(m_serverValues == null)
                {
                  m_clientValues = new Dictionary<uint, ksMultiType>();
                  m_changedValues = new Dictionary<uint, ksMultiType>();
                  m_serverValues = new Dictionary<uint, ksMultiType>();
                }

                // Entries already present are kept, so switching between predictors that both
                // predict an id keeps its server, client and changed values.
                if(!m_serverValues.ContainsKey(kvp.Key))
                {
                  // All three maps receive the same cloned object here, unlike Push, which stores
                  // the incoming value itself.
                  ksMultiType value_clone = kvp.Value.Clone();

                  m_clientValues[kvp.Key] = value_clone;
                  m_changedValues[kvp.Key] = value_clone;
                  m_serverValues[kvp.Key] = value_clone;
                }
              }
              // if the new one is not predicting this property, remove it from the 3 maps:
              else if(m_serverValues != null && m_serverValues.ContainsKey(kvp.Key))
              {
                m_clientValues.Remove(kvp.Key);
                m_changedValues.Remove(kvp.Key);
                m_serverValues.Remove(kvp.Key);
              }
            }
          }
        }
        else if(m_serverValues != null)
        {
          m_clientValues.Clear();
          m_changedValues.Clear();
          m_serverValues.Clear();
        }
      }
    }

    // ========================================================================
    // PROPERTY: OnPropertyChange
    // ========================================================================
    public ksEventMap<ksDelegates.PropertyChangeHandler> OnPropertyChange
    {
      get { return m_propertyChangeEventMap; }
    }

    // ========================================================================
    // PROPERTY: Properties
    // ========================================================================
    public ksPropertyMap Properties
    {
      get { return m_propertyMap; }
    }


    // ========================================================================
    // METHOD: GetPropertyServerValue
    // ========================================================================
    public ksMultiType GetPropertyServerValue(uint propertyId)
    {
      // Falls back to the visible value when no prediction map exists or the id is unpredicted;
      // for such ids Push writes server values straight into Properties, so the result is still
      // the server's.
      ksMultiType property = null;
      if(m_serverValues == null || m_serverValues.TryGetValue(propertyId, out property) == false)
      {
        return Properties[propertyId];
      }

      return property;
    }

    // ========================================================================
    // METHOD: PropertySync constructors
    // ========================================================================
    public PropertySync()
    {
    }

    public PropertySync(object owner)
    {
    }

    // ========================================================================
    // METHOD: CloneWithServerValues
    // ========================================================================
    public PropertySync CloneWithServerValues()
    {
      // The clone has its own event map and no predictor; predicted ids take their server value
      // and the rest keep the visible one. Example: visible 7 and server 5 for a predicted id
      // gives 5 in the clone.
      PropertySync clone = new PropertySync();

      if(m_properties != null)
      {
        Dictionary<uint, ksMultiType> properties = new Dictionary<uint, ksMultiType>();
        foreach(KeyValuePair<uint, ksMultiType> kvp in m_properties)
        {
          ksMultiType serverValue;
          if(m_serverValues != null && m_serverValues.TryGetValue(kvp.Key, out serverValue))
          {
            properties[kvp.Key] = serverValue;
          }
          else
          {
            properties[kvp.Key] = kvp.Value;
          }
        }

        clone.m_properties = properties;
        clone.m_propertyMap.Properties = properties;
      }

      return clone;
    }

    // ========================================================================
    // METHOD: Push
    // ========================================================================
    public bool Push(uint propertyId, ksMultiType property)
    {
      if(m_predictor != null && m_predictor.IsPredictedProperty(propertyId) == true)
      {
        if(m_serverValues == null)
        {
          m_clientValues = new Dictionary<uint, ksMultiType>();
          m_changedValues = new Dictionary<uint, ksMultiType>();
          m_serverValues = new Dictionary<uint, ksMultiType>();
        }

        // Each server value overwrites the server and pending entries, so only the latest per id
        // reaches the next ServerUpdate; pushing 3 then 4 leaves 4 pending.
        m_changedValues[propertyId] = property;
        m_serverValues[propertyId] = property;

        // Only the first server value for an id seeds the client value and the visible map, which
        // gets a Clone rather than the stored object; afterwards the visible value changes through
        // Update.
        if(m_clientValues.ContainsKey(propertyId) == false)
        {
          m_clientValues[propertyId] = property;
          Set(propertyId, property.Clone());
        }

        return true;
      }
      else
      {
        // Unpredicted values go straight to the visible map, firing handlers, and any entries left
        // from an earlier predictor that predicted this id are dropped.
        Set(propertyId, property);

        if(m_serverValues != null && m_serverValues.ContainsKey(propertyId) == true)
        {
          m_clientValues.Remove(propertyId);
          m_changedValues.Remove(propertyId);
          m_serverValues.Remove(propertyId);
        }

        return false;
      }
    }

    // ========================================================================
    // METHOD: ServerUpdate
    // ========================================================================
    public void ServerUpdate()
    {
      // Runs only when a predicted id exists; the pending batch is swapped for an empty map so the
      // predictor sees it once, and null is passed when nothing changed, along with no transform
      // state and false teleport and idle flags.
      if(m_serverValues != null && m_serverValues.Count > 0)
      {
        Dictionary<uint, ksMultiType> changedValues = null;

        if(m_changedValues != null && m_changedValues.Count > 0)
        {
          changedValues = m_changedValues;
          m_changedValues = new Dictionary<uint, ksMultiType>();
        }

        m_predictor.ServerUpdate(null, changedValues, false, false);
      }
    }

    // ========================================================================
    // METHOD: SmoothUpdate
    // ========================================================================
    public void SmoothUpdate()
    {
      if(m_clientValues != null && m_clientValues.Count > 0)
      {
        // The predictor advances the client values without a transform, then Update publishes
        // them.
        m_predictor.ClientUpdate(null, m_clientValues);
        Update();
      }
    }

    // ========================================================================
    // METHOD: Update
    // ========================================================================
    public void Update()
    {
      if(m_serverValues != null)
      {
        // Copies each predicted id's client value through Set, so handlers fire only for ids whose
        // value moved; ids without a client entry are skipped.
        foreach(uint key in m_serverValues.Keys)
        {
          ksMultiType property;
          if(m_clientValues.TryGetValue(key, out property))
          {
            Set(key, property);
          }
        }
      }
    }

    // ========================================================================
    // METHOD: Clear
    // ========================================================================
    public void Clear()
    {
      // Empties values and unregisters every handler but keeps the dictionaries and the predictor,
      // which SyncObject.Destroy clears separately.
      if(m_properties != null)
      {
        m_properties.Clear();
      }

      if(m_serverValues != null)
      {
        m_clientValues.Clear();
        m_changedValues.Clear();
        m_serverValues.Clear();
      }

      m_propertyChangeEventMap.Clear();
    }

    // ========================================================================
    // METHOD: Set
    // ========================================================================
    public void Set(uint propertyId, ksMultiType value)
    {
      ksMultiType oldValue;
      if(m_properties == null)
      {
        // On the very first Set, handlers receive a default-constructed ksMultiType as the old
        // value.
        m_properties = new Dictionary<uint, ksMultiType>();
        m_propertyMap.Properties = m_properties;
        oldValue = new ksMultiType();
      }
      // only set the value if its different than the existing value and the properties do
      // not match:
      else if(m_properties.TryGetValue(propertyId, out oldValue) == true && value.Equals(oldValue))
      {
        return;
      }

      // The value is stored before handlers run, so a handler reading Properties sees the new
      // value.
      m_properties[propertyId] = value;

      // then invoke the delegates:
      foreach(ksDelegates.PropertyChangeHandler handler in m_propertyChangeEventMap.GetHandlers(propertyId))
      {
        // An exception from one handler is reported through ksExceptionHandler and the remaining
        // handlers still run.
        try
        {
          handler(oldValue, value);
        }
        catch(System.Exception e)
        {
          ksExceptionHandler.Handle("Exception caught while calling property change handlers for property with id " +
            propertyId.ToString() + ".", e);
        }
      }
    }
  }
}
