/*
 * Prints the name, price, image and link columns of every row already stored in CrawlerDetails,
 * then starts a crawl that downloads one page and inserts one row per matching table cell into the
 * same table. The read uses its own connection, which is disposed at the end of the try block. The
 * inserts share the static connection con, which is opened on the first insert and left open. Both
 * connections use the CRAWLER_DB connection string or the local default.
 */
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Data;
using System.Data.SqlClient;

namespace ZamenCrawler
{
    public class Program
    {
        /// <summary>
        /// When CRAWLER_DB is unset, this falls back to the default database on the local server,
        /// using Windows authentication.
        /// </summary>
        public static string connectionString = Environment.GetEnvironmentVariable("CRAWLER_DB") ?? @"Data Source=.;Initial Catalog=WebCrawler;Integrated Security=True";
        /// <summary>
        /// Shared by every insert in the crawl. It is created when the class is initialized but
        /// stays closed until the first matching cell is stored.
        /// </summary>
        public static SqlConnection con = new SqlConnection(connectionString);
        public static void Main(string[] args)
        {
            try
            {
                string connetionString;
                connetionString = connectionString;
                using SqlConnection cnn = new SqlConnection(connetionString);
                cnn.Open();
                Console.WriteLine("DataBase Connected");

                Console.WriteLine("\n Data Stored in Database");

                string query = "Select * from CrawlerDetails";
                SqlCommand cmd = new SqlCommand(query, cnn);
                using SqlDataReader reader = cmd.ExecuteReader();

                // Columns are read by position: index 0 is skipped, and 1 to 4 are taken as name,
                // price, image and link in that order. A NULL value prints as an empty string,
                // because DBNull.ToString returns "".
                while (reader.Read())
                {
                    Console.WriteLine("Name:" + reader.GetValue(1).ToString());
                    Console.WriteLine("\nPrice:" + reader.GetValue(2).ToString());
                    Console.WriteLine("\nImage:" + reader.GetValue(3).ToString());
                    Console.WriteLine("\nLink:" + reader.GetValue(4).ToString());

                }
                cnn.Close();
            }
            catch (SqlException sqlEr)
            {
                // Only SqlException is caught here. After the message is printed, Main still goes
                // on to start the crawl.
                Console.WriteLine(sqlEr.Message);
            }
            // The returned task is not awaited, so the crawl runs while Main waits on ReadLine;
            // pressing Enter ends the process even if the crawl is mid-way. A failure is printed.
            SrtartCrowlerAsync().ContinueWith(crawl => Console.WriteLine(crawl.Exception.InnerException.Message), TaskContinuationOptions.OnlyOnFaulted);
            Console.ReadLine();

        }
        public static async Task SrtartCrowlerAsync()
        {
            // When CRAWLER_URL is unset, the crawl fetches the built-in default listing page.
            string url = Environment.GetEnvironmentVariable("CRAWLER_URL") ?? "https://www.olx.com.pk/property-for-rent/";

            HttpClient httpClient = new HttpClient();
            // GetStringAsync throws on a non-success status code, which faults the task and stops
            // the crawl before anything is stored.
            var html = await httpClient.GetStringAsync(url);

            HtmlAgilityPack.HtmlDocument htmlDocument = new HtmlAgilityPack.HtmlDocument();
            htmlDocument.LoadHtml(html);

            // The comparison is exact and case-sensitive against the whole attribute, including
            // its internal double space and trailing space. A cell whose classes differ in spacing
            // or order is skipped, and a cell with no class attribute yields "", which never
            // matches.
            var cells = htmlDocument.DocumentNode.Descendants("td")
                .Where(node => node.GetAttributeValue("class", "")
                    .Equals("offer onclick  ")).ToList();

            List<Home> homes = new List<Home>();


            foreach (var cell in cells)
            {
                    var Name = cell?.Descendants("h3")?.FirstOrDefault()?.InnerText;
                    var price = cell?.Descendants("strong")?.FirstOrDefault()?.InnerText;
                    var image = cell?.Descendants("img")?.FirstOrDefault()?.ChildAttributes("src")?.FirstOrDefault()?.Value;
                    var link = cell?.Descendants("a")?.FirstOrDefault()?.ChildAttributes("href")?.FirstOrDefault()?.Value;
                    
                
                // Each property comes from the first matching descendant of the cell. A missing
                // element makes the ?. chain return null, so a cell with no img gets a null Image.
                var home = new Home()
                {
                    Name = cell?.Descendants("h3")?.FirstOrDefault()?.InnerText,
                    Price = cell?.Descendants("strong")?.FirstOrDefault()?.InnerText,
                    Image = cell?.Descendants("img")?.FirstOrDefault()?.ChildAttributes("src")?.FirstOrDefault()?.Value,
                    Link = cell?.Descendants("a")?.FirstOrDefault()?.ChildAttributes("href")?.FirstOrDefault()?.Value
                };
                homes.Add(home);

                string sql = "Insert into CrawlerDetails(Name, Price, Image, Link) VALUES(@Name, @Price, @Image, @Link)";
                
                SqlCommand command = new SqlCommand(sql, con);
                // A null property is sent as DBNull so the column receives SQL NULL. The values
                // travel as parameters rather than as text spliced into the statement.
                command.Parameters.AddWithValue("@Name", (object)home.Name ?? DBNull.Value);
                command.Parameters.AddWithValue("@Price", (object)home.Price ?? DBNull.Value);
                command.Parameters.AddWithValue("@Image", (object)home.Image ?? DBNull.Value);
                command.Parameters.AddWithValue("@Link", (object)home.Link ?? DBNull.Value);

                // This runs only while con is closed, so the first row opens it and later rows
                // reuse it. If no cell matches, con is never opened.
                if (con.State != ConnectionState.Open)
                    con.Open();
                
                 // Each row is inserted on its own, with no transaction. If one insert throws, the
                 // earlier rows stay stored and the loop ends.
                 command.ExecuteNonQuery();
                
            }

        }

    }
    /// <summary>
    /// One scraped cell. Every field keeps the raw text or attribute value, so Price is not parsed
    /// as a number.
    /// </summary>
    public class Home
    {
        public string Name { get; set; }
        public string Price { get; set; }
        public string Image { get; set; }
        public string Link { get; set; }
    }
}
