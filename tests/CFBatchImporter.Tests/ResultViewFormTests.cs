using System.IO;
using System.Linq;
using System.Windows.Forms;
using CFBatchImporter.Execution;
using CFBatchImporter.Forms;
using CFBatchImporter.State;
using Xunit;

namespace CFBatchImporter.Tests
{
    public sealed class ResultViewFormTests
    {
        /// <summary>
        /// Captures the copied text instead of touching the system clipboard.
        /// </summary>
        private sealed class RecordingClipboard : IResultClipboard
        {
            public string Text;
            public void SetText(string text) { Text = text; }
        }

        [Fact]
        public void ShowsAndCopiesTheExportableSuccesses()
        {
            string statePath = TestFiles.PreparedState("alfa.test", "beta.test", "delta.test", "epsilon.test", "gamma.test");
            // Expected counts: alfa, beta and gamma are Success, delta is Failed, and epsilon
            // stays NotProcessed. gamma's single comma-joined entry makes it Success but not
            // exportable.
            StateFile.Replace(statePath, StateFile.ReadDocument(statePath)
                .WithTerminalResult("alfa.test.zone", new[] { "ada.ns.cloudflare.com", "bob.ns.cloudflare.com" }, null)
                .WithTerminalResult("beta.test.zone", new[] { "carl.ns.cloudflare.com", "dee.ns.cloudflare.com" }, null)
                .WithTerminalResult("delta.test.zone", new string[0], new RemoteFailure(RemoteFailureKind.ZoneRejected, 1061, 400).ForOperation("CreateZone"))
                .WithTerminalResult("gamma.test.zone", new[] { "ns1,ns2" }, null));
            var clipboard = new RecordingClipboard();
            using (var form = new ResultViewForm(statePath, clipboard))
            {
                var rows = TestFiles.Find<DataGridView>(form, "ResultRows").Rows.Cast<DataGridViewRow>();
                Assert.Equal(new[] { "alfa.test ada.ns.cloudflare.com bob.ns.cloudflare.com", "beta.test carl.ns.cloudflare.com dee.ns.cloudflare.com" },
                    rows.Select(r => r.Cells[0].Value + " " + r.Cells[1].Value));
                string summary = TestFiles.Find<TextBox>(form, "ResultSummary").Text;
                Assert.Contains("Success: 3    Failed: 1    NotProcessed: 1    Success non esportabili: 1", summary);
                Assert.Contains("Batch non ancora completo", summary);
                form.CopyResults();
                // Lines are joined with Environment.NewLine and have no trailing newline.
                Assert.Equal("alfa.test ada.ns.cloudflare.com bob.ns.cloudflare.com" + System.Environment.NewLine
                    + "beta.test carl.ns.cloudflare.com dee.ns.cloudflare.com", clipboard.Text);
            }
            // "{}" has no schema version, so the form must report the schema it needs and disable
            // copying.
            File.WriteAllText(statePath, "{}");
            using (var form = new ResultViewForm(statePath, clipboard))
            {
                Assert.Contains("schema 2", TestFiles.Find<TextBox>(form, "ResultSummary").Text);
                Assert.False(TestFiles.Find<Button>(form, "CopyResults").Enabled);
            }
        }
    }
}
