/*
 * Drives a batch of zone imports from a validated local state file to the remote backend and
 * reports every step as an immutable progress snapshot. PreparePlanAsync and RunAsync each reload
 * the state document, require the bound account and rebuild the plan from the authorization. A
 * plan is therefore used only against the same file, fingerprint and session check it was approved
 * for. For each planned zone the run checks remote presence, creates the zone, imports the file
 * through the shared rate limiter and persists a terminal result before moving on. Stop requests
 * and session changes are polled between steps, and every state change goes through Publish.
 */
namespace CFBatchImporter.Execution;

using CFBatchImporter.Cloudflare;
using CFBatchImporter.State;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Snapshot of the coordinator's fields taken at one Publish call, so subscribers and Progress
/// readers see a consistent view while the run keeps changing its own fields.
/// </summary>
internal sealed class ExecutionProgress : EventArgs
{
    public ExecutionRunState RunState { get; }
    public ZoneExecutionStage Stage { get; }
    public string? FileName { get; }
    public string? Domain { get; }
    public int CurrentIndex { get; }
    public int PlannedCount { get; }
    public int FinishedCount { get; }
    public bool StopRequested { get; }
    /// <summary>
    /// True once a stop was requested and the published state is anything other than Running or
    /// Ready.
    /// </summary>
    public bool StopAcknowledged => StopRequested && RunState != ExecutionRunState.Running && RunState != ExecutionRunState.Ready;
    public ExecutionStopReason StopReason { get; }
    public string Message { get; }
    /// <summary>
    /// Set once a create or import outcome is decided for the current zone. ResultPersisted follows
    /// only after the state file records it, so terminal without persisted means the outcome may be
    /// missing from disk.
    /// </summary>
    public bool TerminalResultObtained { get; }
    public bool ResultPersisted { get; }
    public StateFailure? Failure { get; }
    public RemoteFailure? OperationFailure { get; }
    public ReadOnlyCollection<string> Nameservers { get; }
    internal ExecutionProgress(ExecutionRunState runState, ZoneExecutionStage stage, ZoneState? zone, int index,
        int planned, int finished, bool stop, ExecutionStopReason reason, string message, bool terminal,
        bool persisted, StateFailure? failure, RemoteFailure? operationFailure, ReadOnlyCollection<string> nameservers)
    {
        RunState = runState; Stage = stage; FileName = zone?.FileName; Domain = zone?.Domain;
        CurrentIndex = index; PlannedCount = planned; FinishedCount = finished; StopRequested = stop;
        StopReason = reason; Message = message; TerminalResultObtained = terminal;
        ResultPersisted = persisted; Failure = failure; OperationFailure = operationFailure; Nameservers = nameservers;
    }
}

