// Stand-in for the Cloudflare API v4, written for CFBatchImporter; it is not Cloudflare's code.
// It answers the calls that CloudflareApiClient makes, from the accounts, tokens and zones of a data file,
// keeping the zones it creates in memory, so the program can run where Cloudflare cannot be reached.
// Usage: dotnet run --project stubs/CloudflareApiStub -- <port> <data file>
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var data = JsonNode.Parse(File.ReadAllText(args[1]));
var accounts = data["accounts"].AsArray().ToDictionary(a => (string)a["id"], a => (string)a["name"]);
var tokens = data["tokens"].AsArray().Select((t, i) => new Token("token-" + i, (string)t["value"], (string)t["status"],
    t["accounts"].AsArray().Select(a => (string)a).ToHashSet())).ToList();
var zones = data["zones"].AsArray().Select(z => new Zone(Guid.NewGuid().ToString("N"), (string)z["name"], (string)z["account"], "active", [])).ToList();
var nameservers = data["nameservers"].AsArray().Select(n => (string)n).ToList();
string[] types = ["A", "AAAA", "CAA", "CERT", "CNAME", "DNSKEY", "DS", "HTTPS", "LOC", "MX", "NAPTR", "NS", "PTR", "SMIMEA", "SOA", "SPF", "SRV", "SSHFP", "SVCB", "TLSA", "TXT", "URI"];

var listener = new HttpListener();
// Serves plain HTTP on the loopback address, whereas Cloudflare's API is reached over HTTPS.
listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/client/v4/");
listener.Start();
Console.WriteLine("Cloudflare API stand-in on http://127.0.0.1:" + args[0] + "/client/v4/");
while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var (status, body) = Handle(request);
    byte[] bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = (int)status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
    Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + (int)status);
}

(HttpStatusCode, string) Handle(HttpListenerRequest request)
{
    string path = request.Url.AbsolutePath.Substring("/client/v4/".Length);
    string bearer = request.Headers["Authorization"] ?? "";
    var token = tokens.FirstOrDefault(t => "Bearer " + t.Value == bearer);
    if (token == null) return Fail(HttpStatusCode.Unauthorized, 10000, "Authentication error");
    if (path == "user/tokens/verify") return Answer(new { id = token.Id, status = token.Status });
    if (token.Status != "active") return Fail(HttpStatusCode.Unauthorized, 10000, "Authentication error");
    var query = request.QueryString;
    if (path == "memberships")
        return Page(accounts.Where(a => token.Accounts.Contains(a.Key)).OrderBy(a => a.Value, StringComparer.OrdinalIgnoreCase)
            .Select(a => (object)new { id = "membership-" + a.Key, status = "accepted", account = new { id = a.Key, name = a.Value } }).ToList(), query);
    if (path == "zones" && request.HttpMethod == "GET")
    {
        string account = query["account.id"], name = query["name"] ?? "";
        if (!token.Accounts.Contains(account)) return Fail(HttpStatusCode.Forbidden, 9109, "Unauthorized to access requested resource");
        return Page(zones.Where(z => z.Account == account && (name.Length == 0 || (name.StartsWith("contains:")
                ? z.Name.Contains(name.Substring(9), StringComparison.OrdinalIgnoreCase) : z.Name.Equals(name, StringComparison.OrdinalIgnoreCase))))
            .OrderBy(z => z.Name, StringComparer.Ordinal).Select(Describe).ToList(), query);
    }
    if (path == "zones" && request.HttpMethod == "POST")
    {
        var zoneRequest = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd());
        string account = (string)zoneRequest["account"]["id"], name = ((string)zoneRequest["name"]).ToLowerInvariant();
        if (!token.Accounts.Contains(account)) return Fail(HttpStatusCode.Forbidden, 9109, "Unauthorized to access requested resource");
        if (zones.Any(z => z.Name == name)) return Fail(HttpStatusCode.BadRequest, 1061, name + " already exists");
        int next = zones.Count * 2;
        var zone = new Zone(Guid.NewGuid().ToString("N"), name, account, "pending", [nameservers[next % nameservers.Count], nameservers[(next + 1) % nameservers.Count]]);
        zones.Add(zone);
        return Answer(Describe(zone));
    }
    var import = Regex.Match(path, "^zones/([^/]+)/dns_records/import$");
    if (import.Success && request.HttpMethod == "POST")
    {
        var zone = zones.FirstOrDefault(z => z.Id == import.Groups[1].Value);
        if (zone == null) return Fail(HttpStatusCode.NotFound, 7003, "Could not route to " + path);
        if (!token.Accounts.Contains(zone.Account)) return Fail(HttpStatusCode.Forbidden, 9109, "Unauthorized to access requested resource");
        var records = ReadRecords(FilePart(request));
        if (records == null) return Fail(HttpStatusCode.BadRequest, 1004, "DNS Validation Error");
        // Only the record types are read and counted. Unlike Cloudflare, which creates the
        // imported records in the zone, nothing is stored here, so importing the same file again
        // gives the same counts.
        return Answer(new { recs_added = records.Count(r => r != "SOA"), total_records_parsed = records.Count });
    }
    return Fail(HttpStatusCode.NotFound, 7003, "Could not route to " + path);
}

