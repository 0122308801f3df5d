/*
 * Stores entity properties as ksMultiType values keyed by a uint id, creating the dictionary on
 * first write. Each stored value gets an OnSet callback bound to its id, so changing a value in
 * place or assigning through the indexer raises the map's OnSet notification. In controller-values
 * mode the indexer reads and writes a separate overlay dictionary and raises nothing. Contains,
 * Get and enumeration still see only the main properties.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace VALSANO.Reactor
{
	/// <summary>
	/// A dictionary containing property-value data. Behaves similar to a C# dictionary.
	/// </summary>
	public class ksPropertyMap : IEnumerable<KeyValuePair<uint, ksMultiType>>
	{
		#region Delegates
		internal delegate void OnSetHandler(uint propertyId, ksMultiType value);
		#endregion

		#region Properties
		internal OnSetHandler OnSet
		{
			get { return m_onSet; }
			set { m_onSet = value; }
		}
		#endregion

		#region Fields
		private OnSetHandler m_onSet;
		bool m_readOnly;
		bool m_useControllerValues;
		#endregion

		#region Constructors
		internal ksPropertyMap(bool readOnly = false)
		{
			m_readOnly = readOnly;
		}
		#endregion

		#region Properties
		internal bool ReadOnly
		{
			get { return m_readOnly; }
			set { m_readOnly = value; }
		}

		internal bool UseControllerValues
		{
			get { return m_useControllerValues; }
			set 
			{
				// Enabling the mode creates the overlay on first use. Disabling it keeps the
				// overlay's contents, so they reappear if the mode is turned back on.
				if (value == m_useControllerValues)
					return;

				m_useControllerValues = value;
				
				if (value && m_controllerValues == null)
				{
					m_controllerValues = new Dictionary<uint, ksMultiType>();
				}
			}
		}

		internal Dictionary<uint, ksMultiType> ControllerValues
		{
			get { return m_controllerValues; }
		}

		internal Dictionary<uint, ksMultiType> Properties
        {
			get { return m_properties; }
			set { m_properties = value; }
        }
		#endregion

		#region Private/Protected Variables
		Dictionary<uint, ksMultiType> m_controllerValues;
		private Dictionary<uint, ksMultiType> m_properties;
		#endregion

		#region Public Methods
		public ksMultiType this[uint propertyId]
		{
			get
			{
				ksMultiType value = null;

				// Overlay values take priority; an id missing from the overlay falls through to
				// the main dictionary.
				if (m_useControllerValues && m_controllerValues.TryGetValue(propertyId, out value))
					return value;

				// A missing id returns a new, detached value whose callback adds it to the map on
				// its first set. Reading therefore never returns null and never creates the key by
				// itself.
				if (m_properties == null ||  m_properties.TryGetValue(propertyId, out value) == false)
				{
					value = new ksMultiType();
					value.OnSet = CreateSetCallback(propertyId);

					return value;
				}

				return value;
			}
			set
			{
				if (m_useControllerValues)
				{
					// Overlay writes skip the read-only check, the null replacement and the OnSet
					// notification.
					m_controllerValues[propertyId] = value;
					return;
				}

				if (m_readOnly == false)
				{
					// A null value is stored as an empty ksMultiType so that Set can attach its
					// callback.
					if (value == null)
						value = new ksMultiType();

					Set(propertyId, value);
					OnSetProperty(propertyId, value);
				}
				else
					ksLog.Warning(this, "Cannot set property " + propertyId + ". You cannot set properties on the client. Only the server can set properties.");
			}
		}

		public bool Contains(uint propertyId)
		{
			return m_properties != null && m_properties.ContainsKey(propertyId);
		}

		public IEnumerator<KeyValuePair<uint, ksMultiType>> GetEnumerator()
		{
			if (m_properties == null)
				return Enumerable.Empty<KeyValuePair<uint, ksMultiType>>().GetEnumerator();
				
			return m_properties.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
        {
			return GetEnumerator();
        }
        #endregion

        #region Private/Protected Methods
        internal ksMultiType Get(uint propertyId)
        {
			if (m_properties != null && m_properties.TryGetValue(propertyId, out var multiType))
				return multiType;

			return null;
        }

		internal void Set(uint propertyId, ksMultiType value)
		{
			if (m_properties == null)
				m_properties = new Dictionary<uint, ksMultiType>();

			// The replaced value loses its callback, so later changes to it no longer reach this
			// map.
			if (m_properties.ContainsKey(propertyId))
				m_properties[propertyId].OnSet = null;

			value.OnSet = CreateSetCallback(propertyId);

			m_properties[propertyId] = value;
		}

		private ksMultiType.OnSetHandler CreateSetCallback(uint propertyId)
        {
			return delegate (ksMultiType multiType)
			{
				// Returns false when the map is read-only, the opposite of the true returned below
				// to let the set go through.
				if (m_readOnly)
					return false;

				if (m_properties == null)
				{
					m_properties = new Dictionary<uint, ksMultiType>();
					m_properties[propertyId] = multiType;
				}
				else
                {
					// If a different object already holds the id, the change is accepted without
					// storing or notifying. For example, reading missing id 5, then assigning
					// another value to id 5 through the indexer, leaves the first object outside
					// the map.
					if (m_properties.TryGetValue(propertyId, out ksMultiType origMultiType) == false)
					{
						// multitype wasn't set at all, so set it
						m_properties[propertyId] = multiType;
					}
					else if (origMultiType != multiType)
                    {
						// trying to set an existing multitype
						return true;
                    }
                }

				OnSetProperty(propertyId, multiType);

				// allow the set to go through
				return true;
			};
		}

		private void OnSetProperty(uint propertyId, ksMultiType value)
        {
			if (OnSet != null)
				OnSet(propertyId, value);
        }
        #endregion
    }
}
