/*
 * Request carrying the command items to publish; the list is required.
 */
using System.Text.Json.Serialization;

namespace DeskPilot.Contracts.Protocol;

public sealed class CommandsPublishRequestPayload
{
    public required List<PublishCommandItem> Commands { get; init; }
}
