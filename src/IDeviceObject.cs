using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    /// <summary>
    /// Base interface for all the device objects that can be created
    /// by VendorDeviceManager
    /// </summary>
    public interface IDeviceObject
    {
        /// <summary>
        /// Initializes the device object.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Shuts down the device object.
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Subscribes to slap/sample event(s).
        /// </summary>
        /// <param name="subscriptionRequest">The subscription request.</param>
        void Subscribe(DeviceCommandRequest subscriptionRequest);

        /// <summary>
        /// Starts the capture.
        /// </summary>
        /// <param name="startCaptureRequest">The start capture request.</param>
        void StartCapture(DeviceCommandRequest startCaptureRequest);

        /// <summary>
        /// Forces the start of frame capture.
        /// </summary>
        /// <param name="forceCaptureRequest">The force capture request.</param>
        void ForceCapture(DeviceCommandRequest forceCaptureRequest);

        /// <summary>
        /// Stops the capture.
        /// </summary>
        /// <param name="stopCaptureRequest">The stop capture request.</param>
        void StopCapture(DeviceCommandRequest stopCaptureRequest);

        /// <summary>
        /// Gets a frame through a BER request.
        /// </summary>
        /// <param name="getFrameRequest">The get frame request.</param>
        void GetFrame(BERRequest getFrameRequest);

        /// <summary>
        /// Gets a sample through a BER request.
        /// </summary>
        /// <param name="getSampleRequest">The get sample request.</param>
        void GetSample(BERRequest getSampleRequest);
    }
}
