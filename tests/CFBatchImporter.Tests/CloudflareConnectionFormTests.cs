using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CFBatchImporter.Cloudflare;
using CFBatchImporter.Forms;
using CFBatchImporter.Models;
using Xunit;

namespace CFBatchImporter.Tests
{
    public sealed class CloudflareConnectionFormTests
    {
        [Fact]
        public async Task ConnectsWithAValidTokenAndRefusesAnEmptyOrRefusedOne()
        {
            string statePath = TestFiles.PreparedState("alfa.test");
            // The empty token and the revoked token each get a fresh form. Both must leave the
            // status unconnected and the account list empty.
            foreach (var (token, message) in new[] { ("", "Inserire un token API Cloudflare"), ("revoked", "Autenticazione Cloudflare non riuscita") })
                using (var form = new CloudflareConnectionForm(statePath, new CloudflareApiClient(new FakeCloudflare())))
                {
                    TestFiles.Find<TextBox>(form, "ApiToken").Text = token;
                    await form.ConnectAsync();
                    Assert.StartsWith(message, TestFiles.Find<TextBox>(form, "CloudflareMessage").Text);
                    Assert.NotEqual("Connesso", TestFiles.Find<Label>(form, "ConnectionStatus").Text);
                    Assert.Empty(TestFiles.Find<ComboBox>(form, "Accounts").Items);
                }
            using (var form = new CloudflareConnectionForm(statePath, new CloudflareApiClient(new FakeCloudflare())))
            {
                TestFiles.Find<TextBox>(form, "ApiToken").Text = FakeCloudflare.Token;
                await form.ConnectAsync();
                Assert.Equal("Connesso", TestFiles.Find<Label>(form, "ConnectionStatus").Text);
                Assert.Equal(new[] { "Alfa Spa", "Zeta Srl" }, TestFiles.Find<ComboBox>(form, "Accounts").Items.Cast<CloudflareAccountSummary>().Select(a => a.Name));
            }
        }

        [Fact]
        public async Task SearchesTheAccountsZonesOnePageAtATime()
        {
            var cloudflare = new FakeCloudflare();
            // There are sixty matching zones and one that does not match. With a page size of 50
            // this gives one full page out of two.
            for (int i = 0; i < 60; i++) cloudflare.Zones.Add(("id" + i, "shop" + i.ToString("00") + ".test", "acc-a"));
            cloudflare.Zones.Add(("other", "blog.test", "acc-a"));
            using (var form = new CloudflareConnectionForm(TestFiles.PreparedState("alfa.test"), new CloudflareApiClient(cloudflare)))
            {
                TestFiles.Find<TextBox>(form, "ApiToken").Text = FakeCloudflare.Token;
                await form.ConnectAsync();
                TestFiles.Find<ComboBox>(form, "Accounts").SelectedIndex = 0;
                TestFiles.Find<TextBox>(form, "ZoneSearch").Text = "shop";
                await form.LoadZonesPageAsync(1);
                // The search goes to the server as a URL-encoded name=contains:shop filter. It is
                // not filtered locally.
                Assert.Contains("name=contains%3Ashop", cloudflare.Requests.Last());
                var rows = TestFiles.Find<DataGridView>(form, "CloudflareZones").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).ToList();
                Assert.Equal(50, rows.Count);
                // Two-digit padding makes shop00.test the first expected match.
                Assert.Equal("shop00.test", rows[0]);
                Assert.Equal("Pagina 1 di 2", TestFiles.Find<Label>(form, "ZonePage").Text);
            }
        }
    }
}
