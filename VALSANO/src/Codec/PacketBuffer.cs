/*
 * Keeps a growable byte array with separate read and write positions, so values appended at the
 * write end are consumed in the same order from the read end. Typed writes and reads go through
 * BitConverter and then through one shared path, WriteRange or TakeBytes, which grows the array or
 * advances the read position. Peeks read the same bytes at a given index without moving the read
 * position. Instances can come from a static pool shared by all threads under a lock: Acquire or
 * AcquireFrom with fromPool marks them, and Release hands them back after Reset.
 */
namespace Codec
{
    using System;
    using System.Collections.Generic;

    internal class PacketBuffer : ICloneable
    {
        /// <summary>
        /// Free pooled buffers used as a stack: Acquire takes the last entry and Release appends to
        /// the end, and every access locks on this list.
        /// </summary>
        private static List<PacketBuffer> pool = new List<PacketBuffer>();
        /// <summary>
        /// Once the pool holds this many buffers, Release drops a buffer instead of returning it.
        /// </summary>
        private static int maxPoolSize = 200;

        private byte[] data;
        /// <summary>
        /// The unread bytes are data[readIndex..writeIndex); Available, ToArray and ForEachByte are
        /// all built on this range.
        /// </summary>
        private int readIndex;
        private int writeIndex;
        private int readMark;
        private int writeMark;
        /// <summary>
        /// The constructors, Grow, TrimConsumed and Reset set this to data.Length, and Remaining is
        /// measured against it.
        /// </summary>
        private int capacity;
        /// <summary>
        /// Set on any buffer handed out by the pool path of Acquire or AcquireFrom; Release returns
        /// a buffer to the pool only when this flag is set.
        /// </summary>
        private bool pooled;

        /// <summary>
        /// Creates an empty buffer: nothing is readable yet and the whole array is free for
        /// writing.
        /// </summary>
        private PacketBuffer(int size)
        {
            this.data = new byte[size];
            this.capacity = size;
            this.readIndex = 0;
            this.writeIndex = 0;
        }

        /// <summary>
        /// Copies the input, so later changes to the caller's array don't reach the buffer; all
        /// copied bytes start out unread.
        /// </summary>
        private PacketBuffer(byte[] bytes)
        {
            this.data = new byte[bytes.Length];
            Array.Copy(bytes, 0, this.data, 0, this.data.Length);
            this.capacity = this.data.Length;
            this.readIndex = 0;
            this.writeIndex = bytes.Length;
        }

        /// <summary>
        /// Without fromPool every call allocates a new buffer of size bytes. With fromPool a free
        /// pooled buffer is reused when one exists, and size is then ignored, so the returned array
        /// may be smaller or larger than asked; writes grow it as needed.
        /// </summary>
        public static PacketBuffer Acquire(int size, bool fromPool = false)
        {
            PacketBuffer buffer;
            if (!fromPool)
            {
                return new PacketBuffer(size);
            }
            lock (pool)
            {
                if (pool.Count == 0)
                {
                    buffer = new PacketBuffer(size);
                    buffer.pooled = true;
                    return buffer;
                }
                int i = pool.Count - 1;
                buffer = pool[i];
                pool.RemoveAt(i);
                if (!buffer.pooled)
                {
                    buffer.pooled = true;
                }
                return buffer;
            }
        }

        /// <summary>
        /// With fromPool, a reused buffer was Reset by Release, so WriteArray places the bytes at
        /// its start. That write happens while the lock is held and grows the array if the bytes
        /// don't fit.
        /// </summary>
        public static PacketBuffer AcquireFrom(byte[] bytes, bool fromPool = false)
        {
            PacketBuffer buffer;
            if (!fromPool)
            {
                return new PacketBuffer(bytes);
            }
            lock (pool)
            {
                if (pool.Count == 0)
                {
                    buffer = new PacketBuffer(bytes);
                    buffer.pooled = true;
                    return buffer;
                }
                int i = pool.Count - 1;
                buffer = pool[i];
                buffer.WriteArray(bytes);
                pool.RemoveAt(i);
                if (!buffer.pooled)
                {
                    buffer.pooled = true;
                }
                return buffer;
            }
        }

