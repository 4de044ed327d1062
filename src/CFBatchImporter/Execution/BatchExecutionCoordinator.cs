/*
 * Declares the contracts used by batch execution: the kinds of remote failure, an exact zone
 * lookup tied to an ExecutionSessionContext, a clock with elapsed time and delay, and a backend
 * that adds zone creation and BIND import to the lookup.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CFBatchImporter.Preparation;
using CFBatchImporter.State;

namespace CFBatchImporter.Execution
{
    internal enum RemoteFailureKind { ZoneRejected, Authentication, Authorization, RateLimit, Network, Timeout, Server, InvalidResponse, Unexpected, LocalIntegrity, SessionChanged, SessionRejected }

    internal interface IExactZoneLookup
    {
        ExecutionSessionContext Context { get; }
        Task<ZoneLookupOutcome> CheckExactAsync(string accountId, string domain);
    }

    internal interface IExecutionClock { TimeSpan Elapsed { get; } Task DelayAsync(TimeSpan delay); }

    /// <summary>
    /// The backend is also the lookup, so the same session context governs checking, creating and
    /// importing.
    /// </summary>
    internal interface IZoneExecutionBackend : IExactZoneLookup
    {
        Task<CreateZoneOutcome> CreateZoneAsync(string accountId, string domain);
        Task<ImportZoneOutcome> ImportBindAsync(string createdZoneId, VerifiedZonePayload payload);
    }
}
