using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CFBatchImporter.Forms;
using CFBatchImporter.Preparation;
using CFBatchImporter.State;
using Xunit;

namespace CFBatchImporter.Tests
{
    public sealed class PreparationFormTests
    {
        [Fact]
        public async Task PreparesANewBatchAndRefusesAnEmptyFolder()
        {
            using (var form = new PreparationForm())
            {
                await form.OpenFolderAsync(TestFiles.Folder("alfa.test", "beta.test"));
                var zones = TestFiles.Find<DataGridView>(form, "PreparationZones");
                // Column 1 holds the domain, one row per .zone file.
                Assert.Equal(new object[] { "alfa.test", "beta.test" }, zones.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value));
                Assert.Equal(PreparationStage.NewReady, form.Session.Stage);
                form.PrepareBatch();
                Assert.Equal(PreparationStage.Prepared, form.Session.Stage);
                var state = StateFile.ReadDocument(form.Session.StatePath);
                Assert.Equal(new[] { "NotProcessed", "NotProcessed" }, state.Zones.Select(z => z.Status));
                // The match includes the space after the colon, so it also checks that the state
                // file is written indented.
                Assert.Contains("\"schemaVersion\": 2", File.ReadAllText(form.Session.StatePath));
            }
            using (var form = new PreparationForm())
            {
                // No domains gives an empty folder.
                await form.OpenFolderAsync(TestFiles.Folder());
                Assert.Equal(PreparationStage.NewInvalid, form.Session.Stage);
                Assert.Contains("La cartella selezionata non contiene file .zone da elaborare.", TestFiles.Find<TextBox>(form, "PreparationMessage").Text);
            }
        }

        [Fact]
        public async Task ReopensABatchKeepingItsStatusesAndRefusesAChangedFile()
        {
            string statePath = TestFiles.PreparedState("alfa.test", "beta.test");
            var document = StateFile.ReadDocument(statePath);
            // alfa is marked Success first, so reopening must keep stored statuses rather than
            // reset them.
            StateFile.Replace(statePath, document.WithTerminalResult("alfa.test.zone", new[] { "ada.ns.cloudflare.com" }, null));
            using (var form = new PreparationForm())
            {
                await form.OpenFolderAsync(Path.GetDirectoryName(statePath));
                Assert.Equal(PreparationStage.ExistingReady, form.Session.Stage);
                var zones = TestFiles.Find<DataGridView>(form, "PreparationZones");
                Assert.Equal(new object[] { "Success", "NotProcessed" }, zones.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[5].Value));

                string zoneFile = Path.Combine(form.Session.Folder, "beta.test.zone");
                // The new address has the same length, so the size is unchanged and only the
                // content hash can reveal the edit.
                File.WriteAllText(zoneFile, File.ReadAllText(zoneFile).Replace("192.0.2.1", "192.0.2.2"));
                // Clears the session so the same folder is opened afresh.
                form.NewPreparation();
                await form.OpenFolderAsync(Path.GetDirectoryName(statePath));
                Assert.Equal(PreparationStage.ExistingInvalid, form.Session.Stage);
            }
        }
    }
}
