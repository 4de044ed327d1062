namespace CFBatchImporter.Results;

using CFBatchImporter.State;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

internal sealed class LorsaZaNameserverRow
{
    public string Domain { get; }
    public ReadOnlyCollection<string> Nameservers { get; }
    public string DisplayNameservers => string.Join(" ", Nameservers);
    internal LorsaZaNameserverRow(string domain, IEnumerable<string> nameservers)
    {
        Domain = domain; Nameservers = nameservers.ToList().AsReadOnly();
    }
}

internal static class LorsaZaNameserverFormatter
{
    internal static bool IsToken(string value) => !string.IsNullOrWhiteSpace(value) &&
        !value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c == ',' || c == '"' || c == '\'');
    public static string FormatRows(IEnumerable<LorsaZaNameserverRow> rows)
    {
        return string.Join(Environment.NewLine, rows.Select(FormatRow));
    }
    private static string FormatRow(LorsaZaNameserverRow row)
    {
        if (!IsToken(row.Domain) || row.Nameservers.Count == 0 || !row.Nameservers.All(IsToken))
            throw new ArgumentException("Risultato non esportabile.");
        return row.Domain + " " + row.DisplayNameservers;
    }
}

internal sealed class LorsaZaNameserverResult
{
    public ReadOnlyCollection<LorsaZaNameserverRow> Rows { get; }
    public int NotProcessed { get; }
    public int Failed { get; }
    public int NonExportableSuccess { get; }
    public int Success => Rows.Count + NonExportableSuccess;
    public bool IsTerminal => NotProcessed == 0;
    public static LorsaZaNameserverResult Read(string statePath)
    {
        var document = StateFile.ReadDocument(statePath);
        if (document.Zones.Count is < 1 or > 100)
            throw new StateValidationException("Il batch deve contenere da 1 a 100 zone.");
        return new LorsaZaNameserverResult(document.Zones);
    }

    internal LorsaZaNameserverResult(IEnumerable<ZoneState> zones)
    {
        var rows = new List<LorsaZaNameserverRow>();
        foreach (ZoneState zone in zones)
        {
            if (zone.Status == "NotProcessed") NotProcessed++;
            else if (zone.Status == "Failed") Failed++;
            else if (zone.Status == "Success")
            {
                if (!LorsaZaNameserverFormatter.IsToken(zone.Domain) ||
                    zone.Nameservers.Count == 0 || !zone.Nameservers.All(LorsaZaNameserverFormatter.IsToken)) NonExportableSuccess++;
                else rows.Add(new LorsaZaNameserverRow(zone.Domain, zone.Nameservers));
            }
        }
        Rows = rows.AsReadOnly();
    }
}
