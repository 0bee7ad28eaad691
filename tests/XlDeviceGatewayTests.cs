/*
 * Exercises XlDeviceGateway against an in-memory XlApiServer reached through the in-process ORB:
 * each test connects over TCP or USB, calls the gateway and checks its result or what the server
 * recorded.
 */
using System.Net;
using VectorLightRPCNet;
using XlDeviceAccess.Contracts;
using XlDeviceAccess.Server;
using XlDeviceAccess.Shared;
using XlDeviceAccess.Vtp;
using Xunit;

namespace XlDeviceAccess.Tests
{
    public class XlDeviceGatewayTests
    {
        private static readonly IPEndPoint _endPoint = new(IPAddress.Loopback, 5100);

        private readonly XlApiServer _server = new();

        private readonly XlDeviceGateway _gateway = new();

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh server; Serve
        /// overwrites the static address entries, replacing the previous test's server.
        /// </summary>
        public XlDeviceGatewayTests()
        {
            _server.Devices.Add(new DeviceInfo(Guid.NewGuid(), "Door", 57, 0));
            _server.Devices.Add(new DeviceInfo(Guid.NewGuid(), "Seat", 59, 1));
            ORB.Serve($"127.0.0.1:{_endPoint.Port}", _server);
            // Only UsbConnectionInfo(57, 0) matches this address, which also carries the server's
            // connection name.
            ORB.Serve($"usb:57:0:{XlApiServer.UsbConnectionName}", _server);
        }

        public record SetLevel(int Level) : IXlCommand;

        [Fact]
        public async Task TcpConnectDiscoversServedDevices()
        {
            await _gateway.ConnectAsync(new Ipv4ConnectionInfo(_endPoint), CancellationToken.None);

            Assert.Equal(["Door", "Seat"], _gateway.DiscoverDevices().Select(d => d.Name));
        }

        [Fact]
        public async Task UsbConnectReadsDeviceDetails()
        {
            await _gateway.ConnectAsync(new UsbConnectionInfo(57, 0), CancellationToken.None);

            // The server answers details with its device list, so both hardware types come back in
            // list order.
            Assert.Equal([57, 59], _gateway.GetDeviceDetails().Select(d => d.HardwareType));
        }

        [Fact]
        public async Task GpbModelReadsBackWhatWasWritten()
        {
            await _gateway.ConnectAsync(new Ipv4ConnectionInfo(_endPoint), CancellationToken.None);
            var uid = _server.Devices[1].Uid;

            _gateway.WriteGpbModel(uid, [1, 2, 3]);

            Assert.Equal([1, 2, 3], _gateway.GetGpbModel(uid));
        }

        [Fact]
        public async Task ExecuteCommandRebuildsTheCallersCommand()
        {
            await _gateway.ConnectAsync(new Ipv4ConnectionInfo(_endPoint), CancellationToken.None);

            _gateway.ExecuteCommand(new SetLevel(3));

            // The server rebuilds the command from JSON type names, so it must come back as this
            // SetLevel with equal Level.
            Assert.Equal(new SetLevel(3), Assert.Single(_server.Commands));
        }

        [Fact]
        public async Task BackupVasetsComeInOrder()
        {
            _server.BackupVasets.AddRange(["first", "second", "third"]);
            await _gateway.ConnectAsync(new Ipv4ConnectionInfo(_endPoint), CancellationToken.None);

            Assert.Equal(["first", "second", "third"], _gateway.GetBackupVasetContents());
        }

        [Fact]
        public async Task FailuresThrowTheirExceptions()
        {
            Assert.Throws<InvalidOperationException>(() => _gateway.DiscoverDevices());

            // Nothing is served at port 5199, so the test expects connecting to go on until the
            // 300 ms token cancels it.
            using var cts = new CancellationTokenSource(300);
            var nothingServed = new Ipv4ConnectionInfo(new IPEndPoint(IPAddress.Loopback, 5199));
            await Assert.ThrowsAsync<OperationCanceledException>(() => _gateway.ConnectAsync(nothingServed, cts.Token));
            await Assert.ThrowsAsync<DeviceRpcException>(() => _gateway.ConnectAsync(new UsbConnectionInfo(57, 9), CancellationToken.None));

            await _gateway.ConnectAsync(new Ipv4ConnectionInfo(_endPoint), CancellationToken.None);
            // No model was written for device 0, so the server returns a positive XL status,
            // expected as an XlException.
            var error = Assert.Throws<XlException>(() => _gateway.GetGpbModel(_server.Devices[0].Uid));
            Assert.Equal(XlStatus.XL_ERR_HW_NOT_PRESENT, error.Status);
        }
    }
}
