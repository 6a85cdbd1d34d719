/*
 * Stores one result per execution id in a concurrent dictionary. TryAdd keeps the first result and
 * returns false for duplicates, while Set always overwrites.
 */
using System.Collections.Concurrent;

namespace DeskPilot.Core.Idempotency;

public sealed class IdempotencyCache<TResult>
{
    private readonly ConcurrentDictionary<Guid, TResult> _results = new();

    public bool TryGet(Guid executionId, out TResult result) =>
        _results.TryGetValue(executionId, out result!);

    public bool TryAdd(Guid executionId, TResult result) =>
        _results.TryAdd(executionId, result);

    public void Set(Guid executionId, TResult result) => _results[executionId] = result;
}
