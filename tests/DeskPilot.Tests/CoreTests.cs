/*
 * Unit tests for the core helpers that need no host: alias normalization, the execution state
 * machine, expiry checks and the idempotency cache. Each test drives the helper directly, using a
 * FakeTimeProvider where time matters.
 */
using DeskPilot.Contracts.Errors;
using DeskPilot.Contracts.Execution;
using DeskPilot.Core.Aliases;
using DeskPilot.Core.Execution;
using DeskPilot.Core.Idempotency;
using Microsoft.Extensions.Time.Testing;

namespace DeskPilot.Tests;

public class CoreTests
{
    [Fact]
    public void AliasNormalizer_StripsOuterPunctuationCollapsesSpaceDropsAccentsAndCase()
    {
        // Outer "¡" and "!?" and the surrounding spaces are stripped, the tab and repeated spaces
        // become single spaces, the accented "á" becomes "a", and everything is lowercased.
        Assert.Equal("abrir o bloco de notas", AliasNormalizer.Normalize("  ¡Abrir o   BLOCO de\tNotás!?  "));
        // Whitespace alone normalizes to an empty string.
        Assert.Equal(string.Empty, AliasNormalizer.Normalize("   "));
        Assert.True(AliasNormalizer.AreEquivalent("Reiniciar  PC.", "reiniciar pc"));
        Assert.False(AliasNormalizer.AreEquivalent("reiniciar pc", "desligar pc"));
    }

    [Fact]
    public void StateMachine_ReachesSucceededAlongTheValidPath()
    {
        var state = ExecutionState.Accepted;
        // The only path checked to success: Validating, AuthRequired, Running, Verifying,
        // Succeeded, with every state before Succeeded non-terminal.
        foreach (var next in new[] { ExecutionState.Validating, ExecutionState.AuthRequired, ExecutionState.Running, ExecutionState.Verifying, ExecutionState.Succeeded })
        {
            Assert.False(ExecutionStateMachine.IsTerminal(state));
            state = ExecutionStateMachine.Transition(state, next);
        }

        Assert.True(ExecutionStateMachine.IsTerminal(state));
    }

    [Fact]
    public void StateMachine_InvalidTransitionThrowsAndTerminalStatesAreNotLeft()
    {
        // Skipping Validating and AuthRequired is refused with InvalidStateTransition.
        var ex = Assert.Throws<DeskPilotException>(() => ExecutionStateMachine.Transition(ExecutionState.Accepted, ExecutionState.Running));
        Assert.Equal(ErrorCode.InvalidStateTransition, ex.Code);
        Assert.False(ExecutionStateMachine.CanTransition(ExecutionState.Succeeded, ExecutionState.Failed));
        Assert.True(ExecutionStateMachine.IsTerminal(ExecutionState.Rejected));
    }

    [Fact]
    public void Expiration_ThrowsCommandExpiredFromTheExpiryOn()
    {
        var clock = new FakeTimeProvider(new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero));
        // The expiry is the start time plus 60 seconds.
        var expiresAt = ExecutionExpiration.ComputeExpiresAt(clock.GetUtcNow(), TimeSpan.FromSeconds(60));

        // At 59 seconds nothing is thrown; one more second reaches the expiry instant itself,
        // which already counts as expired.
        clock.Advance(TimeSpan.FromSeconds(59));
        ExecutionExpiration.ThrowIfExpired(expiresAt, clock);
        clock.Advance(TimeSpan.FromSeconds(1));

        var ex = Assert.Throws<DeskPilotException>(() => ExecutionExpiration.ThrowIfExpired(expiresAt, clock));
        Assert.Equal(ErrorCode.CommandExpired, ex.Code);
    }

    [Fact]
    public void IdempotencyCache_TryAddKeepsTheFirstResultAndSetReplacesIt()
    {
        var cache = new IdempotencyCache<string>();
        var id = Guid.NewGuid();

        // TryAdd keeps the first value for an id and returns false for a duplicate, while Set
        // always overwrites.
        Assert.True(cache.TryAdd(id, "first"));
        Assert.False(cache.TryAdd(id, "second"));
        Assert.True(cache.TryGet(id, out var kept));
        Assert.Equal("first", kept);
        cache.Set(id, "third");
        Assert.True(cache.TryGet(id, out var replaced));
        Assert.Equal("third", replaced);
        Assert.False(cache.TryGet(Guid.NewGuid(), out _));
    }
}
