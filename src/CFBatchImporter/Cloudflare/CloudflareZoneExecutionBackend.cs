/*
 * Adapts CloudflareApiClient to IZoneExecutionBackend for one batch run, pinned to the selected
 * account and to the client's authentication version at construction. Every operation first reads
 * Context, which invalidates the session if the version has moved or the header is gone, and then
 * returns a SessionChanged rejection without sending any request. Authentication and Authorization
 * failures invalidate the context and clear the client's token; clearing bumps the version, so
 * every backend sharing the client then sees the session as invalid. CheckExactAsync rethrows
 * errors, while create and import return Rejected outcomes. CloudflareExecutionHandoff carries the
 * coordinator and account name together with the client it disposes.
 */
using CFBatchImporter.Execution;

namespace CFBatchImporter.Cloudflare
{
    internal sealed class CloudflareZoneExecutionBackend : IZoneExecutionBackend
    {
        private readonly CloudflareApiClient client;
        private readonly ExecutionSessionContext context;
        private readonly long authenticationVersion;
        public ExecutionSessionContext Context
        {
            get
            {
                // Reading Context has a side effect: a version change or a missing header
                // invalidates the context permanently, even if a new token is installed later.
                if (client.AuthenticationVersion != authenticationVersion || !client.HasAuthentication) context.Invalidate();
                return context;
            }
        }
        public CloudflareZoneExecutionBackend(CloudflareApiClient client, string selectedAccountId)
        {
            this.client = client ?? throw new System.ArgumentNullException("client");
            context = new ExecutionSessionContext(selectedAccountId);
            authenticationVersion = client.AuthenticationVersion;
        }
        public async System.Threading.Tasks.Task<ZoneLookupOutcome> CheckExactAsync(string accountId, string domain)
        {
            // A request for a different account is also treated as SessionChanged. The call itself
            // always uses the pinned context.AccountId.
            if (!Context.IsValid || accountId != context.AccountId) return ZoneLookupOutcome.Rejected(new RemoteFailure(RemoteFailureKind.SessionChanged, null, null));
            // Errors are classified here, so an authentication failure clears the session, but the
            // original exception is still rethrown to the caller.
            try { return ZoneLookupOutcome.Found(await client.ZoneExistsByExactNameAsync(context.AccountId, domain).ConfigureAwait(false) ? RemoteZonePresence.Present : RemoteZonePresence.Absent); }
            catch (System.Exception error) { ClassifyAndClearInvalidAuthentication(error); throw; }
        }
        public async System.Threading.Tasks.Task<CreateZoneOutcome> CreateZoneAsync(string accountId, string domain)
        {
            if (!Context.IsValid || accountId != context.AccountId) return CreateZoneOutcome.Rejected(new RemoteFailure(RemoteFailureKind.SessionChanged, null, null));
            try { return CreateZoneOutcome.Created(await client.CreateZoneAsync(context.AccountId, domain).ConfigureAwait(false)); }
            catch (System.Exception error) { return CreateZoneOutcome.Rejected(ClassifyAndClearInvalidAuthentication(error)); }
        }
        public async System.Threading.Tasks.Task<ImportZoneOutcome> ImportBindAsync(string createdZoneId, VerifiedZonePayload payload)
        {
            // Import takes no account id, so only session validity is checked before the request.
            if (!Context.IsValid) return ImportZoneOutcome.Rejected(new RemoteFailure(RemoteFailureKind.SessionChanged, null, null));
            try { await client.ImportBindAsync(createdZoneId, payload).ConfigureAwait(false); return ImportZoneOutcome.Imported(); }
            catch (System.Exception error) { return ImportZoneOutcome.Rejected(ClassifyAndClearInvalidAuthentication(error)); }
        }
        private RemoteFailure ClassifyAndClearInvalidAuthentication(System.Exception exception)
        {
            RemoteFailure failure = RemoteFailure.FromException(exception);
            // Clearing the client's authentication also bumps its version, so any other backend
            // sharing this client invalidates on its next Context read.
            if (failure.Kind == RemoteFailureKind.Authentication || failure.Kind == RemoteFailureKind.Authorization) { context.Invalidate(); client.ClearAuthentication(); }
            return failure;
        }
    }

    /// <summary>
    /// Owns the client: disposing the handoff disposes the client, which clears authentication
    /// first.
    /// </summary>
    internal sealed class CloudflareExecutionHandoff : System.IDisposable
    {
        private readonly CloudflareApiClient client;
        public CFBatchImporter.Execution.BatchExecutionCoordinator Coordinator { get; }
        public string AccountDisplayName { get; }
        public CloudflareExecutionHandoff(CloudflareApiClient client, CFBatchImporter.Execution.BatchExecutionCoordinator coordinator, string accountDisplayName)
        { this.client = client; Coordinator = coordinator; AccountDisplayName = accountDisplayName; }
        public void Dispose() { client.Dispose(); }
    }
}
