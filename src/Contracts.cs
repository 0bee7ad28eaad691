/*
 * Declares memberless marker interfaces for backends, connection targets and commands, plus
 * records naming a gateway by IPv4 endpoint or USB hardware type and index, and describing
 * devices.
 */
using System.Net;

namespace XlDeviceAccess.Contracts
{
    public interface IGatewayBackend
    {
    }

    public interface IDeviceBackend
    {
    }

    public interface IGatewayConnectionInfo
    {
    }

    public interface IXlCommand
    {
    }

    public record Ipv4ConnectionInfo(IPEndPoint EndPoint) : IGatewayConnectionInfo;

    public record UsbConnectionInfo(int HardwareType, int HardwareIndex) : IGatewayConnectionInfo;

    public record DeviceBrief(Guid Uid, string Name);

    public record DeviceInfo(Guid Uid, string Name, int HardwareType, int HardwareIndex);
}
