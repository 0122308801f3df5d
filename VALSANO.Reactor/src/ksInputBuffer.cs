/*
 * Reads values back, in order, from a byte array laid out like ksOutputBuffer's output, using one
 * cursor that moves forward as each Get call consumes its bytes. Scalars are read at the cursor
 * with BitConverter. Strings and arrays begin with a 4-byte count, where -1 means null and 0 means
 * empty, and EnsureAvailable rejects counts the remaining bytes cannot hold before anything is
 * allocated or copied. Calls must mirror the writer's order and types exactly, because nothing in
 * the data marks what type comes next; Reset rewinds the cursor so the same data can be read
 * again.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VALSANO.Reactor
{
  public class ksInputBuffer
  {
    /// <summary>
    /// The whole message, read in place rather than copied, so changes the caller makes to that
    /// array show up in later reads.
    /// </summary>
    private byte[] m_buffer = null;

    /// <summary>
    /// Index of the next unread byte; each Get moves it forward by exactly the bytes it consumed.
    /// </summary>
    private int m_offset = 0;

    public bool EndOfData
    {
      get
      {
        // True only when the cursor sits exactly at the end, for example after reading one int
        // from a 4-byte array.
        return m_offset == m_buffer.Length;
      }
    }

    public ksInputBuffer(byte[] data)
    {
      m_buffer = data;
      m_offset = 0;
    }

    public void Reset()
    {
      m_offset = 0;
    }

    /// <summary>
    /// Reads raw bytes with no length prefix, the counterpart of ksOutputBuffer.WriteBytes, so the
    /// caller must already know the length; a length of 0 returns an empty array and leaves the
    /// cursor in place.
    /// </summary>
    public byte[] GetBytes(int length)
    {
      if (length > 0)
      {
        EnsureAvailable(length);
      }

      byte[] bytes = new byte[length];

      if (length > 0)
      {
        Buffer.BlockCopy(m_buffer, m_offset, bytes, 0, length);

        m_offset += length;
      }

      return bytes;
    }

    public T Get<T>() where T : struct
    {
      // The size comes from Marshal.SizeOf, the same size ksOutputBuffer.Write<T> reserves, so
      // reader and writer stay in step.
      T value = ksFixedDataParser.ParseFromBytes<T>(m_buffer, m_offset);

      m_offset += Marshal.SizeOf(typeof(T));

      return value;
    }

    public bool GetBool()
    {
      // Any nonzero byte reads as true, although the writer only ever stores 0 or 1.
      bool value = m_buffer[m_offset] > 0;
      m_offset++;
      return value;
    }

    public byte GetByte()
    {
      byte value = m_buffer[m_offset];
      m_offset++;
      return value;
    }

    public char GetChar()
    {
      // A char takes 2 bytes; BitConverter reads in the machine's byte order, the same order the
      // writer's BitConverter.GetBytes produced, so both ends must share endianness.
      char value = BitConverter.ToChar(m_buffer, m_offset);
      m_offset += 2;
      return value;
    }

    public short GetShort()
    {
      short value = BitConverter.ToInt16(m_buffer, m_offset);
      m_offset += 2;
      return value;
    }

    public ushort GetUShort()
    {
      ushort value = BitConverter.ToUInt16(m_buffer, m_offset);
      m_offset += 2;
      return value;
    }

    public int GetInt()
    {
      int value = BitConverter.ToInt32(m_buffer, m_offset);
      m_offset += 4;
      return value;
    }

    public uint GetUInt()
    {
      uint value = BitConverter.ToUInt32(m_buffer, m_offset);
      m_offset += 4;
      return value;
    }

    public long GetLong()
    {
      long value = BitConverter.ToInt64(m_buffer, m_offset);
      m_offset += 8;
      return value;
    }

    public ulong GetULong()
    {
      ulong value = BitConverter.ToUInt64(m_buffer, m_offset);
      m_offset += 8;
      return value;
    }

    public float GetFloat()
    {
      float value = BitConverter.ToSingle(m_buffer, m_offset);
      m_offset += 4;
      return value;
    }

    public double GetDouble()
    {
      double value = BitConverter.ToDouble(m_buffer, m_offset);
      m_offset += 8;
      return value;
    }

    public string GetString()
    {
      // The prefix counts UTF-8 bytes, not characters: "héllo" arrives as a count of 6 followed by
      // 6 bytes, and the cursor moves 4 + 6 = 10.
      int length = GetInt();

      if (length == -1)
      {
        return null;
      }
      else if (length == 0)
      {
        return string.Empty;
      }
      else
      {
        // Any negative count other than -1 ends up here and throws, because EnsureAvailable
        // rejects negative byte counts.
        EnsureAvailable(length);

        string value = Encoding.UTF8.GetString(m_buffer, m_offset, length);

        m_offset += length;

        return value;
      }      
    }

    public bool[] GetBoolArray()
    {
      int length = GetInt();

      if (length == -1)
      {
        return null;
      }
      else if (length == 0)
      {
        return new bool[0];
      }
      else
      {
        // The byte count is computed in long so that a huge count cannot overflow, and a negative
        // count is mapped to -1 so that EnsureAvailable throws; 10 flags need 1 + (9 >> 3) = 2
        // bytes.
        EnsureAvailable(length < 0 ? -1L : 1L + ((length - 1L) >> 3));

        int subBufferLength = 1 + ((length - 1) >> 3);
        bool[] data = new bool[length];
        int bits = 0;
        int i = 0;
        int j = 0;

        for (i = 0; i < subBufferLength; ++i)
        {
          bits = m_buffer[m_offset + i];
          j = 0;

          // Bit j of byte i holds flag i * 8 + j, least significant bit first, matching the
          // writer's packing; length counts down so the loop stops at the last flag inside a
          // partial final byte.
          while (length > 0 && j != 8)
          {
            data[(i << 3) + j] = (bits & (1 << j)) > 0;
            ++j;
            --length;
          }
        }

        // The cursor moves by whole bytes, so the unused high bits of the last byte are skipped.
        m_offset += subBufferLength;

        return data;
      }
    }

    public byte[] GetByteArray()
    {
      // Each typed reader passes its element size in bytes to GetArray, for example 2 for char and
      // 8 for double.
      return GetArray<byte>(1 * sizeof(byte));
    }

    public char[] GetCharArray()
    {
      return GetArray<char>(1 * sizeof(char));
    }

    public short[] GetShortArray()
    {
      return GetArray<short>(1 * sizeof(short));
    }

    public ushort[] GetUShortArray()
    {
      return GetArray<ushort>(1 * sizeof(ushort));
    }

    public int[] GetIntArray()
    {
      return GetArray<int>(1 * sizeof(int));
    }

    public uint[] GetUIntArray()
    {
      return GetArray<uint>(1 * sizeof(uint));
    }

    public long[] GetLongArray()
    {
      return GetArray<long>(1 * sizeof(long));
    }

    public ulong[] GetULongArray()
    {
      return GetArray<ulong>(1 * sizeof(ulong));
    }

    public float[] GetFloatArray()
    {
      return GetArray<float>(1 * sizeof(float));
    }

    public double[] GetDoubleArray()
    {
      return GetArray<double>(1 * sizeof(double));
    }

    public string[] GetStringArray()
    {
      int length = GetInt();

      if (length == -1)
      {
        return null;
      }
      else if (length == 0)
      {
        return new string[0];
      }
      else
      {
        // Every string is preceded by at least its 4 byte length.
        EnsureAvailable(length < 0 ? -1L : (long)length * sizeof(int));

        // Each element is read through GetString, so each element can itself be null or empty.
        string[] value = new string[length];

        for (int i = 0; i < length; ++i)
        {
          value[i] = GetString();
        }

        return value;
      }
    }

    /// <summary>
    /// Expects a length-prefixed byte array as written by ksOutputBuffer.Write(ksIBufferable), and
    /// fills a fresh T through FromBytes.
    /// </summary>
    public T GetBufferable<T>() where T : ksIBufferable, new()
    {
      byte[] bytes = GetByteArray();

      if (bytes != null)
      {
        T value = new T();

        value.FromBytes(bytes);

        return value;
      }
      else
      {
        // User of this method must set the value to a new instance if it is null.  We cannot create a new instance
        // here because the constraint is not specific enough for T to be assignable.

        return default(T);
      }
    }

    /// <summary>
    /// The payload is a length-prefixed byte array decoded through ksBitIStream; a -1 prefix gives
    /// null instead of an empty object.
    /// </summary>
    public ksMultiType GetMultiType()
    {
      byte[] bytes = GetByteArray();

      if (bytes != null)
      {
        ksMultiType value = new ksMultiType();
        ksBitIStream stream = new ksBitIStream(bytes);

        MultiTypeSerializer.Deserialize(value, stream);

        return value;
      }
      else
      {
        return null;
      }
    }

    private T[] GetArray<T>(int sizeOf)
    {
      int length = GetInt();

      if (length == -1)
      {
        return null;
      }
      else if (length == 0)
      {
        return new T[0];
      }
      else
      {
        // The total is checked in long before allocating, so a bad count such as 2^30 ints throws
        // here instead of overflowing or allocating a huge array; once the check passes, length *
        // sizeOf is at most the buffer length and fits in int.
        EnsureAvailable(length < 0 ? -1L : (long)length * sizeOf);

        T[] value = new T[length];
        int bytes = length * sizeOf;

        // Buffer.BlockCopy copies raw bytes into the primitive array, so the elements take the
        // machine's byte order.
        Buffer.BlockCopy(m_buffer, m_offset, value, 0, bytes);
        m_offset += bytes;

        return value;
      }
    }

    private void EnsureAvailable(long byteCount)
    {
      // Throws before any allocation or copy, leaving the cursor where it was.
      if (byteCount < 0 || byteCount > m_buffer.Length - m_offset)
      {
        throw new ArgumentOutOfRangeException("byteCount", "Not enough data remaining in the buffer.");
      }
    }
  }
}
