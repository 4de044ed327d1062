/*
 * Checks, one domain after another, whether each NotProcessed zone in a validated state file
 * already exists in the Cloudflare account. CheckAsync loads the state, requires its account
 * binding to match, and reports progress before each lookup. It returns the state fingerprint
 * together with the presence of each domain. RunAsync queries the client directly and returns only
 * the items. AuthorizeExecutionAsync runs the same check through an IExactZoneLookup under a
 * session version from BeginCheck, invalidating the context on any lookup failure. It then
 * packages the path, fingerprint, context, version and items into an ExecutionAuthorization.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CFBatchImporter.Execution;
using CFBatchImporter.Preparation;
using CFBatchImporter.State;

namespace CFBatchImporter.Cloudflare
{
    internal enum RemoteZonePresence { Absent, Present }

    internal sealed class RemoteZoneCheckItem
    {
        public string Domain { get; private set; }
        public RemoteZonePresence Presence { get; private set; }
        public RemoteZoneCheckItem(string domain, RemoteZonePresence presence) { Domain = domain; Presence = presence; }
    }

    internal static class RemoteZoneCheck
    {
        public static async Task<ReadOnlyCollection<RemoteZoneCheckItem>> RunAsync(string statePath, string accountId, CloudflareApiClient client, IProgress<string> progress, CancellationToken cancellationToken)
        {
            // The fingerprint is discarded; only the per-domain presence list is returned.
            var result = await CheckAsync(statePath, accountId, domain => client.ZoneExistsByExactNameAsync(accountId, domain), progress, cancellationToken).ConfigureAwait(false);
            return result.Items;
        }

        public static async Task<ExecutionAuthorization> AuthorizeExecutionAsync(string statePath, IExactZoneLookup lookup, IProgress<string> progress, CancellationToken cancellationToken)
        {
            ExecutionSessionContext context = lookup.Context;
            // This version is compared through IsCurrent before every lookup and once more after
            // the loop, so a session change at any point aborts the authorization.
            long version = context.BeginCheck();
            CompleteCheck result = await CheckAsync(statePath, context.AccountId, async domain =>
            {
                if (!context.IsCurrent(version)) throw new System.InvalidOperationException("Sessione cambiata.");
                // A CloudflareApiException passes through after the context is invalidated, while
                // any other exception is replaced by a generic incomplete-check error.
                ZoneLookupOutcome outcome; try { outcome = await lookup.CheckExactAsync(context.AccountId, domain).ConfigureAwait(false); } catch (CloudflareApiException) { context.Invalidate(); throw; } catch (System.Exception) { context.Invalidate(); throw new System.InvalidOperationException("Remote Zone Check incompleto. Ristabilire una sessione valida."); }
                // An outcome that is missing, carries a failure or lacks a presence also
                // invalidates the session, so no partial answer can authorize execution.
                if (outcome == null || outcome.Failure != null || !outcome.Presence.HasValue) { context.Invalidate(); throw new System.InvalidOperationException("Remote Zone Check incompleto. Ristabilire una sessione valida."); }
                return outcome.Presence.Value == RemoteZonePresence.Present;
            }, progress, cancellationToken).ConfigureAwait(false);
            if (!context.IsCurrent(version)) throw new System.InvalidOperationException("Sessione cambiata.");
            return new ExecutionAuthorization(statePath, result.Fingerprint, context, version, result.Items);
        }

        private static async Task<CompleteCheck> CheckAsync(string statePath, string accountId, System.Func<string, Task<bool>> lookup, IProgress<string> progress, CancellationToken cancellationToken)
        {
            StateDocument state;
            try
            {
                // The state is loaded on the thread pool. Cancellation propagates as is; any other
                // load failure becomes StateValidationException before any lookup runs.
                state = await Task.Run(() => PreparationSession.LoadValidatedExisting(statePath, cancellationToken), cancellationToken).ConfigureAwait(false);
            }
            catch (System.OperationCanceledException) { throw; }
            catch (System.Exception) { throw new StateValidationException("Validazione locale non riuscita. Nessuna lookup eseguita. Chiudere e ripetere la preparazione locale del batch."); }
            state.RequireAccount(accountId);
            // Only zones with status "NotProcessed" are checked and listed. With none, the result
            // is an empty list plus the fingerprint, and no request is made.
            ZoneState[] eligible = state.Zones.Where(z => z.Status == "NotProcessed").ToArray();
            List<RemoteZoneCheckItem> pending = new List<RemoteZoneCheckItem>();
            for (int index = 0; index < eligible.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Progress counts from 1, so the third of ten zones reports 3 of 10.
                progress?.Report(string.Format("Verifica {0} di {1}…", index + 1, eligible.Length));
                var present = await lookup(eligible[index].Domain).ConfigureAwait(false);
                // Checking cancellation after each lookup and again after the loop means a
                // cancelled run throws rather than returning a partial list.
                cancellationToken.ThrowIfCancellationRequested();
                pending.Add(new RemoteZoneCheckItem(eligible[index].Domain, present ? RemoteZonePresence.Present : RemoteZonePresence.Absent));
            }
            cancellationToken.ThrowIfCancellationRequested();
            return new CompleteCheck { Fingerprint = state.Fingerprint, Items = pending.AsReadOnly() };
        }

        private sealed class CompleteCheck { public string Fingerprint; public ReadOnlyCollection<RemoteZoneCheckItem> Items; }
    }
}
