/*
 * Builds and parses the BER answer to a frame or sample request. The outer SEQUENCE nests a sample
 * sequence and a return sequence, and Deserialize reads them in exactly the order Serialize writes
 * them. BiometricSample and Return must both be set before Serialize, since it reads their members
 * without a null check.
 */
using System.Formats.Asn1;

namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// The only member, so the ENUMERATED value on the wire is 0.
    /// </summary>
    public enum BERMessageType
    {
        GetSampleResponse
    }

    /// <summary>
    /// Payload of the response, written as the inner sample SEQUENCE: the bytes and a format
    /// string.
    /// </summary>
    public class BERBiometricSample
    {
        public byte[] Data { get; set; }
        public string Format { get; set; }
    }

    /// <summary>
    /// Both codes are always written, so a success still carries a FailureReason value.
    /// </summary>
    public class BERReturn
    {
        public ReturnValueCode ReturnValue { get; set; }
        public FailureReasonCode FailureReason { get; set; }
    }

    /// <summary>
    /// Answer to a BERRequest, BER encoded as SEQUENCE { requestId UTF8String, messageType
    /// ENUMERATED, biometricSample SEQUENCE { data OCTET STRING, format UTF8String }, return
    /// SEQUENCE { returnValue ENUMERATED, failureReason ENUMERATED } }. Missing data is sent as an
    /// empty OCTET STRING.
    /// </summary>
    public class BERResponse
    {
        public string RequestId { get; set; }
        public BERMessageType MessageType { get; set; }
        public BERBiometricSample BiometricSample { get; set; }
        public BERReturn Return { get; set; }

        public byte[] Serialize()
        {
            AsnWriter writer = new AsnWriter(AsnEncodingRules.BER);
            using (writer.PushSequence())
            {
                writer.WriteCharacterString(UniversalTagNumber.UTF8String, RequestId);
                writer.WriteEnumeratedValue(MessageType);
                // Nested using blocks close the inner sequence before the outer one, which the
                // writer requires.
                using (writer.PushSequence())
                {
                    // A null array converts to an empty span, which is how missing data becomes an
                    // empty OCTET STRING.
                    writer.WriteOctetString(BiometricSample.Data);
                    // WriteCharacterString throws ArgumentNullException on a null string, so
                    // Format must be set even when there is no data.
                    writer.WriteCharacterString(UniversalTagNumber.UTF8String, BiometricSample.Format);
                }
                using (writer.PushSequence())
                {
                    writer.WriteEnumeratedValue(Return.ReturnValue);
                    writer.WriteEnumeratedValue(Return.FailureReason);
                }
            }
            return writer.Encode();
        }

        public static BERResponse Deserialize(byte[] data)
        {
            AsnReader sequence = new AsnReader(data, AsnEncodingRules.BER).ReadSequence();
            BERResponse response = new BERResponse();
            response.RequestId = sequence.ReadCharacterString(UniversalTagNumber.UTF8String);
            response.MessageType = sequence.ReadEnumeratedValue<BERMessageType>();
            // Each ReadSequence advances the outer reader past the nested sequence, so the sample
            // must be read before the return sequence.
            AsnReader sample = sequence.ReadSequence();
            response.BiometricSample = new BERBiometricSample();
            // ReadOctetString returns a new array, so an empty OCTET STRING comes back as a
            // zero-length array, not null.
            response.BiometricSample.Data = sample.ReadOctetString();
            response.BiometricSample.Format = sample.ReadCharacterString(UniversalTagNumber.UTF8String);
            AsnReader result = sequence.ReadSequence();
            response.Return = new BERReturn();
            response.Return.ReturnValue = result.ReadEnumeratedValue<ReturnValueCode>();
            response.Return.FailureReason = result.ReadEnumeratedValue<FailureReasonCode>();
            return response;
        }
    }
}
