// Stand-in for the device-side server that answers XlApi on a gateway and drives its XL devices,
// which can't run here: it keeps its devices, GPB models, commands and backup vasets in memory.
using Newtonsoft.Json;
using VectorLightRPCNet;
using XlDeviceAccess.Api;
using XlDeviceAccess.Contracts;
using XlDeviceAccess.Vtp;

namespace XlDeviceAccess.Server
{
    public class XlApiServer : XlApi
    {
        public const string UsbConnectionName = "XlApi";

        public List<DeviceInfo> Devices { get; } = new();

        public Dictionary<Guid, byte[]> GpbModels { get; } = new();

        public List<IXlCommand> Commands { get; } = new();

        public List<string> BackupVasets { get; } = new();

        public override int DiscoverDevices(out string data)
        {
            data = JsonConvert.SerializeObject(Devices);
            return 0;
        }

        public override int GetDeviceDetails(out string data)
        {
            return DiscoverDevices(out data);
        }

        public override int GetGpbModel(string deviceUid, out Blob data)
        {
            var found = GpbModels.TryGetValue(Guid.Parse(deviceUid), out var model);
            data = new Blob(model ?? []);
            return found ? 0 : (int)XlStatus.XL_ERR_HW_NOT_PRESENT;
        }

        public override int WriteGpbModel(string deviceUid, Blob data)
        {
            GpbModels[Guid.Parse(deviceUid)] = data.PeekData();
            return 0;
        }

        public override int ExecuteCommand(string command)
        {
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.All
            };

            Commands.Add(JsonConvert.DeserializeObject<IXlCommand>(command, settings)!);
            return 0;
        }

        public override int BackupVasetCount(out uint count)
        {
            count = (uint)BackupVasets.Count;
            return 0;
        }

        public override int GetVaset(uint index, out string vaset)
        {
            vaset = BackupVasets[(int)index];
            return 0;
        }
    }
}
