/*
 * Tests the two wire formats apart from the VDM: the SocketMessage framing over a real loopback
 * TCP connection, and BERResponse's BER encoding read back with AsnReader. The framing test writes
 * on a second thread while the main thread reads, so neither side blocks on full socket buffers.
 * The BER test pins the order, tags and nesting of every encoded field.
 */
using System;
using System.Formats.Asn1;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Xunit;

namespace Peltevel.Dormezo.OBBERIA.EC.Tests
{
    public class MessageTests
    {
        [Fact]
        public void AMessageLargerThanOneSocketReadArrivesWhole()
        {
            // 3,000,000 bytes is more than one socket read usually returns, so Read must keep
            // reading until the full length has come. Seed 1 makes the content the same on every
            // run.
            byte[] payload = new byte[3000000];
            new Random(1).NextBytes(payload);
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (TcpClient sender = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            using (TcpClient receiver = listener.AcceptTcpClient())
            {
                // Write runs on its own thread because it cannot finish until the reader drains
                // the socket buffers.
                Thread writer = new Thread(() => new SocketMessage() { IsRequest = false, MessageType = MessageType.BERGetSampleResponse, CorrelationID = "sample-1", Message = payload }.Write(sender.GetStream()));
                writer.Start();
                SocketMessage message = SocketMessage.Read(receiver.GetStream());
                // Joining before the clients are disposed keeps the writer from writing to a
                // closed stream.
                writer.Join();
                Assert.False(message.IsRequest);
                Assert.Equal(MessageType.BERGetSampleResponse, message.MessageType);
                Assert.Equal("sample-1", message.CorrelationID);
                Assert.Equal(payload, message.Message);
            }
            listener.Stop();
        }

        [Fact]
        public void ABERResponseIsItsSequenceOfTaggedValues()
        {
            BERResponse response = new BERResponse()
            {
                RequestId = "frame-7",
                MessageType = BERMessageType.GetSampleResponse,
                BiometricSample = new BERBiometricSample() { Data = new byte[] { 0x46, 0x49, 0x52, 0 }, Format = "ISO_IEC_19794_4_2005" },
                Return = new BERReturn() { ReturnValue = ReturnValueCode.Failure, FailureReason = FailureReasonCode.NoValidCaptureToStop }
            };
            // The whole encoding must be a single SEQUENCE, so the outer reader must hold nothing
            // after it.
            AsnReader reader = new AsnReader(response.Serialize(), AsnEncodingRules.BER);
            AsnReader sequence = reader.ReadSequence();
            Assert.False(reader.HasData);
            Assert.Equal("frame-7", sequence.ReadCharacterString(UniversalTagNumber.UTF8String));
            Assert.Equal(BERMessageType.GetSampleResponse, sequence.ReadEnumeratedValue<BERMessageType>());
            // The sample is a nested SEQUENCE holding the data as an OCTET STRING and then the
            // format as a UTF8String. The return that follows holds the value and then the reason,
            // both ENUMERATED.
            AsnReader sample = sequence.ReadSequence();
            Assert.Equal(new byte[] { 0x46, 0x49, 0x52, 0 }, sample.ReadOctetString());
            Assert.Equal("ISO_IEC_19794_4_2005", sample.ReadCharacterString(UniversalTagNumber.UTF8String));
            AsnReader result = sequence.ReadSequence();
            Assert.Equal(ReturnValueCode.Failure, result.ReadEnumeratedValue<ReturnValueCode>());
            Assert.Equal(FailureReasonCode.NoValidCaptureToStop, result.ReadEnumeratedValue<FailureReasonCode>());
            // Neither the return nor the outer sequence may carry fields beyond those read.
            Assert.False(result.HasData);
            Assert.False(sequence.HasData);
        }
    }
}
