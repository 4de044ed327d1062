using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CFBatchImporter.Cloudflare;
using CFBatchImporter.Execution;
using CFBatchImporter.Forms;
using CFBatchImporter.State;
using Xunit;

namespace CFBatchImporter.Tests
{
    public sealed class ExecutionTests
    {
        [Fact]
        public async Task ChecksPlansAndRunsTheBatchThroughTheWindows()
        {
            string statePath = TestFiles.PreparedState("alfa.test", "beta.test", "gamma.test");
            var cloudflare = new FakeCloudflare();
            // beta.test already exists in the account. It is reported Present, left out of the
            // plan, and stays NotProcessed.
            cloudflare.Zones.Add(("present", "beta.test", "acc-a"));
            CloudflareExecutionHandoff handoff;
            using (var connection = new CloudflareConnectionForm(statePath, new CloudflareApiClient(cloudflare)))
            {
                TestFiles.Find<TextBox>(connection, "ApiToken").Text = FakeCloudflare.Token;
                await connection.ConnectAsync();
                TestFiles.Find<ComboBox>(connection, "Accounts").SelectedIndex = 0;
                await connection.CheckBatchAsync();
                Assert.Contains("NotProcessed: 3, Present: 1, Absent: 2", TestFiles.Find<TextBox>(connection, "RemoteCheckMessage").Text);
                await connection.PrepareExecutionAsync();
                handoff = connection.ExecutionHandoff;
            }
            string resultsPath = null;
            using (handoff)
            using (var execution = new BatchExecutionForm(handoff.Coordinator, handoff.AccountDisplayName, (owner, text) => true))
            {
                execution.ResultsRequested += path => resultsPath = path;
                Assert.Equal(new[] { "alfa.test", "gamma.test" }, execution.ViewState.Rows.Select(r => r.Domain));
                await execution.StartAsync();
                Assert.Equal(ExecutionRunState.Completed, execution.ViewState.Progress.RunState);
            }
            Assert.Equal(statePath, resultsPath);
            var state = StateFile.ReadDocument(statePath);
            // The account binding holds the hash of the account that ran the batch.
            Assert.Equal(StateFile.AccountBinding("acc-a"), state.AccountBindingSha256);
            Assert.Equal(new[] { "Success", "NotProcessed", "Success" }, state.Zones.Select(z => z.Status));
            // gamma.test keeps the nameservers the fake returned when the zone was created.
            Assert.Equal(new[] { "ada.ns.cloudflare.com", "bob.ns.cloudflare.com" }, state.Zones[2].Nameservers);
        }

        [Fact]
        public async Task AnImportRefusedWith1004FailsThatZoneAndTheRunGoesOn()
        {
            var cloudflare = new FakeCloudflare();
            // Code 1004 on import is an explicit, zone-scoped refusal. Only alfa.test fails, and
            // beta.test still runs.
            cloudflare.ImportFailures["alfa.test"] = (HttpStatusCode.BadRequest, 1004);
            var (statePath, end) = await RunAsync(cloudflare, null, "alfa.test", "beta.test");
            Assert.Equal(ExecutionRunState.Completed, end.RunState);
            Assert.Equal(new[] { "Failed", "Success" }, StateFile.ReadDocument(statePath).Zones.Select(z => z.Status));
            string json = File.ReadAllText(statePath);
            Assert.Contains("\"certainty\": \"Explicit\"", json);
            Assert.Contains("\"scope\": \"Zone\"", json);
            Assert.Contains("\"cloudflareCode\": 1004", json);
        }

        [Fact]
        public async Task A401OnCreateFailsThatZoneAndStopsTheBatch()
        {
            var cloudflare = new FakeCloudflare();
            // A 401 while creating is session-scoped. beta.test fails, the batch stops, and
            // gamma.test is never attempted.
            cloudflare.CreateFailures["beta.test"] = (HttpStatusCode.Unauthorized, 10000);
            var (statePath, end) = await RunAsync(cloudflare, null, "alfa.test", "beta.test", "gamma.test");
            Assert.Equal(ExecutionRunState.Stopped, end.RunState);
            Assert.Equal(ExecutionStopReason.SessionFailure, end.StopReason);
            Assert.Equal(new[] { "Success", "Failed", "NotProcessed" }, StateFile.ReadDocument(statePath).Zones.Select(z => z.Status));
            Assert.Contains("\"scope\": \"Session\"", File.ReadAllText(statePath));
        }

        [Fact]
        public async Task AStopDuringAnImportEndsAfterThatZoneIsSaved()
        {
            // A stop requested during an import waits until that zone is saved as Success.
            // beta.test is never started.
            var (statePath, end) = await RunAsync(new FakeCloudflare(), coordinator => coordinator.ProgressChanged += (s, progress) =>
                { if (progress.Stage == ZoneExecutionStage.Importing) coordinator.RequestStop(); }, "alfa.test", "beta.test");
            Assert.Equal(ExecutionRunState.Stopped, end.RunState);
            Assert.Equal(ExecutionStopReason.User, end.StopReason);
            Assert.Equal(new[] { "Success", "NotProcessed" }, StateFile.ReadDocument(statePath).Zones.Select(z => z.Status));
        }

        [Fact]
        public async Task AStateFileChangedDuringTheRunIsNeverOverwritten()
        {
            var (statePath, end) = await RunAsync(new FakeCloudflare(), coordinator => coordinator.ProgressChanged += (s, progress) =>
                { if (progress.Stage == ZoneExecutionStage.Creating && progress.RunState == ExecutionRunState.Running) File.AppendAllText(coordinator.BatchStatePath, " "); }, "alfa.test");
            Assert.Equal(ExecutionStopReason.LocalValidation, end.StopReason);
            Assert.EndsWith("} ", File.ReadAllText(statePath));
            Assert.Null(StateFile.ReadDocument(statePath).AccountBindingSha256);
        }

        private static async Task<(string, ExecutionProgress)> RunAsync(FakeCloudflare cloudflare, System.Action<BatchExecutionCoordinator> beforeRun, params string[] domains)
        {
            string statePath = TestFiles.PreparedState(domains);
            var client = new CloudflareApiClient(cloudflare);
            // The helper follows the form's order: verify the token, authorize against the remote
            // check, plan, then run.
            await client.VerifyTokenAsync(FakeCloudflare.Token);
            var backend = new CloudflareZoneExecutionBackend(client, "acc-a");
            var authorization = await RemoteZoneCheck.AuthorizeExecutionAsync(statePath, backend, null, CancellationToken.None);
            var coordinator = new BatchExecutionCoordinator(new BatchStateStore(statePath), backend, new ImportRateLimiter(new ExecutionClock()));
            // The plan must be Ready before running. The hooks are attached after planning, so
            // they only see progress from the run.
            Assert.Equal(ExecutionRunState.Ready, (await coordinator.PreparePlanAsync(authorization)).RunState);
            beforeRun?.Invoke(coordinator);
            return (statePath, await coordinator.RunAsync(authorization));
        }
    }
}
