/*
 * Builds a network message by appending each written value as its own small byte array while
 * keeping a running total of their sizes. GetBytes joins the pieces in order into one array, and
 * Flush does the same and then empties the buffer. Scalars go through BitConverter, strings and
 * arrays get a 4-byte count first with -1 for null, and flag arrays are packed eight per byte,
 * which is the layout ksInputBuffer reads back. m_totalBufferSize must equal the sum of the piece
 * lengths, so every method that adds to m_subbuffers also adds the same count.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace VALSANO.Reactor
{
  public class ksOutputBuffer
  {
    /// <summary>
    /// Pieces in write order; nothing is merged until GetBytes, so each Write costs only one small
    /// allocation.
    /// </summary>
    private List<byte[]> m_subbuffers = new List<byte[]>();

    private int m_totalBufferSize = 0;

    /// <summary>
    /// Returns the live list rather than a copy, which lets Write(ksOutputBuffer) take over another
    /// buffer's pieces.
    /// </summary>
    public List<byte[]> Subbuffers
    {
      get
      {
        return m_subbuffers;
      }
    }

    public int Length
    {
      get
      {
        return m_totalBufferSize;
      }
    }

    /// <summary>
    /// Copies the input, so later changes by the caller do not alter the message; it adds no length
    /// prefix, so the reader must call GetBytes with the known length.
    /// </summary>
    public void WriteBytes(byte[] bytes)
    {
      byte[] buffer_copy = new byte[bytes.Length];
      Buffer.BlockCopy(bytes, 0, buffer_copy, 0, bytes.Length);
      m_subbuffers.Add(buffer_copy);
      m_totalBufferSize += bytes.Length;
    }

    public void Write(bool value)
    {
      // Stored as exactly 0 or 1.
      m_subbuffers.Add(new byte[] { (byte)(value ? 1 : 0) });
      m_totalBufferSize += 1;
    }

    public void Write<T>(T value) where T : struct
    {
      // Sized by Marshal.SizeOf, matching the advance in ksInputBuffer.Get<T>.
      byte[] buffer = new byte[Marshal.SizeOf(typeof(T))];

      ksFixedDataWriter.WriteData(buffer, buffer.Length, 0, value);
      m_subbuffers.Add(buffer);
      m_totalBufferSize += buffer.Length;
    }

    public void Write(byte value)
    {
      m_subbuffers.Add(new byte[] { value });
      m_totalBufferSize += 1;
    }

    public void Write(char value)
    {
      m_subbuffers.Add(BitConverter.GetBytes(value));
      m_totalBufferSize += 2;
    }

    public void Write(short value)
    {
      m_subbuffers.Add(BitConverter.GetBytes(value));
      m_totalBufferSize += 2;
    }

    public void Write(ushort value)
    {
      m_subbuffers.Add(BitConverter.GetBytes(value));
      m_totalBufferSize += 2;
    }

    public void Write(int value)
    {
      m_subbuffers.Add(BitConverter.GetBytes(value));
      m_totalBufferSize += 4;
    }

    public void Write(uint value)
    {
      m_subbuffers.Add(BitConverter.GetBytes(value));
      m_totalBufferSize += 4;
    }

    public void Write(long value)
    {
      m_subbuffers.Add(BitConverter.GetBytes(value));
      m_totalBufferSize += 8;
    }

    public void Write(ulong value)
    {
      m_subbuffers.Add(BitConverter.GetBytes(value));
      m_totalBufferSize += 8;
    }

    public void Write(float value)
    {
      m_subbuffers.Add(BitConverter.GetBytes(value));
      m_totalBufferSize += 4;
    }

    public void Write(double value)
    {
      m_subbuffers.Add(BitConverter.GetBytes(value));
      m_totalBufferSize += 8;
    }

    public void Write(string value)
    {
      if (value == null)
      {
        // Only the 4-byte -1 marker is written, and the reader turns it back into null.
        Write(-1);
      }
      else if (value.Length == 0)
      {
        Write(0);
      }
      else
      {
        // The prefix is the UTF-8 byte count, which can exceed value.Length: "a€" has 2 characters
        // but is written as a count of 4 followed by 1 + 3 bytes.
        byte[] bytes = Encoding.UTF8.GetBytes(value);

        Write(bytes.Length);
        m_subbuffers.Add(bytes);
        m_totalBufferSize += bytes.Length;
      }
    }

    public void Write(bool[] value)
    {
      if (value == null)
      {
        Write(-1);
      }
      else
      {
        Write(value.Length);

        if (value.Length != 0)
        {
          // Rounds up to whole bytes, so 10 flags need 1 + (9 >> 3) = 2 bytes.
          int subBufferLength = 1 + ((value.Length - 1) >> 3);
          byte[] buffer = new byte[subBufferLength];
          int bits = 0;
          int n = 0;
          int k = 0;

          foreach (bool v in value)
          {
            if (v)
            {
              // Flag n of each group of eight goes to bit n, least significant first, so {true,
              // false, true} packs into one byte 0b101 = 5.
              bits |= 1 << n;
            }

            n++;

            if (n == 8)
            {
              buffer[k++] = (byte)bits;
              bits = 0;
              n = 0;
            }
          }

          // Stores the last partial byte, whose unused high bits stay 0.
          if (n != 0)
          {
            buffer[k] = (byte)bits;
          }

          m_subbuffers.Add(buffer);
          m_totalBufferSize += subBufferLength;
        }
      }
    }

    public void Write(byte[] value)
    {
      // Each typed overload passes its element size so that the private Write(Array, int) can
      // byte-copy the whole array in one step.
      Write(value, sizeof(byte));
    }

    public void Write(char[] value)
    {
      Write(value, sizeof(char));
    }

    public void Write(short[] value)
    {
      Write(value, sizeof(short));
    }

    public void Write(ushort[] value)
    {
      Write(value, sizeof(ushort));
    }

    public void Write(int[] value)
    {
      Write(value, sizeof(int));
    }

    public void Write(uint[] value)
    {
      Write(value, sizeof(uint));
    }

    public void Write(long[] value)
    {
      Write(value, sizeof(long));
    }

    public void Write(ulong[] value)
    {
      Write(value, sizeof(ulong));
    }

    public void Write(float[] value)
    {
      Write(value, sizeof(float));
    }

    public void Write(double[] value)
    {
      Write(value, sizeof(double));
    }

    public void Write(string[] value)
    {
      if (value == null)
      {
        Write(-1);
      }
      else
      {
        int n = value.Length;

        Write(n);

        for (int i = 0; i < n; ++i)
        {
          // Each element gets its own prefix, so null and empty strings inside the array keep
          // their distinct values on the way back.
          Write(value[i]);
        }
      }
    }

    public void Write(ksOutputBuffer value)
    {
      if (value != null)
      {
        // Adds references to the other buffer's pieces without copying them; a null buffer writes
        // nothing, not even a -1 marker.
        m_subbuffers.AddRange(value.Subbuffers);

        m_totalBufferSize += value.Length;
      }
    }

    public void Write(ksIBufferable value)
    {
      if (value == null)
      {
        Write(-1);
      }
      else
      {
        // The bytes go out as a length-prefixed array, which is the form GetBufferable reads back.
        Write(value.GetBytes());
      }
    }

    public void Write(ksMultiType value)
    {
      List<byte> list = new List<byte>();
      ksBitOStream stream = new ksBitOStream(list);

      MultiTypeSerializer.Serialize(value, stream);

      stream.Align();

      // The serialized bytes are written as a length-prefixed array, which is the form
      // GetMultiType expects.
      Write(list.ToArray());
    }

    public void Clear()
    {
      m_subbuffers.Clear();
      m_totalBufferSize = 0;
    }

    public byte[] GetBytes()
    {
      // An empty buffer yields null rather than a zero-length array, and so does Flush.
      if (m_totalBufferSize > 0)
      {
        byte[] buffer = new byte[m_totalBufferSize];
        int offset = 0;

        foreach (var bytes in m_subbuffers)
        {
          Buffer.BlockCopy(bytes, 0, buffer, offset, bytes.Length);
          offset += bytes.Length;
        }

        return buffer;
      }
      else
      {
        return null;
      }
    }

    public byte[] Flush()
    {
      // The bytes are taken before Clear runs, so the returned array outlives the now-empty
      // buffer.
      byte[] buffer = GetBytes();
      Clear();

      return buffer;
    }

    private void Write(Array value, int sizeOf)
    {
      if (value == null)
      {
        Write(-1);
      }
      else if (value.LongLength > int.MaxValue)
      {
        // The element count must fit the signed 4-byte count prefix, so larger arrays are rejected
        // before anything is written.
        throw new ArgumentOutOfRangeException("Arrays too large.  Arrays must have less than " + int.MaxValue.ToString()
          + " elements to be added to the buffer.");
      }
      else
      {
        Write(value.Length);

        if (value.Length > 0)
        {
          int bytes = value.Length * sizeOf;
          byte[] dataArray = new byte[bytes];

          // BlockCopy copies primitive arrays byte by byte, so element count times sizeOf is the
          // exact byte total; for example, 3 doubles give 24 bytes.
          Buffer.BlockCopy(value, 0, dataArray, 0, bytes);

          m_subbuffers.Add(dataArray);
          m_totalBufferSize += bytes;
        }
      }
    }
  }
}
