/*
 * Describes this device: a GUID made once and kept in SecureStorage, the device name or else
 * model, the first non-loopback IPv4 address, and a port from the TcpPort resource.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Obrilia.Services;

public class DeviceInfoProvider : IDeviceInfoProvider
{
    public async Task<IDeviceInfoProvider.DeviceInfo> GetDeviceInfoAsync()
    {
        var deviceId = await SecureStorage.GetAsync("device_id");
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            deviceId = Guid.NewGuid().ToString();
            await SecureStorage.SetAsync("device_id", deviceId);
        }

        var device = Microsoft.Maui.Devices.DeviceInfo.Current;

        // int.Parse throws when the TcpPort resource text is not a number; the fallback is 5081.
        return new IDeviceInfoProvider.DeviceInfo
        {
            // Android withholds the IMEI from apps.
            Imei = string.Empty,
            IpAddress = GetIpAddress(),
            DeviceId = deviceId,
            DeviceName = string.IsNullOrWhiteSpace(device.Name) ? device.Model : device.Name,
            Port = int.Parse(DeviceAgentService.GetResourceValue("TcpPort", "5081"))
        };
    }

    private static string GetIpAddress()
    {
        // Takes the first match across all interfaces in listed order, without checking whether an
        // interface is up.
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));

        // Loopback text when no interface has another IPv4 address.
        return address?.ToString() ?? "127.0.0.1";
    }
}