        /// <summary>
        /// Rounds x up to a power of two by smearing the highest set bit into all lower bits and
        /// adding one. For example, 100 becomes 99, then 127, then 128; an exact power such as 128
        /// stays 128, and 0 gives 1.
        /// </summary>
        private int NextPowerOfTwo(int x)
        {
            if (x == 0)
            {
                return 1;
            }
            x--;
            x |= x >> 1;
            x |= x >> 2;
            x |= x >> 4;
            x |= x >> 8;
            x |= x >> 16;
            return x + 1;
        }

        /// <summary>
        /// Returns the array unchanged, so values keep BitConverter's byte order, which is the
        /// machine's native order.
        /// </summary>
        private byte[] PassThrough(byte[] bytes)
        {
            return bytes;
        }

        /// <summary>
        /// Reallocates only when requiredLength exceeds currentLength, and then doubles the
        /// rounded-up size. With 16 bytes and 40 required, 16*2 = 32 is too small, so the new array
        /// gets NextPowerOfTwo(40)*2 = 128 bytes. The first currentLength bytes are copied over,
        /// and the requested length is returned either way.
        /// </summary>
        private int Grow(int currentLength, int requiredLength)
        {
            if (requiredLength > currentLength)
            {
                int i = this.NextPowerOfTwo(currentLength) * 2;
                if (requiredLength > i)
                {
                    i = this.NextPowerOfTwo(requiredLength) * 2;
                }
                byte[] bytes = new byte[i];
                Array.Copy(this.data, 0, bytes, 0, currentLength);
                this.data = bytes;
                this.capacity = i;
            }
            return requiredLength;
        }

        /// <summary>
        /// Makes room for size more bytes at the write end. If the unread bytes start far enough
        /// in, Compact reclaims the consumed space instead of allocating. For example, capacity 16,
        /// write at 14, read at 10 and size 4 leave only 2 bytes free, so compaction moves the 4
        /// unread bytes to the front and frees 12.
        /// </summary>
        public void EnsureWritable(int size)
        {
            if (this.Remaining < size)
            {
                if (this.Offset >= size)
                {
                    this.Compact();
                }
                else
                {
                    this.Grow(this.data.Length, this.data.Length + size);
                }
            }
        }

        /// <summary>
        /// Moves the unread bytes to index 0 and shifts both positions down by the old read
        /// position; Available is unchanged and the same array is reused.
        /// </summary>
        public void Compact()
        {
            Buffer.BlockCopy(this.data, this.readIndex, this.data, 0, this.writeIndex - this.readIndex);
            this.writeIndex -= this.readIndex;
            this.readIndex = 0;
        }

        /// <summary>
        /// A non-positive count or a negative start writes nothing. Grow runs before the copy so
        /// the array always holds writeIndex + count bytes.
        /// </summary>
        public void WriteRange(byte[] bytes, int start, int count)
        {
            if (count <= 0 || start < 0)
            {
                return;
            }
            int i = count + this.writeIndex;
            int j = this.data.Length;
            this.Grow(j, i);
            Array.Copy(bytes, start, this.data, this.writeIndex, count);
            this.writeIndex = i;
        }

        public void WriteBytes(byte[] bytes, int count)
        {
            this.WriteRange(bytes, 0, count);
        }

        public void WriteArray(byte[] bytes)
        {
            this.WriteBytes(bytes, bytes.Length);
        }

        /// <summary>
        /// Appends other's unread bytes through a copy and leaves other's read position where it
        /// was; a null or empty buffer is ignored.
        /// </summary>
        public void WriteBuffer(PacketBuffer other)
        {
            if (other == null)
            {
                return;
            }
            if (other.Available <= 0)
            {
                return;
            }
            this.WriteArray(other.ToArray());
        }

