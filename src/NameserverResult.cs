/*
 * Builds the exportable nameserver list from a batch state file. NameserverResult tallies zones by
 * status and keeps a row only for successful zones whose domain and every nameserver are single
 * tokens, and NameserverFormatter turns each row into one line.
 */
namespace CFBatchImporter.Results;

using CFBatchImporter.Preparation;
using CFBatchImporter.State;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

internal sealed class NameserverRow
{
    public string Domain { get; }
    public ReadOnlyCollection<string> Nameservers { get; }
    public string DisplayNameservers => string.Join(" ", Nameservers);
    internal NameserverRow(string domain, IEnumerable<string> nameservers)
    {
        Domain = domain; Nameservers = nameservers.ToList().AsReadOnly();
    }
}

internal static class NameserverFormatter
{
    /// <summary>
    /// A token is non-blank with no whitespace, control character, comma or either quote, so a
    /// space-joined line splits back into the same fields.
    /// </summary>
    internal static bool IsToken(string value) => !string.IsNullOrWhiteSpace(value) &&
        !value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c == ',' || c == '"' || c == '\'');
    public static string FormatRows(IEnumerable<NameserverRow> rows)
    {
        return string.Join(Environment.NewLine, rows.Select(FormatRow));
    }
    private static string FormatRow(NameserverRow row)
    {
        if (!IsToken(row.Domain) || row.Nameservers.Count == 0 || !row.Nameservers.All(IsToken))
            throw new ArgumentException("Risultato non esportabile.");
        // Example: domain a.test with nameservers ns1.test and ns2.test gives "a.test ns1.test
        // ns2.test".
        return row.Domain + " " + row.DisplayNameservers;
    }
}

internal sealed class NameserverResult
{
    public ReadOnlyCollection<NameserverRow> Rows { get; }
    public int NotProcessed { get; }
    public int Failed { get; }
    public int NonExportableSuccess { get; }
    /// <summary>
    /// Counts exportable rows plus successful zones rejected as non-exportable; statuses other than
    /// the three checked are counted nowhere.
    /// </summary>
    public int Success => Rows.Count + NonExportableSuccess;
    /// <summary>
    /// Terminal once no zone is left NotProcessed, whatever the mix of successes and failures.
    /// </summary>
    public bool IsTerminal => NotProcessed == 0;
    public static NameserverResult Read(string statePath)
    {
        var document = StateFile.ReadDocument(statePath);
        if (document.Zones.Count is < 1 or > PreparationSession.MaximumZoneFiles)
            throw new StateValidationException("Il batch deve contenere da 1 a 100 zone.");
        return new NameserverResult(document.Zones);
    }

    internal NameserverResult(IEnumerable<ZoneState> zones)
    {
        var rows = new List<NameserverRow>();
        foreach (ZoneState zone in zones)
        {
            if (zone.Status == "NotProcessed") NotProcessed++;
            else if (zone.Status == "Failed") Failed++;
            else if (zone.Status == "Success")
            {
                if (!NameserverFormatter.IsToken(zone.Domain) ||
                    zone.Nameservers.Count == 0 || !zone.Nameservers.All(NameserverFormatter.IsToken)) NonExportableSuccess++;
                else rows.Add(new NameserverRow(zone.Domain, zone.Nameservers));
            }
        }
        Rows = rows.AsReadOnly();
    }
}
