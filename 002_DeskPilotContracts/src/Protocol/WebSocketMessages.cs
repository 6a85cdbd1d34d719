namespace DeskPilot.Contracts.Protocol;


/// <summary>
/// Initial device-to-cloud WebSocket handshake, sent as a <see cref="MessageType.DeviceHello"/>
/// envelope after the local service has fetched a short-lived access token.
/// </summary>
public sealed class DeviceHelloPayload
{
    public int ProtocolVersion { get; init; } = ProtocolConstants.ProtocolVersion;

    public required Guid DeviceId { get; init; }
    public required string ServiceVersion { get; init; }

    /// <summary>Agent client version, if an agent is connected.</summary>
    public string? AgentVersion { get; init; }

    public string? MachineName { get; init; }
    public string? OperatingSystem { get; init; }
    /// <summary>
    /// Defaults to x64 when the device does not say otherwise.
    /// </summary>
    public string Architecture { get; init; } = "x64";

    /// <summary>Number of agents currently connected (0..N).</summary>
    public int ConnectedAgentCount { get; init; }
}

public sealed class ServerHelloPayload
{
    public int ProtocolVersion { get; init; } = ProtocolConstants.ProtocolVersion;
    public required string ServerVersion { get; init; }
    public DateTimeOffset ServerUtcNow { get; init; }
}

/// <summary>
/// One command available for remote execution, as published by a device.
/// </summary>
public sealed class PublishCommandItem
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public string? RemoteAlias { get; init; }
    public string? Description { get; init; }
    public Commands.CommandType CommandType { get; init; }
    /// <summary>
    /// Both flags default to true, so an item is remotely runnable unless a publisher turns one
    /// off.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public bool AllowRemoteExecution { get; init; } = true;
}

/// <summary>
/// Cloud -> service WOL request. The service sends magic packets to the target MAC address
/// and reports back via WakeResultPayload.
/// </summary>
public sealed class WakeRequestPayload
{
    public required Guid TargetDeviceId { get; init; }
    /// <summary>
    /// Target of the magic packets; format is not checked here.
    /// </summary>
    public required string MacAddress { get; init; }

    /// <summary>
    /// Usually a subnet-directed address such as 192.168.50.255.
    /// </summary>
    public string BroadcastAddress { get; init; } = "255.255.255.255";

    /// <summary>
    /// Optional; when set it is copied into the matching WakeResultPayload so the result can be
    /// tied to the request.
    /// </summary>
    public Guid? ExecutionId { get; init; }
}

public sealed class WakeResultPayload
{
    public required Guid TargetDeviceId { get; init; }
    public Guid? ExecutionId { get; init; }
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Service -> cloud: announce this device's MAC + broadcast address for WOL targeting.
/// </summary>
public sealed class DeviceNetworkInfoPayload
{
    public required Guid DeviceId { get; init; }
    /// <summary>
    /// Both fields may be null when the service has no address to report.
    /// </summary>
    public string? MacAddress { get; init; }
    public string? BroadcastAddress { get; init; }
}