internal sealed class BatchExecutionCoordinator
{
    private readonly BatchStateStore store; private readonly IZoneExecutionBackend backend; private readonly ImportRateLimiter limiter;
    /// <summary>
    /// started is 0 when idle, -1 while a preparation runs and 1 once a run has begun; nothing
    /// resets it from 1, so a coordinator runs at most once. index is the 1-based position of the
    /// current zone, and finished counts zones that were skipped as present or persisted.
    /// </summary>
    private int started; private int stopRequested; private ZoneState? current; private int index; private int finished;
    private ZoneExecutionStage stage; private bool terminal; private bool persisted;
    private StateFailure? failure; private RemoteFailure? operationFailure; private ReadOnlyCollection<string> nameservers = new List<string>().AsReadOnly();
    /// <summary>
    /// Latest published snapshot, written with Volatile.Write so a reader on another thread sees a
    /// fully built object.
    /// </summary>
    private ExecutionProgress progress;
    public ReadOnlyCollection<ZoneState> Plan { get; private set; } = new List<ZoneState>().AsReadOnly();
    public ExecutionProgress Progress => Volatile.Read(ref progress);
    public string BatchStatePath => store.StatePath;
    public string? AccountId { get; private set; }
    public ExecutionAuthorization? PreparedAuthorization { get; private set; }
    public event EventHandler<ExecutionProgress>? ProgressChanged;
    public BatchExecutionCoordinator(BatchStateStore store, IZoneExecutionBackend backend, ImportRateLimiter limiter)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.backend = backend ?? throw new ArgumentNullException(nameof(backend));
        this.limiter = limiter ?? throw new ArgumentNullException(nameof(limiter));
        // Publishes a Ready snapshot so Progress already holds a value before any other call.
        Publish(ExecutionRunState.Ready);
    }
    /// <summary>
    /// Only sets a flag, which the run reads at its check points. Once CreateZoneAsync has been
    /// called, the import and persistence for that zone still happen before the stop takes effect.
    /// </summary>
    public void RequestStop() => Interlocked.Exchange(ref stopRequested, 1);
    private bool StopRequested => Volatile.Read(ref stopRequested) != 0;

    public async Task<ExecutionProgress> PreparePlanAsync(ExecutionAuthorization authorization)
    {
        // Claims the coordinator by moving started from 0 to -1, so a concurrent preparation or a
        // started run makes this throw. The finally block restores 0 only if the value is still
        // -1.
        if (Interlocked.CompareExchange(ref started, -1, 0) != 0)
            throw new InvalidOperationException("Coordinator già occupato o avviato.");
        try
        {
            // Clears any earlier plan first so a rejected preparation leaves nothing usable from a
            // previous one.
            PreparedAuthorization = null; Plan = new List<ZoneState>().AsReadOnly();
            if (authorization is null || !authorization.CanPrepare(store.StatePath, backend.Context))
                return End(ExecutionRunState.Rejected, ExecutionStopReason.RemoteCheckRequired);
            StateDocument document;
            try { document = await Task.Run(() => store.OpenValidated()).ConfigureAwait(false); }
            catch (Exception) { return End(ExecutionRunState.Rejected, ExecutionStopReason.LocalValidation); }
            try { document.RequireAccount(backend.Context.AccountId); }
            catch (StateValidationException) { return End(ExecutionRunState.Rejected, ExecutionStopReason.AccountMismatch); }
            // The authorization is checked again after the await because the session may have been
            // invalidated, or a new check begun, while the file was being read.
            if (!authorization.CanPrepare(store.StatePath, backend.Context) || !TrySetPlan(document, authorization))
                return End(ExecutionRunState.Rejected, ExecutionStopReason.RemoteCheckRequired);
            AccountId = backend.Context.AccountId; PreparedAuthorization = authorization;
            return End(ExecutionRunState.Ready, ExecutionStopReason.None);
        }
        finally { Interlocked.CompareExchange(ref started, 0, -1); }
    }

    /// <summary>
    /// Accepts only if the fingerprint and session still match and the NotProcessed domains, in
    /// document order, equal the checked items in the same order. Example: a, b and c NotProcessed
    /// with items a Absent, b Present, c Absent gives the plan a, c, while items ordered c, a, b
    /// are rejected.
    /// </summary>
    private bool TrySetPlan(StateDocument document, ExecutionAuthorization authorization)
    {
        if (document.Fingerprint != authorization.Fingerprint || !authorization.MatchesContext(backend.Context)) return false;
        var notProcessed = document.Zones.Where(z => z.Status == "NotProcessed").ToArray();
        if (!notProcessed.Select(z => z.Domain).SequenceEqual(authorization.Items.Select(i => i.Domain))) return false;
        Plan = notProcessed.Where(z => authorization.Items.Single(i => i.Domain == z.Domain).Presence == RemoteZonePresence.Absent).ToList().AsReadOnly();
        return true;
    }

    public async Task<ExecutionProgress> RunAsync(ExecutionAuthorization authorization)
    {
        // Moves started from 0 to 1 with no way back, so a second call, or a call made during
        // preparation, throws.
        if (Interlocked.CompareExchange(ref started, 1, 0) != 0) throw new InvalidOperationException("Una execution run non può essere riavviata.");
        // Consume marks the authorization used even when it returns false, so a rejected
        // authorization cannot be retried. On success the session is flagged as running until
        // EndRun in the finally block.
        if (authorization is null || !authorization.Consume(store.StatePath, backend.Context))
            return End(ExecutionRunState.Rejected, ExecutionStopReason.RemoteCheckRequired);
        try
        {
            // The account id is captured once so every call in the run targets the account the run
            // began with.
            string accountId = backend.Context.AccountId;
            Publish(ExecutionRunState.Running);
            StateDocument document;
            try { document = await Task.Run(() => store.OpenValidated()).ConfigureAwait(false); }
            catch (Exception) { return End(ExecutionRunState.Rejected, ExecutionStopReason.LocalValidation); }
            try { document.RequireAccount(accountId); } catch (StateValidationException) { return End(ExecutionRunState.Rejected, ExecutionStopReason.AccountMismatch); }
            // The plan is rebuilt from the reloaded document, so a zone processed since
            // preparation changes the NotProcessed list and the run is rejected.
            if (!TrySetPlan(document, authorization)) return End(ExecutionRunState.Rejected, ExecutionStopReason.RemoteCheckRequired);
            foreach (ZoneState zone in Plan)
            {
                if (StopRequested) return End(ExecutionRunState.Stopped, ExecutionStopReason.User);
                if (!authorization.MatchesContext(backend.Context)) return End(ExecutionRunState.Stopped, ExecutionStopReason.RemoteCheckRequired);
                // Per-zone fields are reset before the first Publish for this zone so the Waiting
                // snapshot carries nothing from the previous zone.
                current = zone; index++; terminal = persisted = false; failure = null; operationFailure = null;
                nameservers = new List<string>().AsReadOnly(); SetStage(ZoneExecutionStage.Waiting);
                if (!ValidateBeforeWrite()) return End(ExecutionRunState.Stopped, ExecutionStopReason.LocalValidation);
                if (StopRequested) return End(ExecutionRunState.Stopped, ExecutionStopReason.User);
                SetStage(ZoneExecutionStage.Checking);
                ZoneLookupOutcome lookup;
                try { lookup = await backend.CheckExactAsync(accountId, zone.Domain).ConfigureAwait(false); }
                catch (Exception exception) { lookup = ZoneLookupOutcome.Rejected(RemoteFailure.FromException(exception)); }
                // A thrown exception, a null outcome or one without a presence all count as a
                // failed check. The session is then invalidated, which makes this authorization
                // stale, and the run stops before any create.
                if (lookup is null || lookup.Failure is not null || lookup.Presence is null)
                {
                    operationFailure = lookup?.Failure ?? new RemoteFailure(RemoteFailureKind.InvalidResponse);
                    backend.Context.Invalidate(); return End(ExecutionRunState.Stopped, ExecutionStopReason.PreCreateFailure);
                }
                if (StopRequested) return End(ExecutionRunState.Stopped, ExecutionStopReason.User);
                if (!authorization.MatchesContext(backend.Context)) return End(ExecutionRunState.Stopped, ExecutionStopReason.RemoteCheckRequired);
                // A zone already present remotely counts as finished but is neither created nor
                // persisted, so its status in the file stays NotProcessed.
                if (lookup.Presence == RemoteZonePresence.Present) { finished++; SetStage(ZoneExecutionStage.SkippedPresent); continue; }

                SetStage(ZoneExecutionStage.Creating);
                if (!ValidateBeforeWrite()) return End(ExecutionRunState.Stopped, ExecutionStopReason.LocalValidation);
                if (StopRequested) return End(ExecutionRunState.Stopped, ExecutionStopReason.User);
                if (!authorization.MatchesContext(backend.Context)) return End(ExecutionRunState.Stopped, ExecutionStopReason.RemoteCheckRequired);
                // The account binding is written to the state file before the create, so a failure
                // here stops the run with no remote write for this zone.
                try { store.EnsureAccountBinding(accountId); }
                catch (Exception) { backend.Context.Invalidate(); return End(ExecutionRunState.Stopped, ExecutionStopReason.AccountBindingFailure); }
                if (StopRequested) return End(ExecutionRunState.Stopped, ExecutionStopReason.User);
                if (!authorization.MatchesContext(backend.Context)) return End(ExecutionRunState.Stopped, ExecutionStopReason.RemoteCheckRequired);
                CreateZoneOutcome create;
                try { create = await backend.CreateZoneAsync(accountId, zone.Domain).ConfigureAwait(false); }
                catch (Exception exception) { create = CreateZoneOutcome.Rejected(RemoteFailure.FromException(exception)); }
                // A create fails if it reports a failure, returns no zone, or returns a zone that
                // does not match the requested domain and account.
                RemoteFailure? result = create?.Failure ?? (create is null || create.Zone is null || !create.Zone.Matches(zone.Domain, accountId)
                    ? new RemoteFailure(RemoteFailureKind.InvalidResponse) : null);
                // Failures are attributed to CreateZone unless the create succeeded, after which
                // any failure belongs to ImportZoneFile.
                string operation = "CreateZone";
                if (result is null)
                {
                    nameservers = create!.Zone!.Nameservers; operation = "ImportZoneFile";
                    VerifiedZonePayload? payload = null;
                    try
                    {
                        // The verified payload is read before waiting for an import slot and
                        // disposed in the finally block whatever the import outcome.
                        try { payload = store.ReadCurrentZone(zone.FileName); }
                        catch (Exception) { result = new RemoteFailure(RemoteFailureKind.LocalIntegrity); }
                        if (result is null && !authorization.MatchesContext(backend.Context)) result = new RemoteFailure(RemoteFailureKind.SessionChanged);
                        if (result is null)
                        {
                            SetStage(ZoneExecutionStage.WaitingForImportSlot);
                            try
                            {
                                // The limiter calls the second delegate just before recording and
                                // launching the import. If the session changed or the state file
                                // no longer reads as expected, it throws a private marker
                                // exception, so no import starts and the catches below map it to
                                // the matching failure kind.
                                var imported = await limiter.StartAsync(() => backend.ImportBindAsync(create.Zone.Id, payload), () =>
                                {
                                    SetStage(ZoneExecutionStage.Importing);
                                    if (!authorization.MatchesContext(backend.Context)) throw new SessionChangedException();
                                    try { store.ReadExpected(); } catch (Exception) { throw new LocalIntegrityException(); }
                                }).ConfigureAwait(false);
                                result = imported is null ? new RemoteFailure(RemoteFailureKind.InvalidResponse) : imported.Failure;
                            }
                            catch (SessionChangedException) { result = new RemoteFailure(RemoteFailureKind.SessionChanged); }
                            catch (LocalIntegrityException) { result = new RemoteFailure(RemoteFailureKind.LocalIntegrity); }
                            catch (Exception exception) { result = RemoteFailure.FromException(exception); }
                        }
                    }
                    finally { payload?.Dispose(); }
                }
                // Every zone that reaches this point is persisted, failed or not; nameservers stay
                // empty unless the create succeeded.
                terminal = true; operationFailure = result; failure = result?.ForOperation(operation); SetStage(ZoneExecutionStage.Persisting);
                // If persistence fails the outcome exists only in memory, so the session is
                // invalidated and the run ends as PersistenceFailed instead of going on.
                try { store.PersistTerminal(zone.FileName, nameservers, failure); }
                catch (Exception) { backend.Context.Invalidate(); return End(ExecutionRunState.PersistenceFailed, ExecutionStopReason.PersistenceFailure); }
                persisted = true; finished++; SetStage(failure is null ? ZoneExecutionStage.Success : ZoneExecutionStage.Failed);
                // A recorded failure whose kind cannot continue stops the run; other failures let
                // the loop move to the next zone.
                if (result is not null && !result.CanContinue) { backend.Context.Invalidate(); return End(ExecutionRunState.Stopped, ExecutionStopReason.SessionFailure); }
                if (StopRequested) return End(ExecutionRunState.Stopped, ExecutionStopReason.User);
            }
            if (StopRequested) return End(ExecutionRunState.Stopped, ExecutionStopReason.User);
            return End(ExecutionRunState.Completed, ExecutionStopReason.None);
        }
        finally { authorization.EndRun(); }
    }

    /// <summary>
    /// Opens the current zone file through the store and disposes it at once; any exception yields
    /// false.
    /// </summary>
    private bool ValidateBeforeWrite()
    {
        try { using var payload = store.ReadCurrentZone(current!.FileName); return true; }
        catch (Exception) { return false; }
    }
    private void SetStage(ZoneExecutionStage value) { stage = value; Publish(ExecutionRunState.Running); }
    private ExecutionProgress End(ExecutionRunState state, ExecutionStopReason reason) { Publish(state, reason); return Progress; }
    private void Publish(ExecutionRunState state, ExecutionStopReason reason = ExecutionStopReason.None)
    {
        // The message is chosen by stop reason first, and the run state picks the text only when
        // the reason is None.
        string message = reason switch
        {
            ExecutionStopReason.AccountBindingFailure => "Impossibile confermare il binding account nel JSON. Esecuzione interrotta prima della Create; nessuna write per questa zona. Verificare lo stato locale.",
            ExecutionStopReason.AccountMismatch => "Il batch è vincolato a un altro account Cloudflare. Selezionare l'account originale; nessuna write avviata.",
            ExecutionStopReason.PersistenceFailure => "Esito dell'operazione ottenuto, ma persistenza locale non riuscita. Esecuzione interrotta; il JSON potrebbe non contenere l'esito.",
            ExecutionStopReason.SessionFailure => "Esecuzione fermata dopo un fallimento di sessione persistito. Nessun retry.",
            ExecutionStopReason.PreCreateFailure => "Verifica pre-create non riuscita. Nessuna write per questa zona; ristabilire la sessione ed eseguire un nuovo check.",
            ExecutionStopReason.RemoteCheckRequired => "È richiesto un nuovo Remote Zone Check completo per batch, account e sessione correnti.",
            ExecutionStopReason.LocalValidation => "Integrità locale non verificabile. Nessuna nuova write avviata; ripetere la preparazione.",
            ExecutionStopReason.User => "Stop completato. Nessuna zona successiva avviata.",
            _ => state == ExecutionRunState.Completed ? "Piano di esecuzione completato." : state == ExecutionRunState.Ready ? "Piano pronto. Nessuna zona avviata." : "Esecuzione in corso."
        };
        var next = new ExecutionProgress(state, stage, current, index, Plan.Count, finished, StopRequested, reason, message,
            terminal, persisted, failure, operationFailure, nameservers);
        Volatile.Write(ref progress, next);
        // Each handler runs separately on the publishing thread and its exceptions are swallowed,
        // so a failing subscriber neither stops the run nor blocks later subscribers.
        ProgressChanged?.GetInvocationList().Cast<EventHandler<ExecutionProgress>>().ToList().ForEach(h =>
        {
            try { h(this, next); }
            catch (Exception) { }
        });
    }
    /// <summary>
    /// Thrown only from the import-start callback so the caller can tell a session change from a
    /// local integrity failure.
    /// </summary>
    private sealed class SessionChangedException : Exception { }
    private sealed class LocalIntegrityException : Exception { }
}
