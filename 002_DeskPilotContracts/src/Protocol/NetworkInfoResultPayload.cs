/*
 * Network info result with a success flag, MAC and broadcast addresses, a flag for whether it was
 * published to the server, and error text.
 */
using System.Text.Json.Serialization;

namespace DeskPilot.Contracts.Protocol;

public sealed class NetworkInfoResultPayload
{
    public bool Success { get; init; }

    public string? MacAddress { get; init; }

    public string? BroadcastAddress { get; init; }

    public bool PublishedToServer { get; init; }

    public string? ErrorMessage { get; init; }
}
