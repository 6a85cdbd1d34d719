using System.Text.Json.Serialization;

namespace DeskPilot.Contracts.Errors;

public class DeskPilotException : Exception
{
    public ErrorCode Code { get; }

    public DeskPilotException(ErrorCode code, string message, Exception? inner = null) : base(message, inner)
    {
        Code = code;
    }

    /// <summary>
    /// Only the code and message pass to the error; the inner exception is dropped.
    /// </summary>
    public DeskPilotError ToError() => new(Code, Message);
}
