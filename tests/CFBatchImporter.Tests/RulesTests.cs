/*
 * Tests the importer's rules with fixed inputs. A fake clock makes the rate limiter's waits
 * instant while recording how far simulated time moved. Cloudflare write answers go straight into
 * the classifier, exceptions are turned into stored failures, and raw JSON bytes show the state
 * reader accepting a schema 2 document and refusing edited ones.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CFBatchImporter.Cloudflare;
using CFBatchImporter.Execution;
using CFBatchImporter.State;
using Xunit;

namespace CFBatchImporter.Tests
{
    public sealed class RulesTests
    {
        /// <summary>
        /// DelayAsync completes at once but adds the requested delay to Elapsed, so a limiter wait
        /// shows up as a jump in the recorded start times.
        /// </summary>
        private sealed class FakeClock : IExecutionClock
        {
            public TimeSpan Elapsed { get; set; }
            public Task DelayAsync(TimeSpan delay) { Elapsed += delay; return Task.FromResult(0); }
        }

        [Fact]
        public async Task AFourthImportWaitsUntilSixtySecondsAfterTheFirst()
        {
            var clock = new FakeClock(); var limiter = new ImportRateLimiter(clock); var starts = new List<double>();
            for (int i = 0; i < 4; i++)
            {
                await limiter.StartAsync(() => Task.FromResult(ImportZoneOutcome.Imported()), () => starts.Add(clock.Elapsed.TotalSeconds));
                // Starts are tried at 0, 5, 10 and 15 seconds. The limiter's delay moves the
                // fourth from 15 to 60, sixty seconds after the first.
                clock.Elapsed += TimeSpan.FromSeconds(5);
            }
            Assert.Equal(new double[] { 0, 5, 10, 60 }, starts);
        }

        [Theory]
        [InlineData(200, true, 0, true, false, null)]
        [InlineData(403, false, 0, true, false, "Authentication")]
        [InlineData(429, false, 0, false, false, "Api")]
        [InlineData(200, true, 0, false, true, "InvalidResponse")]
        [InlineData(400, true, 0, true, false, "InvalidResponse")]
        [InlineData(400, false, 10000, true, false, "Authentication")]
        [InlineData(400, false, 1061, true, false, "ZoneRejected")]
        [InlineData(400, false, 1004, false, false, "ZoneRejected")]
        [InlineData(400, false, 1061, false, false, "SessionRejected")]
        [InlineData(200, null, 0, true, false, "InvalidResponse")]
        public void ClassifyWriteSortsEachAnswer(int status, bool? success, int code, bool create, bool contradictory, string? expected)
        {
            // A code of 0 in the data means an empty error-code array, and a null expectation
            // means no failure. The create flag decides code 1061: ZoneRejected when creating,
            // SessionRejected otherwise.
            var failure = CloudflareApiException.ClassifyWrite((HttpStatusCode)status, success, code == 0 ? new int?[0] : new int?[] { code }, create, contradictory);
            Assert.Equal(expected, failure?.FailureKind.ToString());
        }

        [Theory]
        [InlineData("Authentication", 403, "Authorization", "Cloudflare", "Explicit")]
        [InlineData("Api", 429, "RateLimit", "Cloudflare", "Explicit")]
        [InlineData("Api", 503, "Server", "Cloudflare", "Unknown")]
        [InlineData("Api", 400, "SessionRejected", "Cloudflare", "Explicit")]
        [InlineData("Timeout", null, "Timeout", "External", "Unknown")]
        [InlineData(null, null, "Unexpected", "External", "Unknown")]
        public void ARemoteFailureIsStoredWithItsKindSourceAndCertainty(string? failureKind, int? status, string kind, string source, string certainty)
        {
            // A null kind builds a plain InvalidOperationException, which is stored as Unexpected
            // with an External source.
            Exception exception = failureKind == null ? new InvalidOperationException()
                : new CloudflareApiException((CloudflareFailureKind)Enum.Parse(typeof(CloudflareFailureKind), failureKind), 7, (HttpStatusCode?)status);
            var failure = RemoteFailure.FromException(exception);
            var stored = failure.ForOperation("ImportZoneFile");
            // Every row, whatever its kind, gets Session scope, and none lets the run continue.
            Assert.Equal((kind, source, certainty, "Session"), (stored.Kind, stored.Source, stored.Certainty, stored.Scope));
            Assert.False(failure.CanContinue);
        }

        [Theory]
        [InlineData("\"schemaVersion\":2", "\"schemaVersion\":1", "Schema 1 non supportato")]
        [InlineData("\"NotProcessed\"", "\"Done\"", "non validi per lo schema 2")]
        public void StateDocumentRefusesAnOldSchemaAndAChangedField(string field, string changed, string message)
        {
            // The unchanged document is read first as a valid single-zone baseline, so the
            // rejection that follows can only come from the one replaced field.
            string json = "{\"schemaVersion\":2,\"accountBindingSha256\":null,\"zones\":[{\"fileName\":\"a.test.zone\",\"domain\":\"a.test\",\"size\":10,\"sha256\":\""
                + new string('a', 64) + "\",\"status\":\"NotProcessed\",\"nameservers\":[],\"failure\":null}]}";
            Assert.Single(StateDocument.Read(Encoding.UTF8.GetBytes(json)).Zones);
            var error = Assert.Throws<StateValidationException>(() => StateDocument.Read(Encoding.UTF8.GetBytes(json.Replace(field, changed))));
            Assert.Contains(message, error.Message);
        }
    }
}
