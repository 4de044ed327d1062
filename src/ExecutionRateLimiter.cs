/*
 * Limits zone-file imports to at most three starts in any rolling 60-second window on a monotonic
 * Stopwatch clock, admitting callers one at a time through a semaphore.
 */
namespace CFBatchImporter.Execution;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CFBatchImporter.Cloudflare;

internal sealed class ExecutionClock : IExecutionClock
{
    private readonly Stopwatch clock = Stopwatch.StartNew();
    public TimeSpan Elapsed => clock.Elapsed;
    public Task DelayAsync(TimeSpan delay) => Task.Delay(delay);
}

internal sealed class ImportRateLimiter
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(60);
    private readonly IExecutionClock clock;
    private readonly Queue<TimeSpan> starts = new();
    private readonly SemaphoreSlim gate = new(1, 1);
    public ImportRateLimiter(IExecutionClock clock) => this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
    public async Task<ImportZoneOutcome> StartAsync(Func<Task<ImportZoneOutcome>> start, Action onStarting)
    {
        await gate.WaitAsync().ConfigureAwait(false); Task<ImportZoneOutcome> task;
        try
        {
            Prune();
            // Example: with starts at 0s, 10s and 20s, a call at 30s waits 0 + 60 - 30 = 30s, and
            // at 60s the first start is pruned and the new one is recorded.
            while (starts.Count >= 3)
            {
                TimeSpan wait = starts.Peek() + Window - clock.Elapsed;
                if (wait > TimeSpan.Zero) await clock.DelayAsync(wait).ConfigureAwait(false);
                Prune();
            }
            // If onStarting throws, no start is recorded and the exception reaches the caller. The
            // import is launched inside the gate but awaited after release, so imports may
            // overlap.
            onStarting(); Prune(); starts.Enqueue(clock.Elapsed);
            task = start();
        }
        finally { gate.Release(); }
        return await task.ConfigureAwait(false);
    }
    private void Prune() { while (starts.Count > 0 && clock.Elapsed - starts.Peek() >= Window) starts.Dequeue(); }
}
