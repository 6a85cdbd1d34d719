namespace DeskPilot.Contracts.Errors;

/// <summary>
/// An error as it crosses the wire: its code and message.
/// </summary>
public sealed record DeskPilotError(ErrorCode Code, string Message);
