/*
 * Groups a name with three GUIDs given at construction, stored as the service, write and read
 * identifiers; protected setters leave them read-only to outside code.
 */
using System;

namespace ISerialMP
{
    public class WBLEDevRecord
    {
        public Guid Service { get; protected set; }
        public Guid Write { get; protected set; }
        public Guid Read { get; protected set; }
        public string Name { get; protected set; }

        public WBLEDevRecord(string name, Guid deviceId, Guid writeId, Guid readId)
        {
            Service = deviceId;
            Write = writeId;
            Read = readId;
            Name = name;
        }
    }
}
