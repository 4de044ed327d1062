using System;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;

namespace CFBatchImporter.Cloudflare
{
    internal enum CloudflareFailureKind
    {
        Authentication,
        Api,
        Network,
        Timeout,
        InvalidResponse,
        ZoneRejected,
        SessionRejected
    }

    internal sealed class CloudflareApiException : Exception
    {
        public CloudflareApiException(CloudflareFailureKind failureKind, int? apiErrorCode = null, HttpStatusCode? statusCode = null)
            : base("The Cloudflare request failed.") { FailureKind = failureKind; ApiErrorCode = apiErrorCode; HttpStatusCode = statusCode; }
        public CloudflareFailureKind FailureKind { get; private set; }
        public int? ApiErrorCode { get; private set; }
        public HttpStatusCode? HttpStatusCode { get; private set; }
        internal static CloudflareApiException ClassifyWrite(HttpStatusCode status, bool? success, int?[] codes, bool create, bool contradictory = false)
        {
            int code = (int)status; int? first = codes.FirstOrDefault(c => c.HasValue);
            if (code == 401 || code == 403) return new CloudflareApiException(CloudflareFailureKind.Authentication, first, status);
            if (code == 429 || code >= 500) return new CloudflareApiException(CloudflareFailureKind.Api, first, status);
            if (contradictory || code < 200 || code >= 300 && code < 400 || code >= 400 && success == true) return new CloudflareApiException(CloudflareFailureKind.InvalidResponse, first, status);
            if (success == false || code >= 400 && code <= 499)
            {
                if (codes.Contains(10000)) return new CloudflareApiException(CloudflareFailureKind.Authentication, 10000, status);
                bool definitive = success == false && (code == 400 || code == 422 || code < 300) && codes.Length > 0 && codes.All(c => c == (create ? 1061 : 1004));
                return new CloudflareApiException(definitive ? CloudflareFailureKind.ZoneRejected : CloudflareFailureKind.SessionRejected, first, status);
            }
            return success == true ? null : new CloudflareApiException(CloudflareFailureKind.InvalidResponse, first, status);
        }
    }
}
