using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Tellario.Core.Licensing;

/// <summary>What an activation tells the licence server about this device.</summary>
public static class DeviceIdentity
{
    /// <summary>The lower-case hex SHA-256 of the machine id: stable per machine, without sending the id itself.</summary>
    public static string Hwid(IMachineIdProvider machineId) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(machineId.GetMachineId())));

    public static string DeviceName => Environment.MachineName;

    public static string OsDescription => RuntimeInformation.OSDescription;

    public static string AppVersion => Infrastructure.AppVersion.Current;
}
