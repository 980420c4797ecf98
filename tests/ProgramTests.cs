/*
 * These tests drive the crawler's Program against a live SQL Server table, CrawlerDetails. RunMain
 * swaps the console and the CRAWLER_URL environment variable, then returns what Main printed. Rows
 * reads the whole table, one string per row. One test seeds a row and checks its printed form, one
 * points the connection string at a dead server, and one diffs the table around a direct crawl.
 */
using System.Data.SqlClient;
using Xunit;
using ZamenCrawler;

public class ProgramTests
{
    // Main's unawaited crawl gets a listings URL that is not there, so it stops at the fetch and
    // never uses Program.con while another test does; its failure is awaited in the output.
    static string RunMain()
    {
        var url = Environment.GetEnvironmentVariable("CRAWLER_URL");
        var output = new StringWriter();
        Console.SetOut(output);
        // With empty input, any console read returns at once instead of blocking the test.
        Console.SetIn(new StringReader(""));
        Environment.SetEnvironmentVariable("CRAWLER_URL", "http://127.0.0.1:8000/missing/");
        // SpinUntil just returns false after 5000 ms without throwing, so a missing marker fails
        // in the caller's assertions instead.
        try { Program.Main(new string[0]); SpinWait.SpinUntil(() => output.ToString().Contains("success: 404"), 5000); }
        finally { Environment.SetEnvironmentVariable("CRAWLER_URL", url); }
        return output.ToString();
    }

    static List<string> Rows()
    {
        var rows = new List<string>();
        using var cnn = new SqlConnection(Program.connectionString);
        cnn.Open();
        using var reader = new SqlCommand("Select Name, Price, Image, Link from CrawlerDetails", cnn).ExecuteReader();
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, 4).Select(i => reader.IsDBNull(i) ? "NULL" : reader.GetString(i))));
        return rows;
    }

    [Fact]
    public void MainPrintsEachStoredListing()
    {
        // The GUID keeps the name unique, so the assertion matches only this test's row.
        var name = "Listing " + Guid.NewGuid();
        using (var cnn = new SqlConnection(Program.connectionString))
        {
            cnn.Open();
            var command = new SqlCommand("Insert into CrawlerDetails(Name, Price, Image, Link) VALUES(@Name, @Price, @Image, @Link)", cnn);
            command.Parameters.AddWithValue("@Name", name);
            command.Parameters.AddWithValue("@Price", "Rs 10");
            command.Parameters.AddWithValue("@Image", "/i.jpg");
            command.Parameters.AddWithValue("@Link", "/l");
            command.ExecuteNonQuery();
        }
        var output = RunMain();
        Assert.StartsWith("DataBase Connected", output);
        Assert.Contains("success: 404", output);
        Assert.Contains($"Name:{name}\n\nPrice:Rs 10\n\nImage:/i.jpg\n\nLink:/l\n", output);
    }

    [Fact]
    public void MainPrintsTheSqlErrorWhenTheDatabaseIsUnreachable()
    {
        var connectionString = Program.connectionString;
        // Port 1 with a one-second timeout makes the connection fail quickly.
        Program.connectionString = "Data Source=127.0.0.1,1;User ID=a;Password=a;Connect Timeout=1";
        try { Assert.Contains("error occurred while establishing a connection to SQL Server", RunMain()); }
        finally { Program.connectionString = connectionString; }
    }

    [Fact]
    public async Task CrawlStoresEachListingCellOnly()
    {
        var before = Rows();
        await Program.SrtartCrowlerAsync();
        var added = Rows();
        // Remove drops one matching entry per earlier row, so a crawled duplicate of an existing
        // row still counts as added.
        before.ForEach(row => added.Remove(row));
        Assert.Equal(new[] {
            "Flat in Gulberg|Rs 45,000|/img/1.jpg|/item/1",
            "House in DHA|Rs 120,000|/img/2.jpg|/item/2",
            "Room near Mall Road|NULL|NULL|/item/3" }, added);
    }
}
