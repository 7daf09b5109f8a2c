/*
 * Drives the slap device's XML, video and sample sockets through DeviceClient, the way the Device
 * Manager's side does, against the device that the shared VdmFixture started. Commands go over the
 * XML socket and each answer is matched by correlation id. Capture-complete events arriving on the
 * same socket are kept until a test asks for them. The tests cover start, a busy second start,
 * force, stop, refusals when nothing runs, the final image's lifetime after the event is answered,
 * and the layout of the ISO/IEC 19794-4 records served as frames and samples. Every test that
 * starts a capture ends it with a stop or a forced capture, so a later start is not refused as
 * busy.
 */
using System.Reflection;
using System.Text;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager;
using Xunit;

namespace Peltevel.Dormezo.OBBERIA.EC.Tests
{
    /// <summary>
    /// The slap device's sockets, as a client of the Device Manager's side uses them.
    /// </summary>
    [Collection("VDM")]
    public class DeviceTests
    {
        /// <summary>
        /// Asking for the fixture makes xUnit start the collection's shared VDM before these tests
        /// run; the tests reach it only through its sockets.
        /// </summary>
        public DeviceTests(VdmFixture vdm)
        {
        }

        [Fact]
        public void SubscribeSucceeds()
        {
            using (DeviceClient xml = new DeviceClient("SlapXmlSocketServerPort"))
            {
                DeviceCommandResponse response = xml.Command(MessageType.DeviceSubscriptionRequest);
                Assert.Equal(ReturnValueCode.Success, response.Return.Value);
                Assert.False(response.State.Detected);
            }
        }

        [Fact]
        public void StartCaptureGivesTheVideoUriAndASecondStartIsBusy()
        {
            using (DeviceClient xml = new DeviceClient("SlapXmlSocketServerPort"))
            {
                DeviceCommandResponse start = xml.Command(MessageType.DeviceStartCaptureRequest, BiometricPositionType.RIGHT_SLAP_FINGERS);
                // The second start comes while the first capture runs and so fails as busy. The
                // stop is sent before the asserts, so a failing assert still leaves no capture
                // running.
                DeviceCommandResponse second = xml.Command(MessageType.DeviceStartCaptureRequest, BiometricPositionType.RIGHT_SLAP_FINGERS);
                xml.Command(MessageType.DeviceStopCaptureRequest);
                Assert.Equal(ReturnValueCode.Success, start.Return.Value);
                // The start's answer points the client at the video socket for preview frames.
                Assert.Equal("127.0.0.1:" + VdmFixture.Port("SlapVideoSocketServerPort"), start.Video.VideoURI);
                Assert.Equal(ReturnValueCode.Failure, second.Return.Value);
                Assert.Equal(FailureReasonCode.DeviceServiceBusy, second.Return.FailureReason);
            }
        }

        [Fact]
        public void ForceIsRefusedWithoutACaptureAndCompletesARunningOne()
        {
            using (DeviceClient xml = new DeviceClient("SlapXmlSocketServerPort"))
            using (DeviceClient video = new DeviceClient("SlapVideoSocketServerPort"))
            {
                // A force with nothing running gets NoValidCaptureToStop, the same reason as a
                // stop with nothing running.
                DeviceCommandResponse idle = xml.Command(MessageType.DeviceForceCaptureRequest);
                xml.Command(MessageType.DeviceStartCaptureRequest, BiometricPositionType.RIGHT_INDEX_FINGER);
                DeviceCommandResponse forced = xml.Command(MessageType.DeviceForceCaptureRequest);
                // The event may arrive before the force's answer; in that case Command's Receive
                // kept it, and this Receive takes it from the kept list.
                DeviceEventRequest complete = MessageSerializer.Deserialize<DeviceEventRequest>(xml.Receive(m => m.MessageType == MessageType.DeviceEventRequest).Message);
                Assert.Equal(FailureReasonCode.NoValidCaptureToStop, idle.Return.FailureReason);
                Assert.Equal(ReturnValueCode.Success, forced.Return.Value);
                Assert.Equal("127.0.0.1:" + VdmFixture.Port("SlapSampleSocketServerPort"), complete.CaptureComplete.SampleURI);

                // The client's answer to the event clears the final image.
                Assert.NotEmpty(video.Fetch(MessageType.BERGetFrameRequest, BERRequestCode.GetFrame).BiometricSample.Data);
                DeviceEventResponse answer = new DeviceEventResponse() { RequestId = complete.RequestId };
                xml.Send(MessageType.DeviceEventResponse, answer.RequestId, Encoding.ASCII.GetBytes(MessageSerializer.Serialize(answer)));
                // Send does not wait for the device to clear the image, so the frame is fetched
                // every 100 ms until its data is empty or 5 seconds pass.
                VdmFixture.WaitFor(() => video.Fetch(MessageType.BERGetFrameRequest, BERRequestCode.GetFrame).BiometricSample.Data.Length == 0, 5);
            }
        }

