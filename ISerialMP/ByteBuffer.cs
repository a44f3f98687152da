/*
 * Holds a growable list of bytes that is written by appending values at the end and read back
 * through a shared read pointer. Append methods add the raw BitConverter bytes of numbers and
 * booleans, or ASCII text. The pointer-based Get methods decode at ptr and advance it by the
 * value's size, while the overloads taking a location leave it alone. The Base64 methods replace
 * the whole contents through Clear, so reading restarts at zero after them.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ISerialMP
{
    public class ByteBuffer : List<byte>
    {
        /// <summary>
        /// Index of the next byte for the sequential reads; only SetPointer, RewindPointer, Clear
        /// and those reads move it.
        /// </summary>
        protected int ptr = 0;

        /// <summary>
        /// The pointer moves only when location is below Count; otherwise it is left unchanged and
        /// false is returned.
        /// </summary>
        public bool SetPointer(int location)
        {
            if (location < Count)
            {
                ptr = location;
                return true;
            }
            else
                return false;
        }
        public void RewindPointer()
        {
            ptr = 0;
        }
        public ByteBuffer()
        {

        }
        public ByteBuffer(byte[] b)
        {
            AddRange(b);
        }
        /// <summary>
        /// Strips NUL padding at both ends, so a fixed-width field "AB\0\0" gives "AB"; a range
        /// outside the buffer is logged and gives an empty string.
        /// </summary>
        public string GetString(int pos, int len)
        {
            try
            {
                return Encoding.ASCII.GetString(GetRange(pos, len).ToArray()).Trim('\0');
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return string.Empty;
            }
        }
        /// <summary>
        /// The copy is clamped to the array end: with a 10-byte array, start 8 and len 5, only 2
        /// bytes are copied. A start at or past the end leaves the buffer empty.
        /// </summary>
        public ByteBuffer(byte[] b, int start, int len)
        {//Constructor from a segment of an array
            if (start < b.Length)
            {
                int diff = b.Length - start;
                int actlen = diff >= len ? len : diff;
                byte[] temp = new byte[actlen];
                Buffer.BlockCopy(b, start, temp, 0, actlen);
                AddRange(temp);
            }
        }
        public ByteBuffer(string s)
        {
            AddRange(Encoding.ASCII.GetBytes(s));
        }
        public void ToBase64()
        {
            string b4 = Convert.ToBase64String(ToArray());
            Clear();
            AddString(b4);
        }
        /// <summary>
        /// The terminator is appended as a single byte after the Base64 text; the cast keeps only
        /// the low byte of the char.
        /// </summary>
        public void ToBase64(char terminator)
        {
            string b4 = Convert.ToBase64String(ToArray());
            Clear();
            AddString(b4);
            Add((byte)terminator);
        }
        /// <summary>
        /// On malformed text the exception message is logged, the contents stay as they were and
        /// false is returned.
        /// </summary>
        public bool FromBase64()
        {
            try
            {
                byte[] tocvt = Convert.FromBase64String(Encoding.ASCII.GetString(ToArray()));
                Clear();
                AddRange(tocvt);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return false;
        }
        public override string ToString() => Encoding.ASCII.GetString(ToArray());
        /// <summary>
        /// Clamps to the bytes left and advances ptr by the count actually read: with Count 10, ptr
        /// 7 and len 5 it returns 3 characters and ptr becomes 10. With ptr at or past Count it
        /// returns empty.
        /// </summary>
        public string GetString(int len)
        {
            int pos = ptr;
            string retval = string.Empty;
            if (pos < Count)
            {
                retval = Encoding.ASCII.GetString(ToArray());
                int length = pos + len < Count ? len : Count - pos;
                retval = retval.Substring(pos, length);
                ptr += length;
            }
            return retval;
        }
        public string ToString(int start, int len)
        {
            string retval = string.Empty;
            if (start < Count)
            {
                retval = Encoding.ASCII.GetString(ToArray());
                int length = start + len < Count ? len : Count - start;
                retval = retval.Substring(start, length);
            }
            return retval;
        }
        /// <summary>
        /// Decodes like FromBase64, except that on failure the undecodable text itself is logged.
        /// </summary>
        public bool FromB64()
        {
            string data = ToString();
            try
            {
                byte[] enc = Convert.FromBase64String(data);
                Clear();
                AddRange(enc);
                return true;
            }
            catch
            {

                Console.WriteLine(data);
                return false; //return error
            }
        }

        /// <summary>
        /// The pointer is reset with the contents so that later reads start at the new beginning.
        /// </summary>
        public void Clear()
        {
            base.Clear();
            ptr = 0;
        }

        public void AddRange(byte[] src, int srcOffset, int count)
        {
            List<byte> input = new(src);
            AddRange(input.GetRange(srcOffset, count));
        }

        /// <summary>
        /// Each Add method appends the host-order bytes that the matching Get method decodes: 2 for
        /// 16-bit values, 4 for 32-bit and float, 8 for 64-bit and double, 1 for bool.
        /// </summary>
        public void AddUInt16(ushort value)
        {
            AddRange(BitConverter.GetBytes(value));
        }

        public void AddInt16(short value)
        {
            AddRange(BitConverter.GetBytes(value));
        }

        public void AddUInt32(uint value)
        {
            AddRange(BitConverter.GetBytes(value));
        }

        public void AddInt32(int value)
        {
            AddRange(BitConverter.GetBytes(value));
        }

        public void AddUInt64(ulong value)
        {
            AddRange(BitConverter.GetBytes(value));
        }

        public void AddInt64(long value)
        {
            AddRange(BitConverter.GetBytes(value));
        }

        public void AddFloat(float value)
        {
            AddRange(BitConverter.GetBytes(value));
        }

        public void AddDouble(double value)
        {
            AddRange(BitConverter.GetBytes(value));
        }

        public void AddBool(bool value)
        {
            AddRange(BitConverter.GetBytes(value));
        }

        public void AddString(string value) => AddRange(Encoding.ASCII.GetBytes(value));
        public void AddByteBuffer(ByteBuffer buffer) => AddRange(buffer.ToArray());
        /// <summary>
        /// When the range runs past Count, only the available bytes are copied and the rest stays
        /// zero. For example, Count 6, start 4 and length 5 gives the last 2 bytes followed by 3
        /// zeros.
        /// </summary>
        public byte[] ToArray(int start, int length)
        {

            byte[] temp = [];
            int end = 0;
            if (start >= Count)
                return temp;
            if (start + length > Count)
                end = Count - start;
            else
                end = length;
            byte[] src = this.ToArray();
            temp = new byte[length];
            Buffer.BlockCopy(src, start, temp, 0, end);
            return temp;
        }

        public byte GetUInt8()
        {
            byte value = this[ptr];
            ptr += 1;
            return value;
        }

        public sbyte GetInt8()
        {
            byte value = this[ptr];
            ptr += 1;
            return (sbyte)value;
        }

        /// <summary>
        /// The sequential reads copy the whole list and decode at ptr before advancing it. A read
        /// that runs past the end throws from BitConverter and leaves ptr unchanged.
        /// </summary>
        public short GetInt16()
        {
            short value = BitConverter.ToInt16(ToArray(), ptr);
            ptr += 2;
            return value;
        }

        public ushort GetUInt16()
        {
            ushort value = BitConverter.ToUInt16(ToArray(), ptr);
            ptr += 2;
            return value;
        }
        public int GetInt32()
        {
            int value = BitConverter.ToInt32(ToArray(), ptr);
            ptr += 4;
            return value;
        }

        public uint GetUInt32()
        {
            uint value = BitConverter.ToUInt32(ToArray(), ptr);
            ptr += 4;
            return value;
        }

        public long GetInt64()
        {
            long value = BitConverter.ToInt64(ToArray(), ptr);
            ptr += 8;
            return value;
        }

        public ulong GetUInt64()
        {
            ulong value = BitConverter.ToUInt64(ToArray(), ptr);
            ptr += 8;
            return value;
        }
        public float GetFloat()
        {
            float value = BitConverter.ToSingle(ToArray(), ptr);
            ptr += 4;
            return value;
        }

        public double GetDouble()
        {
            double value = BitConverter.ToDouble(ToArray(), ptr);
            ptr += 8;
            return value;
        }

        /// <summary>
        /// Any nonzero byte is true; if ptr is out of range, the indexer's exception is swallowed,
        /// false is returned and ptr stays put.
        /// </summary>
        public bool GetBool()
        {
            try
            {
                bool value = Convert.ToBoolean(this[ptr]);
                ptr += 1;
                return value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The scan stops after the first zero byte or at the end, so the terminator falls inside
        /// the range and is then trimmed. With bytes "AB\0C" and ptr 0 it returns "AB" and sets ptr
        /// to 3; the next call returns "C", reaches Count and wraps ptr back to 0. A call with ptr
        /// at or past Count throws from the indexer.
        /// </summary>
        public string GetString()
        {
            int end = ptr;
            byte val = 0;
            do
            {
                val = this[end++];
            } while (val != 0 && end < Count);
            var ssrc = GetRange(ptr, end - ptr);
            ptr = end;
            if (ptr >= Count)
                ptr = 0;
            return Encoding.ASCII.GetString(ssrc.ToArray()).Trim('\0');
        }
        //in place data fetching

        public short GetInt16(int location)
        {
            // Decodes at an absolute location without moving the read pointer.
            return BitConverter.ToInt16(ToArray(), location);
        }

        public ushort GetUInt16(int location)
        {
            return BitConverter.ToUInt16(ToArray(), location);
        }
        public int GetInt32(int location)
        {
            return BitConverter.ToInt32(ToArray(), location);
        }

        public uint GetUInt32(int location)
        {
            return BitConverter.ToUInt32(ToArray(), location);
        }

        public long GetInt64(int location)
        {
            return BitConverter.ToInt64(ToArray(), location);
        }

        public ulong GetUInt64(int location)
        {
            return BitConverter.ToUInt64(ToArray(), location);
        }
        public float GetFloat(int location)
        {
            return BitConverter.ToSingle(ToArray(), location);
        }

        public double GetDouble(int location)
        {
            return BitConverter.ToDouble(ToArray(), location);
        }

        public bool GetBool(int location)
        {
            try
            {
                // A location outside the buffer gives false instead of throwing.
                return Convert.ToBoolean(this[location]);
            }
            catch
            {
                return false;
            }
        }

    }
}
