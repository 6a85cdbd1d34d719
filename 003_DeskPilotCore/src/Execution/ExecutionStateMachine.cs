/*
 * Guards execution state changes against a fixed whitelist of (from, to) pairs. Transition either
 * returns the target state or throws InvalidStateTransition. IsTerminal names the end states, and
 * none of them appears as a source in the whitelist, so no transition leaves a terminal state.
 */
using DeskPilot.Contracts.Errors;
using DeskPilot.Contracts.Execution;

namespace DeskPilot.Core.Execution;

public static class ExecutionStateMachine
{
    /// <summary>
    /// Validating cannot reach Running directly; work must pass through AuthRequired. Only
    /// Verifying can reach Succeeded, and Accepted can only go to Validating or Unknown. Same-state
    /// pairs are absent, so repeating the current state is rejected.
    /// </summary>
    private static readonly HashSet<(ExecutionState From, ExecutionState To)> ValidTransitions =
    [
        (ExecutionState.Accepted, ExecutionState.Validating),
        (ExecutionState.Accepted, ExecutionState.Unknown),
        (ExecutionState.Validating, ExecutionState.AuthRequired),
        (ExecutionState.Validating, ExecutionState.Expired),
        (ExecutionState.Validating, ExecutionState.Cancelled),
        (ExecutionState.Validating, ExecutionState.Rejected),
        (ExecutionState.AuthRequired, ExecutionState.Running),
        (ExecutionState.AuthRequired, ExecutionState.Expired),
        (ExecutionState.AuthRequired, ExecutionState.ManualInterventionRequired),
        (ExecutionState.AuthRequired, ExecutionState.Cancelled),
        (ExecutionState.AuthRequired, ExecutionState.Failed),
        (ExecutionState.Running, ExecutionState.Verifying),
        (ExecutionState.Running, ExecutionState.Cancelled),
        (ExecutionState.Running, ExecutionState.Failed),
        (ExecutionState.Verifying, ExecutionState.Succeeded),
        (ExecutionState.Verifying, ExecutionState.Failed),
        (ExecutionState.Verifying, ExecutionState.Cancelled),
    ];

    public static bool CanTransition(ExecutionState from, ExecutionState to) =>
        ValidTransitions.Contains((from, to));

    /// <summary>
    /// Has no side effects and returns the target state unchanged, so the caller must store the
    /// returned value as the new state.
    /// </summary>
    public static ExecutionState Transition(ExecutionState from, ExecutionState to)
    {
        if (!CanTransition(from, to))
        {
            throw new DeskPilotException(
                ErrorCode.InvalidStateTransition,
                $"Invalid execution state transition: {from} → {to}.");
        }

        return to;
    }

    /// <summary>
    /// This list is kept separately from the table. A state that is added as a source in the table
    /// is still reported as terminal if it stays in this list.
    /// </summary>
    public static bool IsTerminal(ExecutionState state) =>
        state is ExecutionState.Succeeded
            or ExecutionState.Failed
            or ExecutionState.Expired
            or ExecutionState.Cancelled
            or ExecutionState.Rejected
            or ExecutionState.ManualInterventionRequired
            or ExecutionState.Unknown;
}
