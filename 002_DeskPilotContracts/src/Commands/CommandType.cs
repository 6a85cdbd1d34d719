/*
 * Enumerates the command kinds; JSON reads and writes each one as its member name.
 */
using System.Text.Json.Serialization;

namespace DeskPilot.Contracts.Commands;

[JsonConverter(typeof(JsonStringEnumConverter<CommandType>))]
public enum CommandType
{
    Executable,

    BatchFile,

    CommandFile,

    OpenFile,

    OpenFolder,

    OpenUrl,

    WindowsAction,

    CommandSequence,
}
