namespace Obrilia.Services;

public interface IDeviceInfoProvider
{
    Task<DeviceInfo> GetDeviceInfoAsync();
}
