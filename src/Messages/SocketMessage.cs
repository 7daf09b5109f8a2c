using System.IO;

namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// One message on any of the sockets. On the wire: IsRequest (1 byte), MessageType (4 bytes),
    /// CorrelationID (length-prefixed UTF-8), then the length of Message (4 bytes) and its bytes.
    /// </summary>
    public class SocketMessage
    {
        public bool IsRequest { get; set; }
        public MessageType MessageType { get; set; }
        public string CorrelationID { get; set; }
        public byte[] Message { get; set; }

        /// <summary>
        /// Writes the whole message to the stream in one write.
        /// </summary>
        public void Write(Stream stream)
        {
            using (MemoryStream frame = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(frame);
                writer.Write(IsRequest);
                writer.Write((int)MessageType);
                writer.Write(CorrelationID);
                writer.Write(Message.Length);
                writer.Write(Message);
                frame.WriteTo(stream);
            }
        }

        /// <summary>
        /// Reads one message, waiting until all of its bytes have arrived. Throws
        /// EndOfStreamException when the stream ends before or inside a message.
        /// </summary>
        public static SocketMessage Read(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            SocketMessage message = new SocketMessage();
            message.IsRequest = reader.ReadBoolean();
            message.MessageType = (MessageType)reader.ReadInt32();
            message.CorrelationID = reader.ReadString();
            int length = reader.ReadInt32();
            message.Message = reader.ReadBytes(length);
            if (message.Message.Length < length)
            {
                throw new EndOfStreamException();
            }
            return message;
        }
    }
}
