using System.Collections.Generic;
using System.Linq;
using PSVCore;
using Xunit;

namespace Tests.Core
{
    // The CSV rules that the imports and the status-code tables rest on (ParseCSV, CsvParser).
    public class CsvTests
    {
        [Fact]
        public void QuotedFieldsKeepDelimitersAndQuotesAndBadLinesAreDropped()
        {
            List<List<string>> rows = ParseCSV.ParseText(
                "Name,Address,Note\r\n\"Smith, John\",127.0.0.1,\"said \"\"hi\"\"\"\r\n\r\nx,,z\r\n\"open,1,2\r\n");

            Assert.Equal(3, rows.Count);   // the empty line and the unterminated quote are left out
            Assert.Equal(new[] { "Smith, John", "127.0.0.1", "said \"hi\"" }, rows[1]);
            Assert.Equal(new[] { "x", "", "z" }, rows[2]);
            // another delimiter
            Assert.Equal(new[] { "a", "b;c" }, new ParseCSV("a;\"b;c\"", ';').ParseFile().Single());
        }

        [Fact]
        public void HeaderNamesTheFieldsAndCommentsAreSkipped()
        {
            var rows = CsvParser.ParseCsvTextToEnumDicts(
                "; PJL codes\r\nCode,Windows_Status\r\n\r\n10001,Ready\r\n  \"40xyz\",\"Paper, jam\"  \r\n").ToList();

            Assert.Equal(2, rows.Count);
            Assert.Equal("Ready", rows[0]["Windows_Status"]);
            Assert.Equal("40xyz", rows[1]["Code"]);
            Assert.Equal("Paper, jam", rows[1]["Windows_Status"]);
        }

        [Fact]
        public void LineFeedEndingsSplitTheRecords()
        {
            var rows = CsvParser.ParseCsvTextToEnumDicts("Code,Windows_Status\n10001,Ready\n10002,Busy\n").ToList();

            Assert.Equal(2, rows.Count);
            Assert.Equal("Busy", rows[1]["Windows_Status"]);
        }
    }
}
