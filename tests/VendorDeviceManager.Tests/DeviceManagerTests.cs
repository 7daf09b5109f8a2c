/*
 * Checks the VDM's side of the Device Manager protocol using the shared VdmFixture, whose
 * TestDeviceManager records every request the VDM sends. The handshake test reads the first
 * Connect and then waits for the licence refusal to be logged. The removal test makes the scanner
 * look unplugged by creating a marker file. The restart test stops and restarts the test Device
 * Manager. The fixture, and with it the VDM and its log, is shared across the collection, so the
 * tests count what is already there and then wait for it to grow.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager;
using Xunit;

namespace Peltevel.Dormezo.OBBERIA.EC.Tests
{
    /// <summary>
    /// The VDM's dealings with the Device Manager.
    /// </summary>
    [Collection("VDM")]
    public class DeviceManagerTests
    {
        private readonly VdmFixture _Vdm;

        public DeviceManagerTests(VdmFixture vdm)
        {
            _Vdm = vdm;
        }

        [Fact]
        public void HandshakeSendsConnectThenStartsTheDeviceWhoseScannerTheLicenceRefuses()
        {
            // Index 0 is the first Connect of the fixture's lifetime, because the restart test
            // adds more later.
            DeviceManagerEventRequest connect = _Vdm.DeviceManager.Requests(MessageType.Connect)[0];
            Assert.Equal("1.1.0.18", connect.Connect.APIVersion);
            Assert.Equal("Veltra Fingerprint VDM", connect.Connect.VDM.VDMName);
            Assert.Equal("3.3.0", connect.Connect.VDM.VDMVersion);
            Assert.Equal("Veltra Biometrics", connect.Connect.VDM.Vendor);
            foreach (string setting in new[] { "SlapXmlSocketServerPort", "SlapVideoSocketServerPort", "SlapSampleSocketServerPort" })
            {
                // TcpClient's constructor throws if nothing accepts, so connecting to each socket
                // checks that all three device servers listen.
                new TcpClient("127.0.0.1", VdmFixture.Port(setting)).Close();
            }
            VdmFixture.WaitFor(() => _Vdm.Logged("-Unauthorised device"), 10);
            // A refused scanner is not announced, so no DeviceArrival may be recorded.
            Assert.Empty(_Vdm.DeviceManager.Requests(MessageType.DeviceArrival));
        }

        [Fact]
        public void PingsFollowTheConnectResponse()
        {
            int pings = _Vdm.DeviceManager.Requests(MessageType.Ping).Count;
            // The test Device Manager answers Connect with a HeartBeat of 1 second, so two more
            // pings within 10 seconds show the pinging goes on. Counting from the current number
            // leaves out pings from earlier tests.
            VdmFixture.WaitFor(() => _Vdm.DeviceManager.Requests(MessageType.Ping).Count >= pings + 2, 10);
            Assert.Equal(VDMManager.VDMName, _Vdm.DeviceManager.Requests(MessageType.Ping).Last().Ping.VDMName);
        }

        [Fact]
        public void UnpluggingTheScannerSendsItsRemoval()
        {
            int refusals = _Vdm.Log.Count(line => line.Contains("-Unauthorised device"));
            // Close releases the file handle at once, so the Delete in the finally block can
            // remove the file even when the wait times out.
            File.Create("scanner.unplugged").Close();
            try
            {
                VdmFixture.WaitFor(() => _Vdm.DeviceManager.Requests(MessageType.DeviceRemoval).Any(), 10);
            }
            finally
            {
                File.Delete("scanner.unplugged");
            }
            Assert.Equal("127.0.0.1:" + VdmFixture.Port("SlapXmlSocketServerPort"), _Vdm.DeviceManager.Requests(MessageType.DeviceRemoval)[0].Removal.DeviceURI);
            // Plugged back, the scanner is checked against the licence again.
            VdmFixture.WaitFor(() => _Vdm.Log.Count(line => line.Contains("-Unauthorised device")) > refusals, 10);
        }

        [Fact]
        public void HandshakesAgainWhenTheDeviceManagerComesBack()
        {
            int connects = _Vdm.DeviceManager.Requests(MessageType.Connect).Count;
            // Stop closes the VDM's connection and the listener, and Start binds the same port
            // again, so the VDM must reconnect and send a new Connect within 20 seconds.
            _Vdm.DeviceManager.Stop();
            _Vdm.DeviceManager.Start();
            VdmFixture.WaitFor(() => _Vdm.DeviceManager.Requests(MessageType.Connect).Count > connects, 20);
        }
    }
}
