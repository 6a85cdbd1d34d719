/*
 * Reply to a publish request with a success flag, published count and optional error text.
 */
using System.Text.Json.Serialization;

namespace DeskPilot.Contracts.Protocol;

public sealed class CommandsPublishResultPayload
{
    public bool Success { get; init; }

    public int PublishedCount { get; init; }

    public string? ErrorMessage { get; init; }
}
