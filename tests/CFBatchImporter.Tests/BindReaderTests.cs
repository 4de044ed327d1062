using System.Linq;
using System.Text;
using CloudflareZoneImporter.Bind;
using Xunit;

namespace CFBatchImporter.Tests
{
    public sealed class BindReaderTests
    {
        [Fact]
        public void ReadsAProviderExport()
        {
            // The input has a BOM, a mixed-case origin, an SOA split across lines with a comment
            // inside the parentheses, and TTL and class in both orders. The TXT value keeps its
            // semicolon, parentheses and escaped quotes.
            string text = "\uFEFF; exported\r\n$ORIGIN Example.COM.\r\n$TTL 3600\r\n\r\n@ IN SOA ns1 admin.example.com. (\r\n  1 7200 ; serial and refresh\r\n  3600 1209600 300 )\r\n"
                + "www 300 IN A 192.0.2.1\r\n    IN 60 AAAA 2001:db8::1\r\nmail.example.com. IN MX 10 mail\r\n@ TXT \"v=spf1 ~all; (kept) \\\"whole\\\"\"\r\n";
            var result = new ExportBindPreviewReader().Read(Encoding.UTF8.GetBytes(text));
            Assert.Equal("example.com", result.ZoneName);
            // Records without their own TTL take $TTL 3600. Names come out absolute, lower-cased
            // and without the trailing dot.
            Assert.Equal(new[] { "example.com SOA 3600 ns1 admin.example.com. 1 7200 3600 1209600 300", "www.example.com A 300 192.0.2.1",
                "www.example.com AAAA 60 2001:db8::1", "mail.example.com MX 3600 10 mail", "example.com TXT 3600 \"v=spf1 ~all; (kept) \\\"whole\\\"\"" },
                result.Records.Select(r => r.Name + " " + r.Type + " " + r.Ttl + " " + r.Data));
        }

        [Fact]
        public void ReadsRelativeNamesUnderTheRootOrigin()
        {
            // The form that BIND itself writes a dynamic zone in.
            string text = "$ORIGIN .\n$TTL 3600\t; 1 hour\nexample.com\t\tIN SOA\tns1.example.com. admin.example.com. 1 2 3 4 5\n\t\t\tNS\tns1.example.com.\n$ORIGIN example.com.\nwww\t\t\tA\t192.0.2.1\n";
            var result = new ExportBindPreviewReader().Read(Encoding.UTF8.GetBytes(text));
            Assert.Equal("example.com", result.ZoneName);
            // The NS line has a blank owner, so it repeats the previous owner, example.com. The
            // last $ORIGIN places www under example.com.
            Assert.Equal(new[] { "example.com", "example.com", "www.example.com" }, result.Records.Select(r => r.Name));
        }

        [Theory]
        [InlineData("a.test. 300 IN A 192.0.2.1\n", null, "né un record SOA")]
        [InlineData("$ORIGIN a.test.\n@ IN SOA ns1 admin 1 2 3 4 5\n@ IN SOA ns1 admin 1 2 3 4 5\n", 3, "più di un record SOA")]
        [InlineData("$ORIGIN a.test.\n@ IN SOA ns1 admin 1 2 3 4 5\nb.test. IN A 192.0.2.1\n", 3, "esterno alla zona")]
        [InlineData("$ORIGIN a.test.\n$INCLUDE other.zone\n", 2, "Direttiva non supportata")]
        [InlineData("$ORIGIN a.test.\n@ IN SOA ns1 admin (\n 1 2 3 4 5\n", 2, "Parentesi aperta")]
        [InlineData("$ORIGIN a.test.\n@ IN TXT \"open\n", 2, "virgolette non chiusa")]
        [InlineData("$ORIGIN a.test.\n@ IN SOA ns1 admin 1 2 3 4 5\nwww 300 IN\n", 3, "non riconosciuta come record")]
        [InlineData("$ORIGIN a.test.\n@ CH TXT text\n", 2, "diversa da IN")]
        [InlineData("$ORIGIN a.test.\n@ IN TXT caff\u00e8\n", null, "UTF-8")]
        [InlineData("$ORIGIN a.test.\n; nessun record\n", null, "alcun record")]
        public void RefusesWithTheLineWhereKnown(string text, int? line, string reason)
        {
            // Latin-1 keeps ASCII as UTF-8 does and makes the accented letter an invalid UTF-8 byte.
            var error = Assert.Throws<BindPreviewException>(() => new ExportBindPreviewReader().Read(Encoding.GetEncoding("ISO-8859-1").GetBytes(text)));
            // A null line number means the fault belongs to the whole file: a missing SOA, bad
            // UTF-8 or no records at all.
            Assert.Equal(line, error.SourceLineNumber);
            Assert.Contains(reason, error.SafeReason);
        }
    }
}
