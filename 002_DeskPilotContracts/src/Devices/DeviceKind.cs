/*
 * Two device kinds, Windows or Relay, serialized by name in JSON.
 */
using System.Text.Json.Serialization;

namespace DeskPilot.Contracts.Devices;

[JsonConverter(typeof(JsonStringEnumConverter<DeviceKind>))]
public enum DeviceKind
{
    Windows,

    Relay,
}
