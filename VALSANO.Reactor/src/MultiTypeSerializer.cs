/*
 * Converts a ksMultiType value to and from a bit stream through two extension methods, with one
 * branch per type tag. Serialize writes a 4-bit tag and then the payload. Deserialize reads the
 * tag and fills the same object, so the two switches must stay in step, case by case. Arrays are
 * prefixed with an encoded length, where -1 stands for a null array and no elements follow.
 * Floats, strings, bool arrays and byte arrays are copied from the raw Data bytes, while the
 * integer kinds go through typed properties and encoded values.
 */
using System;

namespace VALSANO.Reactor
{
	public static class MultiTypeSerializer
	{
		/// <summary>
		/// The tag goes out first because Deserialize picks its branch from those 4 bits before
		/// reading anything else.
		/// </summary>
		public static void Serialize(this ksMultiType multiType, ksBitOStream output)
		{

			// A null value is replaced rather than rejected, so the reader still finds a tag and a
			// payload, here the int 0 that the warning names.
			if (multiType == null)
			{
				ksLog.Warning("Null multitype value detected.  Defaulting to int = 0");
				multiType = new ksMultiType(0);
			}

			ksMultiType.Types type = multiType.Type;
			byte[] value = multiType.Data;
			// The tag takes 4 bits, so only values 0 to 15 fit, and Deserialize reads the same
			// width.
			output.WriteBits((byte) type, 4);

			int arrayLength = multiType.ArrayLength;
			switch (type)
			{
				case ksMultiType.Types.INT:
					output.WriteEncodedValue(multiType.Int);
					break;
				case ksMultiType.Types.INT_ARRAY:
					output.WriteEncodedValue(arrayLength);
					// -1 is the null marker: the length is written but no elements follow, and
					// Deserialize sets the array to null when it reads it.
					if (arrayLength != -1)
					{
						int[] intArray = multiType.IntArray;
						for (int i = 0; i < arrayLength; i++)
						{
							output.WriteEncodedValue(intArray[i]);
						}
					}
					break;
				case ksMultiType.Types.FLOAT:
					// The float's 4 stored bytes are sent as one raw 32-bit pattern, so the value
					// crosses exactly as stored, with no conversion.
					uint floatUint = ksFixedDataParser.ParseFromBytes<uint>(value, 0);
					output.WriteBits(floatUint, 32);
					break;
				case ksMultiType.Types.FLOAT_ARRAY:
					output.WriteEncodedValue(arrayLength);
					if (arrayLength != -1)
					{
						for (int i = 0; i < arrayLength; i++)
						{
							// Element i sits at byte offset i*4 in Data, so with 3 floats the
							// reads come from offsets 0, 4 and 8.
							uint floatInt = ksFixedDataParser.ParseFromBytes<uint>(value, i * 4);
							output.WriteBits(floatInt, 32);
						}
					}
					break;
				case ksMultiType.Types.STRING:
					// Data for a string starts with a 4-byte int prefix, which is skipped here;
					// with 9 bytes of Data, 5 is written as the length, followed by bytes 4 to 8.
					int index = System.Runtime.InteropServices.Marshal.SizeOf(typeof(int));
					output.WriteEncodedValue((uint) (value.Length - index));
					for (int i = index; i < value.Length; i++)
					{
						uint c = value[i];
						output.WriteBits(c, 8);
					}
					break;
				case ksMultiType.Types.STRING_ARRAY:
					output.WriteEncodedValue(arrayLength);
					if (arrayLength != -1)
					{
						int k = 0;
						int size = 0;
						for (int i = 0; i < arrayLength; i++)
						{
							// Data is a run of entries, each a 4-byte length followed by that many
							// bytes, and k walks across them; strings of 2 and 3 bytes occupy 13
							// bytes and go out as 2, two bytes, 3, three bytes.
							size = ksFixedDataParser.ParseFromBytes<int>(value, k);
							k += 4;

							output.WriteEncodedValue((uint) size);
							int end = k + size;

							for (; k < end; k++)
							{
								uint c = value[k];
								output.WriteBits(c, 8);
							}
						}
					}
					break;
				case ksMultiType.Types.BOOL:
					output.WriteBits((uint) (multiType.Bool ? 1 : 0), 1);
					break;
				case ksMultiType.Types.BOOL_ARRAY:
					output.WriteEncodedValue(arrayLength);

					if (arrayLength == -1)
					{
						return;
					}

					// Bools are packed 8 per byte in Data, and this loop runs over Data's length,
					// not over arrayLength.
					for (int i = 0; i < value.Length; i++)
					{
						uint b = value[i];
						// Only the last byte is trimmed to the bits still owed: for 10 bools, two
						// bytes go out as 8 bits and then ((10-1)%8)+1 = 2 bits, while for 16
						// bools the last byte still sends 8.
						int bitCount = i + 1 == value.Length ? (((arrayLength - 1) % 8) + 1) : 8;
						output.WriteBits(b, bitCount);
					}
					break;
				case ksMultiType.Types.UINT:
					output.WriteEncodedValue(multiType.UInt);
					break;
				case ksMultiType.Types.UINT_ARRAY:
					output.WriteEncodedValue(arrayLength);

					if (arrayLength == -1)
					{
						return;
					}

					uint[] uintArray = multiType.UIntArray;

					for (int i = 0; i < arrayLength; i++)
					{
						output.WriteEncodedValue(uintArray[i]);
					}
					break;
				case ksMultiType.Types.BYTE:
					output.WriteBits(multiType.Byte, 8);
					break;
				case ksMultiType.Types.BYTE_ARRAY:
					output.WriteEncodedValue(arrayLength);

					if (arrayLength == -1)
					{
						return;
					}

					for (int i = 0; i < arrayLength; i++)
					{
						output.WriteBits(value[i], 8);
					}
					break;
				case ksMultiType.Types.LONG:
					output.WriteEncodedValue(multiType.Long);
					break;
				case ksMultiType.Types.LONG_ARRAY:
					output.WriteEncodedValue(arrayLength);
					if (arrayLength != -1)
					{
						long[] longArray = multiType.LongArray;
						for (int i = 0; i < arrayLength; i++)
						{
							output.WriteEncodedValue(longArray[i]);
						}
					}
					break;
				// Any other tag is sent as Data's byte count followed by each byte at 8 bits.
				default:
					output.WriteEncodedValue(value.Length);
					for (int i = 0; i < value.Length; i++)
					{
						output.WriteBits(value[i], 8);
					}
					break;
			}
		}

