/*
 * Holds one value or one array as a Types tag, a raw byte buffer and an element count, and
 * converts that data to whatever type a caller asks for. Typed setters pass a per-type writer to
 * Set or SetArray, which build a fresh buffer and then let the OnSet callback veto the change.
 * Typed getters pass a per-type reader that switches on the stored tag and advances a shared
 * index, counted in bytes or, for bools, in bits. Vectors, rotations and colours become float
 * arrays, and JSON and the Unity serializer copy the three fields out and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using System.Runtime.InteropServices;

namespace VALSANO.Reactor
{
    /// <summary>
    /// A KSMultiType is a wrapper class around byte[] data that can be cast to/from native types, including arrays of any native types.  It can also be treated as an arithmetic type (although in limited fashion).
    /// </summary>
    [Serializable]
    public class ksMultiType : ISerializationCallbackReceiver
    {
        /// <summary>
        /// Callback run by Set and SetArray after the new type, length and bytes are in place.
        /// Returning false makes them restore the previous three fields, so a handler can inspect
        /// this instance and reject the value.
        /// </summary>
        internal delegate bool OnSetHandler(ksMultiType multiType);
        internal OnSetHandler OnSet { get => m_onSet; set => m_onSet = value; }
        /// <summary>
        /// Channel name for warnings logged from the static FromJSON, where there is no instance to
        /// pass to the logger.
        /// </summary>
        static readonly string LOG_CHANNEL = typeof(ksMultiType).ToString();

        /// <summary>
        /// Bit added to a base type code to mark its array form. For example, FLOAT 0x01 | 0x08
        /// gives FLOAT_ARRAY 0x09. Base codes run from 0x00 to 0x07, so the flag never overlaps
        /// them.
        /// </summary>
        const int ARRAY_FLAG = 0x8;
        /// <summary>
        /// These numeric values are also the bytes written to JSON and to the Unity serialized
        /// form, so renumbering them changes both stored formats.
        /// </summary>
        public enum Types : byte { INT = 0x00, FLOAT = 0x01, STRING = 0x02, BOOL = 0x03, UINT = 0x04, BYTE = 0x05, LONG = 0x06, OBJECT = 0x07,
            INT_ARRAY = ARRAY_FLAG | INT, FLOAT_ARRAY = ARRAY_FLAG | FLOAT, STRING_ARRAY = ARRAY_FLAG | STRING, BOOL_ARRAY = ARRAY_FLAG | BOOL, 
            UINT_ARRAY = ARRAY_FLAG | UINT, BYTE_ARRAY = ARRAY_FLAG | BYTE, LONG_ARRAY = ARRAY_FLAG | LONG, OBJECT_ARRAY = ARRAY_FLAG | OBJECT, UNDEFINED = 0xff};

        private OnSetHandler m_onSet;

        /// <summary>
        /// Created on first access, because both the UnityExtender field initializer and the static
        /// constructor write to it. It maps a runtime type to a delegate that stores a boxed value
        /// of that type into an instance.
        /// </summary>
        internal static Dictionary<Type, Initializer> Initialize { get => m_initializers ?? (m_initializers = new Dictionary<Type, Initializer>()); }
        /// <summary>
        /// Same pattern for reading: maps a runtime type to a delegate that returns this instance's
        /// data converted to that type, boxed.
        /// </summary>
        internal static Dictionary<Type, Converter> Convert { get => m_converters ?? (m_converters = new Dictionary<Type, Converter>()); }
        /// <summary>
        /// Constructing the extender registers the Unity vector, quaternion and colour entries in
        /// the two tables. Static field initializers run in textual order and before the static
        /// constructor body, so these entries exist before the ks-type entries are added.
        /// </summary>
        internal static MultiTypeUnityExtender UnityExtender = new MultiTypeUnityExtender();
        /// <summary>
        /// Neither backing dictionary has an initializer of its own. One placed here would run
        /// after the UnityExtender line above and replace the dictionary that already holds the
        /// Unity entries.
        /// </summary>
        static Dictionary<Type, Initializer> m_initializers;
        static Dictionary<Type, Converter> m_converters;

        /// <summary>
        /// Only this field is marked for Unity serialization. The three live fields below are
        /// private without SerializeField, so Unity stores them only through the copy made in the
        /// serialization callbacks.
        /// </summary>
        [SerializeField] private SerializableData m_serialized;
        /// <summary>
        /// Starts as UNDEFINED, which each getter's switch sends to its default case: 0, NaN, "" or
        /// false.
        /// </summary>
        Types m_type = Types.UNDEFINED;
        /// <summary>
        /// Starts empty rather than null, so the m_data.Length checks at the top of each getter
        /// work on a fresh instance.
        /// </summary>
        byte[] m_data = new byte[0];
        /// <summary>
        /// -1 means no array: GetArray returns null for any negative value. Set writes 1 for
        /// scalars; SetArray writes the element count, or -1 for a null array.
        /// </summary>
        int m_arrayLength = -1;

        /// <summary>
        /// Fills the two lookup tables for the numeric, string and ks vector, quaternion and colour
        /// types, both scalar and array. Each initializer casts the boxed value and assigns through
        /// the matching property, so values stored this way take the same Set or SetArray path as
        /// direct assignment.
        /// </summary>
        static ksMultiType()
        {   //----------------------------
            // int
            //----------------------------
            Initialize[typeof(int)] = (multiType, value) => { multiType.Int = (int)value; };
            // This entry uses as, so a value of the wrong array type reaches the setter as null.
            // It is then stored as a null array with ArrayLength -1 instead of throwing.
            Initialize[typeof(int[])] = (multiType, value) => { multiType.IntArray = value as int[]; };

            // Converters return the property result boxed, so TryGetValue hands back object and
            // the caller casts.
            Convert[typeof(int)] = (multiType) => multiType.Int;
            Convert[typeof(int[])] = (multiType) => multiType.IntArray;

            //----------------------------
            // float
            //----------------------------
            Initialize[typeof(float)] = (multiType, value) => { multiType.Float = (float)value; };
            Initialize[typeof(float[])] = (multiType, value) => { multiType.FloatArray = value as float[]; };

            Convert[typeof(float)] = (multiType) => multiType.Float;
            Convert[typeof(float[])] = (multiType) => multiType.FloatArray;

            //----------------------------
            // string
            //----------------------------
            Initialize[typeof(string)] = (multiType, value) => { multiType.String = value as string; };
            Initialize[typeof(string[])] = (multiType, value) => { multiType.StringArray = value as string[]; };

            Convert[typeof(string)] = (multiType) => multiType.String;
            Convert[typeof(string[])] = (multiType) => multiType.StringArray;

            //----------------------------
            // bool
            //----------------------------
            Initialize[typeof(bool)] = (multiType, value) => { multiType.Bool = (bool)value; };
            Initialize[typeof(bool[])] = (multiType, value) => { multiType.BoolArray = value as bool[]; };

            Convert[typeof(bool)] = (multiType) => multiType.Bool;
            Convert[typeof(bool[])] = (multiType) => multiType.BoolArray;

            //----------------------------
            // uint
            //----------------------------
            Initialize[typeof(uint)] = (multiType, value) => { multiType.UInt = (uint)value; };
            Initialize[typeof(uint[])] = (multiType, value) => { multiType.UIntArray = value as uint[]; };

            Convert[typeof(uint)] = (multiType) => multiType.UInt;
            Convert[typeof(uint[])] = (multiType) => multiType.UIntArray;

            //----------------------------
            // byte
            //----------------------------
            Initialize[typeof(byte)] = (multiType, value) => { multiType.Byte = (byte)value; };
            Initialize[typeof(byte[])] = (multiType, value) => { multiType.ByteArray = value as byte[]; };

            Convert[typeof(byte)] = (multiType) => multiType.Byte;
            Convert[typeof(byte[])] = (multiType) => multiType.ByteArray;

            //----------------------------
            // long
            //----------------------------
            Initialize[typeof(long)] = (multiType, value) => { multiType.Long = (long)value; };
            Initialize[typeof(long[])] = (multiType, value) => { multiType.LongArray = value as long[]; };

            Convert[typeof(long)] = (multiType) => multiType.Long;
            Convert[typeof(long[])] = (multiType) => multiType.LongArray;

            //----------------------------
            // ksVector3
            //----------------------------
            Initialize[typeof(ksVector3)] = (multiType, value) => { multiType.KSVector3 = (ksVector3)value; };
            Initialize[typeof(ksVector3[])] = (multiType, value) => { multiType.KSVector3Array = value as ksVector3[]; };

            Convert[typeof(ksVector3)] = (multiType) => multiType.KSVector3;
            Convert[typeof(ksVector3[])] = (multiType) => multiType.KSVector3Array;

            //----------------------------
            // ksVector2
            //----------------------------
            Initialize[typeof(ksVector2)] = (multiType, value) => { multiType.KSVector2 = (ksVector2)value; };
            Initialize[typeof(ksVector2[])] = (multiType, value) => { multiType.KSVector2Array = (ksVector2[])value; };

            Convert[typeof(ksVector2)] = (multiType) => multiType.KSVector2;
            Convert[typeof(ksVector2[])] = (multiType) => multiType.KSVector2Array;

            //----------------------------
            // ksQuaternion
            //----------------------------
            Initialize[typeof(ksQuaternion)] = (multiType, value) => { multiType.KSQuaternion = (ksQuaternion)value; };
            Initialize[typeof(ksQuaternion[])] = (multiType, value) => { multiType.KSQuaternionArray = value as ksQuaternion[]; };

            Convert[typeof(ksQuaternion)] = (multiType) => multiType.KSQuaternion;
            Convert[typeof(ksQuaternion[])] = (multiType) => multiType.KSQuaternionArray;

            //----------------------------
            // ksColor
            //----------------------------
            Initialize[typeof(ksColor)] = (multiType, value) => { multiType.KSColor = (ksColor)value; };
            Initialize[typeof(ksColor[])] = (multiType, value) => { multiType.KSColorArray = value as ksColor[]; };

            Convert[typeof(ksColor)] = (multiType) => multiType.KSColor;
            Convert[typeof(ksColor[])] = (multiType) => multiType.KSColorArray;
        }

        /// <summary>
        /// Signature for the entries in Initialize: the target instance and the boxed value to
        /// store.
        /// </summary>
        internal delegate void Initializer(ksMultiType multiType, object value);
        internal delegate object Converter(ksMultiType multiType);

        #region Properties

        /// <summary>
        /// The data type.
        /// </summary>
        public Types Type { get => m_type; set => m_type = value; }

        /// <summary>
        /// The raw data in bytes.
        /// </summary>
        public byte[] Data { get => m_data; set => m_data = value; }

        /// <summary>
        /// True if this holds an array. 
        /// </summary>
        public bool IsArray { get => (m_type & Types.INT_ARRAY) != 0; }

        /// <summary>
        /// The size of the data in bytes.
        /// </summary>
        public int TypeSize {
            // Byte size implied by the type tag and ArrayLength alone. STRING, STRING_ARRAY,
            // OBJECT, OBJECT_ARRAY and UNDEFINED fall to the default of -1, because their size
            // depends on content.
            get
            {
                switch (m_type)
                {
                    default:                                    return -1;
                    case Types.BOOL:                            return 1;
                    // Eight bools share a byte, rounded up: 10 bools give (10 + 7) / 8 = 2 bytes,
                    // and a null array of length -1 gives 0.
                    case Types.BOOL_ARRAY:                      return (m_arrayLength + 7) /  8;

                    case Types.BYTE:                            return 1;
                    // Math.Max keeps a null array, length -1, from producing a negative size.
                    case Types.BYTE_ARRAY:                      return Math.Max(0, m_arrayLength);

                    case Types.INT: case Types.FLOAT: case Types.UINT:                  return 4;
                    case Types.INT_ARRAY: case Types.FLOAT_ARRAY: case Types.UINT_ARRAY:    return Math.Max(0, m_arrayLength) * 4;

                    case Types.LONG:                            return 8;
                    case Types.LONG_ARRAY:                      return Math.Max(0, m_arrayLength) * 8;
                }
            }
        }

        /// <summary>
        /// If this is an array, this is the length.  Otherwise this is -1.
        /// </summary>
        public int ArrayLength { get => m_arrayLength; set => m_arrayLength = value; }

        /// <summary>
        /// Given an arbitrary type, return true if the class has a native type field for that type.
        /// </summary>
        public static bool IsSupported(Type type)
        {   return Initialize.ContainsKey(type) || typeof(ksIBufferable).IsAssignableFrom(type);
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Leaves the instance UNDEFINED with empty data and ArrayLength -1.
        /// </summary>
        public ksMultiType() { }
        
        /// <summary>
        /// Wraps an existing buffer without copying it or checking it against the type. With the
        /// default BYTE_ARRAY, each byte reads as one element.
        /// </summary>
        public static ksMultiType Create(byte[] data, Types type = Types.BYTE_ARRAY, int arrayLength = -2)
        {
            ksMultiType multiType = new ksMultiType();
            multiType.Data = data;
            multiType.Type = type;
            // -2, the default, means take the count from the buffer, so 16 bytes give ArrayLength
            // 16. -1 and anything larger are kept as given, which lets a null array pass through.
            multiType.ArrayLength = arrayLength >= -1 ? arrayLength : data.Length;
            return multiType;
        }

        /// <summary>
        /// Copies the bytes into a new buffer so the two instances do not share data. The OnSet
        /// handler is not carried over, so the clone has none.
        /// </summary>
        public ksMultiType Clone()
        {
            byte[] data = new byte[m_data.Length];
            for (int i = 0; i < data.Length; i++) data[i] = m_data[i];
            return Create(data, m_type, m_arrayLength);
        }

        /// <summary>
        /// Stores a value whose type is known only at runtime: first through the Initialize table,
        /// then through the ksIBufferable path, otherwise with a warning. An initializer failure is
        /// logged, such as unboxing a boxed long with typeof(int). In that case the cast fails
        /// before any field is written, so the instance stays UNDEFINED.
        /// </summary>
        public ksMultiType(object value, Type type)
        {
            if (Initialize.ContainsKey(type))
            {
                try
                {
                    Initialize[type](this, value);
                }
                catch (Exception e)
                {
                    ksLog.Error(this, $"Error initializing ksMultiType from {type}", e);
                }
            }
            else if (typeof(ksIBufferable).IsAssignableFrom(type))
            {
                // Goes through FromBufferable, which stores the object's bytes with type OBJECT.
                FromBufferable((ksIBufferable)value);
            }
            else
            {
                // The instance keeps its UNDEFINED type and empty data.
                ksLog.Warning(this, "ksMultiType does not support type " + type);
            }
        }

        /// <summary>
        /// Returns null after logging when the type is unsupported; for a value type it returns the
        /// converted value boxed.
        /// </summary>
        public object GetValue(Type type)
        {
            if (TryGetValue(type, out var value) == false)
            {   ksLog.Warning(this, "ksMultiType does not support type " + type);
            }
            return value;
        }

        /// <summary>
        /// Checks in a fixed order. The ksMultiType type itself returns this instance unconverted,
        /// then the Convert table is tried, then any ksIBufferable type. A bufferable is rebuilt
        /// from the bytes and comes back null unless Type is OBJECT, while the method still returns
        /// true.
        /// </summary>
        public bool TryGetValue(Type type, out object value)
        {
            if (type == typeof(ksMultiType))
            {   value = this;
                return true;
            }
            else if (Convert.ContainsKey(type))
            {   value = Convert[type](this);
                return true;
            }
            else if (typeof(ksIBufferable).IsAssignableFrom(type))
            {   value = ToBufferable(type);
                return true;
            }

            value = null;
            return false;
        }

        //=========================
        // int
        //=========================
        public ksMultiType(int value) { Int = value; }
        public ksMultiType(int[] value) { IntArray = value; }

        /// <summary>
        /// Reads and writes a single int. On an array it reads the first element, and on any stored
        /// type it converts through GetInt.
        /// </summary>
        public int Int
        {
            // Get starts the shared index at 0, so only the first element, or the first bit, is
            // read.
            get { return Get<int>(GetInt); }
            // No explicit size is passed, so Set allocates Marshal.SizeOf(int), which is 4 bytes,
            // and sets ArrayLength to 1.
            set { Set(value, Set, Types.INT); }
        }

        /// <summary>
        /// Reads ArrayLength elements through GetInt, converting each one from the stored element
        /// type. For example, a FLOAT_ARRAY [1.9, -1.9] reads as [1, -1].
        /// </summary>
        public int[] IntArray
        {
            get { return GetArray<int>(GetInt); }
            set { SetArray(value, Set, Types.INT_ARRAY); }
        }

        public static implicit operator ksMultiType(int value) { return new ksMultiType(value); }
        /// <summary>
        /// A null reference converts to 0 instead of throwing.
        /// </summary>
        public static implicit operator int(ksMultiType value) { return (value == null) ? 0 : value.Int; }
        
        public static implicit operator ksMultiType(int[] value) { return new ksMultiType(value); }
        public static implicit operator int[](ksMultiType value) { return (value == null) ? null : value.IntArray; }


        /// <summary>
        /// Reads one element at index and advances index past it. The switch treats a scalar and
        /// its array form alike, because both store elements back to back from offset 0.
        /// </summary>
        private int GetInt(ref int index)
        {
            // An empty buffer, as in a fresh instance or an empty array, reads as 0 without moving
            // index.
            if (m_data.Length == 0) return 0;

            switch(m_type)
            {
                case Types.INT:
                case Types.INT_ARRAY:
                    return Parse<int>(ref index);

                case Types.FLOAT:
                case Types.FLOAT_ARRAY:
                    // The cast truncates toward zero: 2.9 gives 2, and -2.9 gives -2.
                    return (int)Parse<float>(ref index);

                case Types.STRING:
                case Types.STRING_ARRAY:
                    // Text that int.TryParse rejects, such as "12.5" or "", gives 0. The index
                    // still moves past the stored string.
                    return int.TryParse(ParseString(ref index), out int @int) ? @int : 0;

                case Types.BOOL:
                case Types.BOOL_ARRAY:
                    // The index counts bits here, not bytes: element n of a BOOL_ARRAY is bit n %
                    // 8 of byte n / 8.
                    return ParseBool(ref index) == true ? 1 : 0;

                case Types.UINT:
                case Types.UINT_ARRAY:
                    // Uint and long values are converted by plain casts with no clamping, unlike
                    // GetUInt, which clamps negatives to 0.
                    return (int)Parse<uint>(ref index);

                case Types.BYTE:
                case Types.BYTE_ARRAY:
                    // One byte per element, widened to int.
                    return ParseByte(ref index);

                case Types.LONG:
                case Types.LONG_ARRAY:
                    return (int)Parse<long>(ref index);

                default:
                    return 0;
            }
        }

        //=======
        // float
        //=======
        public ksMultiType(float value) { Float = value; }
        public ksMultiType(float[] value) { FloatArray = value; }

        /// <summary>
        /// Same pattern as Int, with Marshal.SizeOf(float), which is 4 bytes, per value.
        /// </summary>
        public float Float
        {
            get { return Get<float>(GetFloat); }
            set { Set(value, Set, Types.FLOAT); }
        }

        public float[] FloatArray
        {
            get { return GetArray<float>(GetFloat); }
            set { SetArray(value, Set, Types.FLOAT_ARRAY); }
        }

        public static implicit operator ksMultiType(float value) { return new ksMultiType(value); }
        public static implicit operator float(ksMultiType value) { return (value == null) ? 0.0f : value.Float; }
        
        public static implicit operator ksMultiType(float[] value) { return new ksMultiType(value); }
        public static implicit operator float[](ksMultiType value) { return (value == null) ? null : value.FloatArray; }


        /// <summary>
        /// Reads one element as float, converting from the stored type and advancing index like
        /// GetInt.
        /// </summary>
        private float GetFloat(ref int index)
        {
            // An empty buffer and an unknown type read as NaN rather than 0. Equals counts two NaN
            // floats as equal.
            if (m_data.Length == 0) return Single.NaN;

            switch (m_type)
            {
                case Types.INT:
                case Types.INT_ARRAY:
                    return Parse<int>(ref index);

                case Types.FLOAT:
                case Types.FLOAT_ARRAY:
                    return Parse<float>(ref index);

                case Types.STRING:
                case Types.STRING_ARRAY:
                    // float.TryParse uses the current culture, so "1.5" can fail and give 0 under
                    // a culture with a comma decimal separator.
                    return float.TryParse(ParseString(ref index), out float @float) ? @float : 0.0f;

                case Types.BOOL:
                case Types.BOOL_ARRAY:
                    return ParseBool(ref index) == true ? 1.0f : 0.0f;

                case Types.UINT:
                case Types.UINT_ARRAY:
                    return Parse<uint>(ref index);

                case Types.BYTE:
                case Types.BYTE_ARRAY:
                    return ParseByte(ref index);

                case Types.LONG:
                case Types.LONG_ARRAY:
                    // Integers convert to the nearest float, so large values lose precision:
                    // 16777217 reads as 16777216.
                    return Parse<long>(ref index);

                default:
                    return Single.NaN;
            }
        }

        //=========================
        // string
        //=========================
        public ksMultiType(string value) { String = value; }
        public ksMultiType(string[] value) { StringArray = value; }

        /// <summary>
        /// Writes one length-prefixed UTF-8 string. Reading goes through ToString, so on an array
        /// type it returns the bracketed list rather than the first element.
        /// </summary>
        public string String
        {
            get { return ToString(); }
            // The size is a 4-byte length prefix plus the UTF-8 byte count, so "héllo" needs 4 + 6
            // = 10 bytes. Null counts as 0 bytes, and SetString writes it as "".
            set { Set(value, SetString, Types.STRING, (Marshal.SizeOf(typeof(int)) + (value == null ? 0 : Encoding.UTF8.GetByteCount(value)))); }
        }

        public string[] StringArray
        {
            get { return GetArray<string>(GetString); }
            set
            {
                int size = 0;

                // Sums the same prefix-plus-bytes size over every element, so ["a", null] needs (4
                // + 1) + (4 + 0) = 9 bytes.
                if (value != null) foreach (string s in value) size += Marshal.SizeOf(typeof(int)) + (s == null ? 0 : Encoding.UTF8.GetByteCount(s));

                SetArray(value, SetString, Types.STRING_ARRAY, size);
            }
        }

        public static implicit operator ksMultiType(string value) { return new ksMultiType(value); }
        public static implicit operator string(ksMultiType value) { return (value == null) ? null : value.String; }
        
        public static implicit operator ksMultiType(string[] value) { return new ksMultiType(value); }
        public static implicit operator string[](ksMultiType value) { return (value == null) ? null : value.StringArray; }


        /// <summary>
        /// Reads one element as text. Numbers are formatted with the current culture, and bools as
        /// "True" or "False". GetBool reads those back correctly, because its comparison with
        /// "false" ignores case.
        /// </summary>
        private string GetString(ref int index)
        {
            // An empty buffer, including a zero-length array, reads as "".
            if (m_data.Length == 0) return "";

            switch (m_type)
            {
                case Types.INT:
                case Types.INT_ARRAY:
                    return $"{Parse<int>(ref index)}";

                case Types.FLOAT:
                case Types.FLOAT_ARRAY:
                    return $"{Parse<float>(ref index)}";

                case Types.STRING:
                case Types.STRING_ARRAY:
                    return ParseString(ref index);

                case Types.BOOL:
                case Types.BOOL_ARRAY:
                    return $"{ ParseBool(ref index) }";

                case Types.UINT:
                case Types.UINT_ARRAY:
                    return $"{Parse<uint>(ref index)}";

                case Types.BYTE:
                case Types.BYTE_ARRAY:
                    // Byte and long use string concatenation, which formats the same way as the
                    // interpolation used above.
                    return "" + ParseByte(ref index);

                case Types.LONG:
                case Types.LONG_ARRAY:
                    return "" + Parse<long>(ref index);

                default:
                    return "";
            }
        }

        /// <summary>
        /// Writes a 4-byte length and then the UTF-8 bytes at index, advancing index past both. The
        /// buffer must already have been sized for them by the String or StringArray setter.
        /// </summary>
        private void SetString(ref int index, string value)
        {
            if (value == null) value = "";
            
            //----------------------------
            // size
            //----------------------------
            int strSize = Encoding.UTF8.GetByteCount(value);
            // The length is the UTF-8 byte count, not the character count, so ParseString can skip
            // exactly that many bytes.
            ksFixedDataWriter.WriteData<int>(m_data, m_data.Length, index, strSize);
            index += Marshal.SizeOf(typeof(int));
            // GetBytes returns the number of bytes it wrote, which moves index to the start of the
            // next string.
            index += Encoding.UTF8.GetBytes(value, 0, value.Length, m_data, index);
        }

        /// <summary>
        /// Reads a length-prefixed UTF-8 string at index and advances index past it. If the buffer
        /// is too short for the prefix, it returns "" with index unchanged. If it is too short for
        /// the body, it returns "" after index has already moved past the prefix.
        /// </summary>
        private string ParseString(ref int index)
        {
            if (m_data.Length < (index + Marshal.SizeOf(typeof(int))))
            {   return "";
            }

            //----------------------------
            // size
            //----------------------------
            int strSize = ksFixedDataParser.ParseFromBytes<int>(m_data, index);
            index += Marshal.SizeOf(typeof(int));

            // Guards against a stored length that runs past the buffer, such as a prefix of 20
            // with only 8 bytes left.
            if (m_data.Length < (index + strSize))
            {   return "";
            }

            string str = Encoding.UTF8.GetString(m_data, index, strSize);
            index += strSize;
            return str;
        }

        //=========================
        // bool
        //=========================
        public ksMultiType(bool value) { Bool = value; }
        public ksMultiType(bool[] value) { BoolArray = value; }

        /// <summary>
        /// Reads the first bit of a BOOL or BOOL_ARRAY, or converts the first element of any other
        /// stored type.
        /// </summary>
        public bool Bool
        {
            get { return Get<bool>(GetBool); }
            // The explicit size of 1 matters: with 0, Set would fall back to Marshal.SizeOf(bool),
            // which is 4.
            set { Set(value, SetBool, Types.BOOL, 1); }
        }

        public bool[] BoolArray
        {
            get { return GetArray<bool>(GetBool); }
            // One byte per started group of eight bools, so 9 values give 1 + 8 / 8 = 2 bytes. An
            // empty array gives 1 + (-1) / 8 = 1 byte, since integer division truncates toward
            // zero.
            set { SetArray(value, SetBool, Types.BOOL_ARRAY, value == null ? 0 : (1 + (value.Length - 1) / 8)); }
        }

        public static implicit operator ksMultiType(bool value) { return new ksMultiType(value); }
        /// <summary>
        /// A null reference converts to false.
        /// </summary>
        public static implicit operator bool(ksMultiType value) { return value != null && value.Bool; }

        public static implicit operator ksMultiType(bool[] value) { return new ksMultiType(value); }
        public static implicit operator bool[](ksMultiType value) { return (value == null) ? null : value.BoolArray; }


        /// <summary>
        /// Reads one element as bool; every numeric type is true when nonzero.
        /// </summary>
        private bool GetBool(ref int index)
        {
            if (m_data.Length == 0) return false;

            switch (m_type)
            {
                case Types.INT:
                case Types.INT_ARRAY:
                    return Parse<int>(ref index) != 0;

                case Types.FLOAT:
                case Types.FLOAT_ARRAY:
                    return Parse<float>(ref index) != 0;

                case Types.STRING:
                case Types.STRING_ARRAY:
                    {
                        string s = ParseString(ref index);
                        // Empty text and "false" in any letter case are false. Any other text,
                        // including "0" or "no", is true.
                        return s.Length > 0 && s.Equals("false", StringComparison.InvariantCultureIgnoreCase) == false;
                    }

                case Types.BOOL:
                case Types.BOOL_ARRAY:
                    return ParseBool(ref index);

                case Types.UINT:
                case Types.UINT_ARRAY:
                    return Parse<uint>(ref index) != 0;

                case Types.BYTE:
                case Types.BYTE_ARRAY:
                    return ParseByte(ref index) != 0;

                case Types.LONG:
                case Types.LONG_ARRAY:
                    return Parse<long>(ref index) != 0;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Sets or clears bit index % 8 of byte index / 8, then moves to the next bit. Bools
        /// therefore pack eight per byte from the lowest bit: [true, false, true] gives the byte
        /// 0x05.
        /// </summary>
        private void SetBool(ref int index, bool value)
        {
            int arrayIndex = index / 8;
            int bitIndex = index % 8;

            // Clearing as well as setting lets the method overwrite a bit that is already 1.
            // Buffers from Set and SetArray start zeroed.
            if (value) m_data[arrayIndex] |= (byte)(1 << bitIndex);
            else       m_data[arrayIndex] &= (byte)~(1 << bitIndex);

            index++;
        }

        /// <summary>
        /// Reads the bit at the given bit index and advances by one bit.
        /// </summary>
        private bool ParseBool(ref int index)
        {
            int arrayIndex = index / 8;
            int bitIndex = index % 8;

            index++;

            return (m_data[arrayIndex] & (1 << bitIndex)) != 0;
        }

        //=========================
        // uint
        //=========================
        public ksMultiType(uint value) { UInt = value; }
        public ksMultiType(uint[] value) { UIntArray = value; }

        /// <summary>
        /// Same pattern as Int, with 4 bytes per value.
        /// </summary>
        public uint UInt
        {
            get { return Get<uint>(GetUInt); }
            set { Set(value, Set, Types.UINT); }
        }

        public uint[] UIntArray
        {
            get { return GetArray<uint>(GetUInt); }
            set { SetArray(value, Set, Types.UINT_ARRAY); }
        }

        public static implicit operator ksMultiType(uint value) { return new ksMultiType(value); }
        public static implicit operator uint(ksMultiType value) { return (value == null) ? 0 : value.UInt; }
        
        public static implicit operator ksMultiType(uint[] value) { return new ksMultiType(value); }
        public static implicit operator uint[](ksMultiType value) { return (value == null) ? null : value.UIntArray; }


        /// <summary>
        /// Reads one element as uint, converting from the stored type.
        /// </summary>
        private uint GetUInt(ref int index)
        {
            if (m_data.Length == 0) return 0;

            switch (m_type)
            {
                case Types.INT:
                case Types.INT_ARRAY:
                    // Negative ints clamp to 0, so -5 reads as 0.
                    return (uint)Math.Max(0, Parse<int>(ref index));

                case Types.FLOAT:
                case Types.FLOAT_ARRAY:
                    // Negative floats clamp to 0 and the cast truncates, so 3.7 reads as 3.
                    return (uint)Math.Max(0.0f, Parse<float>(ref index));

                case Types.STRING:
                case Types.STRING_ARRAY:
                    // uint.TryParse rejects "-1", so that text gives 0.
                    return uint.TryParse(ParseString(ref index), out uint uint32) ? uint32 : 0;

                case Types.BOOL:
                case Types.BOOL_ARRAY:
                    return ParseBool(ref index) == true ? 1U : 0U;

                case Types.UINT:
                case Types.UINT_ARRAY:
                    return Parse<uint>(ref index);

                case Types.BYTE:
                case Types.BYTE_ARRAY:
                    return ParseByte(ref index);

                case Types.LONG:
                case Types.LONG_ARRAY:
                    return (uint)Math.Max(0, Parse<long>(ref index));

                default:
                    return 0;
            }
        }

        //=========================
        // byte
        //=========================
        public ksMultiType(byte value) { Byte = value; }
        public ksMultiType(byte[] value) { ByteArray = value; }

        /// <summary>
        /// Reads or writes one byte.
        /// </summary>
        public byte Byte
        {
            get { return Get<byte>(GetByte); }
            // A size of 0 makes Set allocate Marshal.SizeOf(byte), which is one byte.
            set { Set(value, SetByte, Types.BYTE, 0); }
        }

        public byte[] ByteArray
        {
            get { return GetArray<byte>(GetByte); }
            // No size is given, so SetArray allocates one byte per element.
            set { SetArray(value, SetByte, Types.BYTE_ARRAY); }
        }

        public static implicit operator ksMultiType(byte value) { return new ksMultiType(value); }
        public static implicit operator byte(ksMultiType value) { return (value == null) ? (byte)0 : value.Byte; }
        
        public static implicit operator ksMultiType(byte[] value) { return new ksMultiType(value); }
        public static implicit operator byte[](ksMultiType value) { return (value == null) ? null : value.ByteArray; }


        /// <summary>
        /// Reads one element as byte, converting from the stored type with plain casts and no
        /// clamping.
        /// </summary>
        private byte GetByte(ref int index)
        {
            if (m_data.Length == 0) return 0;

            switch (m_type)
            {
                case Types.INT:
                case Types.INT_ARRAY:
                    return (byte)Parse<int>(ref index);

                case Types.FLOAT:
                case Types.FLOAT_ARRAY:
                    return (byte)Parse<float>(ref index);

                case Types.STRING:
                case Types.STRING_ARRAY:
                    // byte.TryParse accepts only 0 to 255, so "300" gives 0.
                    return byte.TryParse(ParseString(ref index), out byte @byte) ? @byte : (byte)0;

                case Types.BOOL:
                case Types.BOOL_ARRAY:
                    return ParseBool(ref index) == true ? (byte)1 : (byte)0;

                case Types.UINT:
                case Types.UINT_ARRAY:
                    return (byte)Parse<uint>(ref index);

                case Types.BYTE:
                case Types.BYTE_ARRAY:
                    return ParseByte(ref index);

                case Types.LONG:
                case Types.LONG_ARRAY:
                    return (byte)Parse<long>(ref index);

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Writes one byte at index and advances by one. It is used for scalar and array bytes
        /// alike.
        /// </summary>
        private void SetByte(ref int index, byte value)
        {
            m_data[index] = value;
            index++;
        }

        /// <summary>
        /// Reads one byte at index and advances by one. The caller must keep index inside the
        /// buffer.
        /// </summary>
        private byte ParseByte(ref int index)
        {
            byte @byte = m_data[index];
            index++;
            return @byte;
        }

        //=========================
        // long
        //=========================
        public ksMultiType(long value) { Long = value; }
        public ksMultiType(long[] value) { LongArray = value; }

        /// <summary>
        /// Same pattern as Int, with Marshal.SizeOf(long), which is 8 bytes, per value.
        /// </summary>
        public long Long
        {
            get { return Get<long>(GetLong); }
            set { Set(value, Set, Types.LONG); }
        }

        public long[] LongArray
        {
            get { return GetArray<long>(GetLong); }
            set { SetArray(value, Set, Types.LONG_ARRAY); }
        }

        public static implicit operator ksMultiType(long value) { return new ksMultiType(value); }
        public static implicit operator long(ksMultiType value) { return (value == null) ? 0 : value.Long; }
        
        public static implicit operator ksMultiType(long[] value) { return new ksMultiType(value); }
        public static implicit operator long[](ksMultiType value) { return (value == null) ? null : value.LongArray; }


        /// <summary>
        /// Reads one element as long. Int, uint and byte widen without loss; floats truncate toward
        /// zero.
        /// </summary>
        private long GetLong(ref int index)
        {
            if (m_data.Length == 0) return 0;

            switch (m_type)
            {
                case Types.INT:
                case Types.INT_ARRAY:
                    return Parse<int>(ref index);

                case Types.FLOAT:
                case Types.FLOAT_ARRAY:
                    return (long)Parse<float>(ref index);

                case Types.STRING:
                case Types.STRING_ARRAY:
                    return long.TryParse(ParseString(ref index), out long @long) ? @long : 0;

                case Types.BOOL:
                case Types.BOOL_ARRAY:
                    return ParseBool(ref index) == true ? 1 : 0;

                case Types.UINT:
                case Types.UINT_ARRAY:
                    return Parse<uint>(ref index);

                case Types.BYTE:
                case Types.BYTE_ARRAY:
                    return ParseByte(ref index);

                case Types.LONG:
                case Types.LONG_ARRAY:
                    return Parse<long>(ref index);

                default:
                    return 0;
            }
        }

        //=========================
        // ksVector3
        //=========================
        public ksMultiType(ksVector3 value) { KSVector3 = value; }
        public ksMultiType(ksVector3[] value) { KSVector3Array = value; }

        /// <summary>
        /// Stored through FloatArray, so after assignment Type is FLOAT_ARRAY rather than a vector
        /// type. The same data also reads as Float, FloatArray or text.
        /// </summary>
        public ksVector3 KSVector3
        {
            get { return FloatArray; }
            set { FloatArray = value; }
        }

        /// <summary>
        /// Packs the vectors into one flat float array, three floats each, and unpacks them in the
        /// same order.
        /// </summary>
        public ksVector3[] KSVector3Array
        {
            get 
            {
                float[] floats = FloatArray;
                if (floats == null) return null;
                // Rounds the vector count up: 7 floats give (7 + 2) / 3 = 3 vectors. The last one
                // holds only its first component; the other two keep their default.
                ksVector3[] vector3s = new ksVector3[(floats.Length + 2) / 3];

                // Walks the floats, not the vectors: float i goes to component i % 3 of vector i /
                // 3.
                for(int i = 0; i < floats.Length; ++i)
                {
                    int index = i / 3;
                    int member = i % 3;
                    vector3s[index][member] = floats[i];  
                }
                
                return vector3s; 
            }
            set 
            {
                // A null array is stored as a null FloatArray with ArrayLength -1, so the getter
                // returns null again.
                if(value == null)
                {
                    FloatArray = null;
                    return;
                }

                // Two vectors become six floats, each vector's components written in indexer order
                // 0, 1, 2.
                float[] floats = new float[value.Length * 3];

                for(int i = 0; i < floats.Length; ++i)
                {
                    int index = i / 3;
                    int member = i % 3;
                    floats[i] = value[index][member];
                }

                FloatArray = floats; 
            }
        }

        public static implicit operator ksMultiType(ksVector3 value) { return new ksMultiType(value); }
        /// <summary>
        /// A null reference converts to ksVector3.Zero instead of throwing.
        /// </summary>
        public static implicit operator ksVector3(ksMultiType value) { return value == null ? ksVector3.Zero : value.KSVector3; }

        public static implicit operator ksMultiType(ksVector3[] value) { return new ksMultiType(value); }
        public static implicit operator ksVector3[](ksMultiType value) { return value == null ? null : value.KSVector3Array; }

        //=========================
        // ksVector2
        //=========================
        public ksMultiType(ksVector2 value) { KSVector2 = value; }
        public ksMultiType(ksVector2[] value) { KSVector2Array = value; }

        /// <summary>
        /// Stored through FloatArray like KSVector3, so after assignment Type is FLOAT_ARRAY.
        /// </summary>
        public ksVector2 KSVector2
        {
            get { return FloatArray; }
            set { FloatArray = value; }
        }

        public ksVector2[] KSVector2Array
        {
            get
            {
                float[] floats = FloatArray;
                if (floats == null) return null;
                // Rounds up by pairs: 5 floats give (5 + 1) / 2 = 3 vectors, the last with only
                // its first component set.
                ksVector2[] vector2s = new ksVector2[(floats.Length + 1) / 2];

                for (int i = 0; i < floats.Length; ++i)
                {
                    int index = i / 2;
                    int member = i % 2;
                    vector2s[index][member] = floats[i];
                }

                return vector2s;
            }
            set
            {
                if (value == null)
                {
                    FloatArray = null;
                    return;
                }

                // Each vector contributes two floats, components 0 and 1 in order.
                float[] floats = new float[value.Length * 2];

                for (int i = 0; i < floats.Length; ++i)
                {
                    int index = i / 2;
                    int member = i % 2;
                    floats[i] = value[index][member];
                }

                FloatArray = floats;
            }
        }

        public static implicit operator ksMultiType(ksVector2 value) { return new ksMultiType(value); }
        /// <summary>
        /// A null reference converts to ksVector2.Zero.
        /// </summary>
        public static implicit operator ksVector2(ksMultiType value) { return value == null ? ksVector2.Zero : value.KSVector2; }

        public static implicit operator ksMultiType(ksVector2[] value) { return new ksMultiType(value); }
        public static implicit operator ksVector2[](ksMultiType value) { return value == null ? null : value.KSVector2Array; }

        //=========================
        // ksQuaternion
        //=========================
        public ksMultiType(ksQuaternion value) { KSQuaternion = value; }
        public ksMultiType(ksQuaternion[] values) { KSQuaternionArray = values; }

        /// <summary>
        /// Stored through FloatArray, so after assignment Type is FLOAT_ARRAY.
        /// </summary>
        public ksQuaternion KSQuaternion
        {
            get { return FloatArray; }
            set { FloatArray = value; }
        }

        public ksQuaternion[] KSQuaternionArray
        {
            get 
             {
                float[] floats = FloatArray;
                if (floats == null) return null;
                // Rounds up by fours: 6 floats give (6 + 3) / 4 = 2 quaternions, the second with
                // only components 0 and 1 filled.
                ksQuaternion[] quaternions = new ksQuaternion[(floats.Length + 3) / 4];

                for (int i = 0; i < floats.Length; ++i)
                {
                    int index = i / 4;
                    int member = i % 4;
                    quaternions[index][member] = floats[i];
                }

                return quaternions;
            }
            set 
            {                
                if(value == null)
                {
                    FloatArray = null;
                    return;
                }

                // Each quaternion contributes four floats, components 0 to 3 in indexer order.
                float[] floats = new float[value.Length * 4];

                for(int i =0; i< floats.Length; ++i)
                {
                    int index = i / 4;
                    int member = i % 4;
                    floats[i] = value[index][member];
                }

                FloatArray = floats;
             }
        }

        public static implicit operator ksMultiType(ksQuaternion value) { return new ksMultiType(value); }
        /// <summary>
        /// A null reference converts to ksQuaternion.Identity rather than a zeroed value.
        /// </summary>
        public static implicit operator ksQuaternion(ksMultiType value) { return value == null ? ksQuaternion.Identity : value.KSQuaternion; }

        public static implicit operator ksMultiType(ksQuaternion[] value) { return new ksMultiType(value); }
        public static implicit operator ksQuaternion[](ksMultiType value) { return value == null ? null : value.KSQuaternionArray; }

        public ksMultiType(ksColor value) { KSColor = value; }
        public ksMultiType(ksColor[] value) { KSColorArray = value; }

        //=========================
        // ksColor
        //=========================
        public ksColor KSColor
        {
            // Stored through FloatArray like the vector types. A colour and a quaternion holding
            // the same floats therefore have the same Type and bytes.
            get { return FloatArray; }
            set { FloatArray = value; }
        }

        public ksColor[] KSColorArray
        {
            get
            {
                float[] floats = FloatArray;
                if (floats == null) return null;
                // Same rounding as for quaternions: a partial last group of fewer than four floats
                // still yields a colour.
                ksColor[] colors = new ksColor[(floats.Length + 3) / 4];

                for (int i = 0; i < floats.Length; ++i)
                {
                    int index = i / 4;
                    int member = i % 4;
                    colors[index][member] = floats[i];
                }

                return colors;
            }
            set
            {
                if (value == null)
                {
                    FloatArray = null;
                    return;
                }

                float[] floats = new float[value.Length * 4];

                for (int i = 0; i < floats.Length; ++i)
                {
                    int index = i / 4;
                    int member = i % 4;
                    floats[i] = value[index][member];
                }

                FloatArray = floats;
            }
        }

        public static implicit operator ksMultiType(ksColor value) { return new ksMultiType(value); }
        /// <summary>
        /// A null reference converts to ksColor.Zero.
        /// </summary>
        public static implicit operator ksColor(ksMultiType value) { return value == null ? ksColor.Zero : value.KSColor; }

        public static implicit operator ksMultiType(ksColor[] value) { return new ksMultiType(value); }
        public static implicit operator ksColor[](ksMultiType value) { return value == null ? null : value.KSColorArray; }

        //=========================
        // ksIBufferable
        //=========================
    public ksMultiType(ksIBufferable value) { FromBufferable(value); }
        
    /// <summary>
    /// Builds an OBJECT_ARRAY from objects that write themselves to a buffer;
    /// ToBufferableArray&lt;T&gt; reverses it.
    /// </summary>
    public static ksMultiType CreateBufferableArray<T>(T[] value) where T : ksIBufferable
    {   var multiType = new ksMultiType();
        multiType.FromBufferableArray(value);
        return multiType;
    }

    //=========================
    // object array
    //=========================
    public void FromBufferable(ksIBufferable value)
    {   Data = value.GetBytes();
        Type = Types.OBJECT;
        ArrayLength = 1;
    }

    /// <summary>
    /// Builds a new T and loads it from the stored bytes. For any type other than OBJECT it returns
    /// default(T), which is null for a class.
    /// </summary>
    public T ToBufferable<T>() where T : ksIBufferable, new()
    {   if (Type != Types.OBJECT) return default;
        T value = new T();
        value.FromBytes(Data);
        return value;
    }

    /// <summary>
    /// Runtime-type form of ToBufferable&lt;T&gt;, used by TryGetValue. Returns null for a null or
    /// non-bufferable type and for data that is not OBJECT. It also returns null when construction
    /// or loading throws, which is logged.
    /// </summary>
    public ksIBufferable ToBufferable(Type type)
    {   if (type == null || typeof(ksIBufferable).IsAssignableFrom(type) == false || Type != Types.OBJECT)
            return null;

        try
        {
            // For a class, Activator.CreateInstance needs a public parameterless constructor.
            // Without one it throws, and the catch returns null.
            ksIBufferable value = (ksIBufferable)Activator.CreateInstance(type);
            value.FromBytes(Data);
            return value;
        }
        catch (Exception e)
        {
            ksLog.Error(this, $"Error converting ksMultiType to {type}", e);
            return null;
        }
    }

    /// <summary>
    /// Writes each item, in order, into one output buffer and stores the combined bytes as
    /// OBJECT_ARRAY. The element count is not part of the bytes, so ArrayLength carries it for
    /// reading back.
    /// </summary>
    public void FromBufferableArray<T>(T[] array) where T : ksIBufferable
    {   ksOutputBuffer barr = new ksOutputBuffer();
        foreach (var item in array)
        {   var buff = (ksIBufferable)item;
            barr.Write(buff);
        }
        Data = barr.GetBytes();
        Type = Types.OBJECT_ARRAY;
        // ToBufferableArray reads exactly this many items from the bytes.
        ArrayLength = array.Length;
    }

    /// <summary>
    /// Reads ArrayLength items back in the order FromBufferableArray wrote them. It returns null
    /// unless Type is OBJECT_ARRAY.
    /// </summary>
    public T[] ToBufferableArray<T>() where T : ksIBufferable, new()
    {   if (Type != Types.OBJECT_ARRAY) return null;
        ksInputBuffer buffer = new ksInputBuffer(m_data);
        // The result length comes from ArrayLength, not from the bytes, so the count must match
        // what was written. FromJSON restores it from the "count" field.
        T[] result = new T[ArrayLength];
        for (int i = 0; i < ArrayLength; i++)
        {   T buff = new T();
            buff = buffer.GetBufferable<T>();
            result[i] = buff;
        }
        return result;
    }

    #endregion
    //=========================
    // conversion
    //=========================
    public void ConvertTo(Types type)
        {   if (m_type == type) return;
            // Each case reads the value through the target property's getter, which converts from
            // the current type, and writes it back through the same property's setter in the
            // target type. STRING "42" to INT parses 42 and stores 4 bytes. FLOAT_ARRAY [1, 2] to
            // STRING stores "[1, 2]", since String reads through ToString. If OnSet rejects the
            // write, the old type and data remain.
            switch (type)
            {
                case Types.INT: Int = Int; break;
                case Types.FLOAT: Float = Float; break;
                case Types.STRING: String = String; break;
                case Types.BOOL: Bool = Bool; break;
                case Types.UINT: UInt = UInt; break;
                case Types.BYTE: Byte = Byte; break;
                case Types.LONG: Long = Long; break;
                // A scalar becomes a one-element array, because Set left ArrayLength at 1. An
                // array converted to a scalar keeps its first element.
                case Types.INT_ARRAY: IntArray = IntArray; break;
                case Types.FLOAT_ARRAY: FloatArray = FloatArray; break;
                case Types.STRING_ARRAY: StringArray = StringArray; break;
                case Types.BOOL_ARRAY: BoolArray = BoolArray; break;
                case Types.UINT_ARRAY: UIntArray = UIntArray; break;
                case Types.BYTE_ARRAY: ByteArray = ByteArray; break;
                case Types.LONG_ARRAY: LongArray = LongArray; break;
                // OBJECT, OBJECT_ARRAY and UNDEFINED have no conversion: only the tag changes and
                // the bytes are kept as they are.
                default: m_type = type; break;
            }
        }

    //=========================
    // comparisons
    //=========================
    public bool Equals(ksMultiType multiType)
        {
            // Values of different types are never equal, even INT 1 and LONG 1. Scalars compare
            // their first value through the getters, arrays compare element by element, and the
            // OBJECT forms compare raw bytes.
            if (multiType == null || multiType.Type != m_type) return false;

            //----------------------------
            // compare
            //----------------------------
            switch (m_type)
            {
                case Types.INT: return Int == multiType.Int;
                // Also equal when both are NaN, which is what an empty FLOAT buffer reads as.
                case Types.FLOAT: return Float == multiType.Float || (Single.IsNaN(Float) && Single.IsNaN(multiType.Float));
                case Types.STRING: return String.Equals(multiType.String);
                case Types.BOOL: return Bool == multiType.Bool;
                case Types.UINT: return UInt == multiType.UInt;
                case Types.BYTE: return Byte == multiType.Byte;
                case Types.LONG: return Long == multiType.Long;
                // Compares raw bytes, so two objects are equal only if their stored bytes match
                // exactly.
                case Types.OBJECT: return CompareArrays<byte>(m_data, multiType.Data);
                case Types.INT_ARRAY: return CompareArrays<int>(IntArray, multiType.IntArray);
                case Types.FLOAT_ARRAY: return CompareArrays<float>(FloatArray, multiType.FloatArray);
                case Types.STRING_ARRAY: return CompareArrays<string>(StringArray, multiType.StringArray);
                case Types.BOOL_ARRAY: return CompareArrays<bool>(BoolArray, multiType.BoolArray);
                case Types.UINT_ARRAY: return CompareArrays<uint>(UIntArray, multiType.UIntArray);
                case Types.BYTE_ARRAY: return CompareArrays<byte>(ByteArray, multiType.ByteArray);
                case Types.LONG_ARRAY: return CompareArrays<long>(LongArray, multiType.LongArray);
                // Checks the element count as well, since it is not part of the bytes.
                case Types.OBJECT_ARRAY: return m_arrayLength == multiType.ArrayLength && CompareArrays<byte>(m_data, multiType.Data);
                default: return false;
            }
        }

    //=========================
    // ToString() conversion
    //=========================
    public override string ToString()
        {
            // Array types format as a bracketed list. Every other type formats its first element
            // through GetString, so OBJECT, OBJECT_ARRAY and UNDEFINED give "".
            switch (m_type)
            {
                case Types.INT_ARRAY: return ArrayToString(IntArray);
                case Types.FLOAT_ARRAY: return ArrayToString(FloatArray);
                case Types.STRING_ARRAY: return ArrayToString(StringArray);
                case Types.BOOL_ARRAY: return ArrayToString(BoolArray);
                case Types.UINT_ARRAY: return ArrayToString(UIntArray);
                case Types.BYTE_ARRAY: return ArrayToString(ByteArray);
                case Types.LONG_ARRAY: return ArrayToString(LongArray);
                default: return Get<string>(GetString);
            }
        }
        #region JSON IO
        //=========================
        // FromJSON
        //=========================
        public static ksMultiType FromJSON(ksJSON json)
        {
            //----------------------------
            // verify
            //----------------------------
            if (json == null)
            {   ksLog.Warning(LOG_CHANNEL, "JSON is null.");
                return null;
            }
            
            //----------------------------
            // type
            //----------------------------
            int iType = 0;
            // Expects the shape {"type": n, "value": v}, plus "count" for OBJECT_ARRAY, as written
            // by ToJSON. A missing type or value field is logged and returns null.
            if (json.GetField("type", ref iType) == false)
            {   ksLog.Warning(LOG_CHANNEL, "JSON missing type field.");
                return null;
            }
            // The number is cast without a range check, so an unknown code matches no case below
            // and leaves empty data.
            Types type = (Types)iType;

            //----------------------------
            // value
            //----------------------------
            ksJSON jsonValue = null;
            if (json.GetField("value", ref jsonValue) == false)
            {   ksLog.Warning(LOG_CHANNEL, "JSON missing value field.");
                return null;
            }

            //----------------------------
            // handle
            //----------------------------
            ksMultiType value = new ksMultiType();
            // Type is set first so that IsArray tests the incoming type.
            value.Type = type;
            // A JSON null for an array type means a null array: ArrayLength -1 and empty data.
            if (jsonValue.IsNull && value.IsArray)
            {   value.ArrayLength = -1;
                return value;
            }

            // Each case rebuilds the value through the matching property setter. Sizes,
            // ArrayLength and bit packing therefore come out as if the value had been assigned
            // directly.
            switch (type)
            {
                case Types.BOOL: value.Bool = jsonValue.Bool; break;
                // Bool arrays arrive as one JSON element per value and are repacked into bits by
                // the BoolArray setter.
                case Types.BOOL_ARRAY: { bool[] arr = new bool[jsonValue.Count]; for (int i = 0; i < jsonValue.Count; i++) arr[i] = jsonValue[i].Bool; value.BoolArray = arr; } break;
                case Types.FLOAT: value.Float = jsonValue.Float; break;
                case Types.FLOAT_ARRAY: { float[] arr = new float[jsonValue.Count]; for (int i = 0; i < jsonValue.Count; i++) arr[i] = jsonValue[i].Float; value.FloatArray = arr; } break;
                case Types.INT: value.Int = jsonValue.Int; break;
                case Types.INT_ARRAY: { int[] arr = new int[jsonValue.Count]; for (int i = 0; i < jsonValue.Count; i++) arr[i] = jsonValue[i].Int; value.IntArray = arr; } break;
                case Types.STRING: value.String = jsonValue.String; break;
                case Types.STRING_ARRAY: { string[] arr = new string[jsonValue.Count]; for (int i = 0; i < jsonValue.Count; i++) arr[i] = jsonValue[i].String; value.StringArray = arr; } break;
                case Types.UINT: value.UInt = Math.Max(0, jsonValue.UInt); break;
                case Types.UINT_ARRAY: { uint[] arr = new uint[jsonValue.Count]; for (int i = 0; i < jsonValue.Count; i++) arr[i] = Math.Max(0, jsonValue[i].UInt); value.UIntArray = arr; } break;
                // Bytes travel as JSON integers and are cast back to byte.
                case Types.BYTE: value.Byte = (byte)jsonValue.Int; break;
                case Types.BYTE_ARRAY: { byte[] arr = new byte[jsonValue.Count]; for (int i = 0; i < jsonValue.Count; i++) arr[i] = (byte)jsonValue[i].Int; value.ByteArray = arr; } break;
                case Types.LONG: value.Long = jsonValue.Long; break;
                case Types.LONG_ARRAY: { long[] arr = new long[jsonValue.Count]; for (int i = 0; i < jsonValue.Count; i++) arr[i] = jsonValue[i].Long; value.LongArray = arr; } break;
                // Object data travels as a JSON array of byte values. It is copied into Data
                // directly, bypassing the setters and OnSet.
                case Types.OBJECT:
                case Types.OBJECT_ARRAY:
                    value.Data = new byte[jsonValue.Count];
                    for (int i = 0; i < jsonValue.Count; i++) value.Data[i] = (byte)jsonValue[i].Int;
                    if (type == Types.OBJECT_ARRAY)
                    {   int count = 0;
                        // A missing count leaves 0, so ToBufferableArray would then read no items.
                        json.GetField("count", ref count);
                        value.ArrayLength = count;
                    }
                    break;
            }

            return value;
        }

        //=========================
        // ToJson
        //=========================
        public ksJSON ToJSON()
        {
            // Produces {"type": n, "value": v}, adding "count" for OBJECT_ARRAY, which is the
            // shape FromJSON reads back.
            ksJSON json = new ksJSON();
            // The type is written as its numeric code, so the enum values are part of the JSON
            // format.
            json["type"] = (long)m_type;

            ksJSON jsonValue = null;

            switch(m_type)
            {
                case Types.INT: jsonValue = Int; break;
                case Types.FLOAT: jsonValue = Float; break;
                case Types.STRING: jsonValue = String; break;
                case Types.BOOL: jsonValue = Bool; break;
                case Types.UINT: jsonValue = UInt; break;
                // The byte is widened to long before wrapping, as the byte-array and object cases
                // below also do for each byte.
                case Types.BYTE: jsonValue = new ksJSON((long)Byte); break;
                case Types.LONG: jsonValue = Long; break;
                case Types.OBJECT: jsonValue = ToJSONArray<byte>(m_data, (value) => (long)value); break;
                case Types.INT_ARRAY: jsonValue = ToJSONArray<int>(IntArray, (value) => value); break;
                case Types.FLOAT_ARRAY: jsonValue = ToJSONArray<float>(FloatArray, (value) => value); break;
                case Types.STRING_ARRAY: jsonValue = ToJSONArray<string>(StringArray, (value) => value); break;
                case Types.BOOL_ARRAY: jsonValue = ToJSONArray<bool>(BoolArray, (value) => value); break;
                case Types.UINT_ARRAY: jsonValue = ToJSONArray<uint>(UIntArray, (value) => value); break;
                case Types.BYTE_ARRAY: jsonValue = ToJSONArray<byte>(ByteArray, (value) => (long)value); break;
                case Types.LONG_ARRAY: jsonValue = ToJSONArray<long>(LongArray, (value) => value); break;
                // The count is written alongside the bytes, because the bytes alone do not say how
                // many objects they hold.
                case Types.OBJECT_ARRAY: jsonValue = ToJSONArray<byte>(m_data, (value) => (long)value); json["count"] = m_arrayLength; break;
            }
            
            // For UNDEFINED no case matches, jsonValue stays null, and the result has only a type
            // field.
            if (jsonValue != null) json["value"] = jsonValue;

            return json;
        }

        private delegate ksJSON JSONSerializer<T>(T value);
        /// <summary>
        /// Converts each element with the given delegate and adds it, in order, to a new JSON
        /// array.
        /// </summary>
        private ksJSON ToJSONArray<T>(T[] array, JSONSerializer<T> serializer)
        {   if (array == null) return new ksJSON();
            ksJSON jsonArray = new ksJSON(ksJSON.Types.ARRAY);
            foreach (T value in array) jsonArray.Add(serializer(value));
            return jsonArray;
        }
        #endregion
        //=========================
        // array string util
        //=========================
        private string ArrayToString<T>(T[] array)
        {
            // Produces "[1, 2, 3]" style text with ", " between elements. A null array gives
            // "null", and an empty one gives "[]".
            if (array == null) return "null";

            string result = "[";

            for (int i = 0; i < array.Length; i++)
            {
                if (i > 0) result += ", ";
                result += array[i];
            }

            result += "]";

            return result;
        }

        //=========================
        // array compare util
        //=========================
        private bool CompareArrays<T>(T[] array1, T[] array2)
        {
            //----------------------------
            // null test
            //----------------------------
            if (array1 == null && array2 == null) return true;
            // Two nulls are equal and a single null is not. Otherwise SequenceEqual compares
            // lengths and elements with the default equality for T.
            if (array1 == null || array2 == null) return false;

            return Enumerable.SequenceEqual(array1, array2);
        }

        //=========================
        // get/set helpers
        //=========================
        private delegate T Getter<T>(ref int index);

        /// <summary>
        /// Starts every scalar read at offset 0, so scalar getters on an array return its first
        /// element.
        /// </summary>
        private T Get<T>(Getter<T> getter)
        {   int index = 0;
            return getter(ref index);
        }

        private delegate void Setter<T>(ref int index, T value);

        /// <summary>
        /// Replaces the value with a single element. It allocates a zeroed buffer of the given
        /// size, or of Marshal.SizeOf(T) when size is 0 or less, writes through the setter from
        /// index 0, and sets ArrayLength to 1.
        /// </summary>
        private void Set<T>(T value, Setter<T> setter, Types type, int size = 0)
        {   //----------------------------
            // backups
            //----------------------------
            Types backupType = m_type;
            int backupArrLength = m_arrayLength;
            // Keeps the old buffer reference. The write goes to a new array, so the old bytes are
            // untouched if the change is rolled back.
            byte[] backupData = m_data;

            //----------------------------
            // set
            //----------------------------
            m_type = type;
            m_arrayLength = 1;
            // Callers pass an explicit size where Marshal.SizeOf does not fit the stored form:
            // strings, whose length varies, and bool, which stores one byte.
            if (size <= 0) size = Marshal.SizeOf(typeof(T));
            m_data = new byte[size];
            int index = 0;
            // The callback that follows sees this instance with the new type, length and data
            // already in place.
            setter(ref index, value);

            //----------------------------
            // callback
            //----------------------------
            if (OnSet != null && OnSet(this) == false)
            {   m_type = backupType;
                // Restores all three fields together, so the instance never pairs the new type
                // with the old data.
                m_arrayLength = backupArrLength;
                m_data = backupData;
            }
        }

        /// <summary>
        /// Reads ArrayLength elements by calling the getter repeatedly on one index, which each
        /// call advances by its element's width in bytes or bits. A negative ArrayLength returns
        /// null.
        /// </summary>
        private T[] GetArray<T>(Getter<T> getter)
        {
            if (m_arrayLength < 0) return null;

            // A zero length gives an empty array, not null.
            T[] array = new T[m_arrayLength];
            int index = 0;
            for (int i = 0; i < array.Length; i++)
            {   array[i] = getter(ref index);
            }

            return array;
        }

        /// <summary>
        /// Replaces the value with an array. A null input stores ArrayLength -1 and empty data;
        /// otherwise it stores the element count and a zeroed buffer filled element by element.
        /// Like Set, it lets OnSet reject the change and then restores the previous fields.
        /// </summary>
        private void SetArray<T>(T[] value, Setter<T> setter, Types type, int size = 0)
        {   //----------------------------
            // backups
            //----------------------------
            Types backupType = m_type;
            int backupArrLength = m_arrayLength;
            byte[] backupData = m_data;

            //----------------------------
            // set
            //----------------------------
            m_type = type;
            if (value == null)
            {   m_arrayLength = -1;
                m_data = new byte[0];
            }
            else
            {   m_arrayLength = value.Length;
                int index = 0;
                // With no size given, the buffer is element size times count, so three ints take
                // 12 bytes. An empty array with no size gets 0 bytes.
                if (size <= 0 && value.Length > 0) size = Marshal.SizeOf(typeof(T)) * value.Length;
                else                               size = Math.Max(size, 0);
                m_data = new byte[size];

                for (int i = 0; i < value.Length; i++)
                {   setter(ref index, value[i]);
                }
            }

            //----------------------------
            // callback
            //----------------------------
            if (OnSet != null && OnSet(this) == false)
            {   m_type = backupType;
                m_arrayLength = backupArrLength;
                m_data = backupData;
            }
        }

        /// <summary>
        /// Writes a fixed-size value at index through ksFixedDataWriter and advances index by its
        /// marshalled size.
        /// </summary>
        private void Set<T>(ref int index, T value) where T : struct
        {
            ksFixedDataWriter.WriteData(m_data, m_data.Length, index, value);
            index += Marshal.SizeOf(typeof(T));
        }
        
        /// <summary>
        /// Reads a fixed-size value at index through ksFixedDataParser and advances index by its
        /// marshalled size, mirroring Set.
        /// </summary>
        private T Parse<T>(ref int index) where T : struct
        {
            T result = ksFixedDataParser.ParseFromBytes<T>(m_data, index);
            index += Marshal.SizeOf(typeof(T));
            return result;
        }

        //=========================
        // test numeric/type enum types
        //=========================
        private static bool IsNumeric(Types t)
        {   return (t == Types.INT || t == Types.FLOAT || t == Types.UINT || t == Types.LONG || t == Types.BYTE);
        }
        
        /// <summary>
        /// Picks the type an arithmetic operator computes in. Any operand that is not a scalar
        /// number or string gives UNDEFINED, and a string on either side gives STRING. Otherwise
        /// the wider side wins, with INT and UINT together widening to LONG and FLOAT winning over
        /// every other type. So BYTE + INT gives INT, INT + UINT gives LONG, LONG + FLOAT gives
        /// FLOAT, and BOOL + INT gives UNDEFINED.
        /// </summary>
        private static Types CombinedType(Types lhs, Types rhs)
        {   //----------------------------
            // check both are numeric or string
            //----------------------------
            if ((IsNumeric(lhs) == false && lhs != Types.STRING) 
            ||  (IsNumeric(rhs) == false && rhs != Types.STRING))
            {   return Types.UNDEFINED;
            }

            //----------------------------
            // Special treatment for string conversion
            //----------------------------
            if (lhs == Types.STRING || rhs == Types.STRING) return Types.STRING;

            //----------------------------
            // byte and any numeric type
            //----------------------------
            if (lhs == Types.BYTE || rhs == Types.BYTE) return lhs == Types.BYTE ? rhs : lhs;

            //----------------------------
            // int and int
            // int and uint
            //----------------------------
            if (lhs == Types.INT) return rhs == Types.UINT ? Types.LONG : (rhs == Types.BYTE ? lhs : rhs);
            //----------------------------
            // uint and int
            // uint and uint
            //----------------------------
            else if (lhs == Types.UINT) return rhs == Types.INT ? Types.LONG : (rhs == Types.BYTE ? lhs : rhs);

            //----------------------------
            // long and int
            // long and long
            //----------------------------
            else if (lhs == Types.LONG) return rhs == Types.FLOAT ? rhs : lhs;

            //----------------------------
            // float and int
            // float and uint
            // float and float
            //----------------------------
            else if (lhs == Types.FLOAT) return lhs;

            //----------------------------
            // undefined
            //----------------------------
            else return Types.UNDEFINED;
        }

        //=========================
        // multitype operator overloading
        //=========================
        public static string operator +(string lhs, ksMultiType rhs)
        {
            // Concatenates the operand's ToString text, writing "null" for a null operand.
            return rhs == null ? $"{lhs}null" : $"{lhs}{rhs.ToString()}";
        }

        public static string operator +(ksMultiType lhs, string rhs)
        {
            return lhs == null ? $"null{rhs}" : $"{lhs.ToString()}{rhs}";
        }
        
        /// <summary>
        /// Computes in the type CombinedType picks and returns a new instance of that type through
        /// the implicit conversions, leaving the operands unchanged. A null operand throws
        /// NullReferenceException, and an UNDEFINED combination throws ArithmeticException.
        /// </summary>
        public static ksMultiType operator +(ksMultiType lhs, ksMultiType rhs)
        {
            if (rhs == null || lhs == null) throw new NullReferenceException();
        
            switch (CombinedType(lhs.Type, rhs.Type))
            {
                // The byte sum is computed as int and then cast back to byte.
                case Types.BYTE: return (byte)(lhs.Byte + rhs.Byte);
                case Types.INT: return lhs.Int + rhs.Int;
                case Types.UINT: return lhs.UInt + rhs.UInt;
                case Types.LONG: return lhs.Long + rhs.Long;
                case Types.FLOAT: return lhs.Float + rhs.Float;
                // With a string on either side, both operands are read as text and joined, so INT
                // 5 + STRING "a" gives "5a".
                case Types.STRING: return lhs.String + rhs.String;
                default: throw new ArithmeticException("Incompatible types.  Cannot add types " + lhs.Type + " and " + rhs.Type);
            }
        }

        public static ksMultiType operator -(ksMultiType lhs, ksMultiType rhs)
        {
            if (rhs == null || lhs == null) throw new NullReferenceException();

            // Strings have no subtraction case, so a STRING combination falls to the default and
            // throws.
            switch (CombinedType(lhs.Type, rhs.Type))
            {
                case Types.BYTE: return (byte)(lhs.Byte - rhs.Byte);
                case Types.INT: return lhs.Int - rhs.Int;
                case Types.UINT: return lhs.UInt - rhs.UInt;
                case Types.LONG: return lhs.Long - rhs.Long;
                case Types.FLOAT: return lhs.Float - rhs.Float;
                default: throw new ArithmeticException("Incompatible types.  Cannot subtract types " + lhs.Type + " and " + rhs.Type);
            }
        }

        public static ksMultiType operator *(ksMultiType lhs, ksMultiType rhs)
        {
            if (rhs == null || lhs == null) throw new NullReferenceException();

            switch (CombinedType(lhs.Type, rhs.Type))
            {
                case Types.BYTE: return (byte)(lhs.Byte * rhs.Byte);
                case Types.INT: return lhs.Int * rhs.Int;
                case Types.UINT: return lhs.UInt * rhs.UInt;
                case Types.LONG: return lhs.Long * rhs.Long;
                case Types.FLOAT: return lhs.Float * rhs.Float;
                default: throw new ArithmeticException("Incompatible types.  Cannot multiply types " + lhs.Type + " and " + rhs.Type);
            }
        }

        public static ksMultiType operator /(ksMultiType lhs, ksMultiType rhs)
        {
            if (rhs == null || lhs == null) throw new NullReferenceException();

            switch (CombinedType(lhs.Type, rhs.Type))
            {
                // The integer cases throw DivideByZeroException for a zero divisor, as C# integer
                // division does. The FLOAT case gives infinity or NaN instead.
                case Types.BYTE: return (byte)(lhs.Byte / rhs.Byte);
                case Types.INT: return lhs.Int / rhs.Int;
                case Types.UINT: return lhs.UInt / rhs.UInt;
                // INT and UINT operands divide as long, so INT -6 / UINT 4 gives LONG -1, because
                // long division truncates toward zero.
                case Types.LONG: return lhs.Long / rhs.Long;
                case Types.FLOAT: return lhs.Float / rhs.Float;
                default: throw new ArithmeticException("Incompatible types.  Cannot divide types " + lhs.Type + " by " + rhs.Type);
            }
        }

        public static ksMultiType operator %(ksMultiType lhs, ksMultiType rhs)
        {
            if (rhs == null || lhs == null) throw new NullReferenceException();

            switch (CombinedType(lhs.Type, rhs.Type))
            {
                case Types.BYTE: return (byte)(lhs.Byte % rhs.Byte);
                case Types.INT: return lhs.Int % rhs.Int;
                case Types.UINT: return lhs.UInt % rhs.UInt;
                case Types.LONG: return lhs.Long % rhs.Long;
                case Types.FLOAT: return lhs.Float % rhs.Float;
                default: throw new ArithmeticException("Incompatible types.  Cannot multiply types " + lhs.Type + " and " + rhs.Type);
            }
        }

        /// <summary>
        /// Returns a new instance one greater, in the operand's own type. With x++ or ++x, C#
        /// assigns that new instance to x, so other references to the old instance still see the
        /// old value. Only the five scalar numeric types are accepted.
        /// </summary>
        public static ksMultiType operator ++(ksMultiType operand)
        {
            if (operand == null) throw new NullReferenceException();

            switch (operand.Type)
            {
                case Types.BYTE: return (byte)(operand.Byte + 1);
                case Types.INT: return operand.Int + 1;
                case Types.UINT: return operand.UInt + 1;
                case Types.LONG: return operand.Long + 1;
                case Types.FLOAT: return operand.Float + 1;
                default: throw new ArithmeticException("Invalid type.  Cannot increment type " + operand.Type);
            }
        }

        /// <summary>
        /// Returns a new instance one less, in the operand's type, following the same rules as
        /// increment.
        /// </summary>
        public static ksMultiType operator --(ksMultiType operand)
        {
            if (operand == null) throw new NullReferenceException();

            switch (operand.Type)
            {
                case Types.BYTE: return (byte)(operand.Byte - 1);
                case Types.INT: return operand.Int - 1;
                case Types.UINT: return operand.UInt - 1;
                case Types.LONG: return operand.Long - 1;
                case Types.FLOAT: return operand.Float - 1;
                default: throw new ArithmeticException("Invalid type.  Cannot increment type " + operand.Type);
            }
        }

        /// <summary>
        /// The form Unity stores for this type: the type code, the bytes and the array length,
        /// filled and read by the two serialization callbacks.
        /// </summary>
        [Serializable]
        class SerializableData
        {   /// <summary>
            /// 1 - array flag, 0x0f bits - type flag
            /// </summary>
            public byte PseudoType;
            /// <summary>
            /// The raw data in bytes.
            /// </summary>
            public byte[] Data;
            /// <summary>
            /// If this is an array, this is the length.  Otherwise this is -1.
            /// </summary>
            public int ArrayLength;

            /// <summary>
            /// The getter keeps only the low four bits of the stored byte, which cover the array
            /// flag and the base code, except that UNDEFINED reads back whole. The setter stores
            /// the full code.
            /// </summary>
            public Types RealType { get => PseudoType == (byte)Types.UNDEFINED ? Types.UNDEFINED : (Types)(PseudoType & 0x0f); set => PseudoType = (byte)value; }
        }

        /// <summary>
        /// Runs before Unity writes the object. It copies the live fields into the serialized form,
        /// creating that form on first use.
        /// </summary>
        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            if (m_serialized == null) m_serialized = new SerializableData();
            if (m_serialized.RealType != m_type) m_serialized.RealType = m_type;
            // The buffer reference is shared, not copied, so the serialized form and the live
            // value point at the same bytes.
            m_serialized.Data = m_data;
            m_serialized.ArrayLength = m_arrayLength;
        }

        /// <summary>
        /// Runs after Unity loads the object and copies the serialized fields back without calling
        /// OnSet. If nothing was serialized, the defaults stay.
        /// </summary>
        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            if (m_serialized != null)
            {
                m_type = m_serialized.RealType;
                m_data = m_serialized.Data;
                m_arrayLength = m_serialized.ArrayLength;
            }
        }

        #region Unity Extensions
        //=========================
        // unity vector3
        //=========================
        public UnityEngine.Vector3 Vector3
        {
            // Converts through KSVector3, so a Unity vector is stored as a FLOAT_ARRAY in the same
            // layout and both properties read the same data.
            get { return KSVector3; }
            set { KSVector3 = value; }
        }

        public UnityEngine.Vector3[] Vector3Array
        {
            get
            {
                float[] floats = FloatArray;
                if (floats == null) return null;
                // Same rounding as KSVector3Array: 7 floats give 3 vectors, the last one partly
                // filled.
                UnityEngine.Vector3[] vector3s = new UnityEngine.Vector3[(floats.Length + 2) / 3];

                for (int i = 0; i < floats.Length; ++i)
                {
                    int index = i / 3;
                    int member = i % 3;
                    // Vector3's indexer maps 0, 1 and 2 to x, y and z. Writing through an array
                    // element changes the stored vector in place, because Vector3 is a struct held
                    // in the array.
                    vector3s[index][member] = floats[i];
                }

                return vector3s;
            }
            set
            {
                if (value == null)
                {
                    FloatArray = null;
                    return;
                }

                float[] floats = new float[value.Length * 3];

                for (int i = 0; i < floats.Length; ++i)
                {
                    int index = i / 3;
                    int member = i % 3;
                    floats[i] = value[index][member];
                }

                FloatArray = floats;
            }
        }

        public static implicit operator ksMultiType(UnityEngine.Vector3 value) { return new ksMultiType(value); }
        /// <summary>
        /// A null reference converts to Vector3.zero.
        /// </summary>
        public static implicit operator UnityEngine.Vector3(ksMultiType value) { return value == null ? Vector3.zero : value.Vector3; }

        /// <summary>
        /// No constructor takes a Unity array, so the conversion builds an empty instance and
        /// assigns through the array property.
        /// </summary>
        public static implicit operator ksMultiType(UnityEngine.Vector3[] value) { return new ksMultiType() {Vector3Array = value}; }
        public static implicit operator UnityEngine.Vector3[](ksMultiType value) { return value == null ? null : value.Vector3Array; }

        //=========================
        // unity vector2
        //=========================
        public UnityEngine.Vector2 Vector2
        {
            // Converts through KSVector2, storing a FLOAT_ARRAY in the same layout.
            get { return KSVector2; }
            set { KSVector2 = value; }
        }

        public UnityEngine.Vector2[] Vector2Array
        {
            get
            {
                float[] floats = FloatArray;
                if (floats == null) return null;
                // Pairs of floats, rounded up: 3 floats give 2 vectors.
                UnityEngine.Vector2[] vector2s = new UnityEngine.Vector2[(floats.Length + 1) / 2];

                for (int i = 0; i < floats.Length; ++i)
                {
                    int index = i / 2;
                    int member = i % 2;
                    vector2s[index][member] = floats[i];
                }

                return vector2s;
            }
            set
            {
                if (value == null)
                {
                    FloatArray = null;
                    return;
                }

                float[] floats = new float[value.Length * 2];

                for (int i = 0; i < floats.Length; ++i)
                {
                    int index = i / 2;
                    int member = i % 2;
                    floats[i] = value[index][member];
                }

                FloatArray = floats;
            }
        }

        public static implicit operator ksMultiType(UnityEngine.Vector2 value) { return new ksMultiType(value); }
        /// <summary>
        /// A null reference converts to Vector2.zero.
        /// </summary>
        public static implicit operator UnityEngine.Vector2(ksMultiType value) { return value == null ? Vector2.zero : value.Vector2; }

        public static implicit operator ksMultiType(UnityEngine.Vector2[] value) { return new ksMultiType() { Vector2Array = value }; }
        public static implicit operator UnityEngine.Vector2[](ksMultiType value) { return value == null ? null : value.Vector2Array; }

        //=========================
        // unity quaternion
        //=========================
        public UnityEngine.Quaternion Quaternion
        {
            // Converts through KSQuaternion, storing a FLOAT_ARRAY in the same layout.
            get { return KSQuaternion; }
            set { KSQuaternion = value; }
        }

        public UnityEngine.Quaternion[] QuaternionArray
        {
            get
            {
                float[] floats = FloatArray;
                if (floats == null) return null;
                // Quaternion's indexer maps 0 to 3 to x, y, z and w, so each group of four floats
                // fills one rotation in that order.
                UnityEngine.Quaternion[] quaternions = new UnityEngine.Quaternion[(floats.Length + 3) / 4];

                for (int i = 0; i < floats.Length; ++i)
                {
                    int index = i / 4;
                    int member = i % 4;
                    quaternions[index][member] = floats[i];
                }

                return quaternions;
            }
            set
            {
                if (value == null)
                {
                    FloatArray = null;
                    return;
                }

                float[] floats = new float[value.Length * 4];

                for (int i = 0; i < floats.Length; ++i)
                {
                    int index = i / 4;
                    int member = i % 4;
                    floats[i] = value[index][member];
                }

                FloatArray = floats;
            }
        }

        public static implicit operator ksMultiType(UnityEngine.Quaternion value) { return new ksMultiType(value); }
        /// <summary>
        /// A null reference converts to Quaternion.identity.
        /// </summary>
        public static implicit operator UnityEngine.Quaternion(ksMultiType value) { return value == null ? Quaternion.identity : value.Quaternion; }

        public static implicit operator ksMultiType(UnityEngine.Quaternion[] value) { return new ksMultiType() { QuaternionArray = value }; }
        public static implicit operator UnityEngine.Quaternion[](ksMultiType value) { return value == null ? null : value.QuaternionArray; }

        //=========================
        // unity color
        //=========================
        public UnityEngine.Color Color
        {
            // Converts through KSColor, storing a FLOAT_ARRAY in the same layout.
            get { return KSColor; }
            set { KSColor = value; }
        }

        public UnityEngine.Color[] ColorArray
        {
            get
            {
                float[] floats = FloatArray;
                if (floats == null) return null;
                // Color's indexer maps 0 to 3 to r, g, b and a, so each group of four floats is
                // one colour in that order.
                UnityEngine.Color[] colors = new Color[(floats.Length + 3) / 4];

                for (int i = 0; i < floats.Length; ++i)
                {
                    int index = i / 4;
                    int member = i % 4;
                    colors[index][member] = floats[i];
                }

                return colors;
            }
            set
            {
                if (value == null)
                {
                    FloatArray = null;
                    return;
                }

                float[] floats = new float[value.Length * 4];

                for (int i = 0; i < floats.Length; ++i)
                {
                    int index = i / 4;
                    int member = i % 4;
                    floats[i] = value[index][member];
                }

                FloatArray = floats;
            }
        }

        public static implicit operator ksMultiType(UnityEngine.Color value) { return new ksMultiType(value); }
        /// <summary>
        /// A null reference converts to Color.clear, with all four components 0.
        /// </summary>
        public static implicit operator UnityEngine.Color(ksMultiType value) { return value == null ? Color.clear : value.Color; }

        /// <summary>
        /// Built with an object initializer like the other Unity array conversions, since no
        /// constructor takes Color[].
        /// </summary>
        public static implicit operator ksMultiType(UnityEngine.Color[] value) { return new ksMultiType() { ColorArray = value }; }
        public static implicit operator UnityEngine.Color[](ksMultiType value) { return value == null ? null : value.ColorArray; }

        //=========================
        // mono-only types
        //=========================
        internal class MultiTypeUnityExtender
        {
            /// <summary>
            /// Registers the Unity vector, quaternion and colour types in the shared Initialize and
            /// Convert tables. Each entry goes through its Unity property and so uses the
            /// float-array layout. It runs once, when the static UnityExtender field is
            /// initialized; from then on, IsSupported and the runtime-typed constructor accept
            /// these types.
            /// </summary>
            public MultiTypeUnityExtender()
            {
                //----------------------------
                // UnityEngine.Vector3
                //----------------------------
                Initialize[typeof(Vector3)] = (multiType, value) => { multiType.Vector3 = (Vector3)value; };
                Initialize[typeof(Vector3[])] = (multiType, value) => { multiType.Vector3Array = (Vector3[])value; };

                Convert[typeof(Vector3)] = (multiType) => multiType.Vector3;
                Convert[typeof(Vector3[])] = (multiType) => multiType.Vector3Array;

                //----------------------------
                // UnityEngine.Vector2
                //----------------------------
                Initialize[typeof(Vector2)] = (multiType, value) => { multiType.Vector2 = (Vector2)value; };
                Initialize[typeof(Vector2[])] = (multiType, value) => { multiType.Vector2Array = (Vector2[])value; };

                Convert[typeof(Vector2)] = (multiType) => multiType.Vector2;
                Convert[typeof(Vector2[])] = (multiType) => multiType.Vector2Array;

                //----------------------------
                // UnityEngine.Quaternion
                //----------------------------
                Initialize[typeof(Quaternion)] = (multiType, value) => { multiType.Quaternion = (Quaternion)value; };
                Initialize[typeof(Quaternion[])] = (multiType, value) => { multiType.QuaternionArray = (Quaternion[])value; };

                Convert[typeof(Quaternion)] = (multiType) => multiType.Quaternion;
                Convert[typeof(Quaternion[])] = (multiType) => multiType.QuaternionArray;

                //----------------------------
                // UnityEngine.Color
                //----------------------------
                Initialize[typeof(Color)] = (multiType, value) => { multiType.Color = (Color)value; };
                Initialize[typeof(Color[])] = (multiType, value) => { multiType.ColorArray = (Color[])value; };

                Convert[typeof(Color)] = (multiType) => multiType.Color;
                Convert[typeof(Color[])] = (multiType) => multiType.ColorArray;
            }
        }
        #endregion

    }
}
