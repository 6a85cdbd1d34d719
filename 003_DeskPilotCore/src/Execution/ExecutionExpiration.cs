/*
 * Computes and checks command deadlines, where a deadline is the request time plus a timeout. The
 * current time comes from the TimeProvider passed in. ThrowIfExpired turns a failed check into a
 * DeskPilotException carrying CommandExpired.
 */
using DeskPilot.Contracts.Errors;

namespace DeskPilot.Core.Execution;

public static class ExecutionExpiration
{
    public static readonly TimeSpan DefaultInteractiveTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan DefaultRestartTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan DefaultShutdownTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan DefaultWakeTimeout = TimeSpan.FromSeconds(60);

    public static DateTimeOffset ComputeExpiresAt(DateTimeOffset requestedAt, TimeSpan timeout) =>
        requestedAt + timeout;

    public static bool IsExpired(DateTimeOffset expiresAt, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        // Uses >=, so the deadline instant itself counts as expired: a request at 10:00:00 with 60
        // s is expired at exactly 10:01:00.
        return timeProvider.GetUtcNow() >= expiresAt;
    }

    public static void ThrowIfExpired(DateTimeOffset expiresAt, TimeProvider timeProvider)
    {
        if (!IsExpired(expiresAt, timeProvider))
        {
            return;
        }

        throw new DeskPilotException(
            ErrorCode.CommandExpired,
            $"Execution expired at {expiresAt:O}.");
    }
}