        /// <summary>
        /// Each typed write appends the BitConverter bytes of the value: 2 for 16-bit values and
        /// char, 4 for 32-bit values and float, 8 for 64-bit values and double, and 1 for bool.
        /// </summary>
        public void WriteInt16(short value)
        {
            this.WriteArray(this.PassThrough(BitConverter.GetBytes(value)));
        }

        public void WriteUInt16(ushort value)
        {
            this.WriteArray(this.PassThrough(BitConverter.GetBytes(value)));
        }

        public void WriteInt32(int value)
        {
            this.WriteArray(this.PassThrough(BitConverter.GetBytes(value)));
        }

        public void WriteUInt32(uint value)
        {
            this.WriteArray(this.PassThrough(BitConverter.GetBytes(value)));
        }

        public void WriteInt64(long value)
        {
            this.WriteArray(this.PassThrough(BitConverter.GetBytes(value)));
        }

        public void WriteUInt64(ulong value)
        {
            this.WriteArray(this.PassThrough(BitConverter.GetBytes(value)));
        }

        public void WriteSingle(float value)
        {
            this.WriteArray(this.PassThrough(BitConverter.GetBytes(value)));
        }

        public void WriteByte(byte value)
        {
            int i = this.writeIndex + 1;
            int j = this.data.Length;
            this.Grow(j, i);
            this.data[this.writeIndex] = value;
            this.writeIndex = i;
        }

        /// <summary>
        /// Keeps only the low 8 bits, so 300 is written as 44.
        /// </summary>
        public void WriteSmall(int value)
        {
            byte v = (byte)value;
            this.WriteByte(v);
        }

        public void WriteDouble(double value)
        {
            this.WriteArray(this.PassThrough(BitConverter.GetBytes(value)));
        }

        public void WriteChar(char value)
        {
            this.WriteArray(this.PassThrough(BitConverter.GetBytes(value)));
        }

        public void WriteBool(bool value)
        {
            this.WriteArray(this.PassThrough(BitConverter.GetBytes(value)));
        }

        /// <summary>
        /// Reads the array at the read position without comparing it to the write position, so
        /// callers must check Available first.
        /// </summary>
        public byte ReadByte()
        {
            byte result = this.data[this.readIndex];
            this.readIndex++;
            return result;
        }

        /// <summary>
        /// Copies count bytes starting at index without touching the read position; the peek
        /// methods rely on this.
        /// </summary>
        private byte[] CopyAt(int index, int count)
        {
            byte[] bytes = new byte[count];
            Array.Copy(this.data, index, bytes, 0, count);
            return this.PassThrough(bytes);
        }

        /// <summary>
        /// Copies the next count bytes and then advances the read position, so each typed read
        /// consumes exactly the width of its type.
        /// </summary>
        private byte[] TakeBytes(int count)
        {
            byte[] result = this.CopyAt(this.readIndex, count);
            this.readIndex += count;
            return result;
        }

        public ushort ReadUInt16()
        {
            return BitConverter.ToUInt16(this.TakeBytes(2), 0);
        }

        public short ReadInt16()
        {
            return BitConverter.ToInt16(this.TakeBytes(2), 0);
        }

        public uint ReadUInt32()
        {
            return BitConverter.ToUInt32(this.TakeBytes(4), 0);
        }

        public int ReadInt32()
        {
            return BitConverter.ToInt32(this.TakeBytes(4), 0);
        }

        public ulong ReadUInt64()
        {
            return BitConverter.ToUInt64(this.TakeBytes(8), 0);
        }

        public long ReadInt64()
        {
            return BitConverter.ToInt64(this.TakeBytes(8), 0);
        }

        public float ReadSingle()
        {
            return BitConverter.ToSingle(this.TakeBytes(4), 0);
        }

        public double ReadDouble()
        {
            return BitConverter.ToDouble(this.TakeBytes(8), 0);
        }

        public char ReadChar()
        {
            return BitConverter.ToChar(this.TakeBytes(2), 0);
        }

        /// <summary>
        /// Consumes a single byte; any nonzero value gives true.
        /// </summary>
        public bool ReadBool()
        {
            return BitConverter.ToBoolean(this.TakeBytes(1), 0);
        }

