using System.Text;

namespace ISerialMP
{
    /// <summary>
    /// It's like function call result, where there's a bool that imply on if it was successful or not, 
    /// but it captures the exception if the data is an exception, or a custom message is any operation went wrong.
    /// </summary>
    public class OperationResult
    {
        /// <summary>
        /// Each value constructor fills one store. The other store is derived from it through UTF-8
        /// on first access and then cached.
        /// </summary>
        private string? message;
        private byte[]? rawData;

        /// <summary>
        /// It's like tha return of a function call, where bool is true if the call is successful, and false otherwise.
        /// </summary>
        public bool Result { get; protected set; }

        /// <summary>
        /// If this function was called getting the message as object value, the rawData property that is where data is actually stored is null since it is not initialized, so it will be filled at this point. 
        /// Actually filling it with the UTF8 string encoded data is not a very stright forward point of view, but it is a choice for simplicity in this instance.
        /// </summary>
        public string? String
        {
            get
            {
                return GetString();
            }
        }

        /// <summary>
        /// Object value of the return of the string if any was set.
        /// </summary>
        public ByteBuffer DataBuffer
        {
            get
            {
                // A new ByteBuffer is built on every read.
                return new ByteBuffer(GetBytes());
            }
        }

        /// <summary>
        /// Returns any message or object put into the constructor
        /// </summary>
        public byte[]? Data
        {
            get
            {
                return GetBytes();
            }
        }

        /// <summary>
        /// Empty operation result (false and no data)
        /// </summary>
        public OperationResult()
        {
            // Result stays false, and both stores are already set, so neither conversion runs.
            rawData = new byte[] { };
            message = string.Empty;
        }

        /// <summary>
        /// Operation result with text message (it's always returned as string)
        /// </summary>
        public OperationResult(bool result, string? message_)
        {
            // A null message_ is allowed. Data then yields an empty array and String an empty
            // string.
            Result = result;
            message = message_;
        }

        /// <summary>
        /// Operation result with raw array data
        /// </summary>
        public OperationResult(bool result, byte[]? rawData_)
        {
            Result = result;
            // A null rawData_ is allowed. String then yields an empty string and Data an empty
            // array.
            rawData = rawData_;
        }

        protected byte[]? GetBytes()
        {
            //if the raw data is a string, we need to convert the message to bytes
            string s = message ?? "";
            // Fills rawData only when absent. After that, String and Data are never re-synced.
            // Example: message "hi" gives the bytes 0x68 0x69.
            if (rawData == null)
            {
                rawData = Encoding.UTF8.GetBytes(s);
            }
            return rawData;
        }

        protected string? GetString()
        {
            //if the data is a byte[], we need to convert it to string
            byte[] bytes = rawData ?? new byte[] { };
            // Decoded once. Invalid UTF-8 sequences become replacement characters.
            if (message == null)
            {
                message = Encoding.UTF8.GetString(bytes);
            }
            return message;
        }
    }
}
