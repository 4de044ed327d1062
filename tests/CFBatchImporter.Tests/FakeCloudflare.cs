using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CFBatchImporter.Tests
{
    // Answers the calls of CloudflareApiClient as Cloudflare's API v4 does, from zones kept in memory.
    internal sealed class FakeCloudflare : HttpMessageHandler
    {
        public const string Token = "valid-token";
        /// <summary>
        /// Entered out of name order, so any alphabetical ordering has to come from the client.
        /// </summary>
        public readonly Dictionary<string, string> Accounts = new Dictionary<string, string> { { "acc-b", "Zeta Srl" }, { "acc-a", "Alfa Spa" } };
        public readonly List<(string Id, string Name, string Account)> Zones = new List<(string, string, string)>();
        /// <summary>
        /// Keyed by zone name; the status and error code are returned instead of creating that
        /// zone.
        /// </summary>
        public readonly Dictionary<string, (HttpStatusCode Status, int Code)> CreateFailures = new Dictionary<string, (HttpStatusCode, int)>();
        public readonly Dictionary<string, (HttpStatusCode Status, int Code)> ImportFailures = new Dictionary<string, (HttpStatusCode, int)>();
        public readonly List<string> Requests = new List<string>();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Every request is expected under /client/v4/; the rest of the path is the route
            // matched below.
            string path = request.RequestUri.AbsolutePath.Substring("/client/v4/".Length);
            // Recorded before the token check, so refused calls also appear, with their page and
            // filter parameters, for tests to assert.
            Requests.Add(request.Method + " " + path + request.RequestUri.Query);
            // Each pair is split and then unescaped, so an encoded '&' or '=' stays inside its
            // value. A repeated key makes ToDictionary throw.
            var query = request.RequestUri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=')).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));
            // A wrong or missing token answers 401 with error code 10000 on every route.
            if (request.Headers.Authorization?.Parameter != Token) return Answer(HttpStatusCode.Unauthorized, null, 10000);
            if (path == "user/tokens/verify") return Answer(HttpStatusCode.OK, new { id = "token-id", status = "active" });
            if (path == "memberships")
                return List(Accounts.Select(a => (object)new { status = "accepted", account = new { id = a.Key, name = a.Value } }).ToList(), query);
            if (path == "zones" && request.Method == HttpMethod.Get)
            {
                string name = query.TryGetValue("name", out string value) ? value : null;
                // account.id is required on every zone listing. A "contains:" name filters by
                // substring (9 is the prefix length); any other name must match exactly. Sorting
                // by name keeps pages stable.
                return List(Zones.Where(z => z.Account == query["account.id"] && (name == null
                        || (name.StartsWith("contains:") ? z.Name.Contains(name.Substring(9)) : z.Name == name)))
                    .OrderBy(z => z.Name).Select(z => (object)new { id = z.Id, name = z.Name, status = "active", account = new { id = z.Account, name = Accounts[z.Account] } }).ToList(), query);
            }
            // Any non-GET call on zones is treated as creation.
            if (path == "zones")
            {
                var body = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(await request.Content.ReadAsStringAsync());
                string name = (string)body["name"], account = (string)((Dictionary<string, object>)body["account"])["id"];
                // A configured failure wins over the duplicate check below.
                if (CreateFailures.TryGetValue(name, out var failure)) return Answer(failure.Status, null, failure.Code);
                // A name already held under any account is refused with 1061, as Cloudflare does.
                if (Zones.Any(z => z.Name == name)) return Answer(HttpStatusCode.BadRequest, null, 1061);
                string id = Guid.NewGuid().ToString("N"); Zones.Add((id, name, account));
                return Answer(HttpStatusCode.OK, new { id, name, status = "pending", account = new { id = account }, name_servers = new[] { "ada.ns.cloudflare.com", "bob.ns.cloudflare.com" } });
            }
            // Any other path must be the import of a known zone; otherwise Single throws.
            var zone = Zones.Single(z => path == "zones/" + z.Id + "/dns_records/import");
            var file = ((MultipartFormDataContent)request.Content).Single(p => p.Headers.ContentDisposition.Name == "file");
            // Checked after the file part is found, so a request without it fails even for a zone
            // set to be refused.
            if (ImportFailures.TryGetValue(zone.Name, out var refusal)) return Answer(refusal.Status, null, refusal.Code);
            // Counts lines containing " IN ". TestFiles.Zone has three (SOA, A, CNAME), so it
            // answers 3 added.
            int records = (await file.ReadAsStringAsync()).Split('\n').Count(l => l.Contains(" IN "));
            return Answer(HttpStatusCode.OK, new { recs_added = records, total_records_parsed = records });
        }

        private static HttpResponseMessage List(List<object> items, Dictionary<string, string> query)
        {
            // page is 1-based, and both parameters are required.
            int page = int.Parse(query["page"]), perPage = int.Parse(query["per_page"]);
            var slice = items.Skip((page - 1) * perPage).Take(perPage).ToList();
            // Ceiling division: 5 items at 2 per page give 3 pages. An empty list gives 0 pages
            // and an empty page 1.
            return Answer(HttpStatusCode.OK, slice, null, new { page, per_page = perPage, count = slice.Count, total_count = items.Count, total_pages = (items.Count + perPage - 1) / perPage });
        }

        private static HttpResponseMessage Answer(HttpStatusCode status, object result, int? error = null, object resultInfo = null)
        {
            // success is true only without an error code. An error puts exactly one entry in
            // errors.
            var envelope = new Dictionary<string, object>
            {
                { "success", error == null }, { "errors", error == null ? new object[0] : new object[] { new { code = error, message = "Errore" } } },
                { "messages", new object[0] }, { "result", result }
            };
            if (resultInfo != null) envelope["result_info"] = resultInfo;
            return new HttpResponseMessage(status) { Content = new StringContent(new JavaScriptSerializer().Serialize(envelope), Encoding.UTF8, "application/json") };
        }
    }
}
