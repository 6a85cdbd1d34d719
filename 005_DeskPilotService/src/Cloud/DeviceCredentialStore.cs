/*
 * Persists one device identity as JSON in device.json under the given directory. Every load, save
 * and delete takes the same lock, so they never interleave within one instance. HasCredentials
 * reads and deserialises the file on each call, and Save creates the directory before overwriting
 * any earlier identity.
 */
using System.Text.Json;

namespace DeskPilot.Service.Cloud;

/// <summary>
/// Keeps the device identity as a JSON file in the security folder.
/// </summary>
public sealed class DeviceCredentialStore(string securityDirectory)
{
    private readonly string _path = Path.Combine(securityDirectory, "device.json");
    private readonly object _gate = new();

    public bool HasCredentials => Load() is not null;

    public DeviceIdentity? Load()
    {
        lock (_gate)
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(_path)) : null;
        }
    }

    public void Save(DeviceIdentity identity)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(securityDirectory);
            File.WriteAllText(_path, JsonSerializer.Serialize(identity));
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            File.Delete(_path);
        }
    }
}