        /// <summary>
        /// Fills target[start..start+count) one ReadByte at a time, consuming count bytes.
        /// </summary>
        public void ReadInto(byte[] target, int start, int count)
        {
            int end = start + count;
            for (int i = start; i < end; i++)
            {
                target[i] = this.ReadByte();
            }
        }

        public byte[] ReadBytes(int count)
        {
            return this.ReadBytesAt(this.readIndex, count);
        }

        /// <summary>
        /// Throws when fewer than count unread bytes remain; otherwise copies count bytes from
        /// index and moves the read position forward by count.
        /// </summary>
        public byte[] ReadBytesAt(int index, int count)
        {
            if (this.Available < count)
            {
                throw new Exception("no more readable bytes");
            }
            byte[] array = new byte[count];
            Array.Copy(this.data, index, array, 0, count);
            this.readIndex += count;
            return array;
        }

        /// <summary>
        /// Peeks read at an absolute array index and never move the read position. The index-less
        /// forms use the current read position, so a peek followed by the matching read returns the
        /// same value.
        /// </summary>
        public byte PeekByteAt(int index)
        {
            return this.data[index];
        }

        public byte PeekByte()
        {
            return this.PeekByteAt(this.readIndex);
        }

        public double PeekDoubleAt(int index)
        {
            return BitConverter.ToDouble(this.CopyAt(index, 8), 0);
        }

        public double PeekDouble()
        {
            return this.PeekDoubleAt(this.readIndex);
        }

        public float PeekSingleAt(int index)
        {
            return BitConverter.ToSingle(this.CopyAt(index, 4), 0);
        }

        public float PeekSingle()
        {
            return this.PeekSingleAt(this.readIndex);
        }

        public long PeekInt64At(int index)
        {
            return BitConverter.ToInt64(this.CopyAt(index, 8), 0);
        }

        public long PeekInt64()
        {
            return this.PeekInt64At(this.readIndex);
        }

        public ulong PeekUInt64At(int index)
        {
            return BitConverter.ToUInt64(this.CopyAt(index, 8), 0);
        }

        public ulong PeekUInt64()
        {
            return this.PeekUInt64At(this.readIndex);
        }

        public int PeekInt32At(int index)
        {
            return BitConverter.ToInt32(this.CopyAt(index, 4), 0);
        }

        public int PeekInt32()
        {
            return this.PeekInt32At(this.readIndex);
        }

        public uint PeekUInt32At(int index)
        {
            return BitConverter.ToUInt32(this.CopyAt(index, 4), 0);
        }

        public uint PeekUInt32()
        {
            return this.PeekUInt32At(this.readIndex);
        }

        /// <summary>
        /// The 16-bit peeks widen to int: the signed form keeps the sign, and the unsigned form
        /// gives 0 to 65535.
        /// </summary>
        public int PeekInt16At(int index)
        {
            return BitConverter.ToInt16(this.CopyAt(index, 2), 0);
        }

        public int PeekInt16()
        {
            return this.PeekInt16At(this.readIndex);
        }

        public int PeekUInt16At(int index)
        {
            return BitConverter.ToUInt16(this.CopyAt(index, 2), 0);
        }

        public int PeekUInt16()
        {
            return this.PeekUInt16At(this.readIndex);
        }

        public char PeekCharAt(int index)
        {
            return BitConverter.ToChar(this.CopyAt(index, 2), 0);
        }

        public char PeekChar()
        {
            return this.PeekCharAt(this.readIndex);
        }

        public bool PeekBoolAt(int index)
        {
            return BitConverter.ToBoolean(this.CopyAt(index, 1), 0);
        }

        public bool PeekBool()
        {
            return this.PeekBoolAt(this.readIndex);
        }

