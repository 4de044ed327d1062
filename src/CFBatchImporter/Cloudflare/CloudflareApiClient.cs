/*
 * Wraps the Cloudflare v4 REST API for token verification, account listing, zone listing,
 * exact-name zone lookup, zone creation and BIND record import. Read calls go through
 * GetEnvelopeAsync and ReadEnvelopeAsync, which turn transport errors, HTTP status and the JSON
 * success flag into CloudflareApiException kinds. Write calls go through PostOnceAsync, which
 * sends once and leaves the outcome to CloudflareApiException.ClassifyWrite. Both paths first run
 * the body through ParseWriteEnvelope, which rejects non-object bodies, duplicate keys and a
 * success flag that contradicts the errors array. The bearer token lives in the shared
 * HttpClient's default headers and is set only by VerifyTokenAsync; every clearing bumps
 * authenticationVersion so holders of this client can detect a changed session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;
using CFBatchImporter.Execution;
using CFBatchImporter.Models;
using CFBatchImporter.Preparation;

namespace CFBatchImporter.Cloudflare
{
    internal sealed class CloudflareApiClient : IDisposable
    {
        /// <summary>
        /// Default base address. The trailing slash matters because request paths are relative:
        /// without it, resolving "zones?..." would replace the "v4" segment instead of appending to
        /// it.
        /// </summary>
        private const string ApiBaseUrl = "https://api.cloudflare.com/client/v4/";
        private readonly HttpClient httpClient;
        private readonly JavaScriptSerializer jsonSerializer;
        /// <summary>
        /// Incremented by every ClearAuthentication, including the one that starts each token
        /// change. It is read with Interlocked, so a backend that recorded the value earlier can
        /// tell the session has changed since.
        /// </summary>
        private long authenticationVersion;

        internal long AuthenticationVersion => Interlocked.Read(ref authenticationVersion);
        /// <summary>
        /// True only while a bearer header is installed; ClearAuthentication and a rejected token
        /// both remove it.
        /// </summary>
        internal bool HasAuthentication => httpClient.DefaultRequestHeaders.Authorization != null;

        /// <summary>
        /// Redirects and cookies are turned off, so a 3xx reply is not followed and reaches
        /// ReadEnvelopeAsync as a non-success status.
        /// </summary>
        public CloudflareApiClient()
            : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
        }

        /// <summary>
        /// The HttpClient takes ownership of the handler and disposes it along with itself.
        /// </summary>
        internal CloudflareApiClient(HttpMessageHandler handler)
        {
            httpClient = new HttpClient(handler);
            // An environment variable can replace the base address. Its value must be an absolute
            // URI, otherwise the Uri constructor throws during construction.
            httpClient.BaseAddress = new Uri(Environment.GetEnvironmentVariable("CFBATCHIMPORTER_API_BASE_URL") ?? ApiBaseUrl, UriKind.Absolute);
            // When this timeout expires, HttpClient raises TaskCanceledException, which the
            // request helpers report as Timeout.
            httpClient.Timeout = TimeSpan.FromSeconds(30);
            jsonSerializer = new JavaScriptSerializer();
        }

        /// <summary>
        /// Installs the token first, then calls the verify endpoint. Only a result whose status is
        /// "active" (any case) is accepted. On success the token stays as the default header for
        /// all later calls.
        /// </summary>
        public async Task VerifyTokenAsync(string token)
        {
            SetAuthenticationToken(token);
            var envelope = await GetEnvelopeAsync<CloudflareTokenVerification>("user/tokens/verify")
                .ConfigureAwait(false);
            if (envelope.result == null ||
                !string.Equals(envelope.result.status, "active", StringComparison.OrdinalIgnoreCase))
            {
                throw new CloudflareApiException(CloudflareFailureKind.Authentication);
            }
        }

        /// <summary>
        /// Pages through accepted memberships 50 at a time and keys them by account id, ignoring
        /// case. It returns the distinct accounts sorted by name, then by id.
        /// </summary>
        public async Task<IList<CloudflareAccountSummary>> GetAccessibleAccountsAsync()
        {
            var accountsById = new Dictionary<string, CloudflareAccountSummary>(
                StringComparer.OrdinalIgnoreCase);
            var page = 1;

            while (true)
            {
                // The page size of 50 has to match the value passed to ValidateMembershipResponse
                // and the stop test below.
                var requestPath = BuildMembershipListRequestPath(page, 50);
                var envelope = await GetEnvelopeAsync<List<CloudflareMembershipResponse>>(requestPath)
                    .ConfigureAwait(false);

                ValidateMembershipResponse(envelope, page, 50);
                foreach (var membership in envelope.result)
                {
                    if (membership == null)
                    {
                        throw new CloudflareApiException(CloudflareFailureKind.InvalidResponse);
                    }

                    // Memberships that are not accepted are skipped here as well, even though the
                    // query already asks for status=accepted.
                    if (!string.Equals(membership.status, "accepted", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var account = membership.account;
                    if (account == null || string.IsNullOrWhiteSpace(account.id))
                    {
                        throw new CloudflareApiException(CloudflareFailureKind.InvalidResponse);
                    }

                    // A blank name is replaced by a fixed placeholder; any other name is trimmed.
                    var name = string.IsNullOrWhiteSpace(account.name)
                        ? "Account Cloudflare senza nome"
                        : account.name.Trim();
                    // For a repeated account id, the first real name is kept, and a stored
                    // placeholder is replaced by the later entry. For example, if id A is first
                    // seen with a blank name and then as "Prod", "Prod" is stored; if the order is
                    // reversed, "Prod" is also kept.
                    if (!accountsById.TryGetValue(account.id, out var existing) ||
                        string.Equals(
                            existing.Name,
                            "Account Cloudflare senza nome",
                            StringComparison.Ordinal))
                    {
                        accountsById[account.id] = new CloudflareAccountSummary(account.id, name);
                    }
                }

                // Paging stops on a short page or once page×50 reaches total_count. With
                // total_count 100, page 2 returns 50 and 2×50 ≥ 100 ends the loop without fetching
                // an empty page 3. With 120, page 3 returns 20 and stops. The long cast keeps the
                // product from overflowing.
                var returnedAllRecords = envelope.result.Count < 50;
                var traversedTotal = envelope.result_info.total_count.HasValue &&
                    (long)page * 50 >= envelope.result_info.total_count.Value;
                if (returnedAllRecords || traversedTotal)
                {
                    break;
                }

                // Stops paging with InvalidResponse before page++ could overflow.
                if (page == int.MaxValue)
                {
                    throw new CloudflareApiException(CloudflareFailureKind.InvalidResponse);
                }
                page++;
            }

            var accounts = new List<CloudflareAccountSummary>(accountsById.Values);
            accounts.Sort(CompareAccounts);
            return accounts;
        }

        /// <summary>
        /// Fetches a single page of zones for the account, sorted by name on the server. A
        /// non-blank filter is sent as a "contains" match on the name.
        /// </summary>
        public async Task<PagedZoneResult> GetZonesAsync(
            string accountId,
            string domainFilter,
            int page,
            int perPage)
        {
            if (string.IsNullOrWhiteSpace(accountId))
            {
                throw new CloudflareApiException(CloudflareFailureKind.InvalidResponse);
            }

            var requestPath = BuildZoneListRequestPath(accountId, domainFilter, page, perPage);

            var envelope = await GetEnvelopeAsync<List<CloudflareZoneResponse>>(requestPath)
                .ConfigureAwait(false);
            ValidateZoneResponse(envelope);

            var zones = new List<CloudflareZoneSummary>();
            foreach (var zone in envelope.result)
            {
                if (zone == null || string.IsNullOrWhiteSpace(zone.id) || string.IsNullOrWhiteSpace(zone.name))
                {
                    throw new CloudflareApiException(CloudflareFailureKind.InvalidResponse);
                }

                // A missing zone status becomes an empty string. The .Value reads below cannot
                // fail because ValidateZoneResponse has already required all four fields.
                zones.Add(new CloudflareZoneSummary(zone.id, zone.name, zone.status ?? string.Empty));
            }

            return new PagedZoneResult(
                zones,
                envelope.result_info.page.Value,
                envelope.result_info.per_page.Value,
                envelope.result_info.total_count.Value,
                envelope.result_info.total_pages.Value);
        }

        /// <summary>
        /// Returns true when the account holds exactly one zone with this name (case-insensitive)
        /// and false when it holds none. Any reply that is inconsistent with that question throws
        /// InvalidResponse instead.
        /// </summary>
        public async Task<bool> ZoneExistsByExactNameAsync(string accountId, string zoneName)
        {
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(zoneName))
            {
                throw new CloudflareApiException(CloudflareFailureKind.InvalidResponse);
            }

            var requestPath = BuildExactZoneLookupRequestPath(accountId, zoneName);
            var envelope = await GetEnvelopeAsync<List<CloudflareZoneResponse>>(requestPath).ConfigureAwait(false);
            ValidateZoneResponse(envelope);

            var info = envelope.result_info;
            // The request fixes page=1 and per_page=5, so the reply must echo both. total_count
            // must equal the number of zones returned, and at most one zone may come back.
            // total_pages must be exactly 1 when a zone is found, and 0 or 1 when none is.
            if (info.page != 1 || info.per_page != 5 ||
                info.total_count != envelope.result.Count ||
                envelope.result.Count > 1 ||
                (envelope.result.Count == 1 ? info.total_pages != 1 : info.total_pages > 1))
            {
                throw new CloudflareApiException(CloudflareFailureKind.InvalidResponse);
            }

            foreach (var zone in envelope.result)
            {
                // Each returned zone needs an id and a name equal to the requested one, ignoring
                // case. If it carries an account id, that id must match the requested account; a
                // zone without an account id is accepted.
                if (zone == null ||
                    string.IsNullOrWhiteSpace(zone.id) ||
                    !string.Equals(zone.name, zoneName, StringComparison.OrdinalIgnoreCase) ||
                    (zone.account != null && !string.IsNullOrWhiteSpace(zone.account.id) &&
                    !string.Equals(zone.account.id, accountId, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new CloudflareApiException(CloudflareFailureKind.InvalidResponse);
                }
            }

            return envelope.result.Count == 1;
        }

        /// <summary>
        /// Builds "zones?account.id=…&amp;name=…&amp;page=1&amp;per_page=5". The name has no
        /// "contains:" prefix, so the server matches it exactly.
        /// </summary>
        private static string BuildExactZoneLookupRequestPath(string accountId, string zoneName)
        {
            var query = new StringBuilder("zones?");
            AppendQueryParameter(query, "account.id", accountId);
            AppendQueryParameter(query, "name", zoneName);
            AppendQueryParameter(query, "page", "1");
            AppendQueryParameter(query, "per_page", "5");
            return query.ToString();
        }

        /// <summary>
        /// Bumps the version before removing the header. Holders that compare versions or check
        /// HasAuthentication then see the session as changed.
        /// </summary>
        public void ClearAuthentication()
        {
            Interlocked.Increment(ref authenticationVersion);
            httpClient.DefaultRequestHeaders.Authorization = null;
        }

        /// <summary>
        /// Clears authentication first so the version changes for any backend still holding this
        /// client, then disposes the HttpClient and its handler.
        /// </summary>
        public void Dispose()
        {
            ClearAuthentication();
            httpClient.Dispose();
        }

        /// <summary>
        /// Clears the old token first, so a rejected new token leaves no credentials installed.
        /// Blank tokens and any whitespace or control character are rejected before the header is
        /// built.
        /// </summary>
        private void SetAuthenticationToken(string token)
        {
            ClearAuthentication();
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new CloudflareApiException(CloudflareFailureKind.Authentication);
            }

            foreach (var character in token)
            {
                if (char.IsWhiteSpace(character) || char.IsControl(character))
                {
                    throw new CloudflareApiException(CloudflareFailureKind.Authentication);
                }
            }

            try
            {
                httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", token);
            }
            catch (FormatException)
            {
                // A FormatException while installing the header is also reported as
                // Authentication, with the header cleared again.
                ClearAuthentication();
                throw new CloudflareApiException(CloudflareFailureKind.Authentication);
            }
        }

        /// <summary>
        /// Sends a GET for the relative path and buffers the whole body. Timeout cancellation maps
        /// to Timeout and transport errors map to Network. The response is disposed once its
        /// envelope has been read.
        /// </summary>
        private async Task<CloudflareEnvelope<T>> GetEnvelopeAsync<T>(string requestPath)
        {
            HttpResponseMessage response;
            try
            {
                response = await httpClient.GetAsync(
                    requestPath,
                    HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                throw new CloudflareApiException(CloudflareFailureKind.Timeout);
            }
            catch (HttpRequestException)
            {
                throw new CloudflareApiException(CloudflareFailureKind.Network);
            }

            using (response)
            {
                return await ReadEnvelopeAsync<T>(response).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// If the body cannot be parsed and the status is non-success, the status decides the kind
        /// and no error code is attached. If it cannot be parsed under a success status, the
        /// InvalidResponse is rethrown. A parsed body still fails unless the status is a success
        /// status and success is true. For example, 403 with an HTML body gives Authentication with
        /// status 403, and 200 with success false and errors [{code:9109}] gives Api with code
        /// 9109.
        /// </summary>
        private async Task<CloudflareEnvelope<T>> ReadEnvelopeAsync<T>(HttpResponseMessage response)
        {
            string responseBody;
            try
            {
                responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                throw new CloudflareApiException(CloudflareFailureKind.Timeout);
            }
            catch (HttpRequestException)
            {
                throw new CloudflareApiException(CloudflareFailureKind.Network);
            }

            CloudflareEnvelope<T> envelope;
            try
            {
                envelope = DeserializeEnvelope<T>(responseBody);
            }
            catch (CloudflareApiException)
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new CloudflareApiException(
                        response.StatusCode == HttpStatusCode.Unauthorized ||
                        response.StatusCode == HttpStatusCode.Forbidden
                            ? CloudflareFailureKind.Authentication
                            : CloudflareFailureKind.Api,
                        null,
                        response.StatusCode);
                }
                throw;
            }
            if (!response.IsSuccessStatusCode || envelope == null || !envelope.success)
            {
                throw new CloudflareApiException(
                    response.StatusCode == HttpStatusCode.Unauthorized ||
                    response.StatusCode == HttpStatusCode.Forbidden
                        ? CloudflareFailureKind.Authentication
                        : CloudflareFailureKind.Api,
                    GetFirstErrorCode(envelope),
                    response.StatusCode);
            }

            return envelope;
        }

        /// <summary>
        /// An empty or blank body is InvalidResponse. Otherwise the structural checks run on the
        /// XML form before JavaScriptSerializer maps the same text into the typed envelope.
        /// Argument, InvalidOperation and Xml exceptions from either parser all become
        /// InvalidResponse.
        /// </summary>
        private CloudflareEnvelope<T> DeserializeEnvelope<T>(string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                throw new CloudflareApiException(CloudflareFailureKind.InvalidResponse);
            }

            try
            {
                var document = ParseWriteEnvelope(responseBody);
                var successElement = Member(document, "success");
                RequireType(successElement, "boolean");
                var errors = document.Element("errors");
                if (errors != null)
                {
                    RequireType(errors, "array");
                    // In the JSON-to-XML mapping a boolean true has the element value "true". A
                    // true success with a non-empty errors array is treated as contradictory.
                    if (successElement.Value == "true" && errors.HasElements)
                    {
                        throw InvalidResponse();
                    }
                }

                return jsonSerializer.Deserialize<CloudflareEnvelope<T>>(responseBody);
            }
            catch (ArgumentException)
            {
                throw new CloudflareApiException(CloudflareFailureKind.InvalidResponse);
            }
            catch (InvalidOperationException)
            {
                throw new CloudflareApiException(CloudflareFailureKind.InvalidResponse);
            }
            catch (XmlException)
            {
                throw new CloudflareApiException(CloudflareFailureKind.InvalidResponse);
            }
        }

        /// <summary>
        /// Returns the code of the first error entry, or null when there are no errors, the first
        /// entry is null or it has no code.
        /// </summary>
        private static int? GetFirstErrorCode<T>(CloudflareEnvelope<T> envelope)
        {
            if (envelope == null || envelope.errors == null || envelope.errors.Count == 0)
            {
                return null;
            }

            return envelope.errors[0]?.code;
        }

        /// <summary>
        /// Lists accepted memberships, ordered by account name ascending, for the given page and
        /// page size.
        /// </summary>
        private static string BuildMembershipListRequestPath(int page, int perPage)
        {
            var query = new StringBuilder("memberships?");
            AppendQueryParameter(query, "status", "accepted");
            AppendQueryParameter(query, "page", page.ToString(CultureInfo.InvariantCulture));
            AppendQueryParameter(query, "per_page", perPage.ToString(CultureInfo.InvariantCulture));
            AppendQueryParameter(query, "order", "account.name");
            AppendQueryParameter(query, "direction", "asc");
            return query.ToString();
        }

        private static string BuildZoneListRequestPath(
            string accountId,
            string domainFilter,
            int page,
            int perPage)
        {
            var query = new StringBuilder("zones?");
            AppendQueryParameter(query, "account.id", accountId);
            AppendQueryParameter(query, "per_page", perPage.ToString(CultureInfo.InvariantCulture));
            AppendQueryParameter(query, "page", page.ToString(CultureInfo.InvariantCulture));
            AppendQueryParameter(query, "order", "name");
            AppendQueryParameter(query, "direction", "asc");
            // The filter is trimmed, and a null or blank filter is left out. Otherwise it is sent
            // as name=contains:<filter> after escaping, so "exa mple" becomes
            // "contains%3Aexa%20mple".
            var normalizedFilter = domainFilter == null ? string.Empty : domainFilter.Trim();
            if (normalizedFilter.Length > 0)
            {
                AppendQueryParameter(query, "name", "contains:" + normalizedFilter);
            }

            return query.ToString();
        }

        /// <summary>
        /// The builder must be non-empty and end with "?" or a previous parameter; an '&amp;' is
        /// added unless the last character is '?'. Names and values are escaped with
        /// EscapeDataString, which leaves the '.' in "account.id" as it is.
        /// </summary>
        private static void AppendQueryParameter(StringBuilder query, string name, string value)
        {
            if (query[query.Length - 1] != '?')
            {
                query.Append('&');
            }
            query.Append(Uri.EscapeDataString(name));
            query.Append('=');
            query.Append(Uri.EscapeDataString(value));
        }

        /// <summary>
        /// Requires all five result_info fields. per_page must be 1–50, and count must be no more
        /// than per_page and equal to the number of zones returned. total_pages must be at least 1
        /// whenever total_count is positive.
        /// </summary>
        private static void ValidateZoneResponse(CloudflareEnvelope<List<CloudflareZoneResponse>> envelope)
        {
            if (envelope.result == null || envelope.result_info == null ||
                !envelope.result_info.page.HasValue ||
                !envelope.result_info.per_page.HasValue ||
                !envelope.result_info.total_count.HasValue ||
                !envelope.result_info.total_pages.HasValue ||
                !envelope.result_info.count.HasValue ||
                envelope.result_info.page.Value < 1 ||
                envelope.result_info.per_page.Value < 1 ||
                envelope.result_info.per_page.Value > 50 ||
                envelope.result_info.total_count.Value < 0 ||
                envelope.result_info.total_pages.Value < 0 ||
                envelope.result_info.count.Value < 0 ||
                envelope.result_info.count.Value > envelope.result_info.per_page.Value ||
                (envelope.result_info.total_count.Value > 0 &&
                    envelope.result_info.total_pages.Value < 1) ||
                envelope.result_info.count.Value != envelope.result.Count)
            {
                throw new CloudflareApiException(CloudflareFailureKind.InvalidResponse);
            }
        }

        /// <summary>
        /// page and per_page must echo the request, and count must match the list length.
        /// total_count is optional, but when present it cannot be less than the number returned.
        /// total_pages is not checked.
        /// </summary>
        private static void ValidateMembershipResponse(
            CloudflareEnvelope<List<CloudflareMembershipResponse>> envelope,
            int requestedPage,
            int requestedPerPage)
        {
            if (envelope.result == null || envelope.result_info == null ||
                !envelope.result_info.page.HasValue ||
                !envelope.result_info.per_page.HasValue ||
                !envelope.result_info.count.HasValue ||
                envelope.result_info.page.Value != requestedPage ||
                envelope.result_info.per_page.Value != requestedPerPage ||
                envelope.result_info.count.Value < 0 ||
                envelope.result_info.count.Value > requestedPerPage ||
                envelope.result_info.count.Value != envelope.result.Count ||
                (envelope.result_info.total_count.HasValue &&
                    envelope.result_info.total_count.Value < envelope.result.Count))
            {
                throw new CloudflareApiException(CloudflareFailureKind.InvalidResponse);
            }
        }

        /// <summary>
        /// Compares names ignoring case, then ids, so accounts with equal names still sort in a
        /// fixed order.
        /// </summary>
        private static int CompareAccounts(CloudflareAccountSummary left, CloudflareAccountSummary right)
        {
            var nameResult = StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
            return nameResult != 0
                ? nameResult
                : StringComparer.OrdinalIgnoreCase.Compare(left.Id, right.Id);
        }

        /// <summary>
        /// The lower-case and snake_case property names match the JSON keys that
        /// JavaScriptSerializer maps by name.
        /// </summary>
        private sealed class CloudflareEnvelope<T>
        {
            public bool success { get; set; }
            public T result { get; set; }
            public List<CloudflareErrorResponse> errors { get; set; }
            public CloudflareResultInfo result_info { get; set; }
        }

        private sealed class CloudflareErrorResponse
        {
            public int? code { get; set; }
        }

        private sealed class CloudflareTokenVerification
        {
            public string status { get; set; }
        }

        private sealed class CloudflareZoneResponse
        {
            public string id { get; set; }
            public string name { get; set; }
            public string status { get; set; }
            public CloudflareMembershipAccountResponse account { get; set; }
        }

        private sealed class CloudflareMembershipResponse
        {
            public string status { get; set; }
            public CloudflareMembershipAccountResponse account { get; set; }
        }

        private sealed class CloudflareMembershipAccountResponse
        {
            public string id { get; set; }
            public string name { get; set; }
        }

        /// <summary>
        /// Every field is nullable, so a missing key can be told apart from zero.
        /// </summary>
        private sealed class CloudflareResultInfo
        {
            public int? count { get; set; }
            public int? page { get; set; }
            public int? per_page { get; set; }
            public int? total_count { get; set; }
            public int? total_pages { get; set; }
        }

        /// <summary>
        /// Rejects blank arguments before any request, then POSTs account id, name and type "full"
        /// once. The reply must supply a usable zone id, name, account id and a name_servers array
        /// of non-blank strings, and CreatedZone.Matches must confirm them against the request.
        /// </summary>
        internal async Task<CreatedZone> CreateZoneAsync(string accountId, string domain)
        {
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(domain))
            {
                throw new ArgumentException();
            }
            var body = jsonSerializer.Serialize(new
            {
                account = new { id = accountId },
                name = domain,
                type = "full"
            });
            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            {
                var document = await PostOnceAsync("zones", content, create: true).ConfigureAwait(false);
                try
                {
                    var result = Member(document, "result");
                    RequireType(result, "object");
                    var id = RequiredString(Member(result, "id"));
                    // The id is later joined into the import URL path, so it has to pass
                    // IsSafeZoneId.
                    if (!IsSafeZoneId(id))
                    {
                        throw InvalidResponse();
                    }

                    var responseDomain = RequiredString(Member(result, "name"));
                    var account = Member(result, "account");
                    RequireType(account, "object");
                    var responseAccountId = RequiredString(Member(account, "id"));
                    var nameServers = Member(result, "name_servers");
                    RequireType(nameServers, "array");
                    var nameServerValues = nameServers.Elements().Select(RequiredString).ToArray();
                    var created = new CreatedZone(id, responseDomain, responseAccountId, nameServerValues);
                    if (!created.Matches(domain, accountId))
                    {
                        throw InvalidResponse();
                    }
                    return created;
                }
                catch (Exception)
                {
                    // Any failure after a successful POST, including InvalidResponse thrown by the
                    // helpers, is reported as InvalidResponse carrying the HTTP status stored on
                    // the document.
                    throw new CloudflareApiException(
                        CloudflareFailureKind.InvalidResponse,
                        null,
                        (HttpStatusCode?)document.Annotation(typeof(HttpStatusCode)));
                }
            }
        }

        /// <summary>
        /// Requires a safe zone id, a payload within PreparationSession.MaximumZoneBytes, and a
        /// bare file name. For example, "sub/example.com.zone" is rejected because GetFileName
        /// returns "example.com.zone", which differs from the input.
        /// </summary>
        internal async Task ImportBindAsync(
            string zoneId,
            VerifiedZonePayload payload)
        {
            if (!IsSafeZoneId(zoneId) || payload == null || payload.Bytes.Length > PreparationSession.MaximumZoneBytes)
            {
                throw new ArgumentException();
            }
            var fileName = System.IO.Path.GetFileName(payload.FileName);
            if (string.IsNullOrWhiteSpace(fileName) ||
                fileName != payload.FileName ||
                fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException();
            }
            using (var multipart = new MultipartFormDataContent())
            {
                multipart.Add(new ByteArrayContent(payload.Bytes), "file", fileName);
                // The import form sends the zone bytes as "file" and sets "proxied" to false.
                multipart.Add(new StringContent("false"), "proxied");
                await PostOnceAsync("zones/" + zoneId + "/dns_records/import", multipart, create: false)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Accepts 1–32 ASCII characters drawn from letters, digits and "-_.~", excluding "." and
        /// "..". Such an id stays a single path segment when concatenated into a URL.
        /// </summary>
        internal static bool IsSafeZoneId(string id)
        {
            return !string.IsNullOrEmpty(id) && id.Length <= 32 && id != "." && id != ".." &&
                id.All(c => {
                    if (c >= 'a' && c <= 'z') return true;
                    if (c >= 'A' && c <= 'Z') return true;
                    if (c >= '0' && c <= '9') return true;
                    switch (c) { case '-': case '_': case '.': case '~': return true; }
                    return false;
                });
        }

        /// <summary>
        /// Sends exactly one POST, with no retry, and reads the body. It collects the success flag
        /// and error codes, then lets ClassifyWrite decide whether to throw. On acceptance, the
        /// parsed document is returned annotated with the HTTP status.
        /// </summary>
        private async Task<XElement> PostOnceAsync(string path, HttpContent content, bool create)
        {
            HttpStatusCode? status = null;
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = content })
                using (var response = await httpClient
                    .SendAsync(request, HttpCompletionOption.ResponseContentRead)
                    .ConfigureAwait(false))
                {
                    status = response.StatusCode;
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    XElement document = null;
                    bool? success = null;
                    // These defaults stand when the body cannot be parsed: no success flag and no
                    // codes.
                    int?[] errorCodes = new int?[0];
                    bool malformed = false;
                    try
                    {
                        document = ParseWriteEnvelope(body);
                        var successElement = Member(document, "success");
                        RequireType(successElement, "boolean");
                        success = successElement.Value == "true";
                        var errors = document.Element("errors");
                        if (errors != null)
                        {
                            RequireType(errors, "array");
                            errorCodes = errors.Elements().Select(ReadErrorCode).ToArray();
                            if (success == true && errorCodes.Length > 0)
                            {
                                malformed = true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Marks the body malformed only if success had already been read as true
                        // before a later step failed. For example, success true with an errors
                        // value that is not an array ends with malformed true and success null.
                        malformed = success == true;
                        success = null;
                        errorCodes = new int?[0];
                    }
                    var failure = CloudflareApiException.ClassifyWrite(
                        response.StatusCode, success, errorCodes, create, malformed);
                    if (failure != null) throw failure;
                    document.AddAnnotation(response.StatusCode);
                    return document;
                }
            }
            catch (CloudflareApiException)
            {
                throw;
            }
            catch (TaskCanceledException)
            {
                // status stays null if the timeout happened before any response arrived.
                throw new CloudflareApiException(CloudflareFailureKind.Timeout, statusCode: status);
            }
            catch (HttpRequestException)
            {
                throw new CloudflareApiException(CloudflareFailureKind.Network, statusCode: status);
            }
            catch (System.IO.IOException)
            {
                throw new CloudflareApiException(CloudflareFailureKind.Network, statusCode: status);
            }
            catch (Exception)
            {
                // Any other exception, including one raised after classification passed, ends as
                // InvalidResponse with whatever status was received.
                throw new CloudflareApiException(CloudflareFailureKind.InvalidResponse, statusCode: status);
            }
        }

        /// <summary>
        /// JavaScriptSerializer first confirms the top-level value is a JSON object, which rejects
        /// arrays, scalars and invalid JSON. The same text is then loaded through the JSON XML
        /// reader, which tags every node with a "type" attribute. Finally, no object may have two
        /// children with the same name.
        /// </summary>
        private XElement ParseWriteEnvelope(string body)
        {
            if (!(jsonSerializer.DeserializeObject(body) is Dictionary<string, object>))
            {
                throw InvalidResponse();
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            XElement document;
            try
            {
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(
                    bytes,
                    XmlDictionaryReaderQuotas.Max))
                {
                    document = XElement.Load(reader);
                }
            }
            finally
            {
                // The UTF-8 copy of the body is zeroed whether or not parsing succeeded.
                Array.Clear(bytes, 0, bytes.Length);
            }
            RequireType(document, "object");
            foreach (var element in document.DescendantsAndSelf().Where(e =>
                (string)e.Attribute("type") == "object"))
            {
                if (element.Elements().GroupBy(e => e.Name).Any(g => g.Count() != 1))
                {
                    throw InvalidResponse();
                }
            }
            return document;
        }

        /// <summary>
        /// A null parent or a missing child both raise InvalidResponse, so chained lookups need no
        /// null checks.
        /// </summary>
        private static XElement Member(XElement parent, string name)
        {
            var value = parent?.Element(name);
            if (value == null) throw InvalidResponse();
            return value;
        }

        private static CloudflareApiException InvalidResponse()
        {
            return new CloudflareApiException(CloudflareFailureKind.InvalidResponse);
        }

        /// <summary>
        /// Compares against the JSON type tag the reader writes: object, array, string, number,
        /// boolean or null.
        /// </summary>
        private static void RequireType(XElement element, string type)
        {
            if (element == null || (string)element.Attribute("type") != type)
            {
                throw InvalidResponse();
            }
        }

        /// <summary>
        /// The element must be a JSON string with at least one non-whitespace character.
        /// </summary>
        private static string RequiredString(XElement element)
        {
            RequireType(element, "string");
            if (string.IsNullOrWhiteSpace(element.Value)) throw InvalidResponse();
            return element.Value;
        }

        /// <summary>
        /// Each error entry must be an object. Its code is returned only when it is a JSON number
        /// that parses as an int with an optional sign. For example, 1003 gives 1003, while 1.5, a
        /// string code or a missing code give null without failing.
        /// </summary>
        private static int? ReadErrorCode(XElement error)
        {
            RequireType(error, "object");
            var code = error.Element("code");
            int value;
            return code != null && (string)code.Attribute("type") == "number" &&
                int.TryParse(
                    code.Value,
                    NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture,
                    out value)
                ? (int?)value
                : null;
        }

    }
}
