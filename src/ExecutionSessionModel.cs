/*
 * Ties each remote zone check to a session and a version number so that a run can only start
 * against the exact check that authorized it. ExecutionSessionContext keeps a valid flag, a
 * running flag and a check counter under one lock. ExecutionAuthorization stores the version it
 * was issued with and compares it on every use. Invalidate or a later BeginCheck raises the
 * counter, which makes older authorizations stale, and BeginRun with EndRun keep runs in one
 * session from overlapping.
 */
namespace CFBatchImporter.Execution;

using CFBatchImporter.Cloudflare;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;

internal sealed class ExecutionSessionContext
{
    private readonly object sync = new();
    private bool valid = true;
    private bool running;
    private long checkVersion;

    public string AccountId { get; }
    internal bool IsValid { get { lock (sync) return valid; } }
    public ExecutionSessionContext(string accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId)) throw new ArgumentException("Account richiesto.", nameof(accountId));
        AccountId = accountId;
    }
    /// <summary>
    /// No member sets valid back to true, so an invalidated context refuses all later checks and
    /// runs.
    /// </summary>
    public void Invalidate() { lock (sync) { valid = false; checkVersion++; } }
    internal long BeginCheck() { lock (sync) { if (!valid || running) throw new InvalidOperationException("Sessione non disponibile per un nuovo check."); return ++checkVersion; } }
    internal bool IsCurrent(long version) { lock (sync) return valid && version == checkVersion; }
    internal bool BeginRun(long version) { lock (sync) { if (!valid || running || version != checkVersion) return false; running = true; return true; } }
    internal void EndRun() { lock (sync) running = false; }
}

internal sealed class ExecutionAuthorization
{
    private readonly ExecutionSessionContext context;
    private readonly long version;
    /// <summary>
    /// Set to 1 by the first Consume, whether it succeeds or not, which also disables CanPrepare,
    /// so each authorization starts at most one run.
    /// </summary>
    private int consumed;
    public string StatePath { get; }
    public string Fingerprint { get; }
    public ReadOnlyCollection<RemoteZoneCheckItem> Items { get; }
    internal ExecutionAuthorization(string path, string fingerprint, ExecutionSessionContext context, long version, ReadOnlyCollection<RemoteZoneCheckItem> items)
    {
        StatePath = Path.GetFullPath(path); Fingerprint = fingerprint; this.context = context; this.version = version; Items = items;
    }
    internal bool Consume(string path, ExecutionSessionContext current)
    {
        if (Interlocked.Exchange(ref consumed, 1) != 0) return false;
        // The state path is compared as a full path ignoring case, and the context must be the
        // same instance that issued the check.
        return string.Equals(StatePath, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)
            && ReferenceEquals(context, current) && context.BeginRun(version);
    }
    internal bool CanPrepare(string path, ExecutionSessionContext current)
    {
        return Volatile.Read(ref consumed) == 0 && string.Equals(StatePath, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase) && MatchesContext(current);
    }
    internal bool IsCurrent => context.IsCurrent(version);
    internal bool MatchesContext(ExecutionSessionContext current) => ReferenceEquals(context, current) && IsCurrent;
    internal void EndRun() => context.EndRun();
}
