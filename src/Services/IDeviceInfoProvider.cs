/*
 * Supplies a device's identity and network details asynchronously, returned in the nested
 * DeviceInfo holder whose properties are all settable.
 */
namespace Obrilia.Services;

public interface IDeviceInfoProvider
{
    Task<DeviceInfo> GetDeviceInfoAsync();

    public class DeviceInfo
    {
        public string Imei { get; set; }
        public string IpAddress { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public int Port { get; set; }
    }
}
