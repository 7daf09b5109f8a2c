using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// Turns the XML messages into text and back.
    /// </summary>
    public static class MessageSerializer
    {
        public static string Serialize(object message)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(message.GetType()).Serialize(writer, message);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Reads a message sent as ASCII bytes; the encoding named by its XML declaration is
        /// ignored, since the text is already decoded.
        /// </summary>
        public static T Deserialize<T>(byte[] message)
        {
            using (StringReader reader = new StringReader(Encoding.ASCII.GetString(message)))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