object Describe(Zone zone) => new { id = zone.Id, name = zone.Name, status = zone.Status, account = new { id = zone.Account, name = accounts[zone.Account] }, name_servers = zone.Nameservers };

// The `file` part of a multipart/form-data body.
string FilePart(HttpListenerRequest request)
{
    string boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
    string body = new StreamReader(request.InputStream, Encoding.Latin1).ReadToEnd();
    foreach (string part in body.Split("--" + boundary))
    {
        int headersEnd = part.IndexOf("\r\n\r\n");
        if (headersEnd < 0 || !Regex.IsMatch(part.Substring(0, headersEnd), "name=\"?file\"?(;|\r|$)")) continue;
        string content = part.Substring(headersEnd + 4);
        return Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(content.EndsWith("\r\n") ? content[..^2] : content));
    }
    return "";
}

// The type of each record of a BIND zone file, or null when a record line can't be read.
List<string> ReadRecords(string text)
{
    var records = new List<string>();
    var entry = new List<string>();
    int depth = 0;
    foreach (string line in text.Split('\n'))
    {
        foreach (Match token in Regex.Matches(Regex.Replace(line, "^((?:[^;\"]|\"(?:[^\"\\\\]|\\\\.)*\")*);.*$", "$1"), "\"(?:[^\"\\\\]|\\\\.)*\"|[()]|[^\\s()\"]+"))
        {
            if (token.Value == "(") depth++;
            else if (token.Value == ")") depth--;
            else entry.Add(token.Value);
        }
        if (depth > 0) continue;
        if (depth < 0) return null;
        if (entry.Count > 0 && !entry[0].StartsWith('$'))
        {
            // A record passes when one of its first four tokens is a type in the fixed list; its
            // data is never checked, while Cloudflare validates each record's content.
            string type = entry.Take(4).FirstOrDefault(t => types.Contains(t, StringComparer.OrdinalIgnoreCase));
            if (type == null) return null;
            records.Add(type.ToUpperInvariant());
        }
        entry.Clear();
    }
    return depth == 0 ? records : null;
}

(HttpStatusCode, string) Page(List<object> items, System.Collections.Specialized.NameValueCollection query)
{
    // No upper or lower bound is put on per_page here, unlike Cloudflare, which limits page size
    // for these listings.
    int page = int.Parse(query["page"] ?? "1"), perPage = int.Parse(query["per_page"] ?? "20");
    var slice = items.Skip((page - 1) * perPage).Take(perPage).ToList();
    return (HttpStatusCode.OK, Envelope(true, slice, [], new { page, per_page = perPage, count = slice.Count, total_count = items.Count, total_pages = (items.Count + perPage - 1) / perPage }));
}

(HttpStatusCode, string) Answer(object result) => (HttpStatusCode.OK, Envelope(true, result, [], null));

(HttpStatusCode, string) Fail(HttpStatusCode status, int code, string message) => (status, Envelope(false, null, [new { code, message }], null));

string Envelope(bool success, object result, object[] errors, object resultInfo)
{
    var envelope = new Dictionary<string, object> { ["success"] = success, ["errors"] = errors, ["messages"] = Array.Empty<object>(), ["result"] = result };
    if (resultInfo != null) envelope["result_info"] = resultInfo;
    return JsonSerializer.Serialize(envelope);
}

record Token(string Id, string Value, string Status, HashSet<string> Accounts);
record Zone(string Id, string Name, string Account, string Status, List<string> Nameservers);