		/// <summary>
		/// Fills the given object in place from the stream, following the layout that Serialize
		/// writes for each tag.
		/// </summary>
		public static void Deserialize(this ksMultiType multiType, ksBitIStream input)
		{
			// The tag is masked to its low nibble, so any value read maps to 0 to 15.
			ksMultiType.Types type = (ksMultiType.Types) input.ReadBits(4) & (ksMultiType.Types) 0x0F;

			byte[] value = new byte[0];
			// length starts at 1, so the scalar tags, and STRING, whose own count lives in
			// stringLength, leave ArrayLength at 1.
			int length = 1;

			switch (type)
			{
				case ksMultiType.Types.INT:
					multiType.Int = (int) input.ReadEncodedInt();
					break;
				case ksMultiType.Types.INT_ARRAY:
					// Each length from the stream passes through input.CheckLength before any
					// array is allocated, and the -1 null marker is then tested on its result.
					length = input.CheckLength(input.ReadEncodedInt(), 1);

					if (length == -1)
					{
						multiType.IntArray = null;
					}
					else
					{
						int[] intArray = new int[length];

						for (int i = 0; i < length; i++)
						{
							intArray[i] = (int) input.ReadEncodedInt();
						}
						multiType.IntArray = intArray;
					}
					break;
				case ksMultiType.Types.FLOAT:
					value = new byte[4];
					// The 32 raw bits are written back into a 4-byte buffer, mirroring how
					// Serialize read them, and Type and Data are then set directly rather than
					// through a float property.
					ksFixedDataWriter.WriteData<uint>(value, 4, 0, input.ReadBits(32));

					multiType.Type = type;
					multiType.Data = value;
					break;
				case ksMultiType.Types.FLOAT_ARRAY:
					length = input.CheckLength(input.ReadEncodedInt(), 1);

					if (length == -1)
					{
						multiType.FloatArray = null;
					}
					else
					{
						int size = length * 4;
						value = new byte[size];

						for (int i = 0; i < length; i++)
						{
							int offset = i * 4;
							ksFixedDataWriter.WriteData<uint>(value, size, offset, input.ReadBits(32));
						}

						multiType.Type = type;
						multiType.Data = value;
					}
					break;
				case ksMultiType.Types.STRING:
					uint stringLength = (uint)input.CheckLength(input.ReadEncodedUInt(), 8);
					int size1 = System.Runtime.InteropServices.Marshal.SizeOf(typeof(int));
					// The 4-byte length prefix is rebuilt in front of the characters so Data has
					// the shape Serialize expects: 5 characters give 9 bytes, with 5 stored at
					// offset 0.
					value = new byte[stringLength + size1];
					ksFixedDataWriter.WriteData<int>(value, value.Length, 0, (int)stringLength);

					for (int i = 0; i < stringLength; i++)
					{
						value[i + size1] = (byte) input.ReadBits(8);
					}

					multiType.Type = type;
					multiType.Data = value;

					break;
				case ksMultiType.Types.STRING_ARRAY:
					length = input.CheckLength(input.ReadEncodedInt(), 1);

					if (length == -1)
					{
						multiType.StringArray = null;
					}
					else
					{
						int index = 0;
						uint _length = 0;
						value = new byte[0];

						for (int i = 0; i < length; i++)
						{
							_length = (uint)input.CheckLength(input.ReadEncodedUInt(), 8);

							// value grows by 4 plus the string's length for each entry, and index
							// points at the next free byte; after strings of 2 and 3 bytes it ends
							// at 13.
							System.Array.Resize<byte>(ref value, value.Length + 4 + (int) _length);
							ksFixedDataWriter.WriteData<int>(value, value.Length, index, (int) _length);
							index += 4;

							int end = index + (int)_length;
							for (; index < end; index++)
							{
								value[index] = (byte) input.ReadBits(8);
							}
						}

						multiType.Type = type;
						multiType.Data = value;
					}
					break;
				case ksMultiType.Types.BOOL:
					value = new byte[1];
					value[0] = (byte) (input.ReadBits(1) & 0x01);

					multiType.Type = type;
					multiType.Data = value;
					break;
				case ksMultiType.Types.BOOL_ARRAY:
					length = input.CheckLength(input.ReadEncodedInt(), 1);

					if (length == -1)
					{
						multiType.BoolArray = null;
					}
					else
					{
						// The byte count is length divided by 8, rounded up: 10 bools need 2
						// bytes, 16 bools need 2, and 0 bools need none, so the loop below does
						// not run.
						value = new byte[(length / 8) + (length % 8 == 0 ? 0 : 1)];

						for (int i = 0; i < value.Length; i++)
						{
							// The last byte takes only the leftover bits, matching Serialize, so
							// for 10 bools the second read is 2 bits.
							int bitCount = i + 1 == value.Length ? ((length - 1) % 8) + 1 : 8;
							value[i] = (byte) input.ReadBits(bitCount);
						}

						multiType.Type = type;
						multiType.Data = value;
					}
					break;
				case ksMultiType.Types.UINT:
					multiType.UInt = input.ReadEncodedUInt();
					break;
				case ksMultiType.Types.UINT_ARRAY:
					length = input.CheckLength(input.ReadEncodedInt(), 1);

					if (length == -1)
					{
						multiType.UIntArray = null;
					}
					else
					{
						uint[] uintArray = new uint[length];

						for (int i = 0; i < length; i++)
						{
							uintArray[i] = input.ReadEncodedUInt();
						}

						multiType.UIntArray = uintArray;
					}

					break;
				case ksMultiType.Types.BYTE:
					multiType.Byte = (byte) input.ReadBits(8);
					break;
				case ksMultiType.Types.LONG:
					multiType.Long = (long) input.ReadEncodedLong();
					break;
				case ksMultiType.Types.LONG_ARRAY:
					length = input.CheckLength(input.ReadEncodedInt(), 1);

					if (length == -1)
					{
						multiType.LongArray = null;
					}
					else
					{
						long[] longArray = new long[length];

						for (int i = 0; i < length; i++)
						{
							longArray[i] = (long) input.ReadEncodedLong();
						}

						multiType.LongArray = longArray;
					}
					break;
				// BYTE_ARRAY has no case of its own here, so it lands in this branch along with
				// any unlisted tag; it is read as a length and that many raw bytes, and the tag is
				// kept on the object.
				default:
					length = input.CheckLength(input.ReadEncodedInt(), 1);

					if (length == -1)
					{
						multiType.ByteArray = null;
					}
					else
					{
						value = new byte[length];

						for (int i = 0; i < length; i++)
						{
							value[i] = (byte) input.ReadBits(8);
						}

						multiType.Type = type;
						multiType.Data = value;
					}
					break;
			}

			// Set after every branch so that the length read from the stream, or 1 for scalars, is
			// the value the object holds last, whatever the setters above did.
			multiType.ArrayLength = length;
		}
	}
}
