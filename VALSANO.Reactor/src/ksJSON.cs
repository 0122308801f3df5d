/*
 * Implements a mutable JSON node whose kind is held in m_type and whose value lives in matching
 * backing fields: a string, a double, a long, a bool, a list of child nodes or a name-to-node
 * dictionary. Typed properties, constructors and implicit operators convert between nodes and
 * .NET, ks and UnityEngine values, and the typed GetField overloads read object fields through one
 * generic helper. Change notification is chained: when a container gains its first OnModify
 * handler, it subscribes its own InvokeOnModify to each child, so a change deep in the tree
 * re-fires at every listening ancestor. Mutators that change the type or replace storage therefore
 * unsubscribe from the old children first and subscribe to the new ones afterwards. Parsing and
 * printing go to shared JSONParser and JSONPrinter instances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VALSANO.Reactor
{
	public class ksJSON
	{
		#region Literals

		public class Literals
		{
			public const string NULL = "null";
			public const string TRUE = "true";
			public const string FALSE = "false";
			public const string INFINITY = "Infinity";
			public const string NEG_INFINITY = "NegInfinity";
			public const string NAN = "NaN";
		}

		#endregion

		#region Types

		/// <summary>
		/// NULL is the first member, so default(Types) is NULL, and a node built with the
		/// parameterless constructor starts as JSON null.
		/// </summary>
		public enum Types : int
		{
			NULL,
			STRING,
			FLOAT,
			INT,
			BOOL,
			OBJECT,
			ARRAY
		}

		#endregion

		#region Basic

		private Types m_type;
		/// <summary>
		/// Container storage is created lazily and is not cleared when the type changes to another
		/// kind, so switching back through Type finds the earlier contents.
		/// </summary>
		private List<ksJSON> m_list;
		/// <summary>
		/// Wrappers built once by the Array and Fields getters around the list and dictionary that
		/// exist at that moment.
		/// </summary>
		private ksConstList<ksJSON> m_constList;
		private Dictionary<string, ksJSON> m_fields;
		private ksConstMap<string, ksJSON> m_constFields;

		public event ModifyHandler OnModify
		{
			add
			{
				// The first handler on a container subscribes InvokeOnModify to each child. Each
				// child now has a handler, so it does the same for its own children, and the whole
				// subtree ends up chained to this node.
				if (IsContainer && (m_modifyHandlers == null || m_modifyHandlers.Count == 0))
					foreach (ksJSON p in Children())
						p.OnModify += InvokeOnModify;

				if (m_modifyHandlers == null)
					m_modifyHandlers = new List<ModifyHandler>();
				m_modifyHandlers.Add(value);
			}
			remove
			{
				// Unsubscribes from the children only when the removed handler was present and was
				// the last one, mirroring the add path. Duplicate handlers are allowed, and each
				// Remove drops one occurrence.
				if (m_modifyHandlers != null && m_modifyHandlers.Remove(value) && IsContainer && m_modifyHandlers.Count == 0)
					foreach (ksJSON p in Children())
						p.OnModify -= InvokeOnModify;
			}
		}

		public bool IsNull
		{
			get { return m_type == Types.NULL; }
		}

		public bool IsString
		{
			get { return m_type == Types.STRING; }
		}

		public bool IsFloat
		{
			get { return m_type == Types.FLOAT; }
		}

		public bool IsInt
		{
			get { return m_type == Types.INT; }
		}

		public bool IsBool
		{
			get { return m_type == Types.BOOL; }
		}

		public bool IsArray
		{
			get { return m_type == Types.ARRAY; }
		}

		public bool IsObject
		{
			get { return m_type == Types.OBJECT; }
		}

		public bool IsNumber
		{
			get { return m_type == Types.FLOAT || m_type == Types.INT; }
		}

		public bool IsContainer
		{
			get { return m_type == Types.ARRAY || m_type == Types.OBJECT; }
		}

		public Types Type
		{
			get { return m_type; }
			set
			{
				if (m_type != value)
				{
					// Must run while the old type is still set: once m_type changes, IsContainer
					// may be false and the children could no longer be unsubscribed.
					RemoveModifyHandlerFromChildren();

					m_type = value;
					switch (value)
					{
						case Types.OBJECT:
                            // Existing storage is kept and its children are re-chained, rather
                            // than starting a new empty container. Scalar backing fields likewise
                            // keep their old values when Type switches to a scalar kind.
                            if (m_fields == null)
								m_fields = new Dictionary<string, ksJSON>();
							else
							{
								AddModifyHandlerToChildren();
							}
							break;
						case Types.ARRAY:
							if (m_list == null)
								m_list = new List<ksJSON>();
							else
							{
								AddModifyHandlerToChildren();
							}
							break;
					}

					InvokeOnModify();
				}
			}
		}

		/// <summary>
		/// Scalars report 0, so the Count check in Equals passes for any two scalar nodes.
		/// </summary>
		public int Count
		{
			get
			{
                if (IsObject) return m_fields.Count;
                if (IsArray) return m_list.Count;
				return 0;
			}
		}

		public ksConstList<ksJSON> Array
		{
			get 
			{
				// Creates the list when needed, even if this node is not an array, and leaves Type
				// unchanged.
				if(m_constList == null)
				{
					if(m_list == null)
						m_list = new List<ksJSON>();
					m_constList = new ksConstList<ksJSON>(m_list);
				}
				return m_constList;
			}
		}


		public ksConstMap<string,ksJSON> Fields
		{
			get
			{
				if(m_constFields == null)
				{
					if(m_fields == null)
						m_fields = new Dictionary<string, ksJSON>();
					m_constFields = new ksConstMap<string, ksJSON>(m_fields);
				}
				return m_constFields;
			}
		}

		public ksJSON this[int index]
		{
			get
			{
				if(!IsArray)
					throw new Exception("JSON is not an array");
				return m_list[index];
			}
			set
			{
				// The index must already exist in m_list. Otherwise the List indexer throws
				// ArgumentOutOfRangeException, which includes the case where the list was only
				// just created empty.
				if (m_list == null)
					m_list = new List<ksJSON>();

				// The old element is unsubscribed before it is overwritten, because afterwards it
				// can no longer be reached.
				if(IsArray && m_modifyHandlers != null && m_modifyHandlers.Count > 0)
					m_list[index].OnModify -= InvokeOnModify;

                // A null value is stored as a new NULL node.
                m_list[index] = value == null ? new ksJSON() : value;


                // On a non-array, the Type change subscribes every list item, the new one
                // included, and fires once. On a listening array, only the new element is chained,
                // followed by one notification.
                if (!IsArray)
					Type = Types.ARRAY;
                else if (m_modifyHandlers != null && m_modifyHandlers.Count > 0)
                {
                    m_list[index].OnModify += InvokeOnModify;

                    InvokeOnModify();
                }

                    
			}
		}

		public ksJSON this[string name]
		{
			get { return GetField(name); }
			set { SetField(name, value); }
		}

		#endregion
	
		#region Construction

		public ksJSON()
		{
		}

		public ksJSON(Types type)
		{
			m_type = type;
			switch (type)
			{
				case Types.OBJECT:
                    m_fields = new Dictionary<string, ksJSON>();
					break;
				case Types.ARRAY:
					m_list = new List<ksJSON>();
					break;
			}
		}

		#endregion

		#region Operators

		#region String

		private string m_string;

		public string String
		{
			get
			{
				// Numbers and bools use default .NET string conversion, so a BOOL gives "True" or
				// "False" rather than JSON literals. Containers come back as pretty-printed JSON
				// text.
				switch (m_type)
				{
					case Types.NULL: return null;
					case Types.FLOAT: return "" + m_double;
					case Types.INT: return "" + m_long;
					case Types.BOOL: return "" + m_bool;
					case Types.STRING: return m_string;
					default: return Print(true);
				}
			}
			set
			{
				RemoveModifyHandlerFromChildren();

				m_string = value;
				// Assigning null makes the node JSON null rather than an empty string.
				m_type = value == null ? Types.NULL : Types.STRING;
				InvokeOnModify();
			}
		}

		public ksJSON(string value)
		{
			String = value;
		}
		
		public static implicit operator ksJSON(string value)
		{
			return new ksJSON(value);
		}
		
		public static implicit operator string(ksJSON json)
		{
			return json == null ? null : json.String;
		}

		public bool GetField(string name, ref string field)
		{
			return GetField<string>(name, ref field, json => json.String);
		}

		#endregion

		#region Double

		private double m_double;

		public double Double
		{
			// Reads an INT as a double. Other non-FLOAT types return the stored m_double, which is
			// 0 unless it was set earlier.
			get { return IsInt ? m_long : m_double; }
			set
			{
				RemoveModifyHandlerFromChildren();

				m_double = value;
				m_type = Types.FLOAT;
				InvokeOnModify();
			}
		}

		public ksJSON(double value)
		{
			Double = value;
		}

		public static implicit operator ksJSON(double value)
		{
			return new ksJSON(value);
		}

		public static implicit operator double(ksJSON json)
		{
			return json == null ? 0 : json.Double;
		}

		public bool GetField(string name, ref double field)
		{
			return GetField<double>(name, ref field, json => json.Double);
		}

		#endregion

		#region Long

		private long m_long;

		public long Long
		{
			// A FLOAT is truncated toward zero: 2.9 gives 2, and -2.9 gives -2.
			get { return IsFloat ? (long)m_double : m_long; }
			set
			{
				RemoveModifyHandlerFromChildren();

				m_long = value;
				m_type = Types.INT;
				InvokeOnModify();
			}
		}

		public ksJSON(long value)
		{
			Long = value;
		}

		public static implicit operator ksJSON(long value)
		{
			return new ksJSON(value);
		}

		public static implicit operator long(ksJSON json)
		{
			return json == null ? 0 : json.Long;
		}

		public bool GetField(string name, ref long field)
		{
			return GetField<long>(name, ref field, json => json.Long);
		}

		#endregion

		#region Bool

		private bool m_bool;

		public bool Bool
		{
			// Returns the stored flag whatever the type, so a number or string node reads as the
			// last bool it held, which is false by default.
			get { return m_bool; }
			set
			{
				RemoveModifyHandlerFromChildren();

				m_bool = value;
				m_type = Types.BOOL;
				InvokeOnModify();
			}
		}

		public ksJSON(bool value)
		{
			Bool = value;
		}

		public static implicit operator ksJSON(bool value)
		{
			return new ksJSON(value);
		}

		public static implicit operator bool(ksJSON json)
		{
			return json != null && json.Bool;
		}

		public bool GetField(string name, ref bool field)
		{
			return GetField<bool>(name, ref field, json => json.Bool);
		}

		#endregion

		#region Int / UInt

		public int Int
		{
			// Both paths are narrowing casts: a FLOAT of 7.8 gives 7, and an INT outside the int
			// range does not keep its value.
			get { return IsFloat ? (int)m_double : (int)m_long; }
			set { Long = value; }
		}

		public ksJSON(int value)
		{
			Int = value;
		}

		public static implicit operator ksJSON(int value)
		{
			return new ksJSON(value);
		}

		public static implicit operator int(ksJSON json)
		{
			return json == null ? 0 : json.Int;
		}

		public bool GetField(string name, ref int field)
		{
			return GetField<int>(name, ref field, json => json.Int);
		}

		public uint UInt
		{
			get { return IsFloat ? (uint)m_double : (uint)m_long; }
			// Stored as a long, so uint.MaxValue stays 4294967295 instead of becoming negative.
			set { Long = (long)value; }
		}

		public ksJSON(uint value)
		{
			UInt = value;
		}

		public static implicit operator ksJSON(uint value)
		{
			return new ksJSON(value);
		}

		public static implicit operator uint(ksJSON json)
		{
			return json == null ? 0 : json.UInt;
		}

		public bool GetField(string name, ref uint field)
		{
			return GetField<uint>(name, ref field, json => json.UInt);
		}

		#endregion

		#region Float

		public float Float
		{
			// An INT goes through a cast to float, so large longs can lose precision.
			get { return (float)(IsInt ? m_long : m_double); }
			set
			{
				RemoveModifyHandlerFromChildren();

				// Widened into m_double and typed FLOAT, exactly as the Double setter does.
				m_double = value;
				m_type = Types.FLOAT;
				InvokeOnModify();
			}
		}

		public ksJSON(float value)
		{
			Float = value;
		}

		public static implicit operator ksJSON(float value)
		{
			return new ksJSON(value);
		}

		public static implicit operator float(ksJSON json)
		{
			return json == null ? 0 : json.Float;
		}

		public bool GetField(string name, ref float field)
		{
			return GetField<float>(name, ref field, json => json.Float);
		}

		#endregion

		#region Vector2

		public ksVector2 Vector2
		{
			get
			{
				ksVector2 result = ksVector2.Zero;
				if (IsArray)
				{
					// Copies at most the first two elements through ksJSON's implicit conversions.
					// Missing elements stay zero, extra ones are ignored, and a non-array gives
					// Zero. For example, [5] yields X = 5 and Y = 0.
					int count = Math.Min(m_list.Count, 2);
					for (int i = 0; i < count; ++i)
						result[i] = m_list[i];
				}
				return result;
			}
			set
			{
				// Old children are unsubscribed before m_list is replaced by a fresh list. The new
				// elements are then chained and one notification fires.
				RemoveModifyHandlerFromChildren();

				m_type = Types.ARRAY;
                m_list = new List<ksJSON>();
                m_list.Add(value.X);
                m_list.Add(value.Y);
                m_constList = null;

				AddModifyHandlerToChildren();
				InvokeOnModify();
			}
		}

		public ksJSON(ksVector2 value)
		{
			Vector2 = value;
		}

		public static implicit operator ksJSON(ksVector2 value)
		{
			return new ksJSON(value);
		}

		public static implicit operator ksVector2(ksJSON json)
		{
			return json == null ? ksVector2.Zero : json.Vector2;
		}

		public bool GetField(string name, ref ksVector2 field)
		{
			return GetField<ksVector2>(name, ref field, json => json.Vector2);
		}

		#endregion

		#region Vector3

		public ksVector3 Vector3
		{
			get
			{
				ksVector3 result = ksVector3.Zero;
				if (IsArray)
				{
					int count = Math.Min(m_list.Count, 3);
					for (int i = 0; i < count; ++i)
						result[i] = m_list[i];
				}
				return result;
			}
			set
			{
				RemoveModifyHandlerFromChildren();

				m_type = Types.ARRAY;
                m_list = new List<ksJSON>();
                m_list.Add(value.X);
                m_list.Add(value.Y);
                m_list.Add(value.Z);
                m_constList = null;

				AddModifyHandlerToChildren();
				InvokeOnModify();
			}
		}

		public ksJSON(ksVector3 value)
		{
			Vector3 = value;
		}

		public static implicit operator ksJSON(ksVector3 value)
		{
			return new ksJSON(value);
		}

		public static implicit operator ksVector3(ksJSON json)
		{
			return json == null ? ksVector3.Zero : json.Vector3;
		}

		public bool GetField(string name, ref ksVector3 field)
		{
			return GetField<ksVector3>(name, ref field, json => json.Vector3);
		}

		#endregion

		#region Quaternion

		public ksQuaternion Quaternion
		{
			get
			{
				// Starts from Identity, so a short array keeps Identity's values for the
				// components it lacks.
				ksQuaternion result = ksQuaternion.Identity;
				if (IsArray)
				{
					int count = Math.Min(m_list.Count, 4);
					for (int i = 0; i < count; ++i)
						result[i] = m_list[i];
				}
				return result;
			}
			set
			{
				RemoveModifyHandlerFromChildren();

				m_type = Types.ARRAY;
                m_list = new List<ksJSON>();
                m_list.Add(value.X);
                m_list.Add(value.Y);
                m_list.Add(value.Z);
                m_list.Add(value.W);
                m_constList = null;

				AddModifyHandlerToChildren();
				InvokeOnModify();
			}
		}

		public ksJSON(ksQuaternion value)
		{
			Quaternion = value;
		}

		public static implicit operator ksJSON(ksQuaternion value)
		{
			return new ksJSON(value);
		}

		public static implicit operator ksQuaternion(ksJSON json)
		{
			return json == null ? ksQuaternion.Identity : json.Quaternion;
		}

		public bool GetField(string name, ref ksQuaternion field)
		{
			return GetField<ksQuaternion>(name, ref field, json => json.Quaternion);
		}

		#endregion

		#region Color

		public ksColor Color
		{
			get
			{
				// Starts from ksColor.Zero, so a three-element array leaves A as it is in Zero.
				ksColor result = ksColor.Zero;
				if (IsArray)
				{
					int count = Math.Min(m_list.Count, 4);
					for (int i = 0; i < count; ++i)
						result[i] = m_list[i];
				}
				return result;
			}
			set
			{
				RemoveModifyHandlerFromChildren();

				m_type = Types.ARRAY;
                m_list = new List<ksJSON>();
                m_list.Add(value.R);
                m_list.Add(value.G);
                m_list.Add(value.B);
                m_list.Add(value.A);
                m_constList = null;

				AddModifyHandlerToChildren();
				InvokeOnModify();
			}
		}

		public ksJSON(ksColor value)
		{
			Color = value;
		}

		public static implicit operator ksJSON(ksColor value)
		{
			return new ksJSON(value);
		}

		public static implicit operator ksColor(ksJSON json)
		{
			return json == null ? ksColor.Zero : json.Color;
		}

		public bool GetField(string name, ref ksColor field)
		{
			return GetField<ksColor>(name, ref field, json => json.Color);
		}

		#endregion

		#region UnityEngine

		#region UnityEngine.Vector2
		/// <summary>
		/// The conversion goes through the ks type, so the node becomes the same numeric array. The
		/// reverse operators give Zero or Identity for a null reference.
		/// </summary>
		public static implicit operator ksJSON(Vector2 value)
		{
			return new ksJSON((ksVector2)value);
		}

		public static implicit operator Vector2(ksJSON json)
		{
			return json == null ? ksVector2.Zero : json.Vector2;
		}
		#endregion

		#region UnityEngine.Vector3
		public static implicit operator ksJSON(Vector3 value)
		{
			return new ksJSON((ksVector3)value);
		}

		public static implicit operator Vector3(ksJSON json)
		{
			return json == null ? ksVector3.Zero : json.Vector3;
		}
		#endregion

		#region UnityEngine.Quaternion
		public static implicit operator ksJSON(Quaternion value)
		{
			return new ksJSON((ksQuaternion)value);
		}

		public static implicit operator Quaternion(ksJSON json)
		{
			return json == null ? ksQuaternion.Identity : json.Quaternion;
		}
		#endregion

		#region UnityEngine.Color
		public static implicit operator ksJSON(Color value)
		{
			return new ksJSON((ksColor)value);
		}

		public static implicit operator Color(ksJSON json)
		{
			return json == null ? ksColor.Zero : json.Color;
		}
		#endregion

		#endregion

		#endregion Operators

		#region Array

		public void Add(ksJSON value)
		{
			// A null value is appended as a NULL node.
			if (value == null)
				value = new ksJSON();

			if(m_list == null)
				m_list = new List<ksJSON>();
				
			m_list.Add(value);

			// On a non-array, any items already in m_list stay ahead of the new one, and the Type
			// change chains them all and notifies.
			if (!IsArray)
				Type = Types.ARRAY;
            else if (m_modifyHandlers != null && m_modifyHandlers.Count > 0)
            {
                value.OnModify += InvokeOnModify;
                InvokeOnModify();
            }
		}

		public bool Remove(ksJSON value)
		{
			if (m_list == null)
			{
				// With no list there is nothing to remove, but the node still becomes an empty
				// array.
				Type = Types.ARRAY;
				return false;
			}

			if (value == null)
				value = new ksJSON();

			for (int i = 0; i < m_list.Count; ++i)
			{
				// The match is made by structural Equals, not by reference, so the first element
				// with equal content is removed. A null argument matches the first NULL element.
				if (m_list[i].Equals(value))
				{
					var element = m_list[i];
					m_list.RemoveAt(i);

					if (!IsArray)
						Type = Types.ARRAY;
                    else if (m_modifyHandlers != null && m_modifyHandlers.Count > 0)
                    {
                        element.OnModify -= InvokeOnModify;
                        InvokeOnModify();
                    }

                    return true;
				}
			}

			// The node becomes an array even when nothing matched.
			Type = Types.ARRAY;
			return false;
		}

		public void RemoveAt(int index)
		{
			if (m_list == null)
				m_list = new List<ksJSON>();
			
			// The index must be in range, or List.RemoveAt throws. The element is unsubscribed
			// first, while it can still be read.
			if(IsArray && m_modifyHandlers != null && m_modifyHandlers.Count > 0)
				m_list[index].OnModify -= InvokeOnModify;

			m_list.RemoveAt(index);

			if (!IsArray)
				Type = Types.ARRAY;
            else
                InvokeOnModify();
		}

		#endregion Array

		#region Object

		public void SetField(string name, ksJSON value)
		{
			if (value == null)
				value = new ksJSON();

			if (m_fields == null)
				m_fields = new Dictionary<string, ksJSON>();

            // On a listening object, the replaced field is unsubscribed and the new value is
            // subscribed before it is stored. On a non-object, the Type change below chains every
            // field, the new one included.
            if (IsObject && m_modifyHandlers != null && m_modifyHandlers.Count > 0)
            {
                ksJSON prevField;
                if (m_fields.TryGetValue(name, out prevField))
                    prevField.OnModify -= InvokeOnModify;

                value.OnModify += InvokeOnModify;
            }

            m_fields[name] = value;

			// Notifies on every call, even when the stored value is equal to the old one.
			if (IsObject)
				InvokeOnModify();
			else
				Type = Types.OBJECT;
		}

		public ksJSON GetField(string name)
		{
			// This strict form throws when the node is not an object or the name is missing. The
			// overloads below return a default or false instead.
			if (!IsObject)
				throw new Exception("JSON is not an object");

            ksJSON result;
            if (!m_fields.TryGetValue(name, out result))
				throw new KeyNotFoundException("Field " + name + " is not in the JSON object");
            return result;
		}

		/// <param name="defaultValue"> The default value if the value doesn't exist </param>
		public ksJSON GetField(string name, ksJSON defaultValue)
		{
			ksJSON result;
            return IsObject && m_fields.TryGetValue(name, out result) ? result : defaultValue;
		}

		public bool GetField(string name, ref ksJSON field)
		{
			return GetField<ksJSON>(name, ref field, json => json);
		}

		private delegate T Getter<T>(ksJSON json);

		/// <summary>
		/// Shared by the typed overloads. The field is written only when the name exists, so a
		/// missing field leaves the caller's value untouched and returns false. Conversion follows
		/// the typed property; for example, an INT field read through the float overload gives a
		/// float.
		/// </summary>
		private bool GetField<T>(string name, ref T field, Getter<T> getter)
		{
			ksJSON value;
			if (IsObject && m_fields.TryGetValue(name, out value))
			{
				field = getter(value);
				return true;
			}
			return false;
		}

        public bool RemoveField(string name)
		{
            if (m_fields == null) m_fields = new Dictionary<string, ksJSON>();

            if (IsObject && m_modifyHandlers != null && m_modifyHandlers.Count > 0)
            {
                ksJSON prevElement;
                // With listeners, a missing name returns false before anything changes.
                if (!m_fields.TryGetValue(name, out prevElement))
                    return false;

                prevElement.OnModify -= InvokeOnModify;
            }

            // The removal runs against m_fields even on a non-object, so the result can be true
            // there. The node then becomes OBJECT and notifies whether or not anything was
            // removed.
            bool result = m_fields.Remove(name);

			if(!IsObject)
				Type = Types.OBJECT;
			else if(result)
				InvokeOnModify();

            return result;
		}

		public bool HasField(string name)
		{
			return IsObject && m_fields.ContainsKey(name);
		}

		public bool HasFields(params string[] names)
		{
			// An object with an empty names list gives true.
			if (!IsObject)
				return false;

			foreach (string name in names)
				if (!m_fields.ContainsKey(name))
					return false;

			return true;
		}

		#endregion Object

		#region Clear

		public void Clear()
		{
			// Children must be unsubscribed before clearing, because afterwards they are no longer
			// reachable. Storage is emptied but kept for reuse.
			RemoveModifyHandlerFromChildren();

            if (m_list != null) m_list.Clear();
			if (m_fields != null) m_fields.Clear();

			m_string = null;
			m_double = 0;
			m_long = 0;
			m_bool = false;
			m_type = Types.NULL;

			InvokeOnModify();
		}

		#endregion Clear

		#region Print

		/// <summary>
		/// Single shared instances used by every node.
		/// </summary>
		private static JSONParser m_parser = JSONParser.Instance;
		private static JSONPrinter m_printer = JSONPrinter.Instance;
		
		public override string ToString()
		{
			// Null for a NULL node, and pretty JSON text for containers.
			return String;
		}

		public static ksJSON Parse(string str)
		{
			return m_parser.Parse(str);
		}

		public string Print(bool pretty = false, bool allowNaN = true)
		{
			return m_printer.Print(this, pretty, allowNaN);
		}

		#endregion Print

		#region Traverse

		public delegate void ModifyHandler(ksJSON json);
		/// <summary>
		/// Null until the first subscription through OnModify.
		/// </summary>
		private List<ModifyHandler> m_modifyHandlers;
		
		public IEnumerable<ksJSON> Children()
		{
			// Lazy enumeration: arrays in list order, objects in dictionary enumeration order, and
			// nothing for scalars.
			if(!IsContainer)
				yield break;

			if (IsArray)
				foreach (var c in m_list)
					yield return c;
			else
				foreach (var c in m_fields)
					yield return c.Value;
		}

		public IEnumerable<ksJSON> Descendants()
		{
			// Depth-first, with each child yielded before its own descendants. For {"a":[1,2]} the
			// order is [1,2], then 1, then 2.
			if(!IsContainer)
				yield break;

			// The set uses reference identity because ksJSON does not override Equals(object), so
			// structurally equal but distinct nodes are kept apart.
			HashSet<ksJSON> parents = new HashSet<ksJSON>();
			
			foreach(ksJSON descendant in Descendants(parents))
				yield return descendant;
		}

		private IEnumerable<ksJSON> Descendants(HashSet<ksJSON> parents)
		{
			// parents holds only the nodes on the current path. Finding this node already there
			// means a cycle, which is logged and that branch is cut. A node shared by two sibling
			// branches is yielded once per branch, since it is removed from the set on the way
			// back.
			if(!parents.Add(this))
			{
				ksLog.Warning(this, "Circular reference detected.");
				yield break;
			}

			// Only reached for containers, so anything that is not ARRAY is an OBJECT with
			// m_fields present.
			if (m_type == Types.ARRAY)
			{
				foreach(ksJSON element in m_list)
				{
					yield return element;

					if(element.IsContainer)
						foreach(ksJSON descendant in element.Descendants(parents))
							yield return descendant;
				}
			}
			else
			{
				foreach (var field in m_fields)
				{
					yield return field.Value;

					if(field.Value.IsContainer)
						foreach(ksJSON descendant in field.Value.Descendants(parents))
							yield return descendant;
				}
			}

			parents.Remove(this);
		}

		public bool Equals(ksJSON other)
		{
			// Structural comparison: the types and Counts must match first. Arrays are then
			// compared element by element, objects key by key with order ignored, and scalars by
			// value.
			if(other == null || m_type != other.m_type || Count != other.Count)
				return false;

			if (m_type == Types.ARRAY)
			{
				for(int i = 0; i < m_list.Count; ++i)
					if(!m_list[i].Equals(other.m_list[i]))
					   return false;
			}
			else if(m_type == Types.OBJECT)
			{
				foreach(var pair in m_fields)
					if(!other.HasField(pair.Key) || !pair.Value.Equals(other[pair.Key]))
						return false;
			}
			else
			{
				switch(m_type)
				{
					// Unlike ==, this treats NaN as equal to NaN.
					case Types.FLOAT: return m_double == other.Double || (double.IsNaN(m_double) && double.IsNaN(other.Double));
					case Types.INT: return m_long == other.Long;
					case Types.BOOL: return m_bool == other.Bool;
					case Types.STRING: return m_string == other.String;
				}
			}

			return true;
		}

        /// <summary>
        /// The parameter is ignored, and handlers receive this node, so an ancestor's listener is
        /// given the ancestor, not the child that changed. The signature matches ModifyHandler so
        /// the method can be subscribed to children. Handlers must not add or remove OnModify
        /// handlers on this node while it runs, because that would change the list being
        /// enumerated.
        /// </summary>
        private void InvokeOnModify(ksJSON json = null)
		{
			if (m_modifyHandlers != null)
				foreach (ModifyHandler handler in m_modifyHandlers)
					handler(this);
		}
		
		private void AddModifyHandlerToChildren()
		{
			// Acts only on a container that has listeners, so a node without listeners keeps no
			// subscriptions on its children.
			if (IsContainer && m_modifyHandlers != null && m_modifyHandlers.Count > 0)
				foreach(ksJSON p in Children())
					p.OnModify += InvokeOnModify;
		}
		
		private void RemoveModifyHandlerFromChildren()
		{
			if (IsContainer && m_modifyHandlers != null && m_modifyHandlers.Count > 0)
				foreach(ksJSON p in Children())
					p.OnModify -= InvokeOnModify;
		}
		
		#endregion Traverse
	}
}