        /// <summary>
        /// Drops consumed bytes by copying everything from the read position into a new, shorter
        /// array. The read position becomes 0, and the write position and marks shift down by the
        /// same amount. A read mark inside the dropped part is clamped to 0, and a write mark that
        /// no longer fits moves to the new write position. Nothing happens when nothing has been
        /// read.
        /// </summary>
        public void TrimConsumed()
        {
            if (this.readIndex <= 0)
            {
                return;
            }
            int num = this.data.Length - this.readIndex;
            byte[] dst = new byte[num];
            Array.Copy(this.data, this.readIndex, dst, 0, num);
            this.data = dst;
            this.capacity = num;
            this.writeIndex -= this.readIndex;
            this.readMark -= this.readIndex;
            if (this.readMark < 0)
            {
                this.readMark = 0;
            }
            this.writeMark -= this.readIndex;
            if (this.writeMark < 0 || this.writeMark < this.readIndex || this.writeMark < this.readMark)
            {
                this.writeMark = this.writeIndex;
            }
            this.readIndex = 0;
        }

        /// <summary>
        /// The read position. Negative values are ignored, and any other value is taken as given.
        /// </summary>
        public int Offset
        {
            get
            {
                return this.readIndex;
            }
            set
            {
                if (value < 0)
                {
                    return;
                }
                this.readIndex = value;
            }
        }

        /// <summary>
        /// The write position, which is also the end of the readable data. Negative values are
        /// ignored.
        /// </summary>
        public int Length
        {
            get
            {
                return this.writeIndex;
            }
            set
            {
                if (value < 0)
                {
                    return;
                }
                this.writeIndex = value;
            }
        }

        /// <summary>
        /// A mark only records a position; ResetToReadMark lets the bytes read since SetReadMark be
        /// read again, and ResetToWriteMark discards the bytes written since SetWriteMark.
        /// </summary>
        public void SetReadMark()
        {
            this.readMark = this.readIndex;
        }

        public void SetWriteMark()
        {
            this.writeMark = this.writeIndex;
        }

        public void ResetToReadMark()
        {
            this.readIndex = this.readMark;
        }

        public void ResetToWriteMark()
        {
            this.writeIndex = this.writeMark;
        }

        public int Available
        {
            get
            {
                return this.writeIndex - this.readIndex;
            }
        }

        /// <summary>
        /// Free space after the write position, not counting consumed bytes that Compact could
        /// reclaim.
        /// </summary>
        public int Remaining
        {
            get
            {
                return this.capacity - this.writeIndex;
            }
        }

        public int Capacity
        {
            get
            {
                return this.capacity;
            }
        }

        /// <summary>
        /// The backing array itself, not a copy. It may hold stale bytes past Length, so callers
        /// should go by Offset and Length.
        /// </summary>
        public byte[] Data
        {
            get
            {
                return this.data;
            }
        }

        /// <summary>
        /// Copies only the unread bytes and leaves the read position alone.
        /// </summary>
        public byte[] ToArray()
        {
            byte[] array = new byte[this.writeIndex - this.readIndex];
            Array.Copy(this.data, this.readIndex, array, 0, array.Length);
            return array;
        }

