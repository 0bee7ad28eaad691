// Stand-in for the RPC library VectorLightRPCNet, which no registry serves. It works in process:
// ORB.Serve puts an object at an address, and a connection to that address reaches the object
// itself, with no wire format between them.
namespace VectorLightRPCNet
{
    public static class VectorLightRPCWrapper
    {
        public static void Init()
        {
        }

        public static int CreateOrb(out ORB orb)
        {
            orb = new ORB();
            return 0;
        }
    }

    public class ORB
    {
        private static readonly Dictionary<string, object> _served = new();

        private readonly List<object> _connections = new();

        /// <summary>
        /// Addresses are "host:port" for TCP and "usb:hwType:hwIndex:name" for USB.
        /// </summary>
        public static void Serve(string address, object servant)
        {
            _served[address] = servant;
        }

        public void SetTcpConnectTimeout(int milliseconds)
        {
        }

        public int OpenTcpConnection(string host, ushort port, out uint handle)
        {
            return Open($"{host}:{port}", -6, out handle);
        }

        public int OpenUsbConnection(int hwType, int hwIndex, string name, out uint handle)
        {
            return Open($"usb:{hwType}:{hwIndex}:{name}", -2, out handle);
        }

        internal object? Connection(uint handle)
        {
            return handle >= 1 && handle <= _connections.Count ? _connections[(int)handle - 1] : null;
        }

        private int Open(string address, int notServedStatus, out uint handle)
        {
            handle = 0;
            if (!_served.TryGetValue(address, out var servant))
            {
                return notServedStatus;
            }

            _connections.Add(servant);
            handle = (uint)_connections.Count;
            return 0;
        }
    }

    public static class Globals
    {
        public static int CreateProxy<T>(ORB orb, uint connectionHandle, string name, out T? proxy, out uint proxyHandle)
            where T : class
        {
            proxy = orb.Connection(connectionHandle) as T;
            proxyHandle = 0;
            return proxy is null ? -3 : 0;
        }
    }

    public class Blob
    {
        private readonly byte[] _data;

        public Blob(byte[] data)
        {
            _data = data;
        }

        public byte[] PeekData()
        {
            return _data;
        }
    }
}
