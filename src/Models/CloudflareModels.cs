/*
 * Immutable data carriers for Cloudflare lookups: an account's id and name, a zone's id, domain
 * name and status, and one page of zone summaries with its paging totals. Values are set only
 * through the constructors, and nothing here validates them.
 */
using System.Collections.Generic;

namespace CFBatchImporter.Models
{
    internal sealed class CloudflareAccountSummary
    {
        public CloudflareAccountSummary(string id, string name) { Id = id; Name = name; }
        public string Id { get; private set; }
        public string Name { get; private set; }
    }

    internal sealed class CloudflareZoneSummary
    {
        public CloudflareZoneSummary(string id, string domainName, string status) { Id = id; DomainName = domainName; Status = status; }
        public string Id { get; private set; }
        public string DomainName { get; private set; }
        public string Status { get; private set; }
    }

    /// <summary>
    /// The page number, page size and totals are stored exactly as given. Items keeps the caller's
    /// list reference.
    /// </summary>
    internal sealed class PagedZoneResult
    {
        public PagedZoneResult(IList<CloudflareZoneSummary> items, int page, int perPage, int totalCount, int totalPages) { Items=items; Page=page; PerPage=perPage; TotalCount=totalCount; TotalPages=totalPages; }
        public IList<CloudflareZoneSummary> Items { get; private set; }
        public int Page { get; private set; }
        public int PerPage { get; private set; }
        public int TotalCount { get; private set; }
        public int TotalPages { get; private set; }
    }
}
