/*
 * Enumerations shared by the XML and BER messages. XmlSerializer writes members by name, while the
 * BER messages write their numeric values, so renaming breaks the XML and reordering breaks the
 * BER encoding.
 */
namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    public enum ModalityType
    {
        FINGER
    }

    public enum BiometricPositionType
    {
        UNKNOWN,
        RIGHT_THUMB,
        RIGHT_INDEX_FINGER,
        RIGHT_MIDDLE_FINGER,
        RIGHT_RING_FINGER,
        RIGHT_LITTLE_FINGER,
        LEFT_THUMB,
        LEFT_INDEX_FINGER,
        LEFT_MIDDLE_FINGER,
        LEFT_RING_FINGER,
        LEFT_LITTLE_FINGER,
        RIGHT_SLAP_FINGERS,
        LEFT_SLAP_FINGERS,
        BOTH_THUMBS
    }

    public enum FormatType
    {
        ISO_19794_4_2005
    }

    public enum SizeType
    {
        COMPRESSED
    }

    /// <summary>
    /// Used by both BERReturn and DeviceCommandResponseReturn, as is FailureReasonCode.
    /// </summary>
    public enum ReturnValueCode
    {
        Success,
        Failure
    }

    public enum FailureReasonCode
    {
        None,
        DeviceProviderInternalError,
        DeviceServiceBusy,
        NoValidCaptureToStop
    }
}
