/*
 * BER-encodes a frame or sample request and decodes it back. Serialize and Deserialize walk the
 * SEQUENCE fields in the same order, so a change to one must be made to the other.
 */
using System.Formats.Asn1;

namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// Written as its numeric ENUMERATED value, so reordering the members changes what goes on the
    /// wire.
    /// </summary>
    public enum BERRequestCode
    {
        GetFrame,
        GetSample
    }

    /// <summary>
    /// Frame or sample request on the video and sample sockets, BER encoded as
    /// SEQUENCE { requestId UTF8String, requestCode ENUMERATED }.
    /// </summary>
    public class BERRequest
    {
        public string RequestId { get; set; }
        public BERRequestCode RequestCode { get; set; }

        public byte[] Serialize()
        {
            AsnWriter writer = new AsnWriter(AsnEncodingRules.BER);
            // Disposing the scope closes the SEQUENCE; Encode would throw while it was still open.
            using (writer.PushSequence())
            {
                writer.WriteCharacterString(UniversalTagNumber.UTF8String, RequestId);
                writer.WriteEnumeratedValue(RequestCode);
            }
            return writer.Encode();
        }

        public static BERRequest Deserialize(byte[] data)
        {
            // ReadSequence returns a reader over the sequence contents; a wrong tag or a malformed
            // length throws AsnContentException to the caller.
            AsnReader sequence = new AsnReader(data, AsnEncodingRules.BER).ReadSequence();
            BERRequest request = new BERRequest();
            request.RequestId = sequence.ReadCharacterString(UniversalTagNumber.UTF8String);
            request.RequestCode = sequence.ReadEnumeratedValue<BERRequestCode>();
            return request;
        }
    }
}
