using VectorLightRPCNet;

namespace XlDeviceAccess.Api
{
    /// <summary>
    /// The calls a gateway answers over RPC; each returns 0, a negative RPC status or a positive
    /// XlStatus.
    /// </summary>
    public abstract class XlApi
    {
        public abstract int DiscoverDevices(out string data);

        public abstract int GetDeviceDetails(out string data);

        public abstract int GetGpbModel(string deviceUid, out Blob data);

        public abstract int WriteGpbModel(string deviceUid, Blob data);

        public abstract int ExecuteCommand(string command);

        public abstract int BackupVasetCount(out uint count);

        public abstract int GetVaset(uint index, out string vaset);
    }
}
