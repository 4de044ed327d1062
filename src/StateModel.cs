/*
 * Holds the per-zone record of a batch state file and the exception raised when such a file fails
 * validation.
 */
namespace CFBatchImporter.State;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

internal sealed class StateValidationException : Exception
{
    public StateValidationException(string message) : base(message) { }
}

internal sealed class ZoneState
{
    public string FileName { get; private set; }
    public string Domain { get; private set; }
    public long Size { get; private set; }
    public string Sha256 { get; private set; }
    public string Status { get; private set; }
    public ReadOnlyCollection<string> Nameservers { get; private set; }
    public ZoneState(string fileName, string domain, long size, string sha256, string status,
        IEnumerable<string> nameservers = null)
    {
        FileName = fileName; Domain = domain; Size = size; Sha256 = sha256; Status = status;
        // A null nameserver list becomes empty, and the list is copied so later changes to the
        // caller's sequence do not reach the record.
        Nameservers = (nameservers ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
    }
}
