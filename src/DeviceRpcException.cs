/*
 * Reports a failed RPC call; the status, optionally prefixed by the operation name, is kept only
 * in the message.
 */
namespace XlDeviceAccess.Shared
{
    public class DeviceRpcException : Exception
    {
        public DeviceRpcException(int status)
            : base($"RPC call failed with status {status}")
        {
        }

        public DeviceRpcException(string operation, int status)
            : base($"{operation} failed with RPC status {status}")
        {
        }
    }
}