        /// <summary>
        /// Unknown prefix values, including 0 since the enum starts at 1, yield -1;
        /// ReadStringOfLength then throws when it allocates an array of that length.
        /// </summary>
        private int ReadLengthPrefix(LengthPrefix prefix)
        {
            switch (prefix)
            {
                case LengthPrefix.OneByte:
                    return (int)this.ReadByte();
                case LengthPrefix.TwoBytes:
                    return (int)this.ReadInt16();
                case LengthPrefix.ThreeBytes:
                    return this.ReadInt32();
                case LengthPrefix.FourBytes:
                    return this.ReadInt32();
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Writes the length in the prefix width, then the UTF-8 bytes. OneByte and TwoBytes cap
        /// the length at 255 and 32767 and write only that many bytes, so a 300-byte string with
        /// OneByte is stored as 255 followed by its first 255 bytes. Any other prefix writes a
        /// four-byte length and the full string, as ReadLengthPrefix expects.
        /// </summary>
        public void WritePrefixedString(string value, LengthPrefix prefix)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
            int maxLen;
            if (prefix == LengthPrefix.OneByte)
            {
                maxLen = 255;
                this.WriteSmall(Math.Min(bytes.Length, maxLen));
            }
            else if (prefix == LengthPrefix.TwoBytes)
            {
                maxLen = 32767;
                this.WriteInt16((short)Math.Min(bytes.Length, maxLen));
            }
            else
            {
                this.WriteInt32(bytes.Length);
                maxLen = 2147483647;
            }
            if (bytes.Length > maxLen)
            {
                this.WriteRange(bytes, 0, maxLen);
                return;
            }
            this.WriteRange(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Uses the two-byte prefix, which pairs with ReadString.
        /// </summary>
        public void WriteString(string value)
        {
            this.WritePrefixedString(value, LengthPrefix.TwoBytes);
        }

        /// <summary>
        /// Consumes exactly length bytes and decodes them as UTF-8.
        /// </summary>
        public string ReadStringOfLength(int length)
        {
            byte[] array = new byte[length];
            this.ReadInto(array, 0, length);
            return System.Text.Encoding.UTF8.GetString(array);
        }

        public string ReadPrefixedString(LengthPrefix prefix)
        {
            int length = this.ReadLengthPrefix(prefix);
            return this.ReadStringOfLength(length);
        }

        public string ReadString()
        {
            return this.ReadPrefixedString(LengthPrefix.TwoBytes);
        }

        /// <summary>
        /// Builds a new buffer holding just the unread bytes, with its read position at 0. An empty
        /// or released source gives a fresh, empty 16-byte buffer. The pooled flag is carried over,
        /// so Release treats the copy like its source.
        /// </summary>
        public PacketBuffer CopyUnread()
        {
            if (this.data == null)
            {
                return new PacketBuffer(16);
            }
            if (this.readIndex < this.writeIndex)
            {
                byte[] array = new byte[this.writeIndex - this.readIndex];
                Array.Copy(this.data, this.readIndex, array, 0, array.Length);
                PacketBuffer copy = new PacketBuffer(array.Length);
                copy.WriteArray(array);
                copy.pooled = this.pooled;
                return copy;
            }
            return new PacketBuffer(16);
        }

        /// <summary>
        /// Copies the whole array along with both positions, both marks and the pooled flag, so the
        /// clone reads and writes independently of the original.
        /// </summary>
        public object Clone()
        {
            if (this.data == null)
            {
                return new PacketBuffer(16);
            }
            return new PacketBuffer(this.data)
            {
                capacity = this.capacity,
                readIndex = this.readIndex,
                writeIndex = this.writeIndex,
                readMark = this.readMark,
                writeMark = this.writeMark,
                pooled = this.pooled
            };
        }

        /// <summary>
        /// Visits the unread bytes in order without consuming them.
        /// </summary>
        public void ForEachByte(Action<byte> action)
        {
            for (int i = 0; i < this.Available; i++)
            {
                action(this.data[this.readIndex + i]);
            }
        }

        /// <summary>
        /// Rewinds to an empty buffer but keeps the array for reuse.
        /// </summary>
        public void Reset()
        {
            this.readIndex = 0;
            this.writeIndex = 0;
            this.readMark = 0;
            this.writeMark = 0;
            this.capacity = this.data.Length;
        }

        /// <summary>
        /// A pooled buffer goes back to the pool, after Reset, when the pool has room. Otherwise,
        /// including every buffer that was not pooled, the array is dropped and the buffer has no
        /// storage left, so it must not be used again.
        /// </summary>
        public void Release()
        {
            if (pooled)
            {
                lock (pool)
                {
                    if (pool.Count < maxPoolSize)
                    {
                        Reset();
                        pool.Add(this);
                        return;
                    }
                }
            }
            readIndex = 0;
            writeIndex = 0;
            readMark = 0;
            writeMark = 0;
            capacity = 0;
            data = null;
        }

        /// <summary>
        /// Size of the length field that precedes a string; the values start at 1.
        /// </summary>
        public enum LengthPrefix
        {
            OneByte = 1,
            TwoBytes,
            ThreeBytes,
            FourBytes
        }
    }
}
