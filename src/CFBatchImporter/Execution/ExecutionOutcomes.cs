/*
 * Wraps the result of each Cloudflare call in a small object: lookups and creations carry either
 * their value or a RemoteFailure, and imports carry only a possible failure.
 * RemoteFailure.FromException maps a CloudflareApiException's failure kind and HTTP status to a
 * RemoteFailureKind. ForOperation then turns that kind into a StateFailure with an Italian
 * message. CreatedZone checks a creation reply against the requested domain and account.
 * VerifiedZonePayload hands its zone file bytes to StateFile.Clear when disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CFBatchImporter.Cloudflare;
using CFBatchImporter.State;

namespace CFBatchImporter.Execution
{
    internal sealed class RemoteFailure
    {
        public RemoteFailureKind Kind { get; }
        public int? CloudflareCode { get; }
        public int? HttpStatusCode { get; }
        /// <summary>
        /// True only for ZoneRejected, which is also the only kind that ForOperation scopes to the
        /// zone instead of the session.
        /// </summary>
        public bool CanContinue => Kind == RemoteFailureKind.ZoneRejected;

        public RemoteFailure(RemoteFailureKind kind, int? cloudflareCode = null, int? httpStatusCode = null)
        {
            Kind = kind; CloudflareCode = cloudflareCode; HttpStatusCode = httpStatusCode;
        }

        /// <summary>
        /// Any exception that is not a CloudflareApiException becomes Unexpected with no codes, so
        /// ForOperation reports it as External and Unknown.
        /// </summary>
        public static RemoteFailure FromException(Exception exception)
        {
            if (!(exception is CloudflareApiException api)) return new RemoteFailure(RemoteFailureKind.Unexpected);
            int? status = (int?)api.HttpStatusCode;
            // For the Api kind the HTTP status decides: 429 gives RateLimit, 503 gives Server, 403
            // gives Authorization and 401 gives Authentication. Anything else, such as 400 or a
            // null status (every lifted comparison is then false), gives SessionRejected. The
            // Authentication kind splits only on 403.
            RemoteFailureKind kind = api.FailureKind switch
            {
                CloudflareFailureKind.Authentication => status == 403 ? RemoteFailureKind.Authorization : RemoteFailureKind.Authentication,
                CloudflareFailureKind.Api => status == 429 ? RemoteFailureKind.RateLimit : status >= 500 ? RemoteFailureKind.Server
                    : status == 403 ? RemoteFailureKind.Authorization : status == 401 ? RemoteFailureKind.Authentication : RemoteFailureKind.SessionRejected,
                CloudflareFailureKind.Network => RemoteFailureKind.Network,
                CloudflareFailureKind.Timeout => RemoteFailureKind.Timeout,
                CloudflareFailureKind.InvalidResponse => RemoteFailureKind.InvalidResponse,
                CloudflareFailureKind.ZoneRejected => RemoteFailureKind.ZoneRejected,
                CloudflareFailureKind.SessionRejected => RemoteFailureKind.SessionRejected,
                _ => RemoteFailureKind.Unexpected
            };
            return new RemoteFailure(kind, api.ApiErrorCode, status);
        }

        /// <summary>
        /// The first three arguments are Cloudflare or External, depending on whether an HTTP
        /// status is known, then Unknown or Explicit, then Zone or Session. For example, a Timeout
        /// with no status gives External, Unknown and Session.
        /// </summary>
        public StateFailure ForOperation(string operation)
        {
            // These five kinds leave it open whether Cloudflare applied the request, while
            // rejections such as RateLimit, Authentication or ZoneRejected count as Explicit.
            bool unknown = Kind == RemoteFailureKind.Network || Kind == RemoteFailureKind.Timeout || Kind == RemoteFailureKind.Server
                || Kind == RemoteFailureKind.InvalidResponse || Kind == RemoteFailureKind.Unexpected;
            return new StateFailure(HttpStatusCode.HasValue ? "Cloudflare" : "External", unknown ? "Unknown" : "Explicit",
                Kind == RemoteFailureKind.ZoneRejected ? "Zone" : "Session", operation, Kind.ToString(), CloudflareCode, HttpStatusCode, Message);
        }

        /// <summary>
        /// LocalIntegrity and SessionChanged never come out of FromException, so only callers using
        /// the constructor directly produce them.
        /// </summary>
        private string Message => Kind switch
        {
            RemoteFailureKind.ZoneRejected => "Cloudflare ha rifiutato definitivamente questa zona.",
            RemoteFailureKind.Authentication => "Autenticazione Cloudflare non riuscita: token non valido, scaduto o revocato.",
            RemoteFailureKind.Authorization => "Permessi Cloudflare insufficienti per l'account selezionato.",
            RemoteFailureKind.RateLimit => "Limite di richieste Cloudflare raggiunto. Nessun retry automatico.",
            RemoteFailureKind.Network => "Problema di rete: la richiesta potrebbe essere stata applicata da Cloudflare.",
            RemoteFailureKind.Timeout => "Timeout: la richiesta potrebbe essere stata applicata da Cloudflare.",
            RemoteFailureKind.Server => "Servizio Cloudflare non disponibile: la richiesta potrebbe essere stata applicata.",
            RemoteFailureKind.InvalidResponse => "Risposta Cloudflare non valida, incompleta o contraddittoria.",
            RemoteFailureKind.LocalIntegrity => "Integrità locale non verificabile: file .zone o JSON modificati. Nessuna importazione avviata.",
            RemoteFailureKind.SessionChanged => "Sessione Cloudflare cambiata o non più valida. Nessuna importazione avviata.",
            RemoteFailureKind.SessionRejected => "Cloudflare ha rifiutato la richiesta per questa sessione.",
            _ => "Errore inatteso durante l'operazione Cloudflare."
        };
    }

    /// <summary>
    /// The private constructor and the two factories set exactly one of Presence and Failure and
    /// leave the other null.
    /// </summary>
    internal sealed class ZoneLookupOutcome
    {
        public RemoteZonePresence? Presence { get; }
        public RemoteFailure Failure { get; }
        private ZoneLookupOutcome(RemoteZonePresence? presence, RemoteFailure failure) { Presence = presence; Failure = failure; }
        public static ZoneLookupOutcome Found(RemoteZonePresence presence) => new ZoneLookupOutcome(presence, null);
        public static ZoneLookupOutcome Rejected(RemoteFailure failure) => new ZoneLookupOutcome(null, failure);
    }

    internal sealed class CreateZoneOutcome
    {
        public CreatedZone Zone { get; }
        public RemoteFailure Failure { get; }
        private CreateZoneOutcome(CreatedZone zone, RemoteFailure failure) { Zone = zone; Failure = failure; }
        public static CreateZoneOutcome Created(CreatedZone zone) => new CreateZoneOutcome(zone, null);
        public static CreateZoneOutcome Rejected(RemoteFailure failure) => new CreateZoneOutcome(null, failure);
    }

    /// <summary>
    /// A null Failure is the only sign of a successful import, since nothing else is kept.
    /// </summary>
    internal sealed class ImportZoneOutcome
    {
        public RemoteFailure Failure { get; }
        private ImportZoneOutcome(RemoteFailure failure) { Failure = failure; }
        public static ImportZoneOutcome Imported() => new ImportZoneOutcome(null);
        public static ImportZoneOutcome Rejected(RemoteFailure failure) => new ImportZoneOutcome(failure);
    }

    internal sealed class CreatedZone
    {
        public string Id { get; }
        public string Name { get; }
        public string AccountId { get; }
        public ReadOnlyCollection<string> Nameservers { get; }
        public CreatedZone(string id, string name, string accountId, IEnumerable<string> nameservers)
        {
            // The nameservers are copied into a new read-only list, so later changes to the passed
            // sequence don't show here.
            Id = id; Name = name; AccountId = accountId; Nameservers = nameservers.ToList().AsReadOnly();
        }
        /// <summary>
        /// Accepts the zone only if its Id passes CloudflareApiClient.IsSafeZoneId, its name and
        /// account equal the requested ones ignoring case (Example.COM matches example.com), and at
        /// least one nameserver came back.
        /// </summary>
        public bool Matches(string domain, string accountId)
        {
            return CloudflareApiClient.IsSafeZoneId(Id) && string.Equals(Name, domain, StringComparison.OrdinalIgnoreCase)
                && string.Equals(AccountId, accountId, StringComparison.OrdinalIgnoreCase) && Nameservers.Count > 0;
        }
    }

    /// <summary>
    /// The byte array is stored, not copied, so Dispose passes the caller's own array to
    /// StateFile.Clear.
    /// </summary>
    internal sealed class VerifiedZonePayload : IDisposable
    {
        public string FileName { get; }
        public byte[] Bytes { get; }
        public VerifiedZonePayload(string fileName, byte[] bytes) { FileName = fileName; Bytes = bytes; }
        public void Dispose() { StateFile.Clear(Bytes); }
    }
}
