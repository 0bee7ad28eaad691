// Serves an in-memory XlApiServer (the gateway's stand-in) at 127.0.0.1:5000, then uses XlDeviceGateway
// as a caller does: lists the devices, writes a GPB model and reads it back, executes a command and
// lists the backup vasets.
using System.Net;
using VectorLightRPCNet;
using XlDeviceAccess;
using XlDeviceAccess.Contracts;
using XlDeviceAccess.Server;

var server = new XlApiServer();
server.Devices.Add(new DeviceInfo(Guid.NewGuid(), "Door", 57, 0));
server.Devices.Add(new DeviceInfo(Guid.NewGuid(), "Seat", 57, 1));
server.BackupVasets.AddRange(["vaset 1", "vaset 2"]);
ORB.Serve("127.0.0.1:5000", server);

var gateway = new XlDeviceGateway();
await gateway.ConnectAsync(new Ipv4ConnectionInfo(new IPEndPoint(IPAddress.Loopback, 5000)), CancellationToken.None);

foreach (var device in gateway.GetDeviceDetails())
{
    Console.WriteLine(device);
}

var uid = gateway.DiscoverDevices().First().Uid;
gateway.WriteGpbModel(uid, [1, 2, 3]);
Console.WriteLine($"GPB model read back: {string.Join(", ", gateway.GetGpbModel(uid))}");

gateway.ExecuteCommand(new SetLevel(3));
Console.WriteLine($"Server rebuilt: {server.Commands[0]}");

Console.WriteLine($"Backup vasets: {string.Join(", ", gateway.GetBackupVasetContents())}");

public record SetLevel(int Level) : IXlCommand;
