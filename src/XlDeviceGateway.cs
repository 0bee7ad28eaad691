/*
 * Opens an RPC connection to a device server over TCP or USB, creates an XlApi proxy on it, and
 * forwards device queries and commands through that proxy. The constructor starts the RPC runtime
 * and builds the ORB, and ConnectAsync must succeed before the proxy-backed methods can be used,
 * since each throws InvalidOperationException while the proxy is null. Replies come back as a
 * status code plus a JSON string, a blob or a value, and CheckStatus turns any non-zero code into
 * an exception before the payload is used.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using VectorLightRPCNet;
using XlDeviceAccess.Api;
using XlDeviceAccess.Contracts;
using XlDeviceAccess.Vtp;
using XlDeviceAccess.Shared;
using XlDeviceAccess.Server;

namespace XlDeviceAccess
{
    public class XlDeviceGateway : IGatewayBackend, IDeviceBackend
    {
        /// <summary>
        /// Created once in the constructor and shared by both connect loops and by proxy creation.
        /// </summary>
        private readonly ORB _orb;
        /// <summary>
        /// Written through the out parameter of each connect attempt; only the value from a
        /// zero-status attempt reaches CreateProxy.
        /// </summary>
        private uint _connectionHandle;

        /// <summary>
        /// Stays null until ConnectAsync succeeds.
        /// </summary>
        private XlApi? _client;

        public Guid GatewayId { get; set; }

        public XlDeviceGateway()
        {
            VectorLightRPCWrapper.Init();

            int status = VectorLightRPCWrapper.CreateOrb(out _orb);
            if (status != 0)
            {
                throw new DeviceRpcException(status);
            }

            _orb.SetTcpConnectTimeout(1_000);
        }

        public async Task ConnectAsync(IGatewayConnectionInfo info, CancellationToken ct)
        {
            // The dynamic cast picks the InternalConnectAsync overload at runtime from the
            // concrete info type, so an info that is neither Ipv4ConnectionInfo nor
            // UsbConnectionInfo fails at runtime with no matching overload.
            await InternalConnectAsync((dynamic)info, ct);

            int status = Globals.CreateProxy(_orb, _connectionHandle, typeof(XlApi).Name, out _client, out _);

            if (status != 0)
            {
                throw new DeviceRpcException("CreateProxy", status);
            }
        }

        private async Task InternalConnectAsync(Ipv4ConnectionInfo info, CancellationToken ct)
        {
            // If ct is cancelled, the next attempt throws OperationCanceledException instead of
            // letting ConnectAsync go on to CreateProxy with whatever handle the last attempt left.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                int status = _orb.OpenTcpConnection(info.EndPoint.Address.ToString(), (ushort)info.EndPoint.Port, out _connectionHandle);

                // Status -7, -6 or -1 is treated as retryable: wait 100 ms and try again with no
                // attempt limit, so only cancellation or another non-zero status ends the loop
                // early.
                if (status is -7 or -6 or -1)
                {
                    Thread.Sleep(100);
                    continue;
                }

                if (status != 0)
                {
                    throw new DeviceRpcException("OpenTcpConnection", status);
                }

                break;
            }
        }

        private async Task InternalConnectAsync(UsbConnectionInfo info, CancellationToken ct)
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // Same retry rules as the TCP loop, but the connection is opened by hardware type
                // and index with the server's fixed USB connection name.
                int status = _orb.OpenUsbConnection(info.HardwareType, info.HardwareIndex, XlApiServer.UsbConnectionName, out _connectionHandle);

                if (status is -7 or -6 or -1)
                {
                    Thread.Sleep(100);
                    continue;
                }

                if (status != 0)
                {
                    throw new DeviceRpcException("OpenUsbConnection", status);
                }

                break;
            }
        }

        public IEnumerable<DeviceBrief> DiscoverDevices()
        {
            if (_client is null)
            {
                throw new InvalidOperationException("Client not connected");
            }

            CheckStatus(_client.DiscoverDevices(out var data));

            return JsonConvert.DeserializeObject<List<DeviceBrief>>(data);
        }

        public IEnumerable<DeviceInfo> ConnectedDevices(int hwType, int hwIndex)
        {
            // Returns an empty sequence whatever the arguments, and makes no proxy call, so it
            // also works before connecting.
            return Enumerable.Empty<DeviceInfo>();
        }

        public IEnumerable<DeviceInfo> GetDeviceDetails()
        {
            if (_client is null)
            {
                throw new InvalidOperationException("Client not connected");
            }

            CheckStatus(_client.GetDeviceDetails(out var data));

            return JsonConvert.DeserializeObject<List<DeviceInfo>>(data);
        }

        public byte[] GetGpbModel(Guid deviceUid)
        {
            if (_client is null)
            {
                throw new InvalidOperationException("Client not connected");
            }

            CheckStatus(_client.GetGpbModel(deviceUid.ToString(), out var data));

            return data.PeekData();
        }

        public void WriteGpbModel(Guid deviceUid, byte[] data)
        {
            if (_client is null)
            {
                throw new InvalidOperationException("Client not connected");
            }

            CheckStatus(_client.WriteGpbModel(deviceUid.ToString(), new Blob(data)));
        }

        public void ExecuteCommand(IXlCommand command)
        {
            if (_client is null)
            {
                throw new InvalidOperationException("Client not connected");
            }

            // TypeNameHandling.All writes type names into the JSON so the receiver can rebuild the
            // concrete IXlCommand type behind the interface.
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.All
            };

            CheckStatus(_client.ExecuteCommand(JsonConvert.SerializeObject(command, settings)));
        }

        public IEnumerable<string> GetBackupVasetContents()
        {
            // Because the method uses yield return, this check runs only when the sequence is
            // first enumerated, not when the method is called.
            if (_client is null)
            {
                throw new InvalidOperationException("Client not connected");
            }

            CheckStatus(_client.BackupVasetCount(out var backupVasetCount));
            // Items are fetched one per step of enumeration: a count of 3 calls GetVaset with 0, 1
            // and 2, and a failing status throws after the earlier items were already yielded.
            for (var i = 0U; i < backupVasetCount; i++)
            {
                CheckStatus(_client.GetVaset(i, out var backupVaset));
                yield return backupVaset;
            }
        }

        private static void CheckStatus(int status)
        {
            // Zero means success and the sign picks the exception: -3 raises
            // DeviceRpcException(-3), while 5 raises XlException with status 5.
            if (status < 0)
            {
                throw new DeviceRpcException(status);
            }

            if (status > 0)
            {
                // Casting through short keeps only the low 16 bits of the status before it becomes
                // an XlStatus.
                throw new XlException((XlStatus)(short)status);
            }
        }
    }
}
