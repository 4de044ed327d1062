/*
 * Guards the batch state file during execution, with enums for the run state and stop reason.
 * BatchStateStore remembers the last document it validated or wrote. Before each read or write it
 * rehashes the file on disk and refuses to continue if the hash differs from that document's
 * fingerprint. OpenValidated must run first; until then every read fails. ReadCurrentZone returns
 * zone bytes only when size, hash and NotProcessed status all match the state, and writes replace
 * the file and then become the new expected document.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CFBatchImporter.Preparation;
using CFBatchImporter.State;

namespace CFBatchImporter.Execution
{
    internal enum ExecutionRunState
    {
        Ready,
        Running,
        Completed,
        Stopped,
        Rejected,
        PersistenceFailed
    }

    internal enum ExecutionStopReason
    {
        None,
        User,
        LocalValidation,
        RemoteCheckRequired,
        PreCreateFailure,
        SessionFailure,
        PersistenceFailure,
        AccountMismatch,
        AccountBindingFailure
    }

    internal sealed class BatchStateStore
    {
        /// <summary>
        /// The last document validated or written. It is null until OpenValidated runs, which makes
        /// ReadExpected throw.
        /// </summary>
        private StateDocument expected;
        public string StatePath { get; }
        public BatchStateStore(string statePath) { StatePath = Path.GetFullPath(statePath); }

        public StateDocument OpenValidated()
        {
            expected = PreparationSession.LoadValidatedExisting(StatePath, CancellationToken.None);
            return expected;
        }

        /// <summary>
        /// Returns the cached document rather than reparsing, after confirming the file's hash
        /// still equals its fingerprint. The raw bytes are cleared in every case.
        /// </summary>
        public StateDocument ReadExpected()
        {
            byte[] bytes = File.ReadAllBytes(StatePath);
            try
            {
                if (expected == null || StateFile.Hash(bytes) != expected.Fingerprint)
                    throw new StateValidationException("Il file di stato è stato modificato fuori dall'esecuzione in corso.");
                return expected;
            }
            finally { StateFile.Clear(bytes); }
        }

        public VerifiedZonePayload ReadCurrentZone(string fileName)
        {
            // Single throws if the file name is absent from the state or listed more than once.
            ZoneState zone = ReadExpected().Zones.Single(z => z.FileName == fileName);
            byte[] bytes;
            using (var stream = new FileStream(Path.Combine(Path.GetDirectoryName(StatePath), zone.FileName), FileMode.Open, FileAccess.Read, FileShare.Read))
                bytes = PreparationSession.ReadSnapshot(stream, out _);
            // On any mismatch the bytes are cleared before throwing. On success the caller
            // receives and owns the byte array.
            if (bytes == null || bytes.Length != zone.Size || StateFile.Hash(bytes) != zone.Sha256 || zone.Status != "NotProcessed")
            {
                StateFile.Clear(bytes);
                throw new StateValidationException("Il file .zone non coincide con il JSON o la zona non è più NotProcessed.");
            }
            return new VerifiedZonePayload(zone.FileName, bytes);
        }

        public void EnsureAccountBinding(string accountId)
        {
            StateDocument document = ReadExpected();
            // The first call writes a new binding; later calls only require that the bound account
            // matches.
            if (document.AccountBindingSha256 == null) Write(document.WithAccountBinding(accountId));
            else document.RequireAccount(accountId);
        }

        public void PersistTerminal(string fileName, IEnumerable<string> nameservers, StateFailure failure)
        {
            Write(ReadExpected().WithTerminalResult(fileName, nameservers, failure));
        }

        private void Write(StateDocument document)
        {
            // Re-checks the file immediately before replacing it, so a change made after the
            // caller's own read is refused.
            ReadExpected();
            StateFile.Replace(StatePath, document);
            // The expectation moves to the new document only after Replace returns without
            // throwing.
            expected = document;
        }
    }
}