        [Fact]
        public void StopEndsACaptureAndAStopAfterItIsRefused()
        {
            using (DeviceClient xml = new DeviceClient("SlapXmlSocketServerPort"))
            {
                xml.Command(MessageType.DeviceStartCaptureRequest, BiometricPositionType.LEFT_SLAP_FINGERS);
                DeviceCommandResponse stop = xml.Command(MessageType.DeviceStopCaptureRequest);
                DeviceCommandResponse again = xml.Command(MessageType.DeviceStopCaptureRequest);
                Assert.Equal(ReturnValueCode.Success, stop.Return.Value);
                Assert.Equal(ReturnValueCode.Failure, again.Return.Value);
                Assert.Equal(FailureReasonCode.NoValidCaptureToStop, again.Return.FailureReason);
            }
        }

        [Fact]
        public void FrameDuringACaptureIsTheIsoRecordOfThePreview()
        {
            using (DeviceClient xml = new DeviceClient("SlapXmlSocketServerPort"))
            using (DeviceClient video = new DeviceClient("SlapVideoSocketServerPort"))
            {
                xml.Command(MessageType.DeviceStartCaptureRequest, BiometricPositionType.RIGHT_THUMB);
                BERResponse frame = null;
                // Polls for up to 5 seconds until the preview yields a non-empty frame; the
                // assignment inside the lambda keeps the last frame for the checks below.
                VdmFixture.WaitFor(() => (frame = video.Fetch(MessageType.BERGetFrameRequest, BERRequestCode.GetFrame)).BiometricSample.Data.Length > 0, 5);
                xml.Command(MessageType.DeviceStopCaptureRequest);

                byte[] record = frame.BiometricSample.Data;
                Assert.Equal(ReturnValueCode.Success, frame.Return.ReturnValue);
                // The first 8 bytes are the format identifier and the version, each ending in a
                // zero byte.
                Assert.Equal("FIR\0" + "010\0", Encoding.ASCII.GetString(record, 0, 8));
                // Bytes 8 to 13 hold the record length as a 6-byte big-endian number; for example,
                // 00 00 00 01 00 2E gives 65582.
                long recordLength = 0;
                for (int i = 8; i < 14; i++)
                {
                    recordLength = recordLength << 8 | record[i];
                }
                Assert.Equal(record.Length, recordLength);
                // Width and height are big-endian 16-bit values at offsets 9 and 11 of the finger
                // image header, which starts after the 32-byte general header.
                int width = record[41] << 8 | record[42];
                int height = record[43] << 8 | record[44];
                // A 32-byte general header plus a 14-byte finger header plus one byte per pixel;
                // for example, 400 x 500 gives 200046.
                Assert.Equal(32 + 14 + width * height, record.Length);
            }
        }

        [Fact]
        public void ACountChangeWhileTheScannerIsHeldLeavesOneCaptureOnItsOwnHandle()
        {
            // The SDK reports two scanners; the stand-in plays one, so the second gives no handle.
            typeof(RealScanReader).GetNestedType("RealScanReaders", BindingFlags.NonPublic).GetMethod("DeviceCountChanged", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(RealScanReader.Readers, new object[] { 2 });
            using (DeviceClient xml = new DeviceClient("SlapXmlSocketServerPort"))
            {
                xml.Command(MessageType.DeviceStartCaptureRequest, BiometricPositionType.LEFT_INDEX_FINGER);
                xml.Command(MessageType.DeviceForceCaptureRequest);
                xml.Receive(m => m.MessageType == MessageType.DeviceEventRequest);
                // The half-second pause gives any second capture-complete event time to arrive.
                // The subscription's answer is then read, which keeps anything that came before
                // it, and no second event may be among the kept messages.
                Thread.Sleep(500);
                xml.Command(MessageType.DeviceSubscriptionRequest);
                Assert.False(xml.Holds(m => m.MessageType == MessageType.DeviceEventRequest));
            }
        }

        [Fact]
        public void SampleOfALeftThumbIsServedOnceCompleteWithFingerPositionSix()
        {
            using (DeviceClient xml = new DeviceClient("SlapXmlSocketServerPort"))
            using (DeviceClient sample = new DeviceClient("SlapSampleSocketServerPort"))
            {
                xml.Command(MessageType.DeviceStartCaptureRequest, BiometricPositionType.LEFT_THUMB);
                xml.Command(MessageType.DeviceForceCaptureRequest);
                // Waiting for the event first means the sample is fetched only after the capture
                // has completed.
                xml.Receive(m => m.MessageType == MessageType.DeviceEventRequest);
                BERResponse response = sample.Fetch(MessageType.BERGetSampleRequest, BERRequestCode.GetSample);
                Assert.Equal(ReturnValueCode.Success, response.Return.ReturnValue);
                // Byte 36 is offset 4 of the finger image header, the finger position, and ISO/IEC
                // 19794-4 numbers the left thumb 6.
                Assert.Equal(6, response.BiometricSample.Data[36]);
            }
        }
    }
}
