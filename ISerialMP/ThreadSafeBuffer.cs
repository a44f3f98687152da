/*
 * Byte list guarded by one SemaphoreSlim so each operation runs alone. Every method except ToArray
 * and the unlocked Count swallows exceptions and returns a default instead: Get gives 0, IndexOf
 * -1, TakeRange an empty array, and failed writes change nothing.
 */
namespace ISerialMP
{
    /// <summary>
    /// Thread safe array
    /// </summary>
    public class ThreadSafeBuffer
    {
        /// <summary>
        /// Initial and maximum count of 1 makes it a non-reentrant lock, so no method here calls
        /// another locking method while holding it.
        /// </summary>
        private SemaphoreSlim lockBuffer = new SemaphoreSlim(1, 1);

        protected List<byte> list = new List<byte>();
        public ThreadSafeBuffer()
        {
        }

        public void AddRange(byte[] b)
        {
            lockBuffer.Wait();
            try
            {
                list.AddRange(b);
            }
            catch (Exception) { }
            finally
            {
                lockBuffer.Release();
            }
        }

        public void Add(byte[] src, int start, int length)
        {
            lockBuffer.Wait();
            try
            {
                // Copies at most up to the end of src: with 64 bytes, start 3 and length 10 it
                // copies 10; with length 70 it copies 61.
                var len = (start + length) < src.Length ? length : src.Length - start;
                for (int i = 0; i < len; i++)
                    list.Add(src[start + i]);
            }
            catch (Exception) { }
            finally
            {
                lockBuffer.Release();
            }
        }

        public int Count => list.Count;

        public void RemoveAt(int index)
        {
            lockBuffer.Wait();
            try
            {
                // Indexes past the end are ignored; a negative index throws and is swallowed.
                if (index < list.Count)
                    list.RemoveAt(index);
            }
            catch (Exception) { }
            finally
            {
                lockBuffer.Release();
            }
        }

        public byte[] TakeRange(int start, int requested)
        {
            byte[] b = new byte[] { };
            lockBuffer.Wait();
            try
            {
                // Takes and removes up to requested bytes: with 10 stored, start 0 and requested 4
                // gives 4, requested 12 gives all 10. A start past the end makes len negative,
                // GetRange throws and the empty array is returned.
                int len = list.Count > start + requested ? requested : list.Count - start;
                b = list.GetRange(start, len).ToArray();
                list.RemoveRange(start, len);
            }
            catch (Exception) { }
            finally
            {
                lockBuffer.Release();
            }
            return b;
        }

        /// <summary>
        /// Unlike the other methods, exceptions here propagate, though the semaphore is still
        /// released.
        /// </summary>
        public byte[] ToArray()
        {
            lockBuffer.Wait();
            try
            {
                return list.ToArray();
            }
            finally
            {
                lockBuffer.Release();
            }
        }

        public void Clear()
        {
            lockBuffer.Wait();
            try
            {
                list.Clear();
            }
            catch (Exception) { }
            finally
            {
                lockBuffer.Release();
            }
        }

        public byte Get(int index)
        {
            byte b = 0;
            lockBuffer.Wait();
            try
            {
                // An out-of-range index is swallowed and 0 is returned, the same as a stored 0.
                b = list[index];
            }
            catch (Exception) { }
            finally
            {
                lockBuffer.Release();
            }
            return b;
        }

        public byte this[int index]
        {
            // Get takes the lock itself, so the getter does not.
            get { return Get(index); }
            set
            {
                lockBuffer.Wait();
                try
                {
                    list[index] = value;
                }
                catch (Exception) { }
                finally
                {
                    lockBuffer.Release();
                }
            }
        }

        public int IndexOf(byte value)
        {
            int index = -1;
            lockBuffer.Wait();
            try
            {
                index = list.IndexOf(value);
            }
            catch (Exception) { }
            finally
            {
                lockBuffer.Release();
            }
            return index;
        }
    }
}
